/*
 * Supplies the delete-event name and reuses ViewEntityMapper's conversion unchanged.
 */
namespace Brabefen.Replicator.EntityMappers.LookAndFeel
{
    using Brabefen.Replicator.Entities.LookAndFeel;
    using Lorvevex.Replicator.EventHandlers;

    internal class ViewDeleteEntityMapper : ViewEntityMapper
    {
        public override string EventTypeName
        {
            get { return "Lorvevex.PresentationPublisher.EventHandlers.ViewDeleteEvent"; }
        }
    }
}
