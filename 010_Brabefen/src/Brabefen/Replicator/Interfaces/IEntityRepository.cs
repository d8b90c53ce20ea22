using Brabefen.Entities;
using System;
using System.Collections.Generic;

namespace Brabefen.Replicator.Interfaces
{
    /// <summary>
    /// Defines a set of operations for reading and writing array of <see cref="IEntity"/>.
    /// </summary>
    public interface IEntityRepository : IDisposable
    {
        /// <summary>
        /// Gets <see cref="Guid"/> of <see cref="IEntity"/> referenced by the specified FQN.
        /// </summary>
        /// <param name="FullName">FQN of entity to search for.</param>
        /// <returns><see cref="Guid"/> of specified entity or empty guid if no entity under specified FQN exist.</returns>
        Guid GetClassId(string FullName);

        /// <summary>
        /// Gets specified persisted entity. if it do not exist return null
        /// </summary>
        /// <param name="EntityId">Identifier of entity or entity collection.</param>
        /// <param name="ParentId">Identifier of parent object. Critical for store in file database where each entity or entity collection is only directory.</param>
        /// <returns>The specified entity or null</returns>
        IEntity GetEntity(string EntityId, string ParentId);

        /// <summary>
        /// Gets all entities of specified class.
        /// </summary>
        /// <param name="ClassId">Identifier of entity class. See <see cref="GetClassId"/> to see how to obtain.</param>
        /// <returns>List of entities of the same class</returns>
        IEnumerable<IEntity> GetEntitiesByClassId(Guid ClassId);

        /// <summary>
        /// Gets all entities which are children specified parent entity.
        /// </summary>
        /// <param name="ParentId">Identifier of parent entity</param>
        /// <returns>List of children entities of the specified parent or null.</returns>
        List<IEntity> GetEntitiesByParentId(string ParentId);

        /// <summary>
        /// Gets all entities which are children of specified parent and are of specified class.
        /// </summary>
        /// <param name="ParentId">Identifier of parent entity.</param>
        /// <param name="ClassId">Identifier of target collection class</param>
        /// <returns>List of entities by the same parent and the same class or null</returns>
        List<IEntity> GetEntitiesByParentIdAndClassId(string ParentId, Guid ClassId);

        /// <summary>
        /// Stores or override specified entity. The specified entity or collection will be child of specified parent
        /// </summary>
        /// <param name="NewEntity">Entity or collection of entities which shall be persisted.</param>
        /// <param name="ParentId">Identifier of parent collection which specified entity or entity collection will be child of. This parameter is requiered since entity can be placed within collection object or entity is root object of type with collection support.</param>
        void PutEntity(IEntity NewEntity, string ParentId);

        /// <summary>
        /// Removes specified entity from store.
        /// </summary>
        /// <param name="EntityId">Identifier of entity to remove</param>
        /// <param name="ParentId">Parent identifier of entity to remove</param>
        void RemoveEntity(string EntityId, string ParentId);

        /// <summary>
        /// Removes all children of specified parent including grandsons and so on in recursive matter.
        /// </summary>
        /// <param name="ParentId">Identifier of parent collection.</param>
        void RemoveEntitiesByParentId(string ParentId);
    }
}
