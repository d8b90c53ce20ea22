/*
 * Holds the replication queue items of a publish server or of one of its servers. The items live
 * in a typed DataSet, and each row is wrapped as a ReplicationQueueItem in a dictionary keyed by
 * Guid. The constructor's filters choose which DAL query retrieveRowsFromDB runs. loadArray then
 * wraps each live row not already held, and saveState writes the DataSet back through the DAL.
 * Lookups check the dictionary first; on a miss they fetch the single row, merge it into the
 * DataSet and reload, so both stores grow together. ProcessQueue walks the loaded items and stops
 * on an exception or the time limit, and the maintenance methods restart or delete items by status
 * and direction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Collections.Generic;
using System.Linq;

using Brabefen;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;

using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.WorkItems;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Subclass of DatabaseCollection whose collection container is a Dictionary&lt;Guid,
    /// ReplicationQueueItem&gt;, so each item ID appears at most once and the first item added
    /// under an ID is kept.
    /// </summary>
    public class ReplicationQueue : DatabaseCollection
    {
        /// <summary>
        /// Negative sentinel. It is the starting value of _downloadCount and means the transfer
        /// count has not been read from the database yet.
        /// </summary>
        internal const int RETURNALLPACKAGES = -1;

        /// <summary>
        /// Backing DataSet for every row this queue knows about. It is created lazily by queueDS
        /// and replaced wholesale by retrieveRowsFromDB and saveState.
        /// </summary>
        private ReplicationQueueItemsDS _dsReplicationQueueItems = null;
        /// <summary>
        /// Guid.Empty selects the all-webs queries in retrieveRowsFromDB; any other value selects
        /// the single-web queries.
        /// </summary>
        private Guid _webID = Guid.Empty;
        private ReplicationDirection _replicationDirectionFilter = ReplicationDirection.Both;
        private bool _includeConflicts = false;
        /// <summary>
        /// When true, retrieveRowsFromDB runs only the "with conflicts" queries. It takes
        /// precedence over the normal queries in both the all-webs and the single-web branches.
        /// </summary>
        private bool _onlyConflicts = false;
        private ReplicationQueueItemStatus _status;
        /// <summary>
        /// Only applied when _filterState is true. The constructor sets both together, and only
        /// when it is given a state other than Invalid.
        /// </summary>
        private ReplicationQueueItemState _state = ReplicationQueueItemState.Invalid;
        private bool _filterState = false;
        /// <summary>
        /// Row limit passed to the DAL in the server branch of retrieveRowsFromDB. It defaults to
        /// 10 unless the package-count constructor or MaxPackageCount changes it.
        /// </summary>
        private int _packageCount = 10;

        /// <summary>
        /// This class only reads these two flags. loadArray passes them to
        /// ReplicationQueueItem.Create for every item it builds from a row.
        /// </summary>
        protected bool _readyToApplyOnly = false;
        protected bool _forceProcessAllowed = false;
        /// <summary>
        /// Cached transfer count. It stays at the negative sentinel until CurrentTransferCount
        /// first reads it from the database.
        /// </summary>
        private int _downloadCount = RETURNALLPACKAGES;

        /// <summary>
        /// Leaves every filter at its field default: all webs, both directions, no conflict
        /// filtering, no state filter, package limit 10.
        /// </summary>
        internal ReplicationQueue(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject)
            : base(Replicator, Database, ParentObject)
        {
        }

        /// <summary>
        /// The queue of a web (all webs for an empty WebID) in one direction, without conflicts.
        /// </summary>
        internal ReplicationQueue(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, Guid WebID, ReplicationDirection Direction)
            : this(Replicator, Database, ParentObject, WebID, Direction, false, false)
        {
        }

        /// <summary>
        /// Scopes the queue to one web, or to all webs when WebID is Guid.Empty. The two conflict
        /// flags choose between the conflict-only and the normal queries in retrieveRowsFromDB.
        /// </summary>
        internal ReplicationQueue(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, Guid WebID, ReplicationDirection Direction, bool ConflictsOnly, bool IncludeConflicts)
            : base(Replicator, Database, ParentObject)
        {
            _webID = WebID;
            _onlyConflicts = ConflictsOnly;
            _replicationDirectionFilter = Direction;
            _includeConflicts = IncludeConflicts;
        }

        /// <summary>
        /// Server-level constructor. It always queries all webs, and the package count becomes the
        /// DAL row limit.
        /// </summary>
        internal ReplicationQueue(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, ReplicationDirection Direction, int PackageCount, ReplicationQueueItemStatus Status, ReplicationQueueItemState State)
            : base(Replicator, Database, ParentObject)
        {
            _webID = Guid.Empty;
            _replicationDirectionFilter = Direction;
            _status = Status;
            _packageCount = PackageCount;
            // Invalid acts as "no state filter". For example, passing Transferring sets _state and
            // turns on _filterState, while passing Invalid leaves _filterState false so the DAL
            // gets no state restriction.
            if (State != ReplicationQueueItemState.Invalid)
            {
                _state = State;
                _filterState = true;
            }
        }

        public int MaxPackageCount
        {
            get { return _packageCount; }
            set { _packageCount = value; }
        }

        public int PendingCount
        {
            // Returns the same _packageCount field as MaxPackageCount; nothing here counts the
            // loaded items.
            get { return _packageCount; }
        }

        /// <summary>
        /// Lazy accessor, so the getter never returns null. Reading it before any load yields an
        /// empty DataSet instead of failing.
        /// </summary>
        internal ReplicationQueueItemsDS queueDS
        {
            get
            {
                if (_dsReplicationQueueItems == null)
                {
                    _dsReplicationQueueItems = new ReplicationQueueItemsDS();
                }
                return _dsReplicationQueueItems;
            }
            set
            {
                _dsReplicationQueueItems = value;
            }
        }

        /// <summary>
        /// Called by the base class to build its container. QueueItemCollectionContainer relies on
        /// this exact type when it casts.
        /// </summary>
        protected override ICollection createCollectionContainer()
        {
            return new Dictionary<Guid, ReplicationQueueItem>();
        }

        private Dictionary<Guid, ReplicationQueueItem> QueueItemCollectionContainer
        {
            get { return (Dictionary<Guid, ReplicationQueueItem>)collectionContainer; }
        }

        /// <summary>
        /// Chooses one DAL query from three inputs: whether _webID is empty, whether the parent is
        /// a PublishServer, and whether only conflicts are wanted. For example, an empty web ID
        /// with a Server parent takes the server branch, which alone passes the server ID, package
        /// limit, state filter and include-conflicts flag. The result replaces queueDS; rows from
        /// earlier loads are not kept.
        /// </summary>
        protected override void retrieveRowsFromDB()
        {
            using (ReplicationQueueItemsDAL RQIDAL = new ReplicationQueueItemsDAL(Replicator, ReplicatorDatabase))
            {
                if (_webID == Guid.Empty)
                {
                    // A PublishServer parent gets every item of the publish server, filtered only
                    // by direction or conflicts.
                    if (_ParentObject is PublishServer)
                    {
                        if (_onlyConflicts)
                        {
                            queueDS = RQIDAL.GetAllReplicationQueueItemsWithConflicts(this.PublishServer.ID);
                            return;
                        }
                        queueDS = RQIDAL.GetAllReplicationQueueItems(this.PublishServer.ID, _replicationDirectionFilter);
                        return;
                    }
                    // Any parent that is not a PublishServer is cast to Server here, so the server
                    // branch needs a Server parent.
                    int ServerID = ((Server)_ParentObject).ServerID;
                    queueDS = RQIDAL.GetAllReplicationQueueItems(this.PublishServer.ID, _replicationDirectionFilter, ServerID, _packageCount, _filterState, false, _state, _includeConflicts, false, false, string.Empty, Guid.Empty);
                    return;
                }
                // With a specific web ID the parent type is not checked. The queries are keyed by
                // the publish server and the web.
                if (_onlyConflicts)
                {
                    queueDS = RQIDAL.GetAllSiteReplicationQueueItemsWithConflicts(this.PublishServer.ID, _webID, _replicationDirectionFilter);
                    return;
                }
                queueDS = RQIDAL.GetAllReplicationQueueItemsForAWebSite(this.PublishServer.ID, _webID, _replicationDirectionFilter);
            }
        }

        /// <summary>
        /// Load the object array from data returned by retrieveRowsFromDB
        /// </summary>
        internal override void loadArray()
        {
            // The base load runs first. The loop below then only adds rows whose IDs are not yet
            // in the dictionary, so calling loadArray again after a Merge adds just the new rows.
            base.loadArray();

            foreach (ReplicationQueueItemsDS.ReplicationQueueItemsRow QueueRow in queueDS.ReplicationQueueItems)
            {
                // Deleted and Detached rows are skipped because their column values cannot be read
                // in the normal way. Already-held IDs are skipped so that existing item objects,
                // and any state they carry, are reused.
                if (QueueRow.RowState != DataRowState.Deleted && QueueRow.RowState != DataRowState.Detached && !QueueItemCollectionContainer.ContainsKey(QueueRow.ID))
                {
                    //Try and get the publish server.
                    PublishServer PublishServer = null;
                    // A lookup failure is swallowed, and the item is then created with a null
                    // PublishServer instead of stopping the whole load.
                    try
                    {
                        PublishServer = this.Replicator.PublishServers.GetPublishServerByID(QueueRow.VirtualServerID);
                    }
                    catch { }


                    ReplicationQueueItem QueueItem = ReplicationQueueItem.Create(this, QueueRow, _forceProcessAllowed, _readyToApplyOnly, false);
                    QueueItem.PublishServer = PublishServer;
                    addObject(QueueItem);
                }
            }
        }

        /// <summary>
        /// Adds an object to the collection.
        /// </summary>
        /// <param name="Object"></param>
        internal override void addObject(BaseObject Object)
        {
            // The cast means only ReplicationQueueItem instances can be added. A second object
            // with an ID already present is silently ignored, not used to replace the first.
            var queueItem = (ReplicationQueueItem)Object;

            if (!QueueItemCollectionContainer.ContainsKey(queueItem.ID))
                QueueItemCollectionContainer[queueItem.ID] = queueItem;
        }

        /// <summary>
        /// Rows for the base class come from the queue table, so they carry its typed schema.
        /// </summary>
        internal override DataRow createNewRow()
        {
            return queueDS.ReplicationQueueItems.NewReplicationQueueItemsRow();
        }

        internal override DataTable Table
        {
            get { return queueDS.ReplicationQueueItems; }
        }

        /// <summary>
        /// Skipped entirely unless IsUpdateOK is true; the null check on queueDS can never fail
        /// because its getter creates the DataSet. The DAL returns the DataSet to use from then on,
        /// which replaces queueDS. base.saveState runs in either case.
        /// </summary>
        internal override void saveState()
        {
            if (IsUpdateOK && queueDS != null)
            {
                bool bPackageLocationChanged = false;
                using (ReplicationQueueItemsDAL RQIDAL = new ReplicationQueueItemsDAL(Replicator, ReplicatorDatabase))
                {
                    queueDS = RQIDAL.UpdateReplicationQueueItems(queueDS, out bPackageLocationChanged);
                }

                // When the DAL reports that a package location changed, every held item runs
                // HandlerRowErrors(true), not only the items whose rows changed.
                if (bPackageLocationChanged)
                {
                    foreach (ReplicationQueueItem QueueItem in QueueItemCollectionContainer.Values)
                    {
                        QueueItem.HandlerRowErrors(true);
                    }
                }
            }
            base.saveState();
        }

        /// <summary>
        /// Adds one to the cached value only. Once the count has been loaded, say as 3, one call
        /// makes it 4 without touching the database.
        /// </summary>
        internal void incrementDownloadCount()
        {
            _downloadCount++;
        }

        /// <summary>
        /// The database is read only while the cached value is negative; after that the cached
        /// value, plus any increments, is returned. The read casts the parent to Server, so it
        /// needs a Server-parented queue.
        /// </summary>
        public int CurrentTransferCount
        {
            get
            {
                if (_downloadCount < 0)
                {

                    using (ReplicationQueueItemsDAL RQIDAL = new ReplicationQueueItemsDAL(Replicator, ReplicatorDatabase))
                    {
                        int ServerID = ((Server)_ParentObject).ServerID;
                        _downloadCount = RQIDAL.GetQueueTransferCount(ServerID);
                    }
                }
                return _downloadCount;
            }
        }

        /// <summary>
        /// Compares the transfer count with the publish server's limit. For example, 4 transfers
        /// against a limit of 5 permits another, and 5 against 5 does not.
        /// </summary>
        public bool IsTransferPermitted
        {
            get
            {
                return (this.CurrentTransferCount < this.PublishServer.MaxPackageDownloadCount);
            }
        }

        /// <summary>
        /// Internal method to retrieve a single queue item by ID and force-add it to the collection
        /// </summary>
        /// <param name="ID">ID of the queue item to retrieve</param>
        /// <returns></returns>
        private ReplicationQueueItem retrieveSingleQueueItem(Guid ID, ReplicationDirection Direction)
        {
            // Asks the DAL for just this row, filtered by publish server and direction. A Merge
            // with preserveChanges true keeps any unsaved edits already in queueDS for a row with
            // the same key.
            using (ReplicationQueueItemsDAL RQIDAL = new ReplicationQueueItemsDAL(Replicator, ReplicatorDatabase))
            {
                ReplicationQueueItemsDS queueItemForDomainDS = RQIDAL.RetrieveSingleQueueItem(this.PublishServer.ID, ID, Direction);
                if (queueItemForDomainDS.ReplicationQueueItems.Rows.Count > 0)
                {
                    queueDS.Merge(queueItemForDomainDS, true);
                }
            }
            // loadArray runs even when nothing was fetched. getQueueItemInternal then throws
            // KeyNotFoundException if the ID is still unknown, so callers get an exception, not
            // null.
            loadArray();
            return getQueueItemInternal(ID);
        }

        private ReplicationQueueItem retrieveSingleQueueItemByBITSJobID(Guid BITSJobID)
        {
            using (ReplicationQueueItemsDAL RQIDAL = new ReplicationQueueItemsDAL(Replicator, ReplicatorDatabase))
            {
                // Same fetch, merge and reload pattern as retrieveSingleQueueItem, keyed by the
                // BITS job ID instead of the item ID.
                ReplicationQueueItemsDS queueItemForDomainDS = RQIDAL.RetrieveSingleQueueItemByBITSJobID(this.PublishServer.ID, BITSJobID);
                if (queueItemForDomainDS.ReplicationQueueItems.Rows.Count > 0)
                {
                    queueDS.Merge(queueItemForDomainDS, true);
                }
            }
            loadArray();
            return getQueueItemInternalByBITSJobID(BITSJobID);
        }
        
        /// <summary>
        /// Linear scan that returns the first held item with a matching BITSJobID. The thrown
        /// message comes from the CANT_FIND_QUEUE_ITEM resource.
        /// </summary>
        private ReplicationQueueItem getQueueItemInternalByBITSJobID(Guid BITSJobID)
        {
            foreach (ReplicationQueueItem QueueItem in QueueItemCollectionContainer.Values)
            {
                if (QueueItem.BITSJobID == BITSJobID)
                {
                    return QueueItem;
                }
            }
            throw new KeyNotFoundException(ResourceText.GetString("CANT_FIND_QUEUE_ITEM"));
        }

        /// <summary>
        /// Internal method to get a queue item by ID without the database call
        /// </summary>
        /// <param name="ID">ID of the queue item to get</param>
        /// <returns>Queue Item with the specified ID</returns>
        private ReplicationQueueItem getQueueItemInternal(Guid ID)
        {
            // Scans the values instead of using the dictionary key. The result is the same because
            // addObject stores each item under its own ID.
            foreach (ReplicationQueueItem queueItem in QueueItemCollectionContainer.Values)
            {
                if (queueItem.ID == ID)
                    return queueItem;
            }
            throw new System.Collections.Generic.KeyNotFoundException();
        }

        /// <summary>
        /// Unlike the other single-item loaders, this one calls loadArray only when the DAL
        /// returned rows. The lookup afterwards throws KeyNotFoundException if no match is held.
        /// </summary>
        private ReplicationQueueItem retrieveSingleQueueItemByPackageID(int ServerId, Guid PackageID)
        {
            using (ReplicationQueueItemsDAL RQIDAL = new ReplicationQueueItemsDAL(Replicator, ReplicatorDatabase))
            {
                ReplicationQueueItemsDS queueItemForDomainDS = RQIDAL.RetrieveSingleQueueItemByPackageID(this.PublishServer.ID, ServerId, PackageID);
                if (queueItemForDomainDS.ReplicationQueueItems.Rows.Count > 0)
                {
                    queueDS.Merge(queueItemForDomainDS, true);
                    loadArray();
                }
            }
            return getQueueItemInternalByPackageID(ServerId, PackageID);
        }

        private ReplicationQueueItem getQueueItemInternalByPackageID(int ServerId, Guid PackageID)
        {
            foreach (ReplicationQueueItem qi in QueueItemCollectionContainer.Values)
            {
                // Starts from int.MinValue and Guid.Empty so that an item whose ServerID or
                // PackageID getter throws is compared using these defaults instead of stopping the
                // scan.
                int index = int.MinValue;
                Guid id = Guid.Empty;
                try
                {
                    index = qi.ServerID;
                    id = qi.PackageID;
                }
                catch { }
                if (index == ServerId && id == PackageID)
                    return qi;
            }
            throw new System.Collections.Generic.KeyNotFoundException();
        }

        /// <summary>
        /// Checks memory first and reaches the database only when the in-memory scan throws. A miss
        /// in both places surfaces as KeyNotFoundException from the retrieve path.
        /// </summary>
        public ReplicationQueueItem GetQueueItemByBITSJobID(Guid BITSJobID)
        {
            ReplicationQueueItem QueueItem = null;
            try
            {
                QueueItem = getQueueItemInternalByBITSJobID(BITSJobID);
            }
            catch (KeyNotFoundException) { }
            if (QueueItem == null)
            {
                QueueItem = retrieveSingleQueueItemByBITSJobID(BITSJobID);
            }
            return QueueItem;
        }

        /// <summary>
        /// Returns a queue item by unique ID
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        protected ReplicationQueueItem GetQueueItemByID(Guid ID, ReplicationDirection Direction)
        {
            ReplicationQueueItem QueueItem = null;
            try
            {
                QueueItem = getQueueItemInternal(ID);
            }
            catch (KeyNotFoundException) { }
            if (QueueItem == null)
            {
                QueueItem = retrieveSingleQueueItem(ID, Direction);
            }
            return QueueItem;
        }

        /// <summary>
        /// Returns a queue item by unique ID
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public ReplicationQueueItem GetQueueItemByID(Guid ID)
        {
            // Uses the direction this queue was constructed with, which is Both unless a
            // constructor set another.
            return GetQueueItemByID(ID, this._replicationDirectionFilter);
        }

        /// <summary>
        /// Can return several items, for example one per server that holds the same package. An
        /// empty list means no held item has this PackageID.
        /// </summary>
        public List<ReplicationQueueItem> GetQueueItemByPackageID(Guid PackageID)
        {
            try
            {
                // The single item it returns is discarded, and its KeyNotFoundException is
                // expected and swallowed. The call serves to merge matching rows into queueDS and
                // load them, and int.MinValue is the server ID passed for that.
                retrieveSingleQueueItemByPackageID(int.MinValue, PackageID);
            }
            catch (KeyNotFoundException) { }

            List<ReplicationQueueItem> result = new List<ReplicationQueueItem>();

            foreach (ReplicationQueueItem qi in QueueItemCollectionContainer.Values)
            {
                Guid id = Guid.Empty;
                try
                {
                    // A failing PackageID getter leaves Guid.Empty, so that item is left out
                    // unless the requested PackageID is Guid.Empty itself.
                    id = qi.PackageID;
                }
                catch { }
                if (id == PackageID)
                    result.Add(qi);
            }
            return result;
        }

        /// <summary>
        /// Memory first, then the database. A miss in both throws KeyNotFoundException from
        /// retrieveSingleQueueItemByPackageID.
        /// </summary>
        public ReplicationQueueItem GetQueueItemByPackageID(int ServerId, Guid PackageID)
        {
            ReplicationQueueItem QueueItem = null;
            try
            {
                QueueItem = getQueueItemInternalByPackageID(ServerId, PackageID);
            }
            catch (KeyNotFoundException) { }
            if (QueueItem == null)
                QueueItem = retrieveSingleQueueItemByPackageID(ServerId, PackageID);
            return QueueItem;
        }


        /// <summary>
        /// These two direction-fixed wrappers are what the Add methods use to detect an existing
        /// item before creating one.
        /// </summary>
        public ReplicationQueueItem GetOutBoundReplicationQueueItemByID(Guid ID)
        {
            return GetQueueItemByID(ID, ReplicationDirection.Outbound);
        }

        public ReplicationQueueItem GetInBoundReplicationQueueItemByID(Guid ID)
        {
            return GetQueueItemByID(ID, ReplicationDirection.Inbound);
        }

        /// <summary>
        /// Returns the queue item at the given index.
        /// </summary>
        /// <param name="Index"></param>
        /// <returns></returns>
        public ReplicationQueueItem this[int Index]
        {
            get
            {
                return QueueItemCollectionContainer.Values.ElementAt(Index);
            }
        }

        /// <summary>
        /// Adds a queue item to the queue
        /// </summary>
        /// <param name="Server"></param>
        /// <param name="WebID"></param>
        /// <param name="Package"></param>
        /// <param name="PackageLocation"></param>
        /// <param name="Direction"></param>
        /// <param name="InitialState"></param>
        /// <param name="InitialStatus"></param>
        /// <returns></returns>
        private ReplicationQueueItem addQueueItem(Server Server, Guid SiteID, Guid WebID, ReplicationPackage Package, string PackageLocation, ReplicationDirection Direction, ReplicationQueueItemState InitialState, ReplicationQueueItemStatus InitialStatus)
        {
            // The -1 start value is overwritten at once. It reaches the row only when
            // Server.ServerID is itself -1, which addReplicationQueueItem then flags as an error.
            int ServerID = -1;
            Guid PackageID = Guid.Empty;
            ServerID = Server.ServerID;
            PackageID = Package.PackageID;
            string Name = Package.ReplicationMap.Name;

            // A fresh Guid is always generated here, and the total package size starts at 0. The
            // name, map ID, family ID, sequence data and queue set all come from the package and
            // its replication map.
            ReplicationQueueItem newRepQueueItem = addReplicationQueueItem(Guid.NewGuid(), ServerID, SiteID, WebID, PackageID, Package.ReplicationMap.ID, Package.ReplicationMap.FamilyId, Package.SequenceKey, Package.SequenceNumber, Name, PackageLocation, Direction, InitialState, InitialStatus, 0, Package.QueueSetName);
            
            // The new item is registered in the dictionary right away, so later lookups find it
            // without a database round trip.
            this.addObject(newRepQueueItem);
            return newRepQueueItem;
        }

        private ReplicationQueueItem addReplicationQueueItem(Guid Id, int ServerID, Guid SiteID, Guid WebID, Guid PackageID, Guid ReplicationMapId, Guid ReplicationMapFamilyId, string PackageSequenceKey, long PackageSequenceNumber,
            string Name, string PackageLocation, ReplicationDirection Direction, ReplicationQueueItemState InitialState, ReplicationQueueItemStatus InitialStatus, long TotalPackageSize, string QueueSetName)
        {
            // The row comes from the typed table, so it carries the table's schema, but it is not
            // added to the table here. Every column is given an explicit value because typed rows
            // throw when a null column is read.
            ReplicationQueueItemsDS.ReplicationQueueItemsRow infoRow = this.queueDS.ReplicationQueueItems.NewReplicationQueueItemsRow();
            infoRow.ID = Id;
            infoRow.PackageID = PackageID;
            infoRow.ReplicationMapId = ReplicationMapId;
            infoRow.ReplicationMapFamilyId = ReplicationMapFamilyId;
            infoRow.ServerID = ServerID;
            infoRow.SiteID = SiteID;
            infoRow.WebID = WebID;
            // Casts the parent to PublishServer, so adding items needs a PublishServer-parented
            // queue.
            infoRow.VirtualServerID = ((PublishServer)_ParentObject).ID;
            // The enum values are stored as Int16 columns. LogicalDirection starts out equal to
            // ReplicationDirection.
            infoRow.ReplicationDirection = (Int16)Direction;
            infoRow.Priority = 1;
            infoRow.LogicalDirection = (Int16)Direction;
            infoRow.Name = Name;
            infoRow.PackageSequenceKey = PackageSequenceKey;
            infoRow.PackageSequenceNumber = PackageSequenceNumber;
            // Every lifecycle date is stamped with the same creation time, so none of them is
            // empty on a new row.
            infoRow.AcceptedDate = System.DateTime.UtcNow;
            infoRow.SerializationDate = System.DateTime.UtcNow;
            infoRow.StatusDate = System.DateTime.UtcNow;
            infoRow.DownloadStartedDate = System.DateTime.UtcNow;
            infoRow.DownloadCompletionDate = System.DateTime.UtcNow;
            infoRow.ApplyingDate = System.DateTime.UtcNow;
            infoRow.AppliedDate = System.DateTime.UtcNow;
            infoRow.BITSJobID = Guid.Empty;
            infoRow.ContainsConflict = false;
            infoRow.QueueSetName = QueueSetName;
            infoRow.RetryCount = 0;
            infoRow.State = (Int16)InitialState;
            infoRow.Status = (Int16)InitialStatus;
            infoRow.StatusMessage = string.Empty;
            infoRow.StatusDate = System.DateTime.UtcNow;
            infoRow.CreatedDate = System.DateTime.UtcNow;
            infoRow.PackageLocation = PackageLocation;
            infoRow.IgnoreErrorEvents = false;
            infoRow.TotalPackageSize = TotalPackageSize;
            infoRow.CurrentSize = 0;
            infoRow.TotalTransferredSize = 0;
            infoRow.PercentTransfer = 0;
            infoRow.BITSJobType = 0;
            infoRow.BITSTimeRemaining = 0;
            // A FileCRC of -1, with the sizes and percentages at 0, describes a package that has
            // not been transferred yet.
            infoRow.FileCRC = -1;
            infoRow.FileName = string.Empty;
            infoRow.EventCount = 0;
            infoRow.EngineName = string.Empty;

            // No database interaction... yet
            ReplicationQueueItem QueueItem = ReplicationQueueItem.Create(this, infoRow, false, false, true);
            // Server ID -1 marks the item as an error as soon as it is created, using the
            // ERR_SERVER_MISSING resource text; the item is still returned.
            if (ServerID == -1)
            {
                QueueItem.MarkError(ResourceText.GetString("ERR_SERVER_MISSING"), false);
            }
            return QueueItem;
        }


        /// <summary>
        /// Creates a single Inbound Queue Item
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="Server"></param>
        /// <param name="SiteID"></param>
        /// <param name="WebID"></param>
        /// <param name="PackageID"></param>
        /// <param name="MapFamilyId"></param>
        /// <param name="MapId"></param>
        /// <param name="PackageSequenceKey"></param>
        /// <param name="PackageSequenceNumber"></param>
        /// <param name="Name"></param>
        /// <param name="UploadPackage"></param>
        /// <param name="TotalPackageSize"></param>
        /// <returns></returns>
        public ReplicationQueueItem AddInboundQueueItem(Guid Id, Server Server, Guid SiteID, Guid WebID, Guid PackageID, Guid MapFamilyId, Guid MapId, string PackageSequenceKey, long PackageSequenceNumber, string Name, bool UploadPackage, long TotalPackageSize, string QueueSetName)
        {
            // An existing inbound item with this Id is returned unchanged, and none of the other
            // arguments are applied to it. The lookup can reach the database, and its miss
            // exception is swallowed.
            ReplicationQueueItem queueItem = null;
            try
            {
                queueItem = GetInBoundReplicationQueueItemByID(Id);
            }
            catch (KeyNotFoundException) {}

            if(queueItem == null)
            {
                ReplicationQueueItemState Init = ReplicationQueueItemState.Invalid;
                ReplicationQueueItemStatus InitStatus = ReplicationQueueItemStatus.Active;

                // Chooses the starting state and status. With UploadPackage true the item starts
                // as Transferring/Waiting; otherwise it starts as Invalid/Active.
                if (UploadPackage)
                {
                    Init = ReplicationQueueItemState.Transferring;
                    InitStatus = ReplicationQueueItemStatus.Waiting;
                }

                // The caller's Id becomes the row ID, and the package location is left empty.
                // Unlike addQueueItem, the new item is not passed to addObject here.
                queueItem = addReplicationQueueItem(Id, Server.ServerID, SiteID, WebID, PackageID, MapId, MapFamilyId, PackageSequenceKey, PackageSequenceNumber, Name, string.Empty, ReplicationDirection.Inbound, Init, InitStatus, TotalPackageSize, QueueSetName);
            }
            return queueItem;
        }


        /// <summary>
        /// Creates a single Outbound Queue Item
        /// </summary>
        /// <param name="PackageLocation"></param>
        /// <param name="Package"></param>
        /// <param name="Server"></param>
        /// <returns></returns>
        internal ReplicationQueueItem AddOutboundQueueItem(ReplicatorDatabase PackageLocation, ReplicationPackage Package, Server Server)
        {
            // Guid.Empty skips the existing-item lookup in the overload below, so every call
            // creates a new item.
            return AddOutboundQueueItem(PackageLocation, Guid.Empty, Package, Server);
        }

        internal ReplicationQueueItem AddOutboundQueueItem(ReplicatorDatabase PackageLocation, Guid Id, ReplicationPackage Package, Server Server)
        {
            ReplicationQueueItem queueItem = null;
            // The lookup runs only for a non-empty Id. When nothing matches, the new item gets a
            // fresh Guid from addQueueItem, not this Id.
            if(Id != Guid.Empty)
            {
                try
                {
                    queueItem = GetOutBoundReplicationQueueItemByID(Id);
                }
                catch (KeyNotFoundException) { }
            }

            if (queueItem == null)
            {
                ReplicationDirection Direction = ReplicationDirection.Outbound;
                string strPackageLocation = string.Empty;
                // The location is recorded only when the package lives in another database. For
                // example, a package in this queue's own database stores an empty string, while
                // one in a database named "Archive" stores "Archive".
                if (PackageLocation.Name != this.ReplicatorDatabase.Name)
                {
                    strPackageLocation = PackageLocation.Name;
                }

                // New outbound items always start as NewPackage/Active.
                queueItem = addQueueItem(Server, Package.SiteID, Package.WebID, Package, strPackageLocation, Direction, ReplicationQueueItemState.NewPackage, ReplicationQueueItemStatus.Active);
            }

            return queueItem;
        }

        /// <summary>
        /// Resolves the publish server from the parent: the parent itself, or a Server's own
        /// PublishServer. Any other parent type yields null, and the members that dereference it
        /// would then fail.
        /// </summary>
        public PublishServer PublishServer
        {
            get
            {
                if (this._ParentObject is PublishServer)
                {
                    return (PublishServer)this._ParentObject;
                }
                else if (this._ParentObject is Server)
                {
                    return ((Server)this._ParentObject).PublishServer;
                }

                return null;
            }
        }

        /// <summary>
        /// Processes all queued items that are waiting for processing
        /// </summary>
        /// <param name="WorkItem">The BGWorkItem that is calling the process queue</param>
        /// <returns>true if any queue items had state changed, false otherwise</returns>
        internal bool ProcessQueue(WorkItem WorkItem, bool TestIfQueueItemProcessingIsAllowed)
        {
            // DateTime.MinValue turns off the creation-date threshold in the overload below.
            return ProcessQueue(WorkItem, TestIfQueueItemProcessingIsAllowed, DateTime.MinValue);
        }

        /// <summary>
        /// Processes all queued items that are waiting for processing
        /// </summary>
        /// <param name="WorkItem">The BGWorkItem that is calling the process queue</param>
        /// <param name="QueueItemCreatedDateThreshold">Queue item must have been created on or prior to this date for it to be process</param>
        /// <returns>true if any queue items had state changed, false otherwise</returns>
        internal bool ProcessQueue(WorkItem WorkItem, bool TestIfQueueItemProcessingIsAllowed, DateTime QueueItemCreatedDateThreshold)
        {
            // Returns true as soon as any processed item ends with a different State or Status
            // than it had before Process. Each pass works only on the items already loaded into
            // the dictionary.
            if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("ReplicationQueue::ProcessQueue", "Start");

            bool isStateChanged = false;
            DateTime startTime = System.DateTime.Now;
            ReplicationQueueItem prevQueueItem = null;
            // count is fixed before the loop. The progress text reads "counter, separator, count";
            // for example, 3 of 12 shows the third item visited out of twelve.
            int count = this.Count;
            int counter = 1;

            //Iterate through all packages in the to to process.
            foreach (var item in QueueItemCollectionContainer.Values)
            {
                // Every visited item is stamped with the current engine's name, including items
                // that are skipped later because they are not Active.
                item.EngineName = ReplicationEngine.CurrentEngine.Name;
                string sCounter = string.Format("{0} {1} {2}", counter.ToString(), ResourceText.GetString("CURRENT_WORKITEM_SEPERATOR"), count.ToString());
                WorkItem.UpdateWorkItemActiveItemId(item.ID, sCounter);
                
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.PushThreadContextId(item.ID.ToString());
                    GeneralSettings.TraceExecution("Process Queue Item", "Start", string.Format("PID: {0}, SK: {1}, SN: {2}", item.PackageID, item.PackageSequenceKey, item.PackageSequenceNumber), string.Format("{0} / {1}", item.State, item.Status));
                }

                      
                if (item.Status == ReplicationQueueItemStatus.Active)
                {
                    // When the test flag is false every Active item qualifies; when it is true the
                    // item's ProcessingAllowed must also be true.
                    if (!TestIfQueueItemProcessingIsAllowed || (TestIfQueueItemProcessingIsAllowed && item.ProcessingAllowed))
                    {
                        try
                        {
                            // An item qualifies when it was created on or before the threshold.
                            // For example, a threshold of 10:00 processes an item created at 09:59
                            // or 10:00 but skips one created at 10:01.
                            if (QueueItemCreatedDateThreshold == DateTime.MinValue || QueueItemCreatedDateThreshold >= item.CreatedDate)
                            {
                                //Process The Package.
                                ReplicationQueueItemState oldState = item.State;
                                ReplicationQueueItemStatus oldStatus = item.Status;

                                // The previous item visited is passed in, whether or not that item
                                // was itself processed.
                                item.Process(prevQueueItem);

                                if (oldState != item.State || oldStatus != item.Status)
                                {
                                    isStateChanged = true;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            //If something has gone wrong then stop processing.
                            break;
                        }
                        finally
                        {
                            // Items that were processed or skipped inside the try are disposed.
                            // Items that are not Active, or not allowed to process, are not
                            // disposed.
                            item.Dispose();
                        }
                    }
                }

                //Stop once the maximum processing time has been exceeded
                if (DateTime.Now > startTime.Add(new TimeSpan(0, 0, 0, 0, Replicator.Settings.GeneralSettings.ServerMaxProcessingTime)))
                    break;

                // Only items the loop moves past become the previous item; breaking out above
                // leaves it unchanged.
                prevQueueItem = item;
                counter++;

                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Process Queue Item", "End", string.Format("PID: {0}, SK: {1}, SN: {2}", item.PackageID, item.PackageSequenceKey, item.PackageSequenceNumber), string.Format("{0} / {1}", item.State, item.Status));
                    GeneralSettings.PopThreadContextId();
                }
            }

            // Runs after every exit from the loop, whether the items were all visited, an
            // exception occurred or the time ran out.
            internalClear();

            if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("ReplicationQueue::ProcessQueue", "End");

            return isStateChanged;
        }

        #region Queue Maintenance

        /// <summary>
        /// Retries all erroneous queued items, resetting the count
        /// </summary>
        public void ReapplyErrorQueueItems(ReplicationDirection Direction)
        {
            // Enumerates through the base collection. An Error item is restarted when its
            // direction equals the argument, or for any direction when the argument is Both.
            foreach (ReplicationQueueItem queueItem in this)
            {
                if (queueItem.Status == ReplicationQueueItemStatus.Error)
                {
                    if (queueItem.ReplicationDirection == Direction || Direction == ReplicationDirection.Both)
                    {
                        queueItem.Restart(true, true);
                    }
                }
            }
        }

        /// <summary>
        /// Clears all completed packages from the queue
        /// </summary>
        public virtual void ClearCompletedPackages(ReplicationDirection Direction)
        {
            foreach (ReplicationQueueItem queueItem in this)
            {
                if (queueItem.Status == ReplicationQueueItemStatus.Completed)
                {
                    // Deletes completed Outbound and Both items whether or not they contain a
                    // conflict. Items of any other direction are deleted only when they have no
                    // conflict.
                    if (queueItem.ReplicationDirection == ReplicationDirection.Outbound || queueItem.ReplicationDirection == ReplicationDirection.Both || !queueItem.ContainsConflict)
                    {
                        // The direction test is exact apart from Both as the argument. For
                        // example, an item whose direction is Both is skipped when the argument is
                        // Outbound.
                        if (queueItem.ReplicationDirection == Direction || Direction == ReplicationDirection.Both)
                        {
                            try
                            {
                                // Errors from Delete are swallowed, so one failing item does not
                                // stop the rest.
                                queueItem.Delete();
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears all Completed packages from the queue
        /// </summary>
        public virtual void ClearCompletedPackages()
        {
            // Both as the argument makes the direction test pass for every item; the conflict rule
            // above still applies.
            ClearCompletedPackages(ReplicationDirection.Both);
        }

        /// <summary>
        /// Clears all completed and error packages from the queue
        /// </summary>
        public virtual void ClearCompletedAndErrorPackages(ReplicationDirection Direction)
        {
            foreach (ReplicationQueueItem queueItem in this)
            {
                // Error, Completed and ErrorOnRemote items qualify. The same conflict and
                // direction rules as ClearCompletedPackages then decide which of them are deleted.
                if (queueItem.Status == ReplicationQueueItemStatus.Error || queueItem.Status == ReplicationQueueItemStatus.Completed || queueItem.Status == ReplicationQueueItemStatus.ErrorOnRemote)
                {
                    //We should never delete a queue item if it has a conflict unless is inbound
                    if (queueItem.ReplicationDirection == ReplicationDirection.Outbound || queueItem.ReplicationDirection == ReplicationDirection.Both || !queueItem.ContainsConflict)
                    {
                        if (queueItem.ReplicationDirection == Direction || Direction == ReplicationDirection.Both)
                        {
                            try
                            {
                                queueItem.Delete();
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears all completed and error packages from the queue
        /// </summary>
        public virtual void ClearErrorPackages()
        {
            // Clears completed items as well as error items, since it delegates to
            // ClearCompletedAndErrorPackages for both directions.
            ClearCompletedAndErrorPackages(ReplicationDirection.Both);
        }

        /// <summary>
        /// Clears all packages from the queue
        /// </summary>
        public void Clear(ReplicationDirection Direction)
        {
            // Deletes every item matching the direction, whatever its status or conflict flag, and
            // ignores failures from Delete.
            foreach (ReplicationQueueItem queueItem in this)
            {
                if (queueItem.ReplicationDirection == Direction || Direction == ReplicationDirection.Both)
                {
                    try
                    {
                        queueItem.Delete();
                    }
                    catch { }
                }
            }
            // Only this method calls update after deleting; the other clear methods leave that to
            // a later call.
            this.update(false, false, false);
        }

        /// <summary>
        /// Clears all packages from the queue
        /// </summary>
        public override void Clear()
        {
            // Both as the argument makes every held item a candidate for deletion.
            Clear(ReplicationDirection.Both);
        }

        #endregion
    }
}
