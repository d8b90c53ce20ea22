using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Web;
using System.Threading;
using System.Xml;

using Lorvevex.Replicator.Utilities;
using SPObjects = Microsoft.SharePoint;
using Brabefen.Connections;
using Constants = Brabefen.EntityOperations.SOM.Constants;

using Brabefen.Replicator;
using Brabefen.Replicator.Entities;

using Lorvevex.Replicator.SharePointEntities;

using Brabefen.Connections.SOM.Interfaces;

namespace Brabefen.EntityOperations.SOM
{
    /// <summary>
    /// Represents the replication operations for replicating document libraries.
    /// </summary>
    public partial class ListItemOperations : OperationBase
	{
        /// <summary>
        /// Enumerator containing the custom item update types used by the library item operations
        /// </summary>
        public enum ListItemUpdateType
        {
            /// <summary>
            /// Items are updated according to standard protocol
            /// </summary>
            Update,

            /// <summary>
            /// Items will be overwritten by the source content
            /// </summary>
            Overwrite,

            /// <summary>
            /// An updated made to the system fields (created, author, modified and editor)
            /// </summary>
            System,

            /// <summary>
            /// An updated made to the system fields (created, author, modified and editor) 
            /// that will be applied even if the current is newer
            /// </summary>
            SystemOverwrite
        }

        #region Configuration Members
        /// <summary>
        /// List of application settings used exclusively by this event handler.
        /// </summary>
        public enum ListItemEventSettings
        {
            AddArrivalStamp,
            AddVersionStamp,
            RepFileContentsOnlyIfChanged,
            TreatUserErrorsAsWarnings,
            IncludePropertyBag,
            RelinkForms,
            OverwriteReplicatorKey,
            ReplicateKeysOnly,
            MaintainItemIds,
            DoNotCreateMissingParentFolders,
            /// <summary>
            /// Boolean: default (false) - the list item event fetches its attachments with their
            /// contents.
            /// </summary>
            FetchAttachmentContents
        }

        internal enum DocLibItemEventSettings
        {
            ProcessMasterPagesGalleryItemsBetweenSharePointVersions,
            ExcludeFileData
        }
        #endregion

        /// <summary>
        /// Fields kept for replication even when another filter would drop them as internal or
        /// read-only, such as content type, document id tracking and the featured flag.
        /// </summary>
        private static string[] _includeFields = new string[] 
        {
            "ContentType", "InstanceID",

            // Add the SharePoint 2010 ID tracking fields
            "_dlc_DocId", "_dlc_DocIdUrl", "_dlc_DocIdItemGuid",

            // adding the featured content field
            "IsFeatured"
        };

