/*
 * Deletes a replicated workflow instance on a list item. FindTargetEntity is inherited from the
 * modify controller, so the target's PlatformEntity holds the matching running workflow or null.
 * Apply deletes only when a workflow was found and then cascades unless the package is adaptive.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

using Brabefen.Replicator.Entities;
using Brabefen.Replicator;
using Brabefen.Connections.SOM;
using Brabefen.EntityOperations.SOM;

using Lorvevex.Replicator;

namespace Brabefen.Replicator.EventControllers
{
    class WorkflowInstanceDeleteController : ListItemWorkflowInstanceModifyController
    {
        #region Overrides
        public override void Apply(ReplicationQueueItem QueueItem)
        {
            if (this.ControllerEvent.TargetEntity != null)
            {
                ListItemWorkflowInstanceEntity o_item = (ListItemWorkflowInstanceEntity)this.ControllerEvent.OldEntity;
                ListItemWorkflowInstanceEntity n_item = (ListItemWorkflowInstanceEntity)this.ControllerEvent.TargetEntity;

                // A null PlatformEntity means no running workflow with the old association name
                // was found, and the event does nothing.
                if (n_item.PlatformEntity != null)
                {
                    //delete 
                    ListItemWorkflowInstanceOperations wio = (ListItemWorkflowInstanceOperations)this.EntityOperations;
                    wio.DeleteWorkflow(n_item, n_item.ParentEntity);

                    // The old entity is passed in both the old and the new position of the cascade
                    // call.
                    if (!this.Event.ReplicationPackage.Adaptive)                                    
                        this.EntityOperations.CascadeEntity(this.Event.EventType, o_item, o_item, n_item, this.Event.ForceAdd, this.Event.QueueSetName, this.Event.ReplicationPackage.Classification.InternalId);
                }
            }
        }

        #endregion
    }
}
