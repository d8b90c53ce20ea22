namespace Brabefen.Connections
{
    /// <summary>
    /// Something a connection holds for an entity, such as the database that stores it.
    /// <see cref="IConnection.FetchConnectionArtifactForEntity"/> hands it out; callers cast it to
    /// the kind they need.
    /// </summary>
    public interface IConnectionArtifact
    {
    }
}
