/*
 * Entry of IContentTypeEntity.MetadataLinks, with display, requirement and XML settings plus the
 * linked field's title and internal name.
 */
namespace Brabefen.Entities
{
    public interface IMetadataLinkEntity : IEntity
    {
        string Title { get; set; }

        string DisplayName { get; set; }

        bool Required { get; set; }

        bool Hidden { get; set; }

        string Customization { get; set; }

        bool ReadOnly { get; set; }

        string Xml { get; set; }
        
        string FieldTitle { get; set; }

        string FieldInternalName { get; set; }

    }
}
