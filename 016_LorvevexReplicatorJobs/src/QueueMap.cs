/*
 * Queues a replication map, and optionally its child maps, for full replication as the repadm
 * QueueMap operation, with switches that narrow which events are queued. The properties only store
 * options, and Execute does all the work in a fixed order. It checks access to the configuration
 * database, lets MapBase resolve the map, validates the family and backup options, picks a
 * classification and builds the event settings. It then turns the switches into lists of included
 * and excluded event IDs and passes everything to the map's PerformFullReplication, after which
 * the family records the map as its most recent one. Help reads the event catalogue from the
 * configuration database when that database can be reached.
 */
using System;
using System.Text;
using System.Xml.XPath;
using Lorvevex.Replicator.Utilities;
using System.Data;
using System.Collections;
using Microsoft.SharePoint.Administration;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.ReplicationMaps;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Licensing;
using Brabefen.Replicator.Interfaces.ReplicationMaps;
using Settings = Lorvevex.Replicator.Utilities.Settings;
using System.IO;


namespace Lorvevex.Replicator.Jobs
{
    [Serializable]
    public class QueueMap : MapBase
    {
        /// <summary>
        /// Numeric event IDs that Execute puts into the same included and excluded lists as the IDs
        /// users type for IncludeEvents and ExcludeEvents. The values are cast to int and must
        /// match those IDs exactly. They are not in numeric order, so don't rely on ordering.
        /// </summary>
        private enum RepEvents : int
        {
            ListItemAdd = 0,
            FolderAdd = 5,
            ListAdd = 100,
            ListUpdate = 101,
            WebUserAdd = 300, // WebUser
            WebPermissionLevelAdd = 400, // Permissions
            GroupAdd = 500,
            WebPermissionAdd = 600, // Permissions
            WebAdd = 700,
            SiteAdd = 800,
            SiteBackup = 803,
            ReplicationMapUpdate = 901,
            ContentTypeAdd = 3100,
            SiteColumnAdd = 3200,
            WebAlertAdd = 4300,
            ManagedMetadataAdd = 6000,
            ViewAdd = 9000,
            ViewDelete = 9001,
            ViewUpdate = 9002,
            SiteNavigationUpdate = 9010,
            SiteMasterPageUpdate = 9015,
            SiteTitleUpdate = 9016,
            SiteWelcomePageUpdate = 9017,
            SiteTreeViewUpdate = 9018,
            SiteThemeUpdate = 9019,
            SiteLogoUpdate = 9020,
            WebPartPageUpdate = 9030, // WebPart Page
            WorkflowInstanceAdd = 4102, // WFI
            WorkflowAssociationAdd = 4000, // WFI
        }

        /// <summary>
        /// The names, turned into strings with ToString(), become the setting keys that Execute
        /// attaches to specific events. Renaming a member changes the key that is written.
        /// </summary>
        private enum ReplicationEventSettings
        {
            IncludeWebParts,
            IncludeGroups
        }

        protected bool _backupMode = false;
        protected bool _onlySiteStructure = false;
        protected bool _onlyListItems = false;
        protected bool _onlyPresentation = false;
        protected bool _excludeLookAndFeel = false;
        protected bool _onlyMaps = false;
        protected bool _queueVersions = false;
        protected bool _clearList = false;
        protected bool _ignoreConflicts = false;
        protected bool _onlyAlerts = false;
        protected bool _onlyWFI = false;
        /// <summary>
        /// Execute branches on these two flags. Besides their own properties, the ExcludeEvents and
        /// IncludeEvents setters raise them whenever they receive a non-empty string.
        /// </summary>
        protected bool _excludedEvents = false;
        protected bool _selectedEvents = false;
        protected string _excludeEvents = null;
        protected string _includeEvents = null;

        /// <summary>
        /// Passed as QueueSetName to PerformFullReplication on every run, whether or not any
        /// filtering applies. The empty default means no tag was given.
        /// </summary>
        protected string _queueSetName = string.Empty;

        /// <summary>
        /// When null or empty, the map family's own classification is used. Otherwise Execute
        /// matches this text against the server's classifications.
        /// </summary>
        protected string _classificationName = null;
        /// <summary>
        /// -1 means no age filter. Execute rejects 0, and any positive value becomes a replication
        /// window that starts that many days before now.
        /// </summary>
        protected int _onlyLastDays = -1;
        /// <summary>
        /// Int32.MinValue is what reaches PerformFullReplication as ListItemID when no item ID was
        /// set.
        /// </summary>
        protected int _listItemID = Int32.MinValue;
        /// <summary>
        /// Holds a file path, not XML text: Execute opens it with a StreamReader and parses its
        /// contents.
        /// </summary>
        protected string _eventSettingsXML = string.Empty;

