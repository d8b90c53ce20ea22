/*
 * Adapts the generic replicator event controller to single list items, so every step works against
 * a list and an item. It finds the item's parent list from the connection type and the parent
 * container, and it copies the item's file into the package's BitBucket. It also fills in the
 * list, item and user details of the event record from the target, new or raw SharePoint event, in
 * that order. The conflict, ignore and skip handlers share one origin-URL fallback chain and
 * record against the target's site and web when those are known. The owner and updater overrides
 * run the base step first and then apply the editor found in the target's site.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.EntityOperations;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Microsoft.SharePoint;
using Lorvevex.Replicator;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.EntityOperations.SOM;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
using Lorvevex.Replicator.Utilities.Settings;
using Lorvevex.Replicator.Utilities.Databases;

namespace Brabefen.Replicator.EventControllers
{
    /// <summary>
    /// Invokes miscellaneous event controller methods depending upon the state of the controller and 
    /// the type of replication connection
    /// </summary>
    internal class ListItemController : ReplicatorEventController
    {        
        #region Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public ListItemController()
            : base()
        {
        }

        #endregion

        #region Public Properties
        /// <summary>
        /// Resolves to the ParentEntity cast as a ReplicatorListEntity
        /// </summary>
        protected ReplicatorListEntity ParentList
        {
            // The cast throws InvalidCastException when ParentEntity holds some other entity type,
            // while a null ParentEntity comes back as null.
            get { return (ReplicatorListEntity)ParentEntity; }
            // The setter writes straight to ParentEntity, so any check of ParentEntity sees a
            // value stored here.
            set { ParentEntity = value; }
        }

        /// <summary>
        /// Resolves to the OldEntity cast as a ReplicatorListItemEntity
        /// </summary>
        public ReplicatorListItemEntity OldListItemEntity
        {
            // Returns null when the event has no old entity, and throws on the cast when the old
            // entity is not a list item.
            get { return (ReplicatorListItemEntity)ControllerEvent.OldEntity; }  
        }

        /// <summary>
        /// Resolves to the NewEntity cast as a ReplicatorListItemEntity
        /// </summary>
        public ReplicatorListItemEntity NewListItemEntity
        {
            // Reads the event's new entity with the same cast rules as OldListItemEntity.
            get { return (ReplicatorListItemEntity)ControllerEvent.NewEntity; }
        }

        /// <summary>
        /// Resolves to the TargetEntity cast as a ReplicatorListItemEntity
        /// </summary>
        public ReplicatorListItemEntity TargetListItemEntity
        {
            // Several members below test this for null before use, since the target may not exist
            // yet.
            get { return (ReplicatorListItemEntity)ControllerEvent.TargetEntity; }
            // Stores the value on the controller event itself, so all members that read
            // TargetEntity see it.
            set { ControllerEvent.TargetEntity = value; }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Overrides the base FindParent() method
        /// <para>Attempts to find the ParentEntity of the NewEntity or OldEntity using the entity's 
        /// synchronized identifier. If the ParentEntity is not found, a new Entity is generated from
        /// the ParentContainer</para>
        /// <para>This method is generally invoked within the Before() method of the derived event controller.</para>
        /// </summary>
        /// <exception cref="ReplicatorExceptionBase">Indicates that an error occured while finding the parent entity</exception>
        public override void FindParent()
        {

            //Trace
            if (GeneralSettings.TraceInfo)
            {
                // Each trace call here is guarded by TraceInfo, so tracing adds no work when it is
                // off.
                GeneralSettings.TraceExecution("ListItemController::FindParent", "Start", this.Event.EventID);
            }

            // Validate the event
            if (this.ControllerEvent.OldEntity == null)
            {
                // This should not occur if we're invoking the Event Controllers properly, but would indicate that
                // the Connector object is not retrieving the parent entity
                ReplicatorException.ThrowException(ResourceText.GetString("MISSING_OLD_ENTITY"), false);
            }

            // Reset parent entity
            this.ParentEntity = null;

            // Init List Name
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ListItemController::FindParent", "List name", this.OldListItemEntity.ListName, this.Event.EventID);
            }
            // This read relies on the OldEntity check above, since a missing old entity would fail
            // here on the null cast result.
            string strListName = this.OldListItemEntity.ListName;
            // Stays empty unless a parent web is found, so a failure before that point reports an
            // empty web name.
            string strWebName = string.Empty;

            try
            {
                // The connection kind is told apart by its type name. An SOM connection resolves
                // the list through the server object model, a name containing "tornenor" takes
                // the container as is, and any other kind leaves ParentEntity null.
                if (this.Connection.GetType().FullName.Contains("SOM"))
                {
                    // Remains null for any container that is not a web, list or folder, which
                    // leads to the ArgumentNullException below.
                    ReplicatorWebEntity ParentWeb = null;

                    // Determine parentweb
                    if (this.ParentContainer is IWebEntity)
                    {
                        // A web container leaves ParentEntity null, which forces the name lookup
                        // below.
                        ParentWeb = (ReplicatorWebEntity)this.ParentContainer;
                    }
                    else if (this.ParentContainer is ReplicatorListEntity)
                    {
                        ParentWeb = ((ReplicatorListEntity)this.ParentContainer).ParentWeb;
                        // A list container becomes the provisional parent, and the name lookup is
                        // skipped if its name matches the item's list name.
                        this.ParentEntity = this.ParentContainer;
                    }
                    else if (this.ParentContainer is ReplicatorFolderEntity)
                    {
                        ParentWeb = ((ReplicatorFolderEntity)this.ParentContainer).ParentList.ParentWeb;
                        // A folder container supplies its owning list as the provisional parent.
                        this.ParentEntity = ((ReplicatorFolderEntity)this.ParentContainer).ParentList;
                    }

                    // Determine parent url for possible logging in case of no match
                    if (ParentWeb != null)
                    {
                        // IncludeRootFolder is set on the lists collection before it is indexed by
                        // name below.
                        ParentWeb.GetSPWeb().Lists.IncludeRootFolder = true;
                        strWebName = ParentWeb.GetSPWeb().ServerRelativeUrl;
                        // The root web has an empty server-relative URL, so "/" takes its place in
                        // the failure message.
                        if (strWebName.Length == 0)
                        {
                            strWebName = "/";
                        }
                        // An ArgumentException from the lookup is swallowed, so ParentEntity keeps
                        // whatever the container step set, which is null for a web container.
                        try
                        {
                            // Example: with container list "Documents" and item list "Documents"
                            // nothing is looked up, while item list "Tasks" replaces the parent
                            // with the web's "Tasks" list.
                            if (this.ParentEntity == null || strListName != this.ParentEntity.EntityName)
                            {
                                SPList foundList = ParentWeb.GetSPWeb().Lists[strListName];
                                ReplicatorListEntity parentList = new ReplicatorListEntity();
                                parentList.SetSPList(ParentWeb, ParentWeb.GetSPWeb().Lists[strListName]);
                                this.ParentEntity = parentList;
                            }
                        }
                        catch (ArgumentException) { }
                    }
                    else
                    {
                        // This exception is caught at once by the outer handler and wrapped with
                        // the list name and the still-empty web name.
                        throw new ArgumentNullException(ResourceText.GetString("COULD_NOT_DETERMINE_PARENT_WEB"));
                    }
                }
                else if (this.Connection.GetType().FullName.ToLower().Contains("tornenor"))
                {
                    this.ParentEntity = this.ParentContainer;
                }
            }
            catch (Exception ex)
            {
                // Every failure in the lookup is wrapped in a ReplicatorException that names the
                // list and web, with the cause kept as the inner exception.
                throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_LIST", strListName, strWebName), ex);
            }

            // Trace
            if (GeneralSettings.TraceInfo)
            {
                // A null ParentEntity here is not an error: it is only traced as "List not found".
                if (this.ParentEntity != null)
                {
                    GeneralSettings.TraceExecution("ListItemController::FindParent", "List found", this.Event.EventID);
                }
                else
                {
                    GeneralSettings.TraceExecution("ListItemController::FindParent", "List not found", this.Event.EventID);
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ListItemController::FindParent", "End", this.Event.EventID);
            }
        }

        /// <summary>
        /// Overrides the base SaveItems() method
        /// <para>Saves the TargetListItemEntity file to the BitBucket of the replication package</para>
        /// <para>This method is generally invoked within the Before() method of the derived event controller.</para>
        /// </summary>
        public override void SaveItems()
        {
            // Without a target item there is no file, so nothing is added to the package.
            if (this.TargetListItemEntity != null)
            {
                // Defaults are no optimization and a compression level of -1, which are passed on
                // unchanged for files that are not zip-compressed.
                bool optimizeZipFile = false;
                short compressionLevel = -1;
                // Both conditions must hold: ZipHelper must judge the file name zip-compressed,
                // and the general setting must be enabled.
                if (ZipHelper.isZipCompressedFile(this.TargetListItemEntity.GetSPListItem().File.Name) && this.GetConfiguration<bool>("Replicator.Settings.GeneralSettings.EnableZipFileFormatOptimizationProcessing"))
                {
                    optimizeZipFile = true;
                    // The compression level is read from configuration only when optimization is
                    // on.
                    compressionLevel = this.GetConfiguration<short>("Replicator.Settings.GeneralSettings.DocxRezipCompressionLevel");
                }

                // Get a read only stream to the file item & add it to the BitBucket
                using (Stream strmStream = this.TargetListItemEntity.GetSPListItem().File.OpenBinaryStream())
                {
                    // The entry is keyed by the event ID and the file name. The stream is disposed
                    // as soon as AddItem returns.
                    this.Event.ReplicationPackage.BitBucket.AddItem(this.Event.EventID, string.Empty, this.TargetListItemEntity.GetSPListItem().File.Name, strmStream, optimizeZipFile, compressionLevel);
                }
            }
        }

        /// <summary>
        /// Overrides the base SaveEventDetails() method
        /// <para>SaveEventDetails() is called from the Save() method of the EventController class.</para>
        /// <para>This method should be overridden to save the specified custom properties to the Replication Events Database.</para>
        /// <para>Calling this method prior to calling a base method which manages event tracking will insure that entity properties are stored correctly.</para>
        /// </summary>
        /// <param name="WebApplicationID">Identifier of the Web Application</param>
        /// <param name="ReplicationMapID">Identifier of the Replication Map</param>
        /// <param name="SiteId">Unique identifier of the Parent Site</param>
        /// <param name="WebId">Unique identifier of the Parent Web</param>
        /// <param name="ListId">Unique identifier of the Parent List</param>
        /// <param name="ItemId">Item Identifier of the List Item</param>
        /// <param name="ItemGuid">Unique identifier for the List Item</param>
        /// <param name="ItemName">Title of the List Item</param>
        /// <param name="UserLoginName">The Login Name of the Entity Editor</param>
        public override void SaveEventDetails(Guid WebApplicationID, Guid ReplicationMapID, Guid SiteId, Guid WebId, Guid ListId, int ItemId, Guid ItemGuid, string ItemName, string UserLoginName)
        {
            // These defaults reach the base call when none of the three sources below applies. The
            // ListId, ItemId and ItemGuid parameters are not forwarded; the base receives these
            // locals instead.
            Guid listId = Guid.Empty;
            int itemId = int.MinValue;
            Guid itemGuid = Guid.Empty;
            // Sources are tried in order (target item, then new item, then the raw SharePoint
            // event), and only the first match supplies values.
            if (this.ControllerEvent.TargetEntity is ReplicatorListItemEntity)
            {
                listId = this.TargetListItemEntity.ListId;
                itemId = this.TargetListItemEntity.Id;
                itemGuid = this.TargetListItemEntity.EntityId;
                // A login name passed by the caller is kept. Only a blank one is replaced by the
                // editor looked up for the target item.
                if (string.IsNullOrEmpty(UserLoginName))
                {
                    // The editor is resolved in the target's parent site, using the list item
                    // loaded from SharePoint.
                    ReplicatorUserEntity editorEntity = this.TargetListItemEntity.GetEditorForListItem(this.TargetListItemEntity.ParentList.ParentWeb.ParentSite,
                        this.ParentEntity, this.TargetListItemEntity.GetSPListItem());
                    if (editorEntity != null)
                    {
                        UserLoginName = editorEntity.EntityName;
                    }
                }
                if (string.IsNullOrEmpty(ItemName))
                {
                    if (!string.IsNullOrEmpty(this.TargetListItemEntity.Title))
                    {                        
                        if (!string.IsNullOrEmpty(this.TargetListItemEntity.EntityName))
                        {
                            ItemName = this.TargetListItemEntity.EntityName;
                        }
                        else
                        {
                            ItemName = this.TargetListItemEntity.FullName;
                        }
                    }
                    else
                    {
                        ItemName = this.TargetListItemEntity.Title;
                    }
                    // The SharePoint item's Name is the final fallback when every entity name is
                    // blank.
                    if (string.IsNullOrEmpty(ItemName))
                    {
                        SPListItem spli = this.TargetListItemEntity.GetSPListItem();
                        if (spli != null)
                        {
                            ItemName = spli.Name;
                        }
                    }
                }
            }
            else if (this.ControllerEvent.NewEntity is ReplicatorListItemEntity)
            {
                listId = this.NewListItemEntity.ListId;
                itemId = this.NewListItemEntity.Id;
                itemGuid = this.NewListItemEntity.EntityId;
                // Here the editor comes from the new entity's own EditorEntity, with no lookup.
                if (string.IsNullOrEmpty(UserLoginName))
                {
                    if (this.NewListItemEntity.EditorEntity != null)
                    {
                        UserLoginName = this.NewListItemEntity.EditorEntity.EntityName;
                    }
                }
                // Example: with Title "Report" the name is "Report"; with no Title it is
                // EntityName, or FullName when EntityName is blank.
                if (string.IsNullOrEmpty(ItemName))
                {
                    if (string.IsNullOrEmpty(this.NewListItemEntity.Title))
                    {
                        if (!string.IsNullOrEmpty(this.NewListItemEntity.EntityName))
                        {
                            ItemName = this.NewListItemEntity.EntityName;
                        }
                        else
                        {
                            ItemName = this.NewListItemEntity.FullName;
                        }
                    }
                    else
                    {
                        ItemName = this.NewListItemEntity.Title;
                    }
                }
            }
            else if (this.Event.SharePointEvent != null)
            {

                listId = this.Event.SharePointEvent.ListID;
                itemId = this.Event.SharePointEvent.ItemID;
                itemGuid = this.Event.SharePointEvent.ItemGuid;
                // Any failure while reading the user is swallowed, so the login name stays as it
                // was passed.
                try
                {
                    // A UserId of -1 skips the user lookup entirely.
                    if (string.IsNullOrEmpty(UserLoginName) && this.Event.SharePointEvent.UserId != -1)
                    {
                        UserLoginName = this.Event.SharePointEvent.User.LoginName;
                    }
                }
                catch
                {
                }
                // Fallback order is ItemName, then PreviousName, then Description. Example: an
                // empty ItemName with PreviousName "old.docx" records "old.docx".
                if (string.IsNullOrEmpty(ItemName))
                {
                    if (!string.IsNullOrEmpty(this.Event.SharePointEvent.ItemName))
                    {
                        ItemName = this.Event.SharePointEvent.ItemName;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(this.Event.SharePointEvent.PreviousName))
                        {
                            ItemName = this.Event.SharePointEvent.Description;
                        }
                        else
                        {
                            ItemName = this.Event.SharePointEvent.PreviousName;
                        }
                    }
                }

            }
            //Call Base Method
            base.SaveEventDetails(WebApplicationID, ReplicationMapID, SiteId, WebId, listId, itemId, itemGuid, ItemName, UserLoginName);
        }

        /// <summary>
        /// Overrides the base ReplicaterEventController.MarkConflict method.
        /// </summary>
        /// <param name="StatusMessage"></param>
        /// <param name="ConflictResult"></param>
        /// <param name="ConflictDescription"></param>
        protected override void MarkConflict(string StatusMessage, ConflictResult ConflictResult, string ConflictDescription)
        {
            string strPackageName = string.Empty;
            // The value is parsed from its own name, giving a ConflictResult that is then passed
            // to the message generators.
            ConflictResult peConflictResult = (ConflictResult)Enum.Parse(typeof(ConflictResult), ConflictResult.ToString());

            // A package that cannot be read leaves the name empty, and the conflict message is
            // still built.
            try
            {
                strPackageName = this.Event.ReplicationPackage.Name;
            }
            catch
            {
            }
            // The message generated here, not the StatusMessage or ConflictDescription arguments,
            // is what gets recorded.
            string strConflictMessageDescription = Connection.GenerateConflictMessage(this.NewListItemEntity, this.TargetListItemEntity, this.ParentList, peConflictResult, strPackageName);

            string Origin = this.Event.ReplicationPackage.CurrentPackageConnection.Server.URL;
            if (Origin.Substring(Origin.IndexOf("//")).Length.Equals(2))
            {
                // The queue item's server URL is the second candidate for the origin.
                Origin = this.Event.ReplicationPackage.CurrentPackageConnection.QueueItem.Server.URL;
            }
            // Still hostless: the origin comes from the publish server registered for the
            // package's origin web application.
            if (Origin.Substring(Origin.IndexOf("//")).Length.Equals(2))
            {
                PublishServer PublishServer = null;
                // A failed publish-server lookup is swallowed and handled like a missing server.
                try
                {
                    PublishServer = this.Event.Replicator.PublishServers.GetPublishServerByExternalID(this.Event.ReplicationPackage.OriginWebApplicationId);
                }
                catch { }
                if (PublishServer != null)
                {
                    Origin = PublishServer.Url;
                }
                else
                {
                    // With no usable URL, a localized placeholder names the origin in the email.
                    Origin = ResourceText.GetString("THE_SOURCE_SITE");
                }
            }
            // The administrator email uses the resolved origin, while the status message uses the
            // package name.
            string strAdministratorEmailMessage = Connection.GenerateConflictEmail(this.NewListItemEntity, this.TargetListItemEntity, this.ParentList, peConflictResult, Origin);

            //Mark Conflict in table as before
            if (this.TargetListItemEntity != null && this.TargetListItemEntity.ParentList != null)
            {
                ReplicatorWebEntity WebEntity = TargetListItemEntity.ParentList.ParentWeb;
                this.Event.MarkConflict(WebEntity.ParentSite, WebEntity, strConflictMessageDescription, ConflictResult, strAdministratorEmailMessage, null, null);
            }
            else
            {
                base.MarkConflict(strConflictMessageDescription, ConflictResult, strAdministratorEmailMessage);
            }
        }


        /// <summary>
        /// Overrides the base ReplicaterEventController.MarkIgnoreConflict method.
        /// </summary>
        /// <param name="StatusMessage"></param>
        /// <param name="ConflictResult"></param>
        /// <param name="ConflictDescription"></param>
        protected override void MarkIgnoreConflict(string StatusMessage, ConflictResult ConflictResult, string ConflictDescription)
        {
            string strPackageName = string.Empty;
            // Message text and origin are resolved exactly as in MarkConflict. Only the recording
            // call differs.
            ConflictResult peConflictResult = (ConflictResult)Enum.Parse(typeof(ConflictResult), ConflictResult.ToString());

            try
            {
                strPackageName = this.Event.ReplicationPackage.Name;
            }
            catch
            {
            }
            string strConflictMessageDescription = Connection.GenerateConflictMessage(this.NewListItemEntity, this.TargetListItemEntity, this.ParentList, peConflictResult, strPackageName);

            string Origin = this.Event.ReplicationPackage.CurrentPackageConnection.Server.URL;
            if (Origin.Substring(Origin.IndexOf("//")).Length.Equals(2))
            {
                Origin = this.Event.ReplicationPackage.CurrentPackageConnection.QueueItem.Server.URL;
            }
            // The same hostless test as in MarkConflict, applied after the queue-item fallback.
            if (Origin.Substring(Origin.IndexOf("//")).Length.Equals(2))
            {
                PublishServer PublishServer = null;
                try
                {
                    PublishServer = this.Event.Replicator.PublishServers.GetPublishServerByExternalID(this.Event.ReplicationPackage.OriginWebApplicationId);
                }
                catch { }
                if (PublishServer != null)
                {
                    Origin = PublishServer.Url;
                }
                else
                {
                    Origin = ResourceText.GetString("THE_SOURCE_SITE");
                }
            }
            string strAdministratorEmailMessage = Connection.GenerateConflictEmail(this.NewListItemEntity, this.TargetListItemEntity, this.ParentList, peConflictResult, Origin);

            //Mark Conflict in table as before
            if (this.TargetListItemEntity != null && this.TargetListItemEntity.ParentList != null)
            {
                ReplicatorWebEntity WebEntity = TargetListItemEntity.ParentList.ParentWeb;
                this.Event.MarkIgnoreConflict(WebEntity.ParentSite, WebEntity, strConflictMessageDescription, ConflictResult, strAdministratorEmailMessage, null, null);
            }
            else
            {
                base.MarkIgnoreConflict(strConflictMessageDescription, ConflictResult, strAdministratorEmailMessage);
            }
        }


        /// <summary>
        /// Overrides the base ReplicaterEventController.MarkSkipped method.
        /// </summary>
        /// <param name="StatusMessage"></param>
        /// <param name="ConflictResult"></param>
        /// <param name="ConflictDescription"></param>
        protected override void MarkSkipped(string StatusMessage, ConflictResult ConflictResult, string ConflictDescription)
        {
            string strPackageName = string.Empty;
            // Skipped events build their message, origin and email the same way as conflicts.
            ConflictResult peConflictResult = (ConflictResult)Enum.Parse(typeof(ConflictResult), ConflictResult.ToString());

            try
            {
                strPackageName = this.Event.ReplicationPackage.Name;
            }
            catch
            {
            }
            string strConflictMessageDescription = Connection.GenerateConflictMessage(this.NewListItemEntity, this.TargetListItemEntity, this.ParentList, peConflictResult, strPackageName);

            string Origin = this.Event.ReplicationPackage.CurrentPackageConnection.Server.URL;
            if (Origin.Substring(Origin.IndexOf("//")).Length.Equals(2))
            {
                Origin = this.Event.ReplicationPackage.CurrentPackageConnection.QueueItem.Server.URL;
            }
            if (Origin.Substring(Origin.IndexOf("//")).Length.Equals(2))
            {
                PublishServer PublishServer = null;
                try
                {
                    PublishServer = this.Event.Replicator.PublishServers.GetPublishServerByExternalID(this.Event.ReplicationPackage.OriginWebApplicationId);
                }
                catch { }
                if (PublishServer != null)
                {
                    Origin = PublishServer.Url;
                }
                else
                {
                    Origin = ResourceText.GetString("THE_SOURCE_SITE");
                }
            }
            string strAdministratorEmailMessage = Connection.GenerateConflictEmail(this.NewListItemEntity, this.TargetListItemEntity, this.ParentList, peConflictResult, Origin);

            //Mark Conflict in table as before
            if (this.TargetListItemEntity != null && this.TargetListItemEntity.ParentList != null)
            {
                ReplicatorWebEntity WebEntity = TargetListItemEntity.ParentList.ParentWeb;
                this.Event.MarkSkipped(WebEntity.ParentSite, WebEntity, strConflictMessageDescription, ConflictResult, strAdministratorEmailMessage, null, null);
            }
            else
            {
                base.MarkSkipped(strConflictMessageDescription, ConflictResult, strAdministratorEmailMessage);
            }
        }

        /// <summary>
        /// Overrides the base SetItemOwner method.
        /// </summary>
        public override void SetItemOwner()
        {
            //Call Base Method
            base.SetItemOwner();

            // Any failure here, such as a missing editor or a user not found, is swallowed, so the
            // owner set by the base step stays.
            try
            {
                // Only list-item targets take part. Other targets keep what the base step did.
                if (this.ControllerEvent.TargetEntity != null && this.ControllerEvent.TargetEntity is ReplicatorListItemEntity)
                {
                    ReplicatorUserEntity userSearch = new ReplicatorUserEntity();
                    // The search entity carries only the editor's name, which is the key
                    // FindEntity matches on in the target's site.
                    userSearch.EntityName = this.TargetListItemEntity.EditorEntity.EntityName;
                    // This local hides the ParentList property and reads the target's own parent
                    // list, not the controller's ParentEntity.
                    ReplicatorListEntity ParentList = (ReplicatorListEntity)this.ControllerEvent.TargetEntity.ParentEntity;
                    ReplicatorUserEntity UpdatedBy = (ReplicatorUserEntity)new UserOperations(this).FindEntity(
                        ParentList.ParentWeb.ParentSite, userSearch, null);
                    // The editor found in the destination site becomes the event's item owner.
                    this.Event.SetItemOwner(UpdatedBy);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overrides the base SetItemUpdater method.
        /// </summary>
        public override void SetItemUpdater()
        {
            //Call Base Method
            base.SetItemUpdater();

            //Set updater after replication.
            try
            {
                // Mirrors SetItemOwner but sets the updater, with failures swallowed in the same
                // way.
                if (this.ControllerEvent.TargetEntity != null && this.ControllerEvent.TargetEntity is ReplicatorListItemEntity)
                {
                    ReplicatorUserEntity userSearch = new ReplicatorUserEntity();
                    // The target's editor name is the search key for the user lookup.
                    userSearch.EntityName = this.TargetListItemEntity.EditorEntity.EntityName;
                    ReplicatorListEntity ParentList = (ReplicatorListEntity)this.ControllerEvent.TargetEntity.ParentEntity;
                    ReplicatorUserEntity UpdatedBy = (ReplicatorUserEntity)new UserOperations(this).FindEntity(
                        ParentList.ParentWeb.ParentSite, userSearch, null);
                    // The updater is whatever user FindEntity returns for that name in the
                    // target's site.
                    this.Event.SetItemUpdater(UpdatedBy);
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
