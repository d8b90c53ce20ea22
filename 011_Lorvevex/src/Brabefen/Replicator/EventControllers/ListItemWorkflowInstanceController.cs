using System;

using SharePoint = Microsoft.SharePoint;

using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;

using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;
using Brabefen.Replicator.Utilities;

namespace Brabefen.Replicator.EventControllers
{
    /// <summary>
    /// The controller class that handles ListItem start workflow events.
    /// </summary>
    internal class ListItemWorkflowInstanceController : ListItemController
    {
        /// <summary>
        /// This method should extract entities that will be needed to forward the event. Should only
        /// use the SourceFilter and any entity needed to find the entities used for the third
        /// step of target entities.  All other work should be done at the FindTargets step.
        /// This function should not be called directly, but through the GetEntities method,
        /// since entities will only be extracted once.
        /// </summary>
        public override void ExtractEntities()
        {
            // The cast throws if the event is not a ListItemEvent, so the null check below only
            // covers a missing event; every later line dereferences spEvent regardless.
            ListItemEvent spEvent = (ListItemEvent)Event.SharePointEvent;

            if (spEvent != null)
            {
                this.ControllerEvent.SourceData = spEvent.SourceData;
            }

            ListItemWorkflowInstanceEntity oldWorkflow = new ListItemWorkflowInstanceEntity();
            ReplicatorListItemEntity listItem = new ReplicatorListItemEntity();
            listItem.ParentEntity = spEvent.SourceList;

            listItem.SetSPListItem(spEvent.SourceList, spEvent.SourceListItem);

            // A source item that no longer exists cannot be replicated, so the event is skipped
            // rather than failed and no old entity is recorded.
            if (listItem.GetSPListItem() == null)
            {
                this.Event.MarkSystemSkipped(ResourceText.GetString("LIST_ITEM_DNE"));
                return;
            }

            // The workflow instance is identified by the event's item GUID and hangs under the
            // list item so that later lookups can walk back to the item and its list.
            oldWorkflow.EntityId  = spEvent.ItemGuid;
            oldWorkflow.ParentEntity = listItem;

            ListItemOperations lio = new ListItemOperations();
            lio.OperationHost = EntityOperations.OperationHost;
            lio.FillEntity(listItem, EntityFillLevel.Ids, ContentEntityFillLevel.None, string.Empty);

            // Add events fill the instance down to its workflow definition, while every other
            // event type fills only its content type.
            if (this.ControllerReplicatorEvent.EventType == (int)ListItemEvent.Events.ListItemWorkflowInstanceAdd)
                EntityOperations.FillEntity(oldWorkflow, EntityFillLevel.Contents, ListItemWorkflowInstanceOperations.WorkflowInstanceEntityFillLevel.New, string.Empty);
            else
                EntityOperations.FillEntity(oldWorkflow, EntityFillLevel.Contents, ListItemWorkflowInstanceOperations.WorkflowInstanceEntityFillLevel.Modifications, string.Empty);

            // FindParent and Apply cast this back to ListItemWorkflowInstanceEntity, so it must
            // stay that type.
            this.ControllerReplicatorEvent.OldEntity = oldWorkflow;

            if (this.ControllerReplicatorEvent.OldEntity != null)
            {
                //since the FillEntity function already checks the entity id exists, set this here to save a tiny bit of time
                this.Event.overrideDescription(EntityOperations.GenerateEntityDescription(this.ControllerReplicatorEvent.OldEntity));
            }
        }

