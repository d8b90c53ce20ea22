/*
 * Walks the scope chosen by the map type through a recursive chain of helpers. A web application
 * visits every site collection, a site collection visits every web in AllWebs, and a web site
 * visits just the selected web. At the web level, when no MapName is given, it fetches the
 * replication maps attached to that web's entity through the current publish server's connection
 * and treats each as a WebReplicationMap. The scope objects (PublishServer, Site, Web) and
 * _mapType come from MapBase.
 */
using System;
using Lorvevex.Replicator;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.Jobs
{
    [Serializable]
    public class UpdateMapLists : MapBase
    {
        /// <summary>
        /// These are plain switches that default to false; they are set through the Disable and
        /// SetReplicateAllLists properties.
        /// </summary>
        protected Boolean _disable = false;
        protected Boolean _setReplicateAllLists = false;

        public override string Name
        {
            get { return "Update Map Lists"; }
        }

        public override string Description
        {
            get
            {
                String buffer = "Enable or disable lists in an existing Replication Map." + Environment.NewLine;
                buffer += "Url                   - Enter a Url to a Web Application," + Environment.NewLine;
                buffer += "MapFamily             - Enter a name for the Map Family." + Environment.NewLine;
                buffer += "Type                  - Specify whether the Url is for a Web" + Environment.NewLine;
                buffer += "                        Application, Site Collection or a Web Site." + Environment.NewLine;
                buffer += "Disable               - Disable all lists in the Replication Map. (optional)" + Environment.NewLine;
                buffer += "SetReplicateAllLists  - Enable all lists in the Replication Map. (optional)" + Environment.NewLine;
                buffer += Environment.NewLine;
                buffer += "Example:" + Environment.NewLine;
                buffer += "repadm -o UpdateMapLists -Url http://localwebapplication -Disable -MapFamily 'Map Family Name'";
                return buffer;
            }
        }

        public override string Help
        {
            get
            {
                String buffer = "Arguments:" + Environment.NewLine;
                buffer += Environment.NewLine;
                buffer += "\t-Url <Url>" + Environment.NewLine;
                buffer += "\t-MapFamily <Map Family Name>" + Environment.NewLine;
                buffer += "\t[-Type <WebApplication|SiteCollection|WebSite>]" + Environment.NewLine;
                buffer += "\t[-Disable]" + Environment.NewLine;
                buffer += "\t[-SetReplicateAllLists]" + Environment.NewLine;
                return buffer;
            }
        }

        public Boolean Disable
        {
            get { return this._disable; }
            set { this._disable = value; }
        }

        public Boolean SetReplicateAllLists
        {
            get { return this._setReplicateAllLists; }
            set { this._setReplicateAllLists = value; }
        }

        public override string PreExecuteStatus()
        {
            return string.Empty;
        }

        /// <summary>
        /// There is no license check here. A _mapType matching none of the three branches makes
        /// Execute do nothing.
        /// </summary>
        public override void Execute()
        {
            if (this._mapType == ReplicationMap.ReplicationMapType.WebApplication)
            {
                EnableListsOnOneWebApp(this.PublishServer);
            }
            else if (this._mapType == ReplicationMap.ReplicationMapType.SiteCollection)
            {
                EnableListsOnOneSite(this.Site, this.PublishServer.ID);
            }
            else if (this._mapType == ReplicationMap.ReplicationMapType.WebSite)
            {
                EnableListsOnOneWeb(this.Web, this.PublishServer.ID, this.Site.ID);
                return;
            }
        }

        /// <summary>
        /// Visits publish servers by index and casts each to SPPublishServer, which throws
        /// InvalidCastException for any other type.
        /// </summary>
        private void EnableListsOnAllWebApps()
        {
            for (int i = 0; i < this.Replicator.PublishServers.Count; i++)
            {
                EnableListsOnOneWebApp((SPPublishServer)this.Replicator.PublishServers[i]);
            }
        }

        private void EnableListsOnOneWebApp(SPPublishServer pubServer)
        {
            foreach (Site site in pubServer.Sites)
            {
                EnableListsOnOneSite(site, pubServer.ID);
            }
        }

        /// <summary>
        /// The site URL is written as a verbose progress line before its webs are visited.
        /// </summary>
        private void EnableListsOnOneSite(Site site, Guid pubServerID)
        {
            Output.WriteVerbose(site.Url);
            foreach (Web web in site.AllWebs)
            {
                EnableListsOnOneWeb(web, pubServerID, site.ID);
            }
        }


        /// <summary>
        /// The pubServerId and siteId arguments are passed down but not read here; the maps come
        /// from this.PublishServer's connection.
        /// </summary>
        private void EnableListsOnOneWeb(Web web, Guid pubServerId, Guid siteId)
        {
            // The maps are fetched only when MapName is null or empty.
            if ((MapName == null)  || (MapName.Length <= 0))
            {
                var replicationMaps = this.PublishServer.Connection.FetchMapsByEntityContainer(web.Entity);
                foreach( ReplicationMap replicationMap in replicationMaps)
                {
                    // An explicit cast, so a map of another type throws InvalidCastException and
                    // stops the walk.
                    WebReplicationMap webReplicationMap = (WebReplicationMap)replicationMap;
                }
            }
            
        }

        public override string PostExecuteStatus()
        {
            return string.Empty;
        }
    }
}
