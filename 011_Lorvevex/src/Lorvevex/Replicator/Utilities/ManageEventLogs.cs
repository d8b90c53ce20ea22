/*
 * Passes the given text to ReplicatorException.LogException with a fixed label, empty strings for
 * the other fields, the caller's level and true.
 */
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;


namespace Lorvevex.Replicator.Utilities
{
    internal class ManageEventLogs
    {
        public ManageEventLogs()
        {
        }

        public void createEventLogText(string EventInfo, Brabefen.Replicator.ReplicatorException.Level eventtype)
        {
            Brabefen.Replicator.ReplicatorException.LogException("Brabefen Replicator Manager", string.Empty, EventInfo, string.Empty, string.Empty, eventtype, true);
        }
    }
}
