/*
 * Alert delete mapping. It uses AlertEntityMapper's field handling and supplies only the delete
 * event type name.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class AlertDeleteEntityMapper : AlertEntityMapper
    {
        public AlertDeleteEntityMapper()
        {
        }

        public override string EventTypeName
        {
            get { return @"Lorvevex.Replicator.EventHandlers.AlertDeleteEvent"; }
        }

    }
}
