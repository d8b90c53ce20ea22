/*
 * Holds the aggregation calendar settings XML string together with one ppAggregationCalendar per
 * AggregationCalendar node in it. Process parses the string into the calendar list. Update parses
 * the stored string again, lets each SharePoint calendar rewrite its own node, and returns the
 * edited XML through a ref parameter. SaveToXML and LoadXML persist the raw string as an attribute
 * and each calendar as a child element, and GetEnumerator walks the calendar list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brabefen.Entities;
using System.Collections;

namespace Lorvevex.Replicator.SharePointEntities
{
    [Serializable()]
    class ppAggregationCalendars : EntityBase, IEnumerable
    {
        #region Data

        #region Element Names
        private const string AGGREGATION_CALENDARS_ELEMENT_NAME = @"AggregationCalendars";
        private const string AGGREGATION_CALENDAR_ELEMENT_NAME = @"AggregationCalendar";
        #endregion

        #region Attribute Names
        private const string CALENDAR_SETTINGS_ATTRIBUTE_NAME = @"CalendarSettings";
        #endregion

        private string _CalendarSettings = string.Empty;
        /// <summary>
        /// Null until Process receives a non-empty settings string or LoadXML runs with
        /// LoadContents; enumerating before then throws NullReferenceException.
        /// </summary>
        private ArrayList _AggregationCalendars = null;
        #endregion

        #region Constructor

        #region New

        public ppAggregationCalendars() { }

        #endregion

        #endregion

        #region Public Methods

        public string CalendarSettings
        {
            get { return _CalendarSettings; }
        }

        public ArrayList AggregationCalendars
        {
            get { return _AggregationCalendars; }
        }

        /// <summary>
        /// The string must be well-formed XML, or LoadXml throws. Only AggregationCalendar children
        /// of a root AggregationCalendars element are read, and each call starts a new list. A null
        /// or empty string is stored but no list is built.
        /// </summary>
        public void Process(Web Web, string CalendarSettings)
        {
            _CalendarSettings = CalendarSettings;
            if (!string.IsNullOrEmpty(_CalendarSettings))
            {
                System.Xml.XmlDocument doc = new XmlDocument();
                doc.LoadXml(_CalendarSettings);

                XmlNodeList Calendars = doc.SelectNodes(@"/AggregationCalendars/AggregationCalendar");
                _AggregationCalendars = new ArrayList();

                foreach (XmlNode CalendarNode in Calendars)
                {
                    ppAggregationCalendar Calendar = new ppAggregationCalendar();
                    Calendar.Process(Web, CalendarNode);
                    _AggregationCalendars.Add(Calendar);
                }
            }
        }

        /// <summary>
        /// Works on a fresh parse of the stored string, not on XML produced by the calendar
        /// objects. UpdatedCalendarSettings is assigned only once a SharePoint calendar's node has
        /// been found, so when nothing matches it keeps the caller's value.
        /// </summary>
        public void Update(Web Web, ref string UpdatedCalendarSettings)
        {
            if (!string.IsNullOrEmpty(_CalendarSettings))
            {
                System.Xml.XmlDocument doc = new XmlDocument();
                doc.LoadXml(_CalendarSettings);
                XmlNodeList Calendars = doc.SelectNodes(@"/AggregationCalendars/AggregationCalendar");
                foreach (ppAggregationCalendar Calendar in this.AggregationCalendars)
                {
                    if(Calendar.isSharePoint)
                    {
                        // Finds the node by Id: Id 3, for example, gives
                        // /AggregationCalendars/AggregationCalendar[@Id='3']. When Ids repeat,
                        // only the first matching node is updated.
                        string xpath = "/AggregationCalendars/AggregationCalendar[@Id='" + Calendar.Id + "']";
                        XmlNodeList calendarNodes = doc.SelectNodes(xpath);
                        if (calendarNodes.Count > 0)
                        {
                            XmlNode calendarNode = calendarNodes[0];
                            Calendar.Update(Web, calendarNode);
                            // All updates edit the same document, so each reassignment includes
                            // every change made so far, and the last one holds them all.
                            UpdatedCalendarSettings = doc.OuterXml;
                        }
                    }
                } 
            }
        }

        #region Common Entity Methods

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            string elementName = AGGREGATION_CALENDARS_ELEMENT_NAME;
            if (!string.IsNullOrEmpty(ElementName))
                elementName = ElementName;

            XmlElement ret = base.SaveToXML(XmlDoc, XmlNamespace, elementName, SchemaVersion, SaveContents);

            if (SaveContents)
            {
                // The raw settings string is stored as an attribute so that LoadXML can restore it
                // for a later Update.
                ret.Attributes.Append(XmlDoc.CreateAttribute(CALENDAR_SETTINGS_ATTRIBUTE_NAME)).Value = this.CalendarSettings;

                if (AggregationCalendars != null)
                {
                    foreach (ppAggregationCalendar Calendar in this.AggregationCalendars)
                    {
                        XmlElement CalendarElement = Calendar.SaveToXML(XmlDoc, XmlNamespace, AGGREGATION_CALENDAR_ELEMENT_NAME, SchemaVersion, SaveContents);
                        ret.AppendChild(CalendarElement);
                    }
                }
            }

            return ret;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);

            if (LoadContents)
            {
                if (Element.Attributes[CALENDAR_SETTINGS_ATTRIBUTE_NAME] != null)
                    _CalendarSettings = Element.Attributes[CALENDAR_SETTINGS_ATTRIBUTE_NAME].Value;

                if (AggregationCalendars == null) 
                    _AggregationCalendars = new ArrayList();


                // Loaded calendars are appended to any already in the list. Every child node of
                // Element must be an XmlElement, because the foreach casts each one; a text or
                // comment child throws InvalidCastException.
                foreach (XmlElement CalendarElement in Element.ChildNodes)
                {
                    ppAggregationCalendar Calendar = new ppAggregationCalendar();
                    Calendar.LoadXML(CalendarElement, LoadContents, EntityFactory);
                    _AggregationCalendars.Add(Calendar);
                }
            }
        }
        #endregion

        #region Enumerator
        public IEnumerator GetEnumerator()
        {
            return this.AggregationCalendars.GetEnumerator();
        }
        #endregion
        #endregion
    }
}
