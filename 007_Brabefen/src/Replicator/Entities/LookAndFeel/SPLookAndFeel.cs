/*
 * Converts calendar-aggregation settings to and from XML elements for the replicator, as three
 * entities that nest inside each other. AggregationCalendarsEntity holds an ArrayList of
 * AggregationCalendarEntity items and writes them under a Calendars wrapper element. Each calendar
 * may carry a SPUrlEntity child and an AggregationCalendarSettingsEntity child, which in turn may
 * carry its own SPUrlEntity. Every SaveToXML first lets EntityBase build the node, then adds
 * attributes and hands child elements to the nested entities' own SaveToXML. Every LoadXML calls
 * the base first and reads back the same qualified names. On load, an absent attribute or child
 * leaves the current property value as it was.
 */
using Brabefen.Entities;
using System;
using System.Collections;
using System.Xml;

namespace Brabefen.Replicator.Entities.LookAndFeel 
{
    /// <summary>
    /// Represents AggregationCalendarEntity
    /// </summary>
    [Serializable]
    public class AggregationCalendarEntity : EntityBase
    {
        /// <summary>
        /// Element name used when the caller passes no ElementName; it gets the replicator prefix
        /// before use.
        /// </summary>
        private const string AGGREGATION_CALENDAR_ELEMENT_NAME = "AggregationCalendar";
        private const string URL_ELEMENT_NAME = "Url";
        private const string AGGREGATION_CALENDAR_SETTINGS_ELEMENT_NAME = "AggregationCalendarSettings";

        #region Attribute Variables
        private const string ID_ATTRIBUTE_NAME = "Id";
        private const string IS_SHAREPOINT_ATTRIBUTE_NAME = "isSharePoint";
        private const string TYPE_ATTRIBUTE_NAME = "Type";
        private const string DESCRIPTION_ATTRIBUTE_NAME = "Description";
        private const string COLOR_ATTRIBUTE_NAME = "Color";
        private const string ALWAYS_SHOW_ATTRIBUTE_NAME = "AlwaysShow";
        #endregion
        #region Child Element Variables
        private const string CALENDAR_URL_ATTRIBUTE_NAME = "CalendarUrl";
        #endregion
        #region Properties
        /// <summary>
        /// Id
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// IsSharePoint
        /// </summary>
        public bool IsSharePoint { get; set; }
        /// <summary>
        /// Type
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Color
        /// </summary>
        public string Color { get; set; }
        /// <summary>
        /// AlwaysShow
        /// </summary>
        public string AlwaysShow { get; set; }
        /// <summary>
        /// Url
        /// </summary>
        public SPUrlEntity Url { get; set; }
        /// <summary>
        /// Settings
        /// </summary>
        public AggregationCalendarSettingsEntity Settings { get; set; }
        #endregion

