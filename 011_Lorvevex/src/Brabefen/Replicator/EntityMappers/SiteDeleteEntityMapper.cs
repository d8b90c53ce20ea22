/*
 * Round-trips only the URL of a deleted site. Serialize stores the old site's Url under one key,
 * and Deserialize rebuilds an old site carrying just that URL.
 */
using System;

using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;
using System.Collections;

namespace Brabefen.Replicator.EntityMappers
{
    class SiteDeleteEntityMapper : EntityMapperBase
    {
        private const string SERVER_RELATIVE_URL = "_serverRelativeUrl";

        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.SiteDeleteEvent";
            }
        }

        public override void Serialize(ControllerEvent Event, System.Collections.Hashtable Fields)
        {
            ReplicatorSiteEntity oldSPSite = (ReplicatorSiteEntity)Event.OldEntity;

            // Nothing is written when the event has no old site.
            if (oldSPSite != null)
            {
                Fields[SERVER_RELATIVE_URL] = oldSPSite.Url;
            }
        }

        /// <summary>
        /// DeserializedEntityType is not used, and NewEntity is left as it was; only OldEntity is
        /// replaced.
        /// </summary>
        public override void Deserialize(ControllerEvent Event, System.Collections.Hashtable Fields, Type DeserializedEntityType)
        {
            ReplicatorSiteEntity oldSPSite = new ReplicatorSiteEntity();

            oldSPSite.Url = this.getField<string>(Fields, SERVER_RELATIVE_URL);

            Event.OldEntity = oldSPSite;
        }

    }
}
