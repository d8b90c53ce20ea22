using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;

using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;

using Brabefen.Replicator.Interfaces;

namespace Lorvevex.Replicator
{
    ///<summary>
    /// FilteredReplicationQueue is a replication queue whose rows are retrieved
    /// using the filter criteria set on this instance.
    ///</summary>
    public class FilteredReplicationQueue : ReplicationQueue
    {
        //START filter members
        ReplicationDirection _serverDirection;
        /// <summary>
        /// Gets or Sets the ReplicationDirection criteria, used in the filter.
        /// </summary>
        public ReplicationDirection ReplicationDirection
        {
            set { this._serverDirection = value; }
            get { return this._serverDirection; }
        }

        /// <summary>
        /// All is the default, so without an explicit setting status does not narrow the results.
        /// </summary>
        ReplicationQueueItemStatus _serverStatus = ReplicationQueueItemStatus.All;
        /// <summary>
        /// Gets or Sets the ReplicationQueueItemStatus criteria, used in the filter.
        /// </summary>
        public ReplicationQueueItemStatus ReplicationQueueItemStatus
        {
            set { this._serverStatus = value; }
            get { return this._serverStatus; }
        }

        ReplicationQueueItemState _serverState = ReplicationQueueItemState.All;
        /// <summary>
        /// Gets or sets the ReplicationQueueItemState criteria, used in the filter.
        /// </summary>
        public ReplicationQueueItemState ReplicationQueueItemState
        {
            set { this._serverState = value; }
            get { return this._serverState; }
        }

        string _mapName = string.Empty;
        /// <summary>
        /// Gets or sets the map name criteria, used in the filter.
        /// </summary>
        public string MapName
        {
            set { this._mapName = value; }
            get { return this._mapName; }
        }
        /// <summary>
        /// Empty by default; it is passed with the map name to the filtered query, which applies
        /// them.
        /// </summary>
        private string _queueSetName = string.Empty;
        public string QueueSetName
        {
            get { return _queueSetName; }
            set { _queueSetName = value; }
        }
        //END filter members

        /// <summary>
        /// Returns a Filtered instance of the ReplicationQueue object that contains information about child Queue Items
        /// </summary>
        /// <param name="Replicator">Replicator associated with this operation</param>
        /// <param name="Database">ReplicatorDatabase that holds the configuration information for the replicator</param>
        /// <param name="ParentObject">BaseObject that queue items belong to (e.g Publish Server)</param>
        internal FilteredReplicationQueue(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject) : base(Replicator, Database, ParentObject)
        { }

        /// <summary>
        /// Returns a Filtered instance of the ReplicationQueue object tht contains information about child Queue Items.
        /// </summary>
        /// <param name="Replicator">Replicator associated with this operation</param>
        /// <param name="Database">ReplicatorDatabase that holds the configuration information for the replicator</param>
        /// <param name="ParentObject">BaseObject that queue items belong to (e.g Publish Server)</param>
        /// <param name="WebID">WebID to use in the filter criteria</param>
        /// <param name="Direction">Direction that this queue moves (Inbound,Outbound,Both)</param>
        /// <param name="ConflictsOnly">Selects whether or not to show only objects that are in conflict or to ignore conflicts</param>
        /// <param name="IncludeConflicts">Tells the retrieval rules whether or not to include items with conflicts</param>
        internal FilteredReplicationQueue(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, Guid WebID, ReplicationDirection Direction, bool ConflictsOnly, bool IncludeConflicts) : base(Replicator, Database, ParentObject, WebID, Direction, ConflictsOnly, IncludeConflicts)
        { }

        /// <summary>
        /// Returns a Filtered instance of the ReplicationQueue object tht contains information about child Queue Items
        /// </summary>
        /// <param name="Replicator">Replicator associated with this operation</param>
        /// <param name="Database">ReplicatorDatabase that holds the configuration information for the replicator</param>
        /// <param name="ParentObject">BaseObject that queue items belong to (e.g Publish Server)</param>
        /// <param name="Direction">Direction that this queue moves (Inbound,Outbound,Both)</param>
        /// <param name="PackageCount">Returns a filtered list of queue items associated with a package</param>
        /// <param name="Status">Returns a filtered list of queue items with the specified status</param>
        /// <param name="State">Returns a filtered list of queue items with the specified state</param>
        internal FilteredReplicationQueue(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, ReplicationDirection Direction, int PackageCount, ReplicationQueueItemStatus Status, ReplicationQueueItemState State)
            : base(Replicator, Database, ParentObject, Direction, PackageCount, Status, State)
        { }


