using System;
using System.Text;

using Brabefen.Connections.SOM.Interfaces;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Workflow;

using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using ResourceText = Brabefen.Replicator.Utilities.ResourceText;

namespace Brabefen.EntityOperations.SOM
{
    /// <summary>
    /// Controls operations on ListItem events produced by the List Add Controller.
    /// </summary>
    public partial class ListItemOperations : OperationBase
    {
        /// <summary>
        /// Acts on an event queued on the TargetEntity.
        /// <para/>
        /// The event codes 2, 7 and 950 are ignored. For all other events the target entity
        /// is locked and the event is queued together with its source data.
        /// </summary>
        /// <param name="EventId">Identifies the event code. All valid codes are declared in EventIds.ListItemEvents.</param>
        /// <param name="OldEntity">Previous Entity (Only used in update/delete).</param>
        /// <param name="NewEntity">Entity state that you wish to make TargetEntity</param>
        /// <param name="TargetEntity">Entity to update.</param>
        /// <param name="ForceAdd">Force this event on to the queue. OBSOLETE operation -- all events should be added</param>
        /// <param name="QueueSetName">
        ///		The name of the queue set to dispatch the event onto. If null, then DefaultQueueSetName is used
        /// </param>
        /// <param name="ClassificationId">Identifies a user supplied group classification.<para/>Normally this attribute when used primarily for Co-existence configuration.</param>
        public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
        {
            ReplicatorListItemEntity OldListItemEntity = (ReplicatorListItemEntity)OldEntity;
            ReplicatorListItemEntity NewListItemEntity = (ReplicatorListItemEntity)NewEntity;
            ReplicatorListItemEntity TargetListItemEntity = (ReplicatorListItemEntity)TargetEntity;
            switch (EventId)
            {
                case 2:
                    break;
                case 7:
                    break;
                case 950:
                    break;
                default:
                    // Any lock already held by the host is released before the new locks for this
                    // event are taken.
                    OperationHost.Unlock();
                    // CreatePingBack
                    if (NewListItemEntity.CreatePingBack)
                    {
                        // Create and update events lock different code pairs: codes 0 and 5 lock 0
                        // and 5, every other code locks 1 and 6; both branches of the
                        // CreatePingBack test currently lock the same pairs.
                        if (EventId == 0 || EventId == 5)
                        {
                            lockEntity(0, TargetListItemEntity, false, ForceAdd);
                            lockEntity(5, TargetListItemEntity, false, ForceAdd);
                        }
                        else
                        {
                            lockEntity(1, TargetListItemEntity, false, ForceAdd);
                            lockEntity(6, TargetListItemEntity, false, ForceAdd);
                        }
                    }
                    else
                    {
                        if (EventId == 0 || EventId == 5)
                        {
                            lockEntity(0, TargetListItemEntity, false, ForceAdd);
                            lockEntity(5, TargetListItemEntity, false, ForceAdd);
                        }
                        else
                        {
                            lockEntity(1, TargetListItemEntity, false, ForceAdd);
                            lockEntity(6, TargetListItemEntity, false, ForceAdd);
                        }
                    }

                    // Try catch to capture SharePoint errors (Exceptions)
                    try
                    {
                        // A failure while building source data or queuing the event is logged and
                        // swallowed, so the event is then simply not queued.
                        String NoteBlockSourceData = generateSourceData(TargetListItemEntity.GetSPListItem().ParentList, OldListItemEntity, NewListItemEntity, TargetListItemEntity);
                        OperationHost.AddEvent(OldEntity, TargetEntity, EventGroupIds.ListItemEvents, EventId, NoteBlockSourceData, ForceAdd,QueueSetName,ClassificationId);
                    }
                    catch (Exception ex)
                    {
                        ReplicatorException.LogException(ex, "ListItemEvent");
                    }
                    break;
            }
        }

        /// <summary>
        /// This event is applied when we need to deal with a post creation of a
        /// ListItem.
        /// <para/>
        /// Approval and Moderation are the events that can have a TargetEntity request then Delete
        /// after and a post event processing, as well as a post pre processing event.
        /// <para/>
        /// mostly used for Approval (first approved version must not be Major, else we mark a heartache on SP Admins)
        /// </summary>
        /// <param name="ParentWeb">Parent web for list.</param>
        /// <param name="ParentList">Parent list for list item.</param>
        /// <param name="OldListItemEntity">Old list item entity.</param>
        /// <param name="NewListItemEntity">New list item entity.</param>
        /// <param name="ListItem">List item entity corresponding to existing (target) list item.</param>
        /// <param name="IsNew">Indicates end of a new item workflow, item is being replicated to a non-existent protion of target web model.</param>
        public virtual void postUpdateItem(ReplicatorWebEntity ParentWeb, ReplicatorListEntity ParentList, ReplicatorListItemEntity OldListItemEntity, ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity ListItem, bool IsNew)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemAddController::postUpdateItem", new object[] { "Start" });

