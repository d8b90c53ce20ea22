/*
 * Replication modes numbered 0 to 3.
 */
namespace Lorvevex.Replicator
{
    public enum ReplicationMode
    {
        OnDemand = 0,
        Poll = 1,
        FirewalledSender = 2,
        FirewalledReceiver = 3
    }
}
