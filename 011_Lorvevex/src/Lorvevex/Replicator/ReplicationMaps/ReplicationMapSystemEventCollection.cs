/*
 * Holds a replication map's system-type events and loads their rows from the replicator database,
 * keyed by the map's publish server and the map itself.
 */
using Lorvevex.Replicator;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Features;
using System;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator.ReplicationMaps
{
    [Serializable]
    public class ReplicationMapSystemEventCollection : ReplicationMapEventCollection
   {
        /// <summary>
        /// ParentObject must be a ReplicationMap, or the cast throws InvalidCastException; that
        /// map's SupportedSystemEvents are passed to the base as the allowed events.
        /// </summary>
        internal ReplicationMapSystemEventCollection(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject)
          : base(ReplicatorEvent.ReplicatorEventType.System, ((ReplicationMap)ParentObject).SupportedSystemEvents, Replicator, Database, ParentObject)
        {
        }

        /// <summary>
        /// Deserialization Constructor. Loads the object state from the SerializationInfo provided.
        /// </summary>
        protected ReplicationMapSystemEventCollection(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext context)
          : base(si, context)
        {
        }

        protected override void retrieveRowsFromDB()
        {
            ReplicationObjectsDAL oDAL = new ReplicationObjectsDAL(this.Replicator, base.ReplicatorDatabase);
            // The using block disposes the data-access object once the rows are fetched.
            using (oDAL)
            {
                // Rows are filtered by both the publish server ID and the map ID.
                _dsReplicationObjectEvents = oDAL.GetReplicationMapSystemEvents(this.ReplicationMap.PublishServer.ID, this.ReplicationMap.ID);
            }
        }
    }
}
