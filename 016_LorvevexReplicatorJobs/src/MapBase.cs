/*
 * Shared base for command-line jobs that act on a replication map, which is found from a Url, a
 * map Type and an optional MapFamily name. The string setters parse command arguments into
 * protected fields and "set" flags. Lazy properties then resolve the chain Replicator →
 * PublishServer (chosen by _url) → Site/Web → MapContainer, and getMap and getMapFamily look up
 * maps and families on that chain. Several of these lookups are cached the first time they are
 * read, so Url and Type must be set before any of them is read. Execute checks the Url against
 * SharePoint, and derived jobs call it before their own work.
 */
using System;
using System.Collections.Generic;
using Brabefen;
using Brabefen.Entities;
using Brabefen.Entities.SOM;
using Brabefen.Events.Interfaces;
using Brabefen.Replicator;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using Lorvevex.SynfoStats;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Lorvevex.Common;

namespace Lorvevex.Replicator.Jobs
{
    [Serializable]
    public abstract class MapBase : IJob
    {
        /// <summary>
        /// One flag per licence check, so each check prints its "feature not supported" message at
        /// most once per job instance while still returning false on every call.
        /// </summary>
        private bool _warningDisplayed;
        private bool _warningDisplayedEnt;
        private bool _warningDisplayedUserRemapping;

        /// <summary>
        /// Cache for MapContainer. It is protected so derived jobs can preset or reset it, and
        /// NonSerialized so a deserialized job resolves it again from _url and _mapType.
        /// </summary>
        [NonSerialized]
        protected IEntity _mapContainer;
        private ReplicationMap _map;

        [NonSerialized]
        private Replicator _replicator;

        [NonSerialized]
        private SPPublishServer _publishServer;

        /// <summary>
        /// Unlike the other connection caches, this field has no NonSerialized attribute.
        /// </summary>
        private Brabefen.Connections.SOM.Connection _caConnection;

        protected string _url;
        protected string _serverName = string.Empty;
        protected string _connectionName = string.Empty;
        protected string _mapName = string.Empty;
        protected string _mapFamilyName = string.Empty;

        /// <summary>
        /// Default map type when Type is never set; derived jobs can tell the cases apart by
        /// checking _mapTypeSet.
        /// </summary>
        protected ReplicationMap.ReplicationMapType _mapType = ReplicationMap.ReplicationMapType.WebSite;
        /// <summary>
        /// Starting value of the child-type filter, combined bitwise with each map's
        /// LogicalContainerType in DisableMap.AddToContainer.
        /// </summary>
        protected LogicalContainerType _includeChildTypes = LogicalContainerType.All;

        [NonSerialized]
        private List<Server> _servers;

        [NonSerialized]
        private Server _server;

        /// <summary>
        /// These flags become true only when the matching property setter runs, whatever value is
        /// assigned, including an empty string.
        /// </summary>
        protected bool _mapNameSet;
        protected bool _mapFamilyNameSet;
        protected bool _mapTypeSet;

        protected bool _onlyPermissions;

        protected bool _excludeSiteStructure;

        protected ReplicationMapFamily _mapFamilyObject;

        /// <summary>
        /// Get the name of the Job.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Get a description of the Job.
        /// </summary>
        public abstract string Description { get; }

        /// <summary>
        /// Declare IJob Empty Constructur
        /// </summary>
        public MapBase()
        {

            // Gives every job an Output from construction, so WriteVerbose calls work without a
            // caller assigning one.
            this.Output = new DefaultOutput();
        }

        /// <summary>
        /// Information about the arguments that this Job takes.
        /// </summary>
        public virtual string Help
        {
            get
            {
                string help = "Arguments:" + Environment.NewLine;
                help += "\t\t-Url <Url>" + Environment.NewLine;
                help += "\t\t[-Type <WebApplication|SiteCollection>]" + Environment.NewLine;
                return help;
            }
        }

