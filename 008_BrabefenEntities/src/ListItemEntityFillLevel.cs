using System;

namespace Brabefen.Entities
{
    #region ListItemEntityFillLevel

    /// <summary>
    /// Defines the collections/fields that an <see cref="IListItemEntity">IEntity</see> instance has loaded.
    /// </summary>
    [Flags]
    public enum ListItemEntityFillLevel
    {
        /// <summary>
        /// No fields or collections loaded.
        /// </summary>
        None = 0,
        /// <summary>
        /// All fields and collections loaded.
        /// </summary>
        Full = 1,
        /// <summary>
        /// Flags; values add up, e.g. Permissions plus Metadata is 10.
        /// </summary>
        Permissions = 2,
        PropertyBag = 4,
        Metadata = 8,
        WorkflowData = 16,
        MeetingInstance = 32,
        Attachments = 64,
        Users = 128,
        /// <summary>
        /// 256 is left unused; WebParts is 512.
        /// </summary>
        WebParts = 512,
        AttachmentNoBytes = 1024,
        ChildrenIds = 2048,
        /// <summary>
        /// ChildrenIds and ChildrenFull may both be set.
        /// </summary>
        ChildrenFull = 4096
    }
    #endregion
}
