using System;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.Entities;
using Brabefen.Connections;
using Microsoft.SharePoint;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.EntityOperations.SOM
{
    /// <summary>
    /// Thin wrapper: every operation forwards to Lorvevex.Replicator.Utilities.FileHelpers, so
    /// behaviour changes belong in that helper rather than here.
    /// </summary>
    public class FileOperations : ListItemOperations
    {
        #region Constructors

        public FileOperations()
            : base()
        {
        }

        public FileOperations(IEntityOperationHost OperationHost)
          : base(OperationHost)
        {
        }

        #endregion

        #region Methods

        #region Publish/Checkin/Checkout

        public void CheckIn(ReplicatorListItemEntity OldEntity, ReplicatorListItemEntity NewEntity, ReplicatorListItemEntity TargetEntity)
        {
            // This instance goes along with the old, new and target versions, so the helper has
            // access to these operations.
            Lorvevex.Replicator.Utilities.FileHelpers.CheckIn(this, OldEntity, NewEntity, TargetEntity);
        }

        public void UndoCheckout(ReplicatorListItemEntity Entity)
        {
            // Unlike the other forwards, this instance is not passed; the helper works from the
            // entity alone.
            Lorvevex.Replicator.Utilities.FileHelpers.UndoCheckout(Entity);
        }

        public void CheckOut(ReplicatorListItemEntity OldEntity, ReplicatorListItemEntity Entity, bool ForceCheckout)
        {
            Lorvevex.Replicator.Utilities.FileHelpers.CheckOut(this, OldEntity, Entity, ForceCheckout);
        }

        public void Publish(ReplicatorListItemEntity ListItemEntity, int FileLevel)
        {
            Lorvevex.Replicator.Utilities.FileHelpers.Publish(this, ListItemEntity, FileLevel);
        }

        #endregion

        #region File Ops Methods (Trimmed down)

        /// <summary>
        /// Populates an EntityBase object with a specific fill level.
        /// </summary>
        /// <param name="Entity">Object to populate.</param>
        /// <param name="FillLevel">Indicates how much to populate the object.</param>
        /// <param name="EntityCustomFillLevelFlag">Determines (optionally) the custom options for a specific FillLevel.</param>
        /// <param name="AdditionalData">Additional information passed to the method to aid in populating the object.</param>
        public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
        {
            // This override never calls base.FillEntity, so fill logic from ListItemOperations
            // runs only if FileHelpers invokes it.
            Lorvevex.Replicator.Utilities.FileHelpers.FillEntity(this, Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);
        }

        /// <summary>
        /// Checks the specified target entity for a conflict with the old entity.
        /// </summary>
        /// <param name="EventId">ReplicationEvent Id</param>
        /// <param name="OldEntity">Pre-change version of an entity.</param>
        /// <param name="NewEntity">Post-change version of an entity.</param>
        /// <param name="ParentEntity">Parent entity of NewEntity.</param>
        /// <param name="Entity">Target entity (i.e. the one that will be changed).</param>
        /// <returns>
        /// True, when a conflict was found.
        /// </returns>
        public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
        {
            // As with FillEntity, the base conflict check is bypassed; the helper's result is
            // returned as is, true meaning a conflict.
            return Lorvevex.Replicator.Utilities.FileHelpers.CheckForConflict(this, EventId, OldEntity, NewEntity, ParentEntity, Entity);
        }

        override public void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
        {
            // The base cascade is bypassed too; ForceAdd, QueueSetName and ClassificationId reach
            // the helper unchanged.
            Lorvevex.Replicator.Utilities.FileHelpers.CascadeEntity(this, EventId, OldEntity, NewEntity, TargetEntity, ForceAdd, QueueSetName, ClassificationId);
        }
        #endregion

        #endregion
    }
}
