using System;
using Brabefen.Replicator.Interfaces;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// This class let's you manage the replication queue.
    /// </summary>
    internal class TransferingQueueItems : ReplicationQueue
    {
        /// <summary>
        /// This is stored by all three constructors, but retrieveRowsFromDB never reads it.
        /// </summary>
        string _engineName = string.Empty;

        /// <summary>
        /// Get the queue content for all webs/sites.
        /// </summary>
        /// <param name="Replicator"></param>
        internal TransferingQueueItems(Replicator Replicator, 
            Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase Database,
            BaseObject ParentObject, string EngineName)
            : base(Replicator, Database, ParentObject)
        {
            _engineName = EngineName;
        }

        /// <summary>
        /// Get the queue content for one web/site.
        /// </summary>
        /// <param name="Replicator"></param>
        /// <param name="WebID"></param>
        /// <param name="Direction"></param>
        internal TransferingQueueItems(Replicator Replicator,
            Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase Database,
            BaseObject ParentObject, string EngineName,
            Guid WebID, ReplicationDirection Direction,
            bool ConflictsOnly, bool IncludeConflicts)
            : base(Replicator, Database, ParentObject, WebID, Direction, ConflictsOnly, IncludeConflicts)
        {
            _engineName = EngineName;
        }

        /// <summary>
        /// Loads the queue filtered by direction, package count, status and state, as the base
        /// constructor defines them.
        /// </summary>
        internal TransferingQueueItems(Replicator Replicator,
            Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase Database,
            BaseObject ParentObject, string EngineName, ReplicationDirection Direction,
            int PackageCount, ReplicationQueueItemStatus Status, ReplicationQueueItemState State)
            : base(Replicator, Database, ParentObject, Direction, PackageCount, Status, State)
        {
            _engineName = EngineName;
        }

        /// <summary>
        /// gets the content of the replication queue table.
        /// </summary>
        protected override void retrieveRowsFromDB()
        {
            // Unlike the base queue, this loads only the items currently in transfer. The
            // service's transfer watchdog timeout is passed so the data layer can pick out the
            // transfers that stalled. The data access object is disposed right after the single
            // query, and queueDS holds whatever it returned.
            Lorvevex.Replicator.Data.ReplicationQueueItemsDAL oDAL = 
                new Lorvevex.Replicator.Data.ReplicationQueueItemsDAL(this.Replicator, this.ReplicatorDatabase);
            using (oDAL)
            {
                queueDS = oDAL.GetTransferingQueueItems(this.Replicator.Settings.ServiceSettings.TransferWatchdogTimeout);
            }
        }

 }
}
