/*
 * Converts a SharePoint person-or-group column value into replicator user and group entities,
 * writes it back to a target web, and round-trips it through XML. The constructor reads the item
 * version through parseUser. parseUser stores one entity, or an ArrayList of entities, through
 * SetValue. IsGroup marks a single group value and ContainsMultipleValues marks multi-value
 * columns. SetWSSField later resolves each stored entity against the target site, builds either a
 * value string or an SPFieldUserValueCollection, and hands it to setValueInternal before the base
 * class writes it. SaveToXML and LoadXML carry the same entities under a UserEntities element, and
 * LoadXML rebuilds the single-versus-list shape from how many children it finds.
 */
using System;
using System.Xml;
using System.Collections;
using System.Data;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using Brabefen.Replicator.Utilities;
using Brabefen.Replicator.Entities;
using Brabefen.Connections;
using Brabefen.Utilities;
using Brabefen.Entities;
using Brabefen.Replicator;

namespace Brabefen.EntityOperations.SOM.FieldTypes
{
    /// <summary>
    /// The value is a single ReplicatorUserEntity or ReplicatorGroupEntity, an ArrayList that can
    /// mix both, or null.
    /// </summary>
    [Serializable]
    public class UserField : Field
    {
        #region [Constructors]
        /// <summary>
        /// Builds a field with no parsing; the value stays unset until SetValue or LoadXML fills
        /// it.
        /// </summary>
        internal UserField()
        {
        }

        internal UserField(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema)
            : base(Connection, Web, SPField, ItemVersion, CaptureSchema)
        {
            // Parsing runs only after the base constructor has finished with the same arguments.
            parseUser(Connection, Web, SPField, ItemVersion);
        }
        #endregion

        #region [Parsers]

