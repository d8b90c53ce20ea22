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

        /// <summary>
        /// The family the map is linked to on this publish server (a concrete family may reside
        /// under another id).
        /// </summary>
        Guid LocalFamilyId { get; }

        /// <summary>
        /// The repository id of the entity the map is anchored to.
        /// </summary>
        string AnchorRepositoryId { get; }

        /// <summary>
        /// The entity the map is anchored to.
        /// </summary>
        Brabefen.Entities.IEntity MapOwner { get; }

        /// <summary>
        /// The path of the container the map is anchored to.
        /// </summary>
        string ContainerPath { get; }

        /// <summary>
        /// Whether the map replicates everything below its anchor.
        /// </summary>
        bool FullReplication { get; set; }

        /// <summary>
        /// Whether the map has the event selected.
        /// </summary>
        bool ContainsEvent(Guid EventGroupId, int EventTypeId);
    }
}
