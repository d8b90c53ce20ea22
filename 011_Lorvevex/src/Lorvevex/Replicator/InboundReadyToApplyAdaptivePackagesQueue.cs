/*
 * Loads inbound replication queue items that are ready to apply for one package sequence key and
 * one replication map family. It queries by the publish server's ID and stores the result in
 * queueDS for the base queue.
 */
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Data;
using System;
namespace Lorvevex.Replicator
{

    internal class InboundReadyToApplyAdaptivePackagesQueue : ReplicationQueue
    {
        private string _packageSequenceKey = string.Empty;
        private Guid _replicationMapFamilyId = Guid.Empty;

        /// <summary>
        /// Passes Guid.Empty and the Inbound direction to the base and keeps the key and family ID
        /// for the query.
        /// </summary>
        internal InboundReadyToApplyAdaptivePackagesQueue(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, string PackageSequenceKey, Guid ReplicationMapFamilyId)
            : base(Replicator, Database, ParentObject, Guid.Empty, Brabefen.Replicator.Interfaces.ReplicationDirection.Inbound, false, true)
        {
            _packageSequenceKey = PackageSequenceKey;
            _replicationMapFamilyId = ReplicationMapFamilyId;
        }

        protected override void retrieveRowsFromDB()
        {
            ReplicationQueueItemsDAL db = new ReplicationQueueItemsDAL(this.Replicator, this.ReplicatorDatabase);
            using (db)
            {
                int serverID = ((Server)_ParentObject).ServerID;

                // The call passes a fixed 10 between the server ID and the two filters that the
                // constructor stored.
                this.queueDS = db.GetAllAdaptiveReadyToApplyReplicationQueueItems(this.PublishServer.ID, 10, _packageSequenceKey, _replicationMapFamilyId);
            }
        }
    }
}