        /// <summary>
        /// This is a common function to restrict some activities based on the SKU. 
        /// License features would determine false if the Edition is incorrect
        /// </summary>
        protected bool isValidEdtion
        {
            get
            {
                bool valid = true;

                // Reads the licence through the lazily created Replicator, so the first call also
                // creates that Replicator.
                if (!this.Replicator.License.IsEnabledFeature(Common.LicenseFeatureType.SPSiteMigration))
                {
                    valid = false;

                    if (!_warningDisplayed)
                    {
                        _warningDisplayed = true;
                        Console.WriteLine(Environment.NewLine + ResourceText.GetString("FEATURE_NOT_SUPPORTED_BY_CURRENT_LICENSE"));
                    }
                }
                return valid;
            }
        }

        /// <summary>
        /// This is a common function to restrict some activities based on the SKU. 
        /// License features would determine false if the Edition is incorrect
        /// </summary>
        protected bool isValidEdtionEnterprise
        {
            get
            {
                bool valid = true;

                // Checks the same SPSiteMigration feature as isValidEdtion but keeps its own
                // warning flag, so each property can print the message once.
                if (!this.Replicator.License.IsEnabledFeature(Common.LicenseFeatureType.SPSiteMigration))
                {
                    valid = false;

                    if (!_warningDisplayedEnt)
                    {
                        _warningDisplayedEnt = true;
                        Console.WriteLine(Environment.NewLine + ResourceText.GetString("FEATURE_NOT_SUPPORTED_BY_CURRENT_LICENSE"));
                    }
                }
                return valid;
            }
        }

        /// <summary>
        /// This is a common function to restrict some activities based on the SKU. 
        /// License features would determine false if the Edition is incorrect
        /// </summary>
        protected bool isValidEditionForUserRemapping
        {
            get
            {
                bool valid = true;

                // Tests the UnderMigration licence feature instead of SPSiteMigration.
                if (!this.Replicator.License.IsEnabledFeature(Common.LicenseFeatureType.UnderMigration))
                {
                    valid = false;

                    if (!_warningDisplayedUserRemapping)
                    {
                        _warningDisplayedUserRemapping = true;
                        Console.WriteLine(Environment.NewLine + ResourceText.GetString("FEATURE_NOT_SUPPORTED_BY_CURRENT_LICENSE"));
                    }
                }
                return valid;
            }
        }

        /// <summary>
        /// Check if the Site Url specified is the withing the relative url
        /// </summary>
        /// <returns></returns>
        protected bool isCorrectWEBURLFound()
        {
            bool valid = true;
            string webUrl = this.Web.SPWeb.Url;

            // Compares the path only: the Web's server-relative URL against the path part of _url,
            // both upper-cased so case does not matter.
            string relativeUrl = this.Web.SPWeb.ServerRelativeUrl.ToUpper();

            //Ex: http://<Server:port>/<Site>/<SubSite>
            string expectedRelativeUrl = _url.ToUpper();

            relativeUrl = relativeUrl.TrimEnd();
            relativeUrl = relativeUrl.TrimStart();

            expectedRelativeUrl = expectedRelativeUrl.TrimEnd();
            expectedRelativeUrl = expectedRelativeUrl.TrimStart();

            // Drops one trailing slash, so a root web's "/" becomes "" and can match a Url that
            // has no path.
            if (relativeUrl[relativeUrl.Length - 1] == '/')
                relativeUrl = relativeUrl.Substring(0, relativeUrl.Length - 1);

            //Find If Server name is Present
            int httpIndex = expectedRelativeUrl.IndexOf("://");
            if (httpIndex > -1)
            {
                int slashIndex = expectedRelativeUrl.IndexOf("/", httpIndex + 3);

                if (slashIndex > -1)
                    expectedRelativeUrl = expectedRelativeUrl.Substring(slashIndex, expectedRelativeUrl.Length - slashIndex);
                else
                    expectedRelativeUrl = "";
            }

            if (expectedRelativeUrl.Length > 0)
                if (expectedRelativeUrl[expectedRelativeUrl.Length - 1] == '/')
                    expectedRelativeUrl = expectedRelativeUrl.Substring(0, expectedRelativeUrl.Length - 1);

            // A mismatch is reported only as verbose output, and the method returns false instead
            // of throwing.
            if (relativeUrl != expectedRelativeUrl)
            {
                valid = false;
                Output.WriteVerbose(Environment.NewLine + string.Format("Invalid Site Url specified. Found Site {0} where {1} expected.", webUrl, _url));
            }

            return valid;
        }

