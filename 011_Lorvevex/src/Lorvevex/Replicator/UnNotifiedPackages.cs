using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// A collection of all packages downloaded by the xLink, but not yet notified to the remote
	/// SharePoint site
	/// </summary>
	/// <notes>
	/// The downloaded packages rows are accessed from the database each time a request is made for the collection
	/// as this collection will regularly be updated by the xLink
	/// </notes>
	internal class UnNotifiedPackages : ReplicationQueue
	{
		#region "Constructors, Destructor, and Finalize"
			/// <summary>
			/// Creates a collection of all files downloaded but not yet notified to a published SharePoint site
			/// </summary>
			/// <param name="Replicator">The current instance of the Replicator class</param>
			/// <param name="Database">The database where files for this queue can be retrieved</param>
			/// <param name="ParentObject">The online server to which all of the packages for this queue will be notified</param>
			internal UnNotifiedPackages(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject)
				: base(Replicator, Database, ParentObject) { }
		#endregion

		#region "Properties"
			/// <summary>
			/// Passed unchanged to the query that selects unnotified items; it stays 0 unless set
			/// before the rows are retrieved.
			/// </summary>
			public int PauseMinutes { get; set; }
		#endregion

		#region "Retrieve Methods"
			/// <summary>
			/// Retrieve all packages downloaded but not yet notified to a published SharePoint site
			/// </summary>
			protected override void retrieveRowsFromDB()
			{
                using (var dalReplicationQueue = new ReplicationQueueItemsDAL(Replicator, ReplicatorDatabase))
				{
                    // The parent object must be a Server, or this cast throws
                    // InvalidCastException.
                    var serverID = ((Server)_ParentObject).ServerID;
                    // The dataset is replaced on every retrieval, so the queue always reflects the
                    // latest database rows.
                    queueDS = dalReplicationQueue.GetUnnotifiedQueueItems(PublishServer.ID, serverID, PauseMinutes);
				}
			}
		#endregion
	}
}
