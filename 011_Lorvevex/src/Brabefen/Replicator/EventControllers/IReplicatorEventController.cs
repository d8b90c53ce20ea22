/*
 * Contract for an object that carries one replication package event through validation, entity
 * extraction, conflict checking, locking and application. Its properties hold the state that these
 * steps share: the event, the replicator, the operation host, the entity operations, the mapper
 * and the current queue item.
 */
using System;
using Brabefen.Connections;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.Utilities;
using Brabefen.EntityOperations.Interfaces;
using Brabefen.Replicator.EntityMappers;

namespace Brabefen.Replicator.EventControllers
{
    public interface IReplicatorEventController
    {
        ReplicationPackageEvent Event { get; set; }
        Lorvevex.Replicator.Replicator Replicator { get; set; }
        IEntityOperationHost OperationHost { get; set; }
        IEntityOperation EntityOperations { get; set; }

        string EntityMapperTypeName { get; set; }
        IEntityMapper EntityMapper { get; set; }

        ReplicationQueueItem CurrentQueueItem { get; set; }

        void PreProcessValidateEvent();
        void ValidateEvent();
        void ExtractEntities();

        void PostSerializeEvent(PackageConnection Connection);

        void QueueAdditionalEvents();

        void PrepareEntities();

        /// <summary>
        /// The two flags let the caller choose whether a missing existing entity throws and whether
        /// a user context is set during preprocessing.
        /// </summary>
        void PreProcessEvent(PublishServer PublishServer, ReplicationQueueItem QueueItem, Boolean ThrowExceptionIfExistingMissing, Boolean SetUserContext);

        void SetParentContext(IConnection Connection, IEntity ParentContainer);

        bool SetUserContext();

        void SetItemOwner();

        void SaveItems();

        void FindParent();

        void FindTargetEntity(Boolean ThrowExceptionIfMissing);

        void ProcessConflict(ReplicationQueueItem QueueItem);
        ConflictResult CheckForConflict(ReplicationQueueItem QueueItem);

        /// <summary>
        /// A false result comes with Reason set as an out value that explains the refusal.
        /// </summary>
        bool PreApplyCheck(ReplicationQueueItem QueueItem, out string Reason);

        void Lock(Boolean IgnoreEvent);

        void Apply(ReplicationQueueItem QueueItem);

        void Unlock();

        void PrepareForRetry(ReplicationQueueItem QueueItem);
    }
}