        public QueueMap() { }

        public override string Name
        {
            get
            {
                return "Queue Map";
            }
        }

        public override string Description
        {
            get
            {
                string _desc = "Queues a Replication Map and its inheriting children for replication.";
                _desc += Environment.NewLine + Environment.NewLine;
                _desc += "Url                   - Enter a Url to a Web Application, Site " + Environment.NewLine;
                _desc += "                        Collection or a Web Site." + Environment.NewLine;
                _desc += "MapFamily             - Only queue for the Replication Map from specified" + Environment.NewLine;
                _desc += "                        Map Family." + Environment.NewLine;
                _desc += "Type                  - Specify whether the Url is to a Web" + Environment.NewLine;
                _desc += "                        Application, Site Collection, Web Site or a Folder. If this " + Environment.NewLine;
                _desc += "                        parameter is missing the Url will be interpreted" + Environment.NewLine;
                _desc += "                        as a Web Site." + Environment.NewLine;
                _desc += "Connection            - Only queue for the specified Connection." + Environment.NewLine;
                _desc += "OnlySiteStructure     - Include only Site Collection and Web Site creation" + Environment.NewLine;
                _desc += "                        events." + Environment.NewLine;
                _desc += "ExcludeSiteStructure  - Exclude Site Collection and Web Site creation events." + Environment.NewLine;
                _desc += "OnlyPermissions       - Replicate only Web Site permissions." + Environment.NewLine;
                _desc += "OnlyMaps              - Replicate only Replication Maps." + Environment.NewLine;
                _desc += "OnlyListItems         - Replicate only list items and folders." + Environment.NewLine;
                _desc += "IncludeChildTypes     - Include specified child replication map types. If you do not specify a value, then no child replication maps are queued. Available choices are WebApplication, SiteCollection, WebSite, List and Folder." + Environment.NewLine;
                _desc += "                        More than one type can be included when enclosed in quotes and seperated by a comma." + Environment.NewLine;
                _desc += "ListTitle             - Title of List." + Environment.NewLine;
                _desc += "ListFolder            - The URL, relative to the List, to be used for filtering queuing operations." + Environment.NewLine;
                _desc += "                        The ListTitle argument is required for this to function." + Environment.NewLine;
                _desc += "OnlySpecifiedFolder   - Specify whether subfolders inside the folder defined by ListFolder are " + Environment.NewLine;
                _desc += "                        visited for queuing. The ListFolder argument is required for this to function." + Environment.NewLine;
                _desc += "ListItemID            - ID of individual list item to queue." + Environment.NewLine;
                _desc += "IgnoreConflicts       - Ignore possible conflicts at the destination." + Environment.NewLine;
                _desc += "OnlyAlerts            - Replicate only Alerts." + Environment.NewLine;
                _desc += "OnlyWFI               - Replicate only WorkFlow Instances." + Environment.NewLine;
                _desc += "OnlyLookAndFeel       - Replicate only Look and Feel events." + Environment.NewLine;
                _desc += "ExcludeLookAndFeel    - Exclude Look and Feel events." + Environment.NewLine;
                _desc += "QueueVersions         - Include All Versions." + Environment.NewLine;
                _desc += "ClearList             - Clear all items in the list." + Environment.NewLine;
                _desc += "EventSettingsXML      - Specify the location of the XML with settings to use" + Environment.NewLine;
                _desc += "                        for the Queueing. This override settings that may be" + Environment.NewLine;
                _desc += "                        located on the Replication Map." + Environment.NewLine;
                _desc += "QueueSetName          - Tag all the events queued with the specified name." + Environment.NewLine;
                _desc += "Classification        - Override the default Map Family classification." + Environment.NewLine;
                _desc += "BackupMode            - Queues a backup copy of the content database for the" + Environment.NewLine;
                _desc += "                        specified site collections. The entire database is" + Environment.NewLine;
                _desc += "                        restored on the target farm. If you do not specify a" + Environment.NewLine;
                _desc += "                        value, then backup mode is disabled. This option" + Environment.NewLine;
                _desc += "                        can only be used with Web Applications and Site" + Environment.NewLine;
                _desc += "                        Collections." + Environment.NewLine;
                _desc += "                        CAUTION: Using this option overwrites site collections" + Environment.NewLine;
                _desc += "                        on the target farm." + Environment.NewLine;
                _desc += "OnlyLastDays          - Skip queuing list items modified older than X days." + Environment.NewLine;
                _desc = string.Format("{0}IncludeEvents         - Replicate only the specified events.{1}", _desc, Environment.NewLine);
                _desc = string.Format("{0}ExcludeEvents         - Do not replicate the specified events.{1}", _desc, Environment.NewLine);

                _desc += Environment.NewLine;
                _desc += "Example:" + Environment.NewLine;
                _desc += "repadm -o QueueMap -Url http://corporateoffice -MapFamily \"Portal Map Family\"" + Environment.NewLine;
                _desc += "-ListTitle \"HR Documents\" -IncludeEvents \"100;0\"";

                return _desc;
            }
        }

