/*
 * Queue item statuses from Cancelled at -1000 to NestedPublish at 3. Error and the other special
 * codes are negative.
 */
namespace Lorvevex.Replicator
{
    public enum ReplicationQueueItemStatus
    {
        Cancelled = -1000,
        AllButCompleted = -5,
        ErrorOnRemote = -4,
        All = -3,
        Invalid = -2,
        Error = -1,
        Active = 0,
        Waiting = 1,
        Completed = 2,
        NestedPublish = 3
    }
}