        /// <summary>
        /// Field names copied from the source item onto the target are filtered against this list.
        /// The entries are identity, versioning, moderation, location and audit fields that the
        /// target site assigns itself, along with workflow link fields that refer to source ids.
        /// The empty-string entry makes a field with a blank name match as omitted too.
        /// </summary>
        private static string[] _omitFields = new string[]
        {
            "ID",                        "Attachments",
            "FileLeafRef",               "LM_Enabled",
            "RelatedIssue",              
            "MetaInfo",                  "ParentReplicationObjectID",
            "ParentListItemID",          "WorkflowName",
            "WorkflowListId",            "WorkflowItemId",
            "Modified",                  "Created",
            "Author",                    "Editor",
            "_UIVersionString",
            "_CopySource",               "_SourceUrl",
            "_SharedFileIndex",          "ContentTypeId",
            "_ModerationComments",       "File_x0020_Type",
            "_HasCopyDestinations",      "owshiddenversion",
            "WorkflowVersion",           "_UIVersion",
            "_ModerationStatus",         "GUID",
            "WorkflowInstanceID",        "FileRef",
            "FileDirRef",                "Last_x0020_Modified",
            "Created_x0020_Date",        "FSObjType",
            "UniqueId",                  "ProgId",
            "ScopeId",                   "_Level",
            "_IsCurrentVersion",         "VideoSetRenditionsInfo",
            "ReplicationStatusColumn", "",
            "FormListId",                "FormContentTypeId" // lists the content type of a list item, not to be replicated
        };        
        #region Helper Methods
        /// <summary>
        /// This method extracts a file and builds an attachment
        /// </summary>
        /// <param name="ListItemEntity">Parent entity that this attachment will be on.</param>
        /// <param name="File">File from the SP Object Model.</param>
        /// <param name="Ordinal">The ordinal of the attachment.</param>
        /// <returns>An entity containing the file.</returns>
        protected AttachmentEntity createAttachment(ReplicatorListItemEntity ListItemEntity, SPObjects.SPFile File, int Ordinal)
        {
            AttachmentEntity E = null;

            // Locks the parent item so that reading the file does not raise change events that
            // would be replicated back as echoes. The lock is released as soon as the stream is
            // open, because holding it for the whole read could block that item for a long time.
            OperationHost.LockEntity((int)SOMChangeLockLevels.LockDocument, ListItemEntity.GetSPListItem().ParentList.ID, ListItemEntity.GetSPListItem().ID.ToString(), true, false);

            using (Stream FileContents = File.OpenBinaryStream())
            {	                
				// We no longer want to keep the item locked once we have opened the filestream.  In some cases, this lock could last pretty long.
                OperationHost.Unlock();

                // bug fix 77202 v6.0.1, if we are extracting the file contents and the file is read-only wait for the SPFile object to re-open properly
                DateTime CheckLockStart = DateTime.Now;
                // The span starts near zero, so the loop below always runs at least one check.
                TimeSpan CheckLockSpan = DateTime.Now - CheckLockStart;
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("ListItemEvent::extractFile", "Start - Check for ShortTerm lock");
                // Polls for up to EXTRACT_DATA_MAX_TIMEOUT seconds, sleeping
                // EXTRACT_DATA_RETRY_WINDOW between checks, while the file holds a short-term
                // (edit session) lock. For example, a 30 second limit and a 5 second window give
                // about six retries.
                while (CheckLockSpan.TotalSeconds <= EXTRACT_DATA_MAX_TIMEOUT)
                {
                    if (File.CheckOutStatus == SPObjects.SPFile.SPCheckOutStatus.ShortTerm)
                    {
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("ListItemEvent::extractFile", "ShortTerm lock found. Pausing.");
                        System.Threading.Thread.Sleep(EXTRACT_DATA_RETRY_WINDOW);
                        CheckLockSpan = DateTime.Now - CheckLockStart;
                        // The SPFile object does not refresh its lock state by itself, so it is
                        // fetched again through its parent list on every pass. The stream already
                        // opened above still reads the original file.
                        File = File.Item.ParentList.Items[File.UniqueId].File;
                    }
                    else
                        break;
                }
                // if we have waited 30 secs and the file is still read-only, throw an error as the compression will most likely fail.
                if (CheckLockSpan.TotalSeconds >= EXTRACT_DATA_MAX_TIMEOUT && File.Exists == false)
                    throw new ReplicatorException(Brabefen.EntityOperations.SOM.Utilities.ResourceText.GetString("ERR_EXTRACT_FILE_DATA_CONTENT_UNAVAILABLE", File.Name));

                // Files stored as list item attachments throw SPException when Author or
                // ModifiedBy is read. In that case these stay null and are passed on as null
                // users.
                SPObjects.SPUser Author = null;
                SPObjects.SPUser Editor = null;
                #region SPObjects.SPException when data is attached to a list item
                //  'This item has attached data and is not a file. To view the file, download the attachment.'
                try
                {
                    Author = File.Author;
                }
                catch (SPObjects.SPException)
                {
                }
                try
                {
                    Editor = File.ModifiedBy;
                }
                catch (SPObjects.SPException)
                {
                }
                #endregion

                E = createAttachment(ListItemEntity.EntityId, FileContents, File.Name, File.TimeCreated, File.TimeLastModified, Author, Editor, Ordinal);
            }

            return E;
        }

