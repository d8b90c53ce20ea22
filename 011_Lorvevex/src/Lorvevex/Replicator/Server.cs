/*
 * Represents one replication connection from a local publishing web application to a remote
 * endpoint, backed by a typed ServersRow whose columns most properties read and write directly.
 * Several getters defer to a TemplateServer when one is set, while their setters write this
 * connection's own row. Web-service proxies, queues, the transport collection, the base URL and
 * the connection URL are built lazily on first use and cached in fields, so later configuration
 * changes need those caches cleared. Replication work enters through ReplicateOutbound,
 * ReplicateInbound and ReplicateHighPriority, which build queues and call ProcessQueue on them.
 * Saving goes through Update or UpdateWithoutRemoteTest, which lead to saveDBState and postUpdate.
 */
namespace Lorvevex.Replicator
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Web.Services.Protocols;
    using System.Xml;

    using ICSharpCode.SharpZipLib.Checksum;

    using Brabefen.Connections;
    using Brabefen.Diagnostics;
    using Brabefen.Entities;
    using Brabefen.EntityOperations.SOM;
    using Brabefen.Licensing;
    using Brabefen.Replicator;
    using Brabefen.Replicator.Entities;
    using Brabefen.Replicator.Interfaces;
    using Brabefen.Replicator.Transports;
    using Brabefen.Replicator.Transports.Configurations;
    using Brabefen.Replicator.Transports.Configurations.Interfaces;
    using Brabefen.Replicator.Transports.Interfaces;
    using Brabefen.Replicator.Transports.Notifications;
    using Brabefen.Replicator.Transports.Notifications.Interfaces;
    using Brabefen.Replicator.Transports.ProtocolConfigurations;
    using Brabefen.Replicator.Utilities;

    using Lorvevex.Common;
    using Lorvevex.Replicator;
    using Lorvevex.Replicator.AdaptiveHandler;
    using Lorvevex.Replicator.BusinessEntities;
    using Lorvevex.Replicator.Data;
    using Lorvevex.Replicator.EventHandlers;
    using Lorvevex.Replicator.ReplicationMaps;
    using Lorvevex.Replicator.Remote;
    using Lorvevex.Replicator.Utilities;
    using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
    using Lorvevex.Replicator.WorkItems;

    using Microsoft.SharePoint;
    /// <summary>Summary description for Server.</summary>
    public class Server : DatabaseBaseObject
    {
        #region Public constants
        public const int INFINITERETRYCOUNT = -1;
        public const int DEFAULT_MAXRETRYCOUNTBEFOREPAUSE = 25;
        public const int DEFAULT_PAUSEDURATION = 5;
        public const int CONNECTION_IGNORE_THRESHOLD = 0;
        /// <summary>
        /// Keys looked up in the Hashtable passed to ImportSettings. TestConnections holds text
        /// that is parsed with bool.Parse and ANDed into the decision to test the connection. When
        /// ForceAddConnection is present as a key, an import without a remote web application id
        /// can go ahead with a newly generated Guid.
        /// </summary>
        public const string IMPORTSETTING_TESTCONNECTIONS = "TestConnections";
        public const string IMPORTSETTING_FORCEADDCONNECTION = "ForceAddConnection";
        #endregion

        #region Public enums
        /// <summary>
        /// The numeric values are stored in the row's Transport column as Int16. GenerateTransport
        /// converts them into the transport library's TransportMode by calling Enum.Parse on the
        /// number's string, so the numbers carry over, not the names.
        /// </summary>
        public enum TransportMode
        {
            Unknown = -1,
            Offline = 0,
            BITS = 1,
            Gateway = 2,
            SFTP = 3,
            FileCopy = 4,
            STATUS = 5
        }
        /// <summary>
        /// Normal enables the on-demand connectivity tests in TestCommunication and its variants,
        /// which check Verbosity &gt; Minimal. It also selects the normal wait time in
        /// checkRemoteCallRequired. GenerateTransport maps the value by number onto the transport
        /// VerbosityLevel.
        /// </summary>
        public enum VerbosityLevel
        {
            Minimal = 0,
            Normal = 1
        }

        /// <summary>
        /// Stored as a short in the CompressionScheme column. clearOrphanedQueueItems checks for DC
        /// before it treats a transferred item as orphaned. Firewalled modes read as Zip whatever
        /// value is stored.
        /// </summary>
        public enum CompressionScheme
        {
            None = 0,
            Zip = 1,
            DC = 2,
        }
        #endregion
        #region static strings
        // A SharePoint connection is a Server itself: no SPServer type is in the tree (the name would hide
        // Microsoft.SharePoint.Administration.SPServer, which this namespace uses).
        internal static string SERVER_SP_TYPE_NAME="Lorvevex.Replicator.Server";
        internal static string SERVER_SP_ASSEMBLY_NAME="Lorvevex.Replicator";
        /// <summary>
        /// These are two candidate remote virtual-directory prefixes. determineBaseUrl probes the
        /// ReplicationHandler service under the first, then under the second, and falls back to the
        /// first when neither answers.
        /// </summary>
        internal const string LORVEVEX_BASE_URL_PREFIX = "/_layouts/Lorvevex";
        internal const string BRABEFEN_BASE_URL_PREFIX = "/_layouts/Brabefen";
        #endregion
        

        #region Private and Protected Member Variables
        /// <summary>
        /// Marked ThreadStatic, so each thread sees its own table, which starts out null.
        /// checkRemoteCallRequired creates it on demand and stores per-connection last-call
        /// timestamps under keys from buildSettingKey, so the throttle is tracked separately on
        /// every thread.
        /// </summary>
        [ThreadStatic]
        private static Hashtable serverSettings;
        /// <summary>
        /// Stays int.MinValue until loadDBState copies Row.ServerID into it. saveDBState writes it
        /// back to the row. postUpdate treats a mismatch with Row.ServerID as the signal to re-key
        /// the parent collection.
        /// </summary>
        private int _serverId = int.MinValue;
        private string _runningEngine = string.Empty;
        /// <summary>
        /// When this is set, these getters return the template's values instead of this row's:
        /// EnableOutbound, EnableInbound, CaptureEvents, Compression, ConflictProcessing, the email
        /// flags and addresses, RDCSizeThreshold, TransportPriority and PackagePassword.
        /// </summary>
        private Server _templateServer;
        /// <summary>
        /// These are lazily built, cached collaborators. The web-service proxies are created on the
        /// first Get call and the queues on the first property read. A null field means the object
        /// is built on the next access, which is how OutboundReplicationQueueRefresh and the
        /// secondary-credential tests force a rebuild.
        /// </summary>
        private Lorvevex.Replicator.AdaptiveHandler.AdaptiveHandler _adaptiveHandler = null;
        private ReplicationHandler _replicationHandler = null;
        private PublishServer _publishServer = null;
        private FilteredReplicationQueue _filteredReplicationQueue = null;
        private ReplicationQueue _replicationQueue = null;
        private ReplicationQueue _inboundReadyToApplyQueue = null;
        private ReplicationQueue _inboundReplicationQueue = null;
        private ReplicationQueue _outboundReplicationQueue = null;
        private ReplicationQueue _outboundAwaitingStateReplicationQueue = null;
        private ReplicationQueue _pullReplicationQueue = null;
        private UnNotifiedPackages _unNotifiedPackages = null;
        protected string _connectionString = string.Empty;
        /// <summary>
        /// Parsed form of the Configuration string, rebuilt by ConfigurationAsXml whenever it is
        /// null. NonSerialized keeps it out of binary serialization, and the Configuration setter
        /// resets it.
        /// </summary>
        [NonSerialized()]
        private XmlNode _configurationAsXml;
        private bool _useSecondaryUrl = false;
        /// <summary>
        /// _url and _baseUrl cache the computed connection URL and the remote virtual-directory
        /// prefix. Once they are non-empty, nothing here resets them, so they keep their first
        /// computed values for the life of the instance.
        /// </summary>
        private string _url = string.Empty;
        private string _baseUrl = string.Empty;
        private TransportCollection _transports = null;
        public System.Version REPLICATOR_VERSION_7 = new System.Version(7, 0);
        private ServerStats _serverStats = null;
        private ServerBindingsCollection _serverBindingsCollection = null;
        private ReplicationGroupsCollection _replicationGroups = null;
        #endregion

        #region Constructor
        internal Server() : base() { }

        public Server(BaseCollection ParentCollection, DataRow Row, bool bNewDSRow): base(ParentCollection, Row, bNewDSRow){}
        #endregion

        #region Factory
        /// <summary>
        /// Builds the concrete connection type named by the row, falling back to this class and
        /// assembly when the TypeName or AssemblyName column is empty, and passes all args to
        /// WSSVersionHelper.CreateInstance. args[1] must be a ServersRow because it is cast before
        /// anything else. All args are passed on unchanged, so they must match a constructor of the
        /// chosen type, such as the (BaseCollection, DataRow, bool) one declared here.
        /// </summary>
        public static Server Create(params object[] args)
        {
            ServersDS.ServersRow row = (ServersDS.ServersRow)args[1];
            string TypeName = row.TypeName;
            if (string.IsNullOrEmpty(TypeName))
            {
                TypeName = Server.SERVER_SP_TYPE_NAME;
            }
            string AssemblyName = row.AssemblyName;
            if (string.IsNullOrEmpty(AssemblyName))
            {
                AssemblyName = Server.SERVER_SP_ASSEMBLY_NAME;
            }
            
            return (Server)WSSVersionHelper.CreateInstance(TypeName, AssemblyName, args);
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Runs the base load first so the row is populated. It then caches ServerID in _serverId,
        /// which ServerID, ToString and the collection re-keying read instead of the row.
        /// </summary>
        internal override void loadDBState()
        {
            base.loadDBState();
            _serverId = Row.ServerID;
        }

        /// <summary>
        /// After the base save, copies _serverId back into the row if the two differ, then scans
        /// the other connections of the same publishing server. It throws a ReplicatorException
        /// when another connection has a different ServerID and either the same name (compared
        /// case-insensitively) or the same non-empty RemoteVirtualServerID. For example, the names
        /// 'Hub' and 'HUB' collide. Two connections that both have Guid.Empty as remote id do not.
        /// </summary>
        internal override void saveDBState()
        {
            base.saveDBState();
            if (Row.ServerID != _serverId)
            {
                Row.ServerID = _serverId;
            }
            foreach (Server existingServer in this.PublishServer.Servers)
            {
                if (existingServer != this)
                {
                    if (existingServer.Name.ToUpper() == this.Name.ToUpper() && existingServer.ServerID != this.ServerID)
                    {
                        throw new ReplicatorException(ResourceText.GetString("CFGCONN_CONNECTION_NAME_ALREADY_EXISTS"));
                    }
                    if (existingServer.RemoteVirtualServerID != System.Guid.Empty && existingServer.RemoteVirtualServerID == RemoteVirtualServerID && existingServer.ServerID != this.ServerID)
                    {
                        throw new ReplicatorException(ResourceText.GetString("CFGCONN_CONNECTION_URL_ALREADY_EXISTS"));
                    }
                }
            }
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Runs after a row is written. For a live row, it re-keys the parent collection if the
        /// saved row carries a different ServerID, then sends a telemetry record of the settings,
        /// using the added or updated variant according to IsNewRow. For a deleted row, it removes
        /// this connection from every replication group of its publishing server that lists it. The
        /// base postUpdate runs last in both cases.
        /// </summary>
        internal override void postUpdate(bool UpdateChildren) {
            if (!IsDeletePending) {
                // The parent collection is keyed by ServerID. The entry must move from the old key
                // to the new one before _serverId is synced, or lookups by the new id would miss
                // it.
                if (_serverId != Row.ServerID) {
                    ((ServerCollection)parentCollection).updateCollectionKey(_serverId, Row.ServerID);
                    _serverId=Row.ServerID;
                }

                // Telemetry reports a single alerts flag, which is true when any of the four email
                // options is on.
                bool EmailAlerts = EmailOriginalUser || EmailSiteAdmins || EmailSpecificUsers || EmailUpdateUser;

                if (IsNewRow) {

                    ReplicatorTelemetry.Configuration_ConnectionAdded(
                        Transport.ToString(),
                        Protocol.ToString(),
                        IgnoreRemoteServerValidation,
                        ReplicationGroups.Count,
                        ConflictProcessing.ToString(),
                        EmailAlerts,
                        Compression.ToString(), RDCSizeThreshold
                        , TransportPriority.ToString(),
                        Kerberos,
                        ServerReplicationMode.ToString(),
                        MaxRetryCount,
                        Verbosity.ToString(),
                        UseSecondaryUrl,
                        CaptureEvents,
                        EnableOutbound,
                        EnableInbound,
                        PasswordIsSet,
                        Priority,
                        ExpectedSpeed
                    );

                    // The admin-farm event is queued only for a newly added connection to a remote
                    // farm, and only when this farm is the administrative farm and the enterprise
                    // licence with the monitoring feature is active.
                    bool EnterpriseFeature = Replicator.License.EnterpriseLicense
                        && Replicator.License.IsEnabledFeature(LicenseFeatureType.EnterpriseMonitoring);

                    if (Replicator.IsAdminFarm && EnterpriseFeature && !IsSameFarm) {
                        Replicator.AdministrativeFarmSettings.QueueAdminFarmEvent(this.ServerID.ToString());
                    }
                } else {
                    ReplicatorTelemetry.Configuration_ConnectionUpdated(
                        Transport.ToString(),
                        Protocol.ToString(),
                        IgnoreRemoteServerValidation,
                        ReplicationGroups.Count,
                        ConflictProcessing.ToString(),
                        EmailAlerts,
                        Compression.ToString(),
                        RDCSizeThreshold,
                        TransportPriority.ToString(),
                        Kerberos,
                        ServerReplicationMode.ToString(),
                        MaxRetryCount,
                        Verbosity.ToString(),
                        UseSecondaryUrl,
                        CaptureEvents,
                        EnableOutbound,
                        EnableInbound,
                        PasswordIsSet,
                        Priority,
                        ExpectedSpeed
                    );
                }
            } else {
                // Finds the groups through a new Replicator's publishing-server list. Each group
                // whose members include this connection has that member, looked up by ServerID,
                // deleted.
                PublishServer ets = new Replicator().PublishServers.GetPublishServerByID(this.PublishServer.ID);
                foreach(ReplicationGroup rg in ets.ReplicationGroups) {
                    if (rg.Members.Contains(this)) {
                        ReplicationGroupMember rgm = rg.Members[this.ServerID];
                        rgm.Delete();
                    }
                }
            }
            base.postUpdate(UpdateChildren);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Narrows the base row to the typed ServersRow. Every column-backed property in this class
        /// goes through this cast.
        /// </summary>
        internal new ServersDS.ServersRow Row
        {
            get
            {
                return (ServersDS.ServersRow)base.row;
            }
        }

        public int ServerID
        {
            get
            {
                return _serverId;
            }
            internal set
            {   _serverId = value;
            }
        }

        /// <summary>
        /// Returns the cached id, for example "42", so string formatting of a connection yields its
        /// ServerID rather than its name.
        /// </summary>
        public override String ToString()
        {
            return _serverId.ToString();
        }

        internal string RunningEngine
        {
            get
            {
                return _runningEngine;
            }
            set
            {
                _runningEngine = value;
            }
        }

        /// <summary>
        /// Stored as Int16. A number with no matching enum member still round-trips unchanged.
        /// </summary>
        public Server.TransportMode Transport
        {
            get
            {
                return (Server.TransportMode)Row.Transport;
            }
            set
            {
                Row.Transport = (System.Int16)value;
            }
        }

        /// <summary>
        /// True only when the transport is not Offline, Gateway, SFTP or FileCopy and the
        /// connection is not a firewalled receiver. That leaves BITS, Unknown or STATUS
        /// connections. When it is false, proxy creation, remote id retrieval and the connectivity
        /// tests are skipped.
        /// </summary>
        public bool IsAccessible
        {
            get
            {
                return ((Server.TransportMode)Row.Transport != Server.TransportMode.Offline
                        && Row.Transport != (System.Int16)Server.TransportMode.Gateway
                        && Row.Transport != (System.Int16)Server.TransportMode.SFTP
                        && Row.Transport != (System.Int16)Server.TransportMode.FileCopy
                        && ServerReplicationMode != ReplicationMode.FirewalledReceiver);
            }
        }

        /// <summary>
        /// Differs from IsAccessible in two ways: FileCopy connections still count, and the
        /// replication mode is ignored, so a firewalled receiver on BITS returns true.
        /// </summary>
        public bool RequiresAlerts
        {
            get
            {
                return ((Server.TransportMode)Row.Transport != Server.TransportMode.Offline
                        && Row.Transport != (System.Int16)Server.TransportMode.Gateway
                        && Row.Transport != (System.Int16)Server.TransportMode.SFTP);
            }
        }

        internal Server TemplateServer
        {
            get
            {
                return _templateServer;
            }
            set
            {
                _templateServer=value;
            }
        }

        /// <summary>
        /// Creates the adaptive-handler proxy once and caches it. When IsAccessible is false,
        /// nothing is created and null is returned, so callers must allow for null. An empty user
        /// name falls back to the process's default credentials. With UseSecondaryUrl, the
        /// secondary username and password are used with no domain. The proxy pre-authenticates,
        /// uses the default system proxy and takes its timeout from the general settings.
        /// </summary>
        internal Lorvevex.Replicator.AdaptiveHandler.AdaptiveHandler GetAdaptiveHandler()
        {
            if (_adaptiveHandler == null)
            {
                if (IsAccessible)
                {
                    if (this.IgnoreRemoteServerValidation)
                    {
                        System.Net.ServicePointManager.CertificatePolicy = new AcceptAllCertificatePolicy();
                    }
                    _adaptiveHandler = new Lorvevex.Replicator.AdaptiveHandler.AdaptiveHandler();
                    _adaptiveHandler.PreAuthenticate = true;
                    _adaptiveHandler.Proxy = WebProxy.GetDefaultProxy();
                    _adaptiveHandler.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    // AdaptiveHandlerUrl reads URL and BaseUrl, so the first call here may trigger
                    // the determineBaseUrl probe against the remote server.
                    _adaptiveHandler.Url = AdaptiveHandlerUrl;
                    System.Net.ICredentials credentials = null;
  				    string userName = this.UserName;
					string password = this.Password;
				    string domain = this.Domain;
				    if (this.UseSecondaryUrl)
				    {
					    userName= this.SecondaryUsername;
					    password = this.SecondaryPassword;
					    domain = string.Empty;
				    }
					if (userName.Length > 0) {
					    if (domain.Length == 0) {
						    credentials = new NetworkCredential(userName, password);
					    }
					    else {
                            credentials = new NetworkCredential(UserName, Password, domain);
					    }
				    }
				    else {
					    credentials = CredentialCache.DefaultCredentials;
				    }

                    _adaptiveHandler.Credentials = credentials;
                    _adaptiveHandler.Timeout = this.Replicator.Settings.GeneralSettings.WebServiceTimeout;
                }
            }
            return _adaptiveHandler;
        }

        internal void setServerCertificateValidationCallBackOverride(){
			if (this.Protocol.Equals("Https",System.StringComparison.InvariantCultureIgnoreCase) && this.IgnoreRemoteServerValidation)
			{
				RemoteCertificateValidationCallback previous = System.Net.ServicePointManager.ServerCertificateValidationCallback;
				System.Net.ServicePointManager.ServerCertificateValidationCallback =
				delegate(object sender, X509Certificate certificate,
				X509Chain chain, SslPolicyErrors sslPolicyErrors) 
				{
					//We trust the hosts of this connection only
					HttpWebRequest request = sender as HttpWebRequest;
					if (request != null && this.IgnoreRemoteServerValidation)
					{
						string requestHost = request.RequestUri.Host;
						Uri secondaryUri;
						if (string.Equals(requestHost, this.Address, StringComparison.OrdinalIgnoreCase)
							|| (Uri.TryCreate(this.SecondaryUrl, UriKind.Absolute, out secondaryUri) && string.Equals(requestHost, secondaryUri.Host, StringComparison.OrdinalIgnoreCase)))
						{
							return true;
						}
					}
					if (previous != null)
					{
						return previous(sender, certificate, chain, sslPolicyErrors);
					}
					return sslPolicyErrors == SslPolicyErrors.None;
				};
			}
        }
        
        /// <summary>
        /// Returns the cached ReplicationHandler proxy, building it on the first call when
        /// IsAccessible is true, and returns null otherwise. The UseSecondaryUrl argument matters
        /// only on that first build. Callers that want secondary credentials therefore set
        /// _replicationHandler to null before the call and again afterwards, so the secondary proxy
        /// does not stay cached for later primary calls.
        /// </summary>
        internal ReplicationHandler GetReplicationHandler(bool UseSecondaryUrl=false)
        {
            if (_replicationHandler == null)
            {
                if (IsAccessible)
                {
                    if (this.IgnoreRemoteServerValidation)
                    {
                        System.Net.ServicePointManager.CertificatePolicy = new AcceptAllCertificatePolicy();
                    }
                    _replicationHandler = new ReplicationHandler();
                    _replicationHandler.PreAuthenticate = true;
                    _replicationHandler.Proxy = WebProxy.GetDefaultProxy();
                    _replicationHandler.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    _replicationHandler.Url = ReplicationHandlerUrl;
                    System.Net.ICredentials credentials = null;
                    string userName = this.UserName;
                    string password = this.Password;
                    string domain = this.Domain;
                    // A secondary user name may carry a domain in the form DOM\svc, which gives
                    // domain 'DOM' and user 'svc'. A plain 'svc' gives an empty domain and so a
                    // two-argument NetworkCredential. Only the first two parts are used, so
                    // 'A\B\C' gives domain 'A' and user 'B'.
                    if (this.UseSecondaryUrl || UseSecondaryUrl)
                    {
                        password = this.SecondaryPassword;
                        string[] userNameDomainSplit = SecondaryUsername.Split('\\');
                        if (userNameDomainSplit.Length > 1)
                        {
                            domain = userNameDomainSplit[0];
                            userName = userNameDomainSplit[1];
                        }
                        else
                        {
                            userName = SecondaryUsername;
                            domain = string.Empty;
                        }
                    }
                    // An empty user name means no explicit account, and the process's default
                    // credentials are sent instead.
                    if (userName.Length > 0)
                    {
                        if (domain.Length == 0)
                        {
                            credentials = new NetworkCredential(userName, password);
                        }
                        else
                        {
                            credentials = new NetworkCredential(userName, password, domain);
                        }
                    }
                    else
                    {
                        credentials = CredentialCache.DefaultCredentials;
                    }

                    if(UseSecondaryUrl && Kerberos)
                    {
                        CredentialCache SecondaryURLCredCache = new CredentialCache();
                        var uriBuilder = new UriBuilder(_replicationHandler.Url);

                        Uri uri = new Uri(_replicationHandler.Url);


                        SecondaryURLCredCache.Add(uri, "NTLM", (NetworkCredential)credentials);
                        SecondaryURLCredCache.Add(uri, "Negotiate", CredentialCache.DefaultCredentials.GetCredential(uri, "Negotiate"));
                        SecondaryURLCredCache.Add(uri, "Kerberos", CredentialCache.DefaultCredentials.GetCredential(uri, "Kerberos"));
                    }

                    _replicationHandler.Credentials = credentials;
                    _replicationHandler.Timeout = this.Replicator.Settings.GeneralSettings.WebServiceTimeout;
                }
            }
            return _replicationHandler;
        }

        /// <summary>
        /// Works locally, with no remote call. It takes the path part of url, asks the publishing
        /// server for the managed path that contains it, and reports whether that managed path is
        /// registered. new Uri throws UriFormatException for a relative or malformed url.
        /// </summary>
        public bool VerifySiteExists(string url)
        {
            bool siteExists = false;
            System.Uri uri = new Uri(url);
            string managedPath = this.PublishServer.GetManagedPath(uri.AbsolutePath);
            if (this.PublishServer.ContainsManagedPath(managedPath))
            {
                siteExists = true;
            }
            return siteExists;
        }

        /// <summary>
        /// Asks the remote handler for the site collection id at SiteURL. A WebException becomes a
        /// ReplicatorException with the readable text from processWebException. A SOAP fault keeps
        /// the remote message. An InvalidOperationException from the proxy is reported as the
        /// remote side not appearing to have the replicator installed.
        /// </summary>
        public System.Guid GetSiteInfo(string SiteURL)
        {
            System.Guid SiteID = System.Guid.Empty;
            ReplicationHandler rh = GetReplicationHandler();
            try
            {
                SiteID = rh.GetVirtualServerSingleSiteInfo(SiteURL);
            }
            catch (WebException webEx)
            {
                throw new ReplicatorException(this.processWebException(webEx));
            }
            catch (SoapException soapex)
            {
                SoapExceptionHelper soapExceptionHelper = new SoapExceptionHelper(soapex);
                throw new ReplicatorException(soapExceptionHelper.Message);
            }
            catch (System.InvalidOperationException ex)
            {
                throw new ReplicatorException(ResourceText.GetString("REMOTE_SERV_DOES_NOT_APPEAR_TO_HAVE_REP_INSTALLED"));
            }
            return SiteID;
        }

        /// <summary>
        /// Uses the same error mapping as GetSiteInfo, but sends the user's EntityName and returns
        /// the site id, web id and title through out parameters. All three are set to empty values
        /// before the remote call.
        /// </summary>
        public void GetWebSiteInfo(IUserEntity User, string WebURL, out System.Guid SiteID, out System.Guid WebID, out string WebTitle)
        {
            SiteID = System.Guid.Empty;
            WebID = System.Guid.Empty;
            WebTitle = string.Empty;
            ReplicationHandler rh = GetReplicationHandler(false);
            try
            {
                SiteID = rh.GetVirtualServerSingleWebSiteInfo((User).EntityName, WebURL, out WebID, out WebTitle);
            }
            catch (WebException webEx)
            {
                throw new ReplicatorException(this.processWebException(webEx));
            }
            catch (SoapException soapex)
            {
                SoapExceptionHelper soapExceptionHelper = new SoapExceptionHelper(soapex);
                throw new ReplicatorException(soapExceptionHelper.Message,false,false);
            }
            catch (System.InvalidOperationException ex)
            {
                throw new ReplicatorException(ResourceText.GetString("REMOTE_SERV_DOES_NOT_APPEAR_TO_HAVE_REP_INSTALLED"));
            }
        }


        /// <summary>
        /// Taken once from the parent collection's owning object and cached. If the cast fails, the
        /// exception is swallowed and null is returned, and the lookup is tried again on the next
        /// read.
        /// </summary>
        public PublishServer PublishServer
        {
            get
            {
                if (_publishServer == null)
                {
                    try
                    {
                        _publishServer = (PublishServer)parentCollection._ParentObject;
                    }
                    catch { }
                }
                return _publishServer;
            }
        }

        /// <summary>
        /// A lazily built queue bound to this connection. Like the other queue properties, it turns
        /// an ApplicationException raised during construction into a ReplicatorException, keeping
        /// the inner exception when there is one.
        /// </summary>
        public FilteredReplicationQueue FilteredReplicationQueue
        {
            get
            {
                try
                {
                    if (_filteredReplicationQueue == null)
                    {
                        _filteredReplicationQueue = new FilteredReplicationQueue(parentCollection.Replicator, parentDatabaseCollection.ReplicatorDatabase, this);
                    }
                    return _filteredReplicationQueue;
                }
                catch (System.ApplicationException ex)
                {
                    System.Exception exInner = null;
                    if (ex.InnerException != null)
                    {
                        exInner = ex.InnerException;
                    }
                    throw new ReplicatorException(ex.Message, exInner);
                }
            }
        }

        /// <summary>
        /// Covers both directions with no site filter (Guid.Empty) and is built once without a
        /// Refresh call, unlike the directional queues below. Delete clears this queue before
        /// removing the connection.
        /// </summary>
        internal ReplicationQueue ReplicationQueue
        {
            get
            {
                try
                {
                    if (_replicationQueue == null)
                    {
                        _replicationQueue = new ReplicationQueue(parentCollection.Replicator, parentDatabaseCollection.ReplicatorDatabase, this, System.Guid.Empty, ReplicationDirection.Both);
                    }
                    return _replicationQueue;
                }
                catch (System.ApplicationException ex)
                {
                    System.Exception exInner = null;
                    if (ex.InnerException != null)
                    {
                        exInner = ex.InnerException;
                    }
                    throw new ReplicatorException(ex.Message, exInner);
                }
            }
        }

        /// <summary>
        /// Built and refreshed once on first read, then kept, so later reads return the same
        /// snapshot. Nothing in this class clears this field, whereas the outbound queue has
        /// OutboundReplicationQueueRefresh.
        /// </summary>
        internal ReplicationQueue InboundReadyToApplyQueue
        {
            get
            {
                try
                {
                    if (_inboundReadyToApplyQueue == null)
                    {
                        _inboundReadyToApplyQueue = new InboundReadyToApplyQueue(parentCollection.Replicator, parentDatabaseCollection.ReplicatorDatabase, this, string.Empty, System.Guid.Empty);
                        _inboundReadyToApplyQueue.Refresh();
                    }
                    return _inboundReadyToApplyQueue;
                }
                catch (System.ApplicationException ex)
                {
                    System.Exception exInner = null;
                    if (ex.InnerException != null)
                    {
                        exInner = ex.InnerException;
                    }
                    throw new ReplicatorException(ex.Message, exInner);
                }
            }
        }

        /// <summary>
        /// Like the ready-to-apply queue, it is refreshed only when first built. ReplicateInbound
        /// builds its own fresh inbound queue through GetInboundTransferNeededQueueItems rather
        /// than using this cached one.
        /// </summary>
        internal ReplicationQueue InboundReplicationQueue
        {
            get
            {
                try
                {
                    if (_inboundReplicationQueue == null)
                    {
                        _inboundReplicationQueue = new InboundReplicationQueue(parentCollection.Replicator, parentDatabaseCollection.ReplicatorDatabase, this, string.Empty, System.Guid.Empty);
                        _inboundReplicationQueue.Refresh();
                    }
                    return _inboundReplicationQueue;
                }
                catch (System.ApplicationException ex)
                {
                    System.Exception exInner = null;
                    if (ex.InnerException != null)
                    {
                        exInner = ex.InnerException;
                    }
                    throw new ReplicatorException(ex.Message, exInner);
                }
            }
        }

        /// <summary>
        /// Drops the cached outbound queue, so the next read of OutboundReplicationQueue builds and
        /// refreshes a new one from the database.
        /// </summary>
        public void OutboundReplicationQueueRefresh()
        {
            _outboundReplicationQueue = null;
        }

        /// <summary>
        /// retrieveRemotePackageStatus uses this queue to apply remote status reports. It has no
        /// sequence key or family filter, so it spans every outbound item for this connection.
        /// </summary>
        internal ReplicationQueue OutboundReplicationQueue
        {
            get
            {
                try
                {
                    if (_outboundReplicationQueue == null)
                    {
                        _outboundReplicationQueue = new OutboundReplicationQueue(parentCollection.Replicator, parentDatabaseCollection.ReplicatorDatabase, this, string.Empty, System.Guid.Empty);
                        _outboundReplicationQueue.Refresh();
                    }
                    return _outboundReplicationQueue;
                }
                catch (System.ApplicationException ex)
                {
                    System.Exception exInner = null;
                    if (ex.InnerException != null)
                    {
                        exInner = ex.InnerException;
                    }
                    throw new ReplicatorException(ex.Message, exInner);
                }
            }
        }

        /// <summary>
        /// The source list for clearOrphanedQueueItems, built and refreshed once per connection
        /// instance.
        /// </summary>
        private ReplicationQueue OutboundAwaitingStateReplicationQueue
        {
            get
            {
                try
                {
                    if (_outboundAwaitingStateReplicationQueue == null)
                    {
                        _outboundAwaitingStateReplicationQueue = new OutboundAwaitingStateReplicationQueue(parentCollection.Replicator, parentDatabaseCollection.ReplicatorDatabase, this, System.Guid.Empty, ReplicationDirection.Outbound);
                        _outboundAwaitingStateReplicationQueue.Refresh();
                    }
                    return _outboundAwaitingStateReplicationQueue;
                }
                catch (System.ApplicationException ex)
                {
                    System.Exception exInner = null;
                    if (ex.InnerException != null)
                    {
                        exInner = ex.InnerException;
                    }
                    throw new ReplicatorException(ex.Message, exInner);
                }
            }
        }

        /// <summary>
        /// Unlike the cached queues, returns a new, freshly refreshed queue on every call, filtered
        /// to one package sequence key and replication-map family.
        /// </summary>
        private HighPriorityQueue GetHighPriorityQueueForASiteCollection(string PackageSequenceKey, System.Guid ReplicationMapFamilyId)
        {
            try
            {
                HighPriorityQueue hpQueue = new HighPriorityQueue(parentCollection.Replicator, parentDatabaseCollection.ReplicatorDatabase, this, PackageSequenceKey, ReplicationMapFamilyId);
                hpQueue.Refresh();
                return hpQueue;
            }
            catch (System.ApplicationException ex)
            {
                System.Exception exInner = null;
                if (ex.InnerException != null)
                {
                    exInner = ex.InnerException;
                }
                throw new ReplicatorException(ex.Message, exInner);
            }
        }

        /// <summary>
        /// Read by CheckForNewOutboundReplicationPackages to find items that are ready for the
        /// remote side to pull.
        /// </summary>
        internal ReplicationQueue PullReplicationQueue
        {
            get
            {
                try
                {
                    if (_pullReplicationQueue == null)
                    {
                        _pullReplicationQueue = new PullReplicationQueue(parentCollection.Replicator, parentDatabaseCollection.ReplicatorDatabase, this);
                    }
                    return _pullReplicationQueue;
                }
                catch (System.ApplicationException ex)
                {
                    System.Exception exInner = null;
                    if (ex.InnerException != null)
                    {
                        exInner = ex.InnerException;
                    }
                    throw new ReplicatorException(ex.Message, exInner);
                }
            }
        }

        /// <summary>
        /// PauseMinutes is fixed when the queue is created: 5 for a firewalled receiver, 60
        /// otherwise. Changing ServerReplicationMode later does not update a queue that is already
        /// built.
        /// </summary>
        internal ReplicationQueue UnNotifiedPackages
        {
            get
            {
                try
                {
                    if (_unNotifiedPackages == null)
                    {
                        _unNotifiedPackages = new UnNotifiedPackages(parentCollection.Replicator, parentDatabaseCollection.ReplicatorDatabase, this);
                        _unNotifiedPackages.PauseMinutes = ServerReplicationMode == ReplicationMode.FirewalledReceiver ? 5 : 60;
                    }
                    return _unNotifiedPackages;
                }
                catch (System.ApplicationException ex)
                {
                    System.Exception exInner = null;
                    if (ex.InnerException != null)
                    {
                        exInner = ex.InnerException;
                    }
                    throw new ReplicatorException(ex.Message, exInner);
                }
            }
        }

        public System.Guid RemoteVirtualServerID
        {
            get
            {
                return Row.RemoteVirtualServerID;
            }
            set
            {
                Row.RemoteVirtualServerID = value;
            }
        }

        public System.Guid PublishServerID {
            get { return Row.VirtualServerID; }
            set { Row.VirtualServerID=value; }
        }

        /// <summary>
        /// Read from the ConnectionString attribute of the Configuration XML the first time it is
        /// needed. An empty result is not cached, so each read tries the XML again. The setter
        /// writes both the field and the XML attribute, which rewrites Configuration.
        /// </summary>
        public virtual string ConnectionString
        {
            get
            {
                if (string.IsNullOrEmpty(_connectionString))
                {
                    _connectionString = retrieveSettingFromConfigurationXML<string>("ConnectionString");
                }
                return _connectionString;
            }
            set
            {
                _connectionString = value;
                updateSettingOnConfigurationXML<string>("ConnectionString", _connectionString);
            }
        }
        
        /// <summary>
        /// The setter trims before storing, so '  Hub ' is saved as 'Hub'. An all-blank name throws
        /// a ReplicatorException, and a null value throws from Trim.
        /// </summary>
        public string Name
        {
            get
            {
                return Row.Name;
            }
            set
            {
                value = value.Trim();
                if (value == string.Empty)
                {
                    throw new ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("CFGCONN_CONNECTION_NAME_NOT_SPECIFIED"));
                }
                Row.Name = value;
            }
        }

        /// <summary>
        /// Reading fills an empty column with the default type name, so a plain getter call changes
        /// the row. AssemblyName below does the same.
        /// </summary>
        public string TypeName
        {
            get
            {
                if (string.IsNullOrEmpty(Row.TypeName))
                {
                    Row.TypeName = Server.SERVER_SP_TYPE_NAME;
                }
                return Row.TypeName;
            }
            set
            {
                Row.TypeName = value;
            }
        }
        
        public string AssemblyName
        {
            get
            {
                if (string.IsNullOrEmpty(Row.AssemblyName))
                {
                    Row.AssemblyName = Server.SERVER_SP_ASSEMBLY_NAME;
                }
                return Row.AssemblyName;
            }
            set
            {
                Row.AssemblyName = value;
            }
        }

        /// <summary>
        /// The setter clears the parsed cache so that ConfigurationAsXml and the retrieve and
        /// update helpers see the new text.
        /// </summary>
        public string Configuration
        {
            get { return Row.Configuration; }
            set { Row.Configuration = value; _configurationAsXml = null; }
        }

        /// <summary>
        /// Parses Configuration and keeps the document's first child node, whose attributes hold
        /// the settings. Malformed XML is swallowed and leaves the result null. Setting reads then
        /// return default values, and the parse is tried again on every access.
        /// </summary>
        protected XmlNode ConfigurationAsXml
        {
            get
            {
                if (_configurationAsXml == null)
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(Configuration);
                        _configurationAsXml = doc.FirstChild;

                    }
                    catch (XmlException)
                    {
                    }
                }
                return _configurationAsXml;
            }
        }

        /// <summary>
        /// Reads the attribute SettingName from the configuration node and converts it to T. A
        /// missing node, a missing attribute or an empty value yields default(T). Nullable&lt;T&gt;
        /// is unwrapped first. Strings pass through, Guid uses its string constructor, enums go
        /// through Enum.Parse, and any other type goes through a public static Parse(string); a
        /// type with none of these stays default. For example, Port="8080" with T int? unwraps to
        /// int, calls int.Parse and returns 8080.
        /// </summary>
        protected T retrieveSettingFromConfigurationXML<T>(string SettingName)
        {
            T result = default(T);
            if (ConfigurationAsXml != null)
            {
                XmlAttribute attrib = ConfigurationAsXml.Attributes[SettingName];
                if (attrib != null && !string.IsNullOrEmpty(attrib.Value))
                {
                    Type tType = typeof(T);
                    try
                    {
                        // GetGenericTypeDefinition throws InvalidOperationException for
                        // non-generic types such as string or int. The empty catch lets those
                        // types go on unchanged.
                        if (tType.GetGenericTypeDefinition() == typeof(Nullable<>) && tType.GetGenericArguments().Length > 0)
                            tType = tType.GetGenericArguments()[0];
                    }
                    catch (InvalidOperationException ex) { }
                    if (tType == typeof(string))
                    {
                        result = (T)((object)attrib.Value);
                    }
                    else if (tType == typeof(Guid))
                    {
                        ConstructorInfo c = tType.GetConstructor(new Type[] { typeof(string) });
                        if (c != null)
                        {
                            result = (T)c.Invoke(new object[] { attrib.Value });
                        }
                    }
                    else if (tType.IsEnum)
                    {
                        // Enum.Parse here is case-sensitive and throws on a name it does not know;
                        // that exception reaches the caller.
                        result = (T)Enum.Parse(tType, attrib.Value);
                    }
                    else
                    {
                        //Try with parse
                        MethodInfo p = tType.GetMethod("Parse", new Type[] { typeof(string) });
                        if (p != null)
                        {
                            result = (T)p.Invoke(null, new object[] { attrib.Value });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Creates the attribute if it is absent, sets its value from ToString, and writes the
        /// whole node back through the Configuration setter, which also drops the parsed cache.
        /// Configuration must parse: when ConfigurationAsXml is null, the first line throws. A null
        /// SettingValue leaves an existing attribute unchanged and a new one empty.
        /// </summary>
        protected void updateSettingOnConfigurationXML<T>(string SettingName, T SettingValue)
        {
            XmlAttribute attrib = ConfigurationAsXml.Attributes[SettingName];
            if (attrib == null)
            {
                attrib = ConfigurationAsXml.OwnerDocument.CreateAttribute(SettingName);
                ConfigurationAsXml.Attributes.Append(attrib);
            }
            if (SettingValue != null)
            {
                attrib.Value = SettingValue.ToString();
            }
            this.Configuration = ConfigurationAsXml.OuterXml;
        }

        public virtual bool Hidden
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// True when the remote web application id equals this connection's own publishing server
        /// id, meaning the connection points back at the web application it belongs to.
        /// </summary>
        internal bool IsSameServer
        {
            get { return this.PublishServer.ID == RemoteVirtualServerID; }
        }

        /// <summary>
        /// Scans the local publishing servers for one whose RemoteID equals this connection's
        /// RemoteVirtualServerID and stops at the first match. ImportSettings uses the result to
        /// skip the connection test, and postUpdate uses it to skip admin-farm events.
        /// </summary>
        internal virtual bool IsSameFarm
        {
            get
            {
                bool result = false;
                foreach (PublishServer ets in Replicator.PublishServers)
                {
                    if (ets.RemoteID == RemoteVirtualServerID)
                    {
                        result = true;
                        break;
                    }
                }
                return result;
            }
        }

        public string URL
        {
            get
            {
                if (string.IsNullOrEmpty(_url))
                {
                    if (UseSecondaryUrl)
                    {
                        _url = SecondaryUrl;
                    }
                    else
                    {
                        _url = Protocol + "://" + Address;
                        if (Port != 80)
                        {
                            _url += ":" + Port;
                        }
                    }
                }
                return _url;
            }
        }

        public bool UseSecondaryUrl
        {
            get
            {
                return _useSecondaryUrl;
            }
            set
            {
                _useSecondaryUrl = value;
            }
        }

        public string GetServerRelativeUrlPath(string AbsoluteUrlPath)
        {
            string urlUpper = this.URL.ToUpper();
            if (!AbsoluteUrlPath.ToUpper().StartsWith(urlUpper))
                throw new ReplicatorException(ResourceText.GetString("ERR_NOT_AN_URL_FOR_THIS_SERVER"));
            return AbsoluteUrlPath.Substring(urlUpper.Length);
        }
        
        /// <summary>
        /// The display form of the endpoint. BITS and any mode not listed use URL, Gateway shows
        /// the mode name, Offline shows a resource message, and SFTP shows 'host:port' from the
        /// first transport, such as 'files:22', or '' when no host is set. The SFTP branch needs a
        /// first transport whose protocol configuration is an SFTP one; otherwise the index or the
        /// cast throws.
        /// </summary>
        public virtual string FullURL
        {
            get 
            {
                string url = String.Empty;

                switch (Transport)
                {
                    case TransportMode.BITS:
                        url = URL;
                        break;
                    case TransportMode.Gateway:
                        url = TransportMode.Gateway.ToString();
                        break;
                    case TransportMode.Offline:
                        url = Lorvevex.Replicator.Utilities.ResourceText.GetString("OFFLINE_CONNECTION_MESSAGE");
                        break;
                    case TransportMode.SFTP:
                        SFTPTransportProtocolConfiguration sftpconfig = (SFTPTransportProtocolConfiguration)Transports[0].ProtocolConfiguration;
                        url = sftpconfig.Host != null ? sftpconfig.Host.ToString() + ":" + sftpconfig.Port.ToString() : String.Empty;
                        break;
                    default:
                        url = URL;
                        break;
                }

                return url; 
            }
        }

        public string Address
        {
            get
            {
                return Row.Address;
            }
            set
            {
                Row.Address = value;
            }
        }

        public string Protocol
        {
            get
            {
                return Row.Protocol;
            }
            set
            {
                Row.Protocol = value;
            }
        }

        public int Port
        {
            get
            {
                return Row.Port;
            }
            set
            {
                Row.Port = value;
            }
        }

        public short MaxRetryCount
        {
            get
            {
                return Row.MaxRetryCount;
            }
            set
            {
                Row.MaxRetryCount = value;
            }
        }

        /// <summary>
        /// Rejects zero and negative values. When the setter throws, the row keeps its previous
        /// value.
        /// </summary>
        public short MaxRetryCountBeforePause
        {
            get
            {
                return Row.MaxRetryCountBeforePause;
            }
            set
            {
                if (value <= 0)
                {
                    throw new ReplicatorException(ResourceText.GetString("CFGCONN_INVALID_VALUE_FOR_RETRY_COUNT_BEFORE_PAUSE"));
                }
                else
                {
                    Row.MaxRetryCountBeforePause = value;
                }
            }
        }

        /// <summary>
        /// Must be positive, like the retry count above. PauseServer passes this value to the data
        /// layer when it pauses the connection.
        /// </summary>
        public short PauseDuration
        {
            get
            {
                return Row.PauseDuration;
            }
            set
            {
                if (value <= 0)
                {
                    throw new ReplicatorException(ResourceText.GetString("CFGCONN_INVALID_VALUE_FOR_PAUSE_DURATION"));
                }
                else
                {
                    Row.PauseDuration = value;
                }
            }
        }

        /// <summary>
        /// Kept in UTC. IsPaused compares it with DateTime.UtcNow, and the local-time variant below
        /// is the one used for display.
        /// </summary>
        public System.DateTime PauseRetriesUntilTime
        {
            get
            {
                return Row.PauseRetriesUntilTime;
            }
        }

        public System.DateTime PauseRetriesUntilInLocalTime
        {
            get { return this.PauseRetriesUntilTime.ToLocalTime(); }
        }

        public bool IsPaused
        {
            get { return System.DateTime.UtcNow < PauseRetriesUntilTime; }
        }

        /// <summary>
        /// Unlike IsAccessible, SFTP and FileCopy connections count as active here.
        /// clearOrphanedQueueItems marks orphans only on connections where this is false.
        /// </summary>
        public bool IsActiveTransportConnection
        {
            get { return ServerReplicationMode != ReplicationMode.FirewalledReceiver && Transport != TransportMode.Offline && Transport != TransportMode.Gateway; }
        }

        public ReplicationMode ServerReplicationMode
        {
            get
            {
                return (ReplicationMode)Row.ReplicationMode;
            }
            set
            {
                Row.ReplicationMode = (short)value;
            }
        }

        /// <summary>
        /// Loaded from the replicator's configuration database on first read and cached. Update and
        /// UpdateWithoutRemoteTest save it through Transports.update after the connection row.
        /// </summary>
        public TransportCollection Transports
        {
            get
            {
                try
                {
                    if (_transports == null)
                    {
                        _transports = new TransportCollection(this.Replicator, this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase, this);
                        _transports.Refresh();
                    }
                    return _transports;
                }
                catch (System.ApplicationException ex)
                {
                    System.Exception exInner = null;
                    if (ex.InnerException != null)
                    {
                        exInner = ex.InnerException;
                    }
                    throw new ReplicatorException(ex.Message, exInner);
                }
            }
        }

        /// <summary>
        /// Makes sure there is at least one transport, adding one whose mode matches Transport by
        /// number when there are none. It then copies connection fields onto the first transport
        /// and its protocol configuration. The protocol configuration must match the mode (SFTP,
        /// FileCopy, or BITS for everything else), or the cast throws InvalidCastException.
        /// </summary>
        public void GenerateTransport()
        {
            TransportConfiguration Transport = null;
            if (this.Transports.Count == 0)
            {
                // Row.Transport.ToString() gives the number, such as '3' for SFTP, and Enum.Parse
                // accepts numeric strings, so the mapping goes by value rather than by name.
                Brabefen.Replicator.Transports.Interfaces.TransportMode Mode = (Brabefen.Replicator.Transports.Interfaces.TransportMode)System.Enum.Parse(typeof(Brabefen.Replicator.Transports.Interfaces.TransportMode), Row.Transport.ToString());
                Transport = this.Transports.Add(Mode);
            }

            // The settings below go to the first transport in the collection, whether it was just
            // added or already there.
            Transport = this.Transports[0];
            Transport.Priority = Row.Priority;
            Transport.ExpectedSpeed = Row.ExpectedSpeed;
            Transport.ActualSpeed = Row.ActualSpeed;
            Transport.RemoteVirtualServerID = Row.RemoteVirtualServerID;

            switch(this.Transport)
            {
                // SFTP reuses connection columns for its own fields. SecondaryUsername becomes the
                // user name, Domain the import path, SecondaryUrl the put path, Username the
                // server user name, Password the server password, PassPhrase the server public
                // key, and SecondaryPassword the password. Editing those columns changes SFTP
                // behaviour once GenerateTransport runs.
                case TransportMode.SFTP:
                    SFTPTransportProtocolConfiguration SFTPProtocolConfiguration = (SFTPTransportProtocolConfiguration)Transport.ProtocolConfiguration;
                    SFTPProtocolConfiguration.UserName = Row.SecondaryUsername;
                    SFTPProtocolConfiguration.ServerPassword = this.Password;
                    SFTPProtocolConfiguration.ServerPublicKey = this.PassPhrase;
                    SFTPProtocolConfiguration.ImportPath = Row.Domain;
                    SFTPProtocolConfiguration.Host = Row.Address;
                    SFTPProtocolConfiguration.Port = Row.Port;
                    SFTPProtocolConfiguration.PutPath = Row.SecondaryUrl;
                    SFTPProtocolConfiguration.Password = this.SecondaryPassword;
                    SFTPProtocolConfiguration.ServerUserName = Row.Username;
                    break;
                case TransportMode.FileCopy:
                    FileCopyTransportProtocolConfiguration FCProtocolConfiguration= (FileCopyTransportProtocolConfiguration)Transport.ProtocolConfiguration;
                        FCProtocolConfiguration.Domain = Row.Domain;
                        FCProtocolConfiguration.UserName  = Row.Username;
                        FCProtocolConfiguration.Password = this.Password;
                    break;
                default:
                    BITSTransportProtocolConfiguration ProtocolConfiguration = (BITSTransportProtocolConfiguration)Transport.ProtocolConfiguration;
                    ProtocolConfiguration.Address = Row.Address;
                    ProtocolConfiguration.Port = Row.Port;
                    ProtocolConfiguration.Protocol = Row.Protocol;
                    ProtocolConfiguration.Domain = Row.Domain;
                    ProtocolConfiguration.UserName = Row.Username;
                    ProtocolConfiguration.Password = this.Password;
                    ProtocolConfiguration.PassPhrase = this.PassPhrase;
                    ProtocolConfiguration.Kerberos = Row.Kerberos;
                    // Firewalled receivers get no configuration or notification type on the
                    // transport, so CommunicationRequired reads false for them when this is the
                    // current transport.
                    if (ServerReplicationMode == ReplicationMode.FirewalledReceiver)
                    {
                        Transport.ConfigurationType = ConfigurationType.None;
                        Transport.NotificationType = NotificationType.None;
                    }
                    
                    break;
            }

            // Verbosity and TransportPriority are mapped by numeric value in the same way as the
            // mode, so both enum pairs must agree on their numbers.
            Transport.ProtocolConfiguration.VerbosityLevel = (Brabefen.Replicator.Transports.Interfaces.VerbosityLevel)System.Enum.Parse(typeof(Brabefen.Replicator.Transports.Interfaces.VerbosityLevel), Row.Verbosity.ToString());
            Transport.ProtocolConfiguration.TransportPriority = (Brabefen.Replicator.Transports.Interfaces.TransportPriority)System.Enum.Parse(typeof(Brabefen.Replicator.Transports.Interfaces.TransportPriority), Row.TransportPriority.ToString());
            Transport.ProtocolConfiguration.MaxRetryCount = Row.MaxRetryCount;

        }

        /// <summary>
        /// False when the current transport's notification type is None.
        /// Transports.CurrentTransport must resolve for this read to succeed.
        /// </summary>
        internal bool CommunicationRequired
        {
            get { return (!(Transports.CurrentTransport.NotificationType == NotificationType.None)); }
        }


        /// <summary>
        /// Row.Version holds the number that retrieveRemoteVirtualServerID writes. Empty or
        /// unparseable text falls back to WSS2 instead of throwing.
        /// </summary>
        public SharePointMajorVersion SharePointMajorVersion
        {
            get { 
                try
                {
                    return (SharePointMajorVersion)System.Enum.Parse(typeof(SharePointMajorVersion), Row.Version);
                }
                catch
                {
                    return SharePointMajorVersion.WSS2; 
                }
            }
        }

        public Transport.TransportPriority TransportPriority
        {
            get
            {
                if (_templateServer != null)
                {
                    return _templateServer.TransportPriority;
                }
                else
                {
                    return (Transport.TransportPriority)Row.TransportPriority;
                }
            }
            set
            {
                Row.TransportPriority = (Int16)value;
            }
        }

        public Int16 Status
        {
            get
            {
                return Row.Status;
            }
        }

        /// <summary>
        /// Template-aware like the other getters in this group. While a TemplateServer is set,
        /// reads return the template's value and the setter changes only this row, so a write is
        /// not visible through the getter until the template is removed.
        /// </summary>
        public bool EnableOutbound
        {
            get
            {
                if (_templateServer != null)
                {
                    return _templateServer.EnableOutbound;
                }
                else
                {
                    return Row.EnableOutbound;
                }
            }
            set
            {
                Row.EnableOutbound = value;
            }
        }

        public bool EnableInbound
        {
            get
            {
                if (_templateServer != null)
                {
                    return _templateServer.EnableInbound;
                }
                else
                {
                    return Row.EnableInbound;
                }
            }
            set
            {
                Row.EnableInbound = value;
            }
        }

        public bool CaptureEvents
        {
            get
            {
                if (_templateServer != null)
                {
                    return _templateServer.CaptureEvents;
                }
                else
                {
                    return Row.CaptureEvents;
                }
            }
            set
            {
                Row.CaptureEvents = value;
            }
        }

        public ServerConflictHandling ConflictProcessing
        {
            get
            {
                if (_templateServer != null)
                {
                    return _templateServer.ConflictProcessing;
                }
                else
                {
                    return (ServerConflictHandling)Row.ConflictProcessing;
                }
            }
            set
            {
                Row.ConflictProcessing = (short)value;
            }
        }

        public bool EmailOriginalUser
        {
            get
            {
                if (_templateServer != null)
                {
                    return _templateServer.EmailOriginalUser;
                }
                else
                {
                    return Row.EmailOriginalUser;
                }
            }
            set
            {
                Row.EmailOriginalUser = value;

            }
        }

        public bool EmailUpdateUser
        {
            get
            {
                if (_templateServer != null)
                {
                    return _templateServer.EmailUpdateUser;
                }
                else
                {
                    return Row.EmailUpdateUser;
                }
            }
            set
            {
                Row.EmailUpdateUser = value;
            }
        }

        public bool EmailSiteAdmins
        {
            get
            {
                if (_templateServer != null)
                {
                    return _templateServer.EmailSiteAdmins;
                }
                else
                {
                    return Row.EmailSiteAdmins;
                }
            }
            set
            {
                Row.EmailSiteAdmins = value;

            }
        }

        public bool EmailSpecificUsers
        {
            get
            {
                if (_templateServer != null)
                {
                    return _templateServer.EmailSpecificUsers;
                }
                else
                {
                    return Row.EmailSpecificUsers;
                }
            }
            set
            {
                Row.EmailSpecificUsers = value;
            }
        }

        public string EmailSpecificUsersEmailAddresses
        {
            get
            {
                if (_templateServer != null)
                {
                    return _templateServer.EmailSpecificUsersEmailAddresses;
                }
                else
                {
                    return Row.EmailSpecificUsersEmailAddresses;
                }
            }
            set
            {
                if (value.Length > 0)
                {
                    string[] emailAddresses = value.Split(';');
                    foreach (string emailAddress in emailAddresses)
                    {
                        isValidEmailAddress(emailAddress);
                    }
                }
                Row.EmailSpecificUsersEmailAddresses = value;
            }
        }

        private static bool isValidEmailAddress(string sEmail)
        {
            if (sEmail == null)
            {
                throw new ReplicatorException(ResourceText.GetString("ERR_INVALID_EMAIL_ADDRESS", sEmail), false, false);
            }

            int firstAtSymbol = sEmail.IndexOf('@');
            int lastAtSymbol = sEmail.LastIndexOf('@');

            if ((firstAtSymbol > 0) && (lastAtSymbol == firstAtSymbol) && (firstAtSymbol < (sEmail.Length - 1)))
            {
                return Regex.IsMatch(sEmail, @"(\w+)@(\w+)\.(\w+)");
            }

            throw new ReplicatorException(ResourceText.GetString("ERR_INVALID_EMAIL_ADDRESS", sEmail), false, false);
        }

        public System.DateTime LastProcessTime
        {
            get
            {
                return Row.LastProcessTime;
            }
        }

        public System.DateTime LastPackageProcessingTime
        {
            get
            {
                return Row.LastPackageProcessingTime;
            }
        }

        /// <summary>
        /// Stamps local time on the in-memory row and also calls the data layer with the publishing
        /// server id and connection id. The using block disposes the data-access object afterwards.
        /// </summary>
        protected void updateProcessTime()
        {
            Row.LastProcessTime = System.DateTime.Now;
            ServersDAL serversDAL = new ServersDAL(parentCollection.Replicator, parentDatabaseCollection.ReplicatorDatabase);
            using (serversDAL)
            {
                serversDAL.UpdateServerProcessingTime(this.PublishServerID, this.ServerID);
            }
        }

        public bool Kerberos
        {
            get { return Row.Kerberos; }
            set { Row.Kerberos = value; }
        }

        public bool IgnoreRemoteServerValidation
        {
            get { return Row.IgnoreRemoteServerValidation; }
			set 
			{
				Row.IgnoreRemoteServerValidation = value;
				if (value) 
				{
					this.setServerCertificateValidationCallBackOverride();
				}
			}

        }
        
        public string Domain
        {
            get
            {
                return Row.Domain;
            }
            set
            {
                Row.Domain = value;
            }
        }

        public string UserName
        {
            get
            {
                return Row.Username;
            }
            set
            {
                Row.Username = value;
            }
        }

        /// <summary>
        /// Decrypts the stored password to test it, so an empty decrypted result counts as not set.
        /// </summary>
        public bool PasswordIsSet
        {
            get
            {
                bool result = false;
                if (!string.IsNullOrEmpty(Password))
                {
                    result = true;
                }
                return result;
            }
        }
        // This method was created to support the console app Lorvevex.Replicator.CLI and may need to have additional verification around it.
        public string GetPassword()
        {
            return Password;
        }

        /// <summary>
        /// Stored encrypted in the row and decrypted on every read. The getter is internal, so code
        /// outside the assembly can set the password through this property but not read it.
        /// </summary>
        public string Password
        {
            internal get
            {
                return Lorvevex.Replicator.Utilities.Security.DecryptMessage(Row.Password);
            }
            set
            {
                Row.Password = Lorvevex.Replicator.Utilities.Security.EncryptMessage(value);
            }
        }

        public string SecondaryUrl
        {
            get
            {
                return Row.SecondaryUrl;
            }
            set
            {
                Row.SecondaryUrl = value;
            }
        }

        public string SecondaryUsername
        {
            get
            {
                return Row.SecondaryUsername;
            }
            set
            {
                Row.SecondaryUsername = value;
            }
        }

        public bool SecondaryPasswordIsSet
        {
            get
            {
                bool result = false;
                if (!string.IsNullOrEmpty(SecondaryPassword))
                {
                    result = true;
                }
                return result;
            }
        }

        /// <summary>
        /// Encrypted in the row like Password. GenerateTransport also uses it as the SFTP password.
        /// </summary>
        public string SecondaryPassword
        {
            internal get
            {
                return Lorvevex.Replicator.Utilities.Security.DecryptMessage(Row.SecondaryPassword);
            }
            set
            {
                Row.SecondaryPassword = Lorvevex.Replicator.Utilities.Security.EncryptMessage(value);
            }
        }

        /// <summary>
        /// Probed once through determineBaseUrl and then cached. The probe can make up to two
        /// remote calls, so the first read of any URL property built on it may be slow.
        /// </summary>
        public string BaseUrl
        {
            get
            {
                if (string.IsNullOrEmpty(_baseUrl))
                {
                    _baseUrl = determineBaseUrl();
                }
                return _baseUrl;
            }
        }

        protected virtual string determineBaseUrl(bool UseSecondaryUrl=false)
        {
            string baseUrl = string.Empty;
            if (IsAccessible)
            {
                ReplicationHandler rh = new ReplicationHandler();
                rh.PreAuthenticate = true;
                rh.Proxy = WebProxy.GetDefaultProxy();
                rh.Proxy.Credentials = CredentialCache.DefaultCredentials;
                ICredentials credentials = null;
                string userName = this.UserName;
                string password = this.Password;
                string domain = this.Domain;
                if (this.UseSecondaryUrl || UseSecondaryUrl)
                {
                    password = this.SecondaryPassword;
                    string[] userNameDomainSplit = SecondaryUsername.Split('\\');
                    if (userNameDomainSplit.Length > 1)
                    {
                        domain = userNameDomainSplit[0];
                        userName = userNameDomainSplit[1];
                    }
                    else
                    {
                        userName = SecondaryUsername;
                        domain = string.Empty;
                    }
                }
                if (userName.Length > 0)
                {
                    if (domain.Length == 0)
                    {
                        credentials = new NetworkCredential(userName, password);
                    }
                    else
                    {
                        credentials = new NetworkCredential(userName, password, domain);
                    }
                }
                else
                {
                    credentials = CredentialCache.DefaultCredentials;
                }

                if(UseSecondaryUrl && Kerberos)
                {
                    CredentialCache SecondaryURLCredCache = new CredentialCache();
                    var uriBuilder = new UriBuilder(_replicationHandler.Url);

                    Uri uri = new Uri(_replicationHandler.Url);


                    SecondaryURLCredCache.Add(uri, "NTLM", (NetworkCredential)credentials);
                    SecondaryURLCredCache.Add(uri, "Negotiate", CredentialCache.DefaultCredentials.GetCredential(uri, "Negotiate"));
                    SecondaryURLCredCache.Add(uri, "Kerberos", CredentialCache.DefaultCredentials.GetCredential(uri, "Kerberos"));
                }


                rh.Credentials = credentials;
                rh.Timeout = this.Replicator.Settings.GeneralSettings.WebServiceTimeout;
                rh.Url = this.URL + LORVEVEX_BASE_URL_PREFIX + "/Replicator/ReplicationHandler.asmx";
                try
                {
                    rh.TestRemoteConnection(false); ;
                    baseUrl = LORVEVEX_BASE_URL_PREFIX;
                }
                catch(Exception ex)
                {
                    //do nothing;
                }

                if (string.IsNullOrEmpty(baseUrl))
                {
                    rh.Url = this.URL + BRABEFEN_BASE_URL_PREFIX + "/Replicator/ReplicationHandler.asmx";
                    try
                    {
                        rh.TestRemoteConnection(false);
                        baseUrl = BRABEFEN_BASE_URL_PREFIX;
                    }
                    catch (Exception ex)
                    {
                        //Do nothing.
                    }
                }
            }
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = LORVEVEX_BASE_URL_PREFIX;
            }
            return baseUrl;
        }

        public virtual string DetermineRemoteUrlForPackage(string Version, string PackageDirection, System.Guid PackageID, System.Guid QueueItemID)
        {
            if (this.Transport == TransportMode.SFTP || this.Transport == TransportMode.Offline || this.Transport == TransportMode.Gateway || this is ApplyAdaptiveServer)
            {
                return string.Empty;
            }
            return String.Format("{0}{1}/Replicator/{2}/ReplicationPackageDetails.aspx?Direction={3}&{4}", this.URL, this.BaseUrl, Version, PackageDirection, PackageID != System.Guid.Empty ? String.Format("PackageID={0}", PackageID) : String.Format("QueueItemID={0}", QueueItemID));
        }
        
        /// <summary>
        /// The Export, Import, ReplicationHandler and AdaptiveHandler URLs each join URL, BaseUrl
        /// and a fixed path, so reading any of them may trigger the base-URL probe.
        /// </summary>
        public string ExportUrl
        {
            get
            {
                return this.URL + this.BaseUrl + "/Replicator/Export";
            }
        }

        public string ImportUrl
        {
            get
            {
                return this.URL + this.BaseUrl + "/Replicator/Import";
            }
        }

        public string ReplicationHandlerUrl
        {
            get
            {
                return this.URL + this.BaseUrl + "/Replicator/ReplicationHandler.asmx";
            }
        }
        
        internal string AdaptiveHandlerUrl
        {
            get
            {
                return this.URL + this.BaseUrl + "/Replicator/AdaptiveHandler.asmx";
            }
        }
        
        public CompressionScheme Compression
        {
            get
            {
                if (this.ServerReplicationMode == ReplicationMode.FirewalledSender || this.ServerReplicationMode == ReplicationMode.FirewalledReceiver)
                {
                    //always force zip compression for firewalled servers... no sense in trying to RDC when we have to mail the packages anyway.
                    return CompressionScheme.Zip;
                }
                if (_templateServer != null)
                {
                    return _templateServer.Compression;
                }
                else
                {
                    return (CompressionScheme)Row.CompressionScheme;
                }
            }
            set
            {
                Row.CompressionScheme = (short)value;
            }
        }

        public VerbosityLevel Verbosity
        {
            get
            {
                return (VerbosityLevel)Row.Verbosity;
            }
            set
            {
                Row.Verbosity = (short)value;
            }
        }

        public int Priority
        {
            get
            {
                return Row.Priority;
            }
            set
            {
                Row.Priority = value;
            }
        }

        public int ExpectedSpeed
        {
            get
            {
                return Row.ExpectedSpeed;
            }
            set
            {
                Row.ExpectedSpeed = value;
            }
        }

        public int ActualSpeed
        {
            get
            {
                return Row.ActualSpeed;
            }
            set
            {
                Row.ActualSpeed = value;
            }
        }

        /// <summary>
        /// Uses the measured speed when it is non-zero and the configured one otherwise. For
        /// example, ActualSpeed 0 with ExpectedSpeed 512 gives 512, and ActualSpeed 300 gives 300.
        /// </summary>
        public int Speed
        {
            get
            {
                if (Row.ActualSpeed == 0)
                {
                    return Row.ExpectedSpeed;
                }
                else
                {
                    return Row.ActualSpeed;
                }
            }
        }

        /// <summary>
        /// Translates the connection's conflict policy into a result. A policy value outside the
        /// three handled cases gives GenerateConflict.
        /// </summary>
        public ConflictResult ApplyConflictRules(ReplicationPackageEvent Event)
        {
            ConflictResult cr = ConflictResult.GenerateConflict;
            switch (ConflictProcessing)
            {
                case ServerConflictHandling.GenerateConflict:
                    cr = ConflictResult.GenerateConflict;
                    break;
                case ServerConflictHandling.ApplyEvent:
                    cr = ConflictResult.ApplyEvent;
                    break;
                case ServerConflictHandling.SkipEvent:
                    cr = ConflictResult.SkipEvent;
                    break;
            }
            return cr;
        }

        /// <summary>
        /// Returns false instead of throwing when AddTo fails, so one bad recipient does not stop
        /// the others from being added.
        /// </summary>
        private bool addUserToEmail(Email EMail, ReplicatorUserEntity User)
        {
            bool result = false;
            try
            {
                EMail.AddTo(User.DisplayName, User.EmailAddress);
                result = true;
            }
            catch { }
            return result;
        }
        /// <summary>
        /// Uses the address itself as the display name.
        /// </summary>
        private bool addUserToEmail(Email EMail, string EmailAddress)
        {
            bool result = false;
            try
            {
                EMail.AddTo(EmailAddress, EmailAddress);
                result = true;
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Builds an alert for the enabled recipient groups: the item updater, the item owner, the
        /// site admins (the web's admins when a web is available, otherwise the site owner) and the
        /// listed addresses. The sender is the publishing server's mail-from address, else the site
        /// owner's email, else a fixed no-reply address. Returns null when no recipient could be
        /// added, which includes all email options being off and an exception before any recipient
        /// was added; callers send nothing on null.
        /// </summary>
        protected internal Email createEmail(ReplicationPackageEvent Event, ReplicatorSiteEntity Site, ReplicatorWebEntity Web)
        {
            bool bHasRecipients = false;

            Email EMail = new Email(this.PublishServer);
            try
            {
                if (EmailOriginalUser || EmailUpdateUser || EmailSiteAdmins || EmailSpecificUsers)
                {
                    string sFrom = string.Empty;
                    sFrom = this.PublishServer.MailFromAddress;
                    if (sFrom.Length == 0)
                    {
                        try
                        {
                            sFrom = Site.GetSPSite().Owner.Email;
                        }
                        catch { }
                    }
                    if (sFrom.Length == 0)
                    {
                        sFrom = "Replicator@noreply.local";
                    }

                    EMail.From = sFrom;

                    if (EmailUpdateUser)
                    {
                        ReplicatorUserEntity userTo = new ReplicatorUserEntity();
                        userTo.SetSPUser(Site, Event.ItemUpdater);
                        // The |= keeps the flag true once any add has succeeded.
                        bHasRecipients |= addUserToEmail(EMail, userTo);
                    }

                    if (EmailOriginalUser)
                    {
                        ReplicatorUserEntity userTo = new ReplicatorUserEntity();
                        userTo.SetSPUser(Site, Event.ItemOwner);
                        bHasRecipients |= addUserToEmail(EMail, userTo);
                    }

                    if (EmailSiteAdmins)
                    {
                        if (Web != null && Web.GetSPWeb() != null)
                        {
                            List<ReplicatorUserEntity> admins = Web.GetSiteAdmins();
                            if (admins != null)
                                foreach (ReplicatorUserEntity admin in admins)
                                {
                                    bHasRecipients |= addUserToEmail(EMail, admin);
                                }
                        }
                        else if (Site.GetSPSite() != null)
                        {
                            ReplicatorUserEntity OwnerUser = new ReplicatorUserEntity();
                            OwnerUser.SetSPUser(Site, Site.GetSPSite().Owner);
                            bHasRecipients |= addUserToEmail(EMail, OwnerUser);
                        }
                    }

                    if (EmailSpecificUsers)
                    {
                        string[] users = EmailSpecificUsersEmailAddresses.Split(';');
                        foreach (string address in users)
                        {
                            bHasRecipients |= addUserToEmail(EMail, address);
                        }
                    }
                }
            }
            catch { }

            if (!bHasRecipients)
            {
                EMail = null;
            }

            return EMail;
        }
        
        /// <summary>
        /// Emails the status message and conflict details of a resolved conflict, and logs an error
        /// entry when Send reports failure. Site and Web are cast to the replicator entity types
        /// inside the try, so any exception, including a failed cast, is swallowed. The
        /// informational log entry at the end is written whether or not an email went out.
        /// </summary>
        public void ProcessConflictResolution(ReplicationPackageEvent Event, Site Site, Web Web)
        {
            try
            {
                Email EMail = createEmail(Event, (ReplicatorSiteEntity)Site, (ReplicatorWebEntity)Web);

                if (EMail != null)
                {
                    string sWebTitle = string.Empty;
                    string sWebUrl = string.Empty;
                    if (Web != null)
                    {
                        sWebTitle = Web.SPWeb.Title;
                        sWebUrl = Web.SPWeb.Url;
                    }
                    else
                    {
                        sWebTitle = string.Empty;
                        sWebUrl = Site.Url;
                    }

                    EMail.Subject = ResourceText.GetString("LISTITEM_CONFLICT_RESOLVED_SUBJECT", sWebTitle, sWebUrl);
                    string sBody = Event.StatusMessage;
                    sBody = sBody + System.Environment.NewLine + System.Environment.NewLine;
                    sBody = sBody + Event.ConflictDetails;
                    // CRLF line breaks become <br> because the body is sent as HTML.
                    sBody = sBody.Replace("\r\n", "<br>");
                    EMail.SetHtmlBody(sBody);
                    bool bSendMsg = EMail.Send();
                    if (!bSendMsg)
                    {
                        ReplicatorException.LogException(ResourceText.GetString("CONFLICT_ALERT"), ResourceText.GetString("COULD_NOT_SEND_CONFLICT_EMAILS_PLZ_VERIFY_WEB_APP_EMAIL_SETTINGS"), ReplicatorException.Level.Error, true);
                    }
                }
            }
            catch
            {}
            ReplicatorException.LogException(ResourceText.GetString("CONFLICT_ALERT"), Event.StatusMessage, ReplicatorException.Level.Information, true);
        }

        /// <summary>
        /// Sends the alert that matches the conflict result. GenerateConflict mails accept and
        /// reject links built from the web URL, the current queue item id and the event id;
        /// ApplyEvent and SkipEvent mail an auto-accepted or auto-rejected notice. Web must not be
        /// null, because its URL is read unconditionally. Any failure is logged as an
        /// email-settings error instead of being thrown, and an informational entry is logged in
        /// every case.
        /// </summary>
        public void ProcessConflict(ConflictResult ConflictResult, ReplicationPackageEvent Event, ReplicatorSiteEntity Site, ReplicatorWebEntity Web)
        {
            try
            {
                Email EMail = createEmail(Event, Site, Web);

                if (EMail != null)
                {
                    string webUrl = string.Empty;
                    if (Web.GetSPWeb() != null)
                    {
                        webUrl = Web.GetSPWeb().Url;
                    }
                    else
                    {
                        webUrl = Web.Url;
                    }

                    string sBody = string.Empty;
                    switch (ConflictResult)
                    {
                        case ConflictResult.GenerateConflict:
                            EMail.Subject = ResourceText.GetString("REP_CONFLICT", webUrl);
                            string urlAccept = string.Empty;
                            string urlReject = string.Empty;
                            // The resource for the link format is chosen by the local SharePoint
                            // major version. WSS30 and MSF40 have their own keys, and any other
                            // version uses the WSS15 keys.
                            if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
                            {
                                urlAccept = ResourceText.GetString("CONFLICT_ACCEPT_URL_WSS30", webUrl, Event.ReplicationPackage.CurrentPackageConnection.QueueItem.ID, Event.EventID);
                                urlReject = ResourceText.GetString("CONFLICT_REJECT_URL_WSS30", webUrl, Event.ReplicationPackage.CurrentPackageConnection.QueueItem.ID, Event.EventID);
                            }
                            else if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.MSF40)
                            {
	                                urlAccept = ResourceText.GetString("CONFLICT_ACCEPT_URL_WSS40", webUrl, Event.ReplicationPackage.CurrentPackageConnection.QueueItem.ID, Event.EventID);
	                                urlReject = ResourceText.GetString("CONFLICT_REJECT_URL_WSS40", webUrl, Event.ReplicationPackage.CurrentPackageConnection.QueueItem.ID, Event.EventID);
                            }
                            else
                            {
                                urlAccept = ResourceText.GetString("CONFLICT_ACCEPT_URL_WSS15", webUrl, Event.ReplicationPackage.CurrentPackageConnection.QueueItem.ID, Event.EventID);
                                urlReject = ResourceText.GetString("CONFLICT_REJECT_URL_WSS15", webUrl, Event.ReplicationPackage.CurrentPackageConnection.QueueItem.ID, Event.EventID);
                            }
                            sBody = ResourceText.GetString("CONFLICT_ACCEPT_REJECT_THE_NEW_ITEM", Event.ConflictDetails, urlAccept, urlReject);
                            break;
                        case ConflictResult.ApplyEvent:
                            EMail.Subject = ResourceText.GetString("REP_CONFLICT_AUTO_ACCEPT_SUBJECT", webUrl);
                            sBody = ResourceText.GetString("CONFLICT_AUTO_ACCEPT_ITEM", Event.ConflictDetails);
                            break;
                        case ConflictResult.SkipEvent:
                            EMail.Subject = ResourceText.GetString("REP_CONFLICT_AUTO_REJECT_SUBJECT", webUrl);
                            sBody = ResourceText.GetString("CONFLICT_AUTO_REJECT_ITEM", Event.ConflictDetails);
                            break;
                        default: break;
                    }
                    // A result outside the three cases leaves the subject unset and the body empty
                    // before sending.
                    sBody = sBody.Replace("\r\n", "<br>");
                    EMail.SetHtmlBody(sBody);
                    bool bSendMsg = EMail.Send();
                    if (!bSendMsg)
                    {
                        ReplicatorException.LogException(ResourceText.GetString("CONFLICT_ALERT"), ResourceText.GetString("COULD_NOT_SEND_CONFLICT_EMAILS_PLZ_VERIFY_VS_EMAIL_SETTINGS"), ReplicatorException.Level.Error, true);
                    }
                }
            }
            catch
            {
                ReplicatorException.LogException(ResourceText.GetString("CONFLICT_ALERT"), ResourceText.GetString("COULD_NOT_SEND_CONFLICT_EMAILS_PLZ_VERIFY_VS_EMAIL_SETTINGS"), ReplicatorException.Level.Error, true);
            }
            ReplicatorException.LogException(ResourceText.GetString("CONFLICT_ALERT"), Event.StatusMessage, ReplicatorException.Level.Information, true);
        }

        /// <summary>
        /// Stored as int and exposed as uint. In an unchecked context a negative stored value
        /// wraps, so -1 reads as 4294967295.
        /// </summary>
        public uint RDCVersion
        {
            get
            {
                return (uint)Row.RDCVersion;
            }
            set
            {
                Row.RDCVersion = (int)value;
            }
        }

        /// <summary>
        /// Parses the stored text on every read, so an empty or malformed column makes the Version
        /// constructor throw. UpdateWithoutRemoteTest compares the result against new Version(),
        /// which is 0.0.
        /// </summary>
        public System.Version ReplicatorVersion
        {
            get { return new System.Version(Row.ReplicatorVersion); }
            set { Row.ReplicatorVersion = value.ToString(); }
        }

        /// <summary>
        /// Every container type except ManagedPath.
        /// </summary>
        public virtual Brabefen.Entities.LogicalContainerType SupportedContainerTypes
        {
            get { return (Brabefen.Entities.LogicalContainerType.All & ~Brabefen.Entities.LogicalContainerType.ManagedPath); }
        }

        public float RDCSizeThreshold
        {
            get { 
                if (_templateServer != null)
                {
                    return _templateServer.RDCSizeThreshold;
                }
                else
                {
                    return Row.RDCSizeThreshold;
                }
            }
            set { Row.RDCSizeThreshold = value; }
        }

        private System.Guid retrieveRemoteVirtualServerID()
        {
            ReplicationHandler rh = GetReplicationHandler();
            System.Guid RemoteVirtualServerID = System.Guid.Empty;
            try
            {
                parentCollection.Replicator.Impersonator.ImpersonateAdmin();
                string replVersion = null;
                SharePointMajorVersion wssVersion = SharePointMajorVersion.WSS4;
                uint rdcVersion = 0;
                bool wss3Version = false;
                try
                {
                    RemoteVirtualServerID = rh.GetVirtualServerDetails(PublishServer.RemoteID, PublishServer.Description, PublishServer.Url, ServerReplicationMode, out wssVersion, out rdcVersion, out replVersion, this.PassPhrase);
                    // wss3Version marks that the newer call succeeded. It stays false after a SOAP
                    // fault other than InvalidKey, so the older overload is tried next.
                    wss3Version=true;
                }
                catch (SoapException soapEx)
                {
                    SoapExceptionHelper soapExceptionHelper = new SoapExceptionHelper(soapEx);
					if (soapExceptionHelper.ErrorNumber == ReplicatorException.ErrorNumber.InvalidKey)
					{
						soapExceptionHelper.ThrowReplicatorException(false);
					}
                }
                if (!wss3Version)
                {
                    RemoteVirtualServerID = rh.GetVirtualServerDetails(PublishServer.RemoteID, PublishServer.Description, PublishServer.Url, ServerReplicationMode, out wssVersion, out rdcVersion);
                    replVersion = "3.0.0.0";
                }

                // The SharePoint version is saved as its number, which SharePointMajorVersion
                // parses back.
                Row.Version = ((int)wssVersion).ToString();
                Row.RDCVersion = (int)rdcVersion;
                Row.ReplicatorVersion = replVersion;
            }
            catch (WebException webEx)
            {
                string exMessage = string.Empty;
                // An HTTP 401 adds a hint about possible authorisation causes. Proxy details are
                // appended after that, and a failing cast or lookup there is ignored so the web
                // error is still reported.
                if (webEx.Response != null && ((System.Net.HttpWebResponse)(webEx.Response)).StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    exMessage += ResourceText.GetString("UNABLE_TO_CONNECT_REMOTE_WEB_APP_POSSIBLE_UNAUTHORIZED_W_SOLUTIONS");
                }
                try
                {
                    WebProxy p = (WebProxy)rh.Proxy;
                    exMessage += ResourceText.GetString("PROXY_SERVER", p.Address);
                    exMessage += ResourceText.GetString("PROXY_IS_BYPASSED", p.IsBypassed(new System.Uri(rh.Url)));
                }
                catch { }
                exMessage += processWebException(webEx);
                throw new ReplicatorException(exMessage);
            }
            catch (SoapException soapex)
            {
                SoapExceptionHelper soapExceptionHelper = new SoapExceptionHelper(soapex);
                string exMessage = string.Format("{0} '{1}'", Lorvevex.Replicator.Utilities.ResourceText.GetString("ERROR_FROM_TARGET"), soapExceptionHelper.Message);
                throw new ReplicatorException(exMessage);
            }
            catch (System.InvalidOperationException ex)
            {
                throw new ReplicatorException(ResourceText.GetString("REMOTE_SERV_DOES_NOT_APPEAR_TO_HAVE_REP_INSTALLED"));
            }
            finally
            {
                this.Replicator.Impersonator.RevertToPreviousIdentity();
            }
            return RemoteVirtualServerID;
        }

        /// <summary>
        /// Asks the remote side for a replication report. It first tries the seven-argument call
        /// with the folder options, and when that throws anything, it tries the five-argument call.
        /// A round where both calls fail starts another round with no delay. After the sixth failed
        /// round (retryCount 0 to 5), the error from the five-argument call is thrown, so at most
        /// twelve remote calls are made.
        /// </summary>
        public ReplicationReport BuildReplicationReport(string SiteURL, System.Guid SiteID, System.Guid WebID, System.Guid ReplicationObjectID, string ListName, string ListRelativeURL, bool OnlySpecifiedFolder)
        {
            ReplicationHandler rh = GetReplicationHandler();
            int retryCount = 0;
            ReplicationReport report;
            System.Exception exFinal;
            while (true)
            {
                exFinal = null;

                try
                {
                    report = rh.BuildReplicationReport(SiteURL, SiteID, WebID, ReplicationObjectID, ListName, ListRelativeURL, OnlySpecifiedFolder);
                }
                catch (WebException webEx)
                {
                    exFinal = new ReplicatorException(processWebException(webEx));
                    goto errOccurred;
                }
                catch (SoapException soapex)
                {
                    SoapExceptionHelper soapExceptionHelper = new SoapExceptionHelper(soapex);
                    string exMessage = soapExceptionHelper.Message;
                    // The standard .NET null-reference text coming back from the remote side is
                    // reported as the remote side appearing to run a different replicator version.
                    if (exMessage == "Object reference not set to an instance of an object.")
                    {
                        exMessage = Lorvevex.Replicator.Utilities.ResourceText.GetString("REMOTE_SERV_APPEARS_TO_HAVE_DIFFERENT_VER_OF_REP");
                    }
                    exFinal = new ReplicatorException(exMessage);
                    goto errOccurred;
                }
                catch (System.InvalidOperationException ex)
                {
                    exFinal = new ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("REMOTE_SERV_DOES_NOT_APPEAR_TO_HAVE_REP_INSTALLED"));
                    goto errOccurred;
                }
                catch (System.Exception ex)
                {
                    exFinal = ex;
                    goto errOccurred;
                }
                break;

            errOccurred:

                try
                {
                    report = rh.BuildReplicationReport(SiteURL, SiteID, WebID, ReplicationObjectID, ListName);
                }
                catch (WebException webEx)
                {
                    exFinal = new ReplicatorException(processWebException(webEx));
                    goto errorOccured2;
                }
                catch (SoapException soapex)
                {
                    SoapExceptionHelper soapExceptionHelper = new SoapExceptionHelper(soapex);
                    string exMessage = soapExceptionHelper.Message;
                    if (exMessage == "Object reference not set to an instance of an object.")
                    {
                        exMessage = Lorvevex.Replicator.Utilities.ResourceText.GetString("REMOTE_SERV_APPEARS_TO_HAVE_DIFFERENT_VER_OF_REP");
                    }
                    exFinal = new ReplicatorException(exMessage);
                    goto errorOccured2;
                }
                catch (System.InvalidOperationException ex)
                {
                    exFinal = new ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("REMOTE_SERV_DOES_NOT_APPEAR_TO_HAVE_REP_INSTALLED"));
                    goto errorOccured2;
                }
                catch (System.Exception ex)
                {
                    exFinal = ex;
                    goto errorOccured2;
                }
                break;

            errorOccured2:

                if (retryCount == 5)
                {
                    throw exFinal;
                }
                retryCount++;
            }
            return report;
        }
        
        /// <summary>
        /// Polls the remote handler for packages announced to this publishing server and makes sure
        /// each remote outbound package exists locally as an inbound package with a connection for
        /// this server. Missing packages are created in the Built state and saved, and a missing
        /// replication map produces an error package instead. The package connection is then added
        /// as Received/Completed, or as Invalid/Error when the package's local status is Error, and
        /// saved.
        /// </summary>
        public void CheckForNewInboundReplicationPackages()
        {
            PackageInfo[] NotifiedPackages = null;
            
            ReplicationHandler rh = GetReplicationHandler();
            try
            {
                NotifiedPackages = rh.CheckForNewReplicationPackages(PublishServer.RemoteID);
            }
            catch (WebException webEx)
            {
                throw new ReplicatorException(processWebException(webEx));
            }
            catch (SoapException soapex)
            {
                SoapExceptionHelper soapExceptionHelper = new SoapExceptionHelper(soapex);
                throw new ReplicatorException(soapExceptionHelper.Message);
            }
            catch (System.InvalidOperationException ex)
            {
                throw new ReplicatorException(ResourceText.GetString("REMOTE_SERV_DOES_NOT_APPEAR_TO_HAVE_REP_INSTALLED"));
            }

            foreach (PackageInfo pi in NotifiedPackages)
            {
                string exMessage = string.Empty;
                ReplicationQueueItem QueueItem = null;
                switch (pi.Direction)
                {
                    case ReplicationDirection.Outbound:
                        IReplicationPackage package = null;
                        PackageConnection myPackageConnection = null;

                        // Adaptive packages are keyed by their package id and others by the remote
                        // queue item id. The same value is used when the local package is created.
                        System.Guid searchID = pi.Adaptive ? pi.ID : pi.QueueItemID;

                        try
                        {
                            package = PublishServer.ReplicationPackages[searchID];
                        }
                        catch (System.Collections.Generic.KeyNotFoundException ex) { }
                        
                        if (package == null)
                        {
                            // An unknown classification id falls back to the publishing server's
                            // default classification.
                            Classification classification = null;
                            try
                            {
                                classification = this.PublishServer.Classifications[pi.ClassificationId];
                            }
                            catch
                            {
                                classification = this.PublishServer.Classifications.DefaultClassification;
                            }

                            List<Server> servers = new List<Server>();
                            servers.Add(this);
                            string thisSequenceKey = pi.PackageSequenceKey;
                            long thisSequenceNumber = pi.PackageSequenceNumber;
                            // When the remote side sends no sequence key, one is built from the
                            // remote id, the site id and the classification's queue number, then
                            // uppercased. For example, remote r, site s and queue 2 give the
                            // upper-cased text of r followed by s and then '2'. The sequence
                            // number is then set to long.MinValue.
                            if (string.IsNullOrEmpty(pi.PackageSequenceKey))
                            {
                                thisSequenceKey = string.Format("{0}{1}{2}", RemoteVirtualServerID, pi.SiteID.ToString(), classification.QueueNumber).ToUpper();
                                thisSequenceNumber = long.MinValue;
                            }

                            try
                            {
                                bool bDestinationIsSet = !pi.Adaptive;
                                package = PublishServer.ReplicationPackages.Add(PublishServer, searchID, ReplicationDirection.Inbound, PackageState.Built, servers, bDestinationIsSet, pi.SiteID, RemoteVirtualServerID, thisSequenceKey, thisSequenceNumber, classification, pi.Adaptive, true, -1, false);
                                package.Destination = pi.DestinationURL;
                                package.RepositoryId = pi.RepositoryId;
                                package.FamilyId = pi.FamilyId;

                            }
                            catch (ReplicatorException repEx)
                            {
                                // Only a missing replication map becomes an error package. Other
                                // errors are logged and leave package null, so no connection is
                                // created for that entry.
                                if (repEx.Number == ReplicatorException.ErrorNumber.CouldNotFindReplicationMap)
                                {
                                    exMessage = repEx.Message;
                                    package = PublishServer.ReplicationPackages.addErrorPackage(PublishServer, searchID, RemoteVirtualServerID, thisSequenceKey, thisSequenceNumber);
                                }
                                else
                                {
                                    ReplicatorException.LogException(repEx, "CheckForNewInboundReplicationPackages");
                                }
                            }
                            if (package != null)
                            {
                                package.Update();
                            }
                        }
                        else
                        {
                            myPackageConnection = ((ReplicationPackage)package).PackageConnections.GetByServerId(ServerID);
                        }

                        if (package != null)
                        {
                            PackageState pState = PackageState.Received;
                            PackageStatus pStatus = PackageStatus.Completed;

                            if(package.LocalStatus == PackageStatus.Error)
                            {
                                pState = PackageState.Invalid;
                                pStatus = PackageStatus.Error;
                            }

                            // Adaptive packages start with metadata only, and the others are
                            // marked as having all package data received.
                            PackageDataState dataState = pi.Adaptive ? PackageDataState.Metadata : PackageDataState.AllPackageDataReceived;
                            if (myPackageConnection == null)
                            {
                                myPackageConnection = ((ReplicationPackage)package).PackageConnections.Add(ServerID, pState, pStatus, dataState, PackageConnection.PackageConnectionStatus.Available, string.Empty, true, pi.DestinationURL, pi.SiteID, pi.WebID, false);
                            }
                            myPackageConnection.Update();
                        }
                        
                        break;
                    case ReplicationDirection.Inbound:
                        try
                        {
                            QueueItem = PublishServer.ReplicationQueue.GetOutBoundReplicationQueueItemByID(pi.QueueItemID);
                        }
                        catch { }
                        break;
                }
            }
        }

        /// <summary>
        /// Remote call to determine which packages are available for the inbound RepServerInfo
        /// and then insures that all packages that this Outbound server has for is updated
        /// </summary>
        public PackageInfo[] CheckForNewOutboundReplicationPackages()
        {
            // Reports only pull-queue items that are ready for transfer or retrieving data blocks.
            // Before each PackageInfo is returned, it is filled in place with the destination
            // site, web and URL that the item resolves.
            ArrayList queueItems = new ArrayList();

            foreach (OutboundReplicationQueueItem item in PullReplicationQueue)
            {
                if ((item.State == ReplicationQueueItemState.ReadyForTransfer || item.State == ReplicationQueueItemState.RetrieveDataBlocks))
                {
                    System.Guid DestinationSiteId = System.Guid.Empty;
                    System.Guid DestinationWebId = System.Guid.Empty;
                    string DestinationUrl = string.Empty;
                    item.determineDestination(out DestinationSiteId, out DestinationWebId, out DestinationUrl);
                    item.PackageInfo.SiteID = DestinationSiteId;
                    item.PackageInfo.WebID = DestinationWebId;
                    item.PackageInfo.DestinationURL = DestinationUrl;
                    queueItems.Add(item.PackageInfo);
                }
            }
            return (PackageInfo[])queueItems.ToArray(typeof(PackageInfo));
        }

        /// <summary>
        /// Returns the PackageInfo of every item in the un-notified queue, with no filtering.
        /// </summary>
        public PackageInfo[] RetrieveLocalPackageStatus()
        {
            ArrayList queueItems = new ArrayList();

            foreach (ReplicationQueueItem item in UnNotifiedPackages)
            {
                queueItems.Add(item.PackageInfo);
            }
            return (PackageInfo[])queueItems.ToArray(typeof(PackageInfo));
        }

        /// <summary>
        /// Returns the remote map id for the map server's site, web and destination URL. Errors are
        /// mapped as in GetSiteInfo.
        /// </summary>
        public System.Guid RetrieveReplicationMapID(ReplicationMapServer MapServer)
        {
            ReplicationHandler rh = GetReplicationHandler();
            System.Guid ReplicationMapID = System.Guid.Empty;
            try
            {
                ReplicationMapID = rh.RetrieveMapID(MapServer.SiteID, MapServer.WebID, MapServer.DestinationUrl);
            }
            catch (WebException webEx)
            {
                throw new ReplicatorException(processWebException(webEx));
            }
            catch (SoapException soapex)
            {
                SoapExceptionHelper soapExceptionHelper = new SoapExceptionHelper(soapex);
                throw new ReplicatorException(soapExceptionHelper.Message);
            }
            catch (System.InvalidOperationException ex)
            {
                throw new ReplicatorException(ResourceText.GetString("REMOTE_SERV_DOES_NOT_APPEAR_TO_HAVE_REP_INSTALLED"));
            }

            return ReplicationMapID;
        }

        /// <summary>
        /// Builds a key of the form PublishServerID_ServerID_setting, such as
        /// '&lt;guid&gt;_42_LastRemotePackageStatusUpdateTime', so connections with different ids
        /// get separate entries.
        /// </summary>
        internal string buildSettingKey(ServerSettings serverSetting)
        {
            string result = string.Empty;
            result = this.PublishServerID.ToString() + "_";
            result = result + this.ServerID.ToString() + "_";
            result = result + serverSetting.ToString();
            return result;
        }

        /// <summary>
        /// Throttles remote status calls per connection and per thread. It returns false for
        /// inaccessible connections. Otherwise it returns true, and records now as the last call,
        /// when more milliseconds have passed since the stored time than the verbosity-specific
        /// wait setting. For an accessible connection the first check on a thread passes, because
        /// the stored time defaults to DateTime.MinValue. With a 60000 ms wait, a check 30 s after
        /// the last allowed one returns false and one 61 s after returns true.
        /// </summary>
        private bool checkRemoteCallRequired()
        {
            bool result = IsAccessible;
            int timeAllowedSinceLastCall = int.MinValue;
            if (Verbosity == VerbosityLevel.Normal)
            {
                timeAllowedSinceLastCall = this.Replicator.Settings.GeneralSettings.RemotePackageStatusUpdateWaitTimeNormal;
            }
            else
            {
                timeAllowedSinceLastCall = this.Replicator.Settings.GeneralSettings.RemotePackageStatusUpdateWaitTimeMinimal;
            }

            if (result)
            {
                result = false;
                string settingKey = buildSettingKey(ServerSettings.LastRemotePackageStatusUpdateTime);
                if (serverSettings == null)
                {
                    serverSettings = new Hashtable();
                }
                DateTime LastCallTime = DateTime.MinValue;
                if (serverSettings.ContainsKey(settingKey))
                {
                    LastCallTime = Convert.ToDateTime(serverSettings[settingKey]);
                }
                if ((DateTime.UtcNow - LastCallTime).TotalMilliseconds > timeAllowedSinceLastCall)
                {
                    result = true;
                    // The timestamp is stored before the caller makes the remote call, so a failed
                    // call still counts toward the wait.
                    serverSettings[settingKey] = DateTime.UtcNow;
                }
            }

            return result;
        }            

        /// <summary>
        /// Only firewalled senders fetch status here, but the throttle check runs first, so its
        /// timestamp is updated for every accessible connection. Each remote PackageInfo is copied
        /// and applied to the outbound queue on its own, with failures logged per item. The queue
        /// is saved once when the reply contained at least one item.
        /// </summary>
        internal void retrieveRemotePackageStatus()
        {
            bool doRemoteCall = checkRemoteCallRequired();
            if (doRemoteCall 
                && ServerReplicationMode == ReplicationMode.FirewalledSender)
            {
                PackageInfo[] RemoteQueueItems = null;
                ReplicationHandler rh = GetReplicationHandler();
                try
                {
                    RemoteQueueItems = rh.RetrievePackageStatus(PublishServer.RemoteID);
                }
                catch (WebException webEx)
                {
                    throw new ReplicatorException(processWebException(webEx));
                }
                catch (SoapException soapex)
                {
                    SoapExceptionHelper soapExceptionHelper = new SoapExceptionHelper(soapex);
                    throw new ReplicatorException(soapExceptionHelper.Message);
                }
                catch (System.InvalidOperationException ex)
                {
                    throw new ReplicatorException(ResourceText.GetString("REMOTE_SERV_DOES_NOT_APPEAR_TO_HAVE_REP_INSTALLED"));
                }

                if (RemoteQueueItems != null)
                {
                    foreach (PackageInfo obj in RemoteQueueItems)
                    {
                        PackageInfo item = new PackageInfo(obj);
                        try
                        {
                            item.UpdatePackage(this.OutboundReplicationQueue, this, false);
                        }
                        catch (Exception ex)
                        {
                            ReplicatorException.LogException(ex, "RetrieveRemotePackageStatus");
                        }
                    }
                    if (RemoteQueueItems.Length > 0)
                    {
                        this.OutboundReplicationQueue.update(false, false, false);
                    }
                }
            }
        }

        /// <summary>
        /// Marks outbound items as orphaned once their transfer has finished and a grace period has
        /// passed, but only on connections where IsActiveTransportConnection is false. Finished
        /// means a state at or after TransferComplete, other than RetrieveDataBlocks and
        /// WaitingForDataBlocks. With MinutesUntilOrphanedThreshold at 60 and a download completed
        /// at 10:00 UTC, the item qualifies from 11:00 UTC.
        /// </summary>
        internal void clearOrphanedQueueItems()
        {
            foreach (ReplicationQueueItem item in OutboundAwaitingStateReplicationQueue)
            {
                bool downloadCompleted = item.State >= ReplicationQueueItemState.TransferComplete && item.State != ReplicationQueueItemState.RetrieveDataBlocks && item.State != ReplicationQueueItemState.WaitingForDataBlocks;
                if (downloadCompleted && !IsActiveTransportConnection)
                {
                    if (item.DownloadCompletionDate.AddMinutes(this.Replicator.Settings.GeneralSettings.MinutesUntilOrphanedThreshold) <= DateTime.UtcNow)
                    {
                        // A DC-compressed package that still needs bit-bucket data is kept unless
                        // the SourcePackageDataAvailable flag is set in its data state.
                        if (item.Server.Compression != CompressionScheme.DC || !item.ReplicationPackage.BitBucketDataNeeded || ((item.ReplicationPackage.DataState & PackageDataState.SourcePackageDataAvailable) == PackageDataState.SourcePackageDataAvailable))
                        {
                            item.MarkOrphaned();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Probes the Import directory (firewalled senders only) and then the Export directory by
        /// requesting vdtest.txt with Negotiate and NTLM credentials built from UserName, Password
        /// and Domain. On a WebException, the status is read from the exception's response. A
        /// missing or non-200 response sets ErrorMessage for the first failing directory.
        /// ConnectivityTest becomes true only when the export request returns 200, and nothing is
        /// tested when IsAccessible is false.
        /// </summary>
        public void TestVirtualDirectories(out string ErrorMessage, out bool ConnectivityTest)
        {
            ErrorMessage = "";
            ConnectivityTest = false;

            if (IsAccessible)
            {
                CredentialCache aCache = new CredentialCache();
                if (this.ServerReplicationMode == ReplicationMode.FirewalledSender)
                {
                    aCache.Add(new System.Uri(ImportUrl), "Negotiate", new NetworkCredential(UserName, Password, Domain));
                    aCache.Add(new System.Uri(ImportUrl), "NTLM", new NetworkCredential(UserName, Password, Domain));

                    HttpWebRequest ImportTestRequest = null;
                    
                    try
                    {
                        ImportTestRequest = (HttpWebRequest)WebRequest.Create(ImportUrl + "/vdtest.txt");
                    }
                    catch (ArgumentNullException aex)
                    {
                        throw new ReplicatorException(ResourceText.GetString("TEST_VIRTUAL_DIRECTORIES_ERROR"), aex);
                    }

                    if (ImportTestRequest == null)
                        throw new ReplicatorException(ResourceText.GetString("TEST_VIRTUAL_DIRECTORIES_ERROR"));
                    
                    ImportTestRequest.Credentials = aCache;
                    HttpWebResponse ImportTestResponse = null;
                    try
                    {
                        ImportTestResponse = (HttpWebResponse)ImportTestRequest.GetResponse();
                    }
                    catch (WebException wex)
                    {
                        ImportTestResponse = wex.Response as HttpWebResponse;
                    }
                    if (ImportTestResponse == null || ImportTestResponse.StatusCode != HttpStatusCode.OK)
                    {
                        ErrorMessage = ResourceText.GetString("REMOTE_SERV_IMPORT_PATH_NOT_APPEAR_TO_EXIST");
                    }
                }

                if (string.IsNullOrEmpty(ErrorMessage))
                {
                    //do export test
                    HttpWebRequest ExportTestRequest = null;
                    try
                    {
                        ExportTestRequest = (HttpWebRequest)WebRequest.Create(ExportUrl + "/vdtest.txt");
                    }
                    catch (ArgumentNullException aex)
                    {
                        throw new ReplicatorException(ResourceText.GetString("TEST_VIRTUAL_DIRECTORIES_ERROR"), aex);
                    }
                    
                    if (ExportTestRequest == null)
                        throw new ReplicatorException(ResourceText.GetString("TEST_VIRTUAL_DIRECTORIES_ERROR"));

                    aCache.Add(new System.Uri(ExportUrl), "Negotiate", new NetworkCredential(UserName, Password, Domain));
                    aCache.Add(new System.Uri(ExportUrl), "NTLM", new NetworkCredential(UserName, Password, Domain));

                    ExportTestRequest.Credentials = aCache;
                    HttpWebResponse ExportTestResponse = null;
                    try
                    {
                        ExportTestResponse = (HttpWebResponse)ExportTestRequest.GetResponse();
                    }
                    catch (WebException wex)
                    {
                        ExportTestResponse = wex.Response as HttpWebResponse;
                    }
                    if (ExportTestResponse != null && ExportTestResponse.StatusCode == HttpStatusCode.OK)
                    {
                        ConnectivityTest = true;
                    }
                    else
                    {
                        ErrorMessage = ResourceText.GetString("REMOTE_SERV_EXPORT_PATH_NOT_APPEAR_TO_EXIST");
                    }
                }
            }
        }

        /// <summary>
        /// Tests the secondary URL and credentials. ConnectivityTest starts as true, so it stays
        /// true when verbosity is Minimal without ForceTest, or when the connection is not
        /// accessible. With a current transport, the transport runs the test with the secondary
        /// flag. Otherwise a fresh secondary-credential handler is built, with _replicationHandler
        /// cleared before and after the build. Exceptions become ErrorMessage with ConnectivityTest
        /// false instead of being thrown.
        /// </summary>
        public void TestSecondaryCommunication(bool ConfirmUser, out string ErrorMessage, out bool ConnectivityTest, bool ForceTest)
        {
            ErrorMessage = string.Empty;
            ConnectivityTest = true;
            if (Verbosity > VerbosityLevel.Minimal || ForceTest)
            {
                if (IsAccessible)
                {
                    try
                    {
                        TransportConfiguration Transport = null;
                        try
                        {
                            Transport = Transports.CurrentTransport;
                        }
                        catch (Brabefen.Replicator.ReplicatorException repEx) { }
                        if (Transport != null)
                        {
                            // Remotes older than Versions.ClaimsBasedAuthVersion always get user
                            // confirmation. On the direct handler path they are called through the
                            // parameterless TestRemoteConnection.
                            if (this.ReplicatorVersion < Versions.ClaimsBasedAuthVersion)
                            {
                                ConfirmUser = true;
                            }
                            Transports.CurrentTransport.testCommunication(this, ConfirmUser, true);
                        }
                        else
                        {
                            _replicationHandler = null;
                            ReplicationHandler rh = GetReplicationHandler(true);
                            _replicationHandler = null;
                            if (this.ReplicatorVersion < Versions.ClaimsBasedAuthVersion)
                            {
                                rh.TestRemoteConnection();
                            }
                            else
                            {
                                rh.TestRemoteConnection(ConfirmUser);
                            }
                        }
                    }
                    catch (WebException webEx)
                    {
                        ErrorMessage = this.processWebException(webEx);
                        ConnectivityTest = false;
                    }
                    catch (SoapException soapex)
                    {
                        SoapExceptionHelper soapExceptionHelper = new SoapExceptionHelper(soapex);
                        string exMessage = soapExceptionHelper.Message;
                        ErrorMessage = String.Format("{0} '{1}'", ResourceText.GetString("ERROR_FROM_TARGET"), exMessage);
                        ConnectivityTest = false;
                    }
                    catch (System.InvalidOperationException ex)
                    {
                        ErrorMessage = ResourceText.GetString("REMOTE_SERV_DOES_NOT_APPEAR_TO_HAVE_REP_INSTALLED");
                        ConnectivityTest = false;
                    }
                    catch (System.Exception ex)
                    {
                        ErrorMessage = ex.Message;
                        ConnectivityTest = false;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same gating as the other tests: verbosity or ForceTest, then IsAccessible.
        /// Inside, it passes the first transport's SFTP configuration to the replicator's SFTP test
        /// and reports the inner exception's message when the test fails.
        /// </summary>
        public void SftpTestCommunication(bool ConfirmUser, out string ErrorMessage, out bool ConnectivityTest, bool ForceTest)
        {
            ErrorMessage = string.Empty;
            ConnectivityTest = true;
            if (Verbosity > VerbosityLevel.Minimal || ForceTest)
            {
                if (IsAccessible)
                {
                    try
                    {
                        SFTPTransportProtocolConfiguration sftpConfig = (SFTPTransportProtocolConfiguration)Transports[0].ProtocolConfiguration;
                        this.Replicator.SFTPTestConnection(sftpConfig);
                    }
                    catch (Exception ex)
                    {
                        ErrorMessage = ex.InnerException.Message;
                        ConnectivityTest = false;
                    }
                }
            }
        }

        /// <summary>
        /// Tests with the primary credentials. ConnectivityTest starts as IsAccessible. SFTP and
        /// FileCopy connections, which IsAccessible always rejects, report true without any call.
        /// Otherwise the current transport runs the test when one resolves, and the cached handler
        /// is used when none does. Version handling and exception mapping match
        /// TestSecondaryCommunication.
        /// </summary>
        public void TestCommunication(bool ConfirmUser, out string ErrorMessage, out bool ConnectivityTest, bool ForceTest)
        {
            ErrorMessage = string.Empty;
            ConnectivityTest = IsAccessible;
            if(this.Transport == TransportMode.SFTP || this.Transport == TransportMode.FileCopy)
            {
                ConnectivityTest = true;
            }
            if (Verbosity > VerbosityLevel.Minimal || ForceTest)
            {
                if (IsAccessible)
                {
                    try
                    {
                        TransportConfiguration Transport = null;
                        try
                        {
                            Transport = Transports.CurrentTransport;
                        }
                        catch (Brabefen.Replicator.ReplicatorException repEx) { }
                        if (Transport != null)
                        {
                            if (this.ReplicatorVersion < Versions.ClaimsBasedAuthVersion)
                            {
                                ConfirmUser = true;
                            }
                            Transports.CurrentTransport.testCommunication(this, ConfirmUser, false);
                        }
                        else
                        {
                            ReplicationHandler rh = GetReplicationHandler(false);
                            if (this.ReplicatorVersion < Versions.ClaimsBasedAuthVersion)
                            {
                                rh.TestRemoteConnection();
                            }
                            else
                            {
                                rh.TestRemoteConnection(ConfirmUser);
                            }
                        }
                    }
                    catch (WebException webEx)
                    {
                        ErrorMessage = this.processWebException(webEx);
                        ConnectivityTest = false;
                    }
                    catch (SoapException soapex)
                    {
                        SoapExceptionHelper soapExceptionHelper = new SoapExceptionHelper(soapex);
                        string exMessage = soapExceptionHelper.Message;
                        ErrorMessage = String.Format("{0} '{1}'", ResourceText.GetString("ERROR_FROM_TARGET"), exMessage);
                        ConnectivityTest = false;
                    }
                    catch (System.InvalidOperationException ex)
                    {
                        ErrorMessage = ResourceText.GetString("REMOTE_SERV_DOES_NOT_APPEAR_TO_HAVE_REP_INSTALLED");
                        ConnectivityTest = false;
                    }
                    catch (System.Exception ex)
                    {
                        ErrorMessage = ex.Message;
                        ConnectivityTest = false;
                    }
                }
            }
        }

        internal virtual bool LegacyConnection
        {
            get { return false; }
        }

        /// <summary>
        /// Saves without contacting the remote side. It checks that there is a name, runs the base
        /// update, gives an SFTP connection with a 0.0 replicator version the local version, and
        /// then saves the transports. The version is assigned after base.Update runs.
        /// </summary>
        public virtual void UpdateWithoutRemoteTest()
        {
            if (string.IsNullOrEmpty(this.Name))
            {
                throw new ReplicatorException(ResourceText.GetString("CFGCONN_CONNECTION_NAME_NOT_SPECIFIED"));
            }
            base.Update();
            if (this.ReplicatorVersion == new Version() && this.Transport == TransportMode.SFTP)
            {
                this.ReplicatorVersion = Replicator.Version;
            }
            
            this.Transports.update(true, false, false);
        }

        /// <summary>
        /// Saves with remote validation. For an accessible connection it first fetches and stores
        /// RemoteVirtualServerID. When any secondary URL, user or password is set, it also builds a
        /// fresh secondary-credential handler and tests it. Either failure throws before
        /// base.Update, so nothing is saved. Transports are saved after the connection row.
        /// </summary>
        public override void Update()
        {
            if (string.IsNullOrEmpty(this.Name))
            {
                throw new ReplicatorException(ResourceText.GetString("CFGCONN_CONNECTION_NAME_NOT_SPECIFIED"));
            }
            if (IsAccessible)
            {
                this.RemoteVirtualServerID = this.retrieveRemoteVirtualServerID();

                if (!string.IsNullOrEmpty(this.SecondaryUrl) || !string.IsNullOrEmpty(this.SecondaryUsername) || !string.IsNullOrEmpty(this.SecondaryPassword))
                {
                    _replicationHandler = null;
                    ReplicationHandler rh = GetReplicationHandler(true);
                    rh.TestRemoteConnection(true);
                }
            }
            base.Update();
            this.Transports.update(true, false, false);
        }

        /// <summary>
        /// Removes everything that refers to this connection before deleting its row: group
        /// memberships, replication map entries, queue contents and server bindings. Failures in
        /// the membership, map and binding steps are swallowed. ReplicationQueue.Clear is not
        /// guarded, so an error there stops the delete. Telemetry is recorded after base.Delete.
        /// </summary>
        public override void Delete()
        {
            ReplicationMapServer thisServerMapServer = null;

            try
            {
                foreach (ReplicationGroup rg in ReplicationGroups)
                {
                    ReplicationGroupMember rgm = rg.Members[this.ServerID];
                    if (rgm != null)
                    {
                        rgm.Delete();
                    }
                }
            }
            catch
            { }
            try
            {
                foreach (ReplicationMap rMap in this.PublishServer.AllReplicationMaps)
                {
                    if (rMap.Servers.Contains(this.ServerID))
                    {
                        thisServerMapServer = rMap.Servers.GetReplicationMapServerByServerID(this.ServerID);
                        thisServerMapServer.Delete();
                    }
                }
            }
            catch
            { }

            this.ReplicationQueue.Clear();

            try
            {
                ServerBindings.Clear();
            }
            catch { }
            base.Delete();
            ReplicatorTelemetry.Configuration_ConnectionRemoved();
        }

        /// <summary>
        /// Turns a WebException into a message that names URL. Connect failures and timeouts have
        /// their own texts, and any other status includes its name and the exception message.
        /// Reading URL here may compute and cache it.
        /// </summary>
        protected string processWebException(WebException ex)
        {
            switch (ex.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                    return Lorvevex.Replicator.Utilities.ResourceText.GetString("UNABLE_TO_CONNECT_TO_REMOTE_WEB_APP_PLZ_VERIFY_CONNECTION_INFO", URL);
                case WebExceptionStatus.Timeout:
                    return Lorvevex.Replicator.Utilities.ResourceText.GetString("CONNECTION_TO_REMOTE_WEB_APP_TIMED_OUT", URL);
                default:
                    return Lorvevex.Replicator.Utilities.ResourceText.GetString("WEB_EXCEPTION_STATUS_DETAILS", ex.Status.ToString(), ex.Message, URL);
            }
        }

        /// <summary>
        /// Processes a fresh high-priority queue for the given sequence key and map family. Any
        /// exception is logged and not rethrown, so a failure does not abort the caller's work
        /// loop.
        /// </summary>
        internal void ReplicateHighPriority(WorkItem WorkItem, string PackageSequenceKey, System.Guid ReplicationMapFamilyId)
        {
            try
            {
                ReplicationQueue hpQueue = GetHighPriorityQueueForASiteCollection(PackageSequenceKey, ReplicationMapFamilyId);
                hpQueue.ProcessQueue(WorkItem, true);
            }
            catch (System.Exception ex)
            {
                ReplicatorException.LogException(ex, ResourceText.GetString("ERR_PROCESSING_OUTBOUND_REP_PACKAGES"), string.Empty, ReplicatorException.Level.Error);
            }
        }

        /// <summary>
        /// While EnableOutbound is set, processes the outbound queue for the work item's sequence
        /// key and the given map family in rounds, then stamps the processing time. A round that
        /// throws is logged and leaves workPerformed as it was. After each round the queue is
        /// refreshed. Processing stops when the queue is empty, when the round did no work, or when
        /// the first item's StatusDate is later than the start time, meaning that item was already
        /// handled during this call.
        /// </summary>
        internal virtual void ReplicateOutbound(WorkItem WorkItem, System.Guid ReplicationMapFamilyId, System.DateTime QueueItemCreatedDateThreshold, out bool workPerformed)
        {
            System.DateTime startTime = System.DateTime.UtcNow;
            workPerformed = false;
            if (EnableOutbound)
            {
                ReplicationQueue outboundQueue = GetOutboundQueueForAPackageSequenceKeyAndMapGroup(WorkItem.PackageSequenceKey, ReplicationMapFamilyId);
                bool continueProcessing = true;
                while (continueProcessing)
                {
                    if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                    {
                        Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Process Work List", "Start", "Outbound Queue Count: " + outboundQueue.Count, string.Format("{0} - {1}", this.PublishServer.Name, this.Name));
                    }
                    try
                    {
                        workPerformed = outboundQueue.ProcessQueue(WorkItem, true, QueueItemCreatedDateThreshold);
                    }
                    catch (System.Exception ex)
                    {
                        ReplicatorException.LogException(ex, ResourceText.GetString("ERR_PROCESSING_OUTBOUND_REP_PACKAGES"), string.Empty, ReplicatorException.Level.Error);
                    }
                    outboundQueue.Refresh(true);
                    if (outboundQueue.Count == 0)
                    {
                        continueProcessing = false;
                    }
                    else
                    {
                        if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                        {
                            Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Process Work List", "Continue? ", outboundQueue[0].StatusDate + " - " + startTime, this.Name);
                        }
                        if (!workPerformed || outboundQueue[0].StatusDate > startTime)
                        {
                            continueProcessing = false;
                        }
                        else
                        {
                            continueProcessing = true;
                        }
                    }
                    // Rounds that did work force a garbage collection and then wait 100 ms. Idle
                    // rounds wait NoWorkPause milliseconds instead. The final round also pauses
                    // before the loop exits.
                    int pauseMilliseconds = 100;
                    if (workPerformed)
                    {
                        if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceVerbose)
                        {
                            Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("ReplicateOutbound", "GC.Collect", "Before", null);
                        }
                        System.GC.Collect();
                        if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceVerbose)
                        {
                            Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("ReplicateOutbound", "GC.Collect", "After", null);
                        }
                    }
                    else
                    {
                        if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                        {
                            Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Process Work List", "No work to do, pause for a bit", this.Name);
                        }
                        pauseMilliseconds = this.Replicator.Settings.GeneralSettings.NoWorkPause;
                    }
                    // The package cache is cleared only when another round follows, so that round
                    // reads current package data.
                    if (continueProcessing)
                    {
                        this.PublishServer.ReplicationPackages.ClearCache();
                    }
                    Thread.Sleep(pauseMilliseconds);
                    if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                    {
                        Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Process Work List", "End", string.Format("{0} - {1}", this.PublishServer.Name, this.Name));
                    }
                }
                try
                {
                    updateProcessTime();
                }
                catch (System.Exception ex)
                {
                    ReplicatorException.LogException(ex, ResourceText.GetString("ERR_UPDATING_REPLICATION_INTERVAL_TIME"), string.Empty, ReplicatorException.Level.Error);
                }
            }
        }

        /// <summary>
        /// Has two modes, selected by OnlyProcessReadyPackages. The transfer mode first pulls new
        /// package announcements and remote status for poll and firewalled-sender connections, with
        /// errors logged, and then processes every inbound item that needs transfer. The apply mode
        /// processes the ready-to-apply queue for the work item's sequence key and family id, then
        /// forces a garbage collection. Nothing runs when EnableInbound is false, and errors are
        /// logged instead of thrown.
        /// </summary>
        internal virtual void ReplicateInbound(WorkItem WorkItem, System.Guid ReplicationMapFamilyId, bool OnlyProcessReadyPackages, System.DateTime QueueItemCreatedDateThreshold)
        {
            if (EnableInbound)
            {
                if (!OnlyProcessReadyPackages)
                {
                    if (ServerReplicationMode == ReplicationMode.Poll || ServerReplicationMode == ReplicationMode.FirewalledSender)
                    {
                        try
                        {
                            CheckForNewInboundReplicationPackages();
                            retrieveRemotePackageStatus();
                        }
                        catch (System.Exception ex)
                        {
                            ReplicatorException.LogException(ex, ResourceText.GetString("ERR_CHECKING_FOR_INBOUND_REP_PACKAGES"), string.Empty, ReplicatorException.Level.Error);
                        }
                    }
                    ReplicationQueue inboundQueue = GetInboundTransferNeededQueueItems();
                    try
                    {
                        inboundQueue.ProcessQueue(WorkItem, true);
                    }
                    catch (System.Exception ex)
                    {
                        ReplicatorException.LogException(ex, ResourceText.GetString("ERR_PROCESSING_INBOUND_REP_PACKAGES"), string.Empty, ReplicatorException.Level.Error);
                    }
                }
                else
                {
                    ReplicationQueue readyQueue = GetInboundReadyToApplyQueueForAPackageSequenceKeyAndMapGroup(WorkItem.PackageSequenceKey, WorkItem.ReplicationMapFamilyId);
                    try
                    {
                        readyQueue.ProcessQueue(WorkItem, true);
                        if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceVerbose)
                        {
                            Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("ReplicateInbound", "GC.Collect", "Before", null);
                        }
                        System.GC.Collect();
                        if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceVerbose)
                        {
                            Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("ReplicateInbound", "GC.Collect", "After", null);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ReplicatorException.LogException(ex, ResourceText.GetString("ERR_PROCESSING_INBOUND_REP_PACKAGES"), string.Empty, ReplicatorException.Level.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Each of these three helpers returns a newly built and refreshed queue on every call
        /// instead of the cached properties, so repeated calls see the current database contents.
        /// </summary>
        protected ReplicationQueue GetOutboundQueueForAPackageSequenceKeyAndMapGroup(string PackageSequenceKey, System.Guid ReplicationMapFamilyId)
        {
            try
            {
                OutboundReplicationQueue OutBoundReplicationQueue = new OutboundReplicationQueue(this.Replicator, this.parentDatabaseCollection.ReplicatorDatabase, this, PackageSequenceKey, ReplicationMapFamilyId);
                OutBoundReplicationQueue.Refresh();
                return OutBoundReplicationQueue;
            }
            catch (System.ApplicationException ex)
            {
                System.Exception exInner = null;
                if (ex.InnerException != null)
                {
                    exInner = ex.InnerException;
                }
                throw new ReplicatorException(ex.Message, exInner);
            }
        }

        protected ReplicationQueue GetInboundTransferNeededQueueItems()
        {
            try
            {
                InboundReplicationQueue InboundQueue = new InboundReplicationQueue(this.Replicator, this.parentDatabaseCollection.ReplicatorDatabase, this, string.Empty, System.Guid.Empty);
                InboundQueue.Refresh();
                return InboundQueue;
            }
            catch (System.ApplicationException ex)
            {
                System.Exception exInner = null;
                if (ex.InnerException != null)
                {
                    exInner = ex.InnerException;
                }
                throw new ReplicatorException(ex.Message, exInner);
            }
        }

        protected ReplicationQueue GetInboundReadyToApplyQueueForAPackageSequenceKeyAndMapGroup(string PackageSequenceKey, System.Guid ReplicationMapFamilyId)
        {
            try
            {
                InboundReadyToApplyQueue InboundQueue = new InboundReadyToApplyQueue(this.Replicator, this.parentDatabaseCollection.ReplicatorDatabase, this, PackageSequenceKey, ReplicationMapFamilyId);
                InboundQueue.Refresh();
                return InboundQueue;
            }
            catch (System.ApplicationException ex)
            {
                System.Exception exInner = null;
                if (ex.InnerException != null)
                {
                    exInner = ex.InnerException;
                }
                throw new ReplicatorException(ex.Message, exInner);
            }
        }

        #region Import/Export Methods
        /// <summary>
        /// Loads a connection definition from an exported XML node and saves it. Settings come from
        /// Rep:Setting children named by the export, some mapped to differently named properties,
        /// such as ServerAddress to Address and EmailItemOwner to EmailOriginalUser. Whether the
        /// remote side is contacted depends on same-farm status and the import options. Afterwards
        /// the connection is saved with or without a remote test, its transports are imported, and
        /// it is saved twice more without a remote test.
        /// </summary>
        public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
        {
            base.ImportSettings(xmlNS, Node, ImportSettings);

            int serverId = retrieveSetting<int>("Id", Node, false);
            string serverName = retrieveSetting("name", Node);
            System.Guid remoteSiteId = System.Guid.Empty;
            // The remote id comes from the targetwebapplicationid attribute, or from
            // remotevirtualserverid when the first is missing or empty.
            remoteSiteId = retrieveSetting<System.Guid>("targetwebapplicationid", Node, false);
            if (remoteSiteId == System.Guid.Empty)
            {
                remoteSiteId = retrieveSetting<System.Guid>("remotevirtualserverid", Node, false);
            }
            retrieveSettingAndSet<bool>("value", "EnableOutbound", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='EnableOutbound']", Node, false), false);
            retrieveSettingAndSet<bool>("value", "EnableInbound", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='EnableInbound']", Node, false), false);
            retrieveSettingAndSet<Server.TransportMode>("value", "Transport", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Transport']", Node, false), false);
            retrieveSettingAndSet<Transport.TransportPriority>("value", "TransportPriority", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='TransportPriority']", Node, false), false);
            retrieveSettingAndSet<int>("value", "Priority", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Priority']", Node, false), false);
            retrieveSettingAndSet<int>("value", "ExpectedSpeed", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='ExpectedSpeed']", Node, false), false);
            retrieveSettingAndSet<int>("value", "ActualSpeed", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='ActualSpeed']", Node, false), false);
            retrieveSettingAndSet<Server.CompressionScheme>("value", "Compression", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Compression']", Node, false), false);
            // RDCSizeThreshold is read from its own attribute on the same Compression setting
            // node.
            retrieveSettingAndSet<float>("RDCSizeThreshold", "RDCSizeThreshold", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Compression']", Node, false), false);
            retrieveSettingAndSet<ReplicationMode>("value", "ServerReplicationMode", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='ReplicationMode']", Node, false), false);
            retrieveSettingAndSet<bool>("value", "Kerberos", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Kerberos']", Node, false), false);
            retrieveSettingAndSet<string>("value", "Protocol", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='ServerProtocol']", Node, false), false);
            retrieveSettingAndSet<string>("value", "Address", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='ServerAddress']", Node, false), false);
            retrieveSettingAndSet<int>("value", "Port", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='ServerPort']", Node, false), false);
            retrieveSettingAndSet<System.Version>("value", "ReplicatorVersion", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='ReplicatorVersion']", Node, false), false);
            retrieveSettingAndSet<string>("value", "Domain", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Domain']", Node, false), false);
            retrieveSettingAndSet<string>("value", "UserName", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Username']", Node, false), false);
            retrieveSettingAndSet<string>("value", "Password", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Password']", Node, false), false);
            // When the export carries a pass phrase, the PassPhrase value read after setting it
            // must be non-empty, or the import stops with an error that names the connection.
            XmlNode passPhraseNode = RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='PassPhrase']", Node, false);
            if (passPhraseNode != null)
            {
                retrieveSettingAndSet<string>("value", "PassPhrase", passPhraseNode, true);
                if (string.IsNullOrEmpty(PassPhrase))
                {
                    throw new ReplicatorException(ResourceText.GetString("PASSPHRASE_MISSING_IMPORT_CONNECTION", this.Name));
                }
            }
            retrieveSettingAndSet<short>("value", "MaxRetryCount", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='MaxRetryCount']", Node, false), false);
            retrieveSettingAndSet<ServerConflictHandling>("value", "ConflictProcessing", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='ConflictSettings']", Node, false), false);
            retrieveSettingAndSet<bool>("value", "EmailSiteAdmins", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='EmailSiteAdministrators']", Node, false), false);
            retrieveSettingAndSet<bool>("value", "EmailUpdateUser", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='EmailItemUpdater']", Node, false), false);
            retrieveSettingAndSet<bool>("value", "EmailOriginalUser", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='EmailItemOwner']", Node, false), false);
            retrieveSettingAndSet<bool>("value", "EmailSpecificUsers", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='EmailSpecificEmailAddress']", Node, false), false);
            retrieveSettingAndSet<string>("emailAddresses", "EmailSpecificUsersEmailAddresses", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='EmailSpecificEmailAddress']", Node, false), false);
            retrieveSettingAndSet<string>("value", "Configuration", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Configuration']", Node, false), false);

            bool testConnection = true;
            Uri connectionUri = null;
            
            // Same-farm connections are never tested remotely.
            if (IsSameFarm)
            { 
                ReplicatorWriteVerbose.WriteVerbose(string.Format("Connection, {0}, is in the same farm. Testing the connection is not required.", serverName));
                testConnection = false;
            }
            // WebAppIDAsRemoteID replaces the remote id with the one derived from the connection
            // URL and turns the test off. Otherwise the TestConnections option can only turn
            // testing off, because it is ANDed with the current decision. Exceptions in this
            // block, such as a malformed URI or an option that does not parse, are ignored and
            // leave the earlier decision as it was.
            try
            {
                connectionUri = new Uri(string.Format("{0}://{1}:{2}", this.Protocol, this.Address, this.Port));
                if(ImportSettings.Contains("WebAppIDAsRemoteID"))
                {
                    remoteSiteId = this.retrieveRemoteVirtualServerIDForUrl(connectionUri);
                    testConnection = false;
                }
                else if (ImportSettings.Contains(IMPORTSETTING_TESTCONNECTIONS))
                {
                    testConnection = testConnection && bool.Parse(ImportSettings[IMPORTSETTING_TESTCONNECTIONS].ToString());
                }
            }
            catch { }

            this.Name = serverName;
            // Accessible connections must be imported with a password.
            if (string.IsNullOrEmpty(this.Password) && IsAccessible)
            {
                    throw new ReplicatorException(
                        ResourceText.GetString("PASSWORD_MISSING_IMPORT_CONNECTION", Name));
            }

            // The test result is reported only through verbose output, so a failed test does not
            // stop the import. Backslashes in the error text are doubled before the text is
            // formatted into the message.
            if (testConnection && IsAccessible)
            {
                string sErr;
                bool bOut = false;
                bool bCancelOut = false;
                ReplicatorWriteVerbose.WriteVerbose(string.Format("Testing Connection: {0}", Name));
                this.TestCommunication(true, out sErr, out bOut, true);

                if (bOut && this.Verbosity == Server.VerbosityLevel.Normal)
                {
                    try
                    {
                        this.TestVirtualDirectories(out sErr, out bOut);
                    }
                    catch (Exception e)
                    {
                        ReplicatorException.LogErrorException(e);
                        bCancelOut = true;
                    }
                }
                string connTestResults = string.Empty;
                if (!bCancelOut)
                {
                    connTestResults = ResourceText.GetString("TEST_CONNECTIVITY_HEADER_MSG", this.ReplicationHandlerUrl, Domain, UserName);
                    connTestResults += ResourceText.GetString("CONNECTION_TEST");
                    if (bOut)
                        connTestResults += ResourceText.GetString("SUCCEEDED");
                    else
                        connTestResults += ResourceText.GetString("FAILED");
                    if (!bOut)
                    {
                        sErr = sErr.Replace(@"\", @"\\");
                        connTestResults += ResourceText.GetString("ERR_MSG", sErr);
                    }
                }
                else
                {
                    connTestResults = ResourceText.GetString("TEST_CONNECTION_ERROR");
                }

                ReplicatorWriteVerbose.WriteVerbose(connTestResults);
            }
            // Offline connections and untested imports are saved without a remote call, which
            // needs a remote id. A missing id is generated when ForceAddConnection is present;
            // otherwise the import fails with a ReplicatorException that names the connection.
            bool updateConnectionWithoutRemoteTest = (!testConnection) || (this.Transport == TransportMode.Offline);
            if (updateConnectionWithoutRemoteTest)
            {
                try
                {
                    if (remoteSiteId == System.Guid.Empty)
                    {
                        if (ImportSettings.Contains(IMPORTSETTING_FORCEADDCONNECTION))
                        {
                            remoteSiteId = System.Guid.NewGuid();
                        }
                        else
                        {
                            throw new System.Exception("targetwebapplicationid attribute missing.");
                        }
                    }
                    this.RemoteVirtualServerID = remoteSiteId;
                    this.UpdateWithoutRemoteTest();
                    ReplicatorWriteVerbose.WriteVerbose(string.Format("Connection, {0}, updated successfully", Name));
                }
                catch (Exception Ex)
                {
                    ReplicatorWriteVerbose.WriteVerbose(string.Empty);
                    string strErr = string.Format("Error updating Connection, {0}: {1}", Name, Ex.Message);
                    throw new ReplicatorException(strErr);
                }
            }
            else
            {
                // A failed save with remote validation is reported and logged as a warning, not
                // thrown. The saves below then store the connection without a remote test.
                bool bSuccess = false;
                try
                {
                    this.Update();
                    ReplicatorWriteVerbose.WriteVerbose(string.Format("Connection, {0}, updated successfully", Name));
                    bSuccess = true;
                }
                catch (SoapException soapex)
                {
                    ReplicatorWriteVerbose.WriteVerbose(string.Empty);
                    ReplicatorWriteVerbose.WriteVerbose(string.Format("Error updating Connection, {0}: {1}", Name, ResourceText.GetString("REP_IS_DISABLED_ON_REMOTE_WEB_APP")));
                    ReplicatorException.LogWarningException(soapex);
                }
                catch (Exception Ex)
                {
                    ReplicatorWriteVerbose.WriteVerbose(string.Empty);
                    ReplicatorWriteVerbose.WriteVerbose(string.Format("Error updating Connection, {0}: {1}", Name, Ex.Message));
                    ReplicatorException.LogWarningException(Ex);

                }
                if (!bSuccess)
                {
                    ReplicatorWriteVerbose.WriteVerbose(Lorvevex.Replicator.Utilities.ResourceText.GetString("IMPORT_REP_CONNECTIONS_OVERRIDE_REMOTE_TEST_FAIL"));
                }
            }
            // The connection is saved both before and after the transport import.
            XmlNode transportsNode = Node.SelectSingleNode("Rep:Transports", xmlNS);
            this.UpdateWithoutRemoteTest();
            if (transportsNode != null)
            {
                this.Transports.ImportSettings(xmlNS, transportsNode, ImportSettings);
            }
            this.UpdateWithoutRemoteTest();
        }
        /// <summary>
        /// Returns Guid.Empty in this class. Only the WebAppIDAsRemoteID import path calls it, and
        /// a derived class can override it to supply the id for a URL.
        /// </summary>
        protected virtual System.Guid retrieveRemoteVirtualServerIDForUrl(System.Uri Url)
        {
            System.Guid RemoteVirtualServerID = System.Guid.Empty;
            
            return RemoteVirtualServerID;
        }

        public bool PackagePasswordIsSet
        {
            get
            {
                bool result = false;
                if (!string.IsNullOrEmpty(PackagePassword))
                {
                    result = true;
                }
                return result;
            }
        }

        /// <summary>
        /// Reads follow the template server when one is set. The setter compares the new value with
        /// the decrypted stored one and writes only when it differs. A non-empty value is
        /// encrypted, while null or empty is stored as given, which clears the password.
        /// </summary>
        public string PackagePassword
        {
            internal get
            {
                if (TemplateServer != null)
                {
                    return TemplateServer.PackagePassword;
                }
                return Lorvevex.Replicator.Utilities.Security.DecryptMessage(Row.PackagePassword);
            }
            set
            {
                if (Lorvevex.Replicator.Utilities.Security.DecryptMessage(Row.PackagePassword) != value)
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        value = Lorvevex.Replicator.Utilities.Security.EncryptMessage(value);
                    }
                    Row.PackagePassword = value;
                }
            }
        }

        public bool PassPhraseIsSet
        {
            get
            {
                bool result = false;
                if (!string.IsNullOrEmpty(PassPhrase))
                {
                    result = true;
                }
                return result;
            }
        }

        /// <summary>
        /// Follows the same write-only-on-change, encrypt-if-non-empty rule as PackagePassword, but
        /// with no template lookup. retrieveRemoteVirtualServerID sends the decrypted value to the
        /// remote side, and GenerateTransport uses it as the SFTP server public key.
        /// </summary>
        public string PassPhrase
        {
            internal get
            {
                return Lorvevex.Replicator.Utilities.Security.DecryptMessage(Row.PassPhrase);
            }
            set
            {
                if (Lorvevex.Replicator.Utilities.Security.DecryptMessage(Row.PassPhrase) != value)
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        value = Lorvevex.Replicator.Utilities.Security.EncryptMessage(value);
                    }
                    Row.PassPhrase = value;
                }
            }
        }
        #endregion

        /// <summary>
        /// Empty unless the connection is paused. When paused, it shows the end of the pause in
        /// local time, formatted as month-day-year with a 12-hour clock.
        /// </summary>
        public string StatusMessage
        {
            get
            {
                string statusMessage = string.Empty;
                if (this.IsPaused)
                {
                    statusMessage = string.Format("Paused Until {0}", PauseRetriesUntilInLocalTime.ToString("MM-dd-yyyy h:mm tt"));
                }
                return statusMessage;
            }
        }

        /// <summary>
        /// Asks the remote handler to confirm this connection by name and by the publishing
        /// server's remote id. SOAP faults are rethrown as ReplicatorExceptions, except for
        /// firewalled senders, where they are ignored. WebExceptions are not caught here.
        /// </summary>
        public void VerifyConnection()
        {
            ReplicationHandler rh = GetReplicationHandler();
            try
            {
                rh.VerifyConnection(this.Name, PublishServer.RemoteID);
            }
            catch (SoapException soapex)
            {
                SoapExceptionHelper soapExceptionHelper = new SoapExceptionHelper(soapex);
                if (ServerReplicationMode != ReplicationMode.FirewalledSender)
                {
                    soapExceptionHelper.ThrowReplicatorException(false);
                }
            }
            catch (System.InvalidOperationException ex)
            {
                throw new ReplicatorException(ResourceText.GetString("REMOTE_SERV_DOES_NOT_APPEAR_TO_HAVE_REP_INSTALLED"));
            }
        }

        /// <summary>
        /// Pauses only when the connection is not already paused and pausing is enabled. The data
        /// layer records the pause with PauseDuration, and the parent collection is then refreshed
        /// from the database.
        /// </summary>
        public void PauseServer()
        {
            if (!IsPaused && EnablePauseConnection) {
                ServersDAL serversDAL = new ServersDAL(this.Replicator, parentDatabaseCollection.ReplicatorDatabase);
                using (serversDAL)
                {
                    serversDAL.PauseServer(this.ServerID, this.PublishServerID, this.PauseDuration);
                }
                this.parentCollection.Refresh(true);
            }
        }

        /// <summary>
        /// Clears a pause through the data layer and refreshes the parent collection. Does nothing
        /// when the pause time has already passed.
        /// </summary>
        public void UnpauseServer()
        {
            if (IsPaused)
            {
                ServersDAL serversDAL = new ServersDAL(this.Replicator, parentDatabaseCollection.ReplicatorDatabase);
                using (serversDAL)
                {
                    serversDAL.UnpauseServer(this.ServerID, this.PublishServerID);
                }
                this.parentCollection.Refresh(true);
            }
        }

        public bool EnablePauseConnection
        {
            get
            {
                return Row.EnablePauseConnection;
            }
            set
            {
                Row.EnablePauseConnection = value;
            }
        }

        #region Notify Methods

        /// <summary>
        /// Computes the CRC-32 of the whole file, which is read into memory at once. Returns -1
        /// when SkipFileCRCCheck is on, or when the file cannot be opened or read.
        /// </summary>
        internal long GenerateCRC(string FilePath)
        {
            long CRC = -1;
            if (!Replicator.Settings.GeneralSettings.SkipFileCRCCheck)
            {
                try
                {
                    using (System.IO.FileStream fs = new System.IO.FileStream(FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        byte[] fileData = new byte[fs.Length];
                        fs.Read(fileData, 0, (int)fs.Length);
                        Crc32 crcGenerator = new Crc32();
                        crcGenerator.Update(fileData);
                        CRC = crcGenerator.Value;
                    }
                }
                catch { }
            }
            return CRC;
        }

        /// <summary>
        /// Announces an outbound package to the remote handler and returns the CRC sent with it.
        /// That is 0 when the handler is null or the item is not outbound, and -1 when CRC checking
        /// is skipped or failed. The richest NewReplicationPackage overload, with classification
        /// and sequence data, is tried first, then older ones with fewer arguments. Afterwards, a
        /// connection not on an ApplyAdaptiveServer is marked Built/Active on the remote side; for
        /// poll connections the package's state, status and data state are also stored as alert
        /// values; the connection is then saved.
        /// </summary>
        internal virtual long notifyDirectPackage(System.Guid DestinationSiteId, System.Guid DestinationWebId, string DestinationUrl, ReplicationQueueItem QueueItem, ReplicationHandler ReplicationHandler)
        {
            long myCRC = 0;
            if (ReplicationHandler != null && QueueItem is OutboundReplicationQueueItem)
            {
                OutboundReplicationQueueItem outboundItem = (OutboundReplicationQueueItem)QueueItem;
                // The path is the publishing server's package data path followed directly by the
                // item's full file name, with no separator added.
                myCRC = this.GenerateCRC(this.PublishServer.PackageDataPath + QueueItem.FileNameFull);

                //Attempt with Payload
                #region Attempt with Payload
                bool attemptAgain = true;
                try
                {
                    ReplicationHandler.NewReplicationPackage(this.Name, DestinationUrl, QueueItem.ID, DestinationSiteId, DestinationWebId, QueueItem.ID, this.Name, this.PublishServer.RemoteID, Lorvevex.Replicator.Replicator.ReplicatorVersion.ToString(), this.ServerReplicationMode == ReplicationMode.FirewalledSender, outboundItem.DirectPackageState, outboundItem.TotalPackageSize, myCRC,
                        outboundItem.QueueSetName, QueueItem.ReplicationPackage.Classification.Id, QueueItem.ReplicationPackage.SequenceKey, QueueItem.ReplicationPackage.SequenceNumber);
                }
                catch (SoapException soapEx)
                {
                    // Setting attemptAgain to false lets the shorter overloads below run. A
                    // file-save conflict is rethrown as it is. A missing replication map is
                    // ignored for firewalled senders, which skips the fallbacks, and rethrown as a
                    // ReplicatorException for other modes.
                    attemptAgain = false;
                    SoapExceptionHelper soapExceptionHelper = new SoapExceptionHelper(soapEx);
                    if (soapExceptionHelper.ErrorNumber == ReplicatorException.ErrorNumber.SPFileSaveConflict)
                    {
                        throw;
                    }
                    if (soapExceptionHelper.ErrorNumber == ReplicatorException.ErrorNumber.CouldNotFindReplicationMap)
                    {
                        if (this.ServerReplicationMode == ReplicationMode.FirewalledSender)
                        {
                            attemptAgain = true;
                        }
                        else
                        {
                            soapExceptionHelper.ThrowReplicatorException(false);
                        }
                    }
                }

                if (!attemptAgain)
                {
                    try
                    {
                        ReplicationHandler.NewReplicationPackage(this.Name, DestinationUrl, QueueItem.ID, DestinationSiteId, DestinationWebId, QueueItem.ID, this.Name, this.PublishServer.RemoteID, Lorvevex.Replicator.Replicator.ReplicatorVersion.ToString(), this.ServerReplicationMode == ReplicationMode.FirewalledSender, outboundItem.DirectPackageState, outboundItem.TotalPackageSize, myCRC,
                            outboundItem.QueueSetName, QueueItem.ReplicationPackage.Classification.Id);
                    }
                    catch (SoapException repEx)
                    {
                        attemptAgain = false;
                    }
                }

                if (!attemptAgain)
                {
                    try
                    {
                        ReplicationHandler.NewReplicationPackage(this.Name, DestinationUrl, QueueItem.ID, DestinationSiteId, DestinationWebId, QueueItem.ID, this.Name, this.PublishServer.RemoteID, Lorvevex.Replicator.Replicator.ReplicatorVersion.ToString(), this.ServerReplicationMode == ReplicationMode.FirewalledSender, outboundItem.DirectPackageState, outboundItem.TotalPackageSize, myCRC,
                            outboundItem.QueueSetName);
                    }
                    catch (SoapException repEx)
                    {
                        attemptAgain = false;
                    }
                }

                if (!attemptAgain)
                {
                    try
                    {
                        ReplicationHandler.NewReplicationPackage(this.Name, DestinationUrl, DestinationSiteId, DestinationWebId, QueueItem.ID, this.Name, this.PublishServer.RemoteID, Lorvevex.Replicator.Replicator.ReplicatorVersion.ToString(), this.ServerReplicationMode == ReplicationMode.FirewalledSender, outboundItem.DirectPackageState, outboundItem.TotalPackageSize, myCRC,
                            outboundItem.QueueSetName);
                    }
                    catch (SoapException repEx)
                    {
                        attemptAgain = false;
                    }
                }


                if (!attemptAgain)
                {
                    try
                    {
                        ReplicationHandler.NewReplicationPackage(this.Name, DestinationUrl, DestinationSiteId, DestinationWebId, QueueItem.ID, this.Name, this.PublishServer.RemoteID, Lorvevex.Replicator.Replicator.ReplicatorVersion.ToString(), this.ServerReplicationMode == ReplicationMode.FirewalledSender, outboundItem.DirectPackageState, outboundItem.TotalPackageSize, myCRC);
                    }
                    catch (SoapException repEx)
                    {
                        attemptAgain = false;
                    }
                }


                // This last fallback is not wrapped in a try, so its SOAP fault reaches the
                // caller.
                if (!attemptAgain)
                {
                    ReplicationHandler.NewReplicationPackage(this.Name, DestinationSiteId, DestinationWebId, QueueItem.ID, this.Name, this.PublishServer.RemoteID, Lorvevex.Replicator.Replicator.ReplicatorVersion.ToString(), this.ServerReplicationMode == ReplicationMode.FirewalledSender, outboundItem.DirectPackageState, outboundItem.TotalPackageSize, myCRC);
                }
                #endregion Attempt with Payload

                PackageConnection QueueItemPackageConnection = QueueItem.ReplicationPackage.CurrentPackageConnection;
                if (QueueItemPackageConnection != null)
                {
                    if (!(QueueItemPackageConnection.Server is Lorvevex.Replicator.ApplyAdaptiveServer))
                    {
                        QueueItemPackageConnection.RemoteState = Brabefen.Replicator.Interfaces.PackageState.Built;
                        QueueItemPackageConnection.RemoteStatus = Brabefen.Replicator.Interfaces.PackageStatus.Active;
                        QueueItemPackageConnection.ConnectionStatusMessage = string.Empty;
                        if(this.ServerReplicationMode == ReplicationMode.Poll)
                        {
                           QueueItemPackageConnection.AlertState = QueueItem.ReplicationPackage.State;
                           QueueItemPackageConnection.AlertStatus = QueueItem.ReplicationPackage.LocalStatus;
                           QueueItemPackageConnection.AlertPackageData = QueueItem.ReplicationPackage.DataState;
                        }
                        QueueItemPackageConnection.Update();
                    }
                }
            }
            return myCRC;

        }

        /// <summary>
        /// Adaptive notification is used only for adaptive packages on connections that are not
        /// firewalled senders. The resulting flag is passed on to the current transport.
        /// </summary>
        internal bool cascadePackage(PackageConnection PackageConnection)
        {
            bool useAdaptiveNotificationType = PackageConnection.Package.Adaptive && ServerReplicationMode != ReplicationMode.FirewalledSender;
            return this.cascadePackage(PackageConnection, useAdaptiveNotificationType);
        }

        internal virtual bool cascadePackage(PackageConnection PackageConnection, bool UseAdaptiveNotificationType)
        {
            bool bSuccess = false;
            bSuccess = this.Transports.CurrentTransport.cascadePackage(PackageConnection.Package, PackageConnection, UseAdaptiveNotificationType);
            return bSuccess;
        }
       
        /// <summary>
        /// Hands the package and connection to Transports.CurrentTransport, so a current transport
        /// must be configured.
        /// </summary>
        internal virtual bool updatePackage(PackageConnection PackageConnection)
        {
            bool bSuccess = false;
            bSuccess = this.Transports.CurrentTransport.updatePackage(PackageConnection.Package, PackageConnection);
            return bSuccess;
        }
        #endregion Notify Methods

        #region Processing Methods

        /// <summary>
        /// Builds a new ServerStats on every read and stores it in _serverStats, so each access
        /// returns a new object built from the current row.
        /// </summary>
        public ServerStats Stats
        {
            get
            {
                try
                {
                    _serverStats = new ServerStats(this, parentDatabaseCollection, this.Row, false);
                    return _serverStats;
                }
                catch (System.ApplicationException ex)
                {
                    System.Exception exInner = null;
                    if (ex.InnerException != null)
                    {
                        exInner = ex.InnerException;
                    }
                    throw new ReplicatorException(ex.Message, exInner);
                }
            }
        }

        public ServerBindingsCollection ServerBindings
        {
            get
            {
                try
                {
                    if (this._serverBindingsCollection == null)
                    {
                        this._serverBindingsCollection = new ServerBindingsCollection(this.parentCollection.Replicator, this.parentDatabaseCollection.ReplicatorDatabase, this);
                    }
                    return _serverBindingsCollection;
                }
                catch (System.ApplicationException ex)
                {
                    System.Exception exInner = null;
                    if (ex.InnerException != null)
                    {
                        exInner = ex.InnerException;
                    }
                    throw new ReplicatorException(ex.Message, exInner);
                }
            }
        }

        /// <summary>
        /// Loaded once. For a connection whose row is new, groups on the publishing server flagged
        /// AutoAddNewConnections are added to the in-memory collection, skipping any already
        /// present by id.
        /// </summary>
        public ReplicationGroupsCollection ReplicationGroups
        {
            get
            {
                try
                {
                    if (this._replicationGroups == null)
                    {
                        this._replicationGroups = new ReplicationGroupsCollection(this.Replicator, this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase, this);
                        this._replicationGroups.Refresh();
                        if (IsNewRow)
                        {
                            foreach (ReplicationGroup repG in this.PublishServer.ReplicationGroups)
                            {
                                if (repG.AutoAddNewConnections && !this._replicationGroups.Contains(repG.Id))
                                {
                                    this._replicationGroups.addObject(repG);
                                }
                            }
                        }
                    }
                    return _replicationGroups;
                }
                catch (System.ApplicationException ex)
                {
                    System.Exception exInner = null;
                    if (ex.InnerException != null)
                    {
                        exInner = ex.InnerException;
                    }
                    throw new ReplicatorException(ex.Message, exInner);
                }
            }
        }

        public virtual ReplicationGroup.ReplicationMode SupportedReplicationModes
        {
            get
            {
                return ReplicationGroup.ReplicationMode.Direct;
            }
        }

        /// <summary>
        /// Every map type whose numeric value is zero or more; negative values are left out.
        /// </summary>
        public virtual List<ReplicationMap.ReplicationMapType> SupportedReplicationMapTypes
        {
            get
            {
                return ((ReplicationMap.ReplicationMapType[])Enum.GetValues(typeof(ReplicationMap.ReplicationMapType))).Where(mType => ((int)mType) >= 0).ToList();
            }
        }

        /// <summary>
        /// Build a Process status for the UI
        /// </summary>
        public string ProcessStatus
        {
            // Produces three lines, one each for event capture, outbound packaging and inbound
            // transfer, each reading enabled or disabled. The values come through the
            // template-aware getters.
            get
            {
                StringBuilder processStatus = new StringBuilder();
                if (CaptureEvents)
                {
                    processStatus.AppendLine(Lorvevex.Replicator.Utilities.ResourceText.GetString("SRVR_EVENT_CAPTURE_ENABLED"));
                }
                else
                {
                    processStatus.AppendLine(Lorvevex.Replicator.Utilities.ResourceText.GetString("SRVR_EVENT_CAPTURE_DISABLED"));
                }
                if (EnableOutbound)
                {
                    processStatus.AppendLine(Lorvevex.Replicator.Utilities.ResourceText.GetString("SRVR_OUTBOUND_PACKAGING_ENABLED"));
                }
                else
                {
                    processStatus.AppendLine(Lorvevex.Replicator.Utilities.ResourceText.GetString("SRVR_OUTBOUND_PACKAGING_DISABLED"));
                }
                if (EnableInbound)
                {
                    processStatus.AppendLine(Lorvevex.Replicator.Utilities.ResourceText.GetString("SRVR_INBOUND_TRANSFER_ENABLED"));
                }
                else
                {
                    processStatus.AppendLine(Lorvevex.Replicator.Utilities.ResourceText.GetString("SRVR_INBOUND_TRANSFER_DISABLED"));
                }
                return processStatus.ToString();
            }
        }

        #endregion Processing Methods
        #endregion Properties
    }
}