        #region Methods
        /// <summary>
        /// This method is used to retrieve the records from database and set the queueDS which is of DataSet type,
        /// using the filter criteria of this instance.
        /// </summary>
        protected override void retrieveRowsFromDB()
        {
            ReplicationQueueItemsDAL qidal;
            qidal = new ReplicationQueueItemsDAL(base.Replicator, this.ReplicatorDatabase);
            using (qidal)
            {

                // -1 is passed when the parent is not a Server.
                int serverId = -1;
                if (this._ParentObject is Server)
                {
                    serverId = ((Server)this._ParentObject).ServerID;
                }

                // Replaces queueDS entirely on every retrieve; the filter values are read at this
                // moment, so set them before refreshing.
                this.queueDS = qidal.GetAllReplicationQueueItemsFiltered(PublishServer.ID, serverId,
                    this._serverDirection, this._serverStatus, this._serverState, this._mapName, this._queueSetName);
            }

        }

        /// <summary>
        /// Delete all completed packages (caution: deletes all items in queue set).
        /// </summary>
        /// <param name="Direction">ReplicationDirection of the completed packages to delete</param>
        public override void ClearCompletedPackages(ReplicationDirection Direction)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("FilteredReplicationQueue::Delete", "ClearCompletedPackages");
            foreach (ReplicationQueueItem ri in this)
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("FilteredReplicationQueue::Delete", "QI", ri.ID);
                if (ri.Status == ReplicationQueueItemStatus.Completed)
                {
                    // An inbound item that still has a conflict is kept so the conflict can be
                    // dealt with; outbound items and items with direction All are removed either
                    // way.
                    if (ri.ReplicationDirection == ReplicationDirection.Outbound || ri.ReplicationDirection == ReplicationDirection.Both || !ri.ContainsConflict)
                    {
                        // Passing All removes matching items in every direction, not only those
                        // whose own direction is All.
                        if (ri.ReplicationDirection == Direction || Direction == ReplicationDirection.Both)
                        {
                            try
                            {
                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("FilteredReplicationQueue::Delete", "QI", ri.State.ToString() + "/" + ri.Status.ToString() + "/" + ri.ReplicationDirection.ToString() + "/" + ri.ContainsConflict.ToString());
                                // A failed delete is swallowed, so one item that cannot be removed
                                // leaves the rest of the pass going.
                                ri.Delete();
                            }
                            catch { }
                        }
                    }
                }
            }
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("FilteredReplicationQueue::Delete", "ClearCompletedPackages");
        }

        /// <summary>
        /// Delete all completed packages (caution: deletes all items in queue set).
        /// </summary>
        public override void ClearCompletedPackages()
        {
            this.ClearCompletedPackages(ReplicationDirection.Both);
        }

        /// <summary>
        /// Delete all completed or error packages (caution: deletes all items in queue set).
        /// </summary>
        /// <param name="Direction">ReplicationDirection of the completed packages to delete</param>
        public override void ClearCompletedAndErrorPackages(ReplicationDirection Direction)
        {
            foreach (ReplicationQueueItem ri in this)
            {
                // Error, ErrorOnRemote and Completed items are all removed, under the same
                // conflict and direction rules as ClearCompletedPackages.
                if (ri.Status == ReplicationQueueItemStatus.Error || ri.Status == ReplicationQueueItemStatus.Completed || ri.Status == ReplicationQueueItemStatus.ErrorOnRemote)
                {
                    if (ri.ReplicationDirection == ReplicationDirection.Outbound || ri.ReplicationDirection == ReplicationDirection.Both || !ri.ContainsConflict)
                    {
                        if (ri.ReplicationDirection == Direction || Direction == ReplicationDirection.Both)
                        {
                            try
                            {
                                ri.Delete();
                            }
                            catch {; }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delete all error and completed packages (caution: deletes all items in queue set).
        /// </summary>
        public override void ClearErrorPackages()
        {
            // Also removes completed items, not only those in error.
            this.ClearCompletedAndErrorPackages(ReplicationDirection.Both);
        }

        /// <summary>
        /// Delete all queue entries (caution: deletes all items in queue set).
        /// </summary>
        public override void Clear()
        {
            // Deletes every item the current filter returns, regardless of status or conflicts;
            // each failure is ignored.
            foreach (ReplicationQueueItem ri in this)
            {
                try
                {
                    ri.Delete();
                }
                catch { }
            }
        }
        #endregion
    }

}
