/*
 * Moves an audience-targeting field between sites by replacing site-specific IDs with portable
 * names and then reversing the swap. On capture, the ';'-separated value is split. The
 * comma-separated audience IDs in segment 0 become names in _audienceNames, and the
 * newline-separated AD group paths in segment 2 become user entities in _groups. The stored value
 * keeps only the resolved paths and segment 4. Before writing, processAudienceNames looks the
 * names up on the target site to rebuild the IDs, and processAudienceGroups rebuilds each group
 * path. SaveToXML and LoadXML carry the names, value and groups.
 */
namespace Brabefen.EntityOperations.SOM.FieldTypes
{
    using Brabefen.Connections;
    using Brabefen.Entities;
    using Brabefen.Replicator;
    using Brabefen.Replicator.Entities;
    using Microsoft.Office.Server;
    using Microsoft.Office.Server.Audience;
    using Microsoft.SharePoint;
    using Lorvevex.Replicator.Utilities;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Xml;
    using System.Text; using System.Linq;

    [Serializable]
    public class TargetToField : Field
    {
        private const string VALUE_ATTRIBUTE_NAME = "Value";
        private const string AUDIENCE_NAMES_ATTRIBUTE_NAME = "AudienceNames";
        private const string GROUPS_ELEMENT_NAME = "Groups";
        /// <summary>
        /// Holds one user entity for each resolved AD group, in the same order as the paths kept in
        /// segment 2; processAudienceGroups pairs the two by index.
        /// </summary>
        public ArrayList _groups;
        /// <summary>
        /// Holds audience names resolved from IDs, plus any entries that were not GUIDs, kept as
        /// written. They are turned back into IDs on the target.
        /// </summary>
        public string[] _audienceNames;

        public TargetToField()
        {
        }

        /// <summary>
        /// Builds the field from a raw audience value without the base field setup. For example,
        /// "id1,id2;;CN=G,DC=x;;S" splits into five segments and is stored as ";;CN=G,DC=x;;S" once
        /// the group resolves. The value needs at least five segments, because strArray[4] is read
        /// outside the try.
        /// </summary>
        public TargetToField(IConnection Connection, ReplicatorWebEntity Web, string AudienceFieldValue)
        {
            if (!string.IsNullOrEmpty(AudienceFieldValue))
            {
                string[] strArray = AudienceFieldValue.Split(new char[] { ';' });
                string aDGroupData = string.Empty;
                try
                {
                    // If this line throws, the group step is skipped and aDGroupData stays empty,
                    // so the stored value becomes ";;;;" followed by segment 4.
                    this.processAudienceIDs(strArray[0], Web.GetSPWeb().Site);
                    aDGroupData = this.processADGroups(Connection, Web, strArray[2]);
                }
                catch
                {
                }
                base.SetValue(";;" + aDGroupData + ";;" + strArray[4]);
            }
        }

        /// <summary>
        /// Applies the same parsing as the public constructor to the item version's value, after
        /// the base field setup.
        /// </summary>
        internal TargetToField(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema) : base(Connection, Web, SPField, ItemVersion, CaptureSchema)
        {
            if ((ItemVersion != null) && (ItemVersion[SPField.InternalName] != null))
            {
                string[] strArray = ItemVersion[SPField.InternalName].ToString().Split(new char[] { ';' });
                string aDGroupData = string.Empty;
                try
                {
                    this.processAudienceIDs(strArray[0], Web.GetSPWeb().Site);
                    aDGroupData = this.processADGroups(Connection, Web, strArray[2]);
                }
                catch
                {
                }
                base.SetValue(";;" + aDGroupData + ";;" + strArray[4]);
            }
        }

