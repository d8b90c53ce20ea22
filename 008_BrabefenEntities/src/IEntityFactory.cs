namespace Brabefen.Entities
{
    /// <summary>
    /// This interface defines the set of functionalities for the factory
    /// object that is used to get instances of IEntityImplemenation objects
    /// </summary>
    public interface IEntityFactory
    {
        /// <summary>
        /// Creates an entity from a name; LoadXML receives this to build child entities.
        /// </summary>
        IEntity CreateEntity(string EntityName);
    }
}
