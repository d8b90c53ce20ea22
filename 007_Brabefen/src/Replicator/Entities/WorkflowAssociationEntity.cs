/*
 * Holds the settings of a workflow association and turns them into and out of an XML element. The
 * settings are a template name, association data, task and history list titles, start and enable
 * flags, two single users and a mixed list of users and groups. SaveToXML lets the base class
 * build the element, then appends one child per setting, the optional User1 and User2 children,
 * and Users and Groups containers that split the mixed list by type. LoadXML mirrors it: after the
 * base class reads its part, it reads the same children by name and rebuilds nested users and
 * groups as new entities. UsersArrayList and PlatformEntity stay in memory and never reach the
 * XML.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;


namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// A collection of information that describes a Workflow association.
    /// </summary>
    [Serializable]
    public class WorkflowAssociationEntity : EntityBase, IPlatformEntity
    {
        /// <summary>
        /// Enumerate the sub Ids of WorkflowAssociationEntity.
        /// </summary>
        public enum WorkflowAssociationSubId
        {
            /// <summary>
            /// The list sub id.
            /// </summary>
            List	  = 0,
            /// <summary>
            /// The SPD sub Id.
            /// </summary>
            SPD		  = 1,
            /// <summary>
            /// The content type sub Id.
            /// </summary>
            ContentType = 2,
            /// <summary>
            /// The SPD Web sub id.
            /// </summary>
            SPDWeb	  = 3,
            /// <summary>
            /// The web sub id.
            /// </summary>
            Web         = 4
        };
        #region WorkflowAssociationEntity
        /// <summary>
        /// The entity element name.
        /// </summary>
        public const string ENTITY_ELEMENT_NAME = "WorkflowAssociationEntity";
        
        /// <summary>
        /// Store the users and groups associated to the entity.
        /// </summary>
        [NonSerialized]
        private ArrayList usersArrayList;

        /// <summary>
        /// Gets or sets teh ArrayList associated to the entity.
        /// </summary>
        public ArrayList UsersArrayList
        {
            // Kept only in memory: the field is marked NonSerialized, and neither SaveToXML nor
            // LoadXML touches it.
            get { return usersArrayList; }
            set { usersArrayList = value; }
        }

        /// <summary>
        /// Starts as an empty array, so a new entity saves empty Users and Groups containers. The
        /// setter accepts null, which SaveToXML checks for. LoadXML always replaces the array with
        /// a new one.
        /// </summary>
        private IEntity[] _users = new IEntity[0];

        /// <summary>
        /// An array containing the users and groups assigned to the entity.
        /// </summary>
        public IEntity[] Users
        {
            set {_users = value;}
            get {return _users;}
        }

        /// <summary>
        /// Saved as a child named User1 with SaveContents false and read back with LoadContents
        /// false. When it is null no child is written, and LoadXML then leaves the property as it
        /// was.
        /// </summary>
        private ReplicatorUserEntity user1;
		
        /// <summary>
        /// The main user of the entity.
        /// </summary>
        public ReplicatorUserEntity User1
        {
            get {return user1;}
            set {user1 = value;}
        }

        /// <summary>
        /// Handled like User1, but under the child name User2.
        /// </summary>
        private ReplicatorUserEntity user2;
		
        /// <summary>
        /// Another user associated to the entity.
        /// </summary>
        public ReplicatorUserEntity User2
        {
            get {return user2;}
            set {user2 = value;}
        }

        /// <summary>
        /// Defaults to empty rather than null, so a new entity writes an empty BaseTemplateName
        /// element; the other string fields below start the same way.
        /// </summary>
        private string _templateName = string.Empty;

        /// <summary>
        /// The name of the template the Workflow uses.
        /// </summary>
        public string BaseTemplateName
        {
            get
            {
                return _templateName;
            }
            set
            {
                _templateName = value;
            }
        }

        /// <summary>
        /// Written inside a CDATA section rather than as plain text, so markup characters in the
        /// data are carried without escaping, and LoadXML takes the value from that section.
        /// </summary>
        private string _associationData = string.Empty;

        /// <summary>
        /// Various data to be associated with the entity.
        /// </summary>
        public string AssociationData
        {
            get
            {
                return _associationData;
            }
            set
            {
                _associationData = value;
            }
        }

        private string _taskListTitle = string.Empty;

        /// <summary>
        /// The title of the associated Task list.
        /// </summary>
        public string TaskListTitle
        {
            get
            {
                return _taskListTitle;
            }
            set
            {
                _taskListTitle = value;
            }
        }

        private string _historyListTitle = string.Empty;

        /// <summary>
        /// The title of the associated History List.
        /// </summary>
        public string HistoryListTitle
        {
            get
            {
                return _historyListTitle;
            }
            set
            {
                _historyListTitle = value;
            }
        }

        /// <summary>
        /// The boolean settings below are written with XmlConvert, which gives the text true or
        /// false, and are read back with XmlConvert.ToBoolean.
        /// </summary>
        private bool _allowManual = false;

        /// <summary>
        /// Is the Workflow allowed Manual Users?
        /// </summary>
        public bool AllowManual
        {
            get
            {
                return _allowManual;
            }
            set
            {
                _allowManual = value;
            }
        }

        private bool _autoStartCreate = false;
        
        /// <summary>
        /// Is the Workflow set to AutoStartCreate?
        /// </summary>
        public bool AutoStartCreate
        {
            get
            {
                return _autoStartCreate;
            }
            set
            {
                _autoStartCreate = value;
            }
        }

        private bool _autoStartChange = false;

        /// <summary>
        /// Is the Workflow Set to AutoStartChange?
        /// </summary>
        public bool AutoStartChange
        {
            get
            {
                return _autoStartChange;
            }
            set
            {
                _autoStartChange = value;
            }
        }

        private bool _enabled = false;
        
        /// <summary>
        /// Is the Workflow enabled?
        /// </summary>
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }

        /// <summary>
        /// AlertFlag is the only setting that LoadXML checks for before reading. XML without an
        /// AlertFlag child still loads and keeps the current value, which is false on a new entity.
        /// </summary>
        private bool _alertFlag = false;

        /// <summary>
        /// Flags if the Workflow uses Alerts?
        /// </summary>
        public bool AlertFlag
        {
            get
            {
                return _alertFlag;
            }
            set
            {
                _alertFlag = value;
            }
        }

        private bool _isDeclarative = false;

        /// <summary>
        /// Flags if the Workflow is declarative.
        /// </summary>
        public bool IsDeclarative
        {
            get
            {
                return _isDeclarative;
            }
            set
            {
                _isDeclarative = value;
            }
        }

        private bool _contentTypePushDown = false;

        /// <summary>
        /// Is ContentType Push Down set?
        /// </summary>
        public bool ContentTypePushDown
        {
            get
            {
                return _contentTypePushDown;
            }
            set
            {
                _contentTypePushDown = value;
            }
        }

        /// <summary>
        /// The Platform Entity associated with this Entity dependent on which Platform is being
        /// utilized.
        /// </summary>
        [NonSerialized]
        private Object _platformEntity = null;
        /// <summary>
        /// Returns the Platform Entity
        /// </summary>
        public Object PlatformEntity
        {
            // Marked NonSerialized and not written to XML, so an entity filled by LoadXML keeps
            // whatever was set here before, null on a new one.
            get { return _platformEntity; }
            set { _platformEntity = value; }
        }
        #endregion
        #region IReplicatorEntity Members

        /// <summary>
        /// See <see cref="Brabefen.Entities.IEntity.SaveToXML"/>.
        /// </summary>
        /// <inheritdoc/>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // The element name falls back to WorkflowAssociationEntity when none is given; a
            // non-empty ElementName replaces it.
            string name = ENTITY_ELEMENT_NAME;

            if (!string.IsNullOrEmpty(ElementName))
            {
                name = ElementName;
            }

            // The rep prefix is added only when the caller passes exactly the replicator
            // namespace. ElementName Assoc in that namespace becomes rep:Assoc, while any other
            // namespace, null included, leaves the name unprefixed.
            if (XmlNamespace == "urn:Brabefen-Replicator/1")
            {
                name = string.Format("{0}:{1}", "rep", name);
            }

            // The base class builds the element and writes its own part. This method then appends
            // the association's own children to it, each created through XMLHelpers in the
            // caller's namespace.
            XmlElement retElement = base.SaveToXML(XmlDoc, XmlNamespace, name, SchemaVersion, SaveContents);
            XmlElement newElement;

            newElement = (XmlElement)retElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "AllowManual", XmlNamespace));
            newElement.InnerText = System.Xml.XmlConvert.ToString(this.AllowManual);
            
            // Built in three steps (element, CDATA node, then attach) because the value goes into
            // a CDATA node instead of InnerText.
            XmlElement AssociationDataElement = XMLHelpers.CreateElement(XmlDoc, "AssociationData", XmlNamespace);
            XmlNode AssociationDataCData = XmlDoc.CreateCDataSection(this.AssociationData);
            AssociationDataElement.AppendChild(AssociationDataCData);
            retElement.AppendChild(AssociationDataElement);
            
            newElement = (XmlElement)retElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "AutoStartChange", XmlNamespace));
            newElement.InnerText = System.Xml.XmlConvert.ToString(this.AutoStartChange);

            newElement = (XmlElement)retElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "AutoStartCreate", XmlNamespace));
            newElement.InnerText = System.Xml.XmlConvert.ToString(AutoStartCreate);

            newElement = (XmlElement)retElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "BaseTemplateName", XmlNamespace));
            newElement.InnerText = this.BaseTemplateName;

            newElement = (XmlElement)retElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "ContentTypePushDown", XmlNamespace));
            newElement.InnerText = System.Xml.XmlConvert.ToString(this.ContentTypePushDown);

            newElement = (XmlElement)retElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "Enabled", XmlNamespace));
            newElement.InnerText = System.Xml.XmlConvert.ToString(this.Enabled);

            newElement = (XmlElement)retElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "AlertFlag", XmlNamespace));
            newElement.InnerText = System.Xml.XmlConvert.ToString(this.AlertFlag);

            newElement = (XmlElement)retElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "HistoryListTitle", XmlNamespace));
            newElement.InnerText = this.HistoryListTitle;

            newElement = (XmlElement)retElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "IsDeclarative", XmlNamespace));
            newElement.InnerText = System.Xml.XmlConvert.ToString(this.IsDeclarative);

            newElement = (XmlElement)retElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "TaskListTitle", XmlNamespace));
            newElement.InnerText = this.TaskListTitle;

            // Single users are written with SaveContents false whatever the caller asked for,
            // which matches the false that LoadXML passes when reading them back.
            if (this.User1 != null)
            {
                XmlElement userElement = this.User1.SaveToXML(XmlDoc, XmlNamespace, "User1", SchemaVersion, false);
                retElement.AppendChild(userElement);
            }

            if (this.User2 != null)
            {
                XmlElement userElement = this.User2.SaveToXML(XmlDoc, XmlNamespace, "User2", SchemaVersion, false);
                retElement.AppendChild(userElement);
            }

            // Both containers are appended before the loop, even when Users is null or empty, so
            // LoadXML finds them in any XML written here.
            XmlElement usersElement = XMLHelpers.CreateElement(XmlDoc, "Users", XmlNamespace);
            retElement.AppendChild(usersElement);

            XmlElement groupsElement = XMLHelpers.CreateElement(XmlDoc, "Groups", XmlNamespace);
            retElement.AppendChild(groupsElement);

            if (Users != null)
            {
                // Each entry is sorted by runtime type: users go under Users and groups under
                // Groups, and an entry of any other IEntity type is not written. For Users holding
                // group G, user A and user B, the XML has Users with A and B and Groups with G.
                for (int i = 0; i < this.Users.Length; i++)
                {
                    if (Users[i] is ReplicatorUserEntity)
                    {
                        ReplicatorUserEntity userObject = (ReplicatorUserEntity)Users[i];
                        usersElement.AppendChild(userObject.SaveToXML(XmlDoc, XmlNamespace, "User", SchemaVersion, false));
                        
                    }
                    
                    if (Users[i] is ReplicatorGroupEntity)
                    {
                        ReplicatorGroupEntity groupObject = (ReplicatorGroupEntity)Users[i];
                        groupsElement.AppendChild(groupObject.SaveToXML(XmlDoc, XmlNamespace, "Group", SchemaVersion, false));
                    }
                }
            }

            return retElement;
        }

        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        /// <see cref="Brabefen.Entities.IEntity.LoadXML"/>
        /// <param name="Element"></param>
        /// <param name="LoadContents"></param>
        /// <param name="EntityFactory"></param>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // The base class reads its own part first. The rest looks children up by qualified
            // name through the XmlElement indexer, so the order of the children does not matter.
            base.LoadXML(Element, LoadContents, EntityFactory);

            // AllowManual and the other settings read without a null check must be present; for a
            // missing child the indexer returns null and the read throws.
            this.AllowManual = System.Xml.XmlConvert.ToBoolean(Element["AllowManual"].InnerText);

            // AssociationData is optional: without the child, or with an empty one, the current
            // value stays, which is empty on a new entity.
            if (Element["AssociationData"] != null && Element["AssociationData"].FirstChild != null)
            {
                // The first child is taken as the CDATA section that SaveToXML writes.
                this.AssociationData = (Element["AssociationData"].FirstChild as XmlCDataSection).Value;
            }

            this.AutoStartChange = System.Xml.XmlConvert.ToBoolean(Element["AutoStartChange"].InnerText);

            this.AutoStartCreate = System.Xml.XmlConvert.ToBoolean(Element["AutoStartCreate"].InnerText);

            this.BaseTemplateName = Element["BaseTemplateName"].InnerText;

            this.ContentTypePushDown = System.Xml.XmlConvert.ToBoolean(Element["ContentTypePushDown"].InnerText);

            this.Enabled = System.Xml.XmlConvert.ToBoolean(Element["Enabled"].InnerText);

            if (Element["AlertFlag"] != null)
            {
                this.AlertFlag = System.Xml.XmlConvert.ToBoolean(Element["AlertFlag"].InnerText);
            }

            this.HistoryListTitle = Element["HistoryListTitle"].InnerText;

            this.IsDeclarative = System.Xml.XmlConvert.ToBoolean(Element["IsDeclarative"].InnerText);

            this.TaskListTitle = Element["TaskListTitle"].InnerText;


            XmlElement userElement;
            // User1 and User2 are optional, and each is rebuilt as a new ReplicatorUserEntity read
            // with LoadContents false.
            if (Element["User1"] != null)
            {
                userElement = Element["User1"];
                ReplicatorUserEntity user = new ReplicatorUserEntity();
                user.LoadXML(userElement, false, EntityFactory);
                this.User1 = user;
            }

            if (Element["User2"] != null)
            {
                userElement = Element["User2"];
                ReplicatorUserEntity user = new ReplicatorUserEntity();
                user.LoadXML(userElement, false, EntityFactory);
                this.User2 = user;
            }

            // Users and groups are gathered into one list, which replaces the whole Users array at
            // the end, so earlier entries are dropped.
            List<IEntity> users = new List<IEntity>();

            if (Element["Users"] != null)
            {
                // Only children whose qualified name is exactly User are read. They load with the
                // caller's LoadContents, unlike User1 and User2.
                foreach (XmlElement uElement in Element["Users"].ChildNodes)
                {
                    if (uElement.Name == "User")
                    {
                        ReplicatorUserEntity userEntity = new ReplicatorUserEntity();
                        userEntity.LoadXML(uElement, LoadContents, EntityFactory);
                        users.Add(userEntity);
                    }
                }
            }

            if (Element["Groups"] != null)
            {
                // Groups are appended after all users, so the mixed order comes back changed: the
                // list saved as G, A, B loads as A, B, G.
                foreach (XmlElement gElement in Element["Groups"].ChildNodes)
                {
                    if (gElement.Name == "Group")
                    {
                        ReplicatorGroupEntity group = new ReplicatorGroupEntity();
                        group.LoadXML(gElement, LoadContents, EntityFactory);
                        users.Add(group);
                    }
                }
            }
            
            // An element with neither container still ends with an empty array, not null.
            this.Users = users.ToArray();
        }

        #endregion
    }
}
