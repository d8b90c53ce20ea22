/*
 * Content type update mapping. It reuses ContentTypeEntityMapper's field layout and only names the
 * update event type.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class ContentTypeUpdateEntityMapper : ContentTypeEntityMapper
    {
        public ContentTypeUpdateEntityMapper()
        {
        }

        public override string EventTypeName
        {
            get { return @"Lorvevex.Replicator.EventHandlers.ContentTypeUpdate"; }
        }
    }
}
