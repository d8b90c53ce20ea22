/*
 * Fetches the outbound items for one destination server. The constructor stores the optional
 * sequence key and map family id and sets the cap, and retrieveRowsFromDB reads items of every
 * state up to that cap into queueDS.
 */
using System;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Outbound queue for one destination server, capped at the configured look-ahead count. With
    /// a package sequence key it holds only the items of that key and map family.
    /// </summary>
    public class OutboundReplicationQueue : ReplicationQueue
    {
        private string _packageSequenceKey = String.Empty;
        private Guid _replicationMapFamilyId = Guid.Empty;

        internal OutboundReplicationQueue(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, string PackageSequenceKey, Guid ReplicationMapFamilyId)
            : base(Replicator, Database, ParentObject)
        {
            this._packageSequenceKey = PackageSequenceKey;
            this._replicationMapFamilyId = ReplicationMapFamilyId;

            // The look-ahead setting is read once, when the queue is built.
            this.MaxPackageCount = Replicator.Settings.GeneralSettings.OutboundQueueItemLookAhead;
        }

        protected override void retrieveRowsFromDB()
        {
            using (ReplicationQueueItemsDAL d = new ReplicationQueueItemsDAL(Replicator, this.ReplicatorDatabase))
            {
                // The parent object must be a Server, since its ServerID selects the destination;
                // any other parent makes this cast throw.
                int destinationServerID = ((Server)this._ParentObject).ServerID;
                // A null or empty key turns the sequence key filter off.
                bool filterOnPackageSequenceKey = !String.IsNullOrEmpty(this._packageSequenceKey);
                this.queueDS = d.GetAllReplicationQueueItems(this.PublishServer.ID, ReplicationDirection.Outbound, destinationServerID, this.MaxPackageCount,
                    false, false, ReplicationQueueItemState.All, false, false, filterOnPackageSequenceKey, this._packageSequenceKey, this._replicationMapFamilyId);
            }
        }
    }
}
