/*
 * Handles clear-container events. ExtractEntities restores the old entity from the SharePoint
 * event and fills its IDs. FindTargetEntity always demands a target, and Apply clears that target
 * through the entity operations and may cascade the event. Missing entity operations, a missing
 * old entity or target, and entity operations that do not implement IClearEntityOperation are each
 * reported through ReplicatorException.ThrowException or MarkError.
 */
using Brabefen.Connections.SOM;
using Brabefen.EntityOperations.Interfaces;
using Brabefen.Entities;
using Brabefen.Events;
using Brabefen.Replicator.Interfaces;
using ReplicatorConnection = Brabefen.Connections.Replicator.Connection;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using ReplicationDirection = Brabefen.Replicator.Interfaces.ReplicationDirection;

namespace Brabefen.Replicator.EventControllers
{
	internal class ReplicatorClearContainerEventController : ReplicatorEventController
	{
		public override void ExtractEntities()
		{
			if (this.EntityOperations == null) 
            {
				ReplicatorException.ThrowException(ResourceText.GetString("MISSING_ENTITY_OPERATIONS", new object[] { 
                    this.ControllerEvent.EventType
                }), false);
			}
			this.ControllerEvent.SourceData = this.Event.SharePointEvent.SourceData;
			bool storageFileWasDetected;
			// RetrieveOldEntity also reports whether a stored file supplied the entity. A stored
			// copy skips the ID fill below and only refreshes the event's description.
			this.ControllerEvent.OldEntity = this.Event.SharePointEvent.RetrieveOldEntity(this, out storageFileWasDetected);
			if (this.ControllerEvent.OldEntity == null)
			{
				string markErrorMessage = string.Empty;
				string description = this.Event.SharePointEvent.Description;
				if (this.ControllerEvent.OldEntity == null)
				{
					markErrorMessage = ResourceText.GetString("MISSING_OLD_ENTITY");
				}
				else
				{
					description = this.ControllerEvent.OldEntity.EntityName;
				}
				// A missing old entity is marked as an outbound error with the missing-old-entity
				// text; the fill steps below are then skipped.
				this.ControllerEvent.MarkError(markErrorMessage, true, ReplicationDirection.Outbound);
			}
			if ((this.ControllerEvent.OldEntity != null) && !storageFileWasDetected)
			{
				this.EntityOperations.FillEntity(this.ControllerEvent.OldEntity, Brabefen.Entities.EntityFillLevel.Ids, 
												 Brabefen.Entities.ContentEntityFillLevel.None, string.Empty);
			}
			else if (this.ControllerEvent.OldEntity != null)
			{
				this.Event.overrideDescription(this.EntityOperations.GenerateEntityDescription(this.ControllerEvent.OldEntity));
			}
		}

		public override void FindTargetEntity(bool ThrowExceptionIfMissing)
		{
			// Passes true whatever the caller asked, so a missing target is always treated as an
			// error here.
			base.FindTargetEntity(true);
		}

		public override void Apply(Lorvevex.Replicator.ReplicationQueueItem QueueItem)
		{
			if (this.ControllerEvent.TargetEntity == null)
			{
				ReplicatorException.ThrowException(ResourceText.GetString("CONTROLLER_MISSING_NEEDED_ENTITIES", new object[] { "Target" }), false);
			}
			if (this.ControllerEvent.TargetEntity != null)
			{
				if (!(this.EntityOperations is IClearEntityOperation))
				{
					ReplicatorException.ThrowException(ResourceText.GetString("CONTROLLER_ENTITY_OPERATIONS_NOT_CLEAR_OPERATIONS"), false);
				}
				// ClearEntity receives the old, new and target entities, and its return value
				// replaces the target, so the cascade below works on the cleared entity.
				this.ControllerEvent.TargetEntity = ((IClearEntityOperation)this.EntityOperations).ClearEntity(this.ControllerEvent.OldEntity, this.ControllerEvent.NewEntity,
																								   this.ControllerEvent.TargetEntity);
				// Cascading happens only for cascade events outside adaptive packages, tagged with
				// the package classification's internal ID.
				if (this.Event.CascadeEvent && !Event.ReplicationPackage.Adaptive)
				{
					this.EntityOperations.CascadeEntity(this.Event.EventType, this.ControllerEvent.OldEntity, this.ControllerEvent.NewEntity, this.ControllerEvent.TargetEntity, 
						this.Event.ForceAdd, this.Event.QueueSetName, this.Event.ReplicationPackage.Classification.InternalId);
				}
			}
		}
	}
}
