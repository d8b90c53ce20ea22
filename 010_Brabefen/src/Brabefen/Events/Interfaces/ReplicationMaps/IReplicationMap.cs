using System.Collections.Generic;

namespace Brabefen.Events.Interfaces.ReplicationMaps
{
    /// <summary>
    /// A replication map with the locations that take part in it.
    /// </summary>
    public interface IReplicationMap : Brabefen.Events.Interfaces.IReplicationMap
    {
        List<ILocation> Locations { get; }
    }
}
