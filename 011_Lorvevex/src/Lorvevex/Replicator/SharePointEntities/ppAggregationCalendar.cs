/*
 * Represents one calendar entry of an aggregation calendar settings XML and persists it through
 * the EntityBase XML scheme. Process reads the entry's node attributes, builds an SPUrlEntity for
 * the calendar URL, and builds a ppAggregationCalendarSettings from the Settings child. Update
 * later writes the URL entity's Url back into a node and passes its Settings child on. SaveToXML
 * and LoadXML round-trip the parsed values as attributes plus two child elements. Update needs the
 * URL and settings objects, which only Process or LoadXML create, so one of those must run first.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Lorvevex.Replicator;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;

namespace Lorvevex.Replicator.SharePointEntities
{
    [Serializable()]
    class ppAggregationCalendar : EntityBase
    {
        #region Data

        #region Element Names
        private const string PP_AGGREGATION_CALENDAR_ELEMENT_NAME = @"AggregationCalendar";
        private const string PP_URL_CALENDAR_URL_ELEMENT_NAME = @"ppUrlCalendarUrl";
        private const string AGGREGATION_CALENDAR_SETTINGS_ELEMENT_NAME = @"AggregationCalendarSettings";
        #endregion

        #region Attribute Names
        private const string ID_ATTRIBUTE_NAME = @"Id";
        private const string IS_SHAREPOINT_ATTRIBUTE_NAME = @"isSharePoint";
        private const string TYPE_ATTRIBUTE_NAME = @"Type";
        private const string NAME_ATTRIBUTE_NAME = @"Name";
        private const string DESCRIPTION_ATTRIBUTE_NAME = @"Description";
        private const string COLOR_ATTRIBUTE_NAME = @"Color";
        private const string ALWAYS_SHOW_ATTRIBUTE_NAME = @"AlwaysShow";
        private const string CALENDAR_URL_ATTRIBUTE_NAME = @"CalendarUrl";
        #endregion

        private string _Id = string.Empty;
        private bool _isSharePoint = false;
        private string _Type = string.Empty;
        private string _Name = string.Empty;
        private string _Description = string.Empty;
        private string _Color = string.Empty;
        /// <summary>
        /// Kept as the raw attribute text; it is never parsed into a bool.
        /// </summary>
        private string _AlwaysShow = string.Empty;
        private string _CalendarUrl = string.Empty;
        /// <summary>
        /// Built from CalendarUrl in Process or from the ppUrlCalendarUrl child in LoadXML; null
        /// until then.
        /// </summary>
        private SPUrlEntity _ppUrlCalendarUrl = null;
        /// <summary>
        /// Built from the Settings child in Process or from the AggregationCalendarSettings child
        /// in LoadXML; null until then.
        /// </summary>
        private ppAggregationCalendarSettings _AggregationCalendarSettings = null;
        #endregion

        #region Constructor

        #region New

        public ppAggregationCalendar() { }

        #endregion

        #endregion

        #region Public Methods

        public string Id
        {
            get { return _Id; }
        }

        public bool isSharePoint
        {
            get { return _isSharePoint; }
        }

        public string Type
        {
            get { return _Type; }
        }

        public string Name
        {
            get { return _Name; }
        }

        public string Description
        {
            get { return _Description; }

        }

        public string Color
        {
            get { return _Color; }
        }

        public string AlwaysShow
        {
            get { return _AlwaysShow; }
        }

        public string CalendarUrl
        {
            get { return _CalendarUrl; }
        }

        public SPUrlEntity ppUrlCalendarUrl
        {
            get { return _ppUrlCalendarUrl; }
        }

        public ppAggregationCalendarSettings AggregationCalendarSettings
        {
            get { return _AggregationCalendarSettings; }
        }

        public void Process(Web Web, XmlNode CalendarNode)
        {
            if (CalendarNode != null)
            {
                // Each of these seven attributes must exist on the node: a missing one makes the
                // indexer return null, and the Value access then throws NullReferenceException.
                // ToString on a string value returns it unchanged.
                _Id = CalendarNode.Attributes[ID_ATTRIBUTE_NAME].Value.ToString();
                _Type = CalendarNode.Attributes[TYPE_ATTRIBUTE_NAME].Value.ToString();
                _Name = CalendarNode.Attributes[NAME_ATTRIBUTE_NAME].Value.ToString();
                _Description = CalendarNode.Attributes[DESCRIPTION_ATTRIBUTE_NAME].Value.ToString();
                _Color = CalendarNode.Attributes[COLOR_ATTRIBUTE_NAME].Value.ToString();
                _AlwaysShow = CalendarNode.Attributes[ALWAYS_SHOW_ATTRIBUTE_NAME].Value.ToString();
                _CalendarUrl = CalendarNode.Attributes[CALENDAR_URL_ATTRIBUTE_NAME].Value.ToString();

                // A fresh URL entity replaces any earlier one, so calling Process again binds it
                // to the new CalendarUrl.
                _ppUrlCalendarUrl = new SPUrlEntity();
                _ppUrlCalendarUrl.SetContext(Web, _CalendarUrl);

                // ToUpper makes the test case-insensitive, so "SharePoint" and "sharepoint" both
                // set the flag. Any other type leaves the flag as it was, which is false on a new
                // instance.
                if (this.Type.ToUpper() == "SHAREPOINT")
                    _isSharePoint = true;

                // The as cast yields null when there is no Settings child, and that null is handed
                // to the settings object unchanged, together with the flag just computed.
                XmlElement SettingsNode = CalendarNode.SelectSingleNode("./Settings") as XmlElement;
                _AggregationCalendarSettings = new ppAggregationCalendarSettings();
                _AggregationCalendarSettings.Process(Web, this.isSharePoint, SettingsNode);
            }
        }

        /// <summary>
        /// Edits the given node in place, so the caller's XmlDocument carries the change. Throws
        /// NullReferenceException if neither Process nor LoadXML has created the URL and settings
        /// objects.
        /// </summary>
        public void Update(Web Web, XmlNode CalendarNode)
        {
            if (CalendarNode != null)
            {
                _ppUrlCalendarUrl.SetContext(Web);
                // The CalendarUrl attribute must already exist on the node; only its value is
                // replaced, with the URL entity's current Url.
                CalendarNode.Attributes[CALENDAR_URL_ATTRIBUTE_NAME].Value = _ppUrlCalendarUrl.Url;

                XmlElement SettingsNode = CalendarNode.SelectSingleNode("./Settings") as XmlElement;
                _AggregationCalendarSettings.Update(Web, this.isSharePoint, SettingsNode);
            }
        }

        #region Common Entity Methods

        /// <summary>
        /// A non-empty ElementName overrides the default AggregationCalendar name. Id is always
        /// written, so a save with SaveContents false still identifies the calendar; the other
        /// attributes and both child elements are written only when SaveContents is true.
        /// </summary>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            string elementName = PP_AGGREGATION_CALENDAR_ELEMENT_NAME;
            if (!string.IsNullOrEmpty(ElementName))
                elementName = ElementName;

            XmlElement ret = base.SaveToXML(XmlDoc, XmlNamespace, elementName, SchemaVersion, SaveContents);

            ret.Attributes.Append(XmlDoc.CreateAttribute(ID_ATTRIBUTE_NAME)).Value = this.Id;
            if (SaveContents)
            {
                // XmlConvert writes the flag as "true" or "false", the form that LoadXML reads
                // back with XmlConvert.ToBoolean.
                ret.Attributes.Append(XmlDoc.CreateAttribute(IS_SHAREPOINT_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.isSharePoint);
                ret.Attributes.Append(XmlDoc.CreateAttribute(TYPE_ATTRIBUTE_NAME)).Value = this.Type;
                ret.Attributes.Append(XmlDoc.CreateAttribute(NAME_ATTRIBUTE_NAME)).Value = this.Name;
                ret.Attributes.Append(XmlDoc.CreateAttribute(DESCRIPTION_ATTRIBUTE_NAME)).Value = this.Description;
                ret.Attributes.Append(XmlDoc.CreateAttribute(COLOR_ATTRIBUTE_NAME)).Value = this.Color;
                ret.Attributes.Append(XmlDoc.CreateAttribute(ALWAYS_SHOW_ATTRIBUTE_NAME)).Value = this.AlwaysShow;
                ret.Attributes.Append(XmlDoc.CreateAttribute(CALENDAR_URL_ATTRIBUTE_NAME)).Value = this.CalendarUrl;
                

                // The child element names match the ones LoadXML looks up; a null object produces
                // no child.
                if (ppUrlCalendarUrl != null)
                {
                    XmlElement ppUrlCalendarUrlElemeent = _ppUrlCalendarUrl.SaveToXML(XmlDoc, XmlNamespace, PP_URL_CALENDAR_URL_ELEMENT_NAME, SchemaVersion, SaveContents);
                    ret.AppendChild(ppUrlCalendarUrlElemeent);
                }

                if (AggregationCalendarSettings != null)
                {
                    XmlElement AggregationCalendarSettingsElement = _AggregationCalendarSettings.SaveToXML(XmlDoc, XmlNamespace, AGGREGATION_CALENDAR_SETTINGS_ELEMENT_NAME, SchemaVersion, SaveContents);
                    ret.AppendChild(AggregationCalendarSettingsElement);
                }
            }

            return ret;
        }

        /// <summary>
        /// Every attribute is optional here, and a missing one leaves the field at its current
        /// value, whereas Process requires them all. Only Id is read when LoadContents is false.
        /// </summary>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);

            if (Element.Attributes[ID_ATTRIBUTE_NAME] != null)
                _Id = Element.Attributes[ID_ATTRIBUTE_NAME].Value;

            if (LoadContents)
            {
                if (Element.Attributes[IS_SHAREPOINT_ATTRIBUTE_NAME] != null)
                    _isSharePoint = XmlConvert.ToBoolean(Element.Attributes[IS_SHAREPOINT_ATTRIBUTE_NAME].Value);

                if (Element.Attributes[TYPE_ATTRIBUTE_NAME] != null)
                    _Type = Element.Attributes[TYPE_ATTRIBUTE_NAME].Value;

                if (Element.Attributes[NAME_ATTRIBUTE_NAME] != null)
                    _Name = Element.Attributes[NAME_ATTRIBUTE_NAME].Value;

                if (Element.Attributes[DESCRIPTION_ATTRIBUTE_NAME] != null)
                    _Description = Element.Attributes[DESCRIPTION_ATTRIBUTE_NAME].Value;

                if (Element.Attributes[COLOR_ATTRIBUTE_NAME] != null)
                    _Color = Element.Attributes[COLOR_ATTRIBUTE_NAME].Value;

                if (Element.Attributes[ALWAYS_SHOW_ATTRIBUTE_NAME] != null)
                    _AlwaysShow = Element.Attributes[ALWAYS_SHOW_ATTRIBUTE_NAME].Value;

                if (Element.Attributes[CALENDAR_URL_ATTRIBUTE_NAME] != null)
                    _CalendarUrl = Element.Attributes[CALENDAR_URL_ATTRIBUTE_NAME].Value;

                // An existing child object is reused and reloaded, and a new one is created only
                // when the field is still null, so Update can run after a load that went through
                // LoadXML only, provided both children were present.
                if (Element[PP_URL_CALENDAR_URL_ELEMENT_NAME] != null)
                {
                    if (ppUrlCalendarUrl == null)
                        _ppUrlCalendarUrl = new SPUrlEntity();

                    ppUrlCalendarUrl.LoadXML(Element[PP_URL_CALENDAR_URL_ELEMENT_NAME], LoadContents, EntityFactory);
                }

                if (Element[AGGREGATION_CALENDAR_SETTINGS_ELEMENT_NAME] != null)
                {
                    if (AggregationCalendarSettings == null)
                        _AggregationCalendarSettings = new ppAggregationCalendarSettings();

                    AggregationCalendarSettings.LoadXML(Element[AGGREGATION_CALENDAR_SETTINGS_ELEMENT_NAME], LoadContents, EntityFactory);
                }
            }
        }
        #endregion

        #endregion

    }

}
