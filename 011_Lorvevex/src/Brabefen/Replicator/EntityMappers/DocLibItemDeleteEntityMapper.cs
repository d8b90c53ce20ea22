/*
 * Document library item delete mapping. All field handling comes from DocLibItemEntityMapper; only
 * the delete event type is named.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class DocLibItemDeleteEntityMapper : DocLibItemEntityMapper
    {
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.DocLibItemDeleteEvent";
            }
        }
    }
}
