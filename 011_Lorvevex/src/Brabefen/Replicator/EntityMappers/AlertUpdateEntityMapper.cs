/*
 * Alert update mapping. It uses AlertEntityMapper's field handling and supplies only the update
 * event type name.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class AlertUpdateEntityMapper : AlertEntityMapper
    {
        public AlertUpdateEntityMapper()
        {
        }

        public override string EventTypeName
        {
            get { return @"Lorvevex.Replicator.EventHandlers.AlertUpdateEvent"; }
        }

    }
}
