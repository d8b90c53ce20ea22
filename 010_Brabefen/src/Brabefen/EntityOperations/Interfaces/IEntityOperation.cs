using System;
using Brabefen.Connections;
using Brabefen.Entities;

namespace Brabefen.EntityOperations.Interfaces
{
    /// <summary>
    /// The operations on one kind of entity: fill it from the platform, find, create, update and
    /// delete it, lock it against echo events, check for conflicts and cascade child events.
    /// </summary>
    public interface IEntityOperation
    {
        IEntityOperationHost OperationHost { get; set; }

        void FillEntity(IEntity Entity, EntityFillLevel FillLevel);

        void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData);

        IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity);

        bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity);

        void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded);

        IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity);

        IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew);

        void DeleteEntity(IEntity OldEntity, IEntity TargetEntity);

        void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId);

        string GenerateEntityDescription(IEntity Entity);
    }
}
