/*
 * Updates one connection's entry (a ReplicationMapServer) within an existing replication map.
 * After the license check and the required-parameter checks, it loads the map with getMap(false)
 * and finds the entry for this.Server by ServerID. It optionally changes Enabled and rebinds the
 * entry to a custom target URL when the resolved URL differs from the local web's server-relative
 * URL. It then saves the entry, system-updates the owning family for a root map or the map itself
 * otherwise, and records telemetry.
 */
using System;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Diagnostics;

namespace Lorvevex.Replicator.Jobs
{
    [Serializable]
    public class UpdateMapServer : MapBase
    {
        public UpdateMapServer()
        {
        }

        public override string Name
        {
            get { return "Update Map Connection"; }
        }

        public override string Description
        {
            get
            {
                String buffer = "Update an existing Replication Connection with the specified settings." + Environment.NewLine;
                buffer += "Url                    - Enter a Url to a Web Site." + Environment.NewLine;
                buffer += "MapFamily              - Enter a name for the Map Family." + Environment.NewLine;
                buffer += "Type                   - Specify whether the Url is to a Web" + Environment.NewLine;
                buffer += "                         Application, Site Collection or a Web Site. " + Environment.NewLine;
                buffer += "Enabled                - Enable or disable the Replication Map when created." + Environment.NewLine;
                buffer += "TargetRelativeUrl      - A Connection relative Url to the" + Environment.NewLine;
                buffer += "                         Target Web Application to bind to." + Environment.NewLine;
                buffer += "Connection             - Only queue for the specified Connection." + Environment.NewLine;
                buffer += Environment.NewLine;
                buffer += "Example:" + Environment.NewLine;
                buffer += "repadm -o UpdateMapConnection -Url http://localwebapplication";
                return buffer;
            }
        }

        public override string Help
        {
            get
            {
                String buffer = "Arguments:" + Environment.NewLine;
                buffer += "\t-Url <Url>" + Environment.NewLine;
                buffer += "\t-MapFamily <Map Family Name>" + Environment.NewLine;
                buffer += "\t-Connection <Connection Name>" + Environment.NewLine;
                buffer += "\t-Type <WebApplication|SiteCollection|WebSite>" + Environment.NewLine;
                buffer += "\t[-Enabled <True|False>]" + Environment.NewLine;
                buffer += "\t[-TargetRelativeUrl <Relative Url>]" + Environment.NewLine;
                return buffer;
            }
        }

        /// <summary>
        /// Enabled is parsed with Convert.ToBoolean, so only "True" or "False" (any case) or null
        /// are accepted. The flag means an omitted value keeps the entry's current state.
        /// </summary>
        protected Boolean _enabledSet = false;
        protected Boolean _enabled = false;
        /// <summary>
        /// This is null until set, and Execute treats null the same as empty.
        /// </summary>
        protected String _remoteUrl;

        public String Enabled
        {
            get { return _enabled.ToString(); }
            set { _enabled = Convert.ToBoolean(value); _enabledSet = true; }
        }

        public String TargetRelativeUrl
        {
            get { return this._remoteUrl; }
            set { this._remoteUrl = value; }
        }

        /// <summary>
        /// When the license check fails, nothing is changed and no exception is thrown.
        /// </summary>
        public override void Execute()
        {
            if (isValidEdtion)
            {
            if (MapFamily == String.Empty)
            {
                    throw new Exception(ResourceText.GetString("ERR_MAP_FAMILY_MISSING"));
            }

            // The map type is required here because getMap needs it to find the right map.
            if (!_mapTypeSet)
                throw new Exception("Map Type parameter is missing");
            // Either name is enough to identify the connection; both empty is rejected.
            if (String.IsNullOrEmpty(_connectionName) && String.IsNullOrEmpty(_serverName))
                throw new Exception("Connection or ServerName is required.");

                ReplicationMap replicationMap = getMap(false);

            if (replicationMap == null)
                throw new Exception("Replication Map does not exist.");

                // Non-root maps can only follow the local layout, so a target URL for them is
                // refused before anything changes.
                if (!replicationMap.IsRootMap && !String.IsNullOrEmpty(TargetRelativeUrl))
                {
                    throw new Exception("Connection relative URL can only be " +
                        "updated for Root Replication Maps.");
                }

                ReplicationMapServer repServer = null;
                try
                 {
                    // The exception is rethrown unchanged. A missing entry gives null, which is
                    // checked below.
                    repServer = replicationMap.Servers.GetReplicationMapServerByServerID(this.Server.ServerID);
                }
                catch
                {
                    throw;
                }

            if (repServer == null)
                throw new Exception("Replication Connection does not exist.");

            Guid siteId = Guid.Empty, webId = Guid.Empty;
            String title = string.Empty;
                String relUrl = TargetRelativeUrl;

                // With no target given, relUrl becomes the local web's own path, which makes
                // CustomBound false below.
                if (String.IsNullOrEmpty(TargetRelativeUrl))
                {
                    relUrl = this.Web.ServerRelativeUrl;
                }
                // An absolute URL (http or https, any case, thanks to ToUpper) is turned into a
                // server-relative path by the connection before it is compared.
                if (relUrl.ToUpper().StartsWith("HTTP"))
                {
                    relUrl = this.Server.GetServerRelativeUrlPath(TargetRelativeUrl);
                }

                repServer = replicationMap.Servers.GetReplicationMapServerByServerID(this.Server.ServerID);

            if (_enabledSet)
                    repServer.Enabled = _enabled;
            
                // For example, a local web at "/sites/a" with target "/sites/b" gives CustomBound
                // true, while no target gives "/sites/a" again and false.
                repServer.CustomBound = !relUrl.Equals(this.Web.ServerRelativeUrl);

                // The target details are resolved only when the connection is reachable, the
                // binding is custom, and the URL actually changes. For a WebSite map, site, web
                // and title are looked up as the current user. Other types look up only the site
                // ID, so webId stays Guid.Empty and title stays empty.
                if (this.Server.IsAccessible && repServer.CustomBound && !repServer.URL.Equals(relUrl))
                {
                    if (replicationMap.Type == ReplicationMap.ReplicationMapType.WebSite)
                    {
                        var webUser = (Brabefen.Entities.IUserEntity)CAConnection.PublishServer.FetchUserEntityByID(this.Web.Entity, this.Web.SPWeb.CurrentUser.LoginName);
                        this.Server.GetWebSiteInfo(webUser, relUrl, out siteId, out webId, out title);
                    }
                    else
                        siteId = this.Server.GetSiteInfo(relUrl);

                    // Each field is assigned only when it differs from the stored value.
                    if (!repServer.URL.Equals(relUrl))
                        repServer.URL = relUrl;

                    if (repServer.SiteID != siteId)
                        repServer.SiteID = siteId;

                    if (repServer.WebID != webId)
                        repServer.WebID = webId;

                    if (!repServer.Title.Equals(title))
                        repServer.Title = title;
                }

                // The entry is saved first, then a root map updates its whole family, while a
                // child map updates only itself.
                repServer.Update();
                if (replicationMap.IsRootMap)
                    ((ReplicationMapFamily)replicationMap.Family).SystemUpdate(true);
                else
                    replicationMap.SystemUpdate(true);

                // Telemetry is sent after the updates succeed; an exception in any save skips it
                // and the verbose message.
                ReplicatorTelemetry.Configuration_MapUpdated(replicationMap.Enabled, replicationMap.FullReplication, replicationMap.ColumnMatching);

                Output.WriteVerbose("Replication Connection updated.");
            }
        }
    }
}
