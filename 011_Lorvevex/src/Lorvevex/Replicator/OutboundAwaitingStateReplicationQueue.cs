/*
 * Loads the outbound replication queue items that are awaiting a state update, and keeps the rest
 * of queue behaviour from ReplicationQueue. The constructors only pass their arguments to the base
 * class. The single override fills queueDS with the rows matching the publish server and the local
 * server taken from the parent object.
 */
using System;

using Brabefen;
using Brabefen.Replicator.Interfaces;

using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
    internal class OutboundAwaitingStateReplicationQueue : ReplicationQueue
    {
        internal OutboundAwaitingStateReplicationQueue(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject) : base(Replicator, Database, ParentObject) { }

        internal OutboundAwaitingStateReplicationQueue(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, Guid WebID, ReplicationDirection Direction)
            : base(Replicator, Database, ParentObject, WebID, Direction) { }

        internal OutboundAwaitingStateReplicationQueue(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, Guid WebID, ReplicationDirection Direction, bool ConflictsOnly, bool IncludeConflicts)
            : base(Replicator, Database, ParentObject, WebID, Direction, ConflictsOnly, IncludeConflicts) { }

        internal OutboundAwaitingStateReplicationQueue(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, ReplicationDirection Direction, int PackageCount, ReplicationQueueItemStatus Status, ReplicationQueueItemState State) 
            : base(Replicator, Database, ParentObject, Direction, PackageCount, Status, State) { }

        /// <summary>
        /// Replaces queueDS with the result of one DAL query, so rows loaded by any earlier call
        /// are discarded.
        /// </summary>
        protected override void retrieveRowsFromDB()
        {
            ReplicationQueueItemsDAL oReplicationQueueItemsDAL = new ReplicationQueueItemsDAL(Replicator, ReplicatorDatabase);
            // The DAL is disposed when this block ends, after queueDS has already been assigned.
            using (oReplicationQueueItemsDAL)
            {
                // The parent object must be a Server: any other type throws InvalidCastException
                // here, and a null parent throws NullReferenceException.
                int intLocalServerID = ((Server)_ParentObject).ServerID;

                // Rows are filtered on both the publish server's ID and the local server ID.
                this.queueDS = oReplicationQueueItemsDAL.GetOutboundReplicationQueueItemsForServerThatAreAwaitingStateUpdate(this.PublishServer.ID, intLocalServerID);
            }
        }

    }
}
