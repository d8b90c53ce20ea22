/*
 * Maps a <ReplicationEvents> element onto global flags plus a list of named event entries, each
 * holding its own Setting children. GetEventSettings turns that list into a Hashtable on its first
 * call and answers every later call from that cache. Events must therefore be fully loaded before
 * the first lookup, and later edits to the array are not seen. SettingSettings can take its Value
 * from a Value attribute or from the element's text content, through the CDataContent property.
 */
using System;
using System.Collections;
using System.Xml.Serialization;
using Brabefen.Connections;

namespace Lorvevex.Replicator.Utilities
{
    [XmlRoot("ReplicationEvents")]
    public class ReplicationEventsSettings
    {
        [XmlAttribute(DataType = "boolean", AttributeName = "AllowGalleriesInMaps")]
        public bool AllowGalleriesInMaps = true;

        [XmlAttribute(DataType = "boolean", AttributeName = "IgnorePermissionPackaging")]
        public bool IgnorePermissionPackaging;

        [XmlAttribute(DataType = "boolean", AttributeName = "IgnorePermissionChanges")]
        public bool IgnorePermissionChanges;

        [XmlAttribute(DataType = "int", AttributeName = "MaxEventRetryCount")]
        public int MaxEventRetryCount = 2;

        [XmlAttribute(DataType = "boolean", AttributeName = "FailOnUnexpectedExceptions")]
        public bool FailOnUnexpectedExceptions = true;

        [XmlAttribute(DataType = "int", AttributeName = "FailOnUnexpectedExceptionLimit")]
        public int FailOnUnexpectedExceptionLimit = 10;

        [XmlElement(ElementName = "ReplicationEvent")]
        public ReplicationEventSettings[] Events;


        /// <summary>
        /// Lazy cache from event name to settings; null means it has not been built yet.
        /// </summary>
        private Hashtable _hashedEvents;
        /// <summary>
        /// Returns the entry whose Name equals EventType under case-sensitive matching, or null
        /// when no entry has that name or the XML held no ReplicationEvent elements.
        /// </summary>
        public ReplicationEventSettings GetEventSettings(string EventType)
        {
            if (_hashedEvents == null)
            {
                _hashedEvents = new Hashtable();
                if (this.Events != null)
                foreach (ReplicationEventSettings repEventSettings in this.Events)
                {
                    try
                    {
                        // With duplicate names the first entry in document order wins, and later
                        // ones are skipped without notice.
                        if (!_hashedEvents.ContainsKey(repEventSettings.Name))
                        {
                            _hashedEvents.Add(repEventSettings.Name, repEventSettings);
                        }
                    }
                    catch (ArgumentException)
                    {
                        // An ArgumentException from the Hashtable, such as one raised for a null
                        // Name, skips that entry; details are traced only when TraceInfo is on.
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("ReplicatorConfigurationHandler::GetEventSettings", "ArgumentException");
                            GeneralSettings.TraceExecution("ReplicatorConfigurationHandler::repEventSettingName", repEventSettings.Name);
                            foreach (DictionaryEntry entry in _hashedEvents.Keys)
                            {
                                GeneralSettings.TraceExecution("ReplicatorConfigurationHandler::_hashedEvents keys", entry.Key.ToString());
                            }
                        }
                    }
                }
            }
            return (ReplicationEventSettings)this._hashedEvents[EventType];
        }
    }

    public class ReplicationEventSettings
    {
        [XmlAttribute(DataType = "string", AttributeName = "Name")]
        public string Name = "";

        [XmlElement(ElementName = "Setting")]
        public SettingSettings[] Settings;
    }

    public class SettingSettings
    {
        [XmlAttribute(DataType = "string")]
        public string Name = "";

        [XmlAttribute(DataType = "string")]
        public string Value = "";

        [XmlAttribute(DataType = "boolean")]
        public bool Enabled = true;

        /// <summary>
        /// Receives the element's text content during deserialization; the getter returns null, so
        /// serialization writes no text back.
        /// </summary>
        [XmlText]
        public System.Xml.XmlNode[] CDataContent
        {
            get
            {
                return null;
            }
            set
            {
                // Anything other than exactly one node leaves Value as it was.
                if ((value == null) || (value.Length != 1))
                {
                    return;
                }

                System.Xml.XmlNode node = value[0];

                if (node is System.Xml.XmlText)
                {
                    // Trims only CR, LF and space from both ends, so "\r\n  abc \r\n" becomes
                    // "abc" while tabs are kept.
                    Value = node.InnerText.Trim("\r\n ".ToCharArray());
                }
            }
        }
    }

}
