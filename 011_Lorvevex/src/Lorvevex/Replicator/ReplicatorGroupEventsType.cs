/*
 * Event group kinds numbered 0 to 2, with NONE at -1.
 */
namespace Lorvevex.Replicator
{
    public enum ReplicatorGroupEventsType
    {
        CAPTURABLE = 0,
        QUEUEABLE = 1,
        BOTH = 2,
        NONE = -1
    }
}
