/*
 * Replays a file checkout onto the target list item. When the event cascades and the package is
 * not adaptive, it then passes the event on through CascadeEntity, and it does nothing when no
 * target item was found.
 */
using Lorvevex.Replicator.EventHandlers;
using Brabefen.EntityOperations.SOM;
using Brabefen.Entities;
using Microsoft.SharePoint;
using Lorvevex.Replicator;

namespace Brabefen.Replicator.EventControllers
{
	class FileCheckOutController: ListItemController
	{
		public override void Apply(ReplicationQueueItem QueueItem)
		{
			if (this.TargetListItemEntity != null)
			{
				FileOperations fileOperations = ((FileOperations)this.EntityOperations);
				// Only an event in UnappliedIgnoreConflict status asks CheckOut to apply with the
				// conflict option; every other status passes false.
				bool applyWithConflictOption = false;
				if (this.Event.Status == EventStatus.UnappliedIgnoreConflict)
				{
					applyWithConflictOption = true;
				}
				fileOperations.CheckOut(this.NewListItemEntity, this.TargetListItemEntity, applyWithConflictOption);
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