            // We have terminated a replication mid stream - don't throw up
            if (ListItem == null)
                return;

            // If target entity does not actually exist - get out of here, everything past this point
            // expects validated Target
            if (ListItem.GetSPListItem() != null)
            {
                try
                {
                    if (GeneralSettings.TraceInfo)
                    {
                        SPModerationStatusType sSPModerationStatusTypeBefore = SPModerationStatusType.Draft;
                        SPModerationStatusType sSPModerationStatusTypeAfter = SPModerationStatusType.Draft;
                        try
                        {
                            sSPModerationStatusTypeBefore = ListItem.GetSPListItem().ModerationInformation.Status;
                            sSPModerationStatusTypeAfter = (SPModerationStatusType)NewListItemEntity.ModerationStatus;
                        }
                        catch { }
                        GeneralSettings.TraceExecution("ListItemEvent::postUpdateItem", new object[] { "Setting Check", "Pre-Approval Status", string.Format("{0}:{1}", sSPModerationStatusTypeBefore, sSPModerationStatusTypeAfter) });
                    }

                    // This operation has the potential to change the status
                    // of this item as seen in SharePoint Document Libraries.
                    // In SharePoint the list must have moderation turned on.
                    // Moderation is controlled by the SPList.EnableModeration property
                    //
                    // ServerDriver will bring over the Moderation Status as we need
                    // to correctly set Draft, Denied, and Approved.
                    if (ParentList.GetSPList().EnableModeration && ListItem.GetSPListItem().ModerationInformation.Status != (SPModerationStatusType)NewListItemEntity.ModerationStatus)
                    {
                        // Moderation is only changed when the item has no file or its file is not
                        // checked out; a checked-out file is left as it is and the status is not
                        // touched.
                        if (ListItem.GetSPListItem().File == null || (ListItem.GetSPListItem().File != null && ListItem.GetSPListItem().File.CheckOutStatus == SPFile.SPCheckOutStatus.None))
                        {
                            if (ListItem.GetSPListItem().ParentList.EnableMinorVersions && ListItem.GetSPListItem().ModerationInformation.Status == SPModerationStatusType.Pending && NewListItemEntity.ModerationStatus == (int)SPModerationStatusType.Approved)
                            {
                                // Publishing a pending minor version moves the item out of
                                // Pending, so the status is read again below before any explicit
                                // approve or deny is done; without the refresh the stale item
                                // would still report Pending.
                                ListItem.GetSPListItem().File.Publish(NewListItemEntity.CheckInComment); // Removes ModerationPending
                                ListItem.Refresh();
                            }

                            // This second comparison is needed because Publish above may already
                            // have produced the wanted status, in which case no approve, deny or
                            // schedule call and no overwrite update is made.
                            if (ListItem.GetSPListItem().ModerationInformation.Status != (SPModerationStatusType)NewListItemEntity.ModerationStatus)
                            {
                                if (ListItem.GetSPListItem().File != null)
                                {
                                    if (NewListItemEntity.ModerationStatus == (int)SPModerationStatusType.Approved)
                                    {
                                        ListItem.GetSPListItem().File.Approve(NewListItemEntity.ModerationComment);
                                    }
                                    else if (NewListItemEntity.ModerationStatus == (int)SPModerationStatusType.Denied)
                                    {
                                        ListItem.GetSPListItem().File.Deny(NewListItemEntity.ModerationComment);
                                    }
                                    else if (NewListItemEntity.ModerationStatus == (int)SPModerationStatusType.Scheduled)
                                    {
                                        ScheduledItem scheduledItem = null;
                                        if (ScheduledItem.IsScheduledItem(ListItem.GetSPListItem()))
                                            scheduledItem = ScheduledItem.GetScheduledItem(ListItem.GetSPListItem());

                                        if (scheduledItem != null)
                                        {
                                            ListItem.GetSPListItem().File.ScheduleStart(scheduledItem.StartDate, false, NewListItemEntity.ModerationComment);
                                            ListItem.GetSPListItem().File.ScheduleEnd(scheduledItem.EndDate);
                                        }
                                    }
                                }
                                ListItem.Refresh();

                                // Comment and status are written to the moderation information
                                // even after the file call above, so that plain list items without
                                // a file also receive the source moderation state.
                                ListItem.GetSPListItem().ModerationInformation.Comment = NewListItemEntity.ModerationComment;
                                ListItem.GetSPListItem().ModerationInformation.Status = (SPModerationStatusType)NewListItemEntity.ModerationStatus;
                                // A scheduled item is saved with SystemUpdate(false) rather than
                                // UpdateOverwriteVersion, since the overwrite update cannot carry
                                // the schedule end; every other status overwrites the current
                                // version so that no extra version is created.
                                if (NewListItemEntity.ModerationStatus == (int)SPModerationStatusType.Scheduled)  // for scheduled item we should use normal SystemUpdate, because UpdateOverwriteVersion cant operate with ending
                                    ListItem.GetSPListItem().SystemUpdate(false);
                                else
                                    ListItem.GetSPListItem().UpdateOverwriteVersion();
                                ListItem.Refresh();

                                if (GeneralSettings.TraceInfo)
                                {
                                    SPModerationStatusType sSPModerationStatusTypeAfter = SPModerationStatusType.Draft;
                                    try
                                    {
                                        sSPModerationStatusTypeAfter = (SPModerationStatusType)NewListItemEntity.ModerationStatus;
                                    }
                                    catch { }
                                    GeneralSettings.TraceExecution("ListItemEvent::postUpdateItem", new object[] { "Setting Check", "Post-Approval Status", string.Format("{0}", sSPModerationStatusTypeAfter) });
                                }
                            }
                        }
                    }
                }
                catch (Exception exApproval)
                {
                    ReplicatorException.LogException(exApproval, "ListItemEvent");
                }

                // The returned entity replaces ListItem so that the workflow start below works on
                // the item as saved by the update.
                ListItem = updateUnderlyingSharePointItem(ParentWeb, NewListItemEntity, ListItem, true, int.MinValue, IsNew);

                // Workflows are started only when the current user is the site system account; for
                // any other user nothing is started here.
                if (ParentWeb.GetSPWeb().CurrentUser.ID == ParentWeb.GetSPWeb().Site.SystemAccount.ID)
                    startWorkflows(ListItem, IsNew);
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemAddController::postUpdateItem", new object[] { "End" });
        }
        /// <summary>
        /// Start any workflows associated with SPListItem
        /// </summary>
        /// <param name="ListItem">List item on which to start workflows.</param>
        /// <param name="isNew">Is this after a new item? Prevents workflows from starting twice.</param>
        private void startWorkflows(ReplicatorListItemEntity ListItem, bool isNew)
        {
            SPListItem CurrentListItem = ListItem.GetSPListItem();
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemEvent::startWorkflows", new object[] { "Start" });
            if (GeneralSettings.TraceVerbose)
                GeneralSettings.TraceExecution("ListItemEvent::startWorkflows", new object[] { "Current User is System Account" });
            for (int iWorkFlow = 0; iWorkFlow < CurrentListItem.ParentList.WorkflowAssociations.Count; iWorkFlow++)
            {
                if (CurrentListItem.ParentList.WorkflowAssociations[iWorkFlow].Enabled)
                {
                    if (GeneralSettings.TraceVerbose)
                    {
                        string strAutoStart = string.Format("AutoStartCreate = {0}, AutoStartChange = {1}", CurrentListItem.ParentList.WorkflowAssociations[iWorkFlow].AutoStartCreate, CurrentListItem.ParentList.WorkflowAssociations[iWorkFlow].AutoStartChange);
                        GeneralSettings.TraceExecution("ListItemEvent::startWorkflows", new object[] { strAutoStart });
                    }
                    // An association starts on a new item only if it auto-starts on create, and on
                    // an existing item only if it auto-starts on change, so one event never starts
                    // the same association for both reasons.
                    if ((CurrentListItem.ParentList.WorkflowAssociations[iWorkFlow].AutoStartCreate & isNew) ||
                        (CurrentListItem.ParentList.WorkflowAssociations[iWorkFlow].AutoStartChange & !isNew))
                    {
                        if (GeneralSettings.TraceVerbose)
                            GeneralSettings.TraceExecution("ListItemEvent::startWorkflows", new object[] { "Workflow " + iWorkFlow.ToString() + " should autostart" });
                        try
                        {
                            // boolFound stays true unless an instance of the same association,
                            // matched by name, is still running; completed instances do not block
                            // a new start.
                            bool boolFound = true;
                            for (int a = 0; a < CurrentListItem.Workflows.Count; a++)
                            {
                                if (CurrentListItem.Workflows[a].ParentAssociation.Name == CurrentListItem.ParentList.WorkflowAssociations[iWorkFlow].Name)
                                {
                                    if (GeneralSettings.TraceVerbose)
                                        GeneralSettings.TraceExecution("ListItemEvent::startWorkflows", new object[] { "Found matching instance for workflow " + iWorkFlow.ToString() });
                                    if (!CurrentListItem.Workflows[a].IsCompleted)
                                    {
                                        if (GeneralSettings.TraceVerbose)
                                            GeneralSettings.TraceExecution("ListItemEvent::startWorkflows", new object[] { "Instance for workflow " + iWorkFlow.ToString() + "already running." });
                                        boolFound = false;
                                        break;
                                    }
                                }
                            }
                            if (boolFound)
                            {
                                if (GeneralSettings.TraceVerbose)
                                    GeneralSettings.TraceExecution("ListItemEvent::startWorkflows", new object[] { "Attempt to start workflow " + iWorkFlow.ToString() });
                                // The item is refreshed before starting so that the workflow is
                                // started against the current item state rather than the copy read
                                // at the top of the method.
                                ListItem.Refresh();
                                SPListItem CurrentListItem1 = ListItem.GetSPListItem();
                                SPWorkflow newWorkflow = null;
                                // A failure to start one workflow is only traced, so the remaining
                                // associations are still tried.
                                try
                                {
                                    newWorkflow = CurrentListItem1.ParentList.ParentWeb.Site.WorkflowManager.StartWorkflow(CurrentListItem1, CurrentListItem1.ParentList.WorkflowAssociations[iWorkFlow], CurrentListItem1.ParentList.WorkflowAssociations[iWorkFlow].AssociationData);
                                }
                                catch (System.Exception exWorkflow)
                                {
                                    GeneralSettings.TraceExecution("ListItemEvent::startWorkflows", new object[] { "Workflow " + iWorkFlow.ToString() + " exception while attempting to start. "+ exWorkflow.ToString() });
                                }
                                if (GeneralSettings.TraceVerbose)
                                {
                                    if (newWorkflow != null)
                                        GeneralSettings.TraceExecution("ListItemEvent::startWorkflows", new object[] { "Workflow " + iWorkFlow.ToString() + " started. State = " + newWorkflow.InternalState });
                                    else
                                        GeneralSettings.TraceExecution("ListItemEvent::startWorkflows", new object[] { "Workflow " + iWorkFlow.ToString() + " not started immediately. Workflow = null" });
                                }
                            }
                        }
                        catch (Microsoft.SharePoint.SPException spExWorkflow)
                        {
                            if (GeneralSettings.TraceError)
                                GeneralSettings.TraceExecution("ListItemEvent::startWorkflows", new object[] { "Start workflow error " + spExWorkflow.Message });
                        }
                        catch (System.Exception exWorkflow)
                        {
                            if (GeneralSettings.TraceError)
                                GeneralSettings.TraceExecution("ListItemEvent::startWorkflows", new object[] { "Start workflow error " + exWorkflow.Message });
                            // Non-SharePoint exceptions are rethrown after tracing, while
                            // SPException is only traced and the loop goes on.
                            throw;
                        }
                    }
                }
            }
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemEvent::startWorkflows", new object[] { "End" });
        }

