/*
 * Turns an alert into XML and back. Its numbers, text and flags are written as attributes on the
 * entity's element, its properties as a Properties child holding one Property per key, and the
 * alerted user and the alert's item as nested entities. LoadXML reads the same attributes,
 * rebuilds the property table from scratch, and creates the user and the item through the entity
 * factory. The factory recognises them only by the element names UserEntity and ListItemEntity.
 * PlatformEntity is not part of the XML and is not kept by binary serialization either.
 */
using System;
using System.Collections;
using System.Xml;

namespace Brabefen.Entities
{
    /// <summary>
    /// An alert of a web: who is alerted, on what (a list or one of its items), for which
    /// changes and how often. The platform's types, frequencies and statuses are held as numbers.
    /// </summary>
    [Serializable()]
    public class AlertEntity : EntityBase
    {
        #region Constants

        private const string ALERT_GUID_ATTRIBUTE_NAME = "AlertGuid";
        private const string ALERT_TYPE_ATTRIBUTE_NAME = "AlertType";
        private const string EVENT_TYPE_ATTRIBUTE_NAME = "EventType";
        private const string ALERT_FREQUENCY_ATTRIBUTE_NAME = "AlertFreq";
        private const string ALERT_TIME_ATTRIBUTE_NAME = "AlertTime";
        private const string STATUS_ATTRIBUTE_NAME = "Status";
        private const string FILTER_ATTRIBUTE_NAME = "Filter";
        private const string USER_LOGIN_ATTRIBUTE_NAME = "UserLogin";
        private const string LIST_TITLE_ATTRIBUTE_NAME = "ListTitle";
        private const string LIST_ITEM_ID_ATTRIBUTE_NAME = "ListItemId";
        private const string VIEW_NAME_ATTRIBUTE_NAME = "ViewName";
        private const string MOVE_ALERT_ATTRIBUTE_NAME = "MoveAlert";
        private const string PROPERTIES_ELEMENT_NAME = "Properties";
        private const string PROPERTY_ELEMENT_NAME = "Property";
        private const string PROPERTY_KEY_ATTRIBUTE_NAME = "Key";
        private const string PROPERTY_VALUE_ATTRIBUTE_NAME = "Value";
        private const string USER_ELEMENT_NAME = "UserEntity";
        private const string ITEM_ELEMENT_NAME = "ListItemEntity";

        #endregion

        #region Fields

        /// <summary>
        /// Because of [NonSerialized], a binary-serialized copy of the alert comes back with this
        /// field null. It has to be set again on the side that uses it.
        /// </summary>
        [NonSerialized()]
        private object _platformEntity;

        /// <summary>
        /// The table starts empty so that a new alert can take properties at once. The setter can
        /// replace it with null, which is why SaveToXML checks for null before using it.
        /// </summary>
        private Hashtable _propertiesKey = new Hashtable();

        #endregion

        #region Properties

        /// <summary>The platform's own alert object, on the side where it was read or written</summary>
        public object PlatformEntity
        {
            get { return _platformEntity; }
            set { _platformEntity = value; }
        }

        public Guid AlertGuid { get; set; }

        public int AlertType { get; set; }

        public int EventType { get; set; }

        public int AlertFreq { get; set; }

        public DateTime AlertTime { get; set; }

        public int Status { get; set; }

        public string Filter { get; set; }

        public string UserLogin { get; set; }

        /// <summary>The user who is alerted</summary>
        public IEntity User { get; set; }

        public string ListTitle { get; set; }

        public int ListItemId { get; set; }

        /// <summary>The list item of an item alert, filled so the target can find its own copy</summary>
        public IEntity Item { get; set; }

        /// <summary>Title of the view that the alert watches, if any</summary>
        public string ViewName { get; set; }

        /// <summary>The alert's properties by key</summary>
        public Hashtable PropertiesKey
        {
            get { return _propertiesKey; }
            set { _propertiesKey = value; }
        }

