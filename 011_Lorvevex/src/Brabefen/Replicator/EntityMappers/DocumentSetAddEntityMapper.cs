/*
 * Gives the DocSetAddEvent type name to the document set mapping, whose serialization and
 * deserialization it inherits unchanged.
 */
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class DocumentSetAddEntityMapper : DocumentSetEntityMapper
    {
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.DocSetAddEvent";
            }
        }
    }
}