        /// <summary>
        /// Builds the argument list first. It appends the queueable events only if reading the
        /// configuration-database flag doesn't throw, so help still prints when the database is
        /// unreachable.
        /// </summary>
        public override string Help
        {
            get
            {
                string _help = "Arguments:" + Environment.NewLine;
                _help += "\t\t-Url <Url>" + Environment.NewLine;
                _help += "\t\t[-MapFamily <Map Family Name>]" + Environment.NewLine;
                _help += "\t\t[-IncludeChildTypes 'WebApplication,SiteCollection,WebSite,List,Folder']" + Environment.NewLine;
                _help += "\t\t[-Type <WebApplication|SiteCollection|WebSite|Folder>]" + Environment.NewLine;
                _help += "\t\t[-Connection <Connection Name>]" + Environment.NewLine;
                _help += "\t\t[-OnlySiteStructure]" + Environment.NewLine;
                _help += "\t\t[-ExcludeSiteStructure]" + Environment.NewLine;
                _help += "\t\t[-OnlyPermissions]" + Environment.NewLine;
                _help += "\t\t[-OnlyMaps]" + Environment.NewLine;
                _help += "\t\t[-OnlyListItems]" + Environment.NewLine;
                _help += "\t\t[-ListTitle]" + Environment.NewLine;
                _help += "\t\t[-ListFolder]" + Environment.NewLine;
                _help += "\t\t[-OnlySpecifiedFolder <True|False>]" + Environment.NewLine;
                _help += "\t\t[-ListItemID]" + Environment.NewLine;
                _help += "\t\t[-IgnoreConflicts]" + Environment.NewLine;
                _help += "\t\t[-OnlyAlerts]" + Environment.NewLine;
                _help += "\t\t[-OnlyWFI]" + Environment.NewLine;
                _help += "\t\t[-OnlyLookAndFeel]" + Environment.NewLine;
                _help += "\t\t[-ExcludeLookAndFeel]" + Environment.NewLine;
                _help += "\t\t[-QueueVersions]" + Environment.NewLine;
                _help += "\t\t[-ClearList]" + Environment.NewLine;
                _help += "\t\t[-EventSettingsXML]" + Environment.NewLine;
                _help += "\t\t[-QueueSetName <Queue Set Name>]" + Environment.NewLine;
                _help += "\t\t[-Classification <Classification Name>]" + Environment.NewLine;
                _help += "\t\t[-BackupMode <True|False>]" + Environment.NewLine;
                _help += "\t\t[-OnlyLastDays <Number of days>]" + Environment.NewLine;
                _help = string.Format("{0} \t\t[-IncludeEvents <Event1;Event2;etc>]{1}", _help, Environment.NewLine);
                _help = string.Format("{0} \t\t[-ExcludeEvents <Event1;Event2;etc>]{1}{2}", _help, Environment.NewLine, Environment.NewLine);

                // Flag to control if database exists and if it is safe to proceed.
                bool databaseExists = true;

                Replicator _replicator = new Replicator();
                try
                {
                    // The value is discarded; reading the property serves only to see whether it
                    // throws.
                    bool _tmp = _replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists;
                }
                catch // If database does not exist exception will be thrown, set flag to false.
                {
                    databaseExists = false;
                }

                if (databaseExists)
                {
                    _help = string.Format("{0} \t\t\tSupported Events:{1}{2}", _help, Environment.NewLine, Environment.NewLine);
                    bool _checkedPresentationEvent = false;
                    // Lists only queueable events as "ID - title" lines. Event 4400 can occur more
                    // than once in the catalogue, and only its first queueable entry is printed,
                    // tracked by _checkedPresentationEvent.
                    foreach (ReplicatorEvent _replicatorEvent in _replicator.ReplicatorEventsList)
                    {
                        if (_replicatorEvent.Queueable == true)
                        {
                            if (_replicatorEvent.EventID != 4400 || (_replicatorEvent.EventID == 4400 && !_checkedPresentationEvent))
                            {
                                _help = string.Format("{0} \t\t\t{1}  -  {2}{3}", _help, _replicatorEvent.EventID,
                                                      _replicatorEvent.EventTitle, Environment.NewLine);
                                if (_replicatorEvent.EventID == 4400)
                                {
                                    _checkedPresentationEvent = true;
                                }
                            }
                        }
                    }
                }

                return _help;
            }
        }