        /// <summary>True when the alert is moved, not copied: the source alert is deleted</summary>
        public bool MoveAlert { get; set; }

        /// <summary>The text the alert's events are locked under, carried from source to target</summary>
        public string LockString { get; set; }

        #endregion

        #region Methods

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // The base class writes its own content into the element first. The alert's attributes
            // are added to that same element afterwards.
            XmlElement element = base.SaveToXML(XmlDoc, XmlNamespace, ElementName, SchemaVersion, SaveContents);

            XMLHelpers.SetAttribute<Guid>(XmlDoc, element, ALERT_GUID_ATTRIBUTE_NAME, AlertGuid, false);
            XMLHelpers.SetAttribute<int>(XmlDoc, element, ALERT_TYPE_ATTRIBUTE_NAME, AlertType, true);
            XMLHelpers.SetAttribute<int>(XmlDoc, element, EVENT_TYPE_ATTRIBUTE_NAME, EventType, true);
            XMLHelpers.SetAttribute<int>(XmlDoc, element, ALERT_FREQUENCY_ATTRIBUTE_NAME, AlertFreq, true);
            XMLHelpers.SetAttribute<DateTime>(XmlDoc, element, ALERT_TIME_ATTRIBUTE_NAME, AlertTime, false);
            XMLHelpers.SetAttribute<int>(XmlDoc, element, STATUS_ATTRIBUTE_NAME, Status, true);
            XMLHelpers.SetAttribute<string>(XmlDoc, element, FILTER_ATTRIBUTE_NAME, Filter, false);
            XMLHelpers.SetAttribute<string>(XmlDoc, element, USER_LOGIN_ATTRIBUTE_NAME, UserLogin, false);
            XMLHelpers.SetAttribute<string>(XmlDoc, element, LIST_TITLE_ATTRIBUTE_NAME, ListTitle, false);
            XMLHelpers.SetAttribute<int>(XmlDoc, element, LIST_ITEM_ID_ATTRIBUTE_NAME, ListItemId, false);
            XMLHelpers.SetAttribute<string>(XmlDoc, element, VIEW_NAME_ATTRIBUTE_NAME, ViewName, false);
            XMLHelpers.SetAttribute<bool>(XmlDoc, element, MOVE_ALERT_ATTRIBUTE_NAME, MoveAlert, false);

            // The Properties child is written only when there is at least one entry. If the table
            // is null or empty, LoadXML finds no Properties child and ends with an empty
            // Hashtable, so both cases load back the same way.
            if (PropertiesKey != null && PropertiesKey.Count > 0)
            {
                XmlElement properties = XMLHelpers.CreateElement(XmlDoc, PROPERTIES_ELEMENT_NAME, XmlNamespace);
                // A Hashtable has no fixed enumeration order, so the order of Property children
                // can change from one save to the next. Each key and value is saved with
                // Convert.ToString. On load it comes back as a string, so an int value 5 is saved
                // as "5" and returns as the string "5".
                foreach (DictionaryEntry pair in PropertiesKey)
                {
                    XmlElement property = XMLHelpers.CreateElement(XmlDoc, PROPERTY_ELEMENT_NAME, XmlNamespace);
                    XMLHelpers.SetAttribute<string>(XmlDoc, property, PROPERTY_KEY_ATTRIBUTE_NAME, Convert.ToString(pair.Key), true);
                    XMLHelpers.SetAttribute<string>(XmlDoc, property, PROPERTY_VALUE_ATTRIBUTE_NAME, Convert.ToString(pair.Value), true);
                    properties.AppendChild(property);
                }
                element.AppendChild(properties);
            }

            // The user and the item are saved with their contents and under fixed element names.
            // LoadXML matches on those same names to rebuild them, and either one is left out when
            // it is null.
            if (User != null)
                element.AppendChild(User.SaveToXML(XmlDoc, XmlNamespace, USER_ELEMENT_NAME, SchemaVersion, true));
            if (Item != null)
                element.AppendChild(Item.SaveToXML(XmlDoc, XmlNamespace, ITEM_ELEMENT_NAME, SchemaVersion, true));

