/*
 * Declares what a platform connection offers. It is set up from a connection string and finds
 * entities and replication maps by repository id, URL or containing entity. It queues events
 * against a map and answers for user remapping, user context and conflict text. Locks are set
 * under an owner id, the same id that Unlock(Guid) takes, and they carry the origin event's id,
 * capture time and connection name. LockPoint names the entity whose databases hold those locks.
 */
using System;
using System.Collections.Generic;
using Brabefen.Entities;
using Brabefen.Events.Interfaces;

namespace Brabefen.Connections
{
    /// <summary>
    /// A connection to a platform that holds entities: finds entities and replication maps, locks
    /// entities against echo events and queues events.
    /// </summary>
    public interface IConnection
    {
        Guid Id { get; }

        string PlatformName { get; }

        Version PlatformVersion { get; }

        string PlatformPath { get; }

        string RootContainerUrl { get; }

        IEntity RootContainerEntity { get; }

        IRepositoryEntity RepositoryEntity { get; }

        /// <summary>
        /// The entity whose databases take the locks set through <see cref="Lock"/>.
        /// </summary>
        IEntity LockPoint { get; set; }

        bool ReMapUserToContainerOwner { get; }

        bool ReMapUserLookup { get; }

        void InitializeFromConnectionString(string ConnectionString);

        IConnection FetchConnectionByURL(string URL, bool ThrowException);

        IEntity FetchEntityByRepositoryId(string RepositoryId, bool ThrowException);

        IEntity FetchEntityByURL(IEntity ParentContainter, string URL, LogicalContainerType ContainerType, bool ThrowException);

        IReplicationMap FetchMapByRepositoryId(string RepositoryId, Guid FamilyId, bool ThrowException);

        IReplicationMap FetchMapByEntityContainer(IEntity EventContainer, Guid FamilyId, bool ThrowException);

        /// <summary>
        /// Has the same arguments as the overload above, plus the excludeFolders flag. The shorter
        /// form gives the caller no say over that choice.
        /// </summary>
        IReplicationMap FetchMapByEntityContainer(IEntity EventContainer, Guid FamilyId, bool ThrowException, bool excludeFolders);

        IList<IReplicationMap> FetchMapsByEntityContainer(IEntity EventContainer);

        IConnectionArtifact FetchConnectionArtifactForEntity(IEntity Entity);

        /// <summary>
        /// EventGroup together with EventTypeId names the event as a pair, the same pair that
        /// IReplicationMap.ContainsEvent takes. Both the old and the new entity are passed, so the
        /// queued event can hold the state before and after the change.
        /// </summary>
        void AddEvent(IReplicationMap Map, IEntity OldEntity, IEntity Entity, Guid EventGroup, int EventTypeId, string SourceData, bool ForceAdd, string QueueSetName, Guid ClassificationId);

        void AddReplicatorSettings(IEntity Entity, IEntity ParentEntity);

        /// <summary>
        /// Replaces the user's domain and user name by the user mapping that the connection holds
        /// for it, if any.
        /// </summary>
        void RemapUser(IUserEntity UserEntity);

        /// <summary>
        /// OwnerId is the key that Unlock(Guid) later takes, so releasing a lock means passing the
        /// same id it was set under.
        /// </summary>
        void Lock(Guid OwnerId, Guid LocalFamilyId, Guid EventID, int EventTypeId, string RepositoryId, int ServerId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded, Guid OriginEventId, DateTime OriginEventCaptureTime, string OriginConnectionName, string QueueSetName);

        void Unlock(Guid OwnerId);

        IEvent RetrieveEvent(Guid EventID, string EventDatabaseName);

        bool SetUserContext(IEntity ParentContainer, IEntity Entity);

        /// <summary>
        /// The conflict message and the conflict email are built from the same five arguments,
        /// including the ConflictResult.
        /// </summary>
        string GenerateConflictMessage(IEntity NewEntity, IEntity Entity, IEntity ParentEntity, ConflictResult ConflictResult, string SourceLocation);

        string GenerateConflictEmail(IEntity NewEntity, IEntity Entity, IEntity ParentEntity, ConflictResult ConflictResult, string SourceLocation);

        void FillChildEntitiesForEntity(IEntityOperationHost OperationHost, IEntity Entity);

        void MatchEvents();

        void LookForChanges(IEntity ContentEntity, Guid FamilyId, DateTime ChangeStartDate);
    }
}
