/*
 * Content type delete mapping. It reuses ContentTypeEntityMapper's field layout and only names the
 * delete event type.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class ContentTypeDeleteEntityMapper : ContentTypeEntityMapper
    {
        public ContentTypeDeleteEntityMapper()
        {
        }

        public override string EventTypeName
        {
            get { return @"Lorvevex.Replicator.EventHandlers.ContentTypeDelete"; }
        }
    }
}
