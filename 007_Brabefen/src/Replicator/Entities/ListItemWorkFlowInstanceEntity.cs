/*
 * Reads and writes a list item's workflow instance as XML, extending the base workflow instance
 * element with a list title, change text, a serial-task flag, a created date, an optional task
 * initiator and parent item, modified users and groups, and a due-date modification. SaveToXML
 * lets the base class build the element and then appends these children. LoadXML lets the base
 * class read the element first and then looks the same children up by name. Users and groups share
 * one ArrayList: saving splits them into two container elements, and loading merges them back.
 */
using System;
using System.Xml;
using Brabefen.Entities;
using System.Collections;

namespace Brabefen.Replicator.Entities
{
	/// <summary>
	/// Just like a WorkflowInstanceEntity, except also has a list title, changes, task initiator and modified users
	/// </summary>
	[Serializable]
	public class ListItemWorkflowInstanceEntity : WorkflowInstanceEntity
	{
        #region Constants
        /// <summary>
        /// Default root element name, used when SaveToXML receives a null or empty ElementName.
        /// </summary>
        public const string ENTITY_ELEMENT_NAME = "ListItemWorkflowInstanceEntity";
        private const string LIST_TITLE_ELEMENT_NAME = "ListTitle";
        private const string CHANGES_ELEMENT_NAME = "Changes";
        private const string SERIAL_TASK_ELEMENT_NAME = "SerialTask";
        private const string CREATED_DATE_ELEMENT_NAME = "CreatedDate";
        private const string TASK_INITIATOR_ELEMENT_NAME = "TaskInitiator";
        private const string PARENT_ITEM_ELEMENT_NAME = "ParentItem";
        private const string MODIFIED_USERS_ELEMENT_NAME = "ModifiedUsers";
        private const string USER_ELEMENT_NAME = "User";
        private const string MODIFIED_GROUPS_ELEMENT_NAME = "ModifiedGroups";
        private const string GROUP_ELEMENT_NAME = "Group";
        private const string DUE_DATE_MODIFICATION_ELEMENT_NAME = "DueDateModification";
        #endregion

        #region Fields

		/// <summary>
		/// String fields start as empty strings, so an entity that was never filled still saves
		/// empty text elements.
		/// </summary>
		private string _listTitle =string.Empty;
		private string _changes = string.Empty;
		private bool _serialTask;
		/// <summary>
		/// Backs CreatedDate and stays DateTime.MinValue until it is set; SaveToXML writes whatever
		/// value it holds.
		/// </summary>
		private DateTime _historyDate = DateTime.MinValue;
		private ReplicatorUserEntity  _taskInitiator;

		/// <summary>
		/// Holds the ArrayList of User or Group names associated with this workflow
		/// </summary>
		protected ArrayList _modifiedUsers = new ArrayList();
		/// <summary>
		/// Saved and loaded as plain text with no parsing.
		/// </summary>
		private string _dueDateModification = String.Empty;

        #endregion

        #region Properties
        public String ListTitle
        {
            get { return _listTitle; }
            set { _listTitle = value; }
        }
        public String Changes
        {
            get { return _changes; }
            set { _changes = value; }
        }

        public bool SerialTask
        {
            get { return _serialTask; }
            set { _serialTask = value; }
        }
        /// <summary>
        /// Exposes _historyDate under the name CreatedDate, which is also the name of the XML
        /// element it is written to.
        /// </summary>
        public DateTime CreatedDate
        {
            get { return _historyDate; }
            set { _historyDate = value; }
        }
        public ReplicatorUserEntity TaskInitiator
        {
            get { return _taskInitiator; }
            set { _taskInitiator = value; }
        }
        /// <summary>
        /// Holds ReplicatorUserEntity and ReplicatorGroupEntity objects together; LoadXML calls Add
        /// on it directly, so it must not be null when loading.
        /// </summary>
        public ArrayList ModifiedUsers
        {
            get { return _modifiedUsers; }
            set { _modifiedUsers = value; }
        }

        public string DueDateModification
        {
            get { return _dueDateModification; }
            set { _dueDateModification = value; }
        }

        #endregion
		/// <summary>
		/// If ElementName is null or empty the root becomes "ListItemWorkflowInstanceEntity";
		/// otherwise the caller's name is used as given.
		/// </summary>
		public override System.Xml.XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			string name = ENTITY_ELEMENT_NAME;
			if (!string.IsNullOrEmpty(ElementName))
				name = ElementName;
            // The base class creates the root element; this override only adds an attribute and
            // child elements to it.
            XmlElement newElement = base.SaveToXML(XmlDoc, XmlNamespace, name, SchemaVersion, SaveContents);
            // EntityId is written as an attribute of the root, and LoadXML reads it back from that
            // attribute as a Guid.
            XmlAttribute eid = XmlDoc.CreateAttribute("EntityId");
            eid.Value = this.EntityId.ToString();
            newElement.Attributes.Append(eid);