        public IEntity MapContainer
        {
            get
            {
                // Resolved once and cached. Changing Type or Url afterwards does not change the
                // container unless _mapContainer is cleared.
                if (this._mapContainer == null)
                {
                    switch (this._mapType)
                    {
                        case ReplicationMap.ReplicationMapType.WebApplication:
                            this._mapContainer = this.PublishServer.Entity;
                            break;
                        case ReplicationMap.ReplicationMapType.SiteCollection:
                            this._mapContainer = this.Site.Entity;
                            break;
                        case ReplicationMap.ReplicationMapType.WebSite:
                            this._mapContainer = this.Web.Entity;
                            break;
                        // List and Folder containers are fetched by URL from the connection, while
                        // the other types go through the Site or Web wrappers. Any other _mapType
                        // leaves the cache null, so the next read tries again.
                        case ReplicationMap.ReplicationMapType.List:
                            this._mapContainer = this.PublishServer.Connection.FetchEntityByURL(null, this.Url, LogicalContainerType.List, false);
                            break;
                        case ReplicationMap.ReplicationMapType.Folder:
                            this._mapContainer = this.PublishServer.Connection.FetchEntityByURL(null, this.Url, LogicalContainerType.Folder, false);
                            break;
                    }
                }

                return this._mapContainer;
            }
        }

        protected IList<IReplicationMap> getAllMapsForAContainer(IEntity Container)
        {
            // Returns every map anchored on the given container, across all map families.
            return this.PublishServer.Connection.FetchMapsByEntityContainer(Container);

        }

        protected List<ReplicationMapFamily> getAllMapFamiliesForAContainer(IEntity Container)
        {
            List<ReplicationMapFamily> mapFamilies = new List<ReplicationMapFamily>();
            // Get all replication maps that are anchored in a specified entity container.
            foreach (ReplicationMapFamily mf in this.PublishServer.AllReplicationMapFamilies)
            {
                // A family belongs to the container when the family's anchor repository id equals
                // the container's RepositoryId.
                if (mf.AnchorRepositoryId == Container.RepositoryId)
                {
                    mapFamilies.Add(mf);
                }
            }

            return mapFamilies;
        }

        protected ReplicationMap getMap(bool ThrowErrors)
        {
            ReplicationMap map = null;

            // Reading MapContainer here also resolves PublishServer, Site or Web, so a bad Url can
            // fail inside this check.
            if (this.MapContainer == null)
            {
                throw new Exception("No web maps for the given map type at that Url.");
            }

            // With ThrowErrors false and no maps, this falls through and null is returned.
            if (this.getAllMapsForAContainer(this.MapContainer).Count == 0)
            {

                // Each test below calls getAllMapsForAContainer again, and so fetches again,
                // rather than reusing one count.
                if (ThrowErrors)
                {
                    throw new Exception("No web maps at that Url.");
                }

            }


            //If there is many maps with the same URL, you need to specify a map family
            if (this.MapFamily.Length > 0)
            {
                // The family is looked up by name outside the try. Only a KeyNotFoundException
                // from the fetch on the next line is caught, and then map stays null.
                Guid mapFamily = this.PublishServer.AllReplicationMapFamilies[this.MapFamily].Id;
                try
                {
                    map = (ReplicationMap)this.PublishServer.Connection.FetchMapByEntityContainer(this.MapContainer, mapFamily, true);
                }
                catch (KeyNotFoundException)
                {
                }
            }
            else
            {
                // Without a family name the container's map must be unique. With two or more maps
                // the method throws when ThrowErrors is true, or returns null when it is false.
                if (this.getAllMapsForAContainer(this.MapContainer).Count > 1)
                {
                    if (ThrowErrors)
                    {
                        throw new Exception("More than one Replication Map Family available, please provide a Replication Map Family name.");
                    }
                }
                else if (this.getAllMapsForAContainer(this.MapContainer).Count == 1)
                {
                    // Reached only when exactly one map exists.
                    map = (ReplicationMap)this.getAllMapsForAContainer(this.MapContainer)[0];
                }
            }

            return map;
        }

