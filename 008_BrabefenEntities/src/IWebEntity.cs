/*
 * Web entity contract extending IEntity with URLs, template, locale, version and permission
 * settings, plus associated groups, content author and editor, and its lists. Every boolean
 * setting here is nullable, so null is a third state distinct from false.
 */
using System;

namespace Brabefen.Entities
{
    public interface IWebEntity : IEntity
    {
        #region Properties

        string ServerRelativeUrl { get; set; }
        string ParentRelativeUrl { get; set; }
        string SiteRelativeUrl { get; set; }
        string Template { get; set; }
        string SiteTemplateFileName { get; set; }
        /// <summary>
        /// Non-nullable, unlike LCID and Language below.
        /// </summary>
        uint SiteTemplateFileNameLCID { get; set; }
        string Description { get; set; }
        uint? LCID { get; set; }
        uint? Language { get; set; }
        string Title { get; set; }
        string Theme { get; set; }
        bool? UIVersionConfigurationEnabled { get; set; }
        Guid[] Features { get; set; }
        int? UIVersion { get; set; }
        bool? HasUniquePermissions { get; set; }
        bool? HasUniguePermissionLevels { get; set; }
        DateTime ModifiedTime { get; set; }
        bool? InheritNavigation { get; set; }

        IGroupEntity[] AssociatedGroups { get; set; }
        bool? AllowAddOfMissingAssociatedGroups { get; set; }

        IUserEntity ContentAuthor { get; set; }
        IUserEntity ContentEditor { get; set; }
        DateTime ContentModifiedTime { get; set; }

        IListEntity[] Lists { get; set; }
        /// <summary>
        /// Untyped handle to an underlying platform object, as in the other entity interfaces.
        /// </summary>
        object PlatformEntity { get; set; }
        #endregion
    }
}
