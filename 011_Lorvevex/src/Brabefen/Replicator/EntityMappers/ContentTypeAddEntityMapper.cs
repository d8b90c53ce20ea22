/*
 * Content type add mapping. It reuses ContentTypeEntityMapper's field layout and only names the
 * add event type.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class ContentTypeAddEntityMapper : ContentTypeEntityMapper
    {
        public ContentTypeAddEntityMapper()
        {
        }

        public override string EventTypeName
        {
            get { return @"Lorvevex.Replicator.EventHandlers.ContentTypeAdd"; }
        }
    }
}