        /// <summary>
        /// Delete the list item given by a TargetEntity.
        /// </summary>
        /// <param name="OldEntity">Previous state of the list item.</param>
        /// <param name="TargetEntity">Reference to the SP item that will be deleted.</param>
        public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
        {
            ReplicatorListItemEntity oldItemEnt = (ReplicatorListItemEntity)OldEntity;
            ReplicatorListItemEntity TargetListItemEntity = (ReplicatorListItemEntity)TargetEntity;
            ReplicatorSiteEntity webEntity = ((ReplicatorListEntity)TargetEntity.ParentEntity).ParentWeb.ParentSite;
            try
            {
                if (TargetListItemEntity.GetSPListItem().File != null)
                {
                    // A checked-out file is first released with UndoCheckOut, since a check-in is
                    // not possible on an item already sent for approval and the delete could
                    // otherwise fail.
                    if (TargetListItemEntity.GetSPListItem().File.CheckOutStatus != SPFile.SPCheckOutStatus.None)
                    {
                        // There is a SP bug that don't let use CheckIn into item that already was send for approval, fixing 168324
                        TargetListItemEntity.GetSPListItem().File.UndoCheckOut();
                    }
                }
                // The item goes to the recycle bin only when the web application has the bin
                // enabled and the old entity exists with ForceDeletePermanent false; a null old
                // entity leads to a permanent delete.
                if (webEntity.GetSPSite().WebApplication.RecycleBinEnabled && oldItemEnt?.ForceDeletePermanent == false)
                {
                    ExtensionMethods.Recycle(TargetListItemEntity);
                }
                else
                {
                    ExtensionMethods.Delete(TargetListItemEntity);
                }
            }
            catch (Exception deleteException)
            {
                // Any delete failure is rethrown as a ReplicatorException at CurrentOperation
                // level, keeping only the message.
                throw new ReplicatorException(deleteException.Message, ReplicatorException.Level.CurrentOperation);
            }
        }

