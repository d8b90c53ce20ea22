/*
 * Work item whose processing runs the base steps, then pings the engine and ignores any
 * ReplicatorException raised by the ping.
 */
namespace Brabefen.Replicator.WorkItems
{
    internal class EnginePingWorkItem : Lorvevex.Replicator.WorkItems.WorkItem
    {
        public EnginePingWorkItem()
        {
        }

        public override void Process()
        {
            base.Process();
            try
            {
                Engine.pingEngine();
            }
            catch (ReplicatorException)
            {
            }
        }
    }
}
