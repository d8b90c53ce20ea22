/*
 * Derives from ViewAddEntityMapper and so converts fields exactly as ViewEntityMapper does; only
 * the event name differs.
 */
namespace Brabefen.Replicator.EntityMappers.LookAndFeel
{
    using Lorvevex.Replicator.EventHandlers;

    internal class ViewUpdateEntityMapper : ViewAddEntityMapper
    {
        public override string EventTypeName
        {
            get { return "Lorvevex.PresentationPublisher.EventHandlers.ViewUpdateEvent"; }
        }
    }
}
