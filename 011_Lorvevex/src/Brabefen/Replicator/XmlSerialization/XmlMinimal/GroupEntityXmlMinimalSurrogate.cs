/*
 * Converts a group to and from an element whose attributes carry its name and, when contents are
 * included, its email and description. With contents, saveToXml also nests the owner, written by
 * the user or group surrogate depending on its type. It also nests the members, each written by
 * the user surrogate without their own contents. loadXML reads back the name attributes and, with
 * contents, Email and Description; it does not read the Owner or Users children.
 */
using Brabefen.Replicator.Entities;
using System;
using System.Xml;

namespace Brabefen.Replicator.XmlSerialization.XmlMinimal
{
    public class GroupEntityXmlMinimalSurrogate : IEntityXmlSerilizationSurrogate
    {
        #region loadXML
        public object loadXML(XmlElement Element, bool LoadContents, Brabefen.Entities.IEntityFactory EntityFactory)
        {
            Brabefen.Entities.IGroupEntity group = new Brabefen.Replicator.Entities.ReplicatorGroupEntity();

            // EntityId is optional and is left unset when absent.
            if (Element.Attributes["EntityId"] != null)
            {
                group.EntityId = XmlConvert.ToGuid(Element.GetAttribute("EntityId"));
            }

            // Short, Full names usually the login username.
            group.EntityName = Element.Attributes["LoginName"].Value;
            group.EntityName = Element.Attributes["DisplayName"].Value;

            // When contents are requested, Email and Description must both exist, since their
            // Value is read directly.
            if (LoadContents)
            {
                group.EmailAddress = Element.Attributes["Email"].Value;
                group.Description = Element.Attributes["Description"].Value;
            }

            return group;
        }
        #endregion
        
        #region saveToXml
        public XmlElement saveToXml(Brabefen.Entities.IEntity entity, XmlDocument XmlDoc, string XmlNamespace, string ElementName, bool SaveContents)
        {
            Brabefen.Entities.IGroupEntity group = (Brabefen.Entities.IGroupEntity)entity;
            // With no ElementName the element is named GroupEntity.
            // PermissionEntityXmlMinimalSurrogate reads any first child not named UserEntity as a
            // group.
            string elementName = "GroupEntity";
            
            if (!String.IsNullOrEmpty(ElementName))
            {
                elementName = ElementName;
            }
            
            XmlElement element = XmlDoc.CreateElement(elementName);
            element.Attributes.Append(XmlDoc.CreateAttribute("LoginName")).Value = group.EntityName;
            // LoginName and DisplayName are both written from EntityName.
            element.Attributes.Append(XmlDoc.CreateAttribute("DisplayName")).Value = group.EntityName;

            if (SaveContents)
            {
                element.Attributes.Append(XmlDoc.CreateAttribute("Email")).Value = group.EmailAddress;
                element.Attributes.Append(XmlDoc.CreateAttribute("Description")).Value = group.Description;

                // add owner
                XmlElement xmlOwner = XmlDoc.CreateElement("Owner");
                // The Owner element is added whenever contents are saved, and it stays empty if
                // there is no owner.
                element.AppendChild(xmlOwner); 
                ReplicatorUserEntityXmlMinimalSurrogate userXmlMinimalSer = new ReplicatorUserEntityXmlMinimalSurrogate();

                // An owner that is not a user is written by a new group surrogate with the same
                // SaveContents flag. As a result, a group owner's own Owner and Users elements are
                // nested too.
                if (group.Owner != null)
                {
                    if (group.Owner is Brabefen.Entities.IUserEntity)
                    {
                        xmlOwner.AppendChild(userXmlMinimalSer.saveToXml(group.Owner, XmlDoc, XmlNamespace, string.Empty, SaveContents));
                    }
                    else
                    {
                        GroupEntityXmlMinimalSurrogate groupXmlMinimalSer = new GroupEntityXmlMinimalSurrogate();
                        xmlOwner.AppendChild(groupXmlMinimalSer.saveToXml(group.Owner, XmlDoc, XmlNamespace, string.Empty, SaveContents));
                    }
                }

                XmlElement xmlUsers = XmlDoc.CreateElement("Users");
                element.AppendChild(xmlUsers);

                // Members are saved with SaveContents false. A null Users list leaves an empty
                // Users element, and every entry must be an IUserEntity because of the foreach
                // cast.
                if (group.Users != null)
                {
                    foreach (Brabefen.Entities.IUserEntity user in group.Users)
                    {
                        xmlUsers.AppendChild(userXmlMinimalSer.saveToXml(user, XmlDoc, XmlNamespace, string.Empty, false));
                    }
                }
            }
                
            return element;
        }
        #endregion
    }
}
