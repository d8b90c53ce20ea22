/*
 * Supplies the add-event name; all field conversion is inherited from ViewEntityMapper.
 */
namespace Brabefen.Replicator.EntityMappers.LookAndFeel
{
    using Lorvevex.Replicator.EventHandlers;

    internal class ViewAddEntityMapper : ViewEntityMapper
    {
        public override string EventTypeName
        {
            get { return "Lorvevex.PresentationPublisher.EventHandlers.ViewAddEvent"; }
        }
    }
}