        /// <summary>
        /// This method extracts a file and builds an attachment.
        /// </summary>
        /// <param name="EntityId">The entity that this attachment will be on.</param>
        /// <param name="FileStream">The content.</param>
        /// <param name="FileName">The filename.</param>
        /// <param name="Created">Time created.</param>
        /// <param name="Modified">Time modified.</param>
        /// <param name="Author">Created by.</param>
        /// <param name="Editor">Modified by.</param>
        /// <param name="Ordinal">The ordinal of the attachment.</param>
        /// <returns>An entity containing the file.</returns>
        protected AttachmentEntity createAttachment(Guid EntityId, Stream FileStream, string FileName, DateTime Created, DateTime Modified, SPObjects.SPUser Author, SPObjects.SPUser Editor, int Ordinal)
        {
            AttachmentEntity E = new AttachmentEntity();
            // The key joins the entity guid with the ordinal and no separator, so ordinal 1 gives
            // "<guid>1". Ordinals 1 and 11 still give different keys, because the guid has a fixed
            // length.
            E.Key = String.Format("{0}{1}", EntityId, Ordinal);

            bool compressEncodedFile = false;
            short compressionLevel = -1;

            // Zip-based files are recompressed only when zip optimisation is enabled. Otherwise
            // the level stays -1 and the flag stays false.
            if (ZipHelper.isZipCompressedFile(FileName) && OperationHost.GetConfiguration<bool>("Replicator.Settings.GeneralSettings.EnableZipFileFormatOptimizationProcessing"))
            {
                compressEncodedFile = true;
                compressionLevel = OperationHost.GetConfiguration<short>("Replicator.Settings.GeneralSettings.DocxRezipCompressionLevel");
            }

            OperationHost.PutData(E.Key, FileName, FileStream, compressEncodedFile, compressionLevel);

            E.EntityName = FileName;
            E.Ordinal = Ordinal;
            E.Created = Created;
            E.Modified = Modified;
            E.AuthorEntity = this.setUser(Author);
            E.EditorEntity = this.setUser(Editor);
            // FileStream.Length is read after PutData has consumed the stream, so the stream must
            // support seeking and reporting its length.
            E.FileSize = FileStream.Length;
            return E;
        }

        /// <summary>
        /// Matches only the legacy binary Office extensions, without regard to case. A null name
        /// leaves the type empty, and a name with no dot gives the whole name as its type.
        /// </summary>
        protected bool isOfficeDoc(string FileName)
        {
            string type = string.Empty;

            try { type = FileName.Substring(FileName.LastIndexOf('.') + 1); }
            catch { }

            if (type.ToUpper() == "DOC" || type.ToUpper() == "XLS" || type.ToUpper() == "PPT")
                return true;

            return false;
        }

        /// <summary>
        /// Returns the name unchanged when it is null or empty, when no remap setting is present,
        /// or when parsing or deserialising fails. Every exception is swallowed.
        /// </summary>
        public string remapWFAssociationName(string AssociationName)
        {
            if ((AssociationName != null) && (AssociationName != string.Empty))
            {
                // Check for anything that will transform the workflow
                try
                {
                    object IsEnabled = string.Empty;
                    if (this.OperationHost.TestSetting(false, "Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent", Constants.WorkflowEventSettings.RemapName.ToString(), out IsEnabled))
                    {
                            XmlDocument doc = new XmlDocument();
                            // Setting a null resolver keeps the setting XML from loading external
                            // entities or DTDs.
                            doc.XmlResolver = null;
                            doc.LoadXml(IsEnabled.ToString());
                            XmlNodeReader reader = new XmlNodeReader(doc.ChildNodes[0]);

                            System.Xml.Serialization.XmlSerializer deserializer = new System.Xml.Serialization.XmlSerializer(typeof(WFAssociationNameRemap));
                            WFAssociationNameRemap remapList = (WFAssociationNameRemap)deserializer.Deserialize(reader);

                            if (remapList != null)
                            {
                                foreach (WFAssociation workflow in remapList.WorkFlowAssociations)
                                {
                                    // The match ignores case, and only the first matching entry in
                                    // the list is applied.
                                    if (string.Compare(workflow.OldName, AssociationName, true) == 0)
                                    {
                                        AssociationName = workflow.NewName;
                                        break; // assume first rename is correct
                                    }
                                }
                            }
                    }
                }
                catch { }
            }
            return AssociationName;
        }

