/*
 * Contract for moving a controller event's entity data to and from a field hashtable. Deserialize
 * rebuilds the entity as the requested type.
 */
using System;
using System.Collections;
using Lorvevex.Replicator;
using Lorvevex.Replicator.EventHandlers;
using Brabefen.Entities;

namespace Brabefen.Replicator.EntityMappers
{
    public interface IEntityMapper
    {
        string               EventTypeName { get; }
        void                 PreSerialize(ControllerEvent Event);
        void                 Serialize(ControllerEvent Event, Hashtable Fields);
        void                 Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType);
    }
}