            ((XmlElement)newElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, LIST_TITLE_ELEMENT_NAME, XmlNamespace))).InnerText = ListTitle;
            ((XmlElement)newElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, CHANGES_ELEMENT_NAME, XmlNamespace))).InnerText = Changes;            
            ((XmlElement)newElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, SERIAL_TASK_ELEMENT_NAME, XmlNamespace))).InnerText = System.Xml.XmlConvert.ToString(SerialTask);
            ((XmlElement)newElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, CREATED_DATE_ELEMENT_NAME, XmlNamespace))).InnerText = System.Xml.XmlConvert.ToString(CreatedDate);

            // The task initiator is saved without its contents, under the element name
            // TaskInitiator, and is left out when null.
            if (TaskInitiator != null)
            {
                XmlElement taskInitiatorElement = TaskInitiator.SaveToXML(XmlDoc, XmlNamespace, TASK_INITIATOR_ELEMENT_NAME, SchemaVersion, false);
                newElement.AppendChild(taskInitiatorElement);
            }

            // Unlike the users and the initiator, the parent item is saved with SaveContents set
            // to true.
            if (ParentEntity != null)
            {
                newElement.AppendChild(ParentEntity.SaveToXML(XmlDoc, XmlNamespace, PARENT_ITEM_ELEMENT_NAME, SchemaVersion, true));
            }

            // Both container elements are always written, even when the list is empty or null.
            XmlElement usersElement = XMLHelpers.CreateElement(XmlDoc, MODIFIED_USERS_ELEMENT_NAME, XmlNamespace);
            newElement.AppendChild(usersElement);

            XmlElement groupsElement = XMLHelpers.CreateElement(XmlDoc, MODIFIED_GROUPS_ELEMENT_NAME, XmlNamespace);
            newElement.AppendChild(groupsElement);
            // An item that is neither a user nor a group entity is skipped without being written.
            if (ModifiedUsers != null)
            {
                for (int i = 0; i < ModifiedUsers.Count; i++)
                {
                    if (ModifiedUsers[i] is ReplicatorUserEntity)
                    {
                        ReplicatorUserEntity item = (ReplicatorUserEntity)ModifiedUsers[i];
                        usersElement.AppendChild(item.SaveToXML(XmlDoc, XmlNamespace, USER_ELEMENT_NAME, SchemaVersion, false));
                    }
                    if (ModifiedUsers[i] is ReplicatorGroupEntity)
                    {
                        ReplicatorGroupEntity item = (ReplicatorGroupEntity)ModifiedUsers[i];
                        groupsElement.AppendChild(item.SaveToXML(XmlDoc, XmlNamespace, GROUP_ELEMENT_NAME, SchemaVersion, false));
                    }
                }
            }

            ((XmlElement)newElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, DUE_DATE_MODIFICATION_ELEMENT_NAME, XmlNamespace))).InnerText = DueDateModification;
			return newElement;
		}

        /// <summary>
        /// ListTitle, Changes, SerialTask, CreatedDate and DueDateModification are read without
        /// null checks, so each must be present as a direct child.
        /// </summary>
        public override void LoadXML(System.Xml.XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {

            base.LoadXML(Element, LoadContents, EntityFactory);
            // Reads back the Guid that SaveToXML wrote to the EntityId attribute.
            this.EntityId = XMLHelpers.GetAttributeValue<Guid>(Element, "EntityId", true);
            ListTitle = Element[LIST_TITLE_ELEMENT_NAME].InnerText;
            Changes = Element[CHANGES_ELEMENT_NAME].InnerText;
            // XmlConvert writes "true" or "false", and Convert.ToBoolean parses either without
            // regard to case.
            SerialTask = Convert.ToBoolean(Element[SERIAL_TASK_ELEMENT_NAME].InnerText);
            // Parses the text that XmlConvert.ToString(DateTime) produced when the entity was
            // saved.
            CreatedDate = System.Xml.XmlConvert.ToDateTime(Element[CREATED_DATE_ELEMENT_NAME].InnerText);
            if (Element[TASK_INITIATOR_ELEMENT_NAME] != null)
            {
                // Loads the initiator without its contents, matching how SaveToXML wrote it.
                ReplicatorUserEntity rtm = new ReplicatorUserEntity();
                rtm.LoadXML(Element[TASK_INITIATOR_ELEMENT_NAME], false, EntityFactory);
                TaskInitiator = rtm;
            }

            // The indexer matches child elements by qualified name, so only a child named exactly
            // "rep:ParentItem" is found. The parent is always rebuilt as a
            // ReplicatorListItemEntity.
            string elementName = string.Format("{0}:{1}", "rep", PARENT_ITEM_ELEMENT_NAME);
            if (Element[elementName] != null)
            {
                ReplicatorListItemEntity parent = new ReplicatorListItemEntity();
                parent.LoadXML(Element[elementName], true, EntityFactory);
                ParentEntity = parent;
            }

            // Both containers are optional. Only children named exactly User or Group are loaded,
            // and the foreach cast requires every child node to be an element.
            if (Element[MODIFIED_USERS_ELEMENT_NAME] != null)
            {
                foreach (XmlElement userElement in Element[MODIFIED_USERS_ELEMENT_NAME].ChildNodes)
                {
                    if (userElement.Name.Equals(USER_ELEMENT_NAME))
                    {
                        ReplicatorUserEntity user = new ReplicatorUserEntity();
                        user.LoadXML(userElement, LoadContents, EntityFactory);
                        // Entities are appended to the existing list, so loading twice into the
                        // same instance duplicates entries. After loading, all users come before
                        // all groups.
                        ModifiedUsers.Add(user);
                    }
                }
            }
            if (Element[MODIFIED_GROUPS_ELEMENT_NAME] != null)
            {
                foreach (XmlElement userElement in Element[MODIFIED_GROUPS_ELEMENT_NAME].ChildNodes)
                {
                    if (userElement.Name.Equals(GROUP_ELEMENT_NAME))
                    {
                        ReplicatorGroupEntity group = new ReplicatorGroupEntity();
                        group.LoadXML(userElement, LoadContents, EntityFactory);
                        ModifiedUsers.Add(group);
                    }
                }
            }
            // Read last and required, as the final child that SaveToXML writes.
            DueDateModification = Element[DUE_DATE_MODIFICATION_ELEMENT_NAME].InnerText;

        }
	}
}