        /// <summary>
        /// This method should find the related parent entities and store them to be forwarded.  Should
        /// only use the SourceFilter as well as any other needed entities such as old entities to
        /// generate the parent entities that relate back to the source as well as back to other
        /// old entities that have already been serialized.
        /// This function should not be called directly, but through the GetEntities method,
        /// since parent entities will only be found once.
        /// </summary>
        /// <remarks>Defaults to look up the parent entity by EntityId.  Only override this method
        /// to do some other kind of lookup.</remarks>
        public override void FindParent()
        {
            // Cleared first so a failed lookup never leaves a parent from an earlier run on this
            // shared controller.
            this.ParentEntity = null;

            var workflowInstanceList = string.Empty;
            var parentWebUrl = string.Empty;

            try
            {
                ListItemWorkflowInstanceEntity workflowInstance = (ListItemWorkflowInstanceEntity)this.ControllerEvent.OldEntity;
                ReplicatorWebEntity parentWeb = null;
                ReplicatorListEntity list = null;

                // The parent web and list come from whichever container type was handed in; any
                // other container leaves both null and ends in the wrapped exception below.
                if (this.ParentContainer is IWebEntity)
                {
                    parentWeb = (ReplicatorWebEntity)this.ParentContainer;
                    list = new ReplicatorListEntity();
                }
                else if (this.ParentContainer is ReplicatorListEntity)
                {
                    list = (ReplicatorListEntity)this.ParentContainer;
                    parentWeb = list.ParentWeb;
                }
                else if (this.ParentContainer is ReplicatorFolderEntity)
                {
                    // Folders are reached through their list item's parent list, so the cast
                    // assumes the folder entity is also a list item entity.
                    list = ((ReplicatorListItemEntity)this.ParentContainer).ParentList;
                    parentWeb = list.ParentWeb;
                }

                if (workflowInstance == null)
                    ReplicatorException.ThrowException(ResourceText.GetString("MISSING_OLD_ENTITY"), false);

                workflowInstanceList = workflowInstance.ListTitle;
                // Reset so the error message only carries a URL once the web was actually reached.
                parentWebUrl = string.Empty;
                
                // attempt to get the source SPWeb, to determine the workflow instance's parent SPList
                parentWeb.GetSPWeb().Lists.IncludeRootFolder = true;
                parentWebUrl = parentWeb.GetSPWeb().ServerRelativeUrl;
                // An empty server-relative URL means the root web; "/" keeps the error message
                // readable.
                if (parentWebUrl.Length == 0)
                    parentWebUrl = "/";
                // The list is looked up by the title stored on the workflow instance, so a renamed
                // list on the source breaks this lookup.
                list.SetSPList(parentWeb, parentWeb.GetSPWeb().Lists[workflowInstanceList]);
                this.ParentEntity = list;
            }
            catch (Exception ex)
            {
                // Every failure, including a missing old entity or container, is reported as an
                // unresolvable list with the title and web URL gathered so far.
                throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_LIST", new object[] { workflowInstanceList, parentWebUrl }), ex);
            }
        }

        /// <summary>
        /// This method should find the actual target entities that will be updated when the
        /// event is serialized.  Should use the SourceFilter as well as entities used in
        /// ExtractEntities and FindParent to create the target entities.  When target entities
        /// are found, they should be stored in the object.
        /// This function should not be called directly, but through the GetEntities method,
        /// since target entities will only be found once.
        /// </summary>
        public override void FindTargetEntity(bool ThrowExceptionIfMissing)
        {
            // Only the parent list item is located on the target; the workflow instance itself is
            // created when Apply starts the workflow.
            this.ControllerEvent.TargetEntity = new ListItemWorkflowInstanceEntity();
            ListItemOperations lio = new ListItemOperations();
            lio.OperationHost = EntityOperations.OperationHost;
            this.ControllerEvent.TargetEntity.ParentEntity = lio.FindEntity(this.ParentList, ControllerEvent.OldEntity.ParentEntity, null);

            if (this.ControllerEvent.TargetEntity.ParentEntity == null)
            {
                // A missing target item is raised as a minor error whatever
                // ThrowExceptionIfMissing says.
                throw new ReplicatorException(ResourceText.GetString("CANT_FIND_TARGET_LIST_ITEM"), ReplicatorException.Level.Warning);
            }
        }

        /// <summary>
        /// This method should apply the effects of the event to the found target.  All required info
        /// should be in the object since the call to this is synchronous.  Note that the
        /// ReplicationController object will be shared across event applications, so if any data is
        /// needed to be remembered between applications, it should be stored as a member of the
        /// EventController subclass.
        /// </summary>
        public override void Apply(Lorvevex.Replicator.ReplicationQueueItem QueueItem)
        {
            if (this.ControllerEvent.TargetEntity != null)
            {
                // ParentEntity was set to a list by FindParent, so its web is the source web
                // passed to StartWorkFlow.
                ReplicatorWebEntity parentWeb = (ParentEntity as ReplicatorListEntity).ParentWeb;
                ListItemWorkflowInstanceEntity oldEntity = (ListItemWorkflowInstanceEntity)this.ControllerEvent.OldEntity;
                ListItemWorkflowInstanceEntity targetEntity = (ListItemWorkflowInstanceEntity)this.ControllerEvent.TargetEntity;

                // The cast assumes this controller is always paired with workflow instance
                // operations.
                ListItemWorkflowInstanceOperations liwfiOps = (ListItemWorkflowInstanceOperations)this.EntityOperations;

                liwfiOps.StartWorkFlow(oldEntity, parentWeb, targetEntity.ParentEntity);
            }
        }
    }
}
