/*
 * List entity contract extending IEntity with title, template and folder data, plus typed
 * collections of fields, content types and permissions.
 */
using System;

namespace Brabefen.Entities
{
    public interface IListEntity : IEntity
    {
        #region Properties

        string Title { get; set; }

        Guid FeatureTemplateId { get; set; }

        string Description { get; set; }

        int ListTemplateType { get; set; }

        string DocumentTemplateType { get; set; }

        string RootFolderName { get; set; }

        IMetadataEntity[] Fields { get; set; }

        IContentTypeEntity[] ContentTypes { get; set; }

        bool HasUniquePermissions { get; set; }

        IPermissionEntity[] Permissions { get; set; }

        /// <summary>
        /// The root folder as an entity, beside the plain RootFolderName string.
        /// </summary>
        IFolderEntity RootFolder { get; set; }

        #endregion
    }
}