        public bool BackupMode
        {
            get
            {
                return _backupMode;
            }
            set
            {
                _backupMode = value;
            }
        }

        public bool OnlySiteStructure
        {
            get
            {
                return _onlySiteStructure;
            }
            set
            {
                _onlySiteStructure = value;
            }
        }

        public bool OnlyListItems
        {
            get
            {
                return _onlyListItems;
            }
            set
            {
                _onlyListItems = value;
            }
        }

        /// <summary>
        /// Backed by _onlyPresentation, which is the field Execute checks when it picks the
        /// look-and-feel event set.
        /// </summary>
        public bool OnlyLookAndFeel
        {
            get
            {
                return _onlyPresentation;
            }
            set
            {
                _onlyPresentation = value;
            }
        }

        public bool ExcludeLookAndFeel
        {
            get
            {
                return _excludeLookAndFeel;
            }

            set
            {
                _excludeLookAndFeel = value;
            }
        }

        public bool OnlyMaps
        {
            get
            {
                return _onlyMaps;
            }
            set
            {
                _onlyMaps = value;
            }
        }

        public bool QueueVersions
        {
            get
            {
                return _queueVersions;
            }
            set
            {
                _queueVersions = value;
            }
        }

        public string QueueSetName
        {
            get
            {
                return _queueSetName;
            }
            set
            {
                _queueSetName = value;
            }
        }

        public bool ClearList
        {
            get
            {
                return _clearList;
            }
            set
            {
                _clearList = value;
            }
        }

        public bool IgnoreConflicts
        {
            get
            {
                return _ignoreConflicts;
            }
            set
            {
                _ignoreConflicts = value;
            }
        }

        /// <summary>
        /// Stored as given; range checks happen only in Execute, where 0 throws and negative values
        /// disable the filter.
        /// </summary>
        public int OnlyLastDays
        {
            get
            {
                return _onlyLastDays;
            }
            set
            {
                _onlyLastDays = value;
            }
        }

        public int ListItemID
        {
            get
            {
                return _listItemID;
            }
            set
            {
                _listItemID = value;
            }
        }

        public bool OnlyAlerts
        {
            get
            {
                return _onlyAlerts;
            }
            set
            {
                _onlyAlerts = value;
            }
        }

        public bool OnlyWFI
        {
            get
            {
                return _onlyWFI;
            }
            set
            {
                _onlyWFI = value;
            }
        }

        public bool ExcludedEvents
        {
            get
            {
                return _excludedEvents;
            }
            set
            {
                _excludedEvents = value;
            }
        }

        public bool SelectedEvents
        {
            get
            {
                return _selectedEvents;
            }
            set
            {
                _selectedEvents = value;
            }
        }

        /// <summary>
        /// Setting a non-empty list raises _excludedEvents, but setting null or an empty string
        /// afterwards does not lower it. Entries are semicolon-separated numeric event IDs.
        /// </summary>
        public string ExcludeEvents
        {
            get
            {
                return _excludeEvents;
            }
            set
            {
                _excludeEvents = value;
                if (_excludeEvents != null && _excludeEvents.Length > 0)
                {
                    _excludedEvents = true;
                }
            }
        }

        /// <summary>
        /// Same pattern as ExcludeEvents: a non-empty value raises _selectedEvents, and the flag is
        /// never lowered here. The value is split on ';' in Execute.
        /// </summary>
        public string IncludeEvents
        {
            get
            {
                return _includeEvents;
            }
            set
            {
                _includeEvents = value;
                if (_includeEvents != null && _includeEvents.Length > 0)
                {
                    _selectedEvents = true;
                }
            }
        }

