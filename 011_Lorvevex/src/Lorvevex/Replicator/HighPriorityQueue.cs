/*
 * Fills the queue's data set with outbound queue items for one connection server, narrowed by the
 * package sequence key and replication map family ID given to the constructor. When
 * retrieveRowsFromDB runs, it reads the server ID from the parent object, which must therefore be
 * a Server, and stores the DAL result in queueDS for the base ReplicationQueue to use.
 */
using System;
using Lorvevex.Common;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator.Interfaces;
using Brabefen.Diagnostics;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// Summary description for HighPriorityQueue.
	/// </summary>
	internal class HighPriorityQueue : ReplicationQueue
	{

		internal HighPriorityQueue(Replicator Replicator,
			ReplicatorDatabase Database,
			BaseObject ParentObject,
			string PackageSequenceKey, Guid ReplicationMapFamilyId) : base(Replicator,Database, ParentObject)
		{
			_packageSequenceKey = PackageSequenceKey;
			_replicationMapFamilyId = ReplicationMapFamilyId;
			// _forceProcessAllowed comes from the base class; this queue type always turns it on
			// at construction.
			_forceProcessAllowed = true;
		}

        private string _packageSequenceKey = string.Empty;

        private Guid _replicationMapFamilyId = Guid.Empty;
        protected override void retrieveRowsFromDB()
        {

            // The DAL is bound to this queue's replicator and database, so the query runs against
            // the same database the queue belongs to.
            ReplicationQueueItemsDAL replDAL = new ReplicationQueueItemsDAL(this.Replicator, this.ReplicatorDatabase);
 
            // The using block disposes the DAL once the rows are read, even when the query throws.
            using (replDAL)
            {
                // The cast throws InvalidCastException if the parent object given to the
                // constructor is not a Server.
                int ServerId = ((Server)_ParentObject).ServerID;

                
                // The stored sequence key and map family ID are passed last, so only items in that
                // package sequence and map family are loaded for this server in the outbound
                // direction.
                queueDS = replDAL.GetAllReplicationQueueItems(this.PublishServer.ID, ReplicationDirection.Outbound, ServerId, 10, false, false, ReplicationQueueItemState.Invalid, false, true, true, _packageSequenceKey, _replicationMapFamilyId);
            }
        }	

	}	//internal class HighPriorityQueue : ReplicationQueue
}
