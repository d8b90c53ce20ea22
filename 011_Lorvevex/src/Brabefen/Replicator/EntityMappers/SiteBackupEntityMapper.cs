/*
 * Reuses the site-add field mapping unchanged for site backup events; only the event type name
 * differs.
 */
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    class SiteBackupEntityMapper : SiteAddEntityMapper
    {
        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.SiteBackupEvent"; }
        }
    }
}
