/*
 * Holds replication event settings: a list of ReplicationEvent objects, each a named, numbered set
 * of EventSetting entries, loaded from and saved to XML. One event, found by id -1 and created
 * under a fixed name, acts as the package-wide base. The indexers and Add merge its settings into
 * other events, so an event inherits any setting it does not define itself. XML text first passes
 * through tranformXMLFromOlderVersion, which renames older element names, and then through
 * XmlSerializer, which calls ReadXml and WriteXml; files are first checked against an XSD under
 * the install path. SaveToXML and LoadXML build and read a separate namespaced element layout by
 * hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities;

using Brabefen.Replicator.Utilities;


namespace Lorvevex.Replicator.Utilities.Settings
{
    /// <summary>
    /// Implements IXmlSerializable, so XmlSerializer hands reading and writing to ReadXml and
    /// WriteXml instead of mapping the members below; the XmlAttribute and XmlElement markings on
    /// them do not drive that path.
    /// </summary>
    [Serializable()]
    public class EventSettings : IXmlSerializable
    {
        /// <summary>
        /// Written into the Version attribute by XML and compared in tranformXMLFromOlderVersion;
        /// any other value, including a missing one, makes loading rename inner EventSettings
        /// elements.
        /// </summary>
        public const string XML_VERSION = "1.0";

        /// <summary>
        /// Member names become setting names through ToString, so renaming a member changes the
        /// names written into and looked up from the base event.
        /// </summary>
        internal enum ReplicationPackageEventSettings
        {
            IgnoreConflicts,
            MinReplicationDate,
            MaxReplicationDate,
        }

        #region Private Variables
        /// <summary>
        /// Marks the base package event. ReplicationEvent's EventId also defaults to -1, so an
        /// event whose id is never set is treated as the base by BaseReplicationPackageEvent and
        /// the int indexer.
        /// </summary>
        private const int REP_PKG_EVENT_ID = -1;
        private const string EVENT_SETTINGS_XSD_FILE = "EventSettings.xsd";
        private const string REP_PKG_EVENT_NAME = "Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent";
        /// <summary>
        /// Used only by SaveToXML and LoadXML; LoadXML looks the entity up by the literal prefix,
        /// so documents must use exactly this prefix.
        /// </summary>
        internal const string BRABEFEN_REPLICATOR_NAMESPACE = "urn:Brabefen-Replicator/1";
        internal const string BRABEFEN_REPLICATOR_NAMESPACE_PREFIX = "rep";

        /// <summary>
        /// Collects validation messages from ValidationEventHandler; ValidateXML treats any text
        /// here as failure.
        /// </summary>
        private string _errorMsg = "";
        private List<ReplicationEvent> _ReplicationEvents = new List<ReplicationEvent>();
        /// <summary>
        /// Cache for BaseReplicationPackageEvent; stays null until an event with id -1 is in the
        /// list.
        /// </summary>
        private ReplicationEvent _replicationPackageEvent;
        private string _version = string.Empty;
        #endregion

        #region Constructor
        /// <summary>
        /// Starts with the current format version and an empty event list; LoadSettings returns
        /// such an instance for empty input.
        /// </summary>
        public EventSettings()
        {
            _version = XML_VERSION;
        }
        #endregion

        #region Public Methods

        [XmlAttribute()]
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        [XmlElement()]
        public List<ReplicationEvent> ReplicationEvents
        {
            // Callers get the live list and can add to it directly, which bypasses Add's duplicate
            // check and base merge.
            get
            {
                if (_ReplicationEvents == null)
                    _ReplicationEvents = new List<ReplicationEvent>();
                return _ReplicationEvents;
            }
        }

        ///<summary>
        ///Returns the primary settings for the Replication Package
        ///All events inherit there behavior or enabled/disabled from here.
        ///</summary>
        internal ReplicationEvent BaseReplicationPackageEvent
        {
            // Scans without stopping, so when several events have id -1 the last one wins. A found
            // event is cached and returned on later calls without rescanning; while none exists,
            // every call scans the list again.
            get
            {
                if (_replicationPackageEvent == null)
                {
                    foreach (ReplicationEvent rp in this.ReplicationEvents)
                    {
                        if (rp.EventId == REP_PKG_EVENT_ID)
                        {
                            _replicationPackageEvent = rp;
                        }
                    }
                }

                return _replicationPackageEvent;
            }
        }

        /// <summary>
        /// Matches names ignoring letter case and returns the first match. Before returning a
        /// non-package event it merges the base event's settings into it, so the lookup itself
        /// changes the stored event. With no match it returns the base event, which may be null.
        /// </summary>
        public ReplicationEvent this[string EventName]
        {
            get
            {
                foreach (ReplicationEvent rp in this.ReplicationEvents)
                {
                    if (rp.EventName.ToUpper() == EventName.ToUpper())
                    {
                        if (rp.EventName != REP_PKG_EVENT_NAME)
                        {
                            if (this.BaseReplicationPackageEvent != null)
                                rp.MergeSettings(this.BaseReplicationPackageEvent);
                        }

                        return rp;
                    }
                }

                return this.BaseReplicationPackageEvent;
            }
        }

        /// <summary>
        /// Works like the name indexer but is keyed by id; the base event itself is returned
        /// unmerged. For an unknown id, such as 7 when no event has id 7, the caller gets the base
        /// event instead of null.
        /// </summary>
        public ReplicationEvent this[int EventId]
        {
            get
            {
                foreach (ReplicationEvent rp in this.ReplicationEvents)
                {
                    if (rp.EventId == EventId)
                    {
                        if (rp.EventId != REP_PKG_EVENT_ID)
                        {
                            if (this.BaseReplicationPackageEvent != null)
                                rp.MergeSettings(this.BaseReplicationPackageEvent);
                        }

                        return rp;
                    }
                }

                return this.BaseReplicationPackageEvent;
            }
        }


        /// <summary>
        /// Silently ignores an event whose name already exists in any letter case. Other events get
        /// the base settings merged in before they are stored, so the base event must already be
        /// present for new events to inherit at add time; later indexer lookups merge again.
        /// </summary>
        public void Add(ReplicationEvent ReplicationEvent)
        {
            // The indexer also returns the base event when no name matches, so the list is
            // searched by name directly.
            if (!this.ReplicationEvents.Exists(delegate(ReplicationEvent rp) { return rp.EventName.ToUpper() == ReplicationEvent.EventName.ToUpper(); }))
            {
                if (ReplicationEvent.EventName != REP_PKG_EVENT_NAME)
                {
                    if (this.BaseReplicationPackageEvent != null)
                        ReplicationEvent.MergeSettings(this.BaseReplicationPackageEvent);
                }

                this.ReplicationEvents.Add(ReplicationEvent);
            }
        }

        /// <summary>
        /// Upgrades older settings text in place through the ref parameter. The ReplicationEvents
        /// rename runs on every input; the rest runs only when the root's Version is not
        /// XML_VERSION.
        /// </summary>
        private static void tranformXMLFromOlderVersion(ref string XML)
        {
            bool NeedsTransform = false;

            //replace rep:ReplicationEvents with rep:ReplicationEvent
            XML = XML.Replace("<ReplicationEvents", "<ReplicationEvent");
            XML = XML.Replace("</ReplicationEvents>", "</ReplicationEvent>");

            // Parsing throws XmlException for malformed text, which reaches LoadSettings' caller.
            // Clearing the resolver keeps external resources from being fetched while parsing.
            XmlDocument XMLDoc = new XmlDocument();
            XMLDoc.XmlResolver = null;

            XMLDoc.LoadXml(XML);
            string SettingsVersion = string.Empty;

            // A missing root or Version attribute throws inside the try and leaves SettingsVersion
            // empty, so such input is treated as an older version.
            try { SettingsVersion = XMLDoc.SelectSingleNode("/EventSettings").Attributes["Version"].Value; }
            catch { }

            if (SettingsVersion != XML_VERSION) NeedsTransform = true;

            if (NeedsTransform)
            {
                if (XMLDoc.ChildNodes.Count > 0)
                {
                    // Only tags inside the root are renamed, so the root keeps its EventSettings
                    // name. Example: with Version="0.9", an inner <EventSettings
                    // Name="IgnoreConflicts"> becomes <EventSetting Name="IgnoreConflicts">, the
                    // element name ReplicationEvent serializes its list under.
                    string innerXML = XMLDoc.SelectSingleNode("/EventSettings").InnerXml;
                    //replace EventSettings with EventSetting
                    innerXML = innerXML.Replace("<EventSettings", "<EventSetting");
                    innerXML = innerXML.Replace("</EventSettings>", "</EventSetting>");
                    // Rewrites the content of the EventSettings root, whatever declaration or
                    // comment comes before it.
                    XMLDoc.SelectSingleNode("/EventSettings").InnerXml = innerXML;

                    // The text is rebuilt from the document only when transformed; otherwise XML
                    // keeps its original formatting apart from the first rename.
                    XML = XMLDoc.OuterXml;
                }
            }
        }

        /// <summary>
        /// Returns a default instance (Version 1.0, no events) for null or empty text; otherwise
        /// the result is the object the serializer builds, not rtn.
        /// </summary>
        public static EventSettings LoadSettings(string XML)
        {
            EventSettings rtn = new EventSettings();

            if (!string.IsNullOrEmpty(XML))
            {
                tranformXMLFromOlderVersion(ref XML);
                // Deserializing calls ReadXml on a new instance, which keeps the Version attribute
                // as written, so an older version number survives loading until the XML property
                // is read.
                XmlSerializer s = new XmlSerializer(typeof(EventSettings));
                using (TextReader r = new StringReader(XML))
                {
                    try
                    {
                        // Deserialization errors reach the caller, so bad data is not mistaken
                        // for no data.
                        rtn = (EventSettings)s.Deserialize(r);
                    }
                    catch
                    { throw; }
                }
            }

            return rtn;
        }

        /// <summary>
        /// Returns default settings without reading the file when the path is empty or no install
        /// path is found. The file is schema-checked before it is parsed, and validation failures
        /// throw.
        /// </summary>
        public static EventSettings LoadSettingsFromFile(string XMLFilePath)
        {
            EventSettings rtn = new EventSettings();

            if (!string.IsNullOrEmpty(XMLFilePath))
            {
                if (!(File.Exists(XMLFilePath)))
                    throw new ReplicatorException(ResourceText.GetString("ERR_FILE_NOT_FOUND2"));

                string installPath = string.Empty;
                // Assembly.Load throws if the assembly cannot be loaded; a missing type or
                // property just leaves installPath empty.
                Type sourceType = Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.Replicator");
                if (sourceType != null)
                {
                    PropertyInfo propertyInfo = sourceType.GetProperty("InstallPath", BindingFlags.Public | BindingFlags.Static);
                    if (propertyInfo != null)
                        installPath = propertyInfo.GetValue(null, null).ToString();
                }

                if (!string.IsNullOrEmpty(installPath))
                {
                    // Plain concatenation, so installPath must end with a directory separator:
                    // "/opt/rep/" gives "/opt/rep/EventSettings.xsd".
                    string schemaPath = installPath + EVENT_SETTINGS_XSD_FILE;
                    // Runs on the default instance that is about to be replaced; the return value
                    // is not checked because failure throws instead of returning false.
                    rtn.ValidateXML(XMLFilePath, schemaPath);

                    using (TextReader r = new StreamReader(XMLFilePath))
                    {
                        try
                        {
                            rtn = LoadSettings(r.ReadToEnd());
                        }
                        catch
                        { throw; }
                    }
                }
            }

            return rtn;
        }

        /// <summary>
        /// Resets Version to XML_VERSION as a side effect before serializing, so a loaded older
        /// version is saved as current.
        /// </summary>
        public string XML
        {
            get
            {
                _version = XML_VERSION;

                string rtn = string.Empty;
                using (StringWriter strw = new StringWriter())
                {
                    
                    XmlSerializer serializer = new XmlSerializer(this.GetType());
                    serializer.Serialize(strw, this);
                    rtn = strw.ToString();
                }
                return rtn;
            }
        }

        /// <summary>
        /// Writes the Version attribute onto the root element the serializer has already opened,
        /// then each event as a complete ReplicationEvent element. The null check cannot fail,
        /// because the getter creates a list.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("Version", this.Version);
            if (this.ReplicationEvents != null)
            {
                XmlSerializer x = new XmlSerializer(typeof(ReplicationEvent));
                foreach (ReplicationEvent evt in this.ReplicationEvents)
                {
                    x.Serialize(writer, evt);
                }
            }
        }

        /// <summary>
        /// Adds to the existing list without clearing it. A missing Version attribute leaves
        /// Version null. Read moves from the root start tag to its first child node.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            this.Version = reader.GetAttribute("Version");
            if (!reader.IsEmptyElement)
            {
                reader.Read();
                while (reader.NodeType == XmlNodeType.Element)
                {
                    XmlSerializer x = new XmlSerializer(typeof(ReplicationEvent));
                    // Deserialize leaves the reader after the event element. MoveToContent skips
                    // any whitespace, and ReadToNextSibling skips other elements, so the reader
                    // sits on the next ReplicationEvent; when there is none, the node type is no
                    // longer Element and the loop ends.
                    ReplicationEvent evt = (ReplicationEvent)x.Deserialize(reader);
                    this.ReplicationEvents.Add(evt);
                    reader.MoveToContent();
                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName != "ReplicationEvent")
                        reader.ReadToNextSibling("ReplicationEvent");
                }
            }
        }
        /// <summary>
        /// IXmlSerializable requires this method; returning null is the usual implementation.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Returns true or throws ReplicatorException; no path returns false. A missing file or one
        /// that cannot be opened is reported with its path, and schema errors are reported with the
        /// collected messages.
        /// </summary>
        public bool ValidateXML(string xmlPath, string xsdPath)
        {
            bool ret = false;

            XmlTextReader xmlReader = null;
            XmlReader xsdReader = null;
            XmlTextReader tempReader = null;

            try
            {
                if (!(File.Exists(xmlPath)))
                    throw new ReplicatorException(ResourceText.GetString("ERR_FILE_NOT_FOUND3", xmlPath));
                
                try
                {
                    xmlReader = new XmlTextReader(xmlPath);
                    // Cleared so the document's DTD and external references are not resolved.
                    xmlReader.XmlResolver = null;
                }
                catch (Exception ex)
                {
                    throw new ReplicatorException(ResourceText.GetString("ERR_FILE_NOT_AVAILABLE", xmlPath, ex.Message));
                }

                if (!(File.Exists(xsdPath)))
                    throw new ReplicatorException(ResourceText.GetString("ERR_FILE_NOT_FOUND3", xsdPath));

                try
                {
                    tempReader = new XmlTextReader(xsdPath);
                }
                catch (Exception ex)
                {
                    throw new ReplicatorException(ResourceText.GetString("ERR_FILE_NOT_AVAILABLE", xsdPath, ex.Message));
                }

                //Create the XSD reader for the XMLReader-to-be.
                try
                {

                    // With a handler attached, schema errors go to the handler instead of being
                    // thrown, so reading continues past the first error and every message is
                    // gathered. Malformed XML still throws.
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.ValidationEventHandler += new ValidationEventHandler(ValidationEventHandler);
                    settings.ValidationType = ValidationType.Schema;
                    // A null target namespace takes the namespace declared in the schema itself.
                    settings.Schemas.Add(null, tempReader);

                    // Wraps xmlReader, so reading xsdReader to the end parses and validates the
                    // whole file.
                    xsdReader = XmlReader.Create(xmlReader, settings);

                    while (xsdReader.Read())
                    {
                        //Do nothing.  
                        //The ValidationEventHandler will automatically be called if there is an issue.
                    }
                    if (_errorMsg.Length == 0)
                        ret = true;
                    else
                        throw new ReplicatorException(ResourceText.GetString("ERR_INAVLID_XML", _errorMsg));

                }
                catch
                {
                    throw;
                }

            }
            finally
            {
                //Close the XmlReader.
                //Must do this to release the file lock.
                if (xmlReader != null)
                    xmlReader.Close();
                // Each reader is checked for null because an early throw leaves the later ones
                // unset.
                if (xsdReader != null)
                    xsdReader.Close();
                if (tempReader != null)
                    tempReader.Close();
            }

            return ret;
        }

        /// <summary>
        /// Appends each message on its own line, so the exception text lists every problem found in
        /// one pass.
        /// </summary>
        private void ValidationEventHandler(object sender, ValidationEventArgs args)
        {
            _errorMsg += args.Message + Environment.NewLine;
        }

        /// <summary>
        /// Ensures the base package event exists and sets its MinReplicationDate and
        /// MaxReplicationDate settings, creating them when missing. Values are stored with
        /// DateTime.ToString, so their text follows the current culture.
        /// </summary>
        public void AddReplicationWindow(DateTime StartDate, DateTime EndDate)
        {
            // The indexer falls back to the base event, so this can return an id -1 event under
            // another name, and returns null only when neither exists.
            ReplicationEvent repPackage = this[REP_PKG_EVENT_NAME];

            if (repPackage == null)
            {
                repPackage = new ReplicationEvent(REP_PKG_EVENT_NAME, REP_PKG_EVENT_ID);
                // Add does not merge into the package event, and later base lookups find it by its
                // id -1.
                this.Add(repPackage);
            }

            EventSetting minValue = repPackage[ReplicationPackageEventSettings.MinReplicationDate.ToString()];
            if (minValue == null)
            {
                // The "true" value is only a placeholder; both values are overwritten below.
                minValue = new EventSetting(ReplicationPackageEventSettings.MinReplicationDate.ToString(), "true", true);
                repPackage.Add(minValue);
            }

            EventSetting maxValue = repPackage[ReplicationPackageEventSettings.MaxReplicationDate.ToString()];
            if (maxValue == null)
            {
                maxValue = new EventSetting(ReplicationPackageEventSettings.MaxReplicationDate.ToString(), "true", true);
                repPackage.Add(maxValue);
            }

            // Events merged earlier hold these same setting objects, so they see the new dates;
            // events lacking the settings get them at their next indexer lookup.
            minValue.Enabled = true;
            minValue.Value = StartDate.ToString();
            maxValue.Enabled = true;
            maxValue.Value = EndDate.ToString();
        }

        /// <summary>
        /// Uses the same lookup-or-create steps as AddReplicationWindow, for the IgnoreConflicts
        /// setting; an existing setting is re-enabled and its value forced to "true".
        /// </summary>
        public void AddIgnoreConflicts()
        {
            ReplicationEvent repPackage = this[REP_PKG_EVENT_NAME];

            if (repPackage == null)
            {
                repPackage = new ReplicationEvent(REP_PKG_EVENT_NAME, REP_PKG_EVENT_ID);
                this.Add(repPackage);
            }

            EventSetting ignoreConflictValue = repPackage[ReplicationPackageEventSettings.IgnoreConflicts.ToString()];
            if (ignoreConflictValue == null)
            {
                ignoreConflictValue = new EventSetting(ReplicationPackageEventSettings.IgnoreConflicts.ToString(), "true", true);
                repPackage.Add(ignoreConflictValue);
            }

            ignoreConflictValue.Enabled = true;
            ignoreConflictValue.Value = "true";
        }

        #endregion

        #region BizTalk Methods
        /// <summary>
        /// Builds an element in the rep namespace, named ElementName or EventSettingsEntity, with
        /// one ReplicationEvent child per event and one EventSetting child per setting. Attributes
        /// carry no namespace, Enabled is written as "true" or "false", and Version is not written.
        /// LoadXML reads this layout back.
        /// </summary>
        public XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            string es_entityName = "EventSettingsEntity";
            if (!(string.IsNullOrEmpty(ElementName)))
            {
                es_entityName = ElementName;
            }

            XmlElement xElEventSettings = XmlDoc.CreateElement(BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, es_entityName, BRABEFEN_REPLICATOR_NAMESPACE);

            foreach (ReplicationEvent rp in this.ReplicationEvents)
            {
                // Save root node for each event.
                XmlElement xElRPEvent = XmlDoc.CreateElement(BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, "ReplicationEvent", BRABEFEN_REPLICATOR_NAMESPACE);

                xElRPEvent.Attributes.Append(XmlDoc.CreateAttribute("EventName")).Value = rp.EventName;
                xElRPEvent.Attributes.Append(XmlDoc.CreateAttribute("EventId")).Value = XmlConvert.ToString(rp.EventId);

                foreach (EventSetting es in rp.EventSetting)
                {
                    XmlElement xElEvntSetting = XmlDoc.CreateElement(BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, "EventSetting", BRABEFEN_REPLICATOR_NAMESPACE);
                    xElEvntSetting.Attributes.Append(XmlDoc.CreateAttribute("Name")).Value = es.Name;
                    xElEvntSetting.Attributes.Append(XmlDoc.CreateAttribute("Enabled")).Value = XmlConvert.ToString(es.Enabled);
                    xElEvntSetting.InnerText = es.Value;
                    xElRPEvent.AppendChild(xElEvntSetting);
                }
                xElEventSettings.AppendChild(xElRPEvent);
            }
            return xElEventSettings;
        }

        public void LoadXML(XmlElement Element, bool LoadContents, Brabefen.Entities.IEntityFactory EntityFactory)
        {
            // The indexer matches the qualified name, so only a child named exactly
            // rep:EventSettingsEntity is read; an entity saved under another ElementName is
            // skipped and nothing is loaded.
            XmlElement xElEventSettings = Element[BRABEFEN_REPLICATOR_NAMESPACE_PREFIX + ":" + "EventSettingsEntity"];
            if (xElEventSettings != null)
            {
                // Each child node is cast to XmlElement, so the entity must hold only element
                // children; whitespace or comment nodes would throw.
                foreach (XmlElement xElEventSetting in xElEventSettings)
                {
                    ReplicationEvent repEvent = new ReplicationEvent();
                    repEvent.EventName = xElEventSetting.GetAttribute("EventName");
                    // XmlConvert throws FormatException on a missing or non-numeric EventId, and
                    // ToBoolean below accepts only true, false, 1 or 0.
                    repEvent.EventId = XmlConvert.ToInt32(xElEventSetting.GetAttribute("EventId"));

                    foreach (XmlElement thisSetting in xElEventSetting)
                    {
                        EventSetting refEventSetting = new EventSetting();
                        refEventSetting.Name = thisSetting.GetAttribute("Name");
                        refEventSetting.Enabled = XmlConvert.ToBoolean(thisSetting.GetAttribute("Enabled"));
                        refEventSetting.Value = thisSetting.InnerText;

                        repEvent.Add(refEventSetting);
                    }
                    // Events go straight into the list and bypass Add, so duplicate names are kept
                    // and no base settings are merged; repEvent.Add above still drops duplicate
                    // setting names.
                    this.ReplicationEvents.Add(repEvent);
                }
            }
        }
        #endregion
    }

    
	/// <summary>
	/// One named event with an id and its list of settings; setting names are matched ignoring
	/// letter case.
	/// </summary>
	[Serializable()]
    public class ReplicationEvent
    {
        private string _EventName = string.Empty;
        [XmlAttribute]
        public string EventName
        {
            get { return _EventName; }
            set { _EventName = value; }
        }

        /// <summary>
        /// Defaults to -1, the id EventSettings uses for its base package event.
        /// </summary>
        private int _EventId = -1;
        [XmlAttribute]
        public int EventId
        {
            get { return _EventId; }
            set { _EventId = value; }
        }

        /// <summary>
        /// Serialized as repeated EventSetting elements directly inside the event, which is why
        /// older EventSettings tags are renamed on load. The setter accepts any list, including
        /// null.
        /// </summary>
        private List<EventSetting> _EventSettings = new List<EventSetting>();
        [XmlElement]
        public List<EventSetting> EventSetting
        {
            get
            {
                return _EventSettings;
            }
            set { _EventSettings = value; }
        }

        public ReplicationEvent()
        {}

        public ReplicationEvent(string EventName, int EventId)
        {
            this._EventName = EventName;
            this._EventId = EventId;
        }

        /// <summary>
        /// Returns the first setting whose name matches ignoring case, or null when none does.
        /// </summary>
        public EventSetting this[string Name]
        {
            get
            {
                foreach (EventSetting setting in this.EventSetting)
                {
                    if (setting.Name.ToUpper() == Name.ToUpper())
                    {
                        return setting;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Keeps the first setting for a name; a later one with the same name in any case is
        /// dropped without notice.
        /// </summary>
        public void Add(EventSetting EventSetting)
        {
            if (this[EventSetting.Name] == null)
            {
                _EventSettings.Add(EventSetting);
            }
        }

        /// <summary>
        /// Returns null for empty input. Like EventSettings.LoadSettings, deserialization errors
        /// reach the caller.
        /// </summary>
        public static ReplicationEvent LoadSettings(string XML)
        {
            ReplicationEvent rtn = null;
            
            if (!string.IsNullOrEmpty(XML))
            {
                // Both renames run unconditionally, unlike EventSettings.LoadSettings, which
                // renames EventSettings tags only for an older Version.
                XmlSerializer s = new XmlSerializer(typeof(ReplicationEvent));

                //replace EventSettings with EventSetting
                XML = XML.Replace("<EventSettings", "<EventSetting");
                XML = XML.Replace("</EventSettings>", "</EventSetting>");

                //replace rep:ReplicationEvents with rep:ReplicationEvent
                XML = XML.Replace("<ReplicationEvents", "<ReplicationEvent");
                XML = XML.Replace("</ReplicationEvents>", "</ReplicationEvent>");

                using (TextReader r = new StringReader(XML))
                {
                    rtn = (ReplicationEvent)s.Deserialize(r);
                }
            }

            return rtn;
        }

        /// <summary>
        /// Serializes just this event as a standalone document.
        /// </summary>
        public string XML
        {
            get
            {
                string rtn = string.Empty;
                using (StringWriter strw = new StringWriter())
                {
                    XmlSerializer serializer = new XmlSerializer(this.GetType());
                    serializer.Serialize(strw, this);
                    rtn = strw.ToString();
                }
                return rtn;
            }
        }

        /// <summary>
        /// Returns the setting's Enabled flag and passes its Value out, running the indexer twice.
        /// A missing name makes the indexer return null, so the access throws
        /// NullReferenceException, which the catch rethrows; a null Value throws the same way.
        /// </summary>
        public bool GetEventSetting(String SettingName, out string SettingValue)
        {
            bool Enabled = false;

            string value = string.Empty;
            try
            {
                value = this[SettingName].Value.ToString();
                Enabled = this[SettingName].Enabled;
            }
            catch
            {
                throw;
            }

            SettingValue = value;
            
            return Enabled;
        }

        /// <summary>
        /// Adds each source setting whose name this event lacks, so the event's own settings win.
        /// Example: an event holding IgnoreConflicts=false, merged with a base holding
        /// IgnoreConflicts and MinReplicationDate, keeps its own IgnoreConflicts and gains the
        /// base's MinReplicationDate object itself, not a copy.
        /// </summary>
        public void MergeSettings(ReplicationEvent eventSource)
        {
            foreach (EventSetting targetSetting in eventSource._EventSettings)
            {
                this.Add(targetSetting);
            }
        }
    }
}