        public string EventSettingsXML
        {
            get
            {
                return _eventSettingsXML;
            }
            set
            {
                _eventSettingsXML = value;
            }
        }

        public string Classification
        {
            get
            {
                return _classificationName;
            }
            set
            {
                _classificationName = value;
            }
        }

        #region IReplicationOperation Members

        /// <summary>
        /// The order matters. The map must be resolved before its family, type and event settings
        /// are read, and the event settings must be final before they are handed to
        /// PerformFullReplication together with the event lists.
        /// </summary>
        public override void Execute()
        {
            // See if we have access to the Replicator Configuration DB
            try
            {
                // Only a SecurityException while reading the database flag is turned into the
                // permissions message; any other exception propagates unchanged.
                Replicator r = new Replicator();
                bool i = r.ReplicatorConnection.ReplicatorConfigDatabaseExists;
            }
            catch (System.Security.SecurityException se)
            {
                throw new Exception("Insufficient permissions. You must run this command as a user with access to the Replicator Configuration Database.");
            }

            // MapBase resolves the Url, type and family here; Map, MapContainer and MapFamily are
            // used only after this call.
            base.Execute();


            // Without a family name, the container must have at most one map; otherwise the choice
            // would be ambiguous, so the run stops.
            if (MapFamily == string.Empty && getAllMapsForAContainer(MapContainer).Count > 1)
            {
                throw new Exception(ResourceText.GetString("ERR_MAP_FAMILY_REQUIRED"));
            }


            ReplicationMap _map = Map;

            if (_map == null)
            {
                throw new Exception(ResourceText.GetString("ERR_MAP_FAMILY_AT_URL"));
            }

            // A map with no family passes this check, but the family is dereferenced a few lines
            // later for its classification.
            if (_map.Family != null && !_map.Family.Enabled)
            {
                throw new Exception(ResourceText.GetString("ERR_MAP_FAMILY_DISABLED"));
            }

            if (_excludeSiteStructure && _onlySiteStructure && _onlyPresentation && _onlyListItems)
            {
                throw new Exception(ResourceText.GetString("ERR_QUEUEMAP_EXCLUDES"));
            }

            // Backup mode works only on web-application or site-collection maps. With no -Type
            // given, the type defaults to SiteCollection and the container is cleared. An explicit
            // WebSite type, or a resolved map of type WebSite, throws.
            if (_backupMode)
            {
                if (!_mapTypeSet)
                {
                    this.Output.WriteVerbose(ResourceText.GetString("WRN_QUEUEMAP_BKUP_TYPE"));
                    this.Type = ReplicationMap.ReplicationMapType.SiteCollection.ToString();
                    _mapContainer = null; // Set Map Container back to null
                }
                if (_mapType == ReplicationMap.ReplicationMapType.WebSite)
                {
                    throw new Exception(
                        ResourceText.GetString("ERR_QUEUEMAP_BKUP_TYPESET"));
                }
                if (Map.Type == ReplicationMap.ReplicationMapType.WebSite)
                {
                    throw new Exception(
                        ResourceText.GetString("ERR_QUEUEMAP_BKUP_MAPTYPE"));
                }
            }

            IClassification repMapFamilyClassification = Map.Family.Classification;

            // Override the Map Family classification.
            if (!string.IsNullOrEmpty(_classificationName))
            {
                // Case-insensitive substring match, first hit wins. For example, "prod" would
                // match a classification named "Production" if it comes first. Exceptions while
                // enumerating are swallowed, so they end up as the invalid-classification error.
                bool foundClassification = false;

                try
                {
                    foreach (Classification repClassification in PublishServer.Classifications)
                    {
                        if (repClassification.Name.ToLower().Contains(this.Classification.ToLower()))
                        {
                            repMapFamilyClassification = repClassification;
                            foundClassification = true;
                            break;
                        }
                    }
                }
                catch { }

                if (!foundClassification)
                {
                    throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("ERR_QUEUEMAP_INVALID_CLASIFICATION"));
                }
            }

