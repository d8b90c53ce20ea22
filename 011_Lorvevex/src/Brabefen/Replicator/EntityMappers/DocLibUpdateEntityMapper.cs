/*
 * Reuses DocLibAddEntityMapper's mapping unchanged while reporting the DocLibUpdateEvent type
 * name.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class DocLibUpdateEntityMapper : DocLibAddEntityMapper
    {
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.DocLibUpdateEvent";
            }
        }
    }
}