        /// <summary>
        /// Helps replicate an on going workflow by using knowledge from the work flow task
        /// </summary>
        /// <param name="Web">WebEntity being copied to</param>
        /// <param name="WorkflowTask">the source list item on the task list</param>
        public void ThreeStateWorkflow(ReplicatorWebEntity Web, ReplicatorListItemEntity WorkflowTask, bool source)
        {


            Guid WorkflowInstanceID = Guid.Empty;
            Guid WorkflowListID = Guid.Empty;
            int WorkflowItemID = -1;

            // If the task does not carry workflow link fields, the ids stay Guid.Empty and -1. The
            // list lookup below then fails and the method returns without doing anything.
            try
            {
                SPObjects.SPListItem refToSPListItem = WorkflowTask.GetSPListItem();
                WorkflowInstanceID = new Guid(refToSPListItem["WorkflowInstanceID"].ToString());
                WorkflowListID = new Guid(refToSPListItem["WorkflowListId"].ToString());
                WorkflowItemID = Convert.ToInt32(refToSPListItem["WorkflowItemId"].ToString());
            }
            catch
            {
                //various error for needed parent list or any workflow from unknown locations should be skipped
            }
            ReplicatorListEntity parentList_Source; //the list where the workflow is anchored
            if (source)
            {
                try
                {
                    parentList_Source = new ReplicatorListEntity();
                    parentList_Source.SetSPList(Web, Web.GetSPWeb().Lists[WorkflowListID]);
                }
                catch
                {
                    //various error for needed parent list or any workflow from unknown locations should be skipped
                    return;
                }
            }
            else
            {
                try
                {
                    parentList_Source = new ReplicatorListEntity();
                    parentList_Source.SetSPList(Web, Web.GetSPWeb().Lists[WorkflowListID]);
                }
                catch
                {
                    //various error for needed parent list or any workflow from unknown locations should be skipped
                    return;
                }
            }

            if(null != parentList_Source)
            {
                // The workflow is located by its item id and instance id in the anchoring list.
                // Both must exist on this web, or indexing throws.
                SPObjects.Workflow.SPWorkflow workflow = parentList_Source.GetSPList().GetItemById(WorkflowItemID).Workflows[WorkflowInstanceID];
                WorkflowTaskOperations wftr = new WorkflowTaskOperations();
                wftr.OperationHost = this.OperationHost;

                #region Process the history list (create at and Originator
                if (source)
                {
                    // A workflow without a history list falls back to its own Created time. Note
                    // that this is stored in Created, not WorkflowCreatedDate.
                    if (Guid.Empty == workflow.HistoryListId)
                    {
                        WorkflowTask.Created = Convert.ToDateTime(workflow.Created);
                    }
                    else
                    {
                        WorkflowTask.WorkflowCreatedDate = Convert.ToDateTime(wftr.WorkflowHistoryCreateDate(Web.ParentSite.GetSPSite(), workflow.HistoryList.SchemaXml, workflow.HistoryListId.ToString(), workflow.ItemId.ToString(), workflow.InstanceId.ToString()));
                        WorkflowTask.WorkflowInitiator = wftr.GetWorkflowApprover(Web.ParentSite, workflow.HistoryList.SchemaXml, workflow.HistoryListId.ToString(), workflow.ItemId.ToString(), workflow.InstanceId.ToString());
                        wftr.UpdateWorkflowHistoryFlag(Web.ParentSite.GetSPSite(), workflow.HistoryList.SchemaXml, workflow.HistoryListId.ToString(), workflow.ItemId.ToString(), workflow.InstanceId.ToString());
                    }
                }
                else
                {
                    if (null != WorkflowTask.WorkflowInitiator)
                    {
                        ReplicatorUserEntity WorkflowApprover = (ReplicatorUserEntity)WorkflowTask.WorkflowInitiator;
                        UserOperations uSsO = new UserOperations(this.OperationHost);

                        // The initiator is matched against existing users on the target site
                        // first, and is created only when it is missing.
                        ReplicatorUserEntity TargetApprover = (ReplicatorUserEntity)uSsO.FindEntity(Web.ParentSite, WorkflowApprover, null);
                        if (null == TargetApprover)
                            TargetApprover = (ReplicatorUserEntity)uSsO.CreateEntity(WorkflowApprover, WorkflowApprover, Web.ParentSite);
                        SPObjects.SPUser TargetUser = (SPObjects.SPUser)TargetApprover.PlatformEntity;

                        // The date is passed as text with a 12-hour clock and an AM/PM marker,
                        // such as "05-Mar-2014 02:07:09 PM".
                        wftr.UpdateWorkflowHistory(Web.ParentSite.GetSPSite(), workflow.HistoryList.SchemaXml, workflow.HistoryListId.ToString(), WorkflowTask.WorkflowCreatedDate.ToString("dd-MMM-yyyy hh:mm:ss tt"), workflow.ItemId.ToString(), workflow.InstanceId.ToString(), TargetUser.ID.ToString(), Web.GetSPWeb().CurrentUser.Name, TargetUser.Name);
                    }
                }
                #endregion
            }

        }

