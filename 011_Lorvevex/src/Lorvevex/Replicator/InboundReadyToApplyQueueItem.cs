using System.Data;

namespace Lorvevex.Replicator
{
    #region "InboundReadyToApplyQueueItem"

    internal class InboundReadyToApplyQueueItem : InboundReplicationQueueItem
    {
        public InboundReadyToApplyQueueItem(bool ForceProcessAllowed, BaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ForceProcessAllowed, ParentCollection, Row, bNewDSRow)
        { }

        internal override bool ProcessingAllowed
        {
            // Processing is allowed once the item's state has reached Waiting or any later
            // state in the enum's order.
            get { return State >= ReplicationQueueItemState.Waiting; }
        }
    }
    #endregion
}
