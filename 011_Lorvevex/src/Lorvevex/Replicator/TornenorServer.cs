/*
 * Represents a Tornenor connection as a replication Server whose endpoints, credentials and root
 * container are stored as named settings in the configuration XML and cached in fields after the
 * first read. The connection string is built from those settings on demand and copied to the
 * linked Tornenor publish server and to its adaptive server. Update checks the connection before
 * the base save: a root container URL must be set and only one Tornenor connection is allowed.
 * postUpdate then creates or refreshes the Tornenor publish server and an adaptive server pointed
 * back at this publish server. On deletion, postUpdate instead removes that adaptive server and
 * its replication group memberships. The publish server is looked up by a fixed ID and is null
 * until postUpdate creates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using Brabefen.Replicator;
using Brabefen.Replicator.Transports.ProtocolConfigurations;

using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Offers only Adaptive replication with Folder maps, and its base URL is a fixed prefix
    /// instead of one derived from an address.
    /// </summary>
    public class TornenorServer : Server
    {
        #region Constants
        /// <summary>
        /// Type and assembly names passed to PublishServers.Add in postUpdate, so the created
        /// publish server is a TornenorPublishServer instance, which the cast there depends on.
        /// </summary>
        private const string TORNENOR_PUB_SERV_FULL_TYPE_NAME = @"Lorvevex.Replicator.TornenorPublishServer";
        private const string TORNENOR_PUB_SERV_ASSEMBLY_NAME = @"Lorvevex.Replicator";

        /// <summary>
        /// Returned by determineBaseUrl no matter which URL is requested.
        /// </summary>
        internal const string LORVEVEX_BASE_URL_PREFIX = @"/_admin/Lorvevex";
        internal const string BRABEFEN_BASE_URL_PREFIX = @"/_admin/Brabefen";
        #endregion

        #region Member Variables
        /// <summary>
        /// Cached result of the TornenorPublishServer lookup; it is set by that getter when the
        /// lookup succeeds, or by postUpdate when it creates the publish server.
        /// </summary>
        private TornenorPublishServer _tornenorPublishServer;

        /// <summary>
        /// Caches for the settings below, where an empty string means not yet read; a setting whose
        /// stored value is empty is read from the configuration XML again on every get.
        /// </summary>
        private string _authenticationEndPoint = string.Empty;
        private string _tenantEndPoint = string.Empty;
        private string _fileUploadServiceEndPoint = string.Empty;
        private string _jobServiceEndPoint = string.Empty;
        private string _downloadEngineEndPoint = string.Empty;
        private string _replicatorServiceEndPoint = string.Empty;
        private string _rootContainerURL = string.Empty;
        private string _rootContainerTitle = string.Empty;

        /// <summary>
        /// Guid.Empty marks this value as not yet loaded, just as the empty string does for the
        /// string caches.
        /// </summary>
        private Guid _selectedTornenorConnectionId = Guid.Empty;
        private string _selectedTornenorConnectionPlatform = string.Empty;
        #endregion

        #region Constructors
        internal TornenorServer() : base() { }

        public TornenorServer(BaseCollection ParentCollection, DataRow Row, bool bNewDSRow) : base(ParentCollection, Row, bNewDSRow) { }
        #endregion

        #region Properties

        #region AuthenticationEndPoint
        /// <summary>
        /// Reads go through the cache and fall back to the configuration XML; writes update both
        /// the cache and the XML at once. Every setting below follows the same pattern.
        /// </summary>
        public string AuthenticationEndPoint
        {
            get
            {
                if (string.IsNullOrEmpty(_authenticationEndPoint))
                {
                    _authenticationEndPoint = retrieveSettingFromConfigurationXML<string>("AuthenticationEndPoint");
                }

                return _authenticationEndPoint;
            }
            set
            {
                _authenticationEndPoint = value;
                updateSettingOnConfigurationXML<string>("AuthenticationEndPoint", _authenticationEndPoint);
            }
        }
        #endregion

        #region TenantEndPoint
        public string TenantEndPoint
        {
            get
            {
                if (string.IsNullOrEmpty(_tenantEndPoint))
                {
                    _tenantEndPoint = retrieveSettingFromConfigurationXML<string>("TenantEndPoint");
                }

                return _tenantEndPoint;
            }
            set
            {
                _tenantEndPoint = value;
                updateSettingOnConfigurationXML<string>("TenantEndPoint", _tenantEndPoint);
            }
        }
        #endregion

        #region FileUploadServiceEndPoint
        public string FileUploadServiceEndPoint
        {
            get
            {
                if (string.IsNullOrEmpty(_fileUploadServiceEndPoint))
                {
                    _fileUploadServiceEndPoint = retrieveSettingFromConfigurationXML<string>("FileUploadServiceEndPoint");
                }

                return _fileUploadServiceEndPoint;
            }
            set
            {
                _fileUploadServiceEndPoint = value;
                updateSettingOnConfigurationXML<string>("FileUploadServiceEndPoint", _fileUploadServiceEndPoint);
            }
        }
        #endregion

        #region JobServiceEndPoint
        public string JobServiceEndPoint
        {
            get
            {
                if (string.IsNullOrEmpty(_jobServiceEndPoint))
                {
                    _jobServiceEndPoint = retrieveSettingFromConfigurationXML<string>("JobServiceEndPoint");
                }

                return _jobServiceEndPoint;
            }
            set
            {
                _jobServiceEndPoint = value;
                updateSettingOnConfigurationXML<string>("JobServiceEndPoint", _jobServiceEndPoint);
            }
        }
        #endregion

        #region DownloadEngineEndPoint
        public string DownloadEngineEndPoint
        {
            get
            {
                if (string.IsNullOrEmpty(_downloadEngineEndPoint))
                {
                    _downloadEngineEndPoint = retrieveSettingFromConfigurationXML<string>("DownloadEngineEndPoint");
                }

                return _downloadEngineEndPoint;
            }
            set
            {
                _downloadEngineEndPoint = value;
                updateSettingOnConfigurationXML<string>("DownloadEngineEndPoint", _downloadEngineEndPoint);
            }
        }
        #endregion

        #region ReplicatorServiceEndPoint
        public string ReplicatorServiceEndPoint
        {
            get
            {
                if (string.IsNullOrEmpty(_replicatorServiceEndPoint))
                {
                    _replicatorServiceEndPoint = retrieveSettingFromConfigurationXML<string>("ReplicatorServiceEndPoint");
                }

                return _replicatorServiceEndPoint;
            }
            set
            {
                _replicatorServiceEndPoint = value;
                updateSettingOnConfigurationXML<string>("ReplicatorServiceEndPoint", _replicatorServiceEndPoint);
            }
        }
        #endregion
        #region RootContainerUrl
        public string RootContainerUrl
        {
            get
            {
                if (string.IsNullOrEmpty(_rootContainerURL))
                {
                    _rootContainerURL = retrieveSettingFromConfigurationXML<string>("RootContainerUrl");
                }

                return _rootContainerURL;
            }
            set
            {
                // Only the exact empty string is rejected here; a null value is stored, and Update
                // rejects null or empty before any save.
                if (value == string.Empty)
                {
                    throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("ERR_CFG_TORNENOR_CONN_ROOT_CONTAINER_URL_NOT_SPECIFIED"));
                }

                _rootContainerURL = value;
                updateSettingOnConfigurationXML<string>("RootContainerUrl", _rootContainerURL);
            }
        }
        #endregion
        #region RootContainerTitle
        public string RootContainerTitle
        {
            get
            {
                if (string.IsNullOrEmpty(_rootContainerTitle))
                {
                    _rootContainerTitle = retrieveSettingFromConfigurationXML<string>("RootContainerTitle");
                }

                return _rootContainerTitle;
            }
            set
            {
                _rootContainerTitle = value;
                updateSettingOnConfigurationXML<string>("RootContainerTitle", _rootContainerTitle);
            }
        }
        #endregion
        #region SelectedTornenorConnectionId
        public Guid SelectedTornenorConnectionId
        {
            get
            {
                if (_selectedTornenorConnectionId == Guid.Empty)
                {
                    _selectedTornenorConnectionId = retrieveSettingFromConfigurationXML<Guid>("SelectedTornenorConnectionId");
                }

                return _selectedTornenorConnectionId;
            }
            set
            {
                _selectedTornenorConnectionId = value;
                updateSettingOnConfigurationXML<Guid>("SelectedTornenorConnectionId", _selectedTornenorConnectionId);
            }
        }
        #endregion
        #region SelectedTornenorConnectionPlatform
        public string SelectedTornenorConnectionPlatform
        {
            get
            {
                if (string.IsNullOrEmpty(_selectedTornenorConnectionPlatform))
                {
                    _selectedTornenorConnectionPlatform = retrieveSettingFromConfigurationXML<string>("SelectedTornenorConnectionPlatform");
                }

                return _selectedTornenorConnectionPlatform;
            }
            set
            {
                _selectedTornenorConnectionPlatform = value;
                updateSettingOnConfigurationXML<string>("SelectedTornenorConnectionPlatform", _selectedTornenorConnectionPlatform);
            }
        }
        #endregion

        #region Overridden Properties

        #region ConnectionString
        public override string ConnectionString
        {
            get 
            {
                // When no connection string is held, one is generated from the settings and
                // assigned through this property's setter to the base, and then the base value is
                // returned.
                if (string.IsNullOrEmpty(_connectionString))
                {
                    ConnectionString = generateConnectionString();
                }

                return base.ConnectionString;
            }
            set 
            { 
                base.ConnectionString = value; 
            }
        }
        #endregion


        /// <summary>
        /// Joins twelve values with semicolons in a fixed order: the six service endpoints, then
        /// user name, encrypted password, selected connection ID, platform, root container URL and
        /// title. With every endpoint E, user U, platform P, root R and title T, the result is
        /// E;E;E;E;E;E;U;&lt;encrypted&gt;;&lt;guid&gt;;P;R;T with no trailing separator. Reading
        /// each property may first load it from the configuration XML.
        /// </summary>
        private string generateConnectionString()
        {
            string tornenorServerConnectionString =
                string.Format("{0};{1};{2};{3};{4};{5};", AuthenticationEndPoint, TenantEndPoint, FileUploadServiceEndPoint, JobServiceEndPoint, DownloadEngineEndPoint, ReplicatorServiceEndPoint) +
                string.Format("{0};{1};{2};{3};{4};{5}", UserName, Security.EncryptMessage(Password), SelectedTornenorConnectionId, SelectedTornenorConnectionPlatform, RootContainerUrl, RootContainerTitle);

            return tornenorServerConnectionString;
        }

        #region FullURL
        /// <summary>
        /// Override of Server.FullURL to retrieve the server name from the resource file. Since the server doesn't send up a server name, we are using a resource file here.
        /// </summary>
        public override string FullURL
        {
            get
            {
                // A display name from resources, not an address; postUpdate uses the same resource
                // key to name the publish server it creates.
                return ResourceText.GetString("TORNENOR_PROXY_PUBLISHSERVER_DEFAULT_NAME");
            }
        }
        #endregion

        #region SupportedReplicationModes
        public override ReplicationGroup.ReplicationMode SupportedReplicationModes
        {
            get { return ReplicationGroup.ReplicationMode.Adaptive; }
        }
        #endregion

        #region SupportedReplicationMapTypes
        public override List<Lorvevex.Replicator.ReplicationMaps.ReplicationMap.ReplicationMapType> SupportedReplicationMapTypes
        {
            // A new list is built on every read, so a caller that changes it does not affect later
            // reads.
            get { return new List<Lorvevex.Replicator.ReplicationMaps.ReplicationMap.ReplicationMapType>() { Lorvevex.Replicator.ReplicationMaps.ReplicationMap.ReplicationMapType.Folder }; }
        }
        #endregion

        #endregion

        #region TornenorPublishServer
        /// <summary>
        /// Looks up the publish server by the fixed TORNENOR_PUBLISHSERVER_ID. While it does not
        /// exist, the ReplicatorException is swallowed and null is returned, and every later read
        /// repeats the lookup until postUpdate creates it.
        /// </summary>
        public TornenorPublishServer TornenorPublishServer
        {
            get
            {
                if (_tornenorPublishServer == null)
                {
                    try
                    {
                        _tornenorPublishServer = (TornenorPublishServer)parentCollection.Replicator.PublishServers.GetPublishServerByID(TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID, false);
                    }
                    catch (Brabefen.Replicator.ReplicatorException)
                    {
                        //Couldn't find the Tornenor Publish Server, so it is created in postUpdate
                    }
                }
                return _tornenorPublishServer;
            }
        }
        #endregion
        #endregion

        #region Overridden Methods

        /// <summary>
        /// UseSecondaryUrl is ignored; the same prefix is returned either way.
        /// </summary>
        protected override string determineBaseUrl(bool UseSecondaryUrl = false)
        {
            return LORVEVEX_BASE_URL_PREFIX;
        }

        /// <summary>
        /// Builds a link to the package details page on the local SharePoint central administration
        /// site, shaped as
        /// {site}{BaseUrl}/Replicator/{Version}/ReplicationPackageDetails.aspx?VirtualServer={publish
        /// server ID}&amp;Direction={direction}&amp;PackageID={id}. When PackageID is Guid.Empty,
        /// the last parameter becomes QueueItemID instead. The Tornenor publish server must already
        /// exist, because its ID is read directly.
        /// </summary>
        public override string DetermineRemoteUrlForPackage(string Version, string PackageDirection, Guid PackageID, Guid QueueItemID)
        {
            string ServerBaseAddress = Microsoft.SharePoint.Administration.SPAdministrationWebApplication.Local.GetResponseUri(Microsoft.SharePoint.Administration.SPUrlZone.Default).ToString();

            string ReplicationPackageDetailsURL = String.Format("{0}{1}/Replicator/{2}/ReplicationPackageDetails.aspx?VirtualServer={3}" +
                                                                "&Direction={4}&{5}",
                                                                ServerBaseAddress,
                                                                BaseUrl,
                                                                Version,
                                                                this.TornenorPublishServer.ID,
                                                                PackageDirection,
                                                                (PackageID != Guid.Empty) ? String.Format("PackageID={0}",PackageID) : String.Format("QueueItemID={0}",QueueItemID));

            return ReplicationPackageDetailsURL;
        }

        #region Update
        /// <summary>
        /// Checks the connection before base.Update saves it. Each failed check throws
        /// ReplicatorException before the base save runs.
        /// </summary>
        public override void Update()
        {
            // A new connection takes the fixed Tornenor publish server ID as its remote virtual
            // server. postUpdate passes that value to PublishServers.Add when it creates the
            // publish server.
            if (RemoteVirtualServerID == Guid.Empty)
            {
                //remoteVirtualServerID is what the connection synchronizes with from the SAAS server(we are referring to the Tornenor virtual server)
                RemoteVirtualServerID = TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID;
            }

            // The getter loads from the configuration XML first, so this throws only when neither
            // the cache nor the XML holds a root container URL.
            if (string.IsNullOrEmpty(RootContainerUrl))
            {
                throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("ERR_CFG_TORNENOR_CONN_ROOT_CONTAINER_URL_NOT_SPECIFIED"));
            }

            // Only one Tornenor connection is allowed per publish server; any other
            // TornenorServer with a different ServerID blocks the save.
            foreach (Server serv in PublishServer.Servers)
            {
                if (serv is TornenorServer && serv.ServerID != ServerID)
                {
                    throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("CFGCONN_MCS_CONNECTION_ALREADY_EXISTS"));
                }
            }

            // The Tornenor publish server must hold no server, apart from its AdaptiveServer,
            // whose RemoteVirtualServerID differs from this publish server's RemoteID; any such
            // server is treated as an existing connection. The check is skipped while the Tornenor
            // publish server does not exist yet.
            if (TornenorPublishServer != null && TornenorPublishServer?.Servers.Where(server => server != TornenorPublishServer.Servers.AdaptiveServer && server.RemoteVirtualServerID != PublishServer.RemoteID).Count() > 0)
            {
                throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("CFGCONN_MCS_CONNECTION_ALREADY_EXISTS"));
            }

            base.Update();
        }

        /// <summary>
        /// Updates the TornenorServer without going through remoteTest and after setting the ReplicatorVersion
        /// </summary>
        public override void UpdateWithoutRemoteTest()
        {
            // A default-constructed Version (0.0) marks an unset version, which is replaced with
            // the XML full package format version before saving.
            if (ReplicatorVersion == new Version())
            {
                ReplicatorVersion = Versions.XMLFullPackageFormatVersion;
            }

            // Calls this class's Update, so the same checks still run.
            Update();
        }
        #endregion

        #region postUpdate
        /// <summary>
        /// Runs after a save. For a live connection it ensures the Tornenor publish server exists
        /// and carries this connection string, then ensures that publish server holds an adaptive
        /// server tied to this publish server's RemoteID. For a pending delete it removes that
        /// adaptive server instead. base.postUpdate runs last in both cases.
        /// </summary>
        internal override void postUpdate(bool UpdateChildren)
        {
            if (!IsDeletePending)
            {
                // Reading the property here also fills _tornenorPublishServer when the lookup
                // succeeds, which is why the field is used directly from this point on.
                if (TornenorPublishServer == null)
                {
                    //Create Tornenor Publish Server if it doesn't exist
                    _tornenorPublishServer = (TornenorPublishServer)parentCollection.Replicator.PublishServers.Add(RemoteVirtualServerID, ResourceText.GetString("TORNENOR_PROXY_PUBLISHSERVER_DEFAULT_NAME", new object[] { Name }), true, TORNENOR_PUB_SERV_FULL_TYPE_NAME, TORNENOR_PUB_SERV_ASSEMBLY_NAME);
                    // The newly added publish server is enabled, given this connection string and
                    // a package data path, and then saved.
                    _tornenorPublishServer.Enabled = true;
                    _tornenorPublishServer.ConnectionString = ConnectionString;
                    _tornenorPublishServer.createPackageDataPath();
                    _tornenorPublishServer.Update();
                }
                else if (string.IsNullOrEmpty(TornenorPublishServer.ConnectionString) || !TornenorPublishServer.ConnectionString.Equals(ConnectionString))
                {
                    //Update the ConnectionString if its empty or doesn't match
                    _tornenorPublishServer.ConnectionString = ConnectionString;
                    _tornenorPublishServer.Update();
                }

                Server adaptiveServer = null;

                // Looks for the adaptive server by this publish server's RemoteID. Any exception
                // from the lookup is discarded and treated as not found.
                try
                {
                    adaptiveServer = _tornenorPublishServer.Servers.GetServerByRemoteVirtualServerID(PublishServer.RemoteID);
                }
                catch { }

                if (adaptiveServer == null)
                {
                    //Create Adaptive Server if it doesn't exist
                    Uri pubServerUri = new Uri(PublishServer.Url);
                    // Address and port come from the host and port of PublishServer.Url, parsed
                    // just above. That Url must be an absolute URI, or the Uri constructor throws.
                    adaptiveServer = _tornenorPublishServer.Servers.Add();
                    adaptiveServer.Name = PublishServer.Name + " " + ResourceText.GetString("SERVER_AUTOMATICALLY_CREATED", new object[] { PublishServer.Url });
                    adaptiveServer.Address = pubServerUri.Host;
                    adaptiveServer.Port = pubServerUri.Port;
                    adaptiveServer.RDCVersion = _tornenorPublishServer.Replicator.RDCVersion;
                    adaptiveServer.RemoteVirtualServerID = PublishServer.RemoteID;
                    // Packages move by file copy, using the user name and password of the Tornenor
                    // publish server's remote account.
                    adaptiveServer.Transport = Server.TransportMode.FileCopy;
                    adaptiveServer.Domain = Domain;
                    adaptiveServer.UserName = _tornenorPublishServer.RemoteUserName;
                    adaptiveServer.Password = _tornenorPublishServer.GetRemotePassword();
                    adaptiveServer.EnablePauseConnection = false;                      
                    adaptiveServer.ReplicatorVersion = Versions.XMLFullPackageFormatVersion;
                    adaptiveServer.ConnectionString = ConnectionString;
                    // The server is saved here and again at the end of this block, after its
                    // generated transport has been edited.
                    adaptiveServer.UpdateWithoutRemoteTest();
                    adaptiveServer.GenerateTransport();

                    // Alter the generated data copy transport to point at the publish server's package data path.
                    ((FileCopyTransportProtocolConfiguration)adaptiveServer.Transports[0].ProtocolConfiguration).RemoteUNCPath = PublishServer.PackageDataPath;
                    // The cast above requires the first generated transport to carry a
                    // FileCopyTransportProtocolConfiguration. Configuration is then switched off
                    // and notifications go through Tornenor.
                    adaptiveServer.Transports[0].ConfigurationType = Brabefen.Replicator.Transports.Configurations.Interfaces.ConfigurationType.None;
                    adaptiveServer.Transports[0].NotificationType = Brabefen.Replicator.Transports.Notifications.Interfaces.NotificationType.Tornenor;
                    adaptiveServer.UpdateWithoutRemoteTest();


                    //Add to all "autoAdd" replication groups
                    foreach (ReplicationGroup rGroup in _tornenorPublishServer.ReplicationGroups)
                    {
                        // Only groups flagged AutoAddNewConnections receive the new adaptive
                        // server, and each new member is saved at once.
                        if (rGroup.AutoAddNewConnections)
                        {
                            ReplicationGroupMember newMember = rGroup.Members.Add(adaptiveServer);
                            newMember.Update();
                        }
                    }
                }
                else if (!adaptiveServer.ConnectionString.Equals(ConnectionString))
                {
                    //Update Adaptive Server Connection String if it doesn't match
                    adaptiveServer.ConnectionString = ConnectionString;
                    // An existing adaptive server only has its connection string refreshed, and
                    // only when the stored one differs.
                    adaptiveServer.UpdateWithoutRemoteTest();
                }
            }
            else //IsPendingDelete
            {
                //Find the Adaptive Server that matches this Content Feedback Connection
                Server adaptiveServer = null;
                // If the Tornenor publish server does not exist, the call inside this try throws
                // and the exception is swallowed. adaptiveServer then stays null and none of the
                // deletions below run.
                try
                {
                    adaptiveServer = TornenorPublishServer.Servers.GetServerByRemoteVirtualServerID(PublishServer.RemoteID);
                }
                catch { }

                //Delete ReplicationGroups for Adaptive Server
                if (adaptiveServer != null)
                {
                    foreach (ReplicationGroup rGroup in _tornenorPublishServer.ReplicationGroups)
                    {
                        // Each group membership is deleted before the adaptive server itself, and
                        // the member is found by the adaptive server's ServerID.
                        if (rGroup.Members.Contains(adaptiveServer))
                        {
                            ReplicationGroupMember member = rGroup.Members[adaptiveServer.ServerID];
                            member.Delete();
                        }
                    }
                    adaptiveServer.Delete();
                }
            }
            base.postUpdate(UpdateChildren);
        }
        #endregion
        #region notifyDirectPackage

        /// <summary>
        /// Notifies this remote server that a direct package has been generated and deployed, and must be imported.  Called from the import end of a replication.
        /// </summary>
        /// <param name="DestinationSiteId">The ID of the destination site</param>
        /// <param name="DestinationWebId">The ID of the destination web</param>
        /// <param name="DestinationUrl">The URL of the destination object</param>
        /// <param name="QueueItem">The queue item being processed</param>
        /// <param name="ReplicationHandler">The handler that performed the replication which generated the direct package</param>
        /// <returns>The ID of the queue item which was created</returns>
        internal override long notifyDirectPackage(Guid DestinationSiteId, Guid DestinationWebId, string DestinationUrl, ReplicationQueueItem QueueItem, Lorvevex.Replicator.Remote.ReplicationHandler ReplicationHandler)
        {
            // Destination connections for Tornenor do nothing here.
            return 0;
        }
        #endregion

        #endregion
    }
}