        /// <summary>
        /// Puts the original check-out user back on the target file, keeping the previous check-out
        /// date for both date arguments. The current web user is recorded as the modifier. Nothing
        /// is done when the site has no SOM connection artifact.
        /// </summary>
        protected void revertCheckoutUser(ReplicatorWebEntity ParentWeb, ReplicatorListItemEntity ListItem)
        {
            DateTime prevCheckoutDate = ListItem.GetSPListItem().File.CheckedOutDate;
            ReplicatorSiteEntity ParentSite = ParentWeb.ParentSite;
            ISOMConnectionArtifact somConnection = (ISOMConnectionArtifact)OperationHost.Connection.FetchConnectionArtifactForEntity(ParentSite);
            if (somConnection != null)
            {
                ReplicatorUserEntity CheckOutUser = new ReplicatorUserEntity();
                CheckOutUser.SetSPUser(ParentSite, ListItem.GetSPListItem().File.CheckedOutBy);
                ReplicatorUserEntity ModifiedBy = new ReplicatorUserEntity();
                ModifiedBy.SetSPUser(ParentSite, ListItem.ParentList.ParentWeb.GetSPWeb().CurrentUser);

                somConnection.UpdateCheckOut(ListItem.ParentList.ParentWeb, ListItem, prevCheckoutDate, prevCheckoutDate, CheckOutUser, ModifiedBy);
            }
        }