        /// <summary>
        /// Generates the source data from a ListItem.
        /// </summary>
        /// <param name="ParentList">Source list.</param>
        /// <param name="OldListItemEntity">List item as object.</param>
        /// <param name="NewListItemEntity">Target item entity.</param>
        /// <param name="TargetListItemEntity">List item event data.</param>
        /// <returns>Relative Url to item, item name, and if the item is versioned, whether the
        /// versioned item is a new draft or not.</returns>
        protected string generateSourceData(SPList ParentList, ReplicatorListItemEntity OldListItemEntity, ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity TargetListItemEntity)
        {
            string FolderPath = OldListItemEntity != null ? OldListItemEntity.FolderPath : string.Empty;
            string ListItemPriorDisplayName = OldListItemEntity != null ? OldListItemEntity.EntityName : string.Empty;
            // Example: root folder "/sites/a/Docs", folder path "x" and prior name "r.docx" give
            // "/sites/a/Docs/x:r.docx"; without an old entity this is "/sites/a/Docs/:".
            string newSourceData = string.Format("{0}:{1}", ParentList.RootFolder.ServerRelativeUrl + "/" + FolderPath, ListItemPriorDisplayName);
            if (!string.IsNullOrEmpty(NewListItemEntity.SourceData) &&
                NewListItemEntity.SourceData.IndexOf("SystemUpdate::") > -1)
            {
                int indexOfSystemUpdate = NewListItemEntity.SourceData.IndexOf("SystemUpdate::") + "SystemUpdate::".Length;
                newSourceData = newSourceData + "::" + NewListItemEntity.SourceData.Substring(indexOfSystemUpdate);
            }
            return newSourceData;
        }

