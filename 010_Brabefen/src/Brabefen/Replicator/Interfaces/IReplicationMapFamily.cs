using Brabefen.Entities;
using Brabefen.Events.Interfaces;
using System;
using System.Linq;

namespace Brabefen.Replicator.Interfaces
{
    /// <summary>
    /// An entity extending <see cref="Replicator.Interfaces.ReplicationMaps.IReplicationMapFamily"/>.
    /// </summary>
    public interface IReplicationMapFamily : Replicator.Interfaces.ReplicationMaps.IReplicationMapFamily, IEntity
    {
        /// <summary>
        /// Gets the Entity which owns this <see cref="IReplicationMapFamily"/>.
        /// </summary>
        IEntity MapFamilyOwner { get; }

        /// <summary>
        /// Gets or sets the <see cref="ReplicationGroup"/> which this <see cref="IReplicationMapFamily"/> belongs to.
        /// </summary>
        IReplicationGroup ReplicationGroup { get; set; }

        /// <summary>
        /// Gets or sets the ability to locally identify the <see cref="IReplicationMapFamily"/>
        /// </summary>
        Guid LocalFamilyId { get; set; }

        /// <summary>
        /// Settable after creation. IReplicationMapFamiliesCollection.Add takes a
        /// CreationConnectionId rather than this ID, so the two are supplied through different
        /// paths.
        /// </summary>
        Guid CreationWebApplicationId { get; set; }

        /// <summary>
        /// Also passed to IReplicationMapFamiliesCollection.Add when the family is created, and can
        /// still be changed afterwards through this setter, whereas MapFamilyOwner has no setter.
        /// </summary>
        MapFamilyType Type { get; set; }

        /// <summary>
        /// Kept as a string, like the RepositoryId and ParentRepositoryId passed to
        /// IPublishServer.AddEvent and the entity and parent IDs used by IEntityRepository, rather
        /// than as a Guid like the other IDs here.
        /// </summary>
        string AnchorRepositoryId { get; set; }

        /// <summary>
        /// Gets the status of the <see cref="IReplicationMapFamily"/>.  <see cref="IReplicationMapFamily"/> is seen as complete if IsComplete is true.
        /// </summary>
        string Status { get; }

        /// <summary>
        /// Gets the number of customized maps contained within this <see cref="IReplicationMapFamily"/>.
        /// </summary>
        int CustomizedMapCount { get; }

        /// <summary>
        /// Gets or Sets the maximum number of Events this <see cref="IReplicationMapFamily"/> is allowed to aquire at any one time.
        /// </summary>
        short MaxEventCount { get; set; }

        /// <summary>
        /// Updates the <see cref="IReplicationMapFamily"/> in the database.
        /// </summary>
        void Update();

        /// <summary>
        /// Retrievies an <see cref="IReplicationMap"/> which corresponds with the given <see cref="IEntity"/>.
        /// </summary>
        /// <param name="Entity">The entity to find the <see cref="IReplicationMap"/> for.</param>
        /// <returns>The <see cref="IReplicationMap"/> for the given <see cref="IEntity"/> or null if none is found.</returns>
        IReplicationMap GetMapForEntity(IEntity Entity, bool ThrowExceptionIfMissing);

        /// <summary>
        /// Adds an <see cref="IReplicationMap"/> to the <see cref="IReplicationMapFamily"/> which inherits from the given <see cref="IReplicationMap"/>.
        /// </summary>
        /// <param name="MapFamily">The <see cref="IReplicationMapFamily"/> to which the newly created <see cref="IReplicationMap"/> belongs to.</param>
        /// <param name="MapOwner">The owner of the <see cref="IReplicationMap"/>.</param>
        /// <param name="InheritanceMap">The <see cref="IReplicationMap"/> from which the newly created <see cref="IReplicationMap"/> inherits.</param>
        /// <returns>A newly created <see cref="IReplicationMap"/>.</returns>
        IReplicationMap AddMap(IReplicationMapFamily MapFamily, IEntity MapOwner, IReplicationMap InheritanceMap);
    }
}
