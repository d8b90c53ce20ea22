/*
 * Converts replicator permission and social entities to and from a formatter stream by
 * implementing ISerializationSurrogate, so a formatter given these surrogates through its selector
 * calls them instead of the entities' own serialization. Each GetObjectData sets the recorded type
 * and assembly to a "Lorvevex.Replicator" type and writes named values, and the matching
 * SetObjectData reads the same keys back into a replicator entity. The classes share no state. The
 * role surrogates tolerate some missing keys, while the social surrogates require every key. Some
 * SetObjectData methods fill the instance they are handed, and others build and return a new one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.Social;
using Microsoft.SharePoint;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    /// <summary>
    /// Writes a permission entity as a role assignment record with role names, member and name, and
    /// reads it back into a new ReplicatorPermissionEntity.
    /// </summary>
    internal class RoleAssignmentSurrogate : ISerializationSurrogate
    {
        /// <summary>
        /// These key strings must match between GetObjectData and SetObjectData. The reader looks
        /// values up by these exact names, so renaming one breaks reading streams written before
        /// the change.
        /// </summary>
        private const string ROLENAMES = "_roleNames";
        private const string MEMBER = "_member";
        private const string NAME = "NAME";

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            // Overriding FullTypeName and AssemblyName makes the stream record this type instead
            // of the runtime type of obj, so the reader resolves it to that type.
            info.FullTypeName = "Lorvevex.Replicator.Utilities.RoleAssignment";
            info.AssemblyName = "Lorvevex.Replicator";

            // The cast throws InvalidCastException if the formatter routes any object other than
            // an IPermissionEntity here.
            IPermissionEntity roleAssignment = (IPermissionEntity)obj;

            // Writing an empty array instead of null means a reader always gets a string array.
            // For example, a null PermissionNames becomes string[0] and reads back as a
            // zero-length array.
            if (roleAssignment.PermissionNames == null)
                info.AddValue(ROLENAMES, new string[0]);
            else
                info.AddValue(ROLENAMES, roleAssignment.PermissionNames);

            info.AddValue(MEMBER, roleAssignment.Member);

            info.AddValue(NAME, roleAssignment.EntityName);
        }

        /// <summary>
        /// Ignores obj and returns a newly built entity, so the deserialized result is the
        /// ReplicatorPermissionEntity created here.
        /// </summary>
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            IPermissionEntity roleAssignment = new ReplicatorPermissionEntity();

            roleAssignment.PermissionNames = (string[])info.GetValue(ROLENAMES, typeof(string[]));
            roleAssignment.Member = (IEntity)info.GetValue(MEMBER, typeof(IEntity));
            // A stream without the "NAME" key makes GetString throw SerializationException.
            // Swallowing it leaves EntityName at its default, so older records without a name
            // still load. Role names and member have no such guard, and a missing key for either
            // fails the whole read.
            try
            {
                roleAssignment.EntityName = info.GetString(NAME);
            }
            catch (SerializationException) { }
            return roleAssignment;
        }
    }

    /// <summary>
    /// Writes an old/new permission level pair as one role record, keeping the old name so the
    /// receiver can match the role even if it was renamed.
    /// </summary>
    internal class RoleSurrogate : ISerializationSurrogate
    {
        private const string NAME = "_name";
        private const string PREVIOUSNAME = "_previousName";
        private const string DESCRIPTION = "_description";
        private const string PERMISSIONS = "_permissions";
        private const string USERS = "_users";
        private const string GROUPS = "_groups";
        private const string INHERITED = "_inherited";

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.Replicator.Utilities.Role";
            info.AssemblyName = "Lorvevex.Replicator";

            // The previous name always comes from the old level, so OldPermissionLevel must be
            // non-null here or the next line throws.
            EntityMappers.PermissionLevelEntityPair rolePair = (EntityMappers.PermissionLevelEntityPair)obj;
            IPermissionLevelEntity sourceRole = rolePair.OldPermissionLevel;
            IPermissionLevelEntity rrole = rolePair.NewPermissionLevel;

            info.AddValue(PREVIOUSNAME, sourceRole.EntityName);
            // With no new level, only the two names are written, and both hold the old name.
            // Description, permissions, inheritance and members are absent, and SetObjectData
            // falls back to defaults for them.
            if (rrole != null)
            {
                info.AddValue(NAME, rrole.EntityName);
                info.AddValue(DESCRIPTION, rrole.Description);
                // Permissions are written as the SharePoint SPBasePermissions enum, which is
                // backed by a 64-bit unsigned value. SetObjectData reads them back with GetUInt64
                // for that reason.
                info.AddValue(PERMISSIONS, (SPBasePermissions)rrole.Permissions);
                info.AddValue(INHERITED, rrole.Inherited);

                // Users and groups are collected only when the level is backed by a live
                // SPRoleDefinition. Otherwise neither key is written.
                if (rrole.PlatformEntity != null)
                {
                    ReplicatorWebEntity parentWeb = (ReplicatorWebEntity)rrole.ParentEntity;
                    List<User> users = new List<User>();
                    List<Group> groups = new List<Group>();
                    SPWeb spParentWeb = ((SPRoleDefinition)rrole.PlatformEntity).ParentWeb;
                    // Scans every role assignment of the definition's parent web and keeps those
                    // whose bindings include this role definition. The result is the set of
                    // principals that hold this level on that web.
                    foreach (SPRoleAssignment ra in spParentWeb.RoleAssignments)
                    {
                        if (ra.RoleDefinitionBindings.Contains((SPRoleDefinition)rrole.PlatformEntity))
                        {
                            // Any member that is not an SPUser is cast to SPGroup. A principal of
                            // another type would throw InvalidCastException here.
                            if (ra.Member is SPUser)
                            {
                                User user = new User();
                                // Users and groups are built against the parent web's site taken
                                // from ParentEntity, which must be a ReplicatorWebEntity for the
                                // cast above to succeed.
                                user.SetSPUser(parentWeb.ParentSite, (SPUser)ra.Member);
                                users.Add(user);
                            }
                            else
                            {
                                Group aGroup = new Group();
                                aGroup.SetSPGroup(parentWeb.ParentSite, (SPGroup)ra.Member);
                                groups.Add(aGroup);
                            }
                        }
                    }
                    info.AddValue(USERS, users.ToArray());
                    info.AddValue(GROUPS, groups.ToArray());
                }
            }
            else
            {
                // Records the old name under NAME as well, so both names stay equal when there is
                // no new level.
                info.AddValue(NAME, sourceRole.EntityName);
            }
        }

        /// <summary>
        /// Fills the pair passed in as obj, creating either level if it is null, and returns that
        /// same pair.
        /// </summary>
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            EntityMappers.PermissionLevelEntityPair rolePair = (EntityMappers.PermissionLevelEntityPair)obj;
            if (rolePair.OldPermissionLevel == null)
                rolePair.OldPermissionLevel = new Brabefen.Replicator.Entities.ReplicatorPermissionLevelEntity();
            if (rolePair.NewPermissionLevel == null)
                rolePair.NewPermissionLevel = new Brabefen.Replicator.Entities.ReplicatorPermissionLevelEntity();
            IPermissionLevelEntity sourceRole = rolePair.OldPermissionLevel;
            IPermissionLevelEntity rrole = rolePair.NewPermissionLevel;

            // NAME is read without a guard, so a record lacking it fails deserialization. Every
            // record written by GetObjectData includes it.
            rrole.EntityName = info.GetString(NAME);
            string previousName = info.GetString(PREVIOUSNAME);
            // An empty or missing previous name falls back to the new name. For example, NAME
            // "Contribute" with PREVIOUSNAME "" sets both levels' names to "Contribute".
            if (string.IsNullOrEmpty(previousName))
                sourceRole.EntityName = rrole.EntityName;
            else
                sourceRole.EntityName = previousName;

            try
            {
                rrole.Description = info.GetString(DESCRIPTION);
            }
            catch (SerializationException) { }

            // Inherited defaults to false when the key is absent, which happens for records
            // written with no new level.
            try
            {
                rrole.Inherited = info.GetBoolean(INHERITED);
            }
            catch (SerializationException)
            {
                rrole.Inherited = false;
            }

            // A missing key throws SerializationException, and a stored value that does not fit in
            // a UInt64 throws OverflowException. In both cases Permissions keeps whatever value
            // the level already had.
            try
            {
                rrole.Permissions = info.GetUInt64(PERMISSIONS);
            }
            catch (OverflowException)
            {
            }
            catch (SerializationException)
            {
            }

            // Users and groups are optional because they are only written when a platform role
            // definition existed. The casts also require NewPermissionLevel to be a
            // ReplicatorPermissionLevelEntity, which holds when it was created above.
            try
            {
                ((ReplicatorPermissionLevelEntity)rrole).Users = (ReplicatorUserEntity[])info.GetValue(USERS, typeof(ReplicatorUserEntity[]));
            }
            catch (SerializationException) { }
            try
            {
                ((ReplicatorPermissionLevelEntity)rrole).Groups = (ReplicatorGroupEntity[])info.GetValue(GROUPS, typeof(ReplicatorGroupEntity[]));
            }
            catch (SerializationException) { }
            return rolePair;
        }
    }

    /// <summary>
    /// Maps a social comment entity to a comment data record and back, one stream key per property.
    /// </summary>
    internal class SocialCommentSurrogate : ISerializationSurrogate
    {
        private const string COMMENT_DATA = "_CommentData";
        private const string IS_HIGH_PRIORITY = "_IsHighPriority";
        private const string TITLE_DATA = "_TitleData";
        private const string USER_DATA = "_UserData";
        private const string LAST_MODIFIED_TIME = "_LastModifiedTime";
        private const string URL = "_Url";

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.SocialCommentData";
            info.AssemblyName = "Lorvevex.Replicator";

            SocialCommentEntity commentEntity = (SocialCommentEntity)obj;

            info.AddValue(COMMENT_DATA, commentEntity.Comment);
            info.AddValue(IS_HIGH_PRIORITY, commentEntity.IsHighPriority);
            info.AddValue(TITLE_DATA, commentEntity.EntityName);
            info.AddValue(USER_DATA, commentEntity.User);
            info.AddValue(LAST_MODIFIED_TIME, commentEntity.LastModifiedTime);
            info.AddValue(URL, commentEntity.Url);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // Fills the instance handed in by the formatter rather than creating a new one. Every
            // key is read unguarded, so a record missing any of the six values throws
            // SerializationException.
            SocialCommentEntity commentEntity = (SocialCommentEntity)obj;

            commentEntity.Comment = info.GetString(COMMENT_DATA);
            // GetBoolean and GetDateTime convert the stored values, so they must have been written
            // as a bool and a DateTime, as GetObjectData does.
            commentEntity.IsHighPriority = info.GetBoolean(IS_HIGH_PRIORITY);
            commentEntity.EntityName = info.GetString(TITLE_DATA);
            commentEntity.User = (ReplicatorUserEntity)info.GetValue(USER_DATA, typeof(ReplicatorUserEntity));
            commentEntity.LastModifiedTime = info.GetDateTime(LAST_MODIFIED_TIME);
            commentEntity.Url = info.GetString(URL);
            return commentEntity;
        }
    }

    /// <summary>
    /// Writes a social data entity together with its comments, ratings and tags, and rebuilds a new
    /// SocialDataEntity on read.
    /// </summary>
    internal class SocialDataSurrogate : ISerializationSurrogate
    {
        private const string DELETED_SOCIAL_DATA_INFO = "deletedSocialDataInfo";
        private const string OLD_SOCIAL_DATA = "_OldSocialData";
        private const string SP_ITEM_URL = "_SPItemUrl";
        private const string USER_ID = "_userID";
        private const string SOCIAL_DATA_TYPE = "_socialDataType";
        private const string SPECIFIC_ITEM = "_specificItem";
        private const string OWNER_LIST_NAME = "_ownerListName";
        private const string OWNER_LIST_VIEW_SITE = "_ownerListViewSite";
        private const string OWNER_LIST_ITEM = "_ownerListItem";
        private const string OWNER_SITE = "_ownerSite";
        private const string COMMENTS = "_commentsList";
        private const string RATINGS = "_ratingsList";
        private const string TAGS = "_tagsList";

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.SocialDataEntity";
            info.AssemblyName = "Lorvevex.Replicator";

            SocialDataEntity socialData = (SocialDataEntity)obj;

            // The scalar fields are written first and mirrored one for one in SetObjectData.
            // UserID and SocialDataType are read back with GetInt32, so they must stay convertible
            // to Int32.
            info.AddValue(DELETED_SOCIAL_DATA_INFO, socialData.DeletedSocialDataInfo);
            info.AddValue(OLD_SOCIAL_DATA, socialData.OldSocialData);
            info.AddValue(SP_ITEM_URL, socialData.SPItemUrl);
            info.AddValue(USER_ID, socialData.UserID);
            info.AddValue(SOCIAL_DATA_TYPE, socialData.SocialDataType);
            info.AddValue(SPECIFIC_ITEM, socialData.SpecificItem);
            info.AddValue(OWNER_LIST_NAME, socialData.OwnerListName);
            info.AddValue(OWNER_LIST_VIEW_SITE, socialData.OwnerListViewSite);
            info.AddValue(OWNER_LIST_ITEM, socialData.OwnerListItem);
            info.AddValue(OWNER_SITE, socialData.OwnerSite);

            // Each collection is copied into a list of the matching data record type by calling
            // its constructor per entity. A null collection is written as null rather than as an
            // empty list, so the reader can tell "no data" apart from "zero items".
            List<Lorvevex.Replicator.SharePointEntities.SocialCommentData> commentDataList = null;
            if (socialData.Comments != null)
            {
                commentDataList = new List<Lorvevex.Replicator.SharePointEntities.SocialCommentData>();
                foreach (SocialCommentEntity commentEntity in socialData.Comments)
                    commentDataList.Add(new Lorvevex.Replicator.SharePointEntities.SocialCommentData(commentEntity));
            }
            info.AddValue(COMMENTS, commentDataList);

            List<Lorvevex.Replicator.SharePointEntities.SocialRatingData> ratingDataList = null;
            if (socialData.Ratings != null)
            {
                ratingDataList = new List<Lorvevex.Replicator.SharePointEntities.SocialRatingData>();
                foreach (SocialRatingEntity ratingEntity in socialData.Ratings)
                    ratingDataList.Add(new Lorvevex.Replicator.SharePointEntities.SocialRatingData(ratingEntity));
            }
            info.AddValue(RATINGS, ratingDataList);

            List<Lorvevex.Replicator.SharePointEntities.SocialTagData> tagDataList = null;
            if (socialData.Tags != null)
            {
                tagDataList = new List<Lorvevex.Replicator.SharePointEntities.SocialTagData>();
                foreach (SocialTagEntity tagEntity in socialData.Tags)
                    tagDataList.Add(new Lorvevex.Replicator.SharePointEntities.SocialTagData(tagEntity));
            }
            info.AddValue(TAGS, tagDataList);
        }

        /// <summary>
        /// Ignores obj and returns a freshly created entity. No key is guarded, so every value
        /// written by GetObjectData must be present.
        /// </summary>
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            SocialDataEntity socialData = new SocialDataEntity();

            socialData.DeletedSocialDataInfo = (DeletedSocialDataInfo)info.GetValue(DELETED_SOCIAL_DATA_INFO, typeof(DeletedSocialDataInfo));
            socialData.OldSocialData = info.GetString(OLD_SOCIAL_DATA);
            socialData.SPItemUrl = info.GetString(SP_ITEM_URL);
            socialData.UserID = info.GetInt32(USER_ID);
            socialData.SocialDataType = info.GetInt32(SOCIAL_DATA_TYPE);
            socialData.SpecificItem = info.GetString(SPECIFIC_ITEM);
            socialData.OwnerListName = info.GetString(OWNER_LIST_NAME);
            socialData.OwnerListViewSite = info.GetString(OWNER_LIST_VIEW_SITE);
            socialData.OwnerListItem = (ReplicatorListItemEntity)info.GetValue(OWNER_LIST_ITEM, typeof(ReplicatorListItemEntity));
            socialData.OwnerSite = info.GetString(OWNER_SITE);

            // A collection written as null reads back as null, keeping the distinction made when
            // writing.
            socialData.Comments = (List<SocialCommentEntity>)info.GetValue(COMMENTS, typeof(List<SocialCommentEntity>));

            socialData.Ratings = (List<SocialRatingEntity>)info.GetValue(RATINGS, typeof(List<SocialRatingEntity>));

            socialData.Tags = (List<SocialTagEntity>)info.GetValue(TAGS, typeof(List<SocialTagEntity>));

            return socialData;
        }

    }

    /// <summary>
    /// Maps a social rating entity to a rating data record and back.
    /// </summary>
    internal class SocialRatingSurrogate : ISerializationSurrogate
    {
        private const string RATING_DATA = "_RatingData";
        private const string TITLE_DATA = "_TitleData";
        private const string USER_DATA = "_UserData";
        private const string LAST_MODIFIED_TIME = "_LastModifiedTime";
        private const string URL = "_Url";

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.SocialRatingData";
            info.AssemblyName = "Lorvevex.Replicator";

            SocialRatingEntity ratingEntity = (SocialRatingEntity)obj;

            info.AddValue(RATING_DATA, ratingEntity.Rating);
            info.AddValue(TITLE_DATA, ratingEntity.EntityName);
            info.AddValue(USER_DATA, ratingEntity.User);
            info.AddValue(LAST_MODIFIED_TIME, ratingEntity.LastModifiedTime);
            info.AddValue(URL, ratingEntity.Url);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // Fills the passed-in instance in place. The rating is read as an Int32, and any
            // missing key aborts the read with SerializationException.
            SocialRatingEntity ratingEntity = (SocialRatingEntity)obj;

            ratingEntity.Rating = info.GetInt32(RATING_DATA);
            ratingEntity.EntityName = info.GetString(TITLE_DATA);
            ratingEntity.User = (ReplicatorUserEntity)info.GetValue(USER_DATA, typeof(ReplicatorUserEntity));
            ratingEntity.LastModifiedTime = info.GetDateTime(LAST_MODIFIED_TIME);
            ratingEntity.Url = info.GetString(URL);
            return ratingEntity;
        }
    }

    /// <summary>
    /// Maps a social tag entity, including its term and term set identifiers, to a tag data record
    /// and back.
    /// </summary>
    internal class SocialTagSurrogate : ISerializationSurrogate
    {
        private const string IS_PRIVATE = "_IsPrivate";
        private const string TERM_ID_DATA = "_TermIdData";
        private const string TERM_LABEL = "_TermLabel";
        private const string GROUP_NAME = "_GroupName";
        private const string TERM_SET_NAME = "_TermSetName";
        private const string TERM_SET_GUID = "_TermSetGuid";
        private const string TITLE_DATA = "_TitleData";
        private const string USER_DATA = "_UserData";
        private const string LAST_MODIFIED_TIME = "_LastModifiedTime";
        private const string URL = "_Url";

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.SocialTagData";
            info.AssemblyName = "Lorvevex.Replicator";

            SocialTagEntity tagEntity = (SocialTagEntity)obj;

            // The two Guid values are added as boxed Guids and unboxed on read, so the keys must
            // carry Guid values and not strings.
            info.AddValue(IS_PRIVATE, tagEntity.IsPrivate);
            info.AddValue(TERM_ID_DATA, tagEntity.TermId);
            info.AddValue(TERM_LABEL, tagEntity.TermLabel);
            info.AddValue(GROUP_NAME, tagEntity.GroupName);
            info.AddValue(TERM_SET_NAME, tagEntity.TermSetName);
            info.AddValue(TERM_SET_GUID, tagEntity.TermSetGuid);
            info.AddValue(TITLE_DATA, tagEntity.EntityName);
            info.AddValue(USER_DATA, tagEntity.User);
            info.AddValue(LAST_MODIFIED_TIME, tagEntity.LastModifiedTime);
            info.AddValue(URL, tagEntity.Url);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // Fills the instance handed in. All ten keys are required, and the order of reads does
            // not matter because lookups go by name.
            SocialTagEntity tagEntity = (SocialTagEntity)obj;

            tagEntity.IsPrivate = info.GetBoolean(IS_PRIVATE);
            // GetValue with typeof(Guid) returns an object that is unboxed here. A null stored
            // value would throw NullReferenceException on the unbox.
            tagEntity.TermId = (Guid)info.GetValue(TERM_ID_DATA, typeof(Guid));
            tagEntity.TermLabel = info.GetString(TERM_LABEL);
            tagEntity.GroupName = info.GetString(GROUP_NAME);
            tagEntity.TermSetName = info.GetString(TERM_SET_NAME);
            tagEntity.TermSetGuid = (Guid)info.GetValue(TERM_SET_GUID, typeof(Guid));
            tagEntity.EntityName = info.GetString(TITLE_DATA);
            tagEntity.User = (ReplicatorUserEntity)info.GetValue(USER_DATA, typeof(ReplicatorUserEntity));
            tagEntity.LastModifiedTime = info.GetDateTime(LAST_MODIFIED_TIME);
            tagEntity.Url = info.GetString(URL);
            return tagEntity;
        }
    }
}
