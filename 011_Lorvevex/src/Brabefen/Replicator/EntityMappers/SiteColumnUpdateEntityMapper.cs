/*
 * Handles site-column update events with exactly the add mapping; only the event type name
 * differs.
 */
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    class SiteColumnUpdateEntityMapper : SiteColumnAddEntityMapper
    {   
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.SiteColumnUpdate";
            }
        }
    }
}
