/*
 * Uses the single social-data mapping for social data add events; only the event type name is set
 * here.
 */
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    class SocialDataAddEntityMapper : SocialDataEntityMapper
    {
        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.SocialDataAddEvent"; }
        }
    }
}
