
/*
 * Cancels workflow instances using the same field mapping as adding them, and reports only a
 * different event type name.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class ListItemWorkflowInstanceCancelEntityMapper : ListItemWorkflowInstanceEntityMapper
    {
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.CancelWorkflowInstanceEvent";
            }
        }
    }
}
