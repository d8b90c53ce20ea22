/*
 * Name and content type id pair that does not extend IEntity.
 */
namespace Brabefen.Entities
{
    public interface IDefaultDocumentEntity
    {
        string Name { get; set; }
        string ContentTypeId { get; set; }
    }
}
