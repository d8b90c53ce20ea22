/*
 * Serves as the replication product's application root: it finds the install, template and data
 * folders, picks a SharePoint-version-specific subclass to create, and loads configuration values
 * and collections only when they are first read. Farm name, telemetry and minimal-hooks flags come
 * from the Replicator config database through a short-lived ReplicatorConfigDAL, and each is
 * cached after its first read. Collections of events, publish servers and KPI sets are built
 * against ReplicatorConnection, refreshed once, and kept; construction errors are rethrown as
 * ReplicatorException. Static path and settings values are shared by all instances. Dispose
 * releases the publish servers, replication engines and SharePoint config database before handing
 * off to the base class.
 */
using System;
using System.Collections;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Xml.XPath;
using Microsoft.Win32;

using Brabefen.Connections.Replicator;
using Brabefen.Connections.SOM;
using Brabefen.Licensing;
using Brabefen.Replicator;
using Brabefen.Replicator.KPI;
using Brabefen.Replicator.Utilities;

using Lorvevex.Replicator.Features;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using Lorvevex.Common;

using Brabefen.Replicator.Interfaces.CloudServices;
using Brabefen.Replicator.Interfaces.Monitor;
using Connection = Brabefen.Connections.Replicator.Connection;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// The application root object of the replication product.
    /// </summary>
    public partial class Replicator : ApplicationRoot
    {
        #region Constructor, Destructor, & Create method

        private const Int32 DEPLOYMENT_WAIT_TIME = 30;

        public const string TORNENOR_AUTHENTICATION_ENDPOINT_PROD_URL = "https://login.auth.example";
        public const string TORNENOR_AUTHENTICATION_ENDPOINT_QA_URL = "https://qaauth.auth.example";
        public const string TORNENOR_AUTHENTICATION_ENDPOINT_TEST_URL = "https://testauth.auth.example";

        /// <summary>
        /// Owned by this instance: Dispose disposes it and sets it to null.
        /// </summary>
        private ReplicationEngineCollection _replicationEngines;
        /// <summary>
        /// An empty string marks the name as not loaded. If the database also yields an empty name,
        /// every read queries again, and setting the property to empty makes the next read reload
        /// from the database.
        /// </summary>
        private string _replicatorFarmFriendlyName = string.Empty;

        public Replicator()
        {
        }

        public string FarmFriendlyName
        {
            get
            {
                if (_replicatorFarmFriendlyName == string.Empty && ReplicatorConnection.ReplicatorConfigDatabaseExists && ReplicatorConnection.ReplicatorConfigDatabase.Version >= REPLICATOR_MIN_DB_VERSION_FARM_ID)
                {
                    // The DAL is created for a single read and disposed straight after it by the
                    // using block.
                    using (Lorvevex.Replicator.Data.ReplicatorConfigDAL dal = new Lorvevex.Replicator.Data.ReplicatorConfigDAL(this, ReplicatorConnection.ReplicatorConfigDatabase))
                        _replicatorFarmFriendlyName = dal.GetReplicatorFarmFriendlyName();
                }

                return _replicatorFarmFriendlyName;
            }

            set 
            { 
                // Assigning the current value does nothing, so re-assigning the loaded name does
                // not raise the dirty flag. Nothing in this getter or setter clears the flag
                // again.
                if (value != _replicatorFarmFriendlyName)
                {
                    _replicatorFarmFriendlyName = value;
                    _replicatorFarmFriendlyNameIsDirty = true;
                }
            }
        }

        /// <summary>
        /// Walks the execution trace source's listeners and stamps the engine name, Replicator
        /// build and SharePoint version onto the first ReplicatorTraceListener it finds. The early
        /// return leaves any later listener of that type unchanged, and with no such listener the
        /// call does nothing.
        /// </summary>
        internal static void setupListener(string EngineName)
        {
            foreach (TraceListener listener in GeneralSettings.ExecutionTraceSource.Listeners)
            {
                if (listener is ReplicatorTraceListener)
                {
                    ((ReplicatorTraceListener)listener).EngineName = EngineName;
                    ((ReplicatorTraceListener)listener).ReplicatorVersion = ReplicatorBuild;
                    ((ReplicatorTraceListener)listener).SharePointVersion = WSSVersionHelper.SharePointVersionNumber;
                    return;
                }
            }
        }

        /// <summary>
        /// The _disposed guard makes repeated calls harmless. Owned members are disposed only when
        /// Disposing is true, and each is set to null so later property reads do not return a
        /// disposed object.
        /// </summary>
        public override void Dispose(bool Disposing)
        {
            if (!_disposed)
            {
                try
                {
                    if (Disposing)
                    {
                        if (_publishServers != null)
                        {
                            _publishServers.Dispose();
                            _publishServers = null;
                        }

                        if (_replicationEngines != null)
                        {
                            _replicationEngines.Dispose();
                            _replicationEngines = null;
                        }

                        if (_sharepointConfigDB != null)
                        {
                            _sharepointConfigDB.Dispose();
                            _sharepointConfigDB = null;
                        }
                    }
                }
                finally
                {
                    // Called in finally so the base class cleans up even when one of the owned
                    // members throws while being disposed.
                    base.Dispose(Disposing);
                }
            }

            _disposed = true;
        }

        #endregion

        /// <summary>
        /// Cached in a static field, so the registry is read once per process unless the cached
        /// value is empty.
        /// </summary>
        public static string InstallPath
        {
            get
            {
                if (_repInstallPath == null || _repInstallPath.Length == 0)
                {
                    _repInstallPath = getInstallLocationFromReg();
                    // Every SharePoint version other than "WSS30" gets the WSS40 folder. For
                    // example, with the default location the result is c:\Program
                    // Files\Brabefen\Replicator\WSS40\.
                    if (WSSVersionString == "WSS30")
                    {
                        // The folder name is appended with no separator. The default location
                        // already ends with a backslash, which gives the example path above.
                        _repInstallPath = _repInstallPath + @"WSS30\";
                    }
                    else
                    {
                        _repInstallPath = _repInstallPath + @"WSS40\";
                    }
                }

                return _repInstallPath;                
            }
        }

        /// <summary>
        /// Builds on InstallPath. With the default location this gives c:\Program
        /// Files\Brabefen\Replicator\WSS40\Templates\SDC\Packages\PackageData\.
        /// </summary>
        internal static string SDCTemplatePath
        {
            get 
            {
                if (_sdcTemplatePath == null || _sdcTemplatePath.Length == 0)
                {
                    _sdcTemplatePath = InstallPath + @"Templates\SDC\Packages\PackageData\";
                }

                return _sdcTemplatePath; 
            }
        }

        public static string DataPath
        {
            get
            {
                if (_repDataPath == null || _repDataPath.Length == 0)
                {
                    // _repDataPath is null or empty at this point, and C# concatenates null as an
                    // empty string. The result is therefore InstallPath plus "Data\", for example
                    // c:\Program Files\Brabefen\Replicator\WSS40\Data\.
                    _repDataPath = _repDataPath + InstallPath + @"Data\";
                }

                return _repDataPath;
            }
        }

        /// <summary>
        /// The nullable field tells "not yet loaded" apart from a loaded false. Unlike
        /// FarmFriendlyName, this getter does not check that the config database exists before
        /// querying it. Assigning the property only replaces the cached value; nothing here writes
        /// it to the database.
        /// </summary>
        public bool EnableTelemetry
        {
            get
            {
                if (!_enableTelemetry.HasValue)
                {
                    using (Lorvevex.Replicator.Data.ReplicatorConfigDAL dal = new Lorvevex.Replicator.Data.ReplicatorConfigDAL(this, ReplicatorConnection.ReplicatorConfigDatabase))
                    {
                        bool enableTelemetry;
                        dal.GetTelemetry(out enableTelemetry, false);
                        _enableTelemetry = enableTelemetry;
                    }
                }

                return _enableTelemetry.Value;
            }

            set { _enableTelemetry = value; }
        }

        /// <summary>
        /// Uses the same load-once pattern as EnableTelemetry. A value set through the setter
        /// replaces the cache, so the database is never read afterwards.
        /// </summary>
        public bool EnableMinimalHooksMode
        {
            get
            {
                if (!_enableMinimalHooksMode.HasValue)
                {
                    using (Lorvevex.Replicator.Data.ReplicatorConfigDAL dal = new Lorvevex.Replicator.Data.ReplicatorConfigDAL(this, ReplicatorConnection.ReplicatorConfigDatabase))
                    {
                        bool enableMinimalHooksMode;
                        dal.GetEnableMinimalHooksMode(out enableMinimalHooksMode);
                        _enableMinimalHooksMode = enableMinimalHooksMode;
                    }
                }

                return _enableMinimalHooksMode.Value;
            }

            set { _enableMinimalHooksMode = value; }
        }

        private bool _replicatorFarmFriendlyNameIsDirty = false;
        private bool _disposed;
        private bool? _enableTelemetry;
        private bool? _enableMinimalHooksMode;

        /// <summary>
        /// Builds the URL from the Default-zone response URI of the local Central Administration
        /// application. SharePoint major versions below 14 get the page under "_admin/", and later
        /// versions get it at the root.
        /// </summary>
        public static string SPApplicationManagementUrl
        {
            get
            {
                SPAdministrationWebApplication admService = SPAdministrationWebApplication.Local;

                Uri uriSiteRoot = admService.GetResponseUri(SPUrlZone.Default);

                if (WSSVersionHelper.SharePointVersionNumber.Major < 14) //WSS V3.0
                    return uriSiteRoot + "_admin/applications.aspx";
                else
                    return uriSiteRoot + "applications.aspx";
            }
        }

        /// <summary>
        /// Unlike SPApplicationManagementUrl, this page sits under "_admin/" on every SharePoint
        /// version.
        /// </summary>
        public static string MonitorReplicatorSPAdminUrl
        {
            get 
            {
                SPAdministrationWebApplication admService = SPAdministrationWebApplication.Local;

                Uri uriSiteRoot = admService.GetResponseUri(SPUrlZone.Default);
                return uriSiteRoot + "_admin/Lorvevex/Replicator/MonitorReplicator.aspx";
            }
        }

        private readonly Guid REPLICATOR_UPGRADE_FARM_ID = new Guid("11111111-1111-1111-1111-111111111111");
        /// <summary>
        /// Gates the farm friendly name read: older config databases are never queried for it.
        /// </summary>
        private readonly Version REPLICATOR_MIN_DB_VERSION_FARM_ID = new Version("7.1.0.0");

        /// <summary>
        /// Creates the concrete type by full type name and passes args to its constructor. WSS 3.0
        /// gets this class; every other version gets the WSS40 type. The cast requires the created
        /// type to derive from Replicator.
        /// </summary>
        public static Replicator Create(params object[] args)
        {
            Replicator result = null;

            //do we need code specific to this sharepoint version?
            //if we do we can alter this code.
            if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
            {
                result = (Replicator)WSSVersionHelper.CreateInstance("Lorvevex.Replicator.Replicator", args);
            }
            else
            {
                result = (Replicator)WSSVersionHelper.CreateInstance("Brabefen.Replicator.WSS40.Replicator", args);
            }
            return result;
        }

        internal const string DEFAULTINSTALLLOCATION = @"c:\Program Files\Brabefen\Replicator\";

        /// <summary>
        /// Tries the Wow6432Node key first, then the native key, then the default location.
        /// GetValue returns DEFAULTINSTALLLOCATION when the key exists but has no InstallLocation
        /// value. In that case the first lookup already gives the default and the second key is
        /// never read.
        /// </summary>
        private static string getInstallLocationFromReg()
        {
            string installLocation = string.Empty;
            RegistryKey rk = null;
            try
            {
                rk = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Brabefen\Replicator\");
                // A value of another type fails the string cast. The empty catch swallows that
                // error along with any registry error, which leaves installLocation empty so the
                // next fallback runs.
                if (rk != null) installLocation = (string)rk.GetValue("InstallLocation", DEFAULTINSTALLLOCATION);
            }
            catch { }
            finally
            {
                if (rk != null)
                {
                    rk.Close();
                    rk = null;
                }
            }

            // Reached only when the first key was missing, failed or held an empty string.
            if (installLocation == null || installLocation.Length == 0)
            {
                try
                {
                    rk = Registry.LocalMachine.OpenSubKey(@"Software\Brabefen\Replicator\");
                    if (rk != null) installLocation = (string)rk.GetValue("InstallLocation", DEFAULTINSTALLLOCATION);
                }
                catch { }
                finally
                {
                    if (rk != null)
                    {
                        rk.Close();
                        rk = null;
                    }
                }
            }

            // The last fallback, so the method never returns null or an empty string.
            if (installLocation == null || installLocation.Length == 0)
                installLocation = DEFAULTINSTALLLOCATION;

            return installLocation;
        }
        #region Overriden properties and methods

        internal const string PRODUCTNAME = "Lorvevex Replicator for SharePoint";
        internal override string ProductName
        {
            get
            {
                return PRODUCTNAME;
            }
        }

        internal const string SHORTPRODUCTNAME = "Replicator";
        internal override string ShortProductName
        {
            get
            {
                return SHORTPRODUCTNAME;
            }
        }

        /// <summary>
        /// Lets shared base-class code raise the product-specific exception type.
        /// </summary>
        internal override ApplicationException createApplicationException(string Message)
        {
            return new ReplicatorException(Message);
        }

        internal override ApplicationException createApplicationException(string Message, Exception InnerException)
        {
            return new ReplicatorException(Message, InnerException);
        }

        /// <summary>
        /// Shares the static field with Settings. It returns null until some instance has read
        /// Settings.
        /// </summary>
        public static ReplicatorSettings ReplicatorSettings
        {
            get { return _replicatorSettings; }
        }

        public ReplicatorSettings Settings
        {
            get
            {
                if (_replicatorSettings == null)
                {
                    // Reads the application configuration section named "Replicator". Any failure
                    // is swallowed, and a default ReplicatorSettings object is used instead.
                    try { _replicatorSettings = (ReplicatorSettings)System.Configuration.ConfigurationManager.GetSection(SHORTPRODUCTNAME); }
                    catch { }

                    if (_replicatorSettings == null)
                        _replicatorSettings = new ReplicatorSettings();
                }
                
                return _replicatorSettings;
            }
        }

        internal Versions VersionDetails
        {
            get { return _versions; }
        }

        #endregion

        private Connection _replicatorConnection;
        /// <summary>
        /// Gets a <see cref="Connection"/> object to the database containing all Replicator Config information.
        /// </summary>
        public Connection ReplicatorConnection
        {
            get
            {
                // Created on first use and then reused; nothing here guards against two threads
                // creating it at once.
                if (_replicatorConnection == null)
                    _replicatorConnection = new Connection(this);

                return _replicatorConnection;
            }
        }

        /// <summary>
        /// A separate flag is needed because the field's default of true cannot show whether a
        /// value was already chosen. If the setter runs first, the configuration setting is never
        /// consulted.
        /// </summary>
        private bool _enableConnectionPoolingSet = false;
        private bool _enableConnectionPooling = true;
        public bool EnableConnectionPooling
        {
            get
            {
                if (!_enableConnectionPoolingSet)
                {
                    _enableConnectionPooling = Settings.GeneralSettings.UseConnectionPooling;
                    _enableConnectionPoolingSet = true;
                }

                return _enableConnectionPooling;
            }

            set
            {
                _enableConnectionPooling = value;
                _enableConnectionPoolingSet = true;
            }
        }

        private Guid _replicatorFarmID = Guid.Empty;

        private ReplicatorEventsCollection _replicatorEventsList;
        /// <summary>
        /// If construction throws, the field stays null, so the next read tries again.
        /// ApplicationException is rethrown as ReplicatorException with the same message and inner
        /// exception.
        /// </summary>
        public ReplicatorEventsCollection ReplicatorEventsList
        {
            get
            {
                try
                {
                    if (_replicatorEventsList == null)
                        _replicatorEventsList = new ReplicatorEventsCollection(this, ReplicatorConnection.ReplicatorConfigDatabase, null);

                    return _replicatorEventsList;
                }
                catch (ApplicationException ex)
                {
                    Exception Inner = null;
                    if (ex.InnerException != null)
                        Inner = ex.InnerException;

                    throw new ReplicatorException(ex.Message, Inner);
                }
            }
        }

        /// <summary>
        /// Built in memory with no database access; the catch only rewraps an ApplicationException
        /// from the constructor.
        /// </summary>
        private EventGroupCollection _eventGroupCollection;
        public EventGroupCollection EventGroups
        {
            get
            {
                try
                {
                    if (_eventGroupCollection == null)
                    {
                        _eventGroupCollection = new EventGroupCollection();
                    }

                    return _eventGroupCollection;
                }
                catch (ApplicationException ex)
                {
                    Exception Inner = null;
                    if (ex.InnerException != null)
                        Inner = ex.InnerException;

                    throw new ReplicatorException(ex.Message, Inner);
                }
            }
        }

        private PublishServerCollection _publishServers;
        /// <summary>
        /// The collection is refreshed right after construction, so the first caller receives
        /// loaded data; later reads return the same instance without refreshing.
        /// </summary>
        public PublishServerCollection PublishServers
        {
            get
            {
                try
                {
                    if (_publishServers == null)
                    {
                        _publishServers = new PublishServerCollection(this, this.ReplicatorConnection.ReplicatorConfigDatabase, null);
                        _publishServers.Refresh();
                    }

                    return _publishServers;
                }
                catch (ApplicationException ex)
                {
                    Exception Inner = null;
                    if (ex.InnerException != null)
                        Inner = ex.InnerException;

                    throw new ReplicatorException(ex.Message, false, null);
                }
            }
        }

        private ReplicatorKPISetCollection _allKPISets;
        /// <summary>
        /// Built with null as the third constructor argument, while LocalFarmKPISets passes true;
        /// otherwise the two are created and refreshed the same way.
        /// </summary>
        public ReplicatorKPISetCollection AllKPISets
        {
            get
            {
                try
                {
                    if (_allKPISets == null)
                    {
                        _allKPISets = new ReplicatorKPISetCollection(this, ReplicatorConnection.ReplicatorConfigDatabase, null);
                        _allKPISets.Refresh();
                    }

                    return _allKPISets;
                }
                catch (ApplicationException ex)
                {
                    Exception Inner = null;
                    if (ex.InnerException != null)
                        Inner = ex.InnerException;

                    throw new ReplicatorException(ex.Message, Inner);
                }
            }
        }

        private ReplicatorKPISetCollection _localFarmKPISets;
        public ReplicatorKPISetCollection LocalFarmKPISets
        {
            get
            {
                try
                {
                    if (_localFarmKPISets == null)
                    {
                        // The third argument true is the only difference from AllKPISets.
                        _localFarmKPISets = new ReplicatorKPISetCollection(this, ReplicatorConnection.ReplicatorConfigDatabase, true);
                        _localFarmKPISets.Refresh();
                    }

                    return _localFarmKPISets;
                }
                catch (ApplicationException ex)
                {
                    Exception Inner = null;
                    if (ex.InnerException != null)
                        Inner = ex.InnerException;

                    throw new ReplicatorException(ex.Message, Inner);
                }
            }
        }

        private ReplicatorKPISetCollection _adminFarmStatusKPISets;
        public ReplicatorKPISetCollection AdminFarmStatusKPISets
        {
            get
            {
                try
                {
                    if (_adminFarmStatusKPISets == null)
                    {
                        // Stored through the base collection type but created as
                        // AdminFarmStatusReplicatorKPISetCollection, so any behaviour that
                        // subclass overrides applies to this property.
                        _adminFarmStatusKPISets = new AdminFarmStatusReplicatorKPISetCollection(this, ReplicatorConnection.ReplicatorConfigDatabase, null);
                        _adminFarmStatusKPISets.Refresh();
                    }

                    return _adminFarmStatusKPISets;
                }
                catch (ApplicationException ex)
                {
                    Exception Inner = null;
                    if (ex.InnerException != null)
                        Inner = ex.InnerException;

                    throw new ReplicatorException(ex.Message, Inner);
                }
            }
        }

        private ReplicatorKPISet _localFarmStatusKPISet;
        /// <summary>
        /// Takes the first engine flagged as UtilityEngine, then the first of its local-farm KPI
        /// sets whose OwnerId equals the string form of KPI_SET_REPLICATOR_STATUS_ID. If there is
        /// no utility engine or no matching set, null is returned and the search runs again on the
        /// next read.
        /// </summary>
        public ReplicatorKPISet LocalFarmStatusKPISet
        {
            get
            {
                if (_localFarmStatusKPISet == null)
                {
                    ReplicationEngine designated = null;
                    foreach (ReplicationEngine engine in this.ReplicationEngines)
                    {
                        if (engine.UtilityEngine)
                        {
                            designated = engine;
                            break;
                        }
                    }

                    if (designated != null)
                    {
                        foreach (ReplicatorKPISet set in this.LocalFarmKPISets.GetKPISetByEngineName(designated.Name))
                        {
                            if (set.OwnerId == KPIConstants.KPI_SET_REPLICATOR_STATUS_ID.ToString())
                            {
                                _localFarmStatusKPISet = set;
                                break;
                            }
                        }
                    }
                }

                return _localFarmStatusKPISet;
            }
        }

        /// <summary>
        /// Clears the cached set so the next LocalFarmStatusKPISet read scans the engines and KPI
        /// sets again.
        /// </summary>
        internal void refreshLocalFarmStatusKPISet()
        {
            _localFarmStatusKPISet = null;
        }

        private int _serverCount;
        private Hashtable _products;
        private SupportedWebPartsCollection _SupportedWebPartsCollection;
        SupportedWSSVersion wssVersionInfo = null;
        private SupportedWSSVersionsCollection _supportedWSSVersionsCollection;
        private bool _replicatorFarmIDIsDirty = false;
        private AdminFarmSettings _adminFarmSettings;
        private TornenorSettings _tornenorSettings;
        private ReplicatorLicense _license;
        private UNCDefaultPath _uncDefaultPath;
        private Brabefen.Replicator.LocalAdminUser _localAdminUser;

        private const string KPI_RESULTS_EXPORT_VERSIONNAMESPACE = "http://schemas.example/KPIResultant/1.0";

        #region Constants
        private const string REP_KPI_DEFAULT_SETTINGS_FILE_NAME = "DefaultReplicatorKPISettings.xml";
        private const string REP_KPI_DEFAULT_SETTINGS_FILE_NAME_WSS30 = "DefaultReplicatorKPISettingsWSS30.xml";
        private const string REP_KPI_DEFAULT_SETTINGS_FILE_EMBED = "Brabefen.Replicator.KPI.";

        #endregion

        /// <summary>
        /// Owned by this instance and released in Dispose along with the publish servers and
        /// engines.
        /// </summary>
        private Lorvevex.Replicator.Utilities.Databases.ConfigDatabase _sharepointConfigDB;

        #region Monitoring Service

        private IMonitorConnection _monitorConnection;

        #endregion Monitoring Service

        #region Cloud Services

        private ICloudServicesConnection _cloudServicesConnection;

        #endregion Cloud Services
    }
}
