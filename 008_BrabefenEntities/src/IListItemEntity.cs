using System;

namespace Brabefen.Entities
{
    public interface IListItemEntity : IEntity
    {
        #region ListItemEntity

        /// <summary>
        /// Guid kept apart from EntityId.
        /// </summary>
        Guid ReplicatorId { get; set; }
        /// <summary>
        /// When true, only key values are filled.
        /// </summary>
        bool OnlyContainsKeys { get; set; }
        string SourceData { get; set; }
        /// <summary>
        /// Integer item id of the parent item, apart from the ParentEntity reference.
        /// </summary>
        int ParentListItemId { get; set; }
        Guid ParentListId { get; set; }
        string[] ContentTypeOrder { get; set; }
        bool LastVersionMajor { get; set; }
        DateTime LastVersionModifiedDate { get; set; }
        bool FileIdenticalToPreviousVersion { get; set; }
        bool ForceDeletePermanent { get; set; }
        string OriginPlatformVersion { get; set; }
        bool CreatePingBack { get; set; }
        bool NotOkToUpdateFile { get; set; }
        /// <summary>
        /// Read-only; set by implementations.
        /// </summary>
        Guid LockGuid { get; }
        string LockString { get; }
        string FullName { get; }

        #endregion
        #region ListItemWP

        /// <summary>
        /// Integer item id inside its list, apart from the inherited EntityId Guid.
        /// </summary>
        int Id { get; set; }
        Guid ListId { get; set; }
        bool ListSupportsAttachments { get; set; }
        IUserEntity AuthorUserEntity { get; set; }
        IUserEntity EditorUserEntity { get; set; }
        bool IsCurrent { get; set; }
        string ContentTypeName { get; set; }
        bool IsMajorVersion { get; set; }
        IListItemEntity MeetingInstance { get; set; }
        string MeetingInstanceId { get; set; }
        string ModerationComment { get; set; }
        string CheckInComment { get; set; }
        DateTime WorkflowCreatedDate { get; set; }
        IUserEntity WorkflowInitiator { get; set; }
        /// <summary>
        /// Stored as a short code.
        /// </summary>
        short ModerationStatus { get; set; }

        #endregion
        #region Entity.ListItemEntity

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        string Title { get; set; }
        /// <summary>
        /// Gets or sets the author user.
        /// </summary>
        /// <value>The author user.</value>
        IUserEntity AuthorEntity { get; set; }
        /// <summary>
        /// Gets or sets the editor user.
        /// </summary>
        /// <value>The editor user.</value>
        IUserEntity EditorEntity { get; set; }
        /// <summary>
        /// Gets or sets the name of the list.
        /// </summary>
        /// <value>The name of the list.</value>
        string ListName { get; set; }
        /// <summary>
        /// Gets or sets the folder path.
        /// </summary>
        /// <value>The folder path.</value>
        string FolderPath { get; set; }
        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        string Version { get; set; }
        /// <summary>
        /// Gets or sets the previous version.
        /// </summary>
        /// <value>The previous version.</value>
        string PreviousVersion { get; set; }

        /// <summary>
        /// When true, Permissions holds the item's own entries.
        /// </summary>
        bool HasUniquePermissions { get; set; }

        /// <summary>
        /// Null means the value is unknown or not loaded.
        /// </summary>
        bool? Customized { get; set; }

        string SourcePath { get; set; }

        string PlatformRelativePath { get; set; }

        /// <summary>
        /// File, Folder or ListItem.
        /// </summary>
        ListItemEntityType Type { get; set; }

        IPermissionEntity[] Permissions { get; set; }

        IAttachmentEntity[] Attachments { get; set; }

        IMetadataEntity[] Metadata { get; set; }

        bool UseColumnMatching { get; set; }

        IPropertyBagEntity PropertyBag { get; set; }

        /// <summary>
        /// The user who has checked out this item.
        /// </summary>
        IUserEntity CheckOutUser { get; set; }

        /// <summary>
        /// Fields used to match this item against existing items.
        /// </summary>
        IMetadataEntity[] MatchFields { get; set; }
        bool MatchCreatedTime { get; set; }
        IListItemEntity[] Folders { get; set; }

        #endregion
    }
}
