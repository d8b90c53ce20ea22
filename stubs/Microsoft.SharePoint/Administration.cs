// Stands in for Microsoft.SharePoint.Administration: the farm, its servers and services, web applications and their site collections, timer jobs, held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>Settings of the stand-in farm, read from appSettings or the environment ("SPStub.*"), pointing at this machine.</summary>
    internal static class SPStubSettings
    {
        internal static string Get(string name, string fallback)
        {
            string value = null;
            try { value = ConfigurationManager.AppSettings["SPStub." + name]; } catch (ConfigurationErrorsException) { }
            if (string.IsNullOrEmpty(value)) value = Environment.GetEnvironmentVariable("SPSTUB_" + name.ToUpperInvariant());
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }

    public enum SPObjectStatus { Online = 0, Disabled = 1, Offline = 2, Unprovisioning = 3, Provisioning = 4, Upgrading = 5 }

    public enum SPUrlZone { Default = 0, Intranet = 1, Internet = 2, Custom = 3, Extranet = 4 }

    public enum SPPrefixType { WildcardInclusion = 0, ExplicitInclusion = 1 }

    public enum SPSolutionDeploymentJobType { Deploy = 0, Retract = 1 }

    /// <summary>Marks a field of a persisted object (a timer job) as kept with it in the farm.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistedAttribute : Attribute { }

    /// <summary>Base of the farm's named objects: an id, a name, a property bag and a parent.</summary>
    public class SPPersistedObject
    {
        private readonly Hashtable _properties = new Hashtable();

        protected SPPersistedObject() { Id = Guid.NewGuid(); }
        protected SPPersistedObject(string name, SPPersistedObject parent) : this() { Name = name; Parent = parent; }
        protected SPPersistedObject(string name, SPPersistedObject parent, Guid id) { Name = name; Parent = parent; Id = id; }

        public Guid Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string DisplayName { get { return Name; } }
        public virtual string TypeName { get { return GetType().FullName; } }
        public SPPersistedObject Parent { get; internal set; }
        public SPFarm Farm { get { return SPFarm.Local; } }
        public Hashtable Properties { get { return _properties; } }
        public SPObjectStatus Status { get; set; }
        public virtual void Update() { SPFarmStore.Changed(); }
        public virtual void Update(bool ensure) { Update(); }
        /// <summary>
        /// Delete and Unprovision do nothing on this base class, whereas SharePoint's
        /// SPPersistedObject.Delete removes the object from the configuration database. Here only
        /// the overrides on web applications, timer jobs and solutions take an object out of its
        /// collection.
        /// </summary>
        public virtual void Delete() { }
        public virtual void Provision() { Status = SPObjectStatus.Online; }
        public virtual void Unprovision() { }
        public override string ToString() { return Name; }
    }

    public class SPPersistedObjectCollection<T> : SPStubCollection<T> where T : SPPersistedObject
    {
        public new IEnumerator<T> GetEnumerator() { return Items.ToList().GetEnumerator(); }
        public T this[string name] { get { return Items.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)); } }
        public T this[Guid id] { get { return Items.FirstOrDefault(o => o.Id == id); } }
        /// <summary>
        /// The type argument U is ignored, so this returns the first item with that name whatever
        /// its type. SharePoint's GetValue&lt;U&gt; looks for an object of type U.
        /// </summary>
        public T GetValue<U>(string name) where U : T { return this[name]; }
        internal void Add(T item) { if (!Items.Contains(item)) Items.Add(item); }
        internal void Remove(T item) { Items.Remove(item); }
    }

    /// <summary>The farm: servers, services (with the content service's web applications), feature definitions, solutions.</summary>
    public class SPFarm : SPPersistedObject
    {
        private static SPFarm _local;
        private static readonly object _sync = new object();

        private SPFarm() : base(SPStubSettings.Get("FarmName", "SharePoint_Config"), null)
        {
            BuildVersion = new Version(SPStubSettings.Get("BuildVersion", "15.0.4569.1000"));
            Servers = new SPServerCollection();
            Services = new SPServiceCollection();
            Solutions = new SPSolutionCollection();
            FeatureDefinitions = new SPFeatureDefinitionCollection();
            string serverName = SPStubSettings.Get("ServerName", Environment.MachineName);
            Servers.Add(new SPServer(serverName, this) { Address = SPStubSettings.Get("ServerAddress", "127.0.0.1") });
        }

        /// <summary>The farm of this process, created on first use.</summary>
        public static SPFarm Local
        {
            get
            {
                lock (_sync)
                {
                    // The farm is built in memory from settings on first read, so Local is never
                    // null here. SharePoint's SPFarm.Local returns null on a machine that is not
                    // joined to a farm.
                    if (_local == null)
                    {
                        _local = new SPFarm();
                        _local.Init();
                        SPFarmStore.Load(_local);
                        _local.Provision();
                    }
                    return _local;
                }
            }
        }

        private void Init()
        {
            SPWebService content = new SPWebService("", this);
            Services.Add(content);
            Services.Add(new SPWebService("WSS_Administration", this) { IsAdministration = true });
            TimerService = new SPTimerService(this);
            Services.Add(TimerService);
            SPDatabaseServiceInstance db = new SPDatabaseServiceInstance(SPStubSettings.Get("DatabaseServer", "127.0.0.1"));
            ConfigDatabase = new SPConfigDatabase(SPStubSettings.Get("ConfigDatabaseName", "SharePoint_Config"), db);
        }

        /// <summary>
        /// Makes the web applications that the "SPStub.WebApplications" setting lists (URLs separated by ';'), each with a
        /// root site collection owned by the "SPStub.FarmAdmin" account, where the farm doesn't hold them yet, and Central
        /// Administration where the "SPStub.CentralAdminUrl" setting names it.
        /// </summary>
        public override void Provision()
        {
            if (SPStubSettings.Get("CentralAdminUrl", null) != null) SPAdministrationWebApplication.GetInstanceLocalToFarm(this);
            string urls = SPStubSettings.Get("WebApplications", null);
            if (string.IsNullOrEmpty(urls)) return;
            foreach (string url in urls.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Uri uri = new Uri(url.Trim());
                if (SPWebApplication.Lookup(uri) != null) continue;
                SPWebApplication app = new SPWebApplicationBuilder(this) { DefaultZoneUri = uri, ServerComment = "SharePoint - " + uri.Port }.Create();
                string admin = SPStubSettings.Get("FarmAdmin", Environment.UserDomainName + "\\" + Environment.UserName);
                app.Sites.Add("/", "Home", "", 1033, "STS#0", admin, admin, "");
            }
        }

        public Version BuildVersion { get; private set; }
        public SPServerCollection Servers { get; private set; }
        public SPServiceCollection Services { get; private set; }
        public SPSolutionCollection Solutions { get; private set; }
        public SPFeatureDefinitionCollection FeatureDefinitions { get; private set; }
        public SPTimerService TimerService { get; private set; }
        public SPConfigDatabase ConfigDatabase { get; private set; }

        /// <summary>
        /// This always returns null, whatever the name, parent or type. SharePoint's GetObject
        /// looks the object up in the configuration database.
        /// </summary>
        public T GetObject<T>(string name, Guid parentId, Type type) where T : SPPersistedObject { return null; }
        /// <summary>
        /// Only services, their timer jobs and the web applications of web services are searched,
        /// so an id of a server, solution, site collection or a web application's own job gives
        /// null. SharePoint's GetObject(Guid) finds any persisted object of the farm.
        /// </summary>
        public SPPersistedObject GetObject(Guid id)
        {
            foreach (SPService s in Services)
            {
                if (s.Id == id) return s;
                foreach (SPJobDefinition j in s.JobDefinitions) if (j.Id == id) return j;
                SPWebService ws = s as SPWebService;
                if (ws != null) foreach (SPWebApplication w in ws.WebApplications) if (w.Id == id) return w;
            }
            return null;
        }
    }

    public class SPServer : SPPersistedObject
    {
        internal SPServer(string name, SPFarm farm) : base(name, farm) { ServiceInstances = new SPServiceInstanceCollection(); }
        public static SPServer Local { get { return SPFarm.Local.Servers.Cast<SPServer>().First(); } }
        public string Address { get; set; }
        /// <summary>
        /// Every server reports SingleServer. SharePoint gives the role the server was configured
        /// with.
        /// </summary>
        public SPServerRole Role { get { return SPServerRole.SingleServer; } }
        public SPServiceInstanceCollection ServiceInstances { get; private set; }
    }

    public enum SPServerRole { Invalid = 0, WebFrontEnd = 1, Application = 2, SingleServer = 3 }

    public class SPServerCollection : SPPersistedObjectCollection<SPServer> { }

    public class SPService : SPPersistedObject
    {
        protected SPService(string name, SPFarm farm) : base(name, farm) { JobDefinitions = new SPJobDefinitionCollection(this); Instances = new SPServiceInstanceCollection(); }
        public SPJobDefinitionCollection JobDefinitions { get; private set; }
        public SPServiceInstanceCollection Instances { get; private set; }
    }

    public class SPServiceCollection : SPPersistedObjectCollection<SPService>
    {
        public T GetValue<T>() where T : SPService { return Items.OfType<T>().FirstOrDefault(); }
        public new T GetValue<T>(string name) where T : SPService { return Items.OfType<T>().FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
    }

    public class SPServiceInstance : SPPersistedObject
    {
        protected SPServiceInstance() { }
        protected SPServiceInstance(string name, SPPersistedObject parent) : base(name, parent) { }
        public SPServer Server { get { return SPServer.Local; } }
        public SPService Service { get; internal set; }
        public bool Hidden { get; set; }
    }

    public class SPServiceInstanceCollection : SPPersistedObjectCollection<SPServiceInstance> { }

    public class SPDatabaseServiceInstance : SPServiceInstance
    {
        internal SPDatabaseServiceInstance(string server) : base(server, null) { }
        public string NormalizedDataSource { get { return Name; } }
    }

    public class SPOutboundMailServiceInstance : SPServiceInstance
    {
        internal SPOutboundMailServiceInstance(string server) : base(server, null) { }
    }

    /// <summary>A database of the farm; the server and name come from the stand-in's settings.</summary>
    public class SPDatabase : SPPersistedObject
    {
        internal SPDatabase(string name, SPDatabaseServiceInstance server) : base(name, server) { ServiceInstance = server; }
        public SPDatabaseServiceInstance ServiceInstance { get; private set; }
        public string Server { get { return ServiceInstance.NormalizedDataSource; } }
        public string DatabaseConnectionString { get { return "Data Source=" + Server + ";Initial Catalog=" + Name + ";Integrated Security=True"; } }
    }

    public class SPConfigDatabase : SPDatabase
    {
        internal SPConfigDatabase(string name, SPDatabaseServiceInstance server) : base(name, server) { }
    }

    public class SPContentDatabase : SPDatabase
    {
        internal SPContentDatabase(string name, SPDatabaseServiceInstance server, SPWebApplication webApplication) : base(name, server)
        {
            WebApplication = webApplication;
        }
        public SPWebApplication WebApplication { get; private set; }
        public SPSiteCollection Sites { get { return WebApplication.Sites; } }
        /// <summary>
        /// This is always false here, while SharePoint reports whether the database schema is older
        /// than the farm's build.
        /// </summary>
        public bool NeedsUpgrade { get { return false; } }

        /// <summary>The changes of this content database in the change log.</summary>
        public SPChangeCollection GetChanges(SPChangeQuery query) { Guid id = Id; return SPChangeLog.Read(query, c => c.ContentDbId == id); }
        public SPChangeCollection GetChanges(SPChangeToken changeToken) { return GetChanges(new SPChangeQuery(true, true) { ChangeTokenStart = changeToken }); }
    }

    public class SPContentDatabaseCollection : SPPersistedObjectCollection<SPContentDatabase>
    {
        public SPContentDatabaseCollection() { }
        public SPContentDatabase Add(string databaseServer, string databaseName, string username, string password, int warningSiteCount, int maximumSiteCount, int status)
        {
            // A web application in this stub only ever has the one content database its
            // constructor makes. SharePoint's Add creates and attaches a new content database
            // instead of throwing.
            throw new NotSupportedException("The stand-in farm has one content database per web application.");
        }
    }

    /// <summary>The content (or administration) web service: holds the web applications.</summary>
    public class SPWebService : SPService
    {
        internal SPWebService(string name, SPFarm farm) : base(name, farm)
        {
            WebApplications = new SPWebApplicationCollection();
            Features = new SPFeatureCollection(SPFeatureScope.Farm);
        }

        internal bool IsAdministration { get; set; }

        public static SPWebService ContentService { get { return SPFarm.Local.Services.OfType<SPWebService>().First(s => !s.IsAdministration); } }
        public static SPWebService AdministrationService { get { return SPFarm.Local.Services.OfType<SPWebService>().First(s => s.IsAdministration); } }
        public SPWebApplicationCollection WebApplications { get; private set; }
        public SPFeatureCollection Features { get; private set; }
    }

    public class SPWebServiceInstance : SPServiceInstance
    {
        private static SPWebServiceInstance _local;
        private SPWebServiceInstance() : base("SPWebServiceInstance", SPServer.Local) { Service = SPWebService.ContentService; }

        /// <summary>The content web service's instance on this server.</summary>
        public static SPWebServiceInstance LocalContent { get { return _local ?? (_local = new SPWebServiceInstance()); } }
    }

    public class SPWebApplicationCollection : SPPersistedObjectCollection<SPWebApplication> { }

    /// <summary>A prefix (managed path) of a web application.</summary>
    public sealed class SPPrefix
    {
        internal SPPrefix(string name, SPPrefixType type) { Name = name; PrefixType = type; }
        public string Name { get; private set; }
        public SPPrefixType PrefixType { get; private set; }
    }

    public sealed class SPPrefixCollection : SPStubCollection<SPPrefix>
    {
        public SPPrefix this[string name] { get { return Items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); } }
        public bool Contains(string name) { return this[name] != null; }
        public SPPrefix Add(string name, SPPrefixType type) { SPPrefix p = new SPPrefix(name, type); Items.Add(p); return p; }
    }

    /// <summary>A URL of a web application in a zone.</summary>
    public sealed class SPAlternateUrl
    {
        public SPAlternateUrl(Uri uri, SPUrlZone zone) { Uri = uri; UrlZone = zone; }

        /// <summary>The alternate URL of a web application that the URL starts with, or null.</summary>
        public static SPAlternateUrl Lookup(Uri uri)
        {
            SPWebApplication app = SPWebApplication.Lookup(uri);
            if (app == null) return null;
            string authority = uri.GetLeftPart(UriPartial.Authority);
            return app.AlternateUrls.FirstOrDefault(a => string.Equals(a.Uri.GetLeftPart(UriPartial.Authority), authority, StringComparison.OrdinalIgnoreCase));
        }
        public Uri Uri { get; private set; }
        public string IncomingUrl { get { return Uri.ToString().TrimEnd('/'); } }
        public SPUrlZone UrlZone { get; private set; }
    }

    public sealed class SPAlternateUrlCollection : SPStubCollection<SPAlternateUrl>
    {
        public SPAlternateUrl GetResponseUrl(SPUrlZone zone) { return Items.FirstOrDefault(u => u.UrlZone == zone) ?? Items.FirstOrDefault(); }
        public void Add(SPAlternateUrl url) { Items.Add(url); }
        public void Update() { }
    }

    /// <summary>A web application: one URL (plus alternates), its site collections and content database.</summary>
    public class SPWebApplication : SPPersistedObject
    {
        internal SPWebApplication(string name, SPWebService service, Uri url) : base(name, service)
        {
            WebService = service;
            AlternateUrls = new SPAlternateUrlCollection();
            AlternateUrls.Add(new SPAlternateUrl(url, SPUrlZone.Default));
            Sites = new SPSiteCollection(this);
            ContentDatabases = new SPContentDatabaseCollection();
            SPDatabaseServiceInstance db = new SPDatabaseServiceInstance(SPStubSettings.Get("DatabaseServer", "127.0.0.1"));
            ContentDatabases.Add(new SPContentDatabase(SPStubSettings.Get("ContentDatabaseName", "WSS_Content") + (service.WebApplications.Count == 0 ? "" : "_" + url.Port), db, this));
            JobDefinitions = new SPJobDefinitionCollection(this);
            Prefixes = new SPPrefixCollection();
            Prefixes.Add("", SPPrefixType.ExplicitInclusion);
            Prefixes.Add("sites", SPPrefixType.WildcardInclusion);
            Features = new SPFeatureCollection(SPFeatureScope.WebApplication);
            RecycleBinEnabled = true;
            OutboundMailServiceInstance = new SPOutboundMailServiceInstance(SPStubSettings.Get("MailServer", "127.0.0.1"));
        }

        public SPWebService WebService { get; private set; }
        public SPAlternateUrlCollection AlternateUrls { get; private set; }
        public SPSiteCollection Sites { get; private set; }
        public SPContentDatabaseCollection ContentDatabases { get; private set; }
        public SPJobDefinitionCollection JobDefinitions { get; private set; }
        public SPPrefixCollection Prefixes { get; private set; }
        public SPFeatureCollection Features { get; private set; }
        public bool RecycleBinEnabled { get; set; }
        public bool IsAdministrationWebApplication { get { return WebService.IsAdministration; } }
        public SPOutboundMailServiceInstance OutboundMailServiceInstance { get; private set; }
        public SPApplicationPool ApplicationPool { get; set; } = new SPApplicationPool(SPStubSettings.Get("AppPoolName", "SharePoint - 80"), SPStubSettings.Get("AppPoolAccount", Environment.UserName));

        /// <summary>The IIS settings of each zone (the stand-in serves the default zone only).</summary>
        public Dictionary<SPUrlZone, SPIisSettings> IisSettings
        {
            get { Uri u = GetResponseUri(SPUrlZone.Default); return new Dictionary<SPUrlZone, SPIisSettings> { { SPUrlZone.Default, new SPIisSettings(u) } }; }
        }
        public string OutboundMailSenderAddress { get; set; }

        internal string RootUrl { get { return AlternateUrls.GetResponseUrl(SPUrlZone.Default).IncomingUrl; } }

        public Uri GetResponseUri(SPUrlZone zone) { return AlternateUrls.GetResponseUrl(zone).Uri; }

        /// <summary>The web application whose URL the given one starts with.</summary>
        public static SPWebApplication Lookup(Uri requestUri)
        {
            string authority = requestUri.GetLeftPart(UriPartial.Authority);
            foreach (SPWebService service in SPFarm.Local.Services.OfType<SPWebService>())
                foreach (SPWebApplication app in service.WebApplications)
                    foreach (SPAlternateUrl alt in app.AlternateUrls)
                        if (string.Equals(alt.Uri.GetLeftPart(UriPartial.Authority), authority, StringComparison.OrdinalIgnoreCase))
                            return app;
            return null;
        }

        public override void Delete() { WebService.WebApplications.Remove(this); SPFarmStore.Changed(); }

        internal static SPWebApplication LookupById(Guid id)
        {
            return SPFarm.Local.Services.OfType<SPWebService>().SelectMany(s => s.WebApplications.Items).FirstOrDefault(a => a.Id == id);
        }
    }

    public class SPAdministrationWebApplication : SPWebApplication
    {
        internal SPAdministrationWebApplication(SPWebService service, Uri url) : base("SharePoint Central Administration v4", service, url) { }

        public static SPAdministrationWebApplication Local { get { return GetInstanceLocalToFarm(SPFarm.Local); } }

        /// <summary>The farm's Central Administration application, made on first use at the URL the settings give.</summary>
        public static SPAdministrationWebApplication GetInstanceLocalToFarm(SPFarm farm)
        {
            SPWebService admin = SPWebService.AdministrationService;
            SPAdministrationWebApplication app = admin.WebApplications.OfType<SPAdministrationWebApplication>().FirstOrDefault();
            if (app == null)
            {
                app = new SPAdministrationWebApplication(admin, new Uri(SPStubSettings.Get("CentralAdminUrl", "http://127.0.0.1:2013")));
                admin.WebApplications.Add(app);
                app.Sites.Add("/", "Central Administration", "", 1033, "CENTRALADMIN#0", "SHAREPOINT\\system", "System Account", "");
            }
            return app;
        }
    }

    /// <summary>Builds a web application at a port or host header on the content service.</summary>
    public class SPWebApplicationBuilder
    {
        private readonly SPFarm _farm;
        public SPWebApplicationBuilder(SPFarm farm) { _farm = farm; Port = 80; }
        public int Port { get; set; }
        public string HostHeader { get; set; }
        public string ServerComment { get; set; }
        public Uri DefaultZoneUri { get; set; }
        public string DatabaseName { get; set; }
        public string DatabaseServer { get; set; }
        public bool UseSecureSocketsLayer { get; set; }

        public SPWebApplication Create()
        {
            Uri url = DefaultZoneUri ?? new Uri((UseSecureSocketsLayer ? "https://" : "http://") + (string.IsNullOrEmpty(HostHeader) ? SPServer.Local.Address : HostHeader) + ":" + Port);
            SPWebService service = SPWebService.ContentService;
            if (SPWebApplication.Lookup(url) != null)
                throw new SPException("A web application already uses " + url + ".");
            SPWebApplication app = new SPWebApplication(ServerComment ?? ("SharePoint - " + Port), service, url);
            service.WebApplications.Add(app);
            SPFarmStore.Changed();
            return app;
        }
    }

    /// <summary>The diagnostics (ULS log) service: where its logs go (the "SPStub.LogLocation" setting).</summary>
    public class SPDiagnosticsService : SPService
    {
        private static SPDiagnosticsService _local;
        private SPDiagnosticsService(SPFarm farm) : base("SPDiagnosticsService", farm) { }
        public static SPDiagnosticsService Local { get { return _local ?? (_local = new SPDiagnosticsService(SPFarm.Local)); } }
        public string LogLocation { get; set; } = SPStubSettings.Get("LogLocation", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "spstub", "LOGS"));
    }

    /// <summary>The timer service: holds the farm's timer jobs. A one-time job runs when it is due (SPJobDefinition.Update); recurring ones are only registered.</summary>
    public class SPTimerService : SPService
    {
        internal SPTimerService(SPFarm farm) : base("SPTimerV4", farm) { }
    }

    public enum SPJobLockType { None = 0, ContentDatabase = 1, Job = 2 }

    public class SPJobDefinitionCollection : SPPersistedObjectCollection<SPJobDefinition>
    {
        private readonly SPPersistedObject _owner;
        internal SPJobDefinitionCollection(SPPersistedObject owner) { _owner = owner; }
        public void Remove(Guid id) { SPJobDefinition job = this[id]; if (job != null) Items.Remove(job); }
    }

    /// <summary>A timer job, registered with its web application or service when updated.</summary>
    public class SPJobDefinition : SPPersistedObject
    {
        public SPJobDefinition() { }
        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType) : base(name, webApplication)
        {
            WebApplication = webApplication; Server = server; LockType = lockType;
        }
        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType) : base(name, service)
        {
            Service = service; Server = server; LockType = lockType;
        }

        public SPWebApplication WebApplication { get; private set; }
        public SPService Service { get; private set; }
        public SPServer Server { get; private set; }
        public SPJobLockType LockType { get; private set; }
        public SPSchedule Schedule { get; set; }
        public string Title { get; set; }
        public override string DisplayName { get { return Title ?? Name; } }
        public bool IsDisabled { get; set; }
        public DateTime LastRunTime { get; internal set; }

        private SPJobDefinitionCollection Owner { get { return WebApplication != null ? WebApplication.JobDefinitions : Service != null ? Service.JobDefinitions : SPFarm.Local.TimerService.JobDefinitions; } }

        private SPSchedule _started;

        /// <summary>
        /// Registers the job. A job with a one-time schedule is also run once when it is due, on a thread of this process
        /// (the timer service's part; the process ends only after it): a failure goes to the ULS log, and the job is then offline.
        /// </summary>
        public override void Update()
        {
            Owner.Add(this); SPFarmStore.Changed();
            SPOneTimeSchedule once = Schedule as SPOneTimeSchedule;
            if (once == null || once == _started) return;
            _started = once;
            new System.Threading.Thread(() =>
            {
                TimeSpan wait = once.Time - DateTime.Now;
                if (wait > TimeSpan.Zero) System.Threading.Thread.Sleep(wait);
                try { Execute(Guid.Empty); }
                catch (Exception ex) { LogFailure(ex); }
                LastRunTime = DateTime.Now;
                Status = SPObjectStatus.Offline;
            }).Start();
        }

        /// <summary>Writes a failed run to this server's ULS log (SERVER-yyyyMMdd.log in the diagnostics service's log location).</summary>
        private void LogFailure(Exception ex)
        {
            string folder = Environment.ExpandEnvironmentVariables(SPDiagnosticsService.Local.LogLocation);
            System.IO.Directory.CreateDirectory(folder);
            System.IO.File.AppendAllText(System.IO.Path.Combine(folder, Environment.MachineName + "-" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.ff") + "\tOWSTIMER.EXE\tSharePoint Foundation\tTimer\tUnexpected\tThe job '" + DisplayName + "' failed: " + ex + Environment.NewLine);
        }

        public override void Delete() { Owner.Remove(this); SPFarmStore.Changed(); }

        /// <summary>Gives a loaded job its saved id, name and owner.</summary>
        internal void Restore(Guid id, string name, SPPersistedObject owner, SPJobLockType lockType)
        {
            Id = id; Name = name; Parent = owner; LockType = lockType;
            WebApplication = owner as SPWebApplication;
            Service = owner as SPService;
        }

        /// <summary>Runs the job's work; the stand-in calls it for a one-time job when it is due.</summary>
        public virtual void Execute(Guid targetInstanceId) { }

    }

    public abstract class SPSchedule
    {
        /// <summary>
        /// The text is not parsed. Any schedule string gives a one-time schedule for the current
        /// moment that only keeps the text, so a job given it runs once, at once, on its next
        /// Update. SharePoint's FromString parses the text into a recurring schedule such as daily
        /// or weekly.
        /// </summary>
        public static SPSchedule FromString(string scheduleString) { return new SPOneTimeSchedule(DateTime.Now) { Description = scheduleString }; }
        internal string Description { get; set; }
        public override string ToString() { return Description ?? GetType().Name; }
    }

    public class SPOneTimeSchedule : SPSchedule
    {
        public SPOneTimeSchedule() : this(DateTime.Now) { }
        public SPOneTimeSchedule(DateTime time) { Time = time; }
        public DateTime Time { get; set; }
    }

    /// <summary>An application pool and its account.</summary>
    public class SPApplicationPool : SPPersistedObject
    {
        internal SPApplicationPool(string name, string username) : base(name, null) { Username = username; }
        public string Username { get; set; }
    }

    /// <summary>The IIS site of a zone.</summary>
    public class SPIisSettings
    {
        internal SPIisSettings(Uri url)
        {
            ServerComment = "SharePoint - " + url.Port;
            Path = new System.IO.DirectoryInfo(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "spstub", "wss", url.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            ServerBindings = new List<SPServerBinding> { new SPServerBinding { Port = url.Port, HostHeader = url.Host } };
            SecureBindings = new List<SPSecureBinding>();
        }
        public string ServerComment { get; set; }
        public System.IO.DirectoryInfo Path { get; set; }
        public List<SPServerBinding> ServerBindings { get; private set; }
        public List<SPSecureBinding> SecureBindings { get; private set; }
    }

    public class SPServerBinding
    {
        public int Port { get; set; }
        public string HostHeader { get; set; }
        public string IPAddress { get; set; }
    }

    public class SPSecureBinding
    {
        public int Port { get; set; }
        public string IPAddress { get; set; }
    }

    public enum SPSolutionDeploymentState { NotDeployed = 0, GlobalDeployed = 1, WebApplicationDeployed = 2, GlobalAndWebApplicationDeployed = 3 }

    public enum SPRunningJobStatus { Initialized = 0, Failed = 1, Succeeded = 2, Aborted = 3, Scheduled = 4 }

    /// <summary>A solution package added to the farm.</summary>
    public class SPSolution : SPPersistedObject
    {
        internal SPSolution(string name) : base(name, SPFarm.Local) { }
        private readonly System.Collections.ObjectModel.Collection<SPWebApplication> _deployedTo = new System.Collections.ObjectModel.Collection<SPWebApplication>();
        public bool Deployed { get; private set; }
        public bool ContainsWebApplicationResource { get; set; }
        /// <summary>
        /// Deploy and Retract change the state at once and create no timer job, so JobExists is
        /// always false and JobStatus always Succeeded. SharePoint reports the pending deployment
        /// job through these.
        /// </summary>
        public bool JobExists { get { return false; } }
        public SPSolutionDeploymentState DeploymentState { get { return !Deployed ? SPSolutionDeploymentState.NotDeployed : ContainsWebApplicationResource ? SPSolutionDeploymentState.WebApplicationDeployed : SPSolutionDeploymentState.GlobalDeployed; } }
        public System.Collections.ObjectModel.Collection<SPServer> DeployedServers { get { return new System.Collections.ObjectModel.Collection<SPServer>(Deployed ? SPFarm.Local.Servers.Items.ToList() : new List<SPServer>()); } }
        public SPRunningJobStatus JobStatus { get { return SPRunningJobStatus.Succeeded; } }
        public System.Collections.ObjectModel.Collection<SPWebApplication> DeployedWebApplications { get { return new System.Collections.ObjectModel.Collection<SPWebApplication>(_deployedTo.ToList()); } }
        public SPSolutionLanguagePack GetLanguagePack(int lcid) { return new SPSolutionLanguagePack(this, lcid); }

        /// <summary>Deploys at once (the stand-in has no timer job to wait for).</summary>
        public void Deploy(DateTime time, bool globalInstallWPPackDlls, bool force) { Deployed = true; }
        public void Deploy(DateTime time, bool globalInstallWPPackDlls, System.Collections.ObjectModel.Collection<SPWebApplication> webApplications, bool force)
        {
            foreach (SPWebApplication app in webApplications) if (!_deployedTo.Contains(app)) _deployedTo.Add(app);
            Deployed = true;
        }
        public void Retract(DateTime time) { _deployedTo.Clear(); Deployed = false; }
        public void Retract(DateTime time, System.Collections.ObjectModel.Collection<SPWebApplication> webApplications)
        {
            foreach (SPWebApplication app in webApplications) _deployedTo.Remove(app);
            Deployed = _deployedTo.Count > 0;
        }
        public override void Delete() { SPFarm.Local.Solutions.Remove(this); }
    }

    public class SPSolutionLanguagePack : SPPersistedObject
    {
        internal SPSolutionLanguagePack(SPSolution solution, int lcid) : base(solution.Name, solution) { LanguageId = lcid; }
        public int LanguageId { get; private set; }
    }

    public class SPSolutionCollection : SPPersistedObjectCollection<SPSolution>
    {
        public SPSolution Add(string path)
        {
            // The package file is never opened: only its file name, in lower case, becomes the
            // solution. SharePoint's Add reads the .wsp and fails on a missing or invalid package.
            SPSolution solution = new SPSolution(System.IO.Path.GetFileName(path).ToLowerInvariant());
            Add(solution);
            return solution;
        }
    }

    /// <summary>The farm's feature definitions by id.</summary>
    public class SPFeatureDefinitionCollection : SPStubCollection<SPFeatureDefinition>
    {
        public SPFeatureDefinition this[Guid featureId] { get { return Items.FirstOrDefault(f => f.Id == featureId); } }
        public SPFeatureDefinition this[string name] { get { return Items.FirstOrDefault(f => string.Equals(f.DisplayName, name, StringComparison.OrdinalIgnoreCase)); } }
        public void Add(SPFeatureDefinition definition) { if (this[definition.Id] == null) Items.Add(definition); }
        public void Remove(Guid featureId) { Items.RemoveAll(f => f.Id == featureId); }
        public void Remove(Guid featureId, bool force) { Remove(featureId); }

        /// <summary>Installs the feature whose Feature.xml lies at the path under the setup folder's TEMPLATE\FEATURES.</summary>
        public SPFeatureDefinition Add(string relativePathToFeatureManifest, Guid solutionId) { return Add(relativePathToFeatureManifest, solutionId, false); }

        public SPFeatureDefinition Add(string relativePathToFeatureManifest, Guid solutionId, bool force)
        {
            string path = System.IO.Path.Combine(Microsoft.SharePoint.Utilities.SPUtility.GetGenericSetupPath(System.IO.Path.Combine("TEMPLATE", "FEATURES")), relativePathToFeatureManifest.Replace('\\', System.IO.Path.DirectorySeparatorChar));
            System.Xml.Linq.XElement feature = System.Xml.Linq.XElement.Load(path);
            SPFeatureScope scope;
            Enum.TryParse((string)feature.Attribute("Scope") ?? "Web", out scope);
            SPFeatureDefinition definition = new SPFeatureDefinition(new Guid((string)feature.Attribute("Id")), (string)feature.Attribute("Title") ?? System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path)), scope)
            {
                Hidden = string.Equals((string)feature.Attribute("Hidden"), "TRUE", StringComparison.OrdinalIgnoreCase),
                RootDirectory = System.IO.Path.GetDirectoryName(path)
            };
            SPFeatureDefinition existing = this[definition.Id];
            if (existing != null && !force) throw new SPException("A feature with ID " + definition.Id + " has already been installed in this farm.");
            if (existing != null) Items.Remove(existing);
            Items.Add(definition);
            return definition;
        }
    }

    /// <summary>Older (WSS 2) entry to the farm: the virtual servers are the web applications.</summary>
    public class SPGlobalAdmin : IDisposable
    {
        public SPGlobalAdmin() { }
        public SPVirtualServerCollection VirtualServers { get { SPVirtualServerCollection c = new SPVirtualServerCollection(); foreach (SPWebApplication a in SPWebService.ContentService.WebApplications) c.Items.Add(new SPVirtualServer(a)); return c; } }
        public SPConfigDatabase ConfigDatabase { get { return SPFarm.Local.ConfigDatabase; } }
        public string ConfigDatabaseName { get { return SPFarm.Local.ConfigDatabase.Name; } }
        public string ConfigDatabaseServer { get { return SPFarm.Local.ConfigDatabase.Server; } }

        /// <summary>The farm's application pools by id (name) and account.</summary>
        public IDictionary ApplicationPools
        {
            get
            {
                Hashtable pools = new Hashtable();
                foreach (SPWebService s in SPFarm.Local.Services.OfType<SPWebService>())
                    foreach (SPWebApplication a in s.WebApplications) pools[a.ApplicationPool.Name] = a.ApplicationPool.Username;
                return pools;
            }
        }

        public string AdminPortApplicationPoolId { get { return SPAdministrationWebApplication.Local.ApplicationPool.Name; } }
        public void Dispose() { }
        public void Close() { }
    }

    public class SPVirtualServer
    {
        internal SPVirtualServer(SPWebApplication app) { WebApplication = app; }
        internal SPWebApplication WebApplication { get; private set; }
        public Uri Url { get { return WebApplication.GetResponseUri(SPUrlZone.Default); } }
        public SPSiteCollection Sites { get { return WebApplication.Sites; } }
        public Guid ID { get { return WebApplication.Id; } }
        public string Description { get { return WebApplication.Name; } }
        public SPObjectStatus State { get { return WebApplication.Status; } }
        public string ApplicationPoolId { get { return WebApplication.ApplicationPool.Name; } }
        public int Port { get { return Url.Port; } }
        public string HostName { get { return Url.Host; } }
        public SPIisSettings IisWebSiteSettings { get { return WebApplication.IisSettings[SPUrlZone.Default]; } }
    }

    public class SPVirtualServerCollection : SPStubCollection<SPVirtualServer> { }
}
