/*
 * Gives the DocLibItemUpdateEvent type name to the unchanged document library item mapping.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class DocLibItemUpdateEntityMapper : DocLibItemEntityMapper
    {
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.DocLibItemUpdateEvent";
            }
        }
    }
}
