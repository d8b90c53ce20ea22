/*
 * Maps group events by packing the old and new group entities into one GroupPair stored under a
 * single field, then unpacking them onto the event; a missing pair leaves the event unchanged.
 * This base class has no event type name of its own and throws NotSupportedException when asked
 * for one, so subclasses supply it.
 */
using System;
using System.Collections;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class GroupPair :ReplicatorGroupEntity
    {
        /// <summary>
        /// Either group may be null, matching a missing old or new entity on the event.
        /// </summary>
        public IGroupEntity OldGroup;
        public IGroupEntity NewGroup;
    }
    internal class GroupEntityMapper : EntityMapperBase
    {
        protected const string WEB_GROUP = "GroupEvent+_group";

        public override string EventTypeName
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            GroupPair group = new GroupPair();
            group.OldGroup = (IGroupEntity)Event.OldEntity;
            group.NewGroup = (IGroupEntity)Event.NewEntity;
            Fields[WEB_GROUP] = group;
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            GroupPair entity = getField<GroupPair>(Fields, WEB_GROUP);

            if (entity != null)
            {
                Event.OldEntity = entity.OldGroup;
                Event.NewEntity = entity.NewGroup;
            }
        }
    }
}
