using System;

namespace Brabefen.Replicator.Interfaces
{
    /// <summary>
    /// Interface defining the required properties and methods necessary for a IReplicationGroup object.
    /// </summary>
    public interface IReplicationGroup
    {
        /// <summary>
        /// Removes the group itself, which map families reference through
        /// IReplicationMapFamily.ReplicationGroup.
        /// </summary>
        void Delete();

        /// <summary>
        /// Gets the ID of the ReplicationGroup.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Gets or sets the Name of the ReplicationGroup.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets the flag to allow custom bindings within the group.
        /// </summary>
        bool AllowCustomBinding { get; set; }

        /// <summary>
        /// Gets or sets the flag to auto enable two way replication within the group.
        /// </summary>
        bool AutoEnableTwoWay { get; set; }

        /// <summary>
        /// Gets or sets the flag to auto add new connections to the group.
        /// </summary>
        bool AutoAddNewConnections { get; set; }

        /// <summary>
        /// Read-only, unlike the other flags here, so callers cannot set it and its value is left
        /// to the implementation.
        /// </summary>
        bool ContainsLegacyConnection { get; }
    }
}
