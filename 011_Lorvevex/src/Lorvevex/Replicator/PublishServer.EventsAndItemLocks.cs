using System;
using System.Collections.Generic;
using System.IO;
using Brabefen.Entities;
using Brabefen.Events.Interfaces;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities.Settings;
using Lorvevex.Replicator.PerformanceCounters;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Utilities.Databases;
using Microsoft.RDC;
using Newtonsoft.Json;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// The members each kind of publish server shapes to its platform: where a site's replication
    /// data is kept, moving events and packages on, the server-relative URL of an entity, and
    /// the data its connections have transferred.
    /// </summary>
    public abstract partial class PublishServer
    {
        /// <summary>
        /// The replicator database that holds a site's replication data; the config database
        /// unless the publish server keeps one per site.
        /// </summary>
        internal virtual ReplicatorDatabase getReplicatorDatabase(Guid SiteID)
        {
            return this.ReplicatorConfigDatabase;
        }

        /// <summary>
        /// Moves a captured event on in the replicator database of its site.
        /// </summary>
        public virtual void MoveEvent(Event sharePointEvent)
        {
            using (ReplicationObjectsDAL dal = new ReplicationObjectsDAL(this.Replicator, this.getReplicatorDatabase(sharePointEvent.SiteID)))
            {
                dal.MoveEvent(sharePointEvent);
            }
        }

        /// <summary>
        /// Moves on the packages that wait in the publish server's databases; a publish server
        /// that only exports has none.
        /// </summary>
        public virtual void MovePackages()
        {
        }

        /// <summary>
        /// The server-relative URL under which an entity is replicated; the publish server's own
        /// unless the platform knows the entity's.
        /// </summary>
        internal virtual string determineServerRelativeUrlForEntity(IEntity Entity)
        {
            return this.ServerRelativeUrl;
        }

        /// <summary>
        /// The bytes the web application's connections have transferred, in and out, over their
        /// lifetime; the data a licence counts.
        /// </summary>
        public long LifetimeTransferedDataTotal()
        {
            long total = 0;
            foreach (Server server in this.Servers)
            {
                PerformanceCounter counter = server.Stats.PerformanceCounterCurrent;
                total += counter.TotalTransferredSizeProcessedInbound + counter.TotalTransferredSizeProcessedOutbound;
            }
            return total;
        }

        /// <summary>
        /// Measures, in megabytes, the package files of the inbound (import) and outbound (export)
        /// queue items and the files of the cache folder, and stores them with the time of
        /// measuring. Between two measurements at least the service's directory size update
        /// interval passes.
        /// </summary>
        public void UpdateDirectorySizes()
        {
            if (this.LastDirectorySizeRefreshTime.AddMilliseconds(this.Replicator.Settings.ServiceSettings.DirectorySizeUpdateInterval) > DateTime.Now)
                return;

            long importBytes = 0, exportBytes = 0, cacheBytes = 0;
            foreach (ReplicationQueueItem item in this.ReplicationQueue)
            {
                FileInfo packageFile = new FileInfo(this.PackageDataPath + item.FileNameFull);
                if (!packageFile.Exists)
                    continue;
                if (item.ReplicationDirection == ReplicationDirection.Inbound)
                    importBytes += packageFile.Length;
                else if (item.ReplicationDirection == ReplicationDirection.Outbound)
                    exportBytes += packageFile.Length;
            }
            DirectoryInfo cacheFolder = new DirectoryInfo(this.CachePath);
            if (cacheFolder.Exists)
            {
                foreach (FileInfo cacheFile in cacheFolder.GetFiles("*", SearchOption.AllDirectories))
                    cacheBytes += cacheFile.Length;
            }

            this.ImportDirectorySize = importBytes / 1024f / 1024f;
            this.ExportDirectorySize = exportBytes / 1024f / 1024f;
            this.CacheDirectorySize = cacheBytes / 1024f / 1024f;
            this.LastDirectorySizeRefreshTime = DateTime.Now;
            using (PublishServersDAL pubserversDAL = new PublishServersDAL(this.Replicator, this.ReplicatorConfigDatabase))
            {
                pubserversDAL.UpdateDirectorySizes(this.ID, this.ImportDirectorySize, this.ExportDirectorySize, this.CacheDirectorySize, this.LastDirectorySizeRefreshTime);
            }
        }

        /// <summary>
        /// Signatures of a package stream for differential transfer. The manifest names the data
        /// file the stream is kept in: RootPath and ManifestName, or ManifestName alone when the
        /// path is not to be stored. The signatures have one level, whatever recursion depth is
        /// asked for.
        /// </summary>
        internal SignatureManifest generateRDCSignatures(string RootPath, Stream PackageStream, string ManifestName, short RDCRecursionDepth, bool StoreAbsolutePath)
        {
            SignatureManifest manifest = new SignatureManifest();
            manifest.File = StoreAbsolutePath ? Path.Combine(RootPath, ManifestName) : ManifestName;
            manifest.FileLength = PackageStream.Length;
            manifest.Signatures = new RdcServices().GenerateSignatures(PackageStream);
            return manifest;
        }

        /// <summary>
        /// Adds a list's files to the cache data stream; the base has no list content, the
        /// platforms with lists add theirs.
        /// </summary>
        protected virtual void consumeList(FileStream CacheDataStream, string WebUrl, string ListName)
        {
        }


        #region AddEvent

        /// <summary>
        /// Add an event to the Replicator event queue: the form the others end in. The event goes
        /// into the given database, or the one of the site when none is given; when that database
        /// does not exist the event is dropped. The old entity goes with the event as JSON of its
        /// type and identity.
        /// </summary>
        public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, string SpecificServer, Guid SiteID,
                ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, int ItemID, Guid ItemGuid, string ItemName,
                    Guid LockGuid, string LockString, string SourceData, Guid EventGroupID, int EventID, string Description, bool ReplaceIfExists, bool AddIfExists, bool ForceAdd,
                    string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId, string UserID, IEntity OldEntity)
        {
            ReplicatorDatabase _DB = ReplicatorDatabase;
            if (_DB == null)
                _DB = getReplicatorDatabase(SiteID);

            if (_DB == null || !_DB.DatabaseExists)
                return;

            Guid LocalFamilyId = Guid.Empty;
            Guid WebId = Guid.Empty;
            Guid ListId = Guid.Empty;
            string ListTitle = string.Empty;
            string OldEntityJSONString = null;

            if (RepMap != null)
                LocalFamilyId = RepMap.LocalFamilyId;

            if (Web != null)
                WebId = Web.EntityId;

            if (List != null)
            {
                ListId = List.EntityId;
                ListTitle = List.Title;
            }

            if (OldEntity != null)
                OldEntityJSONString = JsonConvert.SerializeObject(new { EntityType = OldEntity.GetType().FullName, OldEntity.EntityId, OldEntity.EntityName, OldEntity.RootRelativeUrl, OldEntity.RepositoryId });

            using (ReplicationObjectsDAL _DAL = new ReplicationObjectsDAL(Replicator, _DB))
            {
                // The site ID string is passed in the sequence key position, as the other forms do.
                _DAL.AddEvent(LocalFamilyId, SiteID.ToString(), SpecificServer, ID, SiteID, WebId, -1, ListId, SourceData, -1, -1, ItemID, ItemGuid, ItemName,
                    LockGuid, LockString, EventID, Description, ReplaceIfExists, AddIfExists, ListTitle, string.Empty, "-1", ForceAdd, string.Empty, true,
                    QueueSetName, PreviousName, EventSettings, ClassificationId, UserID, Guid.Empty, null, null, OldEntityJSONString);
            }
        }

        /// <summary>
        /// Add an event to the Replicator event queue, with no user.
        /// </summary>
        public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, string SpecificServer, Guid SiteID,
                ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, int ItemID, Guid ItemGuid, string ItemName,
                    Guid LockGuid, string LockString, string SourceData, Guid EventGroupID, int EventID, string Description, bool ReplaceIfExists, bool AddIfExists, bool ForceAdd,
                    string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId, IEntity OldEntity = null)
        {
            AddEvent(ReplicatorDatabase, RepMap, SpecificServer, SiteID, Site, Web, List, ItemID, ItemGuid, ItemName, LockGuid, LockString, SourceData, EventGroupID,
                     EventID, Description, ReplaceIfExists, AddIfExists, ForceAdd, QueueSetName, PreviousName, EventSettings, ClassificationId, string.Empty, OldEntity);
        }

        /// <summary>
        /// Add an event to the Replicator event queue for the given servers only (all servers of
        /// the map when no list is given).
        /// </summary>
        public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, List<Server> Servers, Guid SiteID,
                ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, int ItemID, Guid ItemGuid, string ItemName,
                    Guid LockGuid, string LockString, string SourceData, Guid EventGroupID, int EventID, string Description, bool AddIfExists, bool ForceAdd,
                    string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId, IEntity OldEntity = null)
        {
            string LockServers = string.Empty;

            if (Servers != null && RepMap != null)
                LockServers = ReplicationMapServerCollection.ConvertServerListToString(Servers, (ReplicationMap)RepMap);

            AddEvent(ReplicatorDatabase, RepMap, LockServers, SiteID, Site, Web, List, ItemID, ItemGuid, ItemName, LockGuid, LockString, SourceData, EventGroupID,
                     EventID, Description, false, AddIfExists, ForceAdd, QueueSetName, PreviousName, EventSettings, ClassificationId, OldEntity);
        }

        /// <summary>
        /// Add a site collection event to the Replicator event queue: keyed by the site's ID and
        /// the title of its root web, described by the site's URL.
        /// </summary>
        public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, List<Server> Servers, Guid EventGroupID, int EventID,
                string Url, ReplicatorSiteEntity Site, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId, IEntity OldEntity = null)
        {
            AddEvent(ReplicatorDatabase, RepMap, Servers, Site.EntityId, Site, null, null, -1, Guid.Empty, string.Empty,
                     Guid.Empty, Site.RootWeb.Title, Site.EntityId.ToString(), EventGroupID, EventID, Url, true, ForceAdd, QueueSetName, string.Empty,
                     EventSettings, ClassificationId, OldEntity);
        }

        /// <summary>
        /// Add the event of a user or group of a site collection to the Replicator event queue:
        /// keyed by the site's ID and the member's name, with the member's ID as the item.
        /// </summary>
        public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, List<Server> Servers, ReplicatorSiteEntity Site, IEntity Entity,
                int EventID, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            string memberId;
            if (Entity is ReplicatorUserEntity)
                memberId = ((ReplicatorUserEntity)Entity).Id;
            else
                memberId = ((ReplicatorGroupEntity)Entity).Id;

            AddEvent(ReplicatorDatabase, RepMap, Servers, Site, null, null, int.Parse(memberId), Guid.Empty, string.Empty,
                     Site.EntityId, Entity.EntityName, Entity.EntityName, EventGroupIds.WebEvents, EventID, Entity.EntityName, false, ForceAdd, QueueSetName,
                     EventSettings, ClassificationId, null);
        }

        /// <summary>
        /// Add an event of a site to the Replicator event queue of the given site's replicator
        /// database, for the given servers (all servers when no list is given).
        /// </summary>
        public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, List<Server> Servers, Site SiteContentDB, Site Site,
                string SourceData, Guid EventGroupID, int EventID, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId, IEntity OldEntity)
        {
            if (ReplicatorDatabase == null)
                ReplicatorDatabase = SiteContentDB.ReplicatorDatabase;

            Guid SiteID = Site != null ? Site.ID : SiteContentDB.ID;

            string SpecificServer = string.Empty;
            if (Servers != null)
            {
                foreach (Server server in Servers)
                    SpecificServer += server.ServerID.ToString() + ",";
            }
            SpecificServer = SpecificServer.Trim(',');

            AddEvent(ReplicatorDatabase, RepMap, SpecificServer, SiteID, (ReplicatorSiteEntity)Site, null, null, -1,
                     Guid.Empty, string.Empty, Guid.Empty, string.Empty, SourceData, EventGroupID, EventID, string.Empty, false, false, ForceAdd, QueueSetName,
                     string.Empty, EventSettings, ClassificationId, OldEntity);
        }

        /// <summary>
        /// Add an event that is known by its ids alone to the Replicator event queue.
        /// </summary>
        public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, Guid SiteID, Guid WebID, Guid ListID, Guid EventGroupID, int ItemID, int EventID,
                Guid LockGuid, string LockString, string Description, string SourceData, bool ForceAdd, string QueueSetName, EventSettings EventSettings,
                Guid ClassificationId, string UserID)
        {
            ReplicatorDatabase _DB = ReplicatorDatabase;
            if (_DB == null)
                _DB = getReplicatorDatabase(SiteID);

            if (_DB == null || !_DB.DatabaseExists)
                return;

            Guid LocalFamilyId = Guid.Empty;
            if (RepMap != null)
                LocalFamilyId = RepMap.LocalFamilyId;

            using (ReplicationObjectsDAL _DAL = new ReplicationObjectsDAL(Replicator, _DB))
            {
                _DAL.AddEvent(LocalFamilyId, SiteID.ToString(), string.Empty, ID, SiteID, WebID, -1, ListID, SourceData, -1, -1, ItemID, Guid.Empty, string.Empty,
                    LockGuid, LockString, EventID, Description, false, false, string.Empty, string.Empty, "-1", ForceAdd, string.Empty, true,
                    QueueSetName, string.Empty, EventSettings, ClassificationId, UserID);
            }
        }

        /// <summary>
        /// Add an event that is known by its ids alone, with no item, to the Replicator event queue.
        /// </summary>
        public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, Guid SiteID, Guid WebID, Guid ListID, Guid EventGroupID, int EventID,
                Guid LockGuid, string LockString, string Description, string SourceData, bool ForceAdd, string QueueSetName, EventSettings EventSettings,
                Guid ClassificationId, string UserID)
        {
            AddEvent(ReplicatorDatabase, RepMap, SiteID, WebID, ListID, EventGroupID, -1, EventID, LockGuid, LockString, Description, SourceData, ForceAdd,
                     QueueSetName, EventSettings, ClassificationId, UserID);
        }

        /// <summary>
        /// Add an event that is known by its lock alone to the Replicator event queue.
        /// </summary>
        public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, Guid EventGroupID, int EventID, Guid LockGuid, string LockString,
                string Description, string SourceData, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId, string UserID)
        {
            AddEvent(ReplicatorDatabase, RepMap, Guid.Empty, Guid.Empty, Guid.Empty, EventGroupID, -1, EventID, LockGuid, LockString, Description, SourceData,
                     ForceAdd, QueueSetName, EventSettings, ClassificationId, UserID);
        }

        /// <summary>
        /// Add an event to the Replicator event queue, with no user, target or repository ids.
        /// </summary>
        public void AddEvent(IReplicationMap RepMap, string SequenceKey, string SpecificServer, Guid SiteId, Guid WebId, int WebTemplateId,
            Guid ListId, string SourceData, int ListTemplateType, int ListBaseType, int ItemID, Guid ItemGuid, string ItemName,
                    Guid LockGuid, string LockString, int EventTypeId, string Description, bool ReplaceIfExists, bool AddIfExists,
                    string ListTitle, string ParentListID, string ParentListItemID, bool ForceAdd, string Version, bool CascadeEvent,
                    string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId)
        {
            AddEvent(RepMap, SequenceKey, SpecificServer, SiteId, WebId, WebTemplateId, ListId, SourceData, ListTemplateType, ListBaseType, ItemID, ItemGuid, ItemName,
                     LockGuid, LockString, EventTypeId, Description, ReplaceIfExists, AddIfExists, ListTitle, ParentListID, ParentListItemID, ForceAdd, Version,
                     CascadeEvent, QueueSetName, PreviousName, EventSettings, ClassificationId, string.Empty, Guid.Empty);
        }

        /// <summary>
        /// Add an event to the Replicator event queue, with no repository ids.
        /// </summary>
        public void AddEvent(IReplicationMap RepMap, string SequenceKey, string SpecificServer, Guid SiteId, Guid WebId, int WebTemplateId,
            Guid ListId, string SourceData, int ListTemplateType, int ListBaseType, int ItemID, Guid ItemGuid, string ItemName,
                    Guid LockGuid, string LockString, int EventTypeId, string Description, bool ReplaceIfExists, bool AddIfExists,
                    string ListTitle, string ParentListID, string ParentListItemID, bool ForceAdd, string Version, bool CascadeEvent,
                    string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId, string UserID, Guid TargetID)
        {
            AddEvent(RepMap, SequenceKey, SpecificServer, SiteId, WebId, WebTemplateId, ListId, SourceData, ListTemplateType, ListBaseType, ItemID, ItemGuid, ItemName,
                     LockGuid, LockString, EventTypeId, Description, ReplaceIfExists, AddIfExists, ListTitle, ParentListID, ParentListItemID, ForceAdd, Version,
                     CascadeEvent, QueueSetName, PreviousName, EventSettings, ClassificationId, UserID, TargetID, null, null);
        }
        #endregion

        #region AddItemLock

        /// <summary>
        /// Locks an item in the given replicator database so that the change a package makes to it
        /// is not captured again as a new event; the form the others end in.
        /// </summary>
        public void AddItemLock(ReplicatorDatabase LockDatabase, Guid EventOwnerID, Guid EventID, int EventTypeId, Guid LocalFamilyId, int ServerID,
            Guid SiteId, Guid WebId, Guid ListId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded,
            Guid OriginEventID, DateTime OriginEventCaptureTime, string OriginWebApplication, string QueueSetName)
        {
            using (ReplicationPackagesDAL reDAL = new ReplicationPackagesDAL(this.Replicator, LockDatabase))
            {
                reDAL.AddItemLock(EventOwnerID, LocalFamilyId, EventID, EventTypeId, this.ID, SiteId, WebId, ListId, ServerID,
                    LockGuid, LockString, IgnoreEvent, OriginEventID, OriginEventCaptureTime, OriginWebApplication, QueueSetName, ForceAdded);
            }
        }

        /// <summary>
        /// Locks an item for a package event of the given type, in the replicator database of the
        /// site (the config database when the site is empty or unknown). The events of adaptive
        /// packages are always locked as ignored.
        /// </summary>
        public void AddItemLock(ReplicationPackageEvent Event, Server Server, Guid SiteId, Guid LockGuid, string LockString, bool IgnoreEvent, int EventTypeId, bool ForceAdded)
        {
            if (Event.ReplicationPackage.Adaptive)
                IgnoreEvent = true;

            AddItemLock(getReplicatorDatabase(SiteId), Event.EventID, Event.EventID, EventTypeId, Event.ReplicationPackage.LocalFamilyId, Server.ServerID,
                Guid.Empty, Guid.Empty, Guid.Empty, LockGuid, LockString, IgnoreEvent, ForceAdded,
                Event.OriginEventID, Event.OriginEventCaptureTime, Event.OriginWebApplicationName, Event.QueueSetName);
        }

        /// <summary>
        /// Locks an item for a package event, under the event's own type.
        /// </summary>
        public void AddItemLock(ReplicationPackageEvent Event, Server Server, Guid SiteId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded)
        {
            AddItemLock(Event, Server, SiteId, LockGuid, LockString, IgnoreEvent, Event.EventType, ForceAdded);
        }

        /// <summary>
        /// Locks a web of the site for a package event of the given type: the lock holds the web's
        /// ID (ItemGuid) and a name.
        /// </summary>
        public void AddItemLock(ReplicationPackageEvent Event, Server Server, Guid SiteId, Web Web, string ItemName, Guid ItemGuid, bool IgnoreEvent, int EventTypeId, bool ForceAdded)
        {
            AddItemLock(Event, Server, SiteId, ItemGuid, ItemName, IgnoreEvent, EventTypeId, ForceAdded);
        }

        /// <summary>
        /// Locks an item of a list for a package event of the given type: the lock holds the
        /// list's ID and the item's name or ID.
        /// </summary>
        public void AddItemLock(ReplicationPackageEvent Event, int EventTypeId, Server Server, Guid SiteId, ReplicatorListEntity List, string ItemName, bool IgnoreEvent, bool ForceAdded)
        {
            AddItemLock(Event, Server, SiteId, List.EntityId, ItemName, IgnoreEvent, EventTypeId, ForceAdded);
        }

        /// <summary>
        /// Locks an item outside any package event (for changes the replicator makes itself); the
        /// lock belongs to EventOwnerID and is released by <see cref="UnLockNonEventLocks"/>.
        /// </summary>
        public void AddItemLock(Guid EventID, Guid EventOwnerID, int EventTypeId, Guid SiteId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded)
        {
            AddItemLock(getReplicatorDatabase(SiteId), EventOwnerID, EventID, EventTypeId, Guid.Empty, -1, Guid.Empty, Guid.Empty, Guid.Empty,
                LockGuid, LockString, IgnoreEvent, ForceAdded, Guid.Empty, DateTime.MinValue, string.Empty, string.Empty);
        }

        /// <summary>
        /// Releases the locks that EventOwnerID holds in the replicator database of the site.
        /// </summary>
        public void UnLockNonEventLocks(Guid EventOwnerID, Guid SiteId)
        {
            ReplicatorDatabase lockDatabase = getReplicatorDatabase(SiteId);
            using (Brabefen.Replicator.Data.ReplicationPackagesDAL repDAL = new Brabefen.Replicator.Data.ReplicationPackagesDAL(lockDatabase, this.Replicator.Impersonator))
            {
                repDAL.RemoveItemLock(EventOwnerID);
            }
        }
        #endregion
    }
}
