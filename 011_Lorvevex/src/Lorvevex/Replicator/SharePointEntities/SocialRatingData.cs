/*
 * Builds a serializable SocialRatingEntity by copying the rating, entity name, user, last-modified
 * time and URL from a source entity, which must not be null.
 */
using System;
using Brabefen.Replicator.Entities.Social;

namespace Lorvevex.Replicator.SharePointEntities
{
    [Serializable]
    public class SocialRatingData : SocialRatingEntity
    {
        public SocialRatingData(SocialRatingEntity SocialRatingEntity)
        {
            Rating = SocialRatingEntity.Rating;
            EntityName = SocialRatingEntity.EntityName;
            User = SocialRatingEntity.User;
            LastModifiedTime = SocialRatingEntity.LastModifiedTime;
            Url = SocialRatingEntity.Url;
        }
    }
}
