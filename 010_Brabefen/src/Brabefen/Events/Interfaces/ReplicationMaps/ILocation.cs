using System;

namespace Brabefen.Events.Interfaces.ReplicationMaps
{
    /// <summary>
    /// One place (farm, connection, repository) that takes part in a replication map, and the
    /// direction in which it does.
    /// </summary>
    public interface ILocation
    {
        Guid FarmId { get; set; }

        Guid ConnectionId { get; set; }

        string RepositoryId { get; set; }

        string RepositoryUrl { get; set; }

        bool Enabled { get; set; }

        Direction Direction { get; set; }
    }
}
