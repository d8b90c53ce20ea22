/*
 * States of a replication event, from Unapplied at 0 to Transferred at 11.
 */
namespace Lorvevex.Replicator.EventHandlers
{
    public enum EventStatus
    {
        Unapplied = 0,
        Applied = 1,
        Conflict = 2,
        Rejected = 3,
        Error = 4,
        Warning = 5,
        Skipped = 6,
        UnappliedIgnoreConflict = 7,
        ErrorOnOutbound = 8,
        Packaged = 9,
        Transferring = 10,
        Transferred = 11
    }
}
