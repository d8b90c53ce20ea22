/*
 * Replicates a change to a workflow that is running on a list item. FindTargetEntity binds the
 * target workflow-instance entity to a live SharePoint workflow and stores it on the target as
 * PlatformEntity. Apply then passes the old entity, the target and the target's parent to
 * ListItemWorkflowInstanceOperations.ModifyWorkFlow. Subclasses such as the delete controller read
 * the PlatformEntity chosen here, so FindTargetEntity has to run before Apply.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator;
using Brabefen.Connections.SOM;
using Brabefen.EntityOperations.SOM;

using Lorvevex.Replicator;

namespace Brabefen.Replicator.EventControllers
{
    class ListItemWorkflowInstanceModifyController : ListItemWorkflowInstanceController
    {
        #region Public Methods
        public override void Apply(ReplicationQueueItem QueueItem)
        {
            // With no target entity, nothing is modified or cascaded.
            if (this.ControllerEvent.TargetEntity != null)
            {
                ListItemWorkflowInstanceEntity n_item = (ListItemWorkflowInstanceEntity)this.ControllerEvent.TargetEntity;

                //Modify                                
                ListItemWorkflowInstanceOperations wio = (ListItemWorkflowInstanceOperations)this.EntityOperations;
                wio.ModifyWorkFlow(this.ControllerEvent.OldEntity, n_item, n_item.ParentEntity);
                // Adaptive packages skip the cascade. Otherwise the event is cascaded with the
                // internal ID of the package classification.
                if (!this.Event.ReplicationPackage.Adaptive)
                    this.EntityOperations.CascadeEntity(this.Event.EventType, this.ControllerEvent.OldEntity, this.ControllerEvent.NewEntity, n_item, this.Event.ForceAdd, this.Event.QueueSetName, this.Event.ReplicationPackage.Classification.InternalId);
            }
        }

        #endregion

        #region Overrides


        public override void FindTargetEntity(bool ThrowExceptionIfMissing)
        {
            // The base call is expected to fill TargetEntity, which the lines below dereference.
            base.FindTargetEntity(ThrowExceptionIfMissing);

            SPWorkflow spw = null;
            ListItemWorkflowInstanceEntity o_item = null;
            // If the old entity is of another type, o_item stays null, no search runs, and the
            // target ends up bound to a null workflow.
            if (this.ControllerEvent.OldEntity is ListItemWorkflowInstanceEntity)
                o_item = (ListItemWorkflowInstanceEntity)this.ControllerEvent.OldEntity;

            // Any failure while reading the item or its workflows is swallowed, which leaves spw
            // null instead of failing the event.
            try
            {
                SPListItem li = (this.ControllerEvent.TargetEntity.ParentEntity as ReplicatorListItemEntity).GetSPListItem();
                //SCDEV-504- Find Active Workflows for the item, which are not completed
                if (o_item != null && li != null)
                {
                    SPWorkflowCollection spw_all = this.ParentList.ParentWeb.GetSPWeb().Site.WorkflowManager.GetItemActiveWorkflows(li);
                    // The first active workflow that is not completed and whose association name
                    // equals the old entity's WorkflowAssociationName wins. For example, two
                    // running instances of the same association yield only the one enumerated
                    // first.
                    foreach (SPWorkflow item in spw_all)
                    {
                        if (item.ParentAssociation.Name == o_item.WorkflowAssociationName && item.IsCompleted == false)
                        {
                            spw = item;
                            break;
                        }
                    }
                }
            }
            catch { }
            (this.ControllerEvent.TargetEntity as ListItemWorkflowInstanceEntity).SetSPWorkflow(this.ParentList.ParentWeb.ParentSite, this.ParentList.ParentWeb, spw);
            (this.ControllerEvent.TargetEntity as ListItemWorkflowInstanceEntity).PlatformEntity = spw;
        }        
        
        #endregion
    }
}
