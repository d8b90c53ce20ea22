/*
 * Handles a permission deletion event for replication. ExtractEntities takes the old entity from
 * the captured SharePoint event and, for packaged events only, the new entity as well. It then
 * fills both and sets the event description. Apply then updates or deletes the target entity and
 * may cascade the change. Apply reads TargetEntity, which this class only reassigns and never
 * looks up, so it must already be set before Apply runs.
 */
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using System.Data;

namespace Brabefen.Replicator.EventControllers
{
	internal class PermissionDeleteController : ReplicatorEventController
	{
		#region Event Processing Methods

		public override void ExtractEntities()
		{
			if (EntityOperations == null)
				ReplicatorException.ThrowException(ResourceText.GetString("MISSING_ENTITY_OPERATIONS", new object[] { base.ControllerEvent.EventType }), false);

			base.ControllerEvent.SourceData = base.Event.SharePointEvent.SourceData;

			bool iRetrieveOldEntityFilled = false;
			bool iRetrieveNewEntityFilled = false;
			base.ControllerEvent.OldEntity = base.Event.SharePointEvent.RetrieveOldEntity(this, out iRetrieveOldEntityFilled);
			// Events that are not packaged stop here with only OldEntity set, so the error
			// marking, fills and description override below do not run for them.
			if (!base.ControllerEvent.IsPackaged)
				return;

			base.ControllerEvent.NewEntity = base.Event.SharePointEvent.RetrieveNewEntity(this, base.ControllerEvent.OldEntity, out iRetrieveNewEntityFilled);

			// A missing old entity is recorded as an error on the event rather than thrown, and
			// processing continues into the null-guarded steps below.
			if (this.ControllerEvent.OldEntity == null)
			{
				string iMessage = string.Empty;
				string iDescription = base.Event.SharePointEvent.Description;

				if (this.ControllerEvent.OldEntity == null)
				{
					iMessage = ResourceText.GetString("MISSING_OLD_ENTITY");
				}
				else
				{
					iDescription = this.ControllerEvent.OldEntity.EntityName;
				}

				base.ControllerEvent.MarkError(iMessage, true, Brabefen.Replicator.Interfaces.ReplicationDirection.Outbound);
			}

			// The out flags from the retrieve calls tell whether the entity came back already
			// filled; only unfilled ones are filled here, the old one with full content and the
			// new one with ContentEntityFillLevel.None.
			if (base.ControllerEvent.OldEntity != null && !iRetrieveOldEntityFilled)
				EntityOperations.FillEntity(base.ControllerEvent.OldEntity, EntityFillLevel.Contents, ContentEntityFillLevel.Full, string.Empty);

			if (base.ControllerEvent.NewEntity != null && !iRetrieveNewEntityFilled)
				EntityOperations.FillEntity(base.ControllerEvent.NewEntity, EntityFillLevel.Contents, ContentEntityFillLevel.None, string.Empty);

			// The description prefers the new entity and falls back to the old one; if both are
			// null the event keeps its current description.
			if (base.ControllerEvent.NewEntity != null)
				base.Event.overrideDescription(EntityOperations.GenerateEntityDescription(base.ControllerEvent.NewEntity));
			else if (base.ControllerEvent.OldEntity != null)
				base.Event.overrideDescription(EntityOperations.GenerateEntityDescription(base.ControllerEvent.OldEntity));
		}

		public override void Apply(ReplicationQueueItem QueueItem)
		{
			// A non-null NewEntity means the change is applied as an update, which happens only
			// when a target exists; otherwise the permission is deleted from the target.
			if (base.ControllerEvent.NewEntity != null)
			{
				if (base.ControllerEvent.TargetEntity != null)
					base.ControllerEvent.TargetEntity = EntityOperations.UpdateEntity(base.ControllerEvent.OldEntity, base.ControllerEvent.NewEntity, base.ControllerEvent.TargetEntity, false);
			}
			else
			{
				// With nothing to delete, the event gets a warning and returns before the cascade
				// step.
				if (base.ControllerEvent.TargetEntity == null)
				{
					Event.MarkWarning(ResourceText.GetString("USER_DNE"));
					return;
				}

				EntityOperations.DeleteEntity(base.ControllerEvent.OldEntity, base.ControllerEvent.TargetEntity);
			}

			// Cascading is skipped for adaptive packages, for events not flagged to cascade, and
			// whenever no target exists, including an update that had no target.
			if (base.ControllerEvent.TargetEntity != null && base.Event.CascadeEvent && !base.Event.ReplicationPackage.Adaptive)
				EntityOperations.CascadeEntity(base.Event.EventType, base.ControllerEvent.OldEntity, base.ControllerEvent.NewEntity, base.ControllerEvent.TargetEntity, base.Event.ForceAdd, Event.QueueSetName, Event.ReplicationPackage.Classification.InternalId);
		}

		#endregion
	}
}
