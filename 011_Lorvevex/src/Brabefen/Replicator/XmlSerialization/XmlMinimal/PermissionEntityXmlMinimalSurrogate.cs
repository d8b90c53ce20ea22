/*
 * Converts a permission to and from a Permission element. Its first child is the member, written
 * by the user or group surrogate, followed by a PermissionLevels element that lists each
 * permission name in a Name attribute. saveToXml appends the member first. loadXML depends on that
 * order, because it reads the member from the first child and finds the level list by name.
 */
using System.Collections.Generic;
using Brabefen.Entities;
using System.Xml;
namespace Brabefen.Replicator.XmlSerialization.XmlMinimal
{
    public class PermissionEntityXmlMinimalSurrogate : IEntityXmlSerilizationSurrogate
    {
        #region fields
        protected const short XML_MINIMAL_VERSION = 2;
        #endregion
        
        #region loadXML
        public object loadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            IPermissionEntity permission = new Brabefen.Replicator.Entities.ReplicatorPermissionEntity();

            IEntityXmlSerilizationSurrogate surrogate;
            // Only a first child named UserEntity is read as a user; any other name is handed to
            // the group surrogate.
            if (Element.FirstChild.Name == "UserEntity")
            {
                surrogate = new ReplicatorUserEntityXmlMinimalSurrogate();
            }
            else
            {
                surrogate = new GroupEntityXmlMinimalSurrogate();
            }


            // load the permission member.
            permission.Member = (IEntity)surrogate.loadXML((XmlElement)Element.FirstChild, false, null);

            // load the permissions.
            List<string> perms = new List<string>();
            // The member is loaded without contents and with no factory. PermissionLevels must
            // exist and each child must have a Name attribute; the names keep document order.
            foreach (XmlElement ele in Element["PermissionLevels"].ChildNodes)
            {
                perms.Add(ele.Attributes["Name"].Value);
            }
            // An empty PermissionLevels element gives an empty array rather than null.
            permission.PermissionNames = perms.ToArray();

            return permission;
        }
        #endregion
        
        #region saveToXml
        public XmlElement saveToXml(IEntity entity, XmlDocument XmlDoc, string XmlNamespace, string ElementName, bool SaveContents)
        {
            IPermissionEntity permission = (IPermissionEntity)entity;

            XmlElement element = XmlDoc.CreateElement("Permission");

            IEntityXmlSerilizationSurrogate surrogate;
            if (permission.Member is IUserEntity)
            {
                surrogate = new ReplicatorUserEntityXmlMinimalSurrogate();
            }
            else
            {
                surrogate = new GroupEntityXmlMinimalSurrogate();
            }

            // ElementName is passed empty, so the member surrogate uses its default name. loadXML
            // later inspects that name to choose the surrogate.
            element.AppendChild(surrogate.saveToXml(permission.Member, XmlDoc, XmlNamespace, string.Empty, SaveContents));

            XmlElement permissionLevels = XmlDoc.CreateElement("PermissionLevels");
            element.AppendChild(permissionLevels);
            // PermissionNames is enumerated directly and must not be null. An empty array writes
            // an empty PermissionLevels element.
            foreach (string perm in permission.PermissionNames)
            {
                XmlElement permissionLevel = XmlDoc.CreateElement("PermissionLevel");
                permissionLevels.AppendChild(permissionLevel);

                permissionLevel.Attributes.Append(XmlDoc.CreateAttribute("Name")).Value = perm;
            }

            return element;
        }
        #endregion
    }
}
