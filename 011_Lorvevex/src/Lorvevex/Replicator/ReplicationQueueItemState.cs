/*
 * Queue item states numbered 0 to 12, plus All at -2, Invalid at -1, and
 * WaitingForPackageDataTransfer set apart at 50.
 */
namespace Lorvevex.Replicator
{
    public enum ReplicationQueueItemState
    {
        All = -2,
        Invalid = -1,
        NewPackage = 0,
        ReadyForTransfer = 1,
        Accepted = 2,
        Transferring = 3,
        TransferComplete = 4,
        Waiting = 5,
        ReadyToApply = 6,
        ApplyingPackage = 7,
        Applied = 8,
        RetrieveDataBlocks = 9,
        WaitingForDataBlocks = 10,
        PackageBuilt = 11,
        Skipped = 12,
        WaitingForPackageDataTransfer = 50
    }
}
