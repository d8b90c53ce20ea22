/*
 * Loads the replication queue items that the owning publish server holds for pull-only processing,
 * limited to the server that owns this queue.
 */
namespace Lorvevex.Replicator
{
	using Lorvevex.Common;


	using Lorvevex.Replicator.Data;
	using Lorvevex.Replicator.Utilities.Databases;
	using Lorvevex.Replicator.Utilities;

	internal class PullReplicationQueue : ReplicationQueue
	{
		internal PullReplicationQueue(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject) : base (Replicator, Database, ParentObject) {}

		protected override void retrieveRowsFromDB()
		{
			ReplicationQueueItemsDAL daoObject = new ReplicationQueueItemsDAL(this.Replicator, this.ReplicatorDatabase);
			using(daoObject)
			{
				// The parent object must be a Server; any other parent makes this cast throw.
				int ThisServerID = ((Server) this._ParentObject).ServerID;
                queueDS = daoObject.GetAllReplicationQueueItemsForServerPullOnly(this.PublishServer.ID, ThisServerID);
            }
		}
	}
}
