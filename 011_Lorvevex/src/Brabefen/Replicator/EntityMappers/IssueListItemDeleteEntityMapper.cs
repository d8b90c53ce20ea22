/*
 * Reports the IssueListItemDeleteEvent type name while reusing ListItemDeleteEntityMapper's
 * mapping unchanged.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class IssueListItemDeleteEntityMapper : ListItemDeleteEntityMapper
    {
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.IssueListItemDeleteEvent";
            }
        }
    }
}
