/*
 * Keeps one replication map's per-server bindings, loaded from a typed dataset through the data
 * access layer and held in an ArrayList. When the list loads, it keeps only rows whose server is a
 * member of the map family's replication group; other rows are marked deleted. New bindings are
 * created as dataset rows in addInternal, and the server is recorded in a pending update
 * dictionary unless events are suppressed. saveState writes the dataset back, turns both pending
 * dictionaries into add and delete events, and then clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Runtime.Serialization;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Publishing;

using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Entities;
using Brabefen.Utilities;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Common;
using Brabefen.Replicator.Interfaces;
using Brabefen.Events.Interfaces;

namespace Lorvevex.Replicator.ReplicationMaps
{
    [Serializable]
    public class ReplicationMapServerCollection : DatabaseCollection
    {
        #region Members

        /// <summary>
        /// Marked NonSerialized, so after deserialization this is null; the dataSet property then
        /// builds a fresh, empty dataset on first access.
        /// </summary>
        [NonSerialized]
        private ReplicationObjectServersDS _dsReplicationObjectServers;
        /// <summary>
        /// Servers keyed by ServerID that need an add/update event at the next successful
        /// saveState. Holding one entry per ID means repeated additions of a server queue a single
        /// event.
        /// </summary>
        [NonSerialized]
        private Dictionary<Int32, Lorvevex.Replicator.Server> _serversThatRequireUpdateEvent = new Dictionary<Int32, Lorvevex.Replicator.Server>();
        [NonSerialized]
        private Dictionary<Int32, Lorvevex.Replicator.Server> _serversThatRequireDeleteEvent = new Dictionary<Int32, Lorvevex.Replicator.Server>();
        /// <summary>
        /// When true, addInternal creates rows without recording the server for an update event;
        /// quietClear sets it around Clear.
        /// </summary>
        [NonSerialized]
        private Boolean _suppressEvents;

        #endregion

        #region ctor

        internal ReplicationMapServerCollection(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject)
            : base(Replicator, Database, ParentObject)
        {
        }

        [OnDeserialized]
        private void onDeserialized(StreamingContext context)
        {
            // The serializer does not run field initializers or constructors, so without this both
            // pending dictionaries would be null after deserialization and the first add or save
            // would throw.
            _serversThatRequireUpdateEvent = new Dictionary<Int32, Lorvevex.Replicator.Server>();
            _serversThatRequireDeleteEvent = new Dictionary<Int32, Lorvevex.Replicator.Server>();
        }

        #endregion

        #region Events

        /// <summary>
        /// A pending delete and a pending update for the same server cancel each other. If the
        /// server is waiting for a delete event, that entry is removed and no update is queued.
        /// Nothing is recorded for a map whose row is still new or that disallows map events.
        /// </summary>
        private void addUpdateServer(Server ServerToUpdate)
        {
            // don't bother queueing the event since its new and not allowed to queue events and
            // don't bother queueing the event of the server if it was just in the delete queue.
            if (!ReplicationMap.IsNewRow && ReplicationMap.AllowMapEvents)
            {
                if (_serversThatRequireDeleteEvent.ContainsKey(ServerToUpdate.ServerID))
                { 
                    _serversThatRequireDeleteEvent.Remove(ServerToUpdate.ServerID);
                }
                else
                {
                    if (!_serversThatRequireUpdateEvent.ContainsKey(ServerToUpdate.ServerID))
                    {
                        _serversThatRequireUpdateEvent[ServerToUpdate.ServerID] = ServerToUpdate;
                    }
                }
            }
        }
        /// <summary>
        /// Mirror of addUpdateServer: a pending update for the server is dropped instead of
        /// queueing a delete. Unlike the update path, this only checks IsNewRow and does not
        /// consult AllowMapEvents.
        /// </summary>
        private void addDeleteServer(Server ServerToDelete)
        {
            if (!ReplicationMap.IsNewRow)
            {
                if (_serversThatRequireUpdateEvent.ContainsKey(ServerToDelete.ServerID))
                {
                    _serversThatRequireUpdateEvent.Remove(ServerToDelete.ServerID);
                }
                else
                {
                    if (!_serversThatRequireDeleteEvent.ContainsKey(ServerToDelete.ServerID))
                    {
                        _serversThatRequireDeleteEvent[ServerToDelete.ServerID] = ServerToDelete;
                    }
                }
            }
        }
        #endregion

        private ReplicationObjectServersDS dataSet
        {
            get
            {
                if (_dsReplicationObjectServers == null) _dsReplicationObjectServers = new ReplicationObjectServersDS();
                return _dsReplicationObjectServers;
            }
            set
            {
                _dsReplicationObjectServers = value;
            }
        }

        protected override ICollection createCollectionContainer()
        {
            return new ArrayList();
        }

        /// <summary>
        /// Replaces the whole dataset with the rows for the parent map's family, map ID and the
        /// publish server's ID.
        /// </summary>
        protected override void retrieveRowsFromDB()
        {
            using (ReplicationObjectServersDAL adapter = new ReplicationObjectServersDAL(Replicator, ReplicatorDatabase))
            {
                ReplicationMap parentMap = (ReplicationMap)_ParentObject;
                dataSet = adapter.GetAllReplicationObjectServersForAReplicationMap(parentMap.LocalFamilyId, parentMap.ID, PublishServer.ID);
            }
        }

        /// <summary>
        /// The base load runs first. If the family has no replication group, the
        /// KeyNotFoundException leaves rg null, and every row then falls into the delete branch
        /// below.
        /// </summary>
        internal override void loadArray()
        {
            base.loadArray();

            ReplicationGroup rg = null;
            try
            {
                rg = (ReplicationGroup)ReplicationMap.Family.ReplicationGroup;
            }
            catch (KeyNotFoundException) { }

            // Load each of the object servers and then check to see if the map is still valid.
            // Item servers that are no longer used or cannot find the server are deleted and not loaded.
            foreach (ReplicationObjectServersDS.ReplicationObjectServersRow row in dataSet.ReplicationObjectServers)
            {
                Server s = null;
                try
                {
                    // A server ID that the publish server does not know raises
                    // KeyNotFoundException, and the catch marks that row deleted instead of
                    // loading it.
                    s = PublishServer.Servers[row.ServerID];
                    if (rg != null && rg.Members.Contains(s))
                    {
                        // Only rows whose server is still a group member become
                        // ReplicationMapServer objects. The false flag marks them as existing
                        // rows, unlike the true passed from addInternal.
                        ReplicationMapServer mapServer = new ReplicationMapServer(this, row, false);
                        addObject(mapServer);
                    }
                    else
                        row.Delete();
                }
                catch (KeyNotFoundException) 
                {
                    row.Delete();
                }
            }
        }

        internal override void addObject(BaseObject Object)
        {
            // Appends without any duplicate check; the ServerID uniqueness rules live in the Add
            // overloads.
            IList t = (IList)collectionContainer;
            t.Add(Object);
        }

        internal override void saveState()
        {
            // When IsUpdateOK is false, nothing is written and the pending events stay queued for
            // a later save, but base.saveState still runs.
            if (IsUpdateOK)
            {
                using (ReplicationObjectServersDAL adapter = new ReplicationObjectServersDAL(Replicator, ReplicatorDatabase))
                {
                    // The dataset returned by the adapter replaces the current one, so later edits
                    // work on the post-update rows.
                    dataSet = adapter.UpdateReplicationObjectServers(dataSet);
                }
                // The pending dictionaries are cleared once their events are queued.
                queueNeededMapEvents();
                _serversThatRequireUpdateEvent.Clear();
                _serversThatRequireDeleteEvent.Clear();
            }
            base.saveState();
        }

        public new ReplicationMapServer this[int index]
        {
            // Hides the base indexer and casts, so a non-ReplicationMapServer entry in the
            // container would throw InvalidCastException here.
            get { return (ReplicationMapServer)((IList)collectionContainer)[index]; }
        }
        
        public bool Contains(Int32 ServerId)
        {
            // Linear scan by ServerID; it checks only the collection's current items, not rows in
            // the dataset.
            foreach (ReplicationMapServer mapServer in this)
            {
                if (mapServer.ServerID == ServerId)
                    return true;
            }
            return false;
        }
        public bool Contains(Server Server)
        {
            return Contains(Server.ServerID);
        }

        public ReplicationMapServer GetReplicationMapServerByServerID(Int32 ServerID)
        {
            foreach (ReplicationMapServer mapServer in this)
            {
                if (mapServer.ServerID == ServerID)
                    return mapServer;
            }

            // Throws rather than returning null, while the Guid lookup below returns null; the Add
            // overloads rely on this exception for the not-found case.
            throw new KeyNotFoundException(ResourceText.GetString("REP_MAP_SERV_NOT_FOUND", ServerID));
        }
        public ReplicationMapServer GetReplicationMapServerByReplicationMapServerID(Guid ReplicationMapServerID)
        {
            foreach (ReplicationMapServer mapServer in this)
            {
                if (mapServer.ID == ReplicationMapServerID)
                    return mapServer;
            }
            return null;
        }

        protected ReplicationMapServer addInternal(Lorvevex.Replicator.Server Server, Guid MapServerID, Guid LocalFamilyId)
        {
            // Each binding starts enabled, not custom bound, with empty site and web IDs, and with
            // the server's name as its title.
            ReplicationObjectServersDS.ReplicationObjectServersRow dsSiteServerRow = dataSet.ReplicationObjectServers.NewReplicationObjectServersRow();
            dsSiteServerRow.ReplicationObjectServerID = MapServerID;
            dsSiteServerRow.VirtualServerID = ReplicationMap.VirtualServerID;
            dsSiteServerRow.LocalFamilyId = LocalFamilyId;
            dsSiteServerRow.ReplicationObjectID = ReplicationMap.ID;
            dsSiteServerRow.ServerID = Server.ServerID;
            dsSiteServerRow.Name = Server.Name;
            dsSiteServerRow.Enabled = true;
            dsSiteServerRow.SiteID = Guid.Empty;
            dsSiteServerRow.WebID = Guid.Empty;
            string url = ReplicationMap.Url;
            // When the map has no Url, the anchor entity's URL is used. If the anchor cannot be
            // fetched either, the row's URL is stored as null.
            if (url == null)
            {
                IEntity anchor = ReplicationMap.PublishServer.Connection.FetchEntityByRepositoryId(ReplicationMap.AnchorRepositoryId, false);
                if (anchor != null)
                    url = anchor.Url;
            }
            dsSiteServerRow.URL = url;
            dsSiteServerRow.WebTitle = Server.Name;
            dsSiteServerRow.AbsoluteBinding = false;

            // A binding for the server this code runs on (IsSameServer) starts Excluded; any other
            // server starts Included.
            if (Server.IsSameServer)
                dsSiteServerRow.Status = (int)ReplicationMapServer.MapServerStatus.Excluded;
            else
                dsSiteServerRow.Status = (int)ReplicationMapServer.MapServerStatus.Included;

            ReplicationMapServer msrvr = new ReplicationMapServer(this, dsSiteServerRow, true);
            msrvr.Server = Server;

            addObject(msrvr);

            // add the server to the update collection.
            if(!_suppressEvents)
                addUpdateServer(Server);

            return msrvr;
        }
        public ReplicationMapServer Add(ReplicationMapServer MapServer, bool ForceAdd)
        {
            ReplicationMapServer msrvr = null;
            try
            {
                // An absent server throws KeyNotFoundException. The catch traces it and leaves
                // msrvr null, which means "not bound yet".
                msrvr = GetReplicationMapServerByServerID(MapServer.Server.ServerID);
            }
            catch (Exception ecpt)
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("ReplicationMapServer.Add MapServer", "EXCEPTION", ecpt.Message);
            }
            //null check added for when we want to update value when item is already in collection
            if (msrvr == null || ForceAdd)
                msrvr = addInternal(MapServer.Server, MapServer.ID, MapServer.ReplicationMap.LocalFamilyId);
            else
                throw new ReplicatorException(ResourceText.GetString("THIS_SERV_BINDING_ALREADY_EXISTS")); 

            return msrvr;
        }
        public ReplicationMapServer Add(Server Server, bool ForceAdd)
        {
            ReplicationMapServer msrvr = null;
            try
            {
                msrvr = GetReplicationMapServerByServerID(Server.ServerID);
            }
            catch (KeyNotFoundException) { }
            //null check added for when we want to update value when item is already in collection
            if (msrvr == null || ForceAdd)
                msrvr = addInternal(Server, Guid.NewGuid(), ReplicationMap.LocalFamilyId);
            else
                throw new ReplicatorException(ResourceText.GetString("THIS_SERV_BINDING_ALREADY_EXISTS"));

            return msrvr;
        }

        internal override DataRow createNewRow()
        {
            return dataSet.ReplicationObjectServers.NewReplicationObjectServersRow();
        }

        internal override DataTable Table
        {
            get { return dataSet.ReplicationObjectServers; }
        }

        public ReplicationMap ReplicationMap
        {
            get { return (ReplicationMap)_ParentObject; }
        }

        /// <summary>
        /// Duplicates raise ReplicatorException from Add, which the empty catch swallows. As a
        /// result, a server that is already bound keeps its current URL and binding.
        /// </summary>
        public void Copy(ServerCollection Servers, bool ClearExistings)
        {
            if (ClearExistings)
            {
                foreach (ReplicationMapServer mapServer in this)
                {
                    mapServer.deleteInternal();
                    base.Remove(mapServer);
                }
            }
            foreach (Server newServer in Servers)
            {
                try
                {
                    ReplicationMapServer mapNewServer = Add(newServer, false);
                    if (mapNewServer != null)
                    {
                        mapNewServer.URL = newServer.URL;
                        // Bindings copied from a plain server list are always custom bound to that
                        // server's URL.
                        mapNewServer.CustomBound = true;
                    }
                }
                catch { }
            }
        }
        public void Copy(ReplicationMapServerCollection Servers, bool ClearExistings)
        {
            if (ClearExistings)
            {
                foreach (ReplicationMapServer mapServer in this)
                {
                    mapServer.deleteInternal();
                    base.Remove(mapServer);
                }
            }
            foreach (ReplicationMapServer newServer in Servers)
            {
                // A source binding for the local server is copied only if it was custom bound,
                // because an automatic local binding would be Excluded anyway.
                if (!newServer.Server.IsSameServer || newServer.CustomBound)
                {
                    try
                    {
                        ReplicationMapServer mapNewServer = Add(newServer, false);
                        if (mapNewServer != null)
                        {
                            mapNewServer.URL = newServer.URL;
                            mapNewServer.CustomBound = newServer.CustomBound;
                        }
                    }
                    catch { }
                }
            }
        }

        public PublishServer PublishServer
        {
            get { return ReplicationMap.PublishServer; }
        }

        /// <summary>
        /// Every current binding is deleted first. When the map inherits from another map,
        /// non-excluded bindings are copied from that map. Otherwise, when the map is its own
        /// inheritance map, one binding is added per replication group member.
        /// </summary>
        public virtual void SelectAllServers()
        {
            foreach (ReplicationMapServer mapServer in this)
            {
                mapServer.deleteInternal();
                base.Remove(mapServer);
            }
            if (ReplicationMap.InheritanceReplicationMap != ReplicationMap)
            {
                foreach (ReplicationMapServer mapServer in ReplicationMap.InheritanceReplicationMap.Servers)
                {
                    if (mapServer.Status != ReplicationMapServer.MapServerStatus.Excluded)
                    {
                        try
                        {
                            ReplicationMapServer mapNewServer = Add(mapServer.Server, false);
                            // Uses the map's server-relative URL, or the anchor entity's URL when
                            // there is none.
                            string relative = ReplicationMap.ServerRelativeUrl;
                            if (ReplicationMap.ServerRelativeUrl == null)
                            {
                                IEntity anchor = ReplicationMap.PublishServer.Connection.FetchEntityByRepositoryId(ReplicationMap.AnchorRepositoryId, false);
                                if (anchor != null)
                                    relative = anchor.Url;
                            }
                            mapNewServer.URL = relative;
                            mapNewServer.Enabled = mapServer.Enabled;
                            // This is an exact type check, so a subclass of SiteReplicationMap
                            // would not take this branch. A site with a host header URL is bound
                            // by its full URL and marked custom bound.
                            if (ReplicationMap.GetType() == typeof(SiteReplicationMap))
                            {
                                ISiteEntity site = (ISiteEntity)ReplicationMap.MapOwner;
                                if (site != null && site.HostHeaderUrl)
                                {
                                    mapNewServer.CustomBound = true;
                                    mapNewServer.URL = site.Url;
                                }
                                else
                                    mapNewServer.CustomBound = false;
                            }
                        }
                        catch { }
                    }
                }
            }
            else
            {
                ReplicationGroup rg = null;
                try
                {
                    rg = (ReplicationGroup)ReplicationMap.Family.ReplicationGroup;
                }
                catch (KeyNotFoundException) { }
                if (rg != null)
                {
                    foreach (ReplicationGroupMember member in rg.Members)
                    {
                        try
                        {
                            // A failure in Add or in the property assignments for one member is
                            // swallowed, so the remaining members are still added.
                            ReplicationMapServer mapNewServer = Add(member.Server, false);
                            mapNewServer.URL = ReplicationMap.MapOwner.Url;
                            mapNewServer.CustomBound = false;
                            mapNewServer.Enabled = true;
                        }
                        catch { }
                    }
                }
            }
        }

        public void ResetRelativeBindings(Lorvevex.Replicator.Server Server)
        {
            // Root maps are left alone. For other maps, only non-custom-bound bindings for the
            // given server are reset to the map's server-relative URL, and update runs even when
            // nothing changed.
            if (!ReplicationMap.IsRootMap)
            {
                foreach (ReplicationMapServer mapServer in this)
                {
                    if (!mapServer.CustomBound && mapServer.ServerID == Server.ServerID)
                    {
                        try
                        {
                            if (mapServer.ServerRelativeURL != ReplicationMap.ServerRelativeUrl)
                            {
                                mapServer.URL = ReplicationMap.ServerRelativeUrl;
                            }
                        }
                        catch { }
                    }
                }
                update(false, false, false);
            }
        }

        internal Boolean SuppressEvents
        {
            get { return _suppressEvents; }
            set { _suppressEvents = value; }
        }

        /// <summary>
        /// Clears the collection with event recording disabled, so removed bindings cause no update
        /// events from addInternal.
        /// </summary>
        internal void quietClear()
        {
            _suppressEvents = true;
            this.Clear();
            _suppressEvents = false;
        }

        internal void queueNeededMapEvents()
        {
            // Copies the dictionary values so events are queued from a snapshot. Both event kinds
            // use the publish server's default classification, and an empty list queues nothing.
            List<Server> serversToUpdate = new List<Server>(_serversThatRequireUpdateEvent.Values);
            if (serversToUpdate.Count > 0)
                ReplicationMap.QueueAddEvent(serversToUpdate, false, string.Empty, null, this.PublishServer.Classifications.DefaultClassification);

            List<Server> serversToDelete = new List<Server>(_serversThatRequireDeleteEvent.Values);
            if(serversToDelete.Count > 0)
                ReplicationMap.addMapDeleteEvent(serversToDelete, false, string.Empty, null, this.PublishServer.Classifications.DefaultClassification);
        }

        /// <summary>
        /// Builds a comma-separated list of the IDs of servers bound in Map; servers not in Map are
        /// skipped. Example: servers 4, 9 and 12 with only 4 and 9 bound give "4,9,", which is
        /// trimmed to "4,9". A null list gives an empty string.
        /// </summary>
        internal static string ConvertServerListToString(List<Server> Servers, ReplicationMap Map)
        {
            string ReplicationServers = string.Empty;
            if (Servers != null)
            {
                foreach (Server server in Servers)
                {
                    if (Map.Servers.Contains(server))
                        ReplicationServers += server.ServerID.ToString() + ",";
                }
            }
            return ReplicationServers.Trim(new Char[] { ',' }); 
        }
    }
}
