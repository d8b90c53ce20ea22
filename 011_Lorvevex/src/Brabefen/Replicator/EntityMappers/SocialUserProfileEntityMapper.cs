/*
 * Stores a single social user profile under one key and restores it as both the old and the new
 * entity of the event.
 */
using System;

using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;
using System.Collections;

namespace Brabefen.Replicator.EntityMappers
{
    class SocialUserProfileEntityMapper : EntityMapperBase
    {
        private const string SOCIAL_USER_PROFILE_ENTITY = "_socialUserProfileEntity";

        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.SocialFollowEvent";
            }
        }

        public override void Serialize(ControllerEvent Event, System.Collections.Hashtable Fields)
        {
            SocialUserProfileEntity oldSPSocialUserProfile =
                (SocialUserProfileEntity)Event.OldEntity;
            SocialUserProfileEntity newSPSocialUserProfile =
                (SocialUserProfileEntity)Event.NewEntity;

            // The new profile is written after the old one and overwrites it, so the old profile
            // is stored only when there is no new one.
            if (oldSPSocialUserProfile != null)
            {
                Fields[SOCIAL_USER_PROFILE_ENTITY] = oldSPSocialUserProfile;
            }

            if (newSPSocialUserProfile != null)
            {
                Fields[SOCIAL_USER_PROFILE_ENTITY] = newSPSocialUserProfile;
            }
        }

        /// <summary>
        /// DeserializedEntityType is not used; the stored profile is returned as is.
        /// </summary>
        public override void Deserialize(ControllerEvent Event, System.Collections.Hashtable Fields, Type DeserializedEntityType)
        {
            SocialUserProfileEntity spSocialUserProfileEntity =
                this.getField<SocialUserProfileEntity>(Fields, SOCIAL_USER_PROFILE_ENTITY);

            Event.OldEntity = spSocialUserProfileEntity;
            // Both properties end up holding the same instance.
            Event.NewEntity = Event.OldEntity;
        }
    }
}