            // Starts from the map's own settings. An EventSettingsXML file replaces them
            // completely rather than merging with them. Only when neither exists is an empty
            // settings object created, so later Add calls always have a target.
            Settings.EventSettings _eventSettings = Map.EventSettings != null ? Map.EventSettings : null;
            if (!string.IsNullOrEmpty(EventSettingsXML))
            {
                string fileContents = string.Empty;
                using (var reader = new StreamReader(EventSettingsXML))
                {
                    fileContents = reader.ReadToEnd();
                }

                _eventSettings = Settings.EventSettings.LoadSettings(fileContents);
            }
            else if (_eventSettings == null)
            {
                _eventSettings = new Lorvevex.Replicator.Utilities.Settings.EventSettings();
            }

            // Applied after loading, so the ignore-conflicts flag is added to settings from the
            // XML file as well.
            if (_ignoreConflicts)
            {
                _eventSettings.AddIgnoreConflicts();
            }

            // Zero is rejected explicitly; values below zero, including the -1 default, simply
            // skip the window.
            if (_onlyLastDays == 0)
            {
                throw new Brabefen.Replicator.ReplicatorException("OnlyLastDays: Number of days must be greater than zero.");
            }

            // Example: with 7 and a current UTC time of day 10, tooOld is day 3, and the window
            // runs from day 3 to DateTime.MaxValue, so only items modified since then are queued.
            if (_onlyLastDays > 0)
            {
                DateTime tooOld = DateTime.UtcNow.Subtract(new TimeSpan(_onlyLastDays, 0, 0, 0));

                _eventSettings.AddReplicationWindow(tooOld, DateTime.MaxValue);

                this.Output.WriteVerbose("Only list items modified since {0} will be queued.", new object[] { tooOld });
            }




            this.Output.WriteVerbose("Map Family being queued - {0}.", Map.Family.Name);


