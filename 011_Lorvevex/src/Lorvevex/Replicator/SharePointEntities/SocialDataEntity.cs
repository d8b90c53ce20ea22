/*
 * Wraps the library's SocialDataEntity in a serializable subclass of the same name. The
 * constructor copies thirteen properties from a non-null source: the deleted and old social data,
 * the item URL, user ID, data type, specific item, owning list, site and item, and the comments,
 * ratings and tags.
 */
using System;
using Brabefen.Replicator.Entities;

namespace Lorvevex.Replicator.SharePointEntities
{
    [Serializable]
    public class SocialDataEntity : Brabefen.Replicator.Entities.SocialDataEntity
    {
        public SocialDataEntity(Brabefen.Replicator.Entities.SocialDataEntity SocialDataEntity)
        {
            DeletedSocialDataInfo = SocialDataEntity.DeletedSocialDataInfo;
            OldSocialData = SocialDataEntity.OldSocialData;
            SPItemUrl = SocialDataEntity.SPItemUrl;
            UserID = SocialDataEntity.UserID;
            SocialDataType = SocialDataEntity.SocialDataType;
            SpecificItem = SocialDataEntity.SpecificItem;
            OwnerListName = SocialDataEntity.OwnerListName;
            OwnerListViewSite = SocialDataEntity.OwnerListViewSite;
            OwnerListItem = SocialDataEntity.OwnerListItem;
            OwnerSite = SocialDataEntity.OwnerSite;
            Comments = SocialDataEntity.Comments;
            Ratings = SocialDataEntity.Ratings;
            Tags = SocialDataEntity.Tags;
        }
    }
}