            return element;
        }

        /// <summary>
        /// The user and the item are made by the entity factory under their element names; without
        /// a factory they are left out.
        /// </summary>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // The base content is read first. After that, every attribute is read no matter what
            // LoadContents says.
            base.LoadXML(Element, LoadContents, EntityFactory);

            AlertGuid = XMLHelpers.GetAttributeValue<Guid>(Element, ALERT_GUID_ATTRIBUTE_NAME, false);
            AlertType = XMLHelpers.GetAttributeValue<int>(Element, ALERT_TYPE_ATTRIBUTE_NAME, false);
            EventType = XMLHelpers.GetAttributeValue<int>(Element, EVENT_TYPE_ATTRIBUTE_NAME, false);
            AlertFreq = XMLHelpers.GetAttributeValue<int>(Element, ALERT_FREQUENCY_ATTRIBUTE_NAME, false);
            AlertTime = XMLHelpers.GetAttributeValue<DateTime>(Element, ALERT_TIME_ATTRIBUTE_NAME, false);
            Status = XMLHelpers.GetAttributeValue<int>(Element, STATUS_ATTRIBUTE_NAME, false);
            Filter = XMLHelpers.GetAttributeValue<string>(Element, FILTER_ATTRIBUTE_NAME, false);
            UserLogin = XMLHelpers.GetAttributeValue<string>(Element, USER_LOGIN_ATTRIBUTE_NAME, false);
            ListTitle = XMLHelpers.GetAttributeValue<string>(Element, LIST_TITLE_ATTRIBUTE_NAME, false);
            ListItemId = XMLHelpers.GetAttributeValue<int>(Element, LIST_ITEM_ID_ATTRIBUTE_NAME, false);
            ViewName = XMLHelpers.GetAttributeValue<string>(Element, VIEW_NAME_ATTRIBUTE_NAME, false);
            MoveAlert = XMLHelpers.GetAttributeValue<bool>(Element, MOVE_ALERT_ATTRIBUTE_NAME, false);

            // A new table replaces the old one instead of clearing it. A Hashtable that a caller
            // set earlier is therefore left untouched, and properties from a previous load do not
            // carry over.
            PropertiesKey = new Hashtable();
            // Only the element's direct children are scanned. Text, comment and other non-element
            // nodes are skipped.
            foreach (XmlNode child in Element.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if (childElement == null)
                    continue;

                // Names are compared by LocalName, so a namespace prefix on the child makes no
                // difference.
                if (childElement.LocalName == PROPERTIES_ELEMENT_NAME)
                {
                    foreach (XmlNode propertyNode in childElement.ChildNodes)
                    {
                        // Entries are stored through the indexer. If two Property elements share a
                        // key, the later one overwrites the earlier without an error.
                        if (propertyNode is XmlElement)
                            PropertiesKey[XMLHelpers.GetAttributeValue<string>(propertyNode, PROPERTY_KEY_ATTRIBUTE_NAME, false)] =
                                XMLHelpers.GetAttributeValue<string>(propertyNode, PROPERTY_VALUE_ATTRIBUTE_NAME, false);
                    }
                }
                else if (EntityFactory != null && (childElement.LocalName == USER_ELEMENT_NAME || childElement.LocalName == ITEM_ELEMENT_NAME))
                {
                    // The factory is handed the element name itself, so it has to map UserEntity
                    // and ListItemEntity to entity types. The nested entity always loads its
                    // contents, whatever LoadContents is. If several elements share a name, the
                    // last one wins.
                    IEntity entity = EntityFactory.CreateEntity(childElement.LocalName);
                    entity.LoadXML(childElement, true, EntityFactory);
                    if (childElement.LocalName == USER_ELEMENT_NAME)
                        User = entity;
                    else
                        Item = entity;
                }
            }
        }

        #endregion
    }
}
