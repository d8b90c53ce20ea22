/*
 * Defines a publish server that keeps its settings in the configuration XML, builds its connection
 * by reflection, and sorts queued events against replication maps. Each string or GUID setting is
 * cached in a field, read from the configuration XML when the field is empty, and written back on
 * set; the password is not cached and is stored encrypted. The Connection property creates the
 * connection from the ConnectionString setting on first use and keeps it until Dispose releases
 * it. MatchEventsToMaps loads unmatched events, deletes those that fail the family, licence, map,
 * enablement or package-format checks, and gives the rest a map id and a classification before one
 * final update. AddEvent writes new events to the replicator configuration database, which
 * getReplicatorDatabase returns for every site.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

using Lorvevex.Replicator.Data;
using Brabefen.Replicator.Entities;
using Brabefen.Events;
using Brabefen.Events.Interfaces;
using Brabefen.Entities;
using System.Data.SqlClient;
using Brabefen.Connections;
using Brabefen.Licensing;

using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Settings;
using Lorvevex.Replicator.Utilities.Databases;
using Brabefen.Replicator;
using Brabefen;
using Brabefen.Replicator.Entities.ReplicationMaps;
using Brabefen.Replicator.Interfaces.CloudServices;
using Brabefen.Connections.SOM;
using Lorvevex.Replicator.SharePointEvents;

namespace Lorvevex.Replicator
{
    public class TornenorPublishServer : PublishServer
    {
        /// <summary>
        /// Used in MatchEventsToMaps as the second key, after the event's LocalFamilyId, when the
        /// entity repository is asked for the map family.
        /// </summary>
        public static readonly Guid TORNENOR_PUBLISHSERVER_ID = new Guid("89BB114A-8527-4A82-BC28-64D73DFAEB79");
        #region Member Variables


        /// <summary>
        /// The Connection getter loads the assembly named below and creates an instance of this
        /// type by reflection, so the two names must stay in step with that assembly.
        /// </summary>
        internal static string BRABEFEN_CONNECTIONS_TORNENOR_TYPE_NAME = "Brabefen.Connections.Tornenor.Connection";
        internal static string BRABEFEN_CONNECTIONS_TORNENOR_ASSEMBLY_NAME = "Brabefen.Connections.Tornenor";
        private bool _disposed = false;


        private string _authenticationEndPoint = string.Empty;
        private string _tenantEndPoint = string.Empty;
        private string _fileUploadServiceEndPoint = string.Empty;
        private string _jobServiceEndPoint = string.Empty;
        private string _downloadEngineEndPoint = string.Empty;
        private string _rootContainerURL = string.Empty;
        private string _rootContainerTitle = string.Empty;
        private System.Guid _selectedTornenorConnectionId = System.Guid.Empty;
        private string _selectedTornenorConnectionPlatform = string.Empty;

        private string _userName = string.Empty;

        /// <summary>
        /// Protected so that derived classes, which may override ConnectionString, can read or
        /// replace the cached value.
        /// </summary>
        protected string _connectionString = string.Empty;
        

        #endregion

        #region Constructors

        protected TornenorPublishServer(PublishServerCollection ParentCollection, DataRow row, bool CreateDefaults, bool bNewDSRow)
            : base(ParentCollection, row, CreateDefaults, bNewDSRow)
        {

        }

        #endregion

        #region Managed Properties


        public string AuthenticationEndPoint
        {
            get
            {
                // An empty cache sends every get back to the configuration XML, so a stored empty
                // value is re-read on each access rather than cached.
                if (string.IsNullOrEmpty(_authenticationEndPoint))
                {
             
                    _authenticationEndPoint = this.retrieveSettingFromConfigurationXML<string>("AuthenticationEndPoint");
                }
                return _authenticationEndPoint;
            }
            set
            {
                _authenticationEndPoint = value;
         
                // The setter writes through at once, so the field and the configuration XML stay
                // equal after any assignment.
                updateSettingOnConfigurationXML<string>("AuthenticationEndPoint", _authenticationEndPoint);
            }
        }
        public string TenantEndPoint
        {
            get
            {
                if (string.IsNullOrEmpty(_tenantEndPoint))
                {

                    _tenantEndPoint = this.retrieveSettingFromConfigurationXML<string>("TenantEndPoint");
                }
                return _tenantEndPoint;
            }
            set
            {
                _tenantEndPoint= value;

                updateSettingOnConfigurationXML<string>("TenantEndPoint", _tenantEndPoint);
            }
        }

        public string FileUploadServiceEndPoint
        {
            get
            {
                if (string.IsNullOrEmpty(_fileUploadServiceEndPoint))
                {

                    _fileUploadServiceEndPoint = this.retrieveSettingFromConfigurationXML<string>("FileUploadServiceEndPoint");
                }
                return _fileUploadServiceEndPoint;
            }
            set
            {
                _fileUploadServiceEndPoint = value;

                updateSettingOnConfigurationXML<string>("FileUploadServiceEndPoint", _fileUploadServiceEndPoint);
            }
        }

        public string JobServiceEndPoint
        {
            get
            {
                if (string.IsNullOrEmpty(_jobServiceEndPoint))
                {

                    _jobServiceEndPoint = this.retrieveSettingFromConfigurationXML<string>("JobServiceEndPoint");
                }
                return _jobServiceEndPoint;
            }
            set
            {
                _jobServiceEndPoint = value;

                updateSettingOnConfigurationXML<string>("JobServiceEndPoint", _jobServiceEndPoint);
            }
        }

        public string DownloadEngineEndPoint
        {
            get
            {
                if (string.IsNullOrEmpty(_downloadEngineEndPoint))
                {

                    _downloadEngineEndPoint = this.retrieveSettingFromConfigurationXML<string>("DownloadEngineEndPoint");
                }
                return _downloadEngineEndPoint;
            }
            set
            {
                _downloadEngineEndPoint = value;

                updateSettingOnConfigurationXML<string>("DownloadEngineEndPoint", _downloadEngineEndPoint);
            }
        }
        public string RootContainerUrl
        {
            get
            {
                
                // Lazily loaded like the other settings; the setter below is the only one that
                // rejects a value.
                if (string.IsNullOrEmpty(_rootContainerURL))
                {
                    _rootContainerURL = this.retrieveSettingFromConfigurationXML<string>("RootContainerUrl");
                }
                return _rootContainerURL;
            }
            set
            {
                // Only the exact empty string is rejected here; null or whitespace values pass
                // through and are written to the configuration XML.
                if (value == string.Empty)
                {
                    throw new ReplicatorException(ResourceText.GetString("ERR_CFG_TORNENOR_CONN_ROOT_CONTAINER_URL_NOT_SPECIFIED"));
                }

                _rootContainerURL = value;

                updateSettingOnConfigurationXML<string>("RootContainerUrl", _rootContainerURL);
            }
        }

        public string RootContainerTitle
        {
            get
            {

                if (string.IsNullOrEmpty(_rootContainerTitle))
                {
                    _rootContainerTitle = this.retrieveSettingFromConfigurationXML<string>("RootContainerTitle");
                }
                return _rootContainerTitle;
            }
            set
            {

                _rootContainerTitle = value;

                updateSettingOnConfigurationXML<string>("RootContainerTitle", _rootContainerTitle);
            }
        }
        public System.Guid SelectedTornenorConnectionId
        {
            get
            {

                // Guid.Empty stands for "not loaded", so the configuration XML is read again on
                // each get while the stored id is Guid.Empty.
                if (_selectedTornenorConnectionId == System.Guid.Empty)
                {
                    _selectedTornenorConnectionId = this.retrieveSettingFromConfigurationXML<System.Guid>("SelectedTornenorConnectionId");
                }
                return _selectedTornenorConnectionId;
            }
            set
            {
                _selectedTornenorConnectionId= value;

                updateSettingOnConfigurationXML<System.Guid>("SelectedTornenorConnectionId", _selectedTornenorConnectionId);
            }
        }

        public string SelectedTornenorConnectionPlatform
        {
            get
            {

                if (string.IsNullOrEmpty(_selectedTornenorConnectionPlatform))
                {
                    _selectedTornenorConnectionPlatform = this.retrieveSettingFromConfigurationXML<string>("SelectedTornenorConnectionPlatform");
                }
                return _selectedTornenorConnectionPlatform;
            }
            set
            {
                _selectedTornenorConnectionPlatform = value;

                updateSettingOnConfigurationXML<string>("SelectedTornenorConnectionPlatform", _selectedTornenorConnectionPlatform);
            }
        }

        public string UserName
        {
            get
            {

                if (string.IsNullOrEmpty(_userName))
                {
                    _userName = this.retrieveSettingFromConfigurationXML<string>("UserName");
                }
                return _userName;
            }
            set
            {
                _userName = value;

                updateSettingOnConfigurationXML<string>("UserName", _userName);
            }
        }
        public string Password
        {
            // Not cached: each get reads the stored setting and decrypts it, and only code in this
            // assembly can read it.
            internal get
            {
   
                return Security.DecryptMessage(retrieveSettingFromConfigurationXML<string>("Password"));
            }
            set
            {
      
                // Only the encrypted text reaches the configuration XML; the plain value is not
                // kept in a field.
                updateSettingOnConfigurationXML<string>("Password", Security.EncryptMessage(value));
            }
        }

        /// <summary>
        /// Read by the Connection getter the first time a connection is built; changing it
        /// afterwards does not affect a connection that already exists.
        /// </summary>
        public virtual string ConnectionString
        {
            get
            {

                if (string.IsNullOrEmpty(_connectionString))
                {
                    _connectionString = this.retrieveSettingFromConfigurationXML<string>("ConnectionString");
                }
                return _connectionString;
            }
            set
            {
                _connectionString = value;

                updateSettingOnConfigurationXML<string>("ConnectionString", _connectionString);
            }
        }
        private string generateConnectionString()
        { 
            return string.Format("{0};{1};{2};{3};{4};", AuthenticationEndPoint, TenantEndPoint, FileUploadServiceEndPoint, JobServiceEndPoint,DownloadEngineEndPoint)+string.Format("{0};{1};{2};{3};{4};{5}", UserName, Security.EncryptMessage(Password), SelectedTornenorConnectionId, SelectedTornenorConnectionPlatform
                                                            , RootContainerUrl, RootContainerTitle);
        }

        public override IConnection Connection
        {
            get
            {
                // The connection is built once and reused; if the type cannot be found, null is
                // returned and the next get tries again.
                if (_connection == null)
                {
                    // Assembly.Load throws if the assembly cannot be found, so a missing assembly
                    // surfaces as an exception from this getter rather than a null connection.
                    System.Reflection.Assembly oAssembly = Assembly.Load(BRABEFEN_CONNECTIONS_TORNENOR_ASSEMBLY_NAME);
                    if (oAssembly != null)
                    {
                        Type t = oAssembly.GetType(BRABEFEN_CONNECTIONS_TORNENOR_TYPE_NAME);
                        if (t != null)
                        {

                            // Requires a public parameterless constructor on the loaded type; the
                            // instance is then configured only through
                            // InitializeFromConnectionString.
                            _connection = (IConnection)Activator.CreateInstance(t, new object[] { });
                            if (_connection != null)
                            {
                                this._connection.InitializeFromConnectionString(ConnectionString);
                            }
                        }
                    }
                }

                return _connection;
            }
        }

        #endregion

        #region Protected Methods

        protected override void Dispose(bool Disposing)
        {
            // Repeated calls return here, so the connection is disposed and base.Dispose runs at
            // most once.
            if (_disposed)
            {
                // Noop
                return;
            }

            if (Disposing)
            {
                // The connection is released only when it implements IDisposable; the field is
                // cleared either way, so a later Connection get would build a new one.
                IDisposable disposableConnection = _connection as IDisposable;
                if (disposableConnection != null)
                {
                    disposableConnection.Dispose();
                }
                _connection = null;
            }
            _disposed = true;
            // Runs after this class's own cleanup, on both the disposing and the finalizer path.
            base.Dispose(Disposing);
        }

        #endregion

        #region Public Methods & Properties



        public override string Name
        {
            get
            {
                // An unnamed server reports a default name from the resources, while base.Name
                // itself stays empty.
                if (base.Name == string.Empty)
                {
                    return ResourceText.GetString("TORNENOR_PROXY_PUBLISHSERVER_DEFAULT_NAME");
                }
                return base.Name;
            }
            set
            {
                // A null value fails at Trim before the empty check; leading and trailing spaces
                // are stripped before storing.
                value = value.Trim();
                if (value == string.Empty)
                {
                    throw new ReplicatorException(ResourceText.GetString("CFGWA_WA_NAME_CANNOT_BE_EMPTY"));
                }
                base.Name = value;
            }
        }


        public override bool IsValid
        {
            get
            {
                // Valid only when a first server entry exists; any exception other than
                // SqlException leaves the result false.
                bool isValid = false;
                try
                {
                    if (this.Servers != null && this.Servers[0] != null)
                    {
                        isValid = true;
                    }
                }
                catch (SqlException)
                {
                    // Failed to connect to SQL
                    // SharePoint server connection
                    // should be kept because SQL server
                    // won't be contacted to verify if
                    // the connection is valid
                    isValid = true;
                }
                catch
                { }
                return isValid;
            }
        }

        /// <summary>
        /// Runs only for new rows; existing servers keep whatever package folder they already have.
        /// </summary>
        internal void createPackageDataPath()
        {
            if (this.IsNewRow)
            {
                string strPackageDataPath = string.Empty;
                // With a UNC default path P the folder becomes P\{ID}\Packages; otherwise it
                // becomes DataPath followed directly by {ID}\Packages, with no separator added
                // after DataPath.
                if (this.Replicator.uncDefaultPath.UNCPath != string.Empty)
                {
                    strPackageDataPath = this.Replicator.uncDefaultPath.UNCPath + @"\";
                }
                else
                {
                    strPackageDataPath = Replicator.DataPath;
                }

                strPackageDataPath = string.Format(@"{0}{1}\Packages", strPackageDataPath
                                                                     , this.ID.ToString());
                // Throw Exception if path cannot be created
                internalCreateDirectory(strPackageDataPath, "Packages");
            }
        }

        /// <summary>
        /// Intentionally empty for this server type, so callers may invoke it without side effects.
        /// </summary>
        public override void MovePackages()
        {
            // For Export Only
            // Do Nothing
        }

        /// <summary>
        /// A folder entity yields its own FolderPath; a null entity or any non-folder entity yields
        /// this server's ServerRelativeUrl.
        /// </summary>
        internal override string determineServerRelativeUrlForEntity(IEntity Entity)
        {
            string wsUrl = this.ServerRelativeUrl;

            IFolderEntity thisFolder = (Entity != null && Entity is IFolderEntity) ? (IFolderEntity)Entity : null;
            if (thisFolder != null)
            {
                wsUrl = thisFolder.FolderPath;
            }
            return wsUrl;

        }

        /// <summary>
        /// The SiteID argument is ignored: every site maps to the replicator configuration
        /// database.
        /// </summary>
        internal override ReplicatorDatabase getReplicatorDatabase(System.Guid SiteID)
        {

            return this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase;

        }

        public override void AddEvent(IReplicationMap RepMap, string SequenceKey, string SpecificServer, Guid SiteId, Guid WebId, int WebTemplateId, Guid ListId, string SourceData, int ListTemplateType, int ListBaseType, int ItemID, Guid ItemGuid, string ItemName, Guid LockGuid, string LockString, int EventTypeId, string Description, bool ReplaceIfExists, bool AddIfExists, string ListTitle, string ParentListID, string ParentListItemID, bool ForceAdd, string Version, bool CascadeEvent, string QueueSetName, string PreviousName, Lorvevex.Replicator.Utilities.Settings.EventSettings EventSettings, System.Guid ClassificationId, string UserID, Guid TargetID, string RepositoryId, string ParentRepositoryId, string OldEntityJSONString = null)
        {


            // If no database is returned the event is silently not recorded.
            ReplicatorDatabase dbReplicationConfig = this.getReplicatorDatabase(SiteId);

            if (dbReplicationConfig != null)
            {
                ReplicationObjectsDAL RepObjDAL = new ReplicationObjectsDAL(this.Replicator, dbReplicationConfig);
                using (RepObjDAL)
                {
                    // The event is stored under the map's LocalFamilyId and this server's ID; the
                    // using block disposes the data access object once the write finishes.
                    RepObjDAL.AddEventEntity(RepMap.LocalFamilyId, SequenceKey, SpecificServer, this.ID, SiteId
                 , WebId, WebTemplateId, ListId, SourceData, ListTemplateType, ListBaseType
                 , ItemID, ItemGuid, ItemName, LockGuid, LockString, EventTypeId, Description
                 , ReplaceIfExists, AddIfExists, ListTitle, ParentListID, ParentListItemID, ForceAdd, Version, CascadeEvent
                 , QueueSetName, PreviousName, EventSettings, ClassificationId, UserID, TargetID, RepositoryId, ParentRepositoryId, OldEntityJSONString);

                }
            }
        }

        public void MatchEventsToMaps()
        {
            // Loads the events that have not yet been matched to a map; every event is either
            // deleted or updated in the loop below.
            UnmatchedSharePointEvents unmatchedEvents = new UnmatchedSharePointEvents(this.Replicator, this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase, this);
            unmatchedEvents.Refresh();
            bool bUseProcessPause = true;
            if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("Match Events", "Start", string.Format("Count: {0}", unmatchedEvents.Count));
            foreach (Event oEvent in unmatchedEvents)
            {
                if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("Match Events", "Event", string.Format("LocalFamilyID: {0}, RepositoryId: {1}, ParentRepositoryId: {2}, Event: {3}", oEvent.LocalFamilyId, oEvent.RepositoryId, oEvent.ParentRepositoryId, oEvent.EventTypeId), oEvent.EventID);
                // A new repository is opened and disposed for each event, so nothing from one
                // lookup carries over to the next.
                using (EntityRepository repo = new EntityRepository(this.Replicator, this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase))
                {
                    ReplicationMapFamily familyx = (ReplicationMapFamily)repo.GetEntity(oEvent.LocalFamilyId.ToString(), TORNENOR_PUBLISHSERVER_ID.ToString());
                    ReplicatorEvent oRepEvent = null;
                    // A ReplicatorException while resolving the event is treated as an unsupported
                    // event, which the next check deletes.
                    try
                    {
                        oRepEvent = oEvent.ReplicatorEvent;
                    }
                    catch (ReplicatorException) { }
                    if (familyx == null || oRepEvent == null || !oRepEvent.Licensed)
                    {
                        //There is no more mapping for this event family OR
                        //The event was a sharepoint event that we no longer support
                        oEvent.deleteInternal();
                        continue;
                    }                    
                    // Only the first surviving event waits: the run sleeps until MinProcessTime
                    // milliseconds have passed since that event's EventTime. For example, with
                    // MinProcessTime 5000 and an event 2000 ms old, the thread sleeps 3000 ms and
                    // no later event waits.
                    if (bUseProcessPause)
                    {
                        TimeSpan tsSpan = System.DateTime.Now.ToUniversalTime().Subtract(oEvent.EventTime);
                        if (Math.Abs(tsSpan.TotalMilliseconds) < this.Replicator.Settings.GeneralSettings.MinProcessTime)
                        {
                            Thread.Sleep((int)(this.Replicator.Settings.GeneralSettings.MinProcessTime - tsSpan.TotalMilliseconds));
                        }
                        bUseProcessPause = false;
                    }

                    if(GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("Match Events", "Start map search");
                    ReplicationMap mapx = null;
                    ICloudServicesConnection oConnCS = null;
                    // Reading Connection builds the connection if needed; the direct cast throws
                    // if the connection does not implement ICloudServicesConnection.
                    if (this.Connection != null)
                    {
                        oConnCS = (ICloudServicesConnection)this._connection;
                    }
                    if (oConnCS != null)
                    {
                        // The map is looked up by the event's ParentRepositoryId within its local
                        // family.
                        mapx = oConnCS.FetchMapEntityByRepositoryId(oEvent.ParentRepositoryId, oEvent.LocalFamilyId,false);
                    }
                    if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("Match Events", "End map search");
                    // Despite the name, true here means the event is kept; every path that leaves
                    // it false ends in deletion below.
                    bool invalidEvent = false;
                    if (mapx == null)
                    {
                        if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("Match Events", "No map Found", oEvent.LocalFamilyId);
                        Console.WriteLine("ParentRepositoryId: {0}", oEvent.ParentRepositoryId);
                        invalidEvent = false;
                    }
                    else
                    {
                        if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("Match Events", "Resolved Map",string.Format("FamilyId: {0}, RepositoryId: {1}", mapx.FamilyId, mapx.RepositoryId, mapx.RepositoryId));

                        // The map id is set before the enablement checks, but an event rejected
                        // below is deleted anyway.
                        oEvent.ReplicationMapID = mapx.id;

                        
                        bool enabled = false;
                        // A family whose Enabled value cannot be found counts as disabled.
                        try
                        {
                            enabled = familyx.Enabled;
                        }
                        catch (System.Collections.Generic.KeyNotFoundException)
                        {
                            enabled = false;
                            if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("Match Events", "No map Family Found", oEvent.LocalFamilyId);
                        }
                        // An event is kept when both family and map are enabled, or, regardless of
                        // enablement, when its type id is one of 900, 901, 902, 910, 911 or 912.
                        if ((enabled && mapx.Enabled) 
                            || (oEvent.EventTypeId == 900
                            || oEvent.EventTypeId == 901
                            || oEvent.EventTypeId == 902
                            || oEvent.EventTypeId == 910
                            || oEvent.EventTypeId == 911
                            || oEvent.EventTypeId == 912))
                        {
                            invalidEvent = true;
                        }
                        else
                        {
                            invalidEvent = false;
                        }

                        if (invalidEvent)
                        {
                            // remove any event from the queue if the package file format of the event is not equal to that of the mapping
                            if (((familyx.PackageFileFormat & oEvent.ReplicatorEvent.PackageFormats) != familyx.PackageFileFormat))
                            {
                                invalidEvent = false;
                            }
                        }

                        if (GeneralSettings.TraceInfo && !invalidEvent) GeneralSettings.TraceExecution("Match Events", "Map rejected event", string.Format("Map: {0}, Event: {1}", mapx.id, oEvent.EventTypeId), oEvent.EventID);

                    }

                    if (!invalidEvent)
                    {
                        if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("Match Events", "Invalid event deleted");
                        oEvent.deleteInternal();
                        continue;
                    }

                    // Only events without a classification get one: the family's classification if
                    // it can be read, otherwise the default classification.
                    if (oEvent.ClassificationId == System.Guid.Empty)
                    {
                        try
                        {
                            oEvent.ClassificationId = familyx.Classification.InternalId;
                        }
                        catch
                        {
                            oEvent.ClassificationId = Classifications.DefaultClassification.InternalId;
                        }
                    }
                }
            }
            // Called once after the loop, when every event has been deleted or given its map id
            // and classification.
            unmatchedEvents.update(false, false, false);
            if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("Match Events", "End", string.Format("Count: {0}", unmatchedEvents.Count));
        }

        #endregion
    }
}
