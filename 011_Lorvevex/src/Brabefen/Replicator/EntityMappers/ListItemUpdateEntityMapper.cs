/*
 * Maps list item updates with the add mapper's logic, changing only the reported event type name.
 */
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class ListItemUpdateEntityMapper : ListItemAddEntityMapper
    {
        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.ListItemUpdateEvent"; }
        }
    }
}
