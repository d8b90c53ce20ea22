/*
 * Maps group deletions by storing only the old group entity under the group field, instead of the
 * old and new pair that the base mapper writes.
 */
using System;
using System.Collections;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class GroupDeleteEntityMapper : GroupEntityMapper
    {
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.GroupDeleteEvent";
            }
        }

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            // The stored object is the old entity itself, so the overriding Deserialize must read
            // an IGroupEntity rather than a GroupPair.
            Fields[WEB_GROUP] = Event.OldEntity;
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            // Reads the old entity back as it was stored; a missing field leaves the event unchanged.
            IGroupEntity group = getField<IGroupEntity>(Fields, WEB_GROUP);
            if (group != null)
            {
                Event.OldEntity = group;
            }
        }
    }
}