        /// <summary>
        /// Resolves each newline-separated AD group path to a user entity for the group's account
        /// on the parent site, then denormalizes its logon name. A path is kept only when every
        /// step succeeds, so the returned paths and the entities added to _groups stay aligned;
        /// failed paths are dropped. Each call appends to _groups.
        /// </summary>
        private string processADGroups(IConnection Connection, ReplicatorWebEntity ParentWeb, string AudienceADGroupString)
        {
            string str = string.Empty;
            if (!string.IsNullOrEmpty(AudienceADGroupString))
            {
                List<IUserEntity> users = new List<IUserEntity>();
                List<string> groupPaths = new List<string>();
                string[] strArray = AudienceADGroupString.Split(new char[] { '\n' });
                for (int i = 0; i < strArray.Length; i++)
                {
                    try
                    {
                        ADGroup group = new ADGroup("LDAP://", strArray[i]);
                        ReplicatorUserEntity item = new ReplicatorUserEntity();
                        item.SetSPUser(ParentWeb.ParentSite, group.AccountName);
                        UserOperations.DenormalizeLogonName(item, Connection);
                        users.Add(item);
                        groupPaths.Add(strArray[i]);
                    }
                    catch
                    {
                    }
                }
                if (groupPaths.Count >= 0)
                {
                    if (this._groups == null)
                    {
                        this._groups = new ArrayList();
                    }
                    this._groups.AddRange(users.ToArray());
                    // Only the resolved paths go back into the value: three paths where the second
                    // fails yield "path1\npath3".
                    str = string.Join("\n", groupPaths.ToArray());
                }
            }
            return str;
        }

