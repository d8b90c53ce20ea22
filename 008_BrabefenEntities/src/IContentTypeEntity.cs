/*
 * Content type entity contract extending IEntity with identity, visibility, template and shared
 * column data. MetadataLinks holds IMetadataLinkEntity items and DefaultDocuments holds
 * IDefaultDocumentEntity items.
 */
using System;

namespace Brabefen.Entities
{
    public interface IContentTypeEntity: IEntity
    {
        string ContentTypeId { get; set; }
        string ParentName {get; set;}
        Guid FeatureId {get; set;}
        bool ReadOnly {get; set;}
        bool Hidden {get; set;}
        string Group { get; set;}
        string Description { get; set;}
        IMetadataLinkEntity[] MetadataLinks {get; set;}

        bool RequireClientRenderingOnNew { get; set; }
        string DocumentTemplateUrl { get; set; }

        string DocumentTemplateName { get; set; }
        
        /// <summary>
        /// Raw template bytes, held beside the template URL and name above.
        /// </summary>
        byte[] DocumentTemplate { get; set; }

        bool NewDocumentControlSet { get; set; }

        string NewDocumentControl { get; set; }

        string[] DocSetContentTypeIds { get; set; }

        string[] SharedColumns { get; set; }

        string[] SharedWelcomeColumns { get; set; }
        
        IDefaultDocumentEntity[] DefaultDocuments { get; set; }

        /// <summary>
        /// Unlike the other members, this is a method with no setter, and it returns untyped
        /// objects.
        /// </summary>
        object[] FieldLinks();

        object InfoPathTemplate { get; set; }

        object PlatformEntity { get; set; }
    }
}
