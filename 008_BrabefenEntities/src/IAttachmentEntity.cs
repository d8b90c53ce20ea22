/*
 * Attachment entity contract adding an ordinal, file size, key, and author and editor users to
 * IEntity.
 */
namespace Brabefen.Entities
{
    public interface IAttachmentEntity : IEntity
    {
        int Ordinal { get; set; }

        IUserEntity AuthorEntity { get; set; }

        IUserEntity EditorEntity { get; set; }

        long FileSize { get; set; }

        string Key { get; set; }

    }
}