        protected ReplicationMapFamily getMapFamily(bool ThrowErrors)
        {
            ReplicationMapFamily mapFamilyObject = null;

            // An empty family list gives null, or an exception when ThrowErrors is true.
            if (this.PublishServer.AllReplicationMapFamilies.Count == 0)
            {
                if (ThrowErrors)
                {
                    throw new Exception("No Web Site Map Families at that Url.");
                }
            }
            else
            {
                try
                {
                    // Any exception from the name lookup becomes a generic "Map Family not found"
                    // when ThrowErrors is true, or a null result when it is false.
                    mapFamilyObject = this.PublishServer.AllReplicationMapFamilies[this.MapFamily];
                }
                catch
                {
                    if (ThrowErrors)
                    {
                        throw new Exception("Map Family not found.");
                    }
                }
            }

            return mapFamilyObject;
        }

        /// <summary>
        /// Return the Web for the given url.
        /// </summary>
        public Web Web
        {
            get
            {
                Web web = null;
                Guid webId = Guid.Empty;

                // Each read opens a new SPSite for Url and uses OpenWeb() to reach the web at that
                // address. Only the web's ID is kept, and both SharePoint objects are disposed
                // before the lookup.
                using (SPSite rootSiteCollection = new SPSite(this.Url))
                {
                    using (SPWeb rootWeb = rootSiteCollection.OpenWeb())
                    {
                        webId = rootWeb.ID;
                    }
                }

                // The ID is then found among the webs of the Site wrapper, so each Web read also
                // reads Site and opens a second SPSite.
                web = this.Site.AllWebs.GetWebByID(webId);
                return web;
            }
        }

        /// <summary>
        /// Return the Site for the given url.
        /// </summary>
        public Site Site
        {
            get
            {
                Guid siteId = Guid.Empty;

                // Not cached: every read opens and disposes an SPSite only to get the collection
                // ID, then indexes PublishServer.Sites by that ID.
                using (SPSite rootSiteCollection = new SPSite(this.Url))
                {
                    siteId = rootSiteCollection.ID;
                }

                Site site = this.PublishServer.Sites[siteId];
                return site;
            }
        }

        /// <summary>
        /// Replication map for the Job.
        /// </summary>
        public ReplicationMap Map
        {
            get
            {
                // Every read runs a full lookup with ThrowErrors set, so a missing or ambiguous
                // map raises an exception rather than returning null.
                return getMap(true);
            }
            set
            {
                // Setting a map copies only its Url and Type into the lookup fields. It does not
                // set _map or _mapTypeSet, and a later read of Map looks the map up again.
                _url = value.Url;
                _mapType = value.Type;
            }
        }

        public ReplicationMap MapObject
        {
            get
            {
                // An explicitly supplied map. DisableMap uses it in place of the Url-based lookup
                // when it is not null.
                return _map;
            }
            set
            {
                _map = value;
            }
        }

        public Replicator Replicator
        {
            get
            {
                // Created on first use and kept for the job's life. Being NonSerialized, it is
                // rebuilt after deserialization.
                if (_replicator == null)
                {
                    _replicator = new Replicator();
                }

                return _replicator;
            }
        }

        public SPPublishServer PublishServer
        {
            get
            {
                if (_publishServer == null)
                {
                    // Chosen by _url the first time it is read and then cached, so a later change
                    // of Url does not switch the publish server.
                    _publishServer = (SPPublishServer)this.Replicator.PublishServers.GetPublishServerByURL(_url);
                }

                return _publishServer;
            }
        }

