/*
 * Alert add mapping. It uses AlertEntityMapper's field handling and supplies only the add event
 * type name.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class AlertAddEntityMapper : AlertEntityMapper
    {
        public AlertAddEntityMapper()
        {
        }

        public override string EventTypeName
        {
            get { return @"Lorvevex.Replicator.EventHandlers.AlertAddEvent"; }
        }

    }
}