        /// <summary>
        /// Returns true only when the target item has a running workflow from the approval template
        /// and the incoming item is already approved. In that case the update is skipped, so the
        /// running approval is not disturbed.
        /// </summary>
        protected bool checkForApprovalWorkFlow(ReplicatorListItemEntity NewListItem, ReplicatorListItemEntity TargetListItem)
        {
            bool isApproved = false;
            SPObjects.SPListItem ExistingListItem = null;
            if (TargetListItem != null)
            {
                ExistingListItem = TargetListItem.GetSPListItem();
            }
            if (ExistingListItem != null && ExistingListItem.Workflows.Count > 0)
            {
                foreach (SPObjects.Workflow.SPWorkflow workflow in ExistingListItem.Workflows)
                {
                    // workflow.ParentAssociation.BaseTemplate was null..
                    if (workflow.ParentAssociation.BaseTemplate != null && workflow.ParentAssociation.BaseTemplate.Id == new Guid(APPROVAL_WF) && workflow.InternalState == SPObjects.Workflow.SPWorkflowState.Running && (SPObjects.SPModerationStatusType)NewListItem.ModerationStatus == SPObjects.SPModerationStatusType.Approved)
                    {
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("Apply Event", "Skipping List Item because the document is already approved.");
                        isApproved = true;
                        break;
                    }
                }
            }
            return isApproved;
        }

        
        #region Lock look and feel events
        /// <summary>
        /// Lock all the list-level colleciton events. This method is used in cases like applying list item events, where no list-level 
		/// information would be replicated - just list-item information.
        /// </summary>
        /// <param name="ParentWeb">Web to find the list on.</param>
        /// <param name="ParentList">List that we need to lock the look and feel events on.</param>
        /// <param name="ListItemEntity">List Item to lock events for.</param>
        private void lockLookAndFeelEvents(ReplicatorWebEntity ParentWeb, ReplicatorListEntity ParentList, ReplicatorListItemEntity ListItemEntity)
        {
            // Locks the list's look-and-feel events, then the list itself by title, and then all
            // data in it. This way, applying item changes raises no list-level events that would
            // replicate back.
            if (ParentList != null)
            {
                (new ListOperations() { OperationHost = OperationHost }).LockLookAndFeelEvents(ParentList.ParentEntity, ParentList);

				// lock the list
                OperationHost.LockEntity((int)SOMChangeLockLevels.LockTable, ParentWeb.EntityId, ParentList.Title, true, false);
			    // lock all items in the list.
				OperationHost.LockEntity((int)SOMChangeLockLevels.LockTableData, ParentList.EntityId, string.Empty, true, false);
            }
        }
        #endregion

        #region Lock SPRole collection events
        /// <summary>
        /// Lock the specified role on the specified web entity.
        /// </summary>
        /// <param name="ParentWeb">Web entity to lock the role on.</param>
        private void lockRoleEvents(ReplicatorWebEntity ParentWeb)
        {
            try
            {
                // Locks each role by name and id at the container, item and data levels. When the
                // web is not the root web, it also locks the root web's roles, because those can
                // be inherited. Any failure is swallowed, so locking is best effort.
                foreach (SPObjects.SPRole role in ParentWeb.GetSPWeb().Roles)
                {
                    OperationHost.LockEntity((int)SOMChangeLockLevels.LockContainer, ParentWeb.EntityId, role.Name, true, false);
                    OperationHost.LockEntity((int)SOMChangeLockLevels.LockItem, ParentWeb.EntityId, role.ID.ToString(), true, false);
                    OperationHost.LockEntity((int)SOMChangeLockLevels.LockItemData, ParentWeb.EntityId, role.ID.ToString(), true, false);
                }

                if (ParentWeb.GetSPWeb().IsRootWeb == false)
                {
                    foreach (SPObjects.SPRole role in ParentWeb.GetSPWeb().Site.RootWeb.Roles)
                    {
                        OperationHost.LockEntity((int)SOMChangeLockLevels.LockContainer, ParentWeb.EntityId, role.Name, true, false);
                        OperationHost.LockEntity((int)SOMChangeLockLevels.LockItem, ParentWeb.EntityId, role.ID.ToString(), true, false);
                        OperationHost.LockEntity((int)SOMChangeLockLevels.LockItemData, ParentWeb.EntityId, role.ID.ToString(), true, false);
                    }
                }
            }
            catch { }
        }
        #endregion
        #endregion
    }
}