        public Brabefen.Connections.SOM.Connection CAConnection
        {

            get
            {
                if (_caConnection == null)
                {
                    // Builds a web-application entity for the local Central Administration
                    // application, using its Default zone response URL. That entity is used to
                    // create a connection once, which is cached unless a caller assigns one
                    // through the setter.
                    var caEntity = new ReplicatorWebApplicationEntity();
                    caEntity.EntityId = SPAdministrationWebApplication.Local.Id;
                    caEntity.Url = SPAdministrationWebApplication.Local.AlternateUrls.GetResponseUrl(SPUrlZone.Default).Uri.ToString();
                    this._caConnection = (Brabefen.Connections.SOM.Connection)Brabefen.Connections.SOM.Connection.CreateConnection(caEntity, null);
                }

                return _caConnection;
            }

            set
            {
                _caConnection = value;
            }


        }


        /// <summary>
        /// Url for the Job.
        /// </summary>
        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                _url = value;
            }
        }

        public List<Server> Servers
        {
            get
            {
                if (_servers == null)
                {
                    _servers = new List<Server>();

                    // _servers already holds the new empty list when this throws, so a later read
                    // returns that empty list without repeating the check.
                    if (_connectionName.Length > 0 && _serverName.Length > 0)
                    {
                        throw new Exception("Cannot specify both Connection and ServerName arguments");
                    }

                    string serverName = string.Empty;

                    if (_connectionName.Length > 0)
                    {
                        serverName = _connectionName;
                    }
                    else if (_serverName.Length > 0)
                    {
                        serverName = _serverName;
                    }


                    // Accepts a comma-separated list. For example, "a,,b" looks up "a" and "b" and
                    // skips the empty entry. When neither argument is set, the split gives one
                    // empty string and the list stays empty.
                    string[] serverArray = serverName.Split(new char[] { ',' });

                    foreach (string listedServerName in serverArray)
                    {
                        if (!string.IsNullOrEmpty(listedServerName))
                        {
                            _servers.Add(this.PublishServer.Servers.GetServerByName(listedServerName));
                        }
                    }
                }

                return _servers;
            }
        }

        /// <summary>
        /// Return the Connection for the given url.
        /// </summary>
        public Server Server
        {
            get
            {
                if (_server == null)
                {
                    // Needs at most one server. With none, _server stays null and null is
                    // returned, and the list is checked again on the next read.
                    if (this.Servers.Count > 1)
                    {
                        throw new ReplicatorException(ResourceText.GetString("MORE_THAN_ONE_CONNECTION_SPECIFIED"));
                    }
                    else if (this.Servers.Count == 1)
                    {
                        _server = this.Servers[0];
                    }
                }

                return _server;
            }
        }

        /// <summary>
        /// Server name for the Job.
        /// </summary>
        public string ServerName
        {
            get
            {
                return _serverName;
            }
            set
            {
                _serverName = value;
            }
        }

        public string Connection
        {
            get
            {
                return _connectionName;
            }
            set
            {
                _connectionName = value;
            }
        }

        /// <summary>
        /// Map name for the Job.
        /// </summary>
        public string MapName
        {
            get
            {
                return _mapName;
            }
            set
            {
                _mapName = value;
                _mapNameSet = true;
            }
        }

        /// <summary>
        /// Map family name for the Job.
        /// </summary>
        public string MapFamily
        {
            get
            {
                return _mapFamilyName;
            }
            set
            {
                _mapFamilyName = value;
                _mapFamilyNameSet = true;
            }
        }

        /// <summary>
        /// Map type for the Job.
        /// </summary>
        public string Type
        {
            get
            {
                return _mapType.ToString();
            }
            set
            {
                // Maps the shorter names virtualserver, web and site to the enum names, ignoring
                // case. Other values go straight to Enum.Parse.
                if (value.ToLower().Equals("virtualserver"))
                {
                    value = "WebApplication";
                }
                else if (value.ToLower().Equals("web"))
                {
                    value = "WebSite";
                }
                else if (value.ToLower().Equals("site"))
                {
                    value = "SiteCollection";
                }

                _mapTypeSet = true;
                // Enum.Parse ignores case here and throws ArgumentException for a name that is not
                // in ReplicationMapType.
                _mapType = (ReplicationMap.ReplicationMapType)Enum.Parse(typeof(ReplicationMap.ReplicationMapType), value, true);
            }
        }

        public bool OnlyPermissions
        {
            get
            {
                return _onlyPermissions;
            }
            set
            {
                _onlyPermissions = value;
            }
        }

        public string IncludeChildTypes
        {
            get
            {
                return _includeChildTypes.ToString();
            }
            set
            {
                // Enum.Parse also accepts a comma-separated list such as "List,Folder" and ORs the
                // named values into one filter.
                _includeChildTypes = (LogicalContainerType)Enum.Parse(typeof(LogicalContainerType), value, true);
            }
        }

        /// <summary>
        /// To Skip the Site structure 
        /// </summary>
        public bool ExcludeSiteStructure
        {
            get
            {
                return _excludeSiteStructure;
            }
            set
            {
                _excludeSiteStructure = value;
            }
        }

        public ReplicationMapFamily MapFamilyObject
        {
            get
            {
                return _mapFamilyObject;
            }
            set
            {
                _mapFamilyObject = value;
            }
        }

        /// <summary>
        /// Return information to the user regarding what will happen when this job is executed.
        /// </summary>
        public virtual string PreExecuteStatus()
        {
            // Default for jobs with nothing to report before running; derived jobs override it.
            return string.Empty;
        }

        /// <summary>
        /// Preform the work that this Job is to do.
        /// </summary>
        public virtual void Execute()
        {
            // Every derived Execute that calls this base method gets this Url check first.
            if (this._url == null)
            {
                throw new Exception("Url parameter is missing.");
            }

            // If the Map Type is Site Collection, check if its actually a Site Collection
            if (this._mapType == ReplicationMap.ReplicationMapType.SiteCollection)
            {
                using (SPSite checkSite = new SPSite(this._url))
                {
                    // A SiteCollection Url must be exactly the collection's own URL, compared
                    // without case. A Url that points at a subsite below it opens the same SPSite
                    // but fails this comparison.
                    if (!checkSite.Url.ToLower().Equals(this._url.ToLower()))
                    {
                        throw new Exception("The specified url does not reference a valid site collection.");
                    }
                }
            }
            else if (this._mapType == ReplicationMap.ReplicationMapType.WebSite)
            {
                using (SPSite checkSite = new SPSite(this._url))
                {
                    using (SPWeb checkWeb = checkSite.OpenWeb())
                    {
                        // OpenWeb() with no arguments returns the web at the given address, so the
                        // comparison confirms that the Url names a web and not a path below one.
                        if (!checkWeb.Url.ToLower().Equals(this._url.ToLower()))
                        {
                            throw new Exception("The specified url does not reference a valid web site.");
                        }
                    }
                }
            }
        }

        private void checkUrlAmbiguity()
        {
            if (!string.IsNullOrEmpty(this.Url))
            {
                Uri uri = new Uri(this.Url);
                if (uri.Segments.Length == 1)
                {
                    throw new ReplicatorException(ResourceText.GetString("URL_TO_REP_MAP_IS_AMBIGUOUS"));
                }

                using (SPSite spSite = new SPSite(this.Url))
                {
                    if (spSite.RootWeb.Url.Equals(this.Url))
                    {
                        throw new ReplicatorException(ResourceText.GetString("URL_TO_REP_MAP_IS_AMBIGUOUS"));
                    }
                }
            }
        }

        /// <summary>
        /// Return information to the user regarding what was just done by this Job.
        /// </summary>
        public virtual string PostExecuteStatus()
        {
            // Default for jobs with nothing to report after running; derived jobs override it.
            return string.Empty;
        }

        /// <summary>
        /// Gets/sets the output logging interface for this Job
        /// </summary>
        public IOutput Output { get; set; }
    }
}