            // Any filtering switch routes through the event-list builder; otherwise the else
            // branch queues every event by passing null for both lists.
            if (_backupMode ||
                _excludeSiteStructure ||
                _onlySiteStructure ||
                _onlyPermissions ||
                _onlyMaps ||
                OnlyLookAndFeel ||
                _excludeLookAndFeel ||
                _onlyAlerts ||
                _onlyListItems ||
                _onlyWFI ||
                _selectedEvents ||
                _excludedEvents)
            {
                // ArrayList holds boxed ints, so Contains below compares values. Each list is set
                // to null later if it stays empty, and null means no filter of that kind.
                ArrayList includedEvents = new ArrayList();
                ArrayList excludedEvents = new ArrayList();


                // An else-if chain: only the first switch that is set, in this order, contributes
                // events, and the rest are ignored. ExcludeSiteStructure is the exception, because
                // it is handled separately after the chain and combines with any branch.
                if (_backupMode)
                {
                    includedEvents.Add((int)RepEvents.SiteBackup);
                }
                else if (_onlyPermissions)
                {
                    includedEvents.Add((int)RepEvents.WebPermissionLevelAdd);
                    includedEvents.Add((int)RepEvents.WebUserAdd);
                    includedEvents.Add((int)RepEvents.GroupAdd);
                    includedEvents.Add((int)RepEvents.WebPermissionAdd);
                }
                else if (_onlySiteStructure)
                {
                    includedEvents.Add((int)RepEvents.SiteAdd);
                    includedEvents.Add((int)RepEvents.WebAdd);
                    includedEvents.Add((int)RepEvents.SiteColumnAdd);
                    includedEvents.Add((int)RepEvents.ContentTypeAdd);
                    includedEvents.Add((int)RepEvents.ListAdd);

                }
                else if (_onlyMaps)
                {
                    includedEvents.Add((int)RepEvents.ReplicationMapUpdate);
                }
                else if (_onlyListItems)
                {
                    includedEvents.Add((int)RepEvents.ListItemAdd);
                    includedEvents.Add((int)RepEvents.FolderAdd);
                }
                else if (_onlyPresentation)
                {
                    includedEvents.Add((int)RepEvents.ViewAdd);
                    includedEvents.Add((int)RepEvents.ViewDelete);
                    includedEvents.Add((int)RepEvents.ViewUpdate);
                    includedEvents.Add((int)RepEvents.WebPartPageUpdate);
                    includedEvents.Add((int)RepEvents.SiteNavigationUpdate);
                    includedEvents.Add((int)RepEvents.SiteMasterPageUpdate);
                    includedEvents.Add((int)RepEvents.SiteTitleUpdate);
                    includedEvents.Add((int)RepEvents.SiteWelcomePageUpdate);
                    includedEvents.Add((int)RepEvents.SiteTreeViewUpdate);
                    includedEvents.Add((int)RepEvents.SiteThemeUpdate);
                    includedEvents.Add((int)RepEvents.SiteLogoUpdate);
                }
                else if (_excludeLookAndFeel)
                {
                    excludedEvents.Add((int)RepEvents.ViewAdd);
                    excludedEvents.Add((int)RepEvents.ViewDelete);
                    excludedEvents.Add((int)RepEvents.ViewUpdate);
                    excludedEvents.Add((int)RepEvents.WebPartPageUpdate);
                    excludedEvents.Add((int)RepEvents.SiteNavigationUpdate);
                    excludedEvents.Add((int)RepEvents.SiteMasterPageUpdate);
                    excludedEvents.Add((int)RepEvents.SiteTitleUpdate);
                    excludedEvents.Add((int)RepEvents.SiteWelcomePageUpdate);
                    excludedEvents.Add((int)RepEvents.SiteTreeViewUpdate);
                    excludedEvents.Add((int)RepEvents.SiteThemeUpdate);
                    excludedEvents.Add((int)RepEvents.SiteLogoUpdate);
                }
                else if (_onlyAlerts)
                {
                    includedEvents.Add((int)RepEvents.WebAlertAdd);
                }
                else if (_onlyWFI)
                {
                    includedEvents.Add((int)RepEvents.WorkflowAssociationAdd);
                    includedEvents.Add((int)RepEvents.WorkflowInstanceAdd);
                }
                else if (_selectedEvents)
                {
                    // Each semicolon-separated entry is parsed and looked up. Non-queueable events
                    // are skipped with a verbose warning. Any exception from parsing or lookup is
                    // reported as an unsupported event. Example: "100;0" yields [100, 0] when both
                    // are queueable, while "100;" fails on the empty second entry because
                    // int.Parse("") throws.
                    Replicator rep = new Replicator();
                    string[] events = _includeEvents.Split(new char[] { ';' });
                    foreach (string evt in events)
                    {
                        try
                        {
                            ReplicatorEvent replEvent = rep.ReplicatorEventsList.GetEventByID(int.Parse(evt));
                            if (!replEvent.Queueable)
                            {
                                // if a request is made to include a non-queueable event, we're going to write a warning and move on
                                this.Output.WriteVerbose(ResourceText.GetString("REPADM_QUEUEMAP_WARNING_INCLUDE_EVENTS_NON_QUEUEABLE_EVENT_FOUND", new object[] { replEvent.EventDescription, replEvent.EventID }));
                                continue;
                            }
                            else
                            {
                                includedEvents.Add(int.Parse(evt));
                            }
                        }
                        catch
                        {
                            throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("REPADM_QUEUEMAP_ERROR_UNSUPPORTED_EVENT_FOUND", new object[] { evt }));
                        }
                    }

                    // When every requested event was skipped as non-queueable, Execute returns
                    // without queuing anything and without updating the family's most recent map.
                    if (_selectedEvents && includedEvents.Count == 0)
                    {
                        // if at the end of this, we still didn't find any included events, we're going to write a warning and exit gracefully
                        this.Output.WriteVerbose(ResourceText.GetString("REPADM_QUEUEMAP_WARNING_INCLUDE_EVENTS_LIST_EMPTY"));
                        return;
                    }
                }
                else if (_excludedEvents)
                {
                    // Exclusions are only checked to exist; queueability is not checked, so any
                    // known event ID can be excluded. The entry is parsed a second time when it is
                    // added.
                    Replicator rep = new Replicator();
                    string[] events = _excludeEvents.Split(new char[] { ';' });
                    foreach (string evt in events)
                    {
                        try
                        {
                            ReplicatorEvent replEvent = rep.ReplicatorEventsList.GetEventByID(int.Parse(evt));
                        }
                        catch
                        {
                            throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("REPADM_QUEUEMAP_ERROR_UNSUPPORTED_EVENT_FOUND", new object[] { evt }));
                        }
                        excludedEvents.Add(int.Parse(evt));
                    }
                }

                // Added on top of whatever the chain produced, so ExcludeSiteStructure combines
                // with any other switch. ListUpdate is excluded here even though no include set
                // uses it.
                if (_excludeSiteStructure)
                {
                    excludedEvents.Add((int)RepEvents.SiteAdd);
                    excludedEvents.Add((int)RepEvents.WebAdd);
                    excludedEvents.Add((int)RepEvents.ListAdd);
                    excludedEvents.Add((int)RepEvents.ListUpdate);
                }

