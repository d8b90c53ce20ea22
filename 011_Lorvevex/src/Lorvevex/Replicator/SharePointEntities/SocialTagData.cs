/*
 * Builds a serializable SocialTagEntity from a source tag, copying its privacy flag, term label
 * and ID, group and term set names, term set GUID, entity name, user, last-modified time and URL.
 * The source must not be null.
 */
using System;
using Brabefen.Entities;
using Brabefen.Replicator.Entities.Social;

namespace Lorvevex.Replicator.SharePointEntities
{
    [Serializable]
    public class SocialTagData : SocialTagEntity
    {
        public SocialTagData(SocialTagEntity SocialTagEntity)
        {
            IsPrivate = SocialTagEntity.IsPrivate;
            TermLabel = SocialTagEntity.TermLabel;
            TermId = SocialTagEntity.TermId;
            TermLabel = SocialTagEntity.TermLabel;
            GroupName = SocialTagEntity.GroupName;
            TermSetName = SocialTagEntity.TermSetName;
            TermSetGuid = SocialTagEntity.TermSetGuid;
            EntityName = SocialTagEntity.EntityName;
            User = SocialTagEntity.User;
            LastModifiedTime = SocialTagEntity.LastModifiedTime;
            Url = SocialTagEntity.Url;
        }
    }
}