        /// <summary>
        /// Updates a SP object entity corresponding to a SourceListItemEntity
        /// </summary>
        /// <param name="ParentWeb">Parent entity for the given list.</param>
        /// <param name="NewListItemEntity">Source list item entity.</param>
        /// <param name="FreshItem">Target (existing) list item entity.</param>
        /// <param name="ThrowExceptionOnMissingUsers">If true, we should throw an exception if an item has a user we can't successfully migrate (or ignore it).</param>
        /// <param name="OverrideListItemId">Used to override the SourceListItemEntity id, used when we move or copy a list item with the same replicator id.</param>
        /// <param name="IsNew">Tells the ListItem whether it's been newly created. Being new implies working under a permissions we cannot control</param>
        /// <returns></returns>
        protected virtual ReplicatorListItemEntity updateUnderlyingSharePointItem(ReplicatorWebEntity ParentWeb, ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity FreshItem, bool ThrowExceptionOnMissingUsers, int OverrideListItemId, bool IsNew)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemEvent::updateUnderlyingSharePointItem", "Start");
            // A moderation status below Draft, or a published item in a list with minor versions,
            // is saved with SystemOverwrite; every other item uses Overwrite.
            if ((FreshItem.GetSPListItem().ModerationInformation != null && FreshItem.GetSPListItem().ModerationInformation.Status < SPModerationStatusType.Draft) ||
                (FreshItem.GetSPListItem().Level == SPFileLevel.Published && FreshItem.GetSPListItem().ParentList.EnableMinorVersions))
            {
                saveListItem(NewListItemEntity, ParentWeb, FreshItem, true, false, true, ListItemUpdateType.SystemOverwrite, IsNew);
            }
            else
            {
                saveListItem(NewListItemEntity, ParentWeb, FreshItem, true, false, true, ListItemUpdateType.Overwrite, IsNew);
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemEvent::updateUnderlyingSharePointItem", "End");

            // Support the check-out operation for document libraries
            if (FreshItem.GetSPListItem().File != null)
            {
                // The check-out is re-applied only when the file is checked out and the
                // checked-out user's login differs, case-insensitive, from the item editor; any
                // failure here is ignored.
                if (FreshItem.GetSPListItem().File.CheckOutStatus != SPFile.SPCheckOutStatus.None)
                {
                    SPUser CheckOutUser = FreshItem.GetEditor(ParentWeb.ParentSite, OperationHost) != null ? ((ReplicatorUserEntity)FreshItem.GetEditor(ParentWeb.ParentSite, OperationHost)).GetSPUser() : null;
                    try
                    {
                        if (CheckOutUser != null)
                        {
                            SPUser CheckedOutBy = null;
                            // On WSS 3.0 the CheckedOutBy property is read directly; on later
                            // versions it is read by reflection as CheckedOutByUser.
                            if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
                                CheckedOutBy = FreshItem.GetSPListItem().File.CheckedOutBy;
                            else
                                CheckedOutBy = WSSVersionHelper.GetPropertyValue<SPUser>(FreshItem.GetSPListItem().File, "CheckedOutByUser");
                            if (CheckOutUser != null && CheckedOutBy.LoginName.ToUpper() != CheckOutUser.LoginName.ToUpper())
                            {
                                updateCheckOut(FreshItem, CheckOutUser, FreshItem.GetSPListItem().File.CheckedOutDate);
                            }
                        }
                    }
                    catch { }
                }
            }
            return FreshItem;
        }

        /// <summary>
        /// Yet another workaround to set the checkout. Used when the
        /// "ListItem.File.CheckOut" method was unsuccessful.
        /// </summary>
        /// <param name="ListItemEntity">List item for which to set checkout.</param>
        /// <param name="CheckOutUser">User who should have item checked out.</param>
        /// <param name="NewCheckoutDate">New checkout date.</param>
        public void updateCheckOut(ReplicatorListItemEntity ListItemEntity, SPUser CheckOutUser, DateTime NewCheckoutDate)
        {
            // The check-out is only changed when the connection provides an artifact for the site;
            // otherwise nothing happens.
            ISOMConnectionArtifact artifactProvider = (ISOMConnectionArtifact)OperationHost.Connection.FetchConnectionArtifactForEntity(ListItemEntity.ParentList.ParentWeb.ParentSite);
            if (artifactProvider != null)
            {
                ReplicatorUserEntity userEnt = new ReplicatorUserEntity();
                userEnt.SetSPUser(ListItemEntity.ParentList.ParentWeb.ParentSite, CheckOutUser);
                artifactProvider.UpdateCheckOut(ListItemEntity, userEnt, NewCheckoutDate);
            }
        }

