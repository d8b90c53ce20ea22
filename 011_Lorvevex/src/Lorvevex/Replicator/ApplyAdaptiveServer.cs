using System;
using System.Data;
using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.WorkItems;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// The adaptive package processor of a web application: the server with ServerID 0, which
    /// sends nothing and applies the adaptive packages that are ready to apply, one package
    /// sequence key and map family at a time.
    /// </summary>
    public class ApplyAdaptiveServer : Server
    {
        internal ApplyAdaptiveServer(BaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
        }

        /// <summary>
        /// Kept out of the connection lists.
        /// </summary>
        public override bool Hidden
        {
            get { return true; }
        }

        /// <summary>
        /// Nothing goes out through the adaptive server.
        /// </summary>
        internal override void ReplicateOutbound(WorkItem WorkItem, Guid ReplicationMapFamilyId, DateTime QueueItemCreatedDateThreshold, out bool workPerformed)
        {
            workPerformed = false;
        }

        /// <summary>
        /// Applies the adaptive packages of the work item's package sequence key and the map
        /// family that are ready to apply.
        /// </summary>
        internal override void ReplicateInbound(WorkItem WorkItem, Guid ReplicationMapFamilyId, bool OnlyProcessReadyPackages, DateTime QueueItemCreatedDateThreshold)
        {
            try
            {
                InboundReadyToApplyAdaptivePackagesQueue readyQueue = new InboundReadyToApplyAdaptivePackagesQueue(this.Replicator, this.parentDatabaseCollection.ReplicatorDatabase, this, WorkItem.PackageSequenceKey, ReplicationMapFamilyId);
                readyQueue.Refresh();
                readyQueue.ProcessQueue(WorkItem, true, QueueItemCreatedDateThreshold);
            }
            catch (Exception ex)
            {
                ReplicatorException.LogException(ex, ResourceText.GetString("ERR_PROCESSING_INBOUND_REP_PACKAGES"), string.Empty, ReplicatorException.Level.Error);
            }
        }
    }
}