        /// <summary>
        /// Does nothing when ItemVersion is null. The cast to SPFieldUser throws if the column is
        /// not a user column. Multi-value columns give one entity per entry. A single value is
        /// tried first as a site group and then as a user.
        /// </summary>
        private void parseUser(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion)
        {           
            //processing? we might have not have the field if not the same type
            if (ItemVersion != null)
            {
                SPFieldUser spFUser = (SPFieldUser)SPField;
                ArrayList UserEntities = new ArrayList();

                if (ItemVersion != null)
                {
                    if (spFUser.AllowMultipleValues)
                    {
                        // Set before the value is read, so the field counts as multi-value even
                        // when the stored collection is null and no value is set.
                        this.ContainsMultipleValues = true;

                        SPFieldUserValueCollection fCollection = (SPFieldUserValueCollection)ItemVersion[SPField.InternalName];

                        if (fCollection != null)
                        {
                            foreach (SPFieldUserValue fUser in fCollection)
                            {
                                // Each entry has its own empty catch, so an entry that cannot be
                                // resolved is dropped and the rest still load.
                                try
                                {
                                    if (fUser.User == null)
                                    {

                                        //user is a group
                                        ReplicatorGroupEntity rDGEBuddy = new ReplicatorGroupEntity();
                                        rDGEBuddy.SetSPGroup(Web.ParentSite, fUser.ToString());
                                        UserEntities.Add(rDGEBuddy);

                                    }
                                    else
                                    {

                                        //user is a user
                                        ReplicatorUserEntity udBuddy = new ReplicatorUserEntity();
                                        udBuddy.SetSPUser(Web.ParentSite, fUser.ToString());
                                        // Single users go through DenormalizeLogonName with the
                                        // connection here and in the single-value path alike.
                                        UserOperations.DenormalizeLogonName(udBuddy, Connection);

                                        UserEntities.Add(udBuddy);
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // The list is stored even if every entry failed, so the value can be
                            // an empty ArrayList rather than null.
                            this.SetValue(UserEntities);
                        }
                    }
                    else
                    {
                        string userValue = String.Empty;

                        // A null stored value leaves the field unset; SetValue is not called at
                        // all in that case.
                        if (ItemVersion != null && ItemVersion[SPField.InternalName] != null)
                        {
                            userValue = ItemVersion[SPField.InternalName].ToString();

                            if (userValue != null)
                            {
                                ReplicatorGroupEntity rDGE = new ReplicatorGroupEntity();
                                // The text before the first ';' is parsed as the group ID.
                                // Example: for "5;#Name", sepLoc is 1 and id is 5.
                                int sepLoc = userValue.IndexOf(';');
                                int id = int.Parse(userValue.Substring(0, sepLoc));
                                SPGroup group = null;
                                try
                                {
                                    // A failed lookup is swallowed and leaves group null, which
                                    // makes the value be treated as a user.
                                    group = Web.ParentSite.GetSPSite().RootWeb.SiteGroups.GetByID(id);
                                }
                                catch { }
                                if (group != null)
                                {
                                    rDGE.SetSPGroup(Web.ParentSite, userValue);
                                    SetValue(rDGE);
                                    // Within this class IsGroup is set to true only here and in
                                    // LoadXML; SetWSSField reads it to pick which entity type
                                    // Value holds.
                                    IsGroup = true;
                                }

                                // Any ID that does not match a site group of the root web falls
                                // through to a user entity.
                                if (!IsGroup)
                                {
                                    ReplicatorUserEntity udBuddy = new ReplicatorUserEntity();
                                    udBuddy.SetSPUser(Web.ParentSite, userValue);
                                    UserOperations.DenormalizeLogonName(udBuddy, Connection);
                                    SetValue(udBuddy);
                                }
                            }
                            else
                            {
                                SetValue(null);
                            }
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// SetWSSField reads this only for single-value fields, to choose between the group branch
        /// and the user branch.
        /// </summary>
        public bool IsGroup { get; set; }

        public override void SetContext(IConnection Connection, object Context, IEntityOperationHost OperationsHost)
        {
            base.SetContext(Connection, Context, OperationsHost);
        }

        /// <summary>
        /// Resolves the stored entities on the target web and passes the result to
        /// setValueInternal. base.SetWSSField is called only while doSetValue stays true.
        /// doSetValue turns false only in the single-user path, when the target item already holds
        /// a user and no replacement user was found. The existing value is then kept rather than
        /// overwritten.
        /// </summary>
        public override void SetWSSField()
        {
            bool doSetValue = true;
            if (Value != null)
            {
                if (ContainsMultipleValues)
                {
                    SPFieldUserValueCollection fuCollection = new SPFieldUserValueCollection();
                    // Multi-value values are stored as an ArrayList by both parseUser and LoadXML,
                    // which this cast relies on.
                    ArrayList buddy = (ArrayList)this.Value;
                    for (int i = 0; i < buddy.Count; i++)
                    {
                        if (buddy[i] is ReplicatorGroupEntity)
                        {
                            ReplicatorGroupEntity dge = (ReplicatorGroupEntity)buddy[i];
                            dge.ParentEntity = Web;
                            // Looks up the group on the target site by its stored identity. A
                            // group that is not found is left out of the collection.
                            dge = dge.FindGroup(null, Web.ParentSite, false, true);
                            if (dge != null)
                            {
                                fuCollection.Add(new SPFieldUserValue(Web.GetSPWeb(), dge.MemberString.ToString()));
                            }
                        }
                        else
                        {
                            // A user that cannot be cast or found is dropped by the empty catch.
                            try
                            {
                                ReplicatorUserEntity ude = (ReplicatorUserEntity)buddy[i];
                                ReplicatorUserEntity sude = (ReplicatorUserEntity)new UserOperations(this.OperationsHost).FindEntity(Web.ParentSite, ude, null);
                                // Accounts that IsSystem matches are left out of the collection.
                                if (!IsSystem((SPUser)sude.PlatformEntity))
                                {
                                    fuCollection.Add(new SPFieldUserValue(Web.GetSPWeb(), sude.MemberString.ToString()));
                                }
                            }
                            catch { }
                        }
                    }

                    // The collection is written even when it is empty, so a multi-value field
                    // whose entries all fail to resolve ends up holding no users.
                    this.setValueInternal(fuCollection);
                }
                else
                {
                    string item = string.Empty;

                    if (this.IsGroup)
                    {
                        SPGroup group = null;
                        try
                        {
                            ((ReplicatorGroupEntity)Value).ParentEntity = Web;
                            // Any failure here, including FindGroup returning nothing, leaves
                            // group null.
                            group = ((ReplicatorGroupEntity)Value).FindGroup(OperationsHost, Web.ParentSite, false, true).GetSPGroup();
                        }
                        catch { }

                        if (group != null)
                        {
                            string spGroupLoginName = string.Empty;
                            // On versions other than WSS30 the group's LoginName is read by
                            // reflection. WSS30, or an empty result, falls back to the group Name.
                            if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
                            {
                                spGroupLoginName = (string)typeof(SPGroup).GetProperty("LoginName").GetValue(group, null);
                            }
                            if (String.IsNullOrEmpty(spGroupLoginName))
                            {
                                spGroupLoginName = group.Name;
                            }

                            // The value string is built from the group ID and the chosen login
                            // name.
                            item = new SPFieldUserValue(Web.GetSPWeb(), group.ID, spGroupLoginName).ToString();
                        }
                        else
                        {
                            // With no matching group, item is null and the field gets no value.
                            item = null;
                        }
                    }
                    else
                    {
                        SPUser user = null;
                        try
                        {
                            ((ReplicatorUserEntity)Value).ParentEntity = Web.ParentSite;
                            // FindUser failures are swallowed; user stays null and the fallbacks
                            // below decide the result.
                            user = ((ReplicatorUserEntity)Value).FindUser(OperationsHost, Web, false, false, false, true).GetSPUser();
                        }
                        catch { }

                        // When ReMapUserToContainerOwner is on, an unresolved user is replaced by
                        // the site collection owner.
                        if (user == null && Connection.ReMapUserToContainerOwner)
                        {
                            user = Web.GetSPWeb().Site.Owner;
                        }

                        //we don't wanna the value to be updated with defaults from OTB
                        try
                        {
                            // Reads the target field's current value, parsing a string form into
                            // an SPFieldUserValue so its User can be checked. Any error leaves
                            // doSetValue true.
                            object Temp = GetWSSField();
                            SPUser SPUser = null;
                            if (Temp is string)
                            {
                                Temp = new SPFieldUserValue(Web.GetSPWeb(), (string)Temp);
                            }
                            if (Temp is SPFieldUserValue)
                                SPUser = ((SPFieldUserValue)Temp).User;

                            // If the target already holds a user, the write goes ahead only when a
                            // replacement user was resolved.
                            if (SPUser != null)
                                doSetValue = user != null;
                        }
                        catch
                        {
                        }

                        if (doSetValue)
                        {
                            if (user != null)
                            {
                                item = new SPFieldUserValue(Web.GetSPWeb(), user.ID, user.LoginName).ToString();
                            }
                            else
                            {
                                // With no resolved user and no existing user to keep, the web's
                                // current user is written.
                                item = new SPFieldUserValue(Web.GetSPWeb(), Web.GetSPWeb().CurrentUser.ID, Web.GetSPWeb().CurrentUser.LoginName).ToString();
                            }
                        }
                    }
                    // item is still passed to setValueInternal when doSetValue is false; only the
                    // base write below is skipped.
                    this.setValueInternal(item);
                }
            }


            if (doSetValue)
            {
                base.SetWSSField();
            }
        }

        /// <summary>
        /// A user counts as a system account when its ID equals the fixed value checked first, when
        /// its LoginName is null, or when the lowercased login starts with "nt authority" or
        /// "system". Example: "NT AUTHORITY\LOCAL SERVICE" lowercases to a match.
        /// </summary>
        private Boolean IsSystem(SPUser user)
        {
            if (user.ID.Equals(1073741823)) { return true; }
            if (user.LoginName == null) { return true; }
            if (user.LoginName.ToLower().StartsWith("nt authority")) { return true; }
            if (user.LoginName.ToLower().StartsWith("system")) { return true; }

            return false;

        }

        #region [Overrides]
        /// <summary>
        /// The root name comes from the fixed UserMetadata name, and the ElementName argument is
        /// not used. The base call gets false for SaveContents, so only this method writes the
        /// value. An empty UserEntities element is added in every case; it gets one child per
        /// entity only when SaveContents is true and a value is set.
        /// </summary>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            XmlElement root = base.SaveToXML(XmlDoc, XmlNamespace, XMLHelpers.getElementName("UserMetadata", "rep"), SchemaVersion, false);

            //end setting. Now the user stuff.
            XmlElement users = XmlDoc.CreateElement("UserEntities", "urn:Brabefen-Entities/1");
            root.AppendChild(users);

            // The non-short-circuit & evaluates both sides but gives the same result as && for
            // these two bools.
            if ((_value != null) & SaveContents)
            {
                if (_value is ArrayList)
                {
                    foreach (Object buddy in (ArrayList)_value)
                    {
                        if (buddy is ReplicatorUserEntity)
                        {
                            addUserElement(XmlDoc, users, XmlNamespace, SchemaVersion, (ReplicatorUserEntity)buddy);
                        }
                        else
                        {
                            // Any list entry that is not a user entity is cast to a group entity.
                            addGroupElement(XmlDoc, users, XmlNamespace, SchemaVersion, (ReplicatorGroupEntity)buddy);
                        }
                    }
                }
                else
                    if (_value is ReplicatorUserEntity)
                    {
                        addUserElement(XmlDoc, users, XmlNamespace, SchemaVersion, (ReplicatorUserEntity)_value);
                    }
                    else
                    {
                        addGroupElement(XmlDoc, users, XmlNamespace, SchemaVersion, (ReplicatorGroupEntity)_value);
                    }
            }

            return root;
        }


        /// <summary>
        /// Appends the group's own XML, saved with an empty element name and no contents, as a
        /// child of UserEntities.
        /// </summary>
        private void addGroupElement(XmlDocument XmlDoc, XmlElement usersElement, string XmlNamespace, short SchemaVersion, ReplicatorGroupEntity GroupToAdd)
        {
            XmlElement userNode = GroupToAdd.SaveToXML(XmlDoc, XmlNamespace, string.Empty, SchemaVersion, false);
            usersElement.AppendChild(userNode);
        }

        /// <summary>
        /// Same as addGroupElement, but for a user entity.
        /// </summary>
        private void addUserElement(XmlDocument XmlDoc, XmlElement usersElement, string XmlNamespace, short SchemaVersion, ReplicatorUserEntity UserToAdd)
        {
            XmlElement userNode = UserToAdd.SaveToXML(XmlDoc, XmlNamespace, string.Empty, SchemaVersion, false);
            usersElement.AppendChild(userNode);
        }

        /// <summary>
        /// Loads the base state without contents, then rebuilds the entities from the UserEntities
        /// children. Children are matched by local name through ToUpper, and other names are
        /// skipped. Exactly one entity on a single-value field becomes a plain value, none becomes
        /// null, and anything else becomes an ArrayList. Example: one UserEntity on a multi-value
        /// field still gives a one-item list.
        /// </summary>
        public override void LoadXML(XmlElement Element, bool LoadContents, Brabefen.Entities.IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, false, EntityFactory);

            if (LoadContents)
            {
                ArrayList buddies = new ArrayList();
                // SaveToXML always writes this element, even when it has no children.
                foreach (XmlElement userElement in XMLHelpers.GetElement(Element, "UserEntities").ChildNodes)
                {
                    if (userElement.LocalName.ToUpper() == "USERENTITY")
                    {
                        ReplicatorUserEntity RUE = new ReplicatorUserEntity();

                        RUE.LoadXML(userElement, false, null);

                        buddies.Add(RUE);
                    }
                    else
                        if (userElement.LocalName.ToUpper() == "GROUPENTITY")
                        {
                            // Any group element sets IsGroup, even inside a multi-value list,
                            // where SetWSSField does not read it.
                            IsGroup = true;

                            ReplicatorGroupEntity RGE = new ReplicatorGroupEntity();

                            RGE.LoadXML(userElement, false, null);

                            buddies.Add(RGE);
                        }
                }
                if (buddies.Count == 1 && !ContainsMultipleValues)
                {
                    SetValue(buddies[0]);
                }
                else
                    if (buddies.Count == 0)
                    {
                        SetValue(null);
                    }
                    else
                    {
                        SetValue(buddies);
                    }
            }
        }
        #endregion

    }
}