        /// <summary>
        /// Set the replicator ids on a list item and on the parent list.
        /// </summary>
        /// <param name="NewListItemEntity">Updated list item.</param>
        /// <param name="ListItem">Existing list item.</param>
        /// <param name="SrcListItemID">Source list item id, or int.MinValue to use the id of the existing list item.</param>
        /// <param name="UpdateItemInline">If true, the item is saved right away.</param>
        protected void setReplicatorKeys(ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity ListItem, int SrcListItemID, bool UpdateItemInline)
        {
            ReplicatorListEntity ParentList = (ReplicatorListEntity)ListItem.ParentEntity;

            // If ReplicatorKeys are disabled, bail
            if (OperationHost.GetConfiguration<Boolean>("Replicator.Settings.GeneralSettings.DisableReplicatorKeys"))
                return;

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemAddController::setReplicatorKeys", "Start");

            // Try to get the current ReplicatorId off target
            System.Guid TargetReplicatorId = System.Guid.Empty;
            try
            {              
                TargetReplicatorId = ListItem.EntityId; 
            }
            catch { }
            // No key is written when a document library item has no replicator id, or when the
            // target already carries the same id.
            if ((NewListItemEntity.ReplicatorId == System.Guid.Empty && ParentList.GetSPList().BaseType == SPBaseType.DocumentLibrary) || NewListItemEntity.ReplicatorId == TargetReplicatorId)
                return;

            // Refresh happens only for saved items with a positive id, so that the key field is
            // read from current data.
            if (UpdateItemInline && ListItem.Id > 0)
                ListItem.Refresh();

            bool UpdateItem = false;
            bool PerformInitialize = false;
            int SourceListItemID = int.MinValue;
            try
            {
                if (SrcListItemID != int.MinValue)
                    SourceListItemID = SrcListItemID;
                else
                    SourceListItemID = ListItem.Id;
            }
            catch
            { }

            StringBuilder newValue = new StringBuilder(NewListItemEntity.ReplicatorId.ToString());
            // The key is the replicator id alone, or id;sourceItemId when the item id is positive,
            // e.g. a guid with item 12 gives "guid;12".
            if (SourceListItemID > 0)
                newValue.Append(";").Append(SourceListItemID);
            var ReplicatorKey = newValue.ToString();
            try
            {
                var overWriteAndAlwaysReplace = OperationHost.TestSetting("Lorvevex.Replicator.EventHandlers.ListItemEvent",
                                                                          Constants.ListItemEventSettings.OverwriteReplicatorKey.ToString());
                var currentReplicatorKey = (string)ListItem.GetSPListItem()[LISTITEMIDFIELDNAME];

                int actualId = int.MinValue;

                actualId = GetCopyProofId(currentReplicatorKey);

                // An existing key with a separator is kept when its id equals this item's id,
                // unless the overwrite setting asks to always replace it.
                if (overWriteAndAlwaysReplace || currentReplicatorKey == null ||
                    currentReplicatorKey.IndexOf(";") == -1 || actualId != ListItem.Id)
                {
                    if (ReplicatorKey != (string)ListItem.GetSPListItem()[LISTITEMIDFIELDNAME])
                    {
                        ListItem.GetSPListItem()[LISTITEMIDFIELDNAME] = ReplicatorKey;
                        UpdateItem = true;
                    }
                }
            }
            catch
            {
                // Any failure reading or writing the key field is taken to mean the field is
                // missing, so it is created below.
                PerformInitialize = true;
            }
            if (PerformInitialize)
            {

                try
                {
                    // New section to initialize the fields
                    FieldTypes.Field.AddField(ListItem.ParentList, LISTITEMIDFIELDNAME, true, false, "");
                    // The item is saved and refreshed right after adding the field, since the
                    // schema of the loaded item does not show the new field until refreshed.
                    ListItem.GetSPListItem().SystemUpdate(false);
                    // Seems the schema we have is not being refreshed once the field has been added
                    // SharePoint bug -- WSS 3.0 : 927443
                    ListItem.Refresh();
                    OperationHost.Connection.AddReplicatorSettings(ListItem.ParentList, ParentList.ParentWeb);
                    // The key is only set here when the newly added field is still empty.
                    if (ListItem.GetSPListItem()[LISTITEMIDFIELDNAME] == null)
                    {
                        ListItem.GetSPListItem()[LISTITEMIDFIELDNAME] = ReplicatorKey;
                        UpdateItem = true;
                    }
                }
                catch
                {
                }
            }
            try
            {
                if (UpdateItem & UpdateItemInline)
                {
                    string LastModByLogin = string.Empty;
                    if (ListItem.GetSPListItem()["Editor"] != null)
                    {
                        LastModByLogin = ListItem.GetSPListItem()["Editor"].ToString();
                    }

                    ExtensionMethods.SystemUpdate(ListItem, false);

                    // When the save changed the editor, editor and times of the latest version are
                    // put back from the source item.
                    if (!LastModByLogin.Equals(ListItem.GetSPListItem()["Editor"].ToString()))
                    {
                        int VersionId = int.MinValue;
                        try
                        {
                            VersionId = ListItem.GetSPListItem().Versions[0].VersionId;
                        }
                        catch { }

                        ReplicatorUserEntity MB = null;
                        try
                        {
                            MB = (ReplicatorUserEntity)NewListItemEntity.GetEditor(ParentList.ParentWeb.ParentSite, OperationHost);
                        }
                        catch { }

                        // The editor id is parsed from MB; if the editor lookup failed MB is null,
                        // the call throws and the surrounding catch ends the correction silently.
                        correctListItemUsersAndTimesTouchUp(ParentList.ParentWeb, NewListItemEntity, ListItem, VersionId, int.Parse(MB.Id));
                        ListItem.Refresh();

                    }
                }
            }
            catch { }
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemAddController::setReplicatorKeys", "End");
        }