        /// <summary>
        /// Saves the entity data to the XML node.
        /// </summary>
        /// <param name="XmlDoc">The XML document to add the data to.</param>
        /// <param name="XmlNamespace">The namespace node to use when creating child elements.</param>
        /// <param name="ElementName">Name to use for the current entity node.</param>
        /// <param name="SaveContents">True to save the contents; otherwise false.</param>
        /// <returns>An XmlElement object containing the entity data.</returns>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // Resolves the node name: a null or empty ElementName becomes "AggregationCalendar",
            // and any name without a colon gets the replicator prefix, so both null and
            // "AggregationCalendar" end up as "{prefix}:AggregationCalendar", while a name such as
            // "x:Cal" is kept as given.
            string elementName = AGGREGATION_CALENDAR_ELEMENT_NAME;
            if (!string.IsNullOrEmpty(ElementName))
                elementName = ElementName;
            if (elementName.IndexOf(':') == -1)
                elementName = string.Format("{0}:{1}", XMLHelpers.ReplicatorNamespacePrefix, elementName);
            // EntityBase creates the node first; everything below only appends to it.
            XmlElement xelEntityNode = base.SaveToXML(XmlDoc, XmlNamespace, elementName, SchemaVersion, SaveContents);
            // Id is written outside the SaveContents check, so even a save without contents
            // carries it, and LoadXML also reads it outside its LoadContents check.
            xelEntityNode.Attributes.Append(XmlDoc.CreateAttribute(ID_ATTRIBUTE_NAME)).Value = this.Id;
            if (SaveContents)
            {
                if (!(Url == null))
                {
                    // The Url child name is prefixed here so that it matches the qualified name
                    // LoadXML looks up.
                    string urlElementName = string.Format("{0}:{1}", XMLHelpers.ReplicatorNamespacePrefix, URL_ELEMENT_NAME);
                    XmlElement element = Url.SaveToXML(XmlDoc, XmlNamespace, urlElementName, SchemaVersion, SaveContents);
                    xelEntityNode.AppendChild(element);
                }

                if (!(Settings == null)) {
                    // This name is passed without a prefix;
                    // AggregationCalendarSettingsEntity.SaveToXML adds the prefix because the name
                    // has no colon, which gives the same qualified name LoadXML searches for.
                    string settingsELementName = AGGREGATION_CALENDAR_SETTINGS_ELEMENT_NAME;
                    XmlElement element = Settings.SaveToXML(XmlDoc, XmlNamespace, settingsELementName, SchemaVersion, SaveContents);
                    xelEntityNode.AppendChild(element);
                }
                    
                // IsSharePoint is always written when contents are saved; XmlConvert writes "true"
                // or "false".
                xelEntityNode.Attributes.Append(XmlDoc.CreateAttribute(IS_SHAREPOINT_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.IsSharePoint);
                // Null strings produce no attribute, and LoadXML skips absent attributes, so a
                // null value loads back as whatever the target object already holds (null on a new
                // object).
                if (Type != null)
                {
                    xelEntityNode.Attributes.Append(XmlDoc.CreateAttribute(TYPE_ATTRIBUTE_NAME)).Value = this.Type;
                }
                if (Description != null)
                {
                    xelEntityNode.Attributes.Append(XmlDoc.CreateAttribute(DESCRIPTION_ATTRIBUTE_NAME)).Value = this.Description;
                }
                if (Color != null)
                {
                    xelEntityNode.Attributes.Append(XmlDoc.CreateAttribute(COLOR_ATTRIBUTE_NAME)).Value = this.Color;
                }
                if (AlwaysShow != null)
                {
                    xelEntityNode.Attributes.Append(XmlDoc.CreateAttribute(ALWAYS_SHOW_ATTRIBUTE_NAME)).Value = this.AlwaysShow;
                }
            }
            return xelEntityNode;
        }
        /// <summary>
        /// Loads the data from the XmlElement.
        /// </summary>
        /// <param name="Element">The element to read data from.</param>
        /// <param name="LoadContents">True to load the contents; otherwise false.</param>
        /// <param name="EntityFactory">The entity factory for generating entity objects.</param>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // The base class reads its own data before this class reads its attributes and
            // children.
            base.LoadXML(Element, LoadContents, EntityFactory);
            // Read regardless of LoadContents, matching SaveToXML, which writes Id in both cases.
            if (Element.Attributes[ID_ATTRIBUTE_NAME] != null)
            {
                this.Id = Element.Attributes[ID_ATTRIBUTE_NAME].Value;
            }
            if (LoadContents)
            {
                string urlELementName = string.Format("{0}:{1}", XMLHelpers.ReplicatorNamespacePrefix, URL_ELEMENT_NAME);

                // The XmlNode indexer returns the first child element with this exact qualified
                // name; any further Url children are ignored.
                if (Element[urlELementName] != null)
                {
                    // An existing Url is reused rather than replaced, so values it already held
                    // that the XML does not mention are kept.
                    if (Url == null) {
                        Url =new SPUrlEntity();
                    }
                    Url.LoadXML(Element[urlELementName], LoadContents, EntityFactory);
                }

                string aggCalSettingsELementName = string.Format("{0}:{1}", XMLHelpers.ReplicatorNamespacePrefix, AGGREGATION_CALENDAR_SETTINGS_ELEMENT_NAME);
                if (Element[aggCalSettingsELementName] != null)
                {
                    // As with Url, an existing Settings object is loaded into in place.
                    if (Settings == null)
                    {
                        Settings = new AggregationCalendarSettingsEntity();
                    }
                    Settings.LoadXML(Element[aggCalSettingsELementName], LoadContents, EntityFactory);
                }

                if (Element.Attributes[IS_SHAREPOINT_ATTRIBUTE_NAME] != null)
                {
                    // XmlConvert.ToBoolean accepts "true", "false", "1" and "0" and throws
                    // FormatException for any other text.
                    this.IsSharePoint = XmlConvert.ToBoolean(Element.Attributes[IS_SHAREPOINT_ATTRIBUTE_NAME].Value);
                }
                if (Element.Attributes[TYPE_ATTRIBUTE_NAME] != null)
                {
                    this.Type = Element.Attributes[TYPE_ATTRIBUTE_NAME].Value;
                }
                if (Element.Attributes[DESCRIPTION_ATTRIBUTE_NAME] != null)
                {
                    this.Description = Element.Attributes[DESCRIPTION_ATTRIBUTE_NAME].Value;
                }

                if (Element.Attributes[COLOR_ATTRIBUTE_NAME] != null)
                {
                    this.Color = Element.Attributes[COLOR_ATTRIBUTE_NAME].Value;
                }
                if (Element.Attributes[ALWAYS_SHOW_ATTRIBUTE_NAME] != null)
                {
                    this.AlwaysShow = Element.Attributes[ALWAYS_SHOW_ATTRIBUTE_NAME].Value;
                }
            }
        }
    }

    /// <summary>
    /// Represents AggregationCalendarsEntity
    /// </summary>
    [Serializable]
    public class AggregationCalendarsEntity : EntityBase, IEnumerable
    {
        /// <summary>
        /// Element name used when the caller passes no ElementName; it is prefixed before use.
        /// </summary>
        private const string AGGREGATION_CALENDARS_ELEMENT_NAME = "AggregationCalendarsEntity";
        private const string CALENDARS_ELEMENT_NAME = "Calendars";
        private const string CALENDAR_ELEMENT_NAME = "Calendar";
        private const string CALENDAR_SETTINGS_ATTRIBUTE_NAME = "CalendarSettings";

        /// <summary>
        /// CalendarSettings
        /// </summary>
        public string CalendarSettings { get; set; }

        /// <summary>
        /// Calendars
        /// </summary>
        public ArrayList Calendars { get; set; }

        /// <summary>
        /// Saves the entity data to the XML node.
        /// </summary>
        /// <param name="XmlDoc">The XML document to add the data to.</param>
        /// <param name="XmlNamespace">The namespace node to use when creating child elements.</param>
        /// <param name="ElementName">Name to use for the current entity node.</param>
        /// <param name="SaveContents">True to save the contents; otherwise false.</param>
        /// <returns>An XmlElement object containing the entity data.</returns>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // Same name resolution as the single calendar: a default or colon-free name gets the
            // replicator prefix.
            string elementName = AGGREGATION_CALENDARS_ELEMENT_NAME;
            if (!string.IsNullOrEmpty(ElementName))
                elementName = ElementName;
            if (elementName.IndexOf(':') == -1)
                elementName = string.Format("{0}:{1}", XMLHelpers.ReplicatorNamespacePrefix, elementName);
            XmlElement xelEntityNode = base.SaveToXML(XmlDoc, XmlNamespace, elementName, SchemaVersion, SaveContents);
            if (SaveContents)
            {
                // Both null and empty values are skipped, so an empty CalendarSettings loads back
                // as the target's existing value (null on a new object).
                if (!string.IsNullOrEmpty(CalendarSettings))
                {
                    xelEntityNode.Attributes.Append(XmlDoc.CreateAttribute(CALENDAR_SETTINGS_ATTRIBUTE_NAME)).Value = this.CalendarSettings;
                }
                // A null list writes no Calendars element at all, while an empty list writes an
                // empty wrapper, which LoadXML turns back into an empty ArrayList.
                if (Calendars != null)
                {
                    string calendarsElementName = string.Format("{0}:{1}", XMLHelpers.ReplicatorNamespacePrefix, CALENDARS_ELEMENT_NAME);
                    XmlElement calendarsElement = XMLHelpers.CreateElement(XmlDoc, calendarsElementName, XmlNamespace);

                    // The foreach casts every list item to AggregationCalendarEntity, so any other
                    // object in the ArrayList throws InvalidCastException during the save.
                    foreach (AggregationCalendarEntity aggCalendarEntitty in Calendars)
                    {
                        // Each item is saved as a prefixed "Calendar" element; because the name
                        // already has a colon, the item's SaveToXML keeps it unchanged.
                        string calendarEelemntName = string.Format("{0}:{1}", XMLHelpers.ReplicatorNamespacePrefix, CALENDAR_ELEMENT_NAME);
                        XmlElement calendarElement = aggCalendarEntitty.SaveToXML(XmlDoc, XmlNamespace, calendarEelemntName, SchemaVersion, SaveContents);
                        calendarsElement.AppendChild(calendarElement);
                    }

                    xelEntityNode.AppendChild(calendarsElement);
                }
            }
            return xelEntityNode;
        }

        /// <summary>
        /// Loads the data from the XmlElement.
        /// </summary>
        /// <param name="Element">The element to read data from.</param>
        /// <param name="LoadContents">True to load the contents; otherwise false.</param>
        /// <param name="EntityFactory">The entity factory for generating entity objects.</param>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // The base class loads its own data first.
            base.LoadXML(Element, LoadContents, EntityFactory);
            if (LoadContents)
            {
                if (Element.Attributes[CALENDAR_SETTINGS_ATTRIBUTE_NAME] != null)
                {
                    this.CalendarSettings = Element.Attributes[CALENDAR_SETTINGS_ATTRIBUTE_NAME].Value;
                }

                string calendarsELementName = string.Format("{0}:{1}", XMLHelpers.ReplicatorNamespacePrefix, CALENDARS_ELEMENT_NAME);

                // Without a Calendars child, the list is left as it was, null on a new object.
                if (Element[calendarsELementName] != null)
                {

                    if (Calendars == null)
                    {
                        Calendars = new ArrayList();
                    }


                    // Each child node is cast to XmlElement, so a non-element child such as an XML
                    // comment throws InvalidCastException; element names are not checked, so every
                    // element under the wrapper loads as a calendar. Items are appended to any
                    // existing list, so loading into an already filled object adds to its entries
                    // rather than replacing them.
                    foreach (XmlElement element in Element[calendarsELementName].ChildNodes)
                    {
                        AggregationCalendarEntity aggCalendarEntititiy = new AggregationCalendarEntity();
                        aggCalendarEntititiy.LoadXML(element, LoadContents, EntityFactory);
                        Calendars.Add(aggCalendarEntititiy);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an enumerator.
        /// </summary>
        /// <returns>Enumerator.</returns>
        public IEnumerator GetEnumerator()
        {
            // Calendars must be set before enumerating; on a null list this throws
            // NullReferenceException.
            return this.Calendars.GetEnumerator();
        }
    }

    /// <summary>
    /// Represents AggregationCalendarSettingsEntity
    /// </summary>
    [Serializable]
    public class AggregationCalendarSettingsEntity : EntityBase
    {
        /// <summary>
        /// Element name used when the caller passes no ElementName; it also matches the name
        /// AggregationCalendarEntity passes for its Settings child.
        /// </summary>
        private const string AGGREGATION_CALENDAR_SETTINGS_ELEMENT_NAME = "AggregationCalendarSettings";
        private const string WEB_URL_ELEMENT_NAME = "WebUrl";
        private const string LIST_TITLE_ATTRIBUTE_NAME = "ListTitle";
        private const string LIST_FORM_URL_ATTRIBUTE_NAME = "ListFormUrl";
        private const string VIEW_TITLE_ATTRIBUTE_NAME = "ViewTitle"; 
        private const string VIEW_URL_ATTRIBUTE_NAME = "ViewUrl";

        #region Properties
        /// <summary>
        /// WebUrl
        /// </summary>
        public SPUrlEntity WebUrl { get; set; }
        /// <summary>
        /// ListTitle
        /// </summary>
        public string ListTitle { get; set; }
        /// <summary>
        /// ListFormUrl
        /// </summary>
        public string ListFormUrl { get; set; }
        /// <summary>
        /// ViewTitle
        /// </summary>
        public string ViewTitle { get; set; }
        /// <summary>
        /// ViewUrl
        /// </summary>
        public string ViewUrl { get; set; }
        #endregion

        /// <summary>
        /// Saves the entity data to the XML node.
        /// </summary>
        /// <param name="XmlDoc">The XML document to add the data to.</param>
        /// <param name="XmlNamespace">The namespace node to use when creating child elements.</param>
        /// <param name="ElementName">Name to use for the current entity node.</param>
        /// <param name="SaveContents">True to save the contents; otherwise false.</param>
        /// <returns>An XmlElement object containing the entity data.</returns>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // Same name resolution as the other entities: a default or colon-free name gets the
            // replicator prefix.
            string elementName = AGGREGATION_CALENDAR_SETTINGS_ELEMENT_NAME;
            if (!string.IsNullOrEmpty(ElementName))
                elementName = ElementName;
            if (elementName.IndexOf(':') == -1)
                elementName = string.Format("{0}:{1}", XMLHelpers.ReplicatorNamespacePrefix, elementName);
            XmlElement xelEntityNode = base.SaveToXML(XmlDoc, XmlNamespace, elementName, SchemaVersion, SaveContents);
            if (SaveContents)
            {
                if (!(this.WebUrl == null))
                {
                    // Prefixed so that it matches the qualified name LoadXML looks up for WebUrl.
                    string webUrlElementName = string.Format("{0}:{1}", XMLHelpers.ReplicatorNamespacePrefix, WEB_URL_ELEMENT_NAME);
                    XmlElement element = WebUrl.SaveToXML(XmlDoc, XmlNamespace, webUrlElementName, SchemaVersion, SaveContents);
                    xelEntityNode.AppendChild(element);
                }

                // Each string is written only when it is non-null; a missing attribute leaves the
                // property unchanged on load.
                if (!(this.ListTitle == null))
                {
                    xelEntityNode.Attributes.Append(XmlDoc.CreateAttribute(LIST_TITLE_ATTRIBUTE_NAME)).Value = this.ListTitle;
                }

                if (!(this.ListFormUrl == null))
                {
                    xelEntityNode.Attributes.Append(XmlDoc.CreateAttribute(LIST_FORM_URL_ATTRIBUTE_NAME)).Value = this.ListFormUrl;
                }

                if (!(this.ViewTitle == null))
                {
                    xelEntityNode.Attributes.Append(XmlDoc.CreateAttribute(VIEW_TITLE_ATTRIBUTE_NAME)).Value = this.ViewTitle;
                }

                if (!(this.ViewUrl == null))
                {
                    xelEntityNode.Attributes.Append(XmlDoc.CreateAttribute(VIEW_URL_ATTRIBUTE_NAME)).Value = this.ViewUrl;
                }
            }
            return xelEntityNode;
        }

        /// <summary>
        /// Loads the data from the XmlElement.
        /// </summary>
        /// <param name="Element">The element to read data from.</param>
        /// <param name="LoadContents">True to load the contents; otherwise false.</param>
        /// <param name="EntityFactory">The entity factory for generating entity objects.</param>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // The base class loads its own data first.
            base.LoadXML(Element, LoadContents, EntityFactory);
            if (LoadContents)
            {
                string webUrlELementName = string.Format("{0}:{1}", XMLHelpers.ReplicatorNamespacePrefix, WEB_URL_ELEMENT_NAME);
                if (Element[webUrlELementName] != null)
                {
                    // An existing WebUrl instance is reused and loaded into in place.
                    if (WebUrl == null)
                    {
                        WebUrl = new SPUrlEntity();
                    }
                    WebUrl.LoadXML(Element[webUrlELementName], LoadContents, EntityFactory);
                }


                // When attributes are absent, these properties keep their current values.
                if (Element.Attributes[LIST_TITLE_ATTRIBUTE_NAME] != null)
                {
                    this.ListTitle = Element.Attributes[LIST_TITLE_ATTRIBUTE_NAME].Value ;
                }

                if (Element.Attributes[LIST_FORM_URL_ATTRIBUTE_NAME] != null)
                {
                    this.ListFormUrl = Element.Attributes[LIST_FORM_URL_ATTRIBUTE_NAME].Value;
                }
                if (Element.Attributes[VIEW_TITLE_ATTRIBUTE_NAME] != null)
                {
                    this.ViewTitle = Element.Attributes[VIEW_TITLE_ATTRIBUTE_NAME].Value;
                }
                if (Element.Attributes[VIEW_URL_ATTRIBUTE_NAME] != null)
                {
                    this.ViewUrl = Element.Attributes[VIEW_URL_ATTRIBUTE_NAME].Value;
                }
            }
        }
    }
}
