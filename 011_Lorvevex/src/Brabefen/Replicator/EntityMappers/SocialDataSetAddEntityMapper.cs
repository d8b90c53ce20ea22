/*
 * Maps a set of social data entries together with the name of their origin list. Serialize copies
 * each entry into a Lorvevex.Replicator.SharePointEntities.SocialDataEntity before storing the
 * list. Deserialize casts each stored item back to the SocialDataEntity type in scope here and
 * places one rebuilt set on both OldEntity and NewEntity.
 */
using System;
using System.Collections.Generic;

using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;
using System.Collections;

namespace Brabefen.Replicator.EntityMappers
{
    class SocialDataSetAddEntityMapper : EntityMapperBase
    {
        private const string ORIGIN_LIST_NAME = "SocialDataSetEvent+_originListName";
        private const string SOCIAL_DATA_ENTITIES = "SocialDataSetEvent+_socialDataEntities";

        public override void Serialize(ControllerEvent Event, System.Collections.Hashtable Fields)
        {
            SocialDataSetEntity newSPSocialData =
                (SocialDataSetEntity)Event.NewEntity;

            // Falls back to the old set when there is no new one; at least one of them must be
            // non-null, or the next line throws NullReferenceException.
            if (newSPSocialData == null)
            {
                newSPSocialData = (SocialDataSetEntity)Event.OldEntity;
            }

            Fields[ORIGIN_LIST_NAME] = newSPSocialData.OriginListName;

            // Without entries only the origin list name is stored.
            if (newSPSocialData.SocialDataEntities != null)
            {
                List<Lorvevex.Replicator.SharePointEntities.SocialDataEntity> socialDataEntityList =
                    new List<Lorvevex.Replicator.SharePointEntities.SocialDataEntity>();

                foreach (SocialDataEntity socialData in newSPSocialData.SocialDataEntities)
                {
                    // Each entry is wrapped in a new object of the Lorvevex type instead of being
                    // stored as is.
                    socialDataEntityList.Add(new Lorvevex.Replicator.SharePointEntities.SocialDataEntity(socialData));
                }

                Fields[SOCIAL_DATA_ENTITIES] = socialDataEntityList;
            }
        }

        public override void Deserialize(ControllerEvent Event, System.Collections.Hashtable Fields, Type DeserializedEntityType)
        {
            SocialDataSetEntity spSocialDataSetEntity =
                new SocialDataSetEntity();

            spSocialDataSetEntity.OriginListName =
                this.getField<string>(Fields, ORIGIN_LIST_NAME);

            // Stays null when the key is missing.
            List<SocialDataEntity> socialDataList = null;
            // An InvalidCastException from reading the list or from casting an item is swallowed.
            // Items cast before the failure are kept: if the first two items cast and the third
            // does not, the set gets those two.
            try
            {
                IList rawList = this.getField<IList>(Fields, SOCIAL_DATA_ENTITIES);
                if (rawList != null)
                {
                    socialDataList = new List<SocialDataEntity>();
                    foreach (object item in rawList)
                    {
                        socialDataList.Add((SocialDataEntity)item);
                    }
                }
            }
            catch (System.InvalidCastException)
            {
                // Don't fail because of a cast issue.
            }
            // A missing, empty or wholly failed list leaves SocialDataEntities unset.
            if (socialDataList != null && socialDataList.Count > 0)
            {
                spSocialDataSetEntity.SocialDataEntities = socialDataList.ToArray();
            }

            // The same instance becomes both the old and the new entity.
            Event.OldEntity = spSocialDataSetEntity;
            Event.NewEntity = spSocialDataSetEntity;
        }


        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.SocialDataSetAddEvent"; }
        }
    }
}