        /// <summary>
        /// Wrapper around the File.Add(...) method with specialized
        /// functionality for different types of documents.
        /// </summary>
        /// <param name="ParentList">List in which to create the file.</param>
        /// <param name="OldListItemEntity">Previous list item, used to create the folder and the returned entity.</param>
        /// <param name="NewListItemEntity">ListItem representing the file.</param>
        /// <returns>Updated list item revealing the file version.</returns>
        protected virtual ReplicatorListItemEntity addFileToDocLib(ReplicatorListEntity ParentList, ReplicatorListItemEntity OldListItemEntity, ReplicatorListItemEntity NewListItemEntity)
        {
            createFolder(ParentList.ParentWeb, OldListItemEntity, NewListItemEntity.FolderPath, ParentList, createMissingParentFolders, false);

            SPList spList = ParentList.GetSPList();
            if (spList == null)
            {
                throw new ReplicatorException(ResourceText.GetString("CANT_FIND_TARGET_LIST", new object[] { NewListItemEntity.ListName }));
            }

            // The folder url always ends with one slash, so the file name is appended without
            // doubling or omitting a separator.
            string strParentFolderUrl = spList.RootFolder.Url + "/" + NewListItemEntity.FolderPath;
            if (!strParentFolderUrl.EndsWith("/"))
            {
                strParentFolderUrl += "/";
            }

            // The first attachment of the source item is taken as the document file.
            string absFileName = strParentFolderUrl + NewListItemEntity.Attachments[0].EntityName;
            SPFile RelatedItem = null;
            byte[] fileBytes = null;
            try
            {
                fileBytes = OperationHost.GetData(NewListItemEntity.Attachments[0].Key);
            }
            catch (ReplicatorException) { }
            // Missing file data stops the add with a FILE_NOT_UPDATED_MISSING error naming the
            // file.
            if (fileBytes == null)
                throw new ReplicatorException(ResourceText.GetString("FILE_NOT_UPDATED_MISSING", new object[] { NewListItemEntity.Attachments[0].EntityName }));
            RelatedItem = addFile(ParentList, NewListItemEntity, absFileName, fileBytes);
            ReplicatorListItemEntity MyListItem = createEntity(OldListItemEntity);

            MyListItem.SetSPListItem(ParentList, RelatedItem.Item);

            return MyListItem;
        }

        protected virtual SPFile addFile(ReplicatorListEntity ParentList, ReplicatorListItemEntity NewListItemEntity, string absoluteFileName, byte[] fileBytes)
        {
            // The file is added with overwrite set to true, so an existing file at that url is
            // replaced.
            return ParentList.GetSPList().RootFolder.Files.Add(absoluteFileName, fileBytes, true, NewListItemEntity.CheckInComment, false);
        }

