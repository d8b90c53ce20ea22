/*
 * Extends the list item entity with the data of a workflow task: its assignee, a table of field
 * changes, parent list, owning list item, association name, initiator, a new user and a
 * declarative flag. SaveToXML lets the base class write the list item part, then appends one child
 * per value in the caller's namespace. LoadXML calls the base first and reads the same children
 * back by name. Nested users and the workflow item are rebuilt as new entities, and the change
 * table travels as key and value text, one Change element per entry.
 */
using System;
using System.Collections;
using System.Xml;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;

namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// A collection of info describing a Workflow Task
    /// </summary>
    [Serializable]
    public class WorkflowTaskEntity : ReplicatorListItemEntity
    {
        #region WorkflowTaskEntity
        /// <summary>
        /// Workflow Task Entity Element Name
        /// </summary>
        public const string ENTITY_ELEMENT_NAME = "WorkflowTaskEntity";
        /// <summary>
        /// Child element names shared by SaveToXML and LoadXML; a renamed constant no longer
        /// matches children written under the earlier name.
        /// </summary>
        private const string ASSIGNED_TO_AS_MEMBER_ELEMENT_NAME = "AssignedToAsMember";
        private const string TASK_CHANGES_ELEMENT_NAME = "TaskChanges";
        private const string CHANGE_ELEMENT_NAME = "Change";
        private const string WF_PARENT_LIST_ELEMENT_NAME = "WFParentList";
        private const string WORKFLOW_ITEM_ELEMENT_NAME = "WorkflowItem";
        private const string ASSOCIATION_NAME_ELEMENT_NAME = "AssociationName";
        private const string TASK_INITIATOR_ELEMENT_NAME = "TaskInitiator";
        private const string NEW_USER_ELEMENT_NAME = "NewUser";
        private const string IS_DECLARATIVE_ELEMENT_NAME = "IsDeclarative";

        /// <summary>
        /// The EntityEventId
        /// </summary>
        public const int EntityEventId = 12;

        /// <summary>
        /// Accepts any IEntity when saved, but LoadXML always rebuilds it as a
        /// ReplicatorUserEntity.
        /// </summary>
        private IEntity _assignedToAsMember = null;

        /// <summary>
        /// The entity the task is assigned to.
        /// </summary>
        public IEntity AssignedToAsMember
        {
            get
            {
                return _assignedToAsMember;
            }
            set
            {
                _assignedToAsMember = value;
            }
        }

        /// <summary>
        /// Null until set or loaded. Each entry is saved as its key and value joined by a comma,
        /// and loaded entries come back with both key and value as strings.
        /// </summary>
        private Hashtable _taskChange = null;
        
        /// <summary>
        /// A HashTable of change taken for the task.
        /// </summary>
        public Hashtable TaskChange
        {
            get
            {
                return _taskChange;
            }
            set
            {
                _taskChange = value;
            }
        }

        /// <summary>
        /// Written as the WFParentList child and required on load.
        /// </summary>
        private string _wfParentList;
        
        /// <summary>
        /// The parent list of the task.
        /// </summary>
        public string WFParentList
        {
            get
            {
                return _wfParentList;
            }
            set
            {
                _wfParentList = value;
            }
        }

        /// <summary>
        /// Saved as a WorkflowItem child with SaveContents true. LoadXML reads a
        /// ReplicatorListItemEntity from the child whose qualified name is rep:WorkflowItem.
        /// </summary>
        private ReplicatorListItemEntity _workflowItem = null;
        
        /// <summary>
        /// An associated list item.
        /// </summary>
        public ReplicatorListItemEntity WorkflowItem
        {
            get
            {
                return _workflowItem;
            }
            set
            {
                _workflowItem = value;
            }
        }
        
        private string _associationName;

        /// <summary>
        /// The Workflow association of the task.
        /// </summary>
        public string AssociationName
        {
            get
            {
                return _associationName;
            }
            set
            {
                _associationName = value;
            }
        }
        
        private ReplicatorUserEntity _taskInitiator = null;

        /// <summary>
        /// The user that initiated the Task.
        /// </summary>
        public ReplicatorUserEntity TaskInitiator
        {
            get
            {
                return _taskInitiator;
            }
            set
            {
                _taskInitiator = value;
            }
        }
        
        /// <summary>
        /// Saved under the child name NewUser with SaveContents true.
        /// </summary>
        private ReplicatorUserEntity _newUser = null;

        /// <summary>
        /// A new user added to the task.
        /// </summary>
        public ReplicatorUserEntity NewUser
        {
            get
            {
                return _newUser;
            }
            set
            {
                _newUser = value;
            }
        }

        private bool _isDeclarative;

        /// <summary>
        /// Is the Workflow task declarative?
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

        #endregion

        #region IReplicatorEntity Members

        /// <summary>
        /// See <see cref="Brabefen.Entities.IEntity.SaveToXML"/>.
        /// </summary>
        /// <inheritdoc/>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // Falls back to WorkflowTaskEntity when ElementName is null or empty; the name is
            // passed on as is, with no prefix added here.
            string name = ENTITY_ELEMENT_NAME;

            if (!string.IsNullOrEmpty(ElementName))
            {
                name = ElementName;
            }

            XmlElement retElement;

            retElement = base.SaveToXML(XmlDoc, XmlNamespace, name, SchemaVersion, SaveContents);
            XmlElement newElement;

            // The assignee is written with SaveContents false but loaded with LoadContents true.
            if (this.AssignedToAsMember != null)
            {
                retElement.AppendChild(this.AssignedToAsMember.SaveToXML(XmlDoc, XmlNamespace, ASSIGNED_TO_AS_MEMBER_ELEMENT_NAME, SchemaVersion, false));
            }

            // The TaskChanges container is written even for a null or empty table, so LoadXML then
            // creates an empty Hashtable rather than leaving the property null.
            XmlElement taskChanges = XMLHelpers.CreateElement(XmlDoc, TASK_CHANGES_ELEMENT_NAME, XmlNamespace);
            retElement.AppendChild(taskChanges);

            if (this.TaskChange != null && TaskChange.Count > 0)
            {
                foreach (DictionaryEntry change in TaskChange)
                {
                    XmlElement taskChange = XMLHelpers.CreateElement(XmlDoc, CHANGE_ELEMENT_NAME, XmlNamespace);
                    taskChanges.AppendChild(taskChange);
                    // A key Status with value Done, late becomes the text Status,Done, late.
                    // LoadXML takes everything before the first comma as the key, so commas inside
                    // a value come back intact.
                    taskChange.InnerText = change.Key + "," + change.Value;
                }
            }

            newElement = (XmlElement)retElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, WF_PARENT_LIST_ELEMENT_NAME, XmlNamespace));
            newElement.InnerText = this.WFParentList;

            // The workflow item, initiator and new user are each optional and written with
            // SaveContents true.
            if (this.WorkflowItem != null)
            {
                retElement.AppendChild(this.WorkflowItem.SaveToXML(XmlDoc, XmlNamespace, WORKFLOW_ITEM_ELEMENT_NAME, SchemaVersion, true));
            }
     
            newElement = (XmlElement)retElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, ASSOCIATION_NAME_ELEMENT_NAME, XmlNamespace));
            newElement.InnerText = this.AssociationName;

            if (this.TaskInitiator != null)
            {
                retElement.AppendChild(this.TaskInitiator.SaveToXML(XmlDoc, XmlNamespace, TASK_INITIATOR_ELEMENT_NAME, SchemaVersion, true));
            }

            if (this.NewUser != null)
            {
                retElement.AppendChild(this.NewUser.SaveToXML(XmlDoc, XmlNamespace, NEW_USER_ELEMENT_NAME, SchemaVersion, true));
            }

            newElement = (XmlElement)retElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, IS_DECLARATIVE_ELEMENT_NAME, XmlNamespace));
            newElement.InnerText = System.Xml.XmlConvert.ToString(this.IsDeclarative);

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
            // After the base class reads its part, children are looked up by qualified name.
            // WFParentList, AssociationName and IsDeclarative are read without a null check and
            // must be present.
            base.LoadXML(Element, LoadContents, EntityFactory);

            if (Element[ASSIGNED_TO_AS_MEMBER_ELEMENT_NAME] != null)
            {
                XmlElement assignedToElement = Element[ASSIGNED_TO_AS_MEMBER_ELEMENT_NAME];
                ReplicatorUserEntity assignedUser = new ReplicatorUserEntity();
                assignedUser.LoadXML(assignedToElement, true, EntityFactory);
                this.AssignedToAsMember = assignedUser;
            }

            if (Element[TASK_CHANGES_ELEMENT_NAME] != null)
            {
                XmlElement taskChanges = Element[TASK_CHANGES_ELEMENT_NAME];
                // A new table replaces any earlier one whenever the container is present.
                this.TaskChange = new Hashtable();

                foreach (XmlElement taskChange in taskChanges)
                {
                    // The key is the text before the first comma and the value the text after it.
                    // Text without a comma makes IndexOf return -1, so Substring throws, and
                    // Hashtable.Add throws on a repeated key.
                    this.TaskChange.Add(taskChange.InnerText.Substring(0, taskChange.InnerText.IndexOf(',')),
                        taskChange.InnerText.Substring(taskChange.InnerText.IndexOf(',') + 1));
                }
            }

            this.WFParentList = Element[WF_PARENT_LIST_ELEMENT_NAME].InnerText;
            // Built as the prefixed name rep:WorkflowItem, so only a child with exactly that
            // qualified name is read; otherwise WorkflowItem stays unchanged.
            string wfItemNode = string.Format("{0}:{1}", "rep", WORKFLOW_ITEM_ELEMENT_NAME);
            if (Element[wfItemNode] != null)
            {
                XmlElement wfElement = Element[wfItemNode];
                ReplicatorListItemEntity item = new ReplicatorListItemEntity();
                item.LoadXML(wfElement, true, EntityFactory);
                this.WorkflowItem = item;
            }
            this.AssociationName = Element[ASSOCIATION_NAME_ELEMENT_NAME].InnerText;

            // The initiator and the new user are optional; each loads as a new
            // ReplicatorUserEntity with LoadContents true.
            if (Element[TASK_INITIATOR_ELEMENT_NAME] != null)
            {
                XmlElement initiatorElement = Element[TASK_INITIATOR_ELEMENT_NAME];
                ReplicatorUserEntity taskInitiator = new ReplicatorUserEntity();
                taskInitiator.LoadXML(initiatorElement, true, EntityFactory);
                this.TaskInitiator = taskInitiator;
            }
            if (Element[NEW_USER_ELEMENT_NAME] != null)
            {
                XmlElement newUserElement = Element[NEW_USER_ELEMENT_NAME];
                ReplicatorUserEntity newUser = new ReplicatorUserEntity();
                newUser.LoadXML(newUserElement, true, EntityFactory);
                this.NewUser = newUser;
            }

            // Convert.ToBoolean accepts the true or false text that XmlConvert wrote, in any
            // letter case.
            this.IsDeclarative = Convert.ToBoolean(Element[IS_DECLARATIVE_ELEMENT_NAME].InnerText);
        }
        #endregion
    }
}
