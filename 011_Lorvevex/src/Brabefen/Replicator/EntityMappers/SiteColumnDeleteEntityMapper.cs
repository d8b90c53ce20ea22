/*
 * Deserializes site-column delete events through the base mapping, then clears NewEntity;
 * serialization is inherited unchanged.
 */
using System;

using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;
using System.Collections;

namespace Brabefen.Replicator.EntityMappers
{
    class SiteColumnDeleteEntityMapper : SiteColumnEntityMapper
    {
        public override void Deserialize(ControllerEvent Event, System.Collections.Hashtable Fields, Type DeserializedEntityType)
        {
            base.Deserialize(Event, Fields, DeserializedEntityType);

            // The base put the same instance on both properties, so clearing NewEntity leaves the
            // column on OldEntity.
            Event.NewEntity = null;
        }

        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.SiteColumnDelete";
            }
        }
    }
}