                // Empty lists become null so that PerformFullReplication receives "no filter"
                // rather than "match nothing".
                if (includedEvents.Count == 0)
                {
                    includedEvents = null;
                }

                if (excludedEvents.Count == 0)
                {
                    excludedEvents = null;
                }

                if (includedEvents != null || excludedEvents != null)
                {
                    bool _includeWebParts = true;
                    bool _includeGroups = true;

                    bool _ignoreWebPartCheck = false;
                    bool _ignoreGroupCheck = false;

                    // confirm which options apply
                    if (includedEvents != null && includedEvents.Contains((int)RepEvents.WebPartPageUpdate) && includedEvents.Contains((int)RepEvents.ListItemAdd))
                    {
                        _includeWebParts = true;                             //include it
                        _ignoreWebPartCheck = true;
                    }

                    if (excludedEvents != null && excludedEvents.Contains((int)RepEvents.WebPartPageUpdate))       //ex have more weight than inc
                    {
                        _includeWebParts = false;                            //exclude it
                        _ignoreWebPartCheck = true;
                    }

                    // A GroupAdd (500) include or exclude forces IncludeGroups to True or False.
                    // OnlyPermissions, for instance, includes 500 and so produces
                    // IncludeGroups=True. As with web parts, the exclusion is checked last.
                    if (includedEvents != null && includedEvents.Contains((int)RepEvents.GroupAdd))
                    {
                        _includeGroups = true;
                        _ignoreGroupCheck = true;
                    }

                    if (excludedEvents != null && excludedEvents.Contains((int)RepEvents.GroupAdd))
                    {
                        _includeGroups = false;
                        _ignoreGroupCheck = true;
                    }

                    if (_ignoreWebPartCheck || _ignoreGroupCheck)
                    {
                        if (_eventSettings == null)
                            _eventSettings = new Lorvevex.Replicator.Utilities.Settings.EventSettings();

                        // The IncludeWebParts setting is attached to a ListItemEvent entry with
                        // event ID 0, the same value as RepEvents.ListItemAdd.
                        if (_ignoreWebPartCheck)
                        {
                            // add web part setting for item add event
                            Settings.ReplicationEvent wpListItemAdd = new Lorvevex.Replicator.Utilities.Settings.ReplicationEvent("Lorvevex.Replicator.EventHandlers.ListItemEvent", 0);
                            Settings.EventSetting wpSetting = new Lorvevex.Replicator.Utilities.Settings.EventSetting(ReplicationEventSettings.IncludeWebParts.ToString(), _includeWebParts.ToString(), true);
                            wpListItemAdd.Add(wpSetting);
                            _eventSettings.Add(wpListItemAdd);
                        }
                        // The IncludeGroups setting is attached to the site navigation update
                        // event, ID 9010.
                        if (_ignoreGroupCheck)
                        {
                            // add group setting to the site navigation event. this is a guarenteed way to have some event that matches.
                            Settings.ReplicationEvent grpEvent = new Settings.ReplicationEvent("Lorvevex.PresentationPublisher.EventHandlers.SiteNavigationUpdateEvent", (int)RepEvents.SiteNavigationUpdate);
                            Settings.EventSetting grpSetting = new Settings.EventSetting(ReplicationEventSettings.IncludeGroups.ToString(), _includeGroups.ToString(), true);
                            grpEvent.Add(grpSetting);
                            _eventSettings.Add(grpEvent);
                        }

                    }
                }

                // The same call as the unfiltered branch, but with the built lists; either list
                // may be null. The family's most recent map is updated only after queuing returns.
                Map.PerformFullReplication(true, Servers, _includeChildTypes, includedEvents, excludedEvents, QueueVersions, string.Empty, ClearList, ListItemID, ClearPage: false, QueueSetName: QueueSetName, EventSettings: _eventSettings, Classification: repMapFamilyClassification);
                Map.Family.UpdateMostRecentMap(Map, false);
            }
            else
            {
                Map.PerformFullReplication(
                true, Servers, _includeChildTypes, null, null, QueueVersions, string.Empty, ClearList, ListItemID, ClearPage: false, QueueSetName: QueueSetName, EventSettings: _eventSettings, Classification: repMapFamilyClassification);
                Map.Family.UpdateMostRecentMap(Map, false);
            }

        }

        #endregion


    }
}
