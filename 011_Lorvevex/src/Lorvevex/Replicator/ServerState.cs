/*
 * Server state as numbers, with 0 for disabled and 1 for enabled.
 */
namespace Lorvevex.Replicator
{
    public enum ServerState
    {
        Disabled = 0,
        Enabled = 1
    }
}