        /// <summary>
        /// Replaces the attachments of a list item with those of the source item when the list
        /// allows attachments; in a document library, updates the file of the item instead.
        /// </summary>
        /// <param name="NewListItemEntity">Source list item.</param>
        /// <param name="ListItem">Target list item.</param>
        /// <param name="IsNew">Indicates whether the target item has just been created.</param>
        protected virtual void updateItemAttachments(ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity ListItem, bool IsNew)
        {
            ReplicatorListEntity spListEnt = (ReplicatorListEntity)ListItem.ParentEntity;
            if (spListEnt.GetSPList().EnableAttachments == true)
            {
                // Clear the Attachments on the RelatedItem if attachments are enabled on the list
                while (ListItem.GetSPListItem().Attachments.Count > 0)
                {
                    ListItem.GetSPListItem().Attachments.Delete(ListItem.GetSPListItem().Attachments[0]);
                }

                // Iterate over the attachments on the source item and add them to the target
                int x = 0;
                if (NewListItemEntity.Attachments != null)
                {
                    foreach (IAttachmentEntity itemAttEnt in NewListItemEntity.Attachments)
                    {
                        byte[] ItemAttBytes = null;
                        ItemAttBytes = OperationHost.GetData(itemAttEnt.Key);
                        ListItem.GetSPListItem().Attachments.Add(itemAttEnt.EntityName, ItemAttBytes);
                        x++;
                    }
                }
            }
            else if (spListEnt.GetSPList().BaseType == SPBaseType.DocumentLibrary)
            {
                bool usage3 = true;
                // A customized or unknown state reverts a customized page to its site definition
                // and then skips the file stream update.
                if (NewListItemEntity.Customized == null || NewListItemEntity.Customized == true)
                {
                    // Fix 69824 - undo unghosting
                    if (ListItem.GetSPListItem().File.CustomizedPageStatus == SPCustomizedPageStatus.Customized)
                    {
                        ListItem.GetSPListItem().File.RevertContentStream();
                    }
                    usage3 = false;
                }

                // The file stream is only pushed for an existing item that has a file on the source.
                if (IsNew == false)
                {
                    if (NewListItemEntity.Attachments != null)
                    {
                        if (NewListItemEntity.Attachments.Length != 0)
                        {
                            // Fix 71304 - Documents with a new name, revision 1, on target, when source has delta changes
                            if (ListItem.GetSPListItem() != null && ListItem.GetSPListItem().File != null)
                            {
                                string newName = NewListItemEntity.Attachments[0].EntityName;
                                // A case-insensitive name change renames the target file before
                                // its content is written, so the new content goes under the new
                                // name.
                                if (newName.ToUpper() != ListItem.GetSPListItem().File.Name.ToUpper())
                                {
                                    ListItem.GetSPListItem().File.MoveTo(ListItem.GetSPListItem().File.ParentFolder.ServerRelativeUrl + "/" + newName); //Rename
                                    ListItem.Refresh();
                                }

                            }

                            if (usage3 && !NewListItemEntity.NotOkToUpdateFile)
                            {
                                bool UpdateFile = true;

                                DateTime TargetFileDate = DateTime.MinValue;
                                int TargetUIVersion = int.MinValue;
                                try
                                {
                                    TargetUIVersion = ListItem.GetSPListItem().File.UIVersion;
                                    TargetFileDate = ListItem.GetSPListItem().File.TimeLastModified;
                                }
                                catch { }
                                // The file is skipped only when versions match, or the source
                                // skipped past the target version, and the source file is flagged
                                // identical to its previous version.
                                if (NewListItemEntity.LastVersionModifiedDate == TargetFileDate && generateVersionID(NewListItemEntity.Version) == TargetUIVersion
                                    || generateVersionID(NewListItemEntity.Version) > TargetUIVersion && !string.IsNullOrEmpty(NewListItemEntity.PreviousVersion) && generateVersionID(NewListItemEntity.PreviousVersion) < TargetUIVersion)
                                {
                                    // NewListItemEntity.LastVersionModifiedDate == TargetFileDate means that version date are the same
                                    // NewListItemEntity.Version == TargetUIVersion means source version id == target version id
                                    // generateVersionID(NewListItemEntity.Version) > TargetUIVersion && !string.IsNullOrEmpty(NewListItemEntity.PreviousVersion) && generateVersionID(NewListItemEntity.PreviousVersion) < TargetUIVersion means
                                    //      source version id is greater then target version id and source doesn't publish any version between, so source won't touch target version
                                    if (NewListItemEntity.FileIdenticalToPreviousVersion)
                                        UpdateFile = false;
                                }
                                // Only update the file if there is a difference between the target file and the source file.
                                if (UpdateFile)
                                {
                                    byte[] FileBytes = null;
                                    try
                                    {
                                        FileBytes = OperationHost.GetData(NewListItemEntity.Attachments[0].Key);
                                    }
                                    catch (ReplicatorException) { }
                                    // Missing file data aborts the update with
                                    // FILE_NOT_UPDATED_MISSING rather than writing an empty file.
                                    if (FileBytes == null)
                                        throw new ReplicatorException(ResourceText.GetString("FILE_NOT_UPDATED_MISSING", new object[] { NewListItemEntity.Attachments[0].EntityName }));

                                    bool wasExceptionThrown = false;
                                    if (ListItem.GetSPListItem() != null && ListItem.GetSPListItem().File != null)
                                    {
                                        try
                                        {
                                            ListItem.GetSPListItem().File.OpenBinary();
                                        }
                                        catch(Exception)
                                        {
                                        }
                                    }
                                    
                                    if (!wasExceptionThrown)
                                    {
                                        ListItem.GetSPListItem().File.SaveBinary(FileBytes);
                                        ListItem.Refresh();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
