namespace Brabefen.Entities
{
    /// <summary>
    /// The entity at the root of a repository (for SharePoint, a web application): the owner of
    /// system map families and the entity a connection is created for.
    /// </summary>
    public interface IRepositoryEntity : IEntity
    {
    }
}
