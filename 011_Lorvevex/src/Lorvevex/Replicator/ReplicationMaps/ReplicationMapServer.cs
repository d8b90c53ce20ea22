/*
 * Represents one destination server binding of a replication map, stored in a typed data row, and
 * compares a local SharePoint list with a replication report from that destination. The URL
 * properties resolve the destination address in one of two ways: from the row's own custom
 * binding, or by inheriting from the same server's binding on the parent map. Some results are
 * cached in non-serialized fields. GenerateAllReplicationReports walks the web map's list maps,
 * gets each report either fresh from the server or from the configuration database, and hands it
 * to ProcessReport. ProcessReport matches each local item against report rows through a cascade of
 * filters run by getRow, marks rows that need replication, and queues add or delete events on the
 * web map. ConfirmBinding, Delete and saveState write status and ownership back to the row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using Brabefen.Connections;
using Brabefen.Replicator;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Brabefen.EntityOperations;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Settings;
using Brabefen.Replicator.Entities;
using Brabefen.Licensing;
using Microsoft.SharePoint;
using Brabefen.EntityOperations.SOM;
using Brabefen.EntityOperations.Interfaces;
using Brabefen.Entities;
using Brabefen.Connections.SOM;

namespace Lorvevex.Replicator.ReplicationMaps
{


    /// <summary>
    /// The class can be serialized; fields marked NonSerialized come back null afterwards and are
    /// rebuilt lazily by the properties that read them.
    /// </summary>
    [Serializable]
    public class ReplicationMapServer : DatabaseBaseObject
    {

        /// <summary>
        /// Caches the Server looked up by ServerID; it is left out of serialization, so the Server
        /// getter looks it up again after deserialization.
        /// </summary>
        [NonSerialized]
        private Server _server;
        /// <summary>
        /// Caches the binding for the same ServerID on the parent map; while it is null, the lookup
        /// is retried on every read of parentServer.
        /// </summary>
        private ReplicationMapServer _parentServer;

        /// <summary>
        /// Caches for ServerRelativeURL and DestinationUrl, where null means not yet computed; once
        /// set they are reused, and the URL and CustomBound setters leave them as they are.
        /// </summary>
        [NonSerialized]
        private string _serverRelativeUrl, _destinationUrl;

        /// <summary>
        /// Caches the map that owns the parent collection, filled on the first read of
        /// ReplicationMap.
        /// </summary>
        private ReplicationMap _replicationMap;

        /// <summary>
        /// Created by the owning collection; bNewDSRow is passed unchanged to the base class
        /// together with the row that holds all persisted state.
        /// </summary>
        internal ReplicationMapServer(BaseCollection ParentCollection,
            ReplicationObjectServersDS.ReplicationObjectServersRow Row,
            bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {


        }
        /// <summary>
        /// Hides the base row with the typed ReplicationObjectServers row so the properties below
        /// can read typed columns; the cast throws if the base holds another row type.
        /// </summary>
        internal new ReplicationObjectServersDS.ReplicationObjectServersRow Row
        {
            get
            {
                return (ReplicationObjectServersDS.ReplicationObjectServersRow)row;
            }
        }

        /// <summary>
        /// Resolves the Server on first use from the publishing server's Servers collection, by
        /// ServerID. An ApplicationException from the lookup is rethrown as a ReplicatorException
        /// with the same message and the original inner exception, which is null when there was
        /// none. Other exception types pass through unchanged.
        /// </summary>
        public Server Server
        {
            get
            {
                try
                {
                    if (_server == null)
                    {
                        _server = ReplicationMapServers.ReplicationMap.PublishServer.Servers[ServerID];

                    }

                    return _server;
                }
                catch (ApplicationException ex)
                {
                    Exception innerException = null;

                    if (ex.InnerException != null)
                    {
                        innerException = ex.InnerException;
                    }
                    throw new ReplicatorException(ex.Message, innerException);
                }
            }
            // Lets code that already holds the Server fill the cache and skip the lookup.
            internal set
            {
                _server = value;
            }
        }

        /// <summary>
        /// Lets a binding be used where a Server is expected; a null binding converts to null
        /// instead of throwing.
        /// </summary>
        public static implicit operator Server(ReplicationMapServer MapServer)
        {
            if (MapServer != null)
                return MapServer.Server;

            return null;
        }


        /// <summary>
        /// Key of this binding row, distinct from ServerID, which identifies the destination server
        /// itself.
        /// </summary>
        public Guid ID
        {
            get
            {
                return Row.ReplicationObjectServerID;
            }
        }
        public int ServerID
        {
            get
            {
                return Row.ServerID;
            }
        }

        /// <summary>
        /// The getter reads the resolved Server's name and can throw when the lookup fails; the
        /// setter writes Row.Name, and only when the value differs, so an unchanged row is not
        /// touched.
        /// </summary>
        public string Name
        {
            get
            {
                return this.Server.Name;
            }
            set
            {
                if (Row.Name != value)
                {
                    Row.Name = value;
                }
            }
        }
        public bool Enabled
        {
            get { return Row.Enabled; }
            set { Row.Enabled = value; }
        }
        /// <summary>
        /// Taken from the Server, so reading it triggers the Server lookup and can throw a
        /// ReplicatorException.
        /// </summary>
        public Guid ConnectionId
        {
            get
            {
                return this.Server.RemoteVirtualServerID;
            }
        }
        /// <summary>
        /// Comes from the base object's Replicator instance rather than from this row.
        /// </summary>
        public Guid FarmId
        {
            get
            {
                return Replicator.FarmID;
            }
        }

        /// <summary>
        /// Row.Status is stored as a short; a stored 1 reads back as Unconfirmed, because Included
        /// shares that value.
        /// </summary>
        public MapServerStatus Status
        {
            get
            {
                return (MapServerStatus)(Row.Status);
            }
        }



        /// <summary>
        /// SiteID and WebID identify the destination site collection and web; setting CustomBound
        /// to false resets both to Guid.Empty.
        /// </summary>
        public Guid SiteID
        {
            get
            {
                return Row.SiteID;
            }
            set
            {
                Row.SiteID = value;
            }
        }
        public Guid WebID
        {
            get
            {
                return Row.WebID;
            }
            set
            {
                Row.WebID = value;
            }
        }

        /// <summary>
        /// Looks up the binding with the same ServerID on the parent map. Any exception from that
        /// lookup is swallowed and leaves null, which callers treat as having no parent binding,
        /// falling back to this row's data or the map's own URL.
        /// </summary>
        protected ReplicationMapServer parentServer
        {
            get
            {
                if (_parentServer == null)
                {
                    try
                    {
                        _parentServer = this.ReplicationMap.ParentReplicationMap.Servers.GetReplicationMapServerByServerID(ServerID);
                    }
                    catch
                    {
                        //ignore
                    }
                }
                return _parentServer;
            }
        }
        public string RelativeURL
        {
            // Returns the URL associated with this detination server without
            // making a decision as to whether this specific URL is customized
            // or inherited from the parent map.

            // This property returns the URL exactly as it exists in the database
            // storage for the map.
            get
            {
                string url = Row.URL;
                // An empty stored URL stands for the server root, so '' is returned as '/';
                // ConfirmBinding passes this value to GetSiteInfo.
                if (url.Length == 0)
                    url = "/";

                return url;
            }
        }
        /// <summary>
        /// Reduces an absolute http or https address to its path via Uri.LocalPath, and returns
        /// other schemes unchanged. A relative string such as 'sites/a' makes the Uri constructor
        /// throw, and the empty catch then returns the input as it is.
        /// </summary>
        internal string makeServerRelativeURL(string URL)
        {
            string result = URL;
            try
            {
                Uri serverURI = new Uri(URL);

                if (serverURI.Scheme == "http" || serverURI.Scheme == "https")
                {
                    result = serverURI.LocalPath;
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Builds the full destination address in one of three ways. A row URL starting with HTTP
        /// in any case is used as stored. A custom-bound row appends its URL to the server URL.
        /// Otherwise the address is inherited from the parent binding or the server and extended by
        /// the map's path. One leading and one trailing slash are then stripped.
        /// </summary>
        public string AbsoluteURL
        {
            get
            {
                string fullURL = string.Empty;
                // Case-insensitive test for an absolute address; 'https' also passes, because it
                // starts with 'HTTP'.
                if (!Row.URL.ToUpper().StartsWith("HTTP"))
                {
                    if (CustomBound)
                    {
                        if (!Row.URL.ToUpper().StartsWith("HTTP"))
                        {
                            // When the server is not accessible, fullURL stays empty and only the
                            // row path is used: Row.URL 'sites/a' becomes '/sites/a' here and
                            // 'sites/a' after the final trim.
                            if (this.Server.IsAccessible)
                            {
                                fullURL = this.Server.URL;
                            }

                            // Add a trailing / to the server only if the row is empty or is NOT
                            // already starting with a /
                            if (!Row.URL.StartsWith("/"))
                            {
                                fullURL += "/";
                            }

                            fullURL += Row.URL;
                        }
                    }
                    else
                    {
                        // Recursive: the parent binding computes its own AbsoluteURL, which may
                        // inherit from its own parent in turn, up to a binding that has no parent.
                        if (parentServer != null)
                        {
                            fullURL = parentServer.AbsoluteURL;
                        }
                        else
                        {
                            // With no parent binding, the server URL is used if the server is
                            // accessible; otherwise the raw row URL is used.
                            fullURL = this.Server.IsAccessible ? this.Server.URL : Row.URL;

                        } // And then the map relative URL...


                        // Add a trailing / to the server only if the row is empty or is NOT
                        // already starting with a /
                        if (Row.URL.Length > 0 && !Row.URL.StartsWith("/"))
                        {
                            fullURL += "/";
                        }

                        // A root map has no parent, so the row URL is appended.
                        if (this.ReplicationMap.IsRootMap)
                        {
                            fullURL = StringHelpers.Combine(fullURL, Row.URL);
                        }
                        else
                        {
                            // A child map appends its path relative to the parent map rather than
                            // its own row URL, because the parent's AbsoluteURL already carries
                            // the inherited base.
                            fullURL = StringHelpers.Combine(fullURL, this.ReplicationMap.ParentRelativeUrl);
                        }
                        ;
                    }
                }
                else
                {
                    fullURL = Row.URL;
                }


                // Results of length 0 or 1 are left alone so that a lone '/' survives; longer ones
                // lose one trailing and one leading slash, so '/sites/a/' becomes 'sites/a'.
                if (fullURL.Length > 1)
                {
                    if (fullURL.EndsWith("/"))
                    {
                        fullURL = fullURL.Substring(0, fullURL.Length - 1);
                    }

                    if (fullURL.StartsWith("/"))
                    {
                        fullURL = fullURL.Substring(1);
                    }
                }

                return fullURL;
            }
        }
        /// <summary>
        /// Computes the server-relative destination path once and caches it. Virtual server maps
        /// get an empty string, because appending string.Empty to a null string yields ''. A row
        /// URL starting with HTTP is kept whole. Otherwise the path comes from the custom row URL,
        /// from the parent binding plus the map's parent-relative URL, or from the map's own
        /// ServerRelativeUrl, and is then normalised.
        /// </summary>
        public string ServerRelativeURL
        {
            get
            {
                if (this._serverRelativeUrl == null)
                {
                    // Only do the following processing for non-vir servers.
                    if (this.ReplicationMap.GetType() == typeof(VirtualServerReplicationMap))
                    {
                        this._serverRelativeUrl += string.Empty;
                    }
                    else
                    {
                        if (!Row.URL.ToUpper().StartsWith("HTTP"))
                        {
                            this._serverRelativeUrl = string.Empty;
                            if (CustomBound)
                            {
                                this._serverRelativeUrl += Row.URL;
                            }
                            else
                            {
                                if (parentServer != null)
                                {
                                    // The parent binding's cached ServerRelativeURL is the base:
                                    // '/p' becomes '/p/', then '/p/child' when ParentRelativeUrl
                                    // is 'child'.
                                    this._serverRelativeUrl = parentServer.ServerRelativeURL;

                                    // Add a trailing / to the server only if the row is empty or is NOT
                                    // already starting with a /
                                    if (this._serverRelativeUrl.Length > 0 && !this._serverRelativeUrl.EndsWith("/"))
                                    {
                                        this._serverRelativeUrl += "/";
                                    }

                                    // Add the relative URL of the parent map...
                                    this._serverRelativeUrl += this.ReplicationMap.ParentRelativeUrl;
                                }
                                else
                                {
                                    // A parent server doesn't exist, so we must have the local url from the map (and not one
                                    // inherited from a parent map)...
                                    this._serverRelativeUrl = this.ReplicationMap.ServerRelativeUrl;
                                }
                            }

                            // Normalisation order matters: the trailing slash is removed first,
                            // then a leading slash is added to relative values, so '' becomes '/'
                            // and 'a/' becomes '/a'.
                            if (this._serverRelativeUrl.EndsWith("/"))
                            {
                                this._serverRelativeUrl = this._serverRelativeUrl.Substring(0, _serverRelativeUrl.Length - 1);
                            }

                            if (!this._serverRelativeUrl.StartsWith("/") && !this._serverRelativeUrl.ToUpper().StartsWith("HTTP"))
                            {
                                this._serverRelativeUrl = "/" + this._serverRelativeUrl;
                            }

                            // Collapses one doubled slash at either end, so '//x' becomes '/x';
                            // only one character is removed, so '///x' still starts with two.
                            if (this._serverRelativeUrl.EndsWith("//"))
                            {
                                this._serverRelativeUrl = _serverRelativeUrl.Substring(0, this._serverRelativeUrl.Length - 1);
                            }

                            if (this._serverRelativeUrl.StartsWith("//"))
                            {
                                this._serverRelativeUrl = _serverRelativeUrl.Substring(1, _serverRelativeUrl.Length - 1);
                            }


                        }
                        else
                        {
                            // An absolute row URL is cached as stored, apart from the trimming of
                            // spaces that follows.
                            this._serverRelativeUrl = Row.URL;
                        }
                        // Remove any trailing or leading ' '
                        this._serverRelativeUrl = this._serverRelativeUrl.Trim(new char[] { ' ' });


                    }
                }
                return this._serverRelativeUrl;
            }
        }

        /// <summary>
        /// Maps the local web path onto the destination. If this map's owner URL contains the root
        /// map's owner URL, and that URL is not '/', as many leading characters as the root URL has
        /// are removed. The remainder is then appended to the root binding's ServerRelativeURL.
        /// Example: owner '/sites/a/sub' with root owner '/sites/a' and root destination '/dest'
        /// gives '/dest/sub'.
        /// </summary>
        public string DestinationUrl
        {
            get
            {
                if (this._destinationUrl == null)
                {
                    // The root map's binding for the same ServerID supplies the destination base;
                    // for the root map itself this finds the binding's own entry.
                    ReplicationMapServer root = this.ReplicationMap?.RootReplicationMap.Servers.GetReplicationMapServerByServerID(this.ServerID);
                    string localmapRelativeUrl = this.ReplicationMap.MapOwner.Url;
                    //make sure we remove the web that we're binding the root map to (if applicable)
                    if (!this.ReplicationMap.RootReplicationMap.MapOwner.Url.Equals("/") && localmapRelativeUrl.Contains(this.ReplicationMap.RootReplicationMap.MapOwner.Url))
                        localmapRelativeUrl = localmapRelativeUrl.Substring(this.ReplicationMap.RootReplicationMap.MapOwner.Url.Length);
                    this._destinationUrl = localmapRelativeUrl;
                    // A root destination of '' or '/' adds nothing, so the local remainder is used
                    // on its own.
                    if (!string.IsNullOrEmpty(root.ServerRelativeURL) && !root.ServerRelativeURL.Equals("/"))
                    {
                        this._destinationUrl = root.ServerRelativeURL.TrimEnd('/') + '/' + localmapRelativeUrl.TrimStart('/');
                    }
                }
                return _destinationUrl;
            }
        }

        /// <summary>
        /// Writing a different value marks the binding Unconfirmed, unless the Server reports
        /// IsSameServer, in which case the status is kept. The setter resolves Server, so it can
        /// throw when the lookup fails.
        /// </summary>
        public string URL
        {
            get
            {
                return Row.URL;
            }
            set
            {
                if (Row.URL != value)
                {
                    Row.URL = value;

                    if (!Server.IsSameServer)
                    {
                        Row.Status = (short)MapServerStatus.Unconfirmed;
                    }
                }
            }
        }
        /// <summary>
        /// Backed by Row.AbsoluteBinding. Switching to true marks the binding Unconfirmed.
        /// Switching to false clears SiteID, WebID and URL, so AbsoluteURL and ServerRelativeURL
        /// take the inherited branch. Setting the current value does nothing.
        /// </summary>
        public bool CustomBound
        {
            get
            {
                return Row.AbsoluteBinding;
            }
            set
            {
                if (Row.AbsoluteBinding != value)
                {
                    if (value == true)
                    {
                        Row.Status = (short)MapServerStatus.Unconfirmed;
                    }
                    else
                    {
                        Row.SiteID = Guid.Empty;
                        Row.WebID = Guid.Empty;
                        Row.URL = string.Empty;
                    }

                    Row.AbsoluteBinding = value;
                }
            }
        }

        /// <summary>
        /// Stored in Row.WebTitle; nothing in this class fills it from the destination web.
        /// </summary>
        public string Title
        {
            get
            {
                return Row.WebTitle;
            }
            set
            {
                Row.WebTitle = value;
            }
        }

        /// <summary>
        /// Taken from the parent collection once and cached; unlike _server, this field is
        /// serialized with the object.
        /// </summary>
        public ReplicationMap ReplicationMap
        {
            get
            {
                if (_replicationMap == null)
                {
                    _replicationMap = ReplicationMapServers.ReplicationMap;
                }

                return _replicationMap;
            }
        }


        /// <summary>
        /// The base class's parentCollection cast to its concrete type; the cast throws if the
        /// binding belongs to another collection type.
        /// </summary>
        public ReplicationMapServerCollection ReplicationMapServers
        {
            get
            {
                return (ReplicationMapServerCollection)parentCollection;
            }
        }

        /// <summary>
        /// Writes one connection line, then decides for each list map of this web map whether to
        /// report on it. It gets a report and passes it to ProcessReport with zero time tolerance
        /// and in-sync rows hidden. ReplicationMap must be a WebReplicationMap, or the cast throws
        /// before any list is processed. Failures while getting or processing one list's report are
        /// swallowed, so the remaining lists still run.
        /// </summary>
        public void GenerateAllReplicationReports(bool QueueMissingItems, bool RetrieveRemoteData, bool IncludeDeletes, string ListTitle, bool Verbose, bool ForceMatch, bool KeyMode, string QueueSetName, bool IgnoreConflicts)
        {
            ReplicatorWrite.Write(String.Format("\t\tConnection: {0}", Name));
            WebReplicationMap wMap = (WebReplicationMap)ReplicationMap;

            foreach (ListReplicationMap listMap in wMap.ListReplicationMaps)
            {
                bool getReport = false;
                // An empty ListTitle selects every list, and a list whose entity name is null is
                // included whatever the filter; otherwise titles are compared case-insensitively
                // through ToUpper.
                if (listMap.MapOwner.EntityName == null || ListTitle.Length == 0)
                {
                    getReport = true;
                }
                else
                {
                    if (listMap.MapOwner.EntityName.ToUpper() == ListTitle.ToUpper())
                    {
                        getReport = true;
                    }
                }

                if (getReport)
                {
                    ReplicationReport report = null;
                    // RetrieveRemoteData builds a fresh report from the destination, which is
                    // stored when it covers the whole list; otherwise the last stored report is
                    // read from the configuration database and its date is ignored.
                    if (RetrieveRemoteData)
                    {
                        try
                        {
                            report = GetReplicationReport(listMap.MapOwner.EntityId, listMap.MapOwner.EntityName, listMap.ListRelativeURL, listMap.ReportOnlySpecifiedFolderFilter);
                        }
                        catch
                        { }// not much we can do from here
                    }
                    else
                    {
                        DateTime reportTime = DateTime.MinValue;

                        try
                        {
                            report = GetReplicationReport(listMap.MapOwner.EntityId, out reportTime);
                        }
                        catch { }
                    }

                    // Processing runs only when QueueMissingItems, IncludeDeletes or Verbose is
                    // set, and never for a null report left by a failed fetch.
                    if (report != null && (QueueMissingItems || IncludeDeletes || Verbose))
                    {
                        try
                        {
                            ProcessReport(report, listMap, QueueMissingItems, 0, true, IncludeDeletes, Verbose, ForceMatch, KeyMode, QueueSetName, IgnoreConflicts);
                        }
                        catch { }

                    }
                }
            }
        }



        /// <summary>
        /// Shorthand for a whole-list report; the empty list-relative URL means the result is also
        /// stored.
        /// </summary>
        public ReplicationReport GetReplicationReport(Guid ListID, string ListName)
        {
            return GetReplicationReport(ListID, ListName, String.Empty, false);
        }
        /// <summary>
        /// The list title is first remapped through the map, so the destination is queried under
        /// the title the list has there. The Server builds the report for this binding's
        /// DestinationUrl, SiteID and WebID. Only whole-list reports, with an empty
        /// ListRelativeURL, are written back to the configuration database; folder-scoped reports
        /// are returned but not stored.
        /// </summary>
        public ReplicationReport GetReplicationReport(Guid ListID, string ListName, string ListRelativeURL, bool OnlySpecifiedFolder)
        {
            string result = ListName;

            result = ReplicationMap.GetRemappedListTitle(ListName);

            ReplicationReport report = this.Server.BuildReplicationReport(DestinationUrl, SiteID, WebID, ReplicationMap.ID, result, ListRelativeURL, OnlySpecifiedFolder);
            WebReplicationMap webMap = (WebReplicationMap)ReplicationMap;

            //Add check for empty ListRelativeURL - this option is not enabled in the User Interface at present
            if (String.IsNullOrEmpty(ListRelativeURL))
            {
                setReplicationReport(report, ListID);
            }

            return report;
        }

        /// <summary>
        /// Reads the last stored report under the same key that setReplicationReport writes:
        /// publishing server, both family IDs, site, web, list and destination ServerID. The using
        /// block disposes the data access object after the read.
        /// </summary>
        public ReplicationReport GetReplicationReport(Guid ListId, out DateTime ReportDate)
        {
            ReplicationReport report = null;

            ReplicationObjectsDAL dal = new ReplicationObjectsDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);

            using (dal)
            {
                report = dal.GetReplicationReport(
                    ReplicationMap.PublishServer.ID,
                    ReplicationMap.LocalFamilyId,
                    ReplicationMap.FamilyId,
                    ReplicationMap.SiteID,
                    ReplicationMap.WebID,
                    ListId,
                    ServerID,
                    out ReportDate);
            }

            return report;
        }

        /// <summary>
        /// Stores a report under the key that GetReplicationReport(Guid, out DateTime) reads back,
        /// so both must pass the same values in the same order.
        /// </summary>
        private void setReplicationReport(ReplicationReport Report, Guid ListId)
        {
            ReplicationObjectsDAL dal = new ReplicationObjectsDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);

            using (dal)
            {
                dal.SetReplicationReport(
                    ReplicationMap.PublishServer.ID,
                    ReplicationMap.LocalFamilyId,
                    ReplicationMap.FamilyId,
                    ReplicationMap.SiteID,
                    ReplicationMap.WebID,
                    ListId,
                    ServerID,
                    Report);
            }
        }




        /// <summary>
        /// This merges the remote report data into the current (new) one.
        /// It executes in an elevated context to allow
        /// users to query the user lists on remtote servers.
        /// </summary>
        /// <param name="Report"></param>
        /// <param name="ListMap"></param>
        /// <param name="QueueMissingItems"></param>
        /// <param name="TimeTolerance"></param>
        /// <param name="HideInSyncItems"></param>
        /// <param name="Verbose"></param>
        public void ProcessReport(ReplicationReport Report, ListReplicationMap ListMap, bool QueueMissingItems, double TimeTolerance, bool HideInSyncItems, bool IncludeDeletes, bool Verbose, bool ForceMatch, bool KeyMode, string QueueSetName, bool IgnoreConflicts)
        {
            // A culture failure is recorded here and thrown only after the elevated block has
            // finished, so every row is matched and every event queued before the caller sees the
            // warning.
            bool throwWarningMessage = false;
            string warningMessage = string.Empty;


            // The cast throws if the list map's owner is not a ReplicatorListEntity.
            ReplicatorListEntity List = (ReplicatorListEntity)ListMap.MapOwner;

            if (string.IsNullOrEmpty(QueueSetName))
            {
                // The default queue set name combines a localised prefix, the current UTC date and
                // time, and the map name, so an unnamed run is labelled by when it happened.
                QueueSetName = String.Format("{3} - {1} {2} UTC - {0}", ReplicationMap.Name, DateTime.UtcNow.ToShortDateString(), DateTime.UtcNow.ToShortTimeString(), ResourceText.GetString("REPLICATION_REPORT_DEFAULT_PREFIX"));
            }

            if (List != null)
            {
                // A new lock ID ties the lock taken here to the unlock below; the replicator
                // columns and settings are added to the list in between.
                Guid lockId = Guid.NewGuid();

                ReplicationMap.PublishServer.AddItemLock(Guid.Empty, lockId, (int)SharePointEvents.ListItemEvent.Events.Invalid, ReplicationMap.SiteID, ReplicationMap.WebID, List.Title, true, false);

                List.AddReplicatorListColumns(-1, List.ParentWeb, null, false);

                ReplicationMap.PublishServer.Connection.AddReplicatorSettings(List, List.ParentWeb);

                ReplicationMap.PublishServer.UnLockNonEventLocks(lockId, ReplicationMap.SiteID);

            }

            SPList spList = List.GetSPList();
            // Matching and queueing run under elevated privileges, as the summary describes; the
            // warning flag and message captured by the delegate are set from inside it.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {

                // Ensures the list-level ListAdd event is queued at most once per call, just
                // before the first item event.
                bool queued = false;

                // The extra columns are added only when absent, because DataColumnCollection.Add
                // throws on a duplicate name when the same report is processed again; one column
                // is tested for each group.
                if (Report.ListReport.ListItems.Columns["LocalApprovalStatus"] == null)
                {
                    Report.ListReport.ListItems.Columns.Add("LocalApprovalStatus", typeof(int));
                    Report.ListReport.ListItems.Columns.Add("RemoteApprovalStatus", typeof(int));
                    Report.ListReport.ListItems.Columns.Add("LocalCheckOutUser", typeof(string));
                    Report.ListReport.ListItems.Columns.Add("RemoteCheckOutUser", typeof(string));
                }
                if (Report.ListReport.ListItems.Columns["LocalUrl"] == null)
                {
                    Report.ListReport.ListItems.Columns.Add("LocalUrl", typeof(string));
                    Report.ListReport.ListItems.Columns.Add("RemoteUrl", typeof(string));
                }

                string localDispFormUrl = string.Empty;
                string remoteDispFormUrl = string.Empty;

                // The local display form link is the list root folder URL plus the form path, with
                // the item ID appended per row; document libraries keep their forms under 'Forms'.
                localDispFormUrl = spList.RootFolder.ServerRelativeUrl;

                if (spList.BaseType == SPBaseType.DocumentLibrary)
                {
                    localDispFormUrl += "/Forms/DispForm.aspx?ID=";
                }
                else
                {
                    localDispFormUrl += "/DispForm.aspx?ID=";
                }


                // Set when the report carries no list URL; in that case the end of the method
                // queues the list definition even if no item was queued.
                bool fUseRemoteData = false;

                // The remote display form url is only known when the report carries the remote list url
                if (Report.ListUrl == null || Report.ListUrl.Length == 0)
                {
                    fUseRemoteData = true;
                }
                else
                {
                    // The remote link base is the server URL followed by the report's list URL;
                    // each matched row's RemoteID is appended to it.
                    remoteDispFormUrl = Server.URL + Report.ListUrl;
                }

                // The log label is the root folder name plus the folder path the list map is
                // limited to.
                string listName = spList.RootFolder.Name + ListMap.ListRelativeURL;
                ReplicatorWrite.Write(String.Format("\t\t {0}", listName));


                WebReplicationMap webMap = (WebReplicationMap)ReplicationMap;
                SPWeb localWeb = ((WebReplicationMap)ReplicationMap).Web.SPWeb;
                // The web's effective time zone converts each item's local Created and Modified
                // values to UTC.
                SPTimeZone timeZone = ((WebReplicationMap)ReplicationMap).Web.EffectiveTimeZone;
                IFormatProvider culture = null;
                try
                {
                    // The report's culture is used later to parse RemoteModified text. An unknown
                    // culture name throws, and the current culture is used instead, with a warning
                    // raised at the end.
                    culture = new CultureInfo(Report.Culture, true);
                }
                catch
                {
                    // If we could'nt get the CultureInfo of the source server, then defo to the current machine's culture and log a warning
                    throwWarningMessage = true;

                    warningMessage = ResourceText.GetString("WARNING_CULTURE");
                    warningMessage = String.Format(warningMessage, Report.Culture.ToString(), CultureInfo.CurrentCulture.Name);
                    culture = new CultureInfo(CultureInfo.CurrentCulture.Name, true);
                }

                //Need to set the remote web object so we look into all lists.
                localWeb.Lists.IncludeRootFolder = true;

                ArrayList items = new ArrayList();
                SPListItemCollection spItems = null;

                // Minutes added to each local UTC time to line it up with the report machine;
                // TimeSpan.MinValue marks a report without an offset and leaves 0. Example: a
                // report offset of +60 and a local offset of -300 give -60 + -300 = -360, so 12:00
                // UTC becomes 06:00.
                double timeZoneOffset = 0;

                // Determine the differences between the timezone offsets of this machine and the report machine
                if (Report._exportUTCOffset != TimeSpan.MinValue)
                {
                    timeZoneOffset = -(Report._exportUTCOffset.TotalMinutes);
                    timeZoneOffset += TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;
                }

                IEntityOperation listItemOperations;
                // Issue lists are queried only for items whose IsCurrent flag is true.
                // RecursiveAll includes items in subfolders and is left off when the list map
                // reports only on the specified folder.
                switch (spList.BaseType)
                {
                    case SPBaseType.Issue:
                        SPQuery queryDiscussions = new SPQuery();
                        queryDiscussions.Query =
                            "<Where>" +
                            "<Eq>" +
                            "<FieldRef Name='IsCurrent'/>" +
                            "<Value Type='Boolean'>1</Value>" +
                            "</Eq>" +
                            "</Where>";

                        if (!ListMap.ReportOnlySpecifiedFolderFilter)
                        {
                            queryDiscussions.ViewAttributes = "Scope=\"RecursiveAll\"";
                        }
                        spItems = spList.GetItems(queryDiscussions);
                        items.AddRange(spItems);
                        break;
                    default:
                        //All other types
                        SPQuery mostQuery = new SPQuery();
                        mostQuery.MeetingInstanceId = -1;

                        // Other list types are scoped to the list map's compare folder; without
                        // RecursiveAll, only that folder's direct contents are returned.
                        mostQuery.Folder = ListMap.FolderForQueueCompare;
                        if (!ListMap.ReportOnlySpecifiedFolderFilter)
                        {
                            mostQuery.ViewAttributes = "Scope=\"RecursiveAll\"";
                        }

                        spItems = spList.GetItems(mostQuery);
                        items.AddRange(spItems);
                        break;
                }

                // One ListItemOperations instance fills every item entity; the Ids level is enough
                // to obtain the ReplicatorId used by the first two matching filters.
                listItemOperations = new ListItemOperations();
                foreach (SPListItem item in items)
                {
                    // Per-item flags. queueRow requests an event, and queueInsert marks an item
                    // missing at the destination. queueDryRun marks a template-time match, which
                    // is queued only under ForceMatch. timeComp records the direction of a time
                    // difference for the log.
                    bool queueRow = false;
                    bool queueInsert = false;
                    bool queueDryRun = false;
                    string timeComp = "=";

                    // Created and Modified are in the web's time zone. The UTC values are compared
                    // with RemoteModified and stored on rows, while the offset-shifted copies feed
                    // the column-matching filters.
                    DateTime localCreated = (DateTime)item["Created"];
                    DateTime localModified = (DateTime)item["Modified"];
                    //convert to utc
                    DateTime localCreatedUTC = timeZone.LocalTimeToUTC(localCreated);
                    DateTime localModifiedUTC = timeZone.LocalTimeToUTC(localModified);
                    //Apply timezone offsets
                    localCreated = localCreatedUTC.AddMinutes(timeZoneOffset);
                    localModified = localModifiedUTC.AddMinutes(timeZoneOffset);

                    ReplicatorListItemEntity rItem = new ReplicatorListItemEntity();
                    rItem.SetSPListItem(List, item);
                    listItemOperations.FillEntity(rItem, EntityFillLevel.Ids, ContentEntityFillLevel.None, string.Empty);

                    // The local integer ID is used in report filters, in new rows and in the
                    // display form link.
                    int id = Convert.ToInt32(item["ID"]);
                    string parentID = string.Empty;

                    ListReportDS.ListItemsRow row = null;
                    string itemSearchText = string.Empty;

                    // Check to see if this is a links list
                    if (spList.BaseTemplate == SPListTemplateType.Links)
                    {
                        // For links lists the item is identified by its URL field. The stored
                        // value is an address followed by ', ' and a description, so only the part
                        // before the separator is kept. An address on this web's host is then
                        // reduced to its path. Any failure leaves the search text to the fallbacks
                        // below.
                        string fixedItemPath = string.Empty;
                        try
                        {
                            fixedItemPath = (string)item["URL"];
                            int fixVal = fixedItemPath.IndexOf(", ");
                            if (fixVal > -1)
                            {
                                fixedItemPath = fixedItemPath.Substring(0, fixVal);
                            }

                            // serverPath is the scheme and host part of the web URL: the web's
                            // server-relative path is cut from the absolute URL, or the whole URL
                            // is used for a root web.
                            string serverUrl = ((WebReplicationMap)ReplicationMap).Web.Url;

                            string swebpath = ((WebReplicationMap)ReplicationMap).Web.ServerRelativeUrl;
                            string serverPath = string.Empty;

                            // See if we are at the root web
                            if (swebpath.Equals("/"))
                            {
                                serverPath = serverUrl;
                            }
                            else
                            {
                                int indexof = serverUrl.IndexOf(swebpath, 0, StringComparison.OrdinalIgnoreCase);

                                serverPath = serverUrl.Remove(indexof);
                            }

                            // Only want to chop this data if the fixedItemPath starts with the WebUrl.
                            if (fixedItemPath.StartsWith(serverPath, StringComparison.OrdinalIgnoreCase))
                            {
                                Uri u = new Uri(fixedItemPath);
                                fixedItemPath = u.AbsolutePath;
                            }
                        }
                        catch { }


                        if (fixedItemPath != null && !fixedItemPath.Equals(String.Empty))
                        {
                            itemSearchText = fixedItemPath;
                        }
                    }

                    // Without a links URL, discussion boards and plain items with no folder and no
                    // file are identified by title, and folders and documents by their URL.
                    if (String.IsNullOrEmpty(itemSearchText))
                    {
                        if (spList.BaseTemplate == SPListTemplateType.DiscussionBoard || item.Folder == null && item.File == null)
                        {
                            itemSearchText = item.Title;
                        }
                        else
                        {
                            try
                            {
                                if (item.Folder != null)
                                {
                                    itemSearchText = item.Folder.Url;
                                }
                                else if (item.File != null)
                                {
                                    itemSearchText = item.File.Url;
                                }
                            }
                            catch { }
                        }
                    }

                    string additionalWhereClauseString = string.Empty;

                    // An item with no usable text gets a 'Local ID# n' label and no title clause;
                    // otherwise the clause requires ItemTitle to end with the escaped text, since
                    // LIKE '%x' is a suffix match.
                    if (String.IsNullOrEmpty(itemSearchText))
                    {
                        itemSearchText = String.Format("Local ID# {0}", item.ID);
                    }
                    else
                    {
                        additionalWhereClauseString = " AND ItemTitle LIKE '%" + escapeExpression(itemSearchText) + "'";
                    }

                    // Matching cascade: each filter runs only while no row has been found, from
                    // the most specific identity to the loosest. First, a row present only at the
                    // destination (LocalID -1) whose ParentListItemID begins with this item's
                    // ReplicatorId and ';'. The match is confirmed by getRow.
                    if (row == null)
                    {
                        parentID = "LocalID = -1 AND " + ListColumns.ParentListItemID.ToString() + " LIKE '" + rItem.ReplicatorId + ";%'";
                        row = getRow(spList, item, Report, parentID, true);
                    }

                    if (row == null)
                    {
                        try
                        {
                            // Second, a row whose UniqueId equals the ReplicatorId; the empty
                            // catch stops a failing filter from ending the cascade.
                            parentID = "UniqueId = '" + rItem.ReplicatorId + "'";
                            row = getRow(spList, item, Report, parentID, false);
                        }
                        catch { }
                    }

                    if (row == null)
                    {
                        try
                        {
                            // Third, the row with the local item's own UniqueId and a title ending
                            // with the search text.
                            parentID = "UniqueId = '" + item.UniqueId.ToString() + "'" + additionalWhereClauseString;
                            row = getRow(spList, item, Report, parentID, false);
                        }
                        catch { }
                    }

                    // We will only do this if we have not found a match yet...
                    if (row == null)
                    {
                        // Fourth, a destination-only row whose ParentListItemID starts with the
                        // local ID, so '5;%' matches '5;12' but not '55;12'. Its
                        // ParentReplicationObjectID must also be '1:' followed by the list's
                        // entity ID.
                        parentID = "LocalID = -1 AND " + ListColumns.ParentListItemID.ToString() + " LIKE '" + id + ";%' AND " + ListColumns.ParentReplicationObjectID.ToString() + " = '1:" + List.EntityId + "'";
                        row = getRow(spList, item, Report, parentID, true);
                    }

                    // Fifth, the same local-ID prefix tied to this map's ID, taken without
                    // confirmation.
                    if (row == null)
                    {
                        // See if we can find the local ID in the replication report...
                        parentID = "LocalID = -1 AND " + ListColumns.ParentListItemID.ToString() + " LIKE '" + id + ";%' AND " + ListColumns.ParentReplicationObjectID.ToString() + " = '" + this.ReplicationMap.ID + "'";
                        row = getRow(spList, item, Report, parentID, false);
                    }

                    // Sixth, for document libraries only: a destination-only row whose title ends
                    // with the search text after the local root folder name is replaced by the
                    // report's root folder name.
                    if (row == null && spList.BaseType == SPBaseType.DocumentLibrary)
                    {
                        // Tack on root folder path
                        string rfn = string.Empty;
                        rfn = itemSearchText.Replace(spList.RootFolder.Name, Report.ListRootFolderName);
                        rfn = escapeExpression(rfn);
                        parentID = "LocalID = -1 AND ItemTitle LIKE '%" + rfn + "'";
                        row = getRow(spList, item, Report, parentID, false);
                    }
                    if (row == null)
                    {
                        // If we can still not find a match here, as a final measure, we need to look up the key value
                        // on the remote end (since we established above this is not a local list). This handles
                        // the case of queuing the same list between maps that have both already been replicated to
                        // the remote location, since at that point ALL the locals have been updated with remote id's,
                        // and the remote database does NOT have the local ol list, it cannot do a compare.
                        // The compare in this case relies on a simple technique, just looking up the remote database
                        // for the local id value given this list item's key values, we can determine if there is a
                        // match on this list and queue up that list item...
                        // One additional check, we need to ensure that the local id value is not NULL on the remote
                        // database, since in one of the above cases the normal local id lookups fail it is possible
                        // there might be a NULL value for the remote table, and its possible to correctly match it
                        // ahead of this point but not be able to match it here as we only want to match an exisiting
                        // complete row on the remote database not a rare case where it exists but a local id of -1
                        // so that the replicate event will create a new local id value since matching to NULL would
                        // cause a conflict in this case.
                        try
                        {
                            // Seventh, the item's own ParentListItemID column, split at ';'. A
                            // leading integer is matched against RemoteID and a leading GUID
                            // against UniqueId, each with the title clause, and the match is
                            // confirmed. A missing value or a failed parse falls through the
                            // catches.
                            System.Guid g = System.Guid.Empty;
                            int remoteValue = int.MinValue;
                            string pListItemID = (string)item[ListColumns.ParentListItemID.ToString()];
                            string[] additionalItemData = pListItemID.Split(';');

                            // Need to do a compare on the remote server, above compare do/could have changed this value...

                            if (int.TryParse(additionalItemData[0], out remoteValue))
                            {
                                if (remoteValue > Int32.MinValue)
                                {
                                    parentID = string.Format("{0} = {1}", ListColumns.RemoteID.ToString(), remoteValue) + additionalWhereClauseString;
                                }
                            }
                            else
                            {
                                try
                                {
                                    g = new Guid(additionalItemData[0]);

                                    parentID = string.Format("{0} = '{1}'", ListColumns.UniqueId.ToString(), g.ToString()) + additionalWhereClauseString;
                                }
                                catch
                                {
                                }
                            }
                            if (!String.IsNullOrEmpty(parentID))
                            {
                                row = getRow(spList, item, Report, parentID, true);
                            }
                        }
                        catch { }
                    }

                    // Under ForceMatch, an item already matched by identity is left untouched: no
                    // row update, no event and no log line.
                    if (row != null && ForceMatch)
                    {
                        // Nothing to do...
                    }
                    else
                    {
                        // Column matching runs when the map enables it or ForceMatch is set. It
                        // looks for a destination-only row with the same title and the same
                        // offset-shifted created time, or with the title alone under ForceMatch.
                        // The match is confirmed unless ForceMatch is set.
                        if (row == null && (ReplicationMap.ColumnMatching || ForceMatch))
                        {
                            try
                            {

                                if (String.IsNullOrEmpty(itemSearchText))
                                {
                                    parentID = "LocalID = -1 AND RemoteCreated = '" + localCreated + "' AND RemoteModified = '" + localModified + "'";
                                }
                                else
                                {
                                    string extraClauses = string.Empty;

                                    if (ForceMatch)
                                    {
                                        parentID = String.Empty;
                                    }
                                    else
                                    {
                                        parentID = string.Format("AND RemoteCreated = '{0}'", localCreated);
                                    }

                                    // Example under ForceMatch with the title "it's": the filter
                                    // is "LocalID = -1  AND ItemTitle = 'it''s' "; here the title
                                    // must match exactly, not just as a suffix.
                                    parentID = string.Format("LocalID = -1 {0} AND ItemTitle = '{1}' {2}", extraClauses, itemSearchText.Replace("'", "''"), parentID);
                                }


                                row = getRow(spList, item, Report, parentID, !ForceMatch);


                                if (row == null)
                                {
                                    // Last attempt: a destination-only row with the same title,
                                    // created within SiteTemplateMatchingThreshold milliseconds of
                                    // the report list's creation time. It is treated as created
                                    // along with the list, so it becomes a dry run flagged with '
                                    // * ' in RemoteModified.
                                    DateTime ctmin = Report.ListCreatedTime;
                                    DateTime ctmax = Report.ListCreatedTime;

                                    // Get a timespan representing our template grab threshold
                                    TimeSpan ts = new TimeSpan(0, 0, 0, 0, Replicator.Settings.GeneralSettings.SiteTemplateMatchingThreshold);

                                    // The TimeSpan holds the threshold in milliseconds; ctmin ends
                                    // up as the upper bound and ctmax as the lower one, so a
                                    // threshold of 2000 around 10:00:00 gives 09:59:58 to
                                    // 10:00:02.
                                    ctmin = ctmin.Add(ts);
                                    ctmax = ctmax.Subtract(ts);

                                    parentID = "LocalID = -1 AND RemoteCreated <= '" + ctmin + "' AND RemoteCreated >= '" + ctmax + "' AND ItemTitle = '" + itemSearchText.Replace("'", "''") + "'";

                                    row = getRow(spList, item, Report, parentID, true);

                                    if (row != null)
                                    {
                                        queueDryRun = true;
                                        row.RemoteModified += " * ";
                                    }
                                }
                            }
                            catch { }
                        }

                        // A matched row receives the local side. Folders get LocalModified
                        // MinValue and the text 'Exists Remotely', since only their existence is
                        // compared; items get their UTC modified time.
                        if (row != null)
                        {
                            if (item.Folder != null && spList.BaseTemplate != SPListTemplateType.DiscussionBoard)
                            {
                                row.LocalModified = DateTime.MinValue;
                                row.RemoteModified = "Exists Remotely";
                            }
                            else
                            {
                                row.LocalModified = localModifiedUTC;
                            }

                            row.LocalID = id;
                            row.ItemTitle = itemSearchText;

                            // An empty or null title falls back to the 'Local ID# n' label; the
                            // raw column is tested for DBNull first, because the typed accessor
                            // throws on it.
                            if (row["ItemTitle"] is System.DBNull || row.ItemTitle == string.Empty)
                            {
                                row.ItemTitle = String.Format("Local ID# {0}", item.ID);
                            }

                            try
                            {
                                // -1 is written first, so the column keeps -1 when the item has no
                                // moderation information and the cast below throws.
                                row.LocalApprovalStatus = -1;
                                row.LocalApprovalStatus = (int)item.ModerationInformation.Status;
                            }
                            catch { }
                            try
                            {
                                // Only a checked-out file yields a login; the exception for any
                                // other item is ignored and the column is left unset.
                                row.LocalCheckOutUser = item.File.CheckedOutBy.LoginName;
                            }
                            catch { }

                            try
                            {
                                row["LocalUrl"] = localDispFormUrl + id;
                            }
                            catch
                            {
                                row["LocalUrl"] = string.Empty;
                            }

                            if (remoteDispFormUrl != String.Empty)
                            {
                                try
                                {
                                    // RemoteUrl links to the destination display form, but only
                                    // when the report supplied a list URL.
                                    row["RemoteUrl"] = remoteDispFormUrl + row.RemoteID;
                                }
                                catch
                                {
                                    row["RemoteUrl"] = string.Empty;
                                }
                            }

                            // Times are compared only for items with a Modified value; folders go
                            // straight to the in-sync branch.
                            if (localModified != DateTime.MinValue && item.Folder == null)
                            {
                                DateTime remoteModified = DateTime.MinValue;
                                try
                                {
                                    // RemoteModified holds text in the destination's culture and,
                                    // once parsed, is rewritten in the current culture. If parsing
                                    // fails, remoteModified stays DateTime.MinValue, which makes
                                    // the gap below very large.
                                    remoteModified = DateTime.Parse(row.RemoteModified, culture);

                                    // Make it the same as the local time here (it may have already been edited
                                    // based on (what we think is) user interaction...
                                    row.RemoteModified = remoteModified.ToString();
                                }
                                catch { }

                                // The absolute gap in seconds is compared with TimeTolerance. With
                                // a tolerance of 0, a remote time of 10:00:05 against a local
                                // 10:00:00 needs replication; with 10 it counts as in sync.
                                TimeSpan timeDiff = remoteModified.Subtract(localModifiedUTC);
                                double fSeconds = timeDiff.TotalSeconds;
                                if (fSeconds < 0)
                                {
                                    fSeconds *= -1;
                                }

                                // Within tolerance, so the local time is kept
                                if (!(fSeconds > TimeTolerance))
                                {
                                    row.LocalModified = localModifiedUTC;
                                }

                                try
                                {
                                    if (queueDryRun == false)
                                    {
                                        // Looks like we got a real match earlier, but if we now see that the
                                        // create and modified times are close to the template site list creation
                                        // we should mark this as a force queue...
                                        TimeSpan timeDiff2 = Report.ListCreatedTime.Subtract(remoteModified);
                                        // The gap between the remote modified time and the report
                                        // list's creation time is measured in milliseconds, the
                                        // unit of SiteTemplateMatchingThreshold; a gap at or below
                                        // the threshold turns the match into a dry run.
                                        double fSeconds2 = timeDiff2.TotalMilliseconds;
                                        if (fSeconds2 < 0)
                                        {
                                            fSeconds2 *= -1;
                                        }

                                        if (fSeconds2 <= Replicator.Settings.GeneralSettings.SiteTemplateMatchingThreshold)
                                        {
                                            queueDryRun = true;
                                            row.RemoteModified += " * ";
                                        }
                                    }
                                }
                                catch { }

                                // ForceMatch queues every matched item whatever the times;
                                // otherwise only a gap beyond tolerance that is not a dry run is
                                // queued. timeComp becomes '<' when the local copy is older, '>'
                                // when it is newer, and stays '=' when the times are equal.
                                if (ForceMatch || (fSeconds > TimeTolerance && queueDryRun == false))
                                {
                                    row.ReplicationNeeded = true;
                                    queueRow = true;

                                    if (localModifiedUTC < remoteModified)
                                    {
                                        timeComp = "<";
                                    }
                                    else if (localModifiedUTC > remoteModified)
                                    {
                                        timeComp = ">";
                                    }
                                }
                                else
                                {
                                    // In-sync rows are removed from the report table when
                                    // HideInSyncItems is set; DataTable.Select leaves deleted rows
                                    // out, so the delete phase does not see them.
                                    row.ReplicationNeeded = false;

                                    // We need to remove this row since it is already syncronized...
                                    if (HideInSyncItems)
                                        row.Delete();
                                }
                            }
                            else
                            {
                                row.ReplicationNeeded = false;

                                // We need to remove this row since it is already syncronized...
                                if (HideInSyncItems)
                                    row.Delete();
                            }
                        }
                        else
                        {   // Looks like it doesn't exist on the target...
                            // Does not take into account queuing mode
                            if (ForceMatch == false)
                            {
                                queueRow = true;
                                queueInsert = true;

                                // Without ForceMatch, an unmatched local item becomes a new report
                                // row queued as an insert. LocalID set with RemoteID -1 marks it
                                // as local only; because LocalID is set, the delete phase's
                                // LocalID = -1 filter skips it.
                                ListReportDS.ListItemsRow newRow = Report.ListReport.ListItems.NewListItemsRow();
                                int localApproveStatus = -1;
                                string localCheckOutUser = string.Empty;
                                // Approval status and checkout user stay at -1 and '' when the
                                // item has no moderation information or no checked-out file.
                                try
                                {
                                    localApproveStatus = (int)item.ModerationInformation.Status;
                                }
                                catch { }
                                try
                                {
                                    localCheckOutUser = item.File.CheckedOutBy.LoginName;
                                }
                                catch { }

                                try
                                {
                                    newRow.LocalID = id;
                                    newRow.RemoteID = -1;
                                    newRow.ListTitle = List.Title;
                                    newRow.ListBaseType = (int)spList.BaseType;
                                    newRow.ItemTitle = itemSearchText;
                                    newRow.ParentReplicationObjectID = string.Empty;
                                    newRow.ParentListItemID = "-1";

                                    try
                                    {
                                        // Type records folder or item for display and the delete
                                        // phase; discussion board threads are stored as items even
                                        // though they have folders.
                                        if (item.Folder != null && spList.BaseTemplate != SPListTemplateType.DiscussionBoard)
                                        {
                                            newRow.LocalModified = DateTime.MinValue;
                                            newRow.Type = (int)ListItemType.Folder;
                                        }
                                        else
                                        {
                                            newRow.LocalModified = localModifiedUTC;
                                            newRow.Type = (int)ListItemType.Item;
                                        }
                                    }
                                    catch
                                    { }

                                    newRow.RemoteCreated = DateTime.MinValue;
                                    newRow.RemoteModified = string.Empty;
                                    newRow.ReplicationNeeded = true;
                                    newRow["LocalApprovalStatus"] = localApproveStatus;
                                    newRow["RemoteApprovalStatus"] = -1;
                                    newRow["LocalCheckOutUser"] = localCheckOutUser;
                                    newRow["RemoteCheckOutUser"] = string.Empty;
                                }
                                catch { }
                                try
                                {
                                    newRow["LocalUrl"] = localDispFormUrl + id;
                                }
                                catch
                                {
                                    newRow["LocalUrl"] = string.Empty;
                                }
                                Report.ListReport.ListItems.AddListItemsRow(newRow);
                            }
                        }

                        // With Verbose, queued items print '+++' for an insert, or '***' with the
                        // time direction and remote ID; all other queued or verbose items only
                        // advance the progress output.
                        if (queueRow || Verbose)
                        {
                            if (Verbose && queueRow)
                            {
                                if (queueInsert)
                                {
                                    ReplicatorWrite.Write(String.Format("\t\t {0}\t{1}\t{2}\t{3}\t\"{4}\"", "+++", item.ID, string.Empty, string.Empty, itemSearchText));
                                }
                                else
                                {
                                    ReplicatorWrite.Write(String.Format("\t\t {0}\t{1}\t{2}\t{3}\t\"{4}\"", "***", item.ID, timeComp, row.RemoteID, itemSearchText));
                                }
                            }
                            else
                            {
                                ReplicatorWrite.WriteProgress("Matching items ");
                            }


                            if (QueueMissingItems && queueRow)
                            {
                                // A copy of the map's own EventSettings, so AddIgnoreConflicts
                                // and the custom settings added below stay with this item.
                                EventSettings listEvents = ReplicationMap.EventSettings != null
                                    ? EventSettings.LoadSettings(ReplicationMap.EventSettings.XML)
                                    : new EventSettings(); ;
                                if (IgnoreConflicts)
                                    listEvents.AddIgnoreConflicts();

                                // The first queued item of a visible list also queues the list
                                // itself as ListAdd, with the same settings; queued is set for
                                // hidden lists too, so no ListAdd is attempted for them later.
                                if (queued == false)
                                {
                                    // Only queue if the list is visible...
                                    if (spList.Hidden == false)
                                        ((WebReplicationMap)ReplicationMap).AddEvent(List, ServerID.ToString(), (int)SharePointEvents.ListEvent.Events.ListAdd, true, QueueSetName, listEvents, ReplicationMap.PublishServer.Classifications.DefaultClassification.InternalId);

                                    queued = true;
                                }

                                // Folders are queued as FolderAdd and everything else as
                                // ListItemAdd.
                                int eventType = -1;
                                if (item.Folder == null)
                                {
                                    eventType = (int)SharePointEvents.ListItemEvent.Events.ListItemAdd;
                                }
                                else
                                {
                                    eventType = (int)SharePointEvents.ListItemEvent.Events.FolderAdd;
                                }

                                bool hasCustomSettings = false;
                                EventSetting customSetting = null;
                                // replEvents carries per-item settings for the list item event
                                // handler: ForceMatch adds column matching without the created
                                // date, and KeyMode asks for keys only. It is attached to
                                // listEvents only when at least one setting was added.
                                ReplicationEvent replEvents = new ReplicationEvent("Lorvevex.Replicator.EventHandlers.ListItemEvent", 0);
                                if (ForceMatch)
                                {
                                    ColumnMatchSettings settings = new ColumnMatchSettings();
                                    settings.IncludeCreatedDate = false;
                                    customSetting = new EventSetting(Lorvevex.Replicator.SharePointEvents.ListItemEvent.Settings.ColumnMatching.ToString(), ColumnMatchSettings.SaveSettings(settings), true);
                                    replEvents.EventSetting.Add(customSetting);
                                    hasCustomSettings = true;
                                }
                                if (KeyMode)
                                {
                                    customSetting = new EventSetting(Lorvevex.Replicator.SharePointEvents.ListItemEvent.Settings.ReplicateKeysOnly.ToString(), string.Empty, true);
                                    replEvents.EventSetting.Add(customSetting);
                                    hasCustomSettings = true;
                                }
                                if (listEvents == null)
                                    listEvents = new EventSettings();
                                if (hasCustomSettings)
                                    listEvents.Add(replEvents);
                                // The item event is queued for this binding's ServerID under the
                                // publishing server's default classification.
                                webMap.AddEvent(List, item, "", "", ServerID.ToString(), eventType, false, true, QueueSetName, listEvents, ReplicationMap.PublishServer.Classifications.DefaultClassification.InternalId);
                            }
                        }
                    }
                }

                // When the report had no list URL and no item was queued, the list definition is
                // still queued, provided queueing was requested and the list is visible.
                if (queued == false && fUseRemoteData)
                {
                    // We queue the list definition, even if there are no items that need to be replicated...
                    if ((QueueMissingItems && !spList.Hidden))
                    {
                        ((WebReplicationMap)ReplicationMap).AddEvent(List, ServerID.ToString(), (int)SharePointEvents.ListEvent.Events.ListAdd, true, QueueSetName, null, ReplicationMap.PublishServer.Classifications.DefaultClassification.InternalId);
                    }
                }

                // Delete phase, skipped under ForceMatch: rows still holding LocalID -1 after
                // matching exist only at the destination. Each gets a display name and an event
                // path. A '---' summary line is written when deletes are included and the row is
                // not checked out remotely. A delete event is queued when both QueueMissingItems
                // and IncludeDeletes are set.
                if (ForceMatch == false)
                {
                    ListReportDS.ListItemsRow[] localIDItems = (ListReportDS.ListItemsRow[])Report.ListReport.ListItems.Select("LocalID = -1");
                    foreach (ListReportDS.ListItemsRow row in localIDItems)
                    {
                        string eventItemPath = string.Empty;
                        string itemName = string.Empty;
                        try
                        {
                            itemName = row.ItemTitle;
                        }
                        catch
                        {
                        }
                        // A row with no title is labelled 'Remote ID# n', and the label is written
                        // back so the sorted view shows it.
                        if (itemName == string.Empty)
                        {
                            itemName = String.Format("Remote ID# {0}", row.RemoteID);
                            row.ItemTitle = itemName;
                        }
                        int itemNameLastSlashIndex = itemName.LastIndexOf("/");
                        string parentListName = string.Empty;
                        string parentListID = "-1";
                        switch (spList.BaseType)
                        {
                            // Library paths are split at the last '/': item 'Docs/Sub/a.txt' gives
                            // '0:Docs/Sub:a.txt', and folder 'Docs/Sub' gives '1:Docs/Sub'. A name
                            // without a slash leaves the path empty.
                            case SPBaseType.DocumentLibrary:
                                if (itemNameLastSlashIndex > -1)
                                {
                                    if (row.Type == (int)ListItemType.Item)
                                    {
                                        eventItemPath = "0:" + itemName.Substring(0, itemNameLastSlashIndex) + ":";
                                        eventItemPath += itemName.Substring(itemNameLastSlashIndex + 1, itemName.Length - itemNameLastSlashIndex - 1);
                                    }
                                    else
                                    {
                                        eventItemPath = "1:" + itemName;
                                    }
                                }

                                break;
                            default:

                                // Discussion board rows are forced to Item, so they are deleted as
                                // list items and never get a folder path.
                                if (spList.BaseTemplate == SPListTemplateType.DiscussionBoard)
                                {
                                    row.Type = (int)ListItemType.Item;
                                }
                                if (row.Type == (int)ListItemType.Item)
                                {
                                    parentListName = List.Title;
                                    parentListID = row.RemoteID.ToString();
                                }
                                else
                                {
                                    eventItemPath = "1:" + itemName;
                                }
                                break;
                        }

                        bool checkedOut = false;

                        try
                        {
                            // A remote checkout suppresses only the summary line; the delete event
                            // below is queued either way. A DBNull RemoteCheckOutUser makes the
                            // typed accessor throw StrongTypingException, which leaves checkedOut
                            // false.
                            checkedOut = (row.RemoteCheckOutUser != null);
                        }
                        catch (System.Data.StrongTypingException)
                        {
                            // when loading a report from disk, the remote check out user can be missing...
                        }

                        // Summary display...
                        if (IncludeDeletes && !checkedOut)
                        {
                            // The summary shows the last two path segments, so 'Docs/Sub/a.txt'
                            // prints as 'Sub/a.txt'.
                            string[] tmpSplit = itemName.Split('/');
                            string shortName;
                            if (tmpSplit.Length > 1)
                            {
                                shortName = tmpSplit[tmpSplit.Length - 2] + '/' + tmpSplit[tmpSplit.Length - 1];
                            }
                            else
                            {
                                shortName = itemName;
                            }

                            ReplicatorWrite.Write(String.Format("\t\t {0}\t{1}\t{2}\t{3}\t\"{4}\"", "---", string.Empty, string.Empty, row.RemoteID, shortName));
                        }

                        // Queue and log this item differently depending on whether or not it is
                        // a list (root folder) or a list item...
                        if (QueueMissingItems && IncludeDeletes)
                        {
                            int eventType = -1;
                            // The event uses only the last segment, such as 'a.txt'; the folder
                            // context travels in eventItemPath.
                            string[] tmpSplit = itemName.Split('/');
                            string shortName;
                            if (tmpSplit.Length > 1)
                            {
                                shortName = tmpSplit[tmpSplit.Length - 1];
                            }
                            else
                            {
                                shortName = itemName;
                            }

                            if (row.Type == (int)ListItemType.Item)
                            {
                                eventType = (int)SharePointEvents.ListItemEvent.Events.ListItemDelete;
                            }
                            else
                            {
                                eventType = (int)SharePointEvents.ListItemEvent.Events.FolderDelete;
                            }
                            // remoteID stays -1 when the typed RemoteID accessor throws.
                            int remoteID = -1;
                            try { remoteID = row.RemoteID; }
                            catch { }

                            ((WebReplicationMap)ReplicationMap).AddEvent(List, remoteID, row.UniqueId, shortName,
                                List.EntityId, remoteID.ToString(), shortName, eventItemPath, ServerID.ToString(), eventType,
                                true, true, QueueSetName, null, ReplicationMap.PublishServer.Classifications.DefaultClassification.InternalId);
                        }
                    }
                }


                // Rows are sorted by title for display, except on discussion boards, where the
                // report keeps table order.
                if (spList.BaseType != SPBaseType.DiscussionBoard && spList.BaseTemplate != SPListTemplateType.DiscussionBoard)
                {
                    Report.ListReport.ListItems.DefaultView.Sort = "ItemTitle";
                }
            });


            // Raised at Warning level after all rows were processed and events queued, so the
            // caller gets the warning on top of complete results.
            if (throwWarningMessage)
            {
                throw new ReplicatorException(warningMessage, ReplicatorException.Level.Warning);
            }
        }

        /// <summary>
        /// Runs a filter against the report's ListItems table. Folders outside discussion boards
        /// ignore WhereClause and are matched by a title ending with their URL, with 'Lists/' plus
        /// the root folder name replaced by the report's root folder name, so every cascade step
        /// finds the same row for a folder. With ConfirmRow, the first row whose ParentListItemID
        /// second part equals its RemoteID is returned ('12;34' with RemoteID 34); a row whose ID
        /// cannot be split that way also counts as valid. Otherwise the first row is returned; no
        /// match or a failing filter gives null.
        /// </summary>
        protected ListReportDS.ListItemsRow getRow(SPList List, SPListItem Item, ReplicationReport Report, string WhereClause, bool ConfirmRow)
        {
            ListReportDS.ListItemsRow[] rows = null;

            try
            {
                string searchKey = string.Empty;

                // Folders are matched by their url...
                if (Item.Folder != null && List.BaseTemplate != SPListTemplateType.DiscussionBoard)
                {
                    searchKey = Item.Folder.Url;

                    // Replace the Document Set string with DocumentSetOfTypeReportRootFolderName
                    searchKey = searchKey.Replace("Lists/" + List.RootFolder.Name, Report.ListRootFolderName);
                    searchKey = escapeExpression(searchKey);
                    rows = (ListReportDS.ListItemsRow[])Report.ListReport.ListItems.Select("ItemTitle LIKE '%" + searchKey + "'");
                }
                else
                {
                    // ...otherwise...
                    rows = (ListReportDS.ListItemsRow[])Report.ListReport.ListItems.Select(WhereClause);
                }
            }
            catch { }


            if (rows != null && rows.Length > 0)
            {
                // If the item being investigated returned more than one item
                // from the replication report, we need to lookup
                if (ConfirmRow)
                {
                    foreach (ListReportDS.ListItemsRow row in rows)
                    {
                        bool valid = false;

                        try
                        {
                            string plid = row.ParentListItemID;
                            string[] plidParts = plid.Split(';');

                            if (plidParts[1] == row.RemoteID.ToString())
                            {
                                valid = true;
                            }

                        }
                        catch
                        {
                            valid = true;
                        }

                        if (valid)
                        {
                            return row;
                        }
                    }
                }
                else
                {
                    return rows[0];
                }

                return null;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Escapes text for use inside a quoted DataTable filter literal with LIKE: single quotes
        /// are doubled, and brackets and the wildcards '*' and '%' are wrapped in brackets.
        /// Example: a'b[c]*% becomes a''b[[]c[]][*][%].
        /// </summary>
        protected string escapeExpression(string Expression)
        {
            StringBuilder result = new StringBuilder();

            foreach (char c in Expression.ToCharArray())
            {
                switch (c)
                {
                    case '\'':
                        result.Append("''");
                        break;
                    case '[':
                        result.Append("[[]");
                        break;
                    case ']':
                        result.Append("[]]");
                        break;
                    case '*':
                        result.Append("[*]");
                        break;
                    case '%':
                        result.Append("[%]");
                        break;
                    default:
                        result.Append(c);
                        break;
                }
            }

            return result.ToString();
        }



        /// <summary>
        /// Checks the binding by asking the Server for the site ID at RelativeURL. Binding to the
        /// map's own site collection on the same server is Invalid, and a non-empty site ID is
        /// Confirmed. An empty ID is Invalid on the same server but Unconfirmed elsewhere, so a
        /// destination that does not exist yet can still be bound. An exception leaves Invalid with
        /// the exception message. Either way the status is written to the row and saved through
        /// Update(false).
        /// </summary>
        public MapServerStatus ConfirmBinding(out string BindingResult)
        {
            MapServerStatus status = MapServerStatus.Invalid;
            BindingResult = string.Empty;

            Guid remoteSiteId = Guid.Empty;

            try
            {
                // We simply connect to make sure the remote web exists to know the site and web ids
                remoteSiteId = Server.GetSiteInfo(RelativeURL);

                if (Server.IsSameServer && ReplicationMap.SiteID == remoteSiteId)
                {
                    BindingResult = ResourceText.GetString("INVALID_BINDING_CANT_BIND_TO_SAME_SITE_COLLECTION");
                    status = MapServerStatus.Invalid;
                }
                else
                {
                    // If we havn't already determined this is invalid (and thrown
                    // an exception) allow users to create bindings / copy / move
                    // sites to servers that don't exist yet (which means we can't
                    // grab svcs reports from them...  
                    // so really all we need to check for here is

                    if (remoteSiteId != Guid.Empty)
                    {
                        BindingResult = "Valid binding.";
                        status = MapServerStatus.Confirmed;
                    }
                    else
                    {
                        BindingResult = ResourceText.GetString("INVALID_BINDING_UNABLE_TO_CONNECT_REMOTE_SITE");
                        if (this.Server.IsSameServer)
                        {
                            status = MapServerStatus.Invalid;
                        }
                        else
                        {
                            status = MapServerStatus.Unconfirmed;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BindingResult = ex.Message;
            }


            Row.Status = (short)status;

            Update(false);

            return status;
        }

        /// <summary>
        /// Before the base saves, a binding that is not pending deletion is linked to its map by
        /// filling an empty ReplicationObjectID with the map ID.
        /// </summary>
        internal override void saveState(bool UpdateChildren)
        {
            if (!IsDeletePending && Row.ReplicationObjectID == Guid.Empty)
            {
                Row.ReplicationObjectID = ReplicationMap.ID;
            }

            base.saveState(UpdateChildren);
        }

        /// <summary>
        /// Soft delete: the binding is disabled and saved but its row is kept; deleteWithoutEvent
        /// removes the row.
        /// </summary>
        public override void Delete()
        {
            Enabled = false;

            Update();
        }

        /// <summary>
        /// Removes the row through the base Delete while the collection's events are suppressed,
        /// then switches them back on.
        /// </summary>
        internal void deleteWithoutEvent()
        {
            ReplicationMapServers.SuppressEvents = true;
            base.Delete();

            ReplicationMapServers.SuppressEvents = false;
        }
        #region Enums
        /// <summary>
        /// Values stored in Row.Status as a short. Included is an alias of Unconfirmed, 1, so both
        /// names stand for the same stored value.
        /// </summary>
        public enum MapServerStatus
        {
            Invalid = 0,
            Unconfirmed = 1,
            Confirmed = 2,
            /// <summary>
            /// A binding added to a map stays to be confirmed.
            /// </summary>
            Included = Unconfirmed,
            /// <summary>
            /// The map does not replicate to this server (the server it is published from).
            /// </summary>
            Excluded = 3
        }

        /// <summary>
        /// Stored in the report rows' Type column; the delete phase's event path prefixes '0:' and
        /// '1:' match the values for items and folders.
        /// </summary>
        public enum ListItemType
        {
            Item = 0,
            Folder = 1
        }

        /// <summary>
        /// Member names are turned into column names in report filter expressions through
        /// ToString(), so renaming a member changes the filters built in ProcessReport.
        /// </summary>
        private enum ListColumns
        {
            Modified,
            Title,
            ParentReplicationObjectID,
            ParentListItemID,
            RemoteID,
            UniqueId
        }

        #endregion
    }
}
