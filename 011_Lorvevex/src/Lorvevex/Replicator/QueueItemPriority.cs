/*
 * Queue priorities, where a lower number means a higher priority.
 */
namespace Lorvevex.Replicator
{
    public enum QueueItemPriority
    {
        High = 0,
        Normal = 1,
        Low = 2
    }
}
