/*
 * Document library item add mapping. All field handling is inherited from DocLibItemEntityMapper;
 * only the add event type is named.
 */
using Brabefen.Replicator;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class DocLibItemAddEntityMapper : DocLibItemEntityMapper
    {
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.DocLibItemAddEvent";
            }
        }
    }

}
