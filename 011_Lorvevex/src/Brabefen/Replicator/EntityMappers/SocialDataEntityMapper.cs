/*
 * Stores one SocialDataEntity under a single key and restores it as both the old and the new
 * entity. Subclasses for add, update and delete events differ only in their event type name.
 */
using System;

using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;
using System.Collections;

namespace Brabefen.Replicator.EntityMappers
{
    class SocialDataEntityMapper : EntityMapperBase
    {
        private const string SOCIAL_DATA_ENTITY = "SocialDataEvent+_socialDataEntity";

        public override void Serialize(ControllerEvent Event, System.Collections.Hashtable Fields)
        {
            SocialDataEntity newSPSocialData =
                (SocialDataEntity)Event.NewEntity;
            // Falls back to the old entity when there is no new one; if both are null, null is
            // stored.
            if (newSPSocialData == null)
            {
                newSPSocialData = (SocialDataEntity)Event.OldEntity;
            }
            Fields[SOCIAL_DATA_ENTITY] = newSPSocialData;
        }

        public override void Deserialize(ControllerEvent Event, System.Collections.Hashtable Fields, Type DeserializedEntityType)
        {
            SocialDataEntity spSocialDataEntity =
                this.getField<SocialDataEntity>(Fields, SOCIAL_DATA_ENTITY);

            // Both properties receive the same instance, so a change made through one is seen
            // through the other.
            Event.OldEntity = spSocialDataEntity;
            Event.NewEntity = spSocialDataEntity;
        }


        public override string EventTypeName
        {
            get { throw new NotImplementedException(); }
        }
    }
}
