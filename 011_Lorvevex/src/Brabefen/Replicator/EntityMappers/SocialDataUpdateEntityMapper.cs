/*
 * Uses the single social-data mapping for social data update events; only the event type name is
 * set here.
 */
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    class SocialDataUpdateEntityMapper : SocialDataEntityMapper
    {
        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.SocialDataUpdateEvent"; }
        }
    }
}
