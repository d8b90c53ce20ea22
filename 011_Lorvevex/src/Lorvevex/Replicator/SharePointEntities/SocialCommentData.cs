/*
 * Builds a serializable SocialCommentEntity by copying the comment text, priority flag, entity
 * name, user, last-modified time and URL from an existing entity, which must not be null.
 */
using System;
using Brabefen.Replicator.Entities.Social;

namespace Lorvevex.Replicator.SharePointEntities
{
    [Serializable]
    public class SocialCommentData : SocialCommentEntity
    {
        public SocialCommentData(SocialCommentEntity SocialCommentEntity)
        {
            Comment = SocialCommentEntity.Comment;
            IsHighPriority = SocialCommentEntity.IsHighPriority;
            EntityName = SocialCommentEntity.EntityName;
            User = SocialCommentEntity.User;
            LastModifiedTime = SocialCommentEntity.LastModifiedTime;
            Url = SocialCommentEntity.Url;
        }
    }
}
