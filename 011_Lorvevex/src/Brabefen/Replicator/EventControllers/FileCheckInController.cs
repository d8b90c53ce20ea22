/*
 * Replays a file check-in, or an undo of a checkout, onto the target list item. ExtractEntities
 * marks an undo with a controller hint when the event's source data holds the UNDO marker. Apply
 * reads that hint to choose between undoing the checkout and checking in. Either path cascades the
 * event onward when the event asks for it and the package is not adaptive, and nothing happens
 * when no target item was found.
 */
using Brabefen.EntityOperations.SOM;
using Brabefen.Entities;
using Lorvevex.Replicator;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;

namespace Brabefen.Replicator.EventControllers
{
	class FileCheckInController: FileCheckOutController
	{
		internal const string UndoCheckoutHint = "UndoCheckoutHint";
		private const string UNDO = "UNDO";

		public override void ExtractEntities()
		{
			base.ExtractEntities();
			ListItemEvent listItemEvent = (ListItemEvent)this.Event.SharePointEvent;
			// The hint set here is what Apply checks later, so ExtractEntities has to run before
			// Apply for an undo to be replayed as an undo rather than as a check-in.
			if (listItemEvent.SourceData == UNDO)
			{
				this.ControllerEvent.ControllerHints[UndoCheckoutHint] = true;
			}
		}

		public override void Apply(ReplicationQueueItem QueueItem)
		{
			if (this.TargetListItemEntity != null)
			{
				FileOperations fileOperations = ((FileOperations)this.EntityOperations);
				// This literal must match UndoCheckoutHint; if the two drift apart, undo events
				// fall through to CheckIn.
				if (this.ControllerEvent.ControllerHints.Contains("UndoCheckoutHint"))
				{
					fileOperations.UndoCheckout(this.TargetListItemEntity);
					if (this.Event.CascadeEvent && !this.Event.ReplicationPackage.Adaptive)
					{
						// Stamping the target with UNDO before cascading sends on the same marker
						// that ExtractEntities tests for.
						this.TargetListItemEntity.SourceData = UNDO;
						this.EntityOperations.CascadeEntity(this.Event.EventType,
							this.OldListItemEntity,
							this.NewListItemEntity,
							this.TargetListItemEntity,
							this.Event.ForceAdd,
							this.Event.QueueSetName,
							this.Event.ReplicationPackage.Classification.InternalId);
					}
					// Returning here keeps an undo from also running CheckIn.
					return;
				}
				fileOperations.CheckIn(OldListItemEntity, NewListItemEntity, TargetListItemEntity);
				if (this.Event.CascadeEvent && !this.Event.ReplicationPackage.Adaptive)
				{
					this.EntityOperations.CascadeEntity(this.Event.EventType,
						this.OldListItemEntity,
						this.NewListItemEntity,
						this.TargetListItemEntity,
						this.Event.ForceAdd,
						this.Event.QueueSetName,
						this.Event.ReplicationPackage.Classification.InternalId);
				}
			}
		}
	}
}
