using System;

namespace Brabefen.Events.Interfaces.ReplicationMaps
{
    /// <summary>
    /// An event selected on a replication map, named by its event group and event id.
    /// </summary>
    public interface IReplicationMapEvent
    {
        Guid EventGroupID { get; }

        int EventID { get; }
    }
}
