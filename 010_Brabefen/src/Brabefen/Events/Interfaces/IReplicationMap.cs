using System;

namespace Brabefen.Events.Interfaces
{
    /// <summary>
    /// A replication map as hosts and connections see it: which family it belongs to and whether
    /// it is on.
    /// </summary>
    public interface IReplicationMap
    {
        Guid ID { get; }

        string Name { get; }

        bool Enabled { get; }

        Guid FamilyId { get; }
    }
}
