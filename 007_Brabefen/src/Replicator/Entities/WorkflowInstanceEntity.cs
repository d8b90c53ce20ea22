/*
 * Carries the state of one workflow instance and converts it to and from an XML element. That
 * state is its base workflow id, template and association names, modification text, creation time,
 * initiator, and a mixed list of users and groups. SaveToXML has the base class build the element
 * and appends one child per value: scalar children go in the fixed replicator namespace, nested
 * user entities in the caller's namespace. LoadXML reads the same children back by name after the
 * base class reads its part, and adds users and groups to the existing Users list. PlatformEntity
 * is kept only in memory.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// Entity containing information about a workflow instance.
    /// </summary>
    [Serializable]
    public class WorkflowInstanceEntity : EntityBase, IPlatformEntity
    {
        /// <summary>
        /// Represents the Workflow Event Id
        /// </summary>
        public enum WorkflowEvent
        {
            /// <summary>
            /// The Web WorkflowInstance Add EventID
            /// </summary>
            WebWorkflowInstanceAdd = 4152,
        }
        /// <summary>
        /// The ENTITY Element name
        /// </summary>
        public const string ENTITY_ELEMENT_NAME = "WorkflowInstanceEntity";
       
        /// <summary>
        /// Guid.Empty until set. SaveToXML writes it through XmlConvert as a BaseID child, and
        /// LoadXML parses that text back with XmlConvert.ToGuid.
        /// </summary>
        private Guid _baseId = Guid.Empty;
        
        /// <summary>
        /// The Guid of the Base workflow.
        /// </summary>
        public Guid BaseId
        {
            get
            {
                return _baseId;
            }
            set
            {
                _baseId = value;
            }
        }
        
        /// <summary>
        /// Written as true or false through XmlConvert and read back with XmlConvert.ToBoolean.
        /// </summary>
        private bool _isDeclarative = false;

        /// <summary>
        /// Is the workflow delcarative?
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
        
        /// <summary>
        /// String fields start empty, not null, so a new entity writes empty elements for them.
        /// </summary>
        private string _baseTemplateName = string.Empty;

        /// <summary>
        /// The name of the template the Workflow uses.
        /// </summary>
        public string BaseTemplateName
        {
            get
            {
                return _baseTemplateName;
            }
            set
            {
                _baseTemplateName = value;
            }
        }

        /// <summary>
        /// Saved under the child name AssociationName, not under the property name.
        /// </summary>
        private string _workFlowAssociationName = string.Empty;

        /// <summary>
        /// The Workflows association name.
        /// </summary>
        public string WorkflowAssociationName
        {
            get
            {
                return _workFlowAssociationName;
            }
            set
            {
                _workFlowAssociationName = value;
            }
        }

        private string _workFlowModification = string.Empty;

        /// <summary>
        /// The WorkflowModification
        /// </summary>
        public string WorkflowModification
        {
            get
            {
                return _workFlowModification;
            }
            set
            {
                _workFlowModification = value;
            }
        }
        
        /// <summary>
        /// Starts as an empty list. LoadXML adds to it rather than replacing it, so loading into an
        /// entity that already holds entries keeps them and appends the loaded ones.
        /// </summary>
        List<IEntity> _users = new List<IEntity>();

        /// <summary>
        /// The users associated.
        /// </summary>
        public List<IEntity> Users
        {
            get
            {
                return _users;
            }
            set
            {
                _users = value;
            }
        }

        /// <summary>
        /// DateTime.MinValue until set. It is round-tripped with RoundtripKind so its Kind
        /// survives: a Utc value is written with a trailing Z, a Local one with its offset, and an
        /// Unspecified one with neither.
        /// </summary>
        private DateTime _workflowCreated = DateTime.MinValue;

        /// <summary>
        /// When the workflow was created
        /// </summary>
        public DateTime WorkflowCreated
        {
            get
            {
                return _workflowCreated;
            }
            set
            {
                _workflowCreated = value;
            }
        }

        /// <summary>
        /// Optional. Saved as a WorkflowInitiator child with SaveContents false and read back with
        /// LoadContents false.
        /// </summary>
        private ReplicatorUserEntity _workflowInitiator = null;

        /// <summary>
        /// The users that initiated the workflow
        /// </summary>
        public ReplicatorUserEntity WorkflowInitiator
        {
            get
            {
                return _workflowInitiator;
            }
            set
            {
                _workflowInitiator = value;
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
            // Marked NonSerialized and not written to XML, so LoadXML leaves this value untouched.
            get { return _platformEntity; }
            set { _platformEntity = value; }
        }

        #region IReplicatorEntity Members

        /// <summary>
        /// See <see cref="Brabefen.Entities.IEntity.SaveToXML"/>.
        /// </summary>
        /// <inheritdoc/>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // A default name is used without a prefix, but a supplied name always gets the rep
            // prefix, whatever the namespace. ElementName Instance becomes rep:Instance, while
            // null or empty gives WorkflowInstanceEntity.
            string name = ENTITY_ELEMENT_NAME;

            if (!string.IsNullOrEmpty(ElementName))
            {
                name = string.Format("{0}:{1}", "rep", ElementName);
            }
            XmlElement retElement;

            // The value children below are always created in the fixed replicator namespace,
            // whatever XmlNamespace is, and carry no prefix, so LoadXML finds them by their bare
            // names.
            retElement = base.SaveToXML(XmlDoc, XmlNamespace, name, SchemaVersion, SaveContents);
            (retElement.AppendChild(XmlDoc.CreateElement("BaseTemplateName", "urn:Brabefen-Replicator/1")) as XmlElement).InnerText = BaseTemplateName;
            (retElement.AppendChild(XmlDoc.CreateElement("AssociationName", "urn:Brabefen-Replicator/1")) as XmlElement).InnerText = WorkflowAssociationName;
            (retElement.AppendChild(XmlDoc.CreateElement("WorkflowModification", "urn:Brabefen-Replicator/1")) as XmlElement).InnerText = WorkflowModification;
            (retElement.AppendChild(XmlDoc.CreateElement("Created", "urn:Brabefen-Replicator/1")) as XmlElement).InnerText 
                = System.Xml.XmlConvert.ToString(WorkflowCreated, XmlDateTimeSerializationMode.RoundtripKind);

            // Only the initiator, users and groups use the caller's namespace.
            if (WorkflowInitiator != null)
            {
                retElement.AppendChild(WorkflowInitiator.SaveToXML(XmlDoc, XmlNamespace, "WorkflowInitiator", SchemaVersion, false));
            }


            (retElement.AppendChild(XmlDoc.CreateElement("IsDeclarative", "urn:Brabefen-Replicator/1")) as XmlElement).InnerText
                = System.Xml.XmlConvert.ToString(this.IsDeclarative);

            (retElement.AppendChild(XmlDoc.CreateElement("BaseID", "urn:Brabefen-Replicator/1")) as XmlElement).InnerText
                = System.Xml.XmlConvert.ToString(this.BaseId);

            // Both containers are always written, even when empty, so the element has the same
            // shape whatever the list holds.
            XmlElement usersElement = XmlDoc.CreateElement("Users", "urn:Brabefen-Replicator/1");
            retElement.AppendChild(usersElement);

            XmlElement groupsElement = XmlDoc.CreateElement("Groups", "urn:Brabefen-Replicator/1");
            retElement.AppendChild(groupsElement);

            if (Users != null)
            {
                // Entries are split by runtime type into Users and Groups, and an entry of neither
                // type is skipped. The mixed order is lost, since LoadXML adds all users before
                // all groups.
                for (int i = 0; i < Users.Count; i++)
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
            // After the base class reads its part, the text children are read without null checks,
            // so BaseTemplateName, AssociationName, WorkflowModification, Created, BaseID and
            // IsDeclarative must all be present.
            base.LoadXML(Element, LoadContents, EntityFactory);
            
            this.BaseTemplateName = Element["BaseTemplateName"].InnerText;
            this.WorkflowAssociationName = Element["AssociationName"].InnerText;
            this.WorkflowModification = Element["WorkflowModification"].InnerText;

            if (Element["WorkflowInitiator"] != null)
            {
                XmlElement userInitiatorElement = Element["WorkflowInitiator"];
                ReplicatorUserEntity user = new ReplicatorUserEntity();
                user.LoadXML(userInitiatorElement, false, EntityFactory);
                this.WorkflowInitiator = user;
            }

            // Users and Groups are optional containers. Only children named exactly User or Group
            // are read, each with the caller's LoadContents.
            if (Element["Users"] != null)
            {
                foreach (XmlElement uElement in Element["Users"].ChildNodes)
                {
                    if (uElement.Name == "User")
                    {
                        ReplicatorUserEntity userEntity = new ReplicatorUserEntity();
                        userEntity.LoadXML(uElement, LoadContents, EntityFactory);
                        this.Users.Add(userEntity);
                    }
                }
            }

            if (Element["Groups"] != null)
            {
                foreach (XmlElement gElement in Element["Groups"].ChildNodes)
                {
                    if (gElement.Name == "Group")
                    {
                        ReplicatorGroupEntity group = new ReplicatorGroupEntity();
                        group.LoadXML(gElement, LoadContents, EntityFactory);
                        this.Users.Add(group);
                    }
                }
            }

            // These three are read last, although they were written at different places; the
            // indexer finds children by name, so order has no effect.
            this.WorkflowCreated = System.Xml.XmlConvert.ToDateTime(Element["Created"].InnerText, XmlDateTimeSerializationMode.RoundtripKind);
            this.BaseId = System.Xml.XmlConvert.ToGuid(Element["BaseID"].InnerText);
            this.IsDeclarative = System.Xml.XmlConvert.ToBoolean(Element["IsDeclarative"].InnerText);
        }
        #endregion
    }
}