        /// <summary>
        /// Maps each comma-separated entry to an audience name. A GUID is looked up in the site's
        /// audiences, a non-GUID entry is kept as written, and any other failure is logged and the
        /// entry dropped. If the manager cannot be built, _audienceNames stays unchanged.
        /// </summary>
        private void processAudienceIDs(string AudienceString, SPSite Site)
        {
            try
            {
                AudienceManager manager = new AudienceManager(ServerContext.GetContext(Site));
                ArrayList list = new ArrayList();
                string[] strArray = AudienceString.Split(new char[] { ',' });
                foreach (string str in strArray)
                {
                    try
                    {
                        Guid audienceGuid = new Guid(str);
                        Audience audience = manager.Audiences[audienceGuid];
                        list.Add(audience.AudienceName);
                    }
                    catch (FormatException)
                    {
                        list.Add(str);
                    }
                    catch (Exception exception)
                    {
                        ReplicatorException.LogErrorException(exception);
                    }
                }
                this._audienceNames = list.ToArray(typeof(string)) as string[];
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null argument clears the value. Otherwise each name in _audienceNames is looked up on
        /// the site and its AudienceID collected, skipping unknown names. The value is then rebuilt
        /// as IDs;;rewritten groups;;segment 4 of the current value. Any failure leaves the value
        /// unchanged.
        /// </summary>
        private void processAudienceNames(string[] AudienceNames, SPSite Site)
        {
            if (AudienceNames != null)
            {
                try
                {
                    AudienceManager manager = new AudienceManager(ServerContext.GetContext(Site));
                    string str = string.Empty;
                    for (int i = 0; i < this._audienceNames.Length; i++)
                    {
                        try
                        {
                            Audience audience = manager.Audiences[this._audienceNames[i]];
                            str = str + audience.AudienceID + ",";
                        }
                        catch
                        {
                        }
                    }
                    // Removes the separator after the last ID, so "a,b," becomes "a,b". If no
                    // names resolve, the first segment is empty.
                    str = str.TrimEnd(new char[] { ',' });
                    string[] strArray = this.Value.ToString().Split(new char[] { ';' });
                    string adGroupSegment = this.processAudienceGroups(strArray[2]);
                    base.SetValue(str + ";;" + adGroupSegment + ";;" + strArray[4]);
                }
                catch
                {
                }
            }
            else
            {
                base.SetValue(null);
            }
        }

        /// <summary>
        /// Rewrites the group paths for the target. For entry i, it takes path i and group entity
        /// i, keeps the path from its first "dc=" component, and asks ADGroup for the path of the
        /// entity's name there. Paths without that component, or that fail, are dropped. Returns
        /// empty when there are no groups or no segment.
        /// </summary>
        private string processAudienceGroups(string adGroupSegment)
        {
            string str = string.Empty;
            if ((this._groups != null) && !string.IsNullOrEmpty(adGroupSegment))
            {
                List<string> list = new List<string>();
                string[] strArray = adGroupSegment.Split(new char[] { '\n' });
                for (int i = 0; i < this._groups.Count; i++)
                {
                    string path = strArray[i];
                    IUserEntity group = (IUserEntity)this._groups[i];
                    // Matches the first ",dc=" component in the path, case-insensitively, and keeps
                    // the rest from that component as the domain part.
                    int index = path.ToLower().IndexOf(",dc=");
                    if (index >= 0)
                    {
                        try
                        {
                            // Skips the comma: "CN=Sales,OU=Groups,DC=corp,DC=local" gives
                            // "DC=corp,DC=local".
                            string pathName = path.Substring(index + 1);
                            ADGroup adGroup = new ADGroup("LDAP://", pathName);
                            list.Add(adGroup.GetPath(group.EntityName));
                        }
                        catch
                        {
                        }
                    }
                }
                str = string.Join("\n", list.ToArray());
            }
            return str;
        }

        /// <summary>
        /// Rebuilds the value against the given site and returns it as text. If resolution or
        /// reading the value throws, it returns an empty string.
        /// </summary>
        public string GetResolvedAudienceField(SPSite spSite)
        {
            string str = string.Empty;
            try
            {
                this.processAudienceNames(this._audienceNames, spSite);
                str = this.Value.ToString();
            }
            catch
            {
            }
            return str;
        }

        /// <summary>
        /// Audience IDs and group paths are rebuilt first so that the base write sees resolved
        /// data. If that step fails, the write still runs with the value as it stands.
        /// </summary>
        public override void SetWSSField()
        {
            try
            {
                this.processAudienceNames(this._audienceNames, Web.GetSPWeb().Site);
            }
            catch
            {
            }
            base.SetWSSField();
        }

        public static implicit operator string(TargetToField Field)
        {
            return (string)Field.Value;
        }

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // SaveContents is passed as false, so the base does not write the value; it is written
            // below in the newer form.
            XmlElement returnValue = base.SaveToXML(XmlDoc, XmlNamespace, "TargetToMetadata", SchemaVersion, false);
            if (SchemaVersion > 2)
            {
                if (this._audienceNames != null)
                {
                    // Names are joined with ';', which LoadXML splits back into the array.
                    returnValue.Attributes.Append(XmlDoc.CreateAttribute(AUDIENCE_NAMES_ATTRIBUTE_NAME)).Value = string.Join(";", this._audienceNames);
                }
                if (this.Value != null)
                {
                    XmlElement newChild = XMLHelpers.CreateElement(XmlDoc, VALUE_ATTRIBUTE_NAME, "urn:Brabefen-Entities/1");
                    returnValue.AppendChild(newChild);
                    newChild.InnerText = this.Value.ToString();
                }
                if ((this._groups != null) && (this._groups.Count > 0))
                {
                    XmlElement groupsElement = XMLHelpers.CreateElement(XmlDoc, GROUPS_ELEMENT_NAME, "urn:Brabefen-Entities/1");
                    returnValue.AppendChild(groupsElement);
                    foreach (IUserEntity entity in this._groups)
                    {
                        groupsElement.AppendChild(entity.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", string.Empty, SchemaVersion, false));
                    }
                }
            }
            else if (this._audienceNames != null)
            {
                // For schema version 2 and lower, only the audience names are saved, as element
                // text.
                returnValue.InnerText = string.Join(";", this._audienceNames);
            }
            return returnValue;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // LoadContents is passed through to the base here, unlike in the other field types.
            base.LoadXML(Element, LoadContents, EntityFactory);
            if ((Element[VALUE_ATTRIBUTE_NAME] != null) && !string.IsNullOrEmpty(Element[VALUE_ATTRIBUTE_NAME].InnerText))
            {
                // A non-empty saved Value child replaces whatever the base loaded.
                this._value = Element[VALUE_ATTRIBUTE_NAME].InnerText;
            }
            if (Element.GetAttribute(AUDIENCE_NAMES_ATTRIBUTE_NAME) != null)
            {
                this._audienceNames = Element.GetAttribute(AUDIENCE_NAMES_ATTRIBUTE_NAME).Split(new char[] { ';' });
            }
            if (Element[GROUPS_ELEMENT_NAME] != null)
            {
                XmlElement element = Element[GROUPS_ELEMENT_NAME];
                if (this._groups == null)
                {
                    this._groups = new ArrayList();
                }
                foreach (XmlElement groupElement in element)
                {
                    // Each child element is loaded into a new "UserEntity" from the factory and
                    // appended, so the groups keep their saved order.
                    IUserEntity item = (IUserEntity)EntityFactory.CreateEntity("UserEntity");
                    item.LoadXML(groupElement, LoadContents, EntityFactory);
                    this._groups.Add(item);
                }
            }
        }
    }
}
