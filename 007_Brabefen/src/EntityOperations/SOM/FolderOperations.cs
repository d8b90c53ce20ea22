/*
 * Reads and writes SharePoint folders for replication. FillEntity lists a folder's subfolders as
 * child entities. CreateEntity and UpdateEntity create, move or merge the target folder, then
 * apply content type order, attachments and locks. findFolder walks, and can build, a
 * slash-separated path below a root folder. Write operations resolve a folder's location by
 * joining the web root URL, the list root folder URL, the entity's folder path and its name
 * through buildFolderPath. Locks are registered with OperationHost, and UpdateEntity registers its
 * own locks before it calls the base update.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brabefen;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.Replicator;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint.Meetings;
using Constants = Brabefen.EntityOperations.SOM.Constants;
using Microsoft.SharePoint;

namespace Brabefen.EntityOperations.SOM
{
    /// <summary>
    /// Class inherits from <see cref="ListItemOperations"/>. 
    /// Containts functionality to perform operations on folders nested within a folder structure.
    /// Can read an existing folder structures and its items, creating duplicates of each.
    /// </summary>
    public class FolderOperations : ListItemOperations
    {
        /// <summary>
        /// Constructor for new <see cref="FolderOperations"/> object.
        /// </summary>
        /// <param name="OperationHost">Container of this <see cref="FolderOperations"/> instance.</param>
        public FolderOperations(IEntityOperationHost OperationHost)
            : base(OperationHost)
        {
        }

        /// <summary>
        /// Constructor for new <see cref="FolderOperations"/> object.
        /// </summary>
        public FolderOperations()
            : base()
        {
        }

        #region Read Operations

        /// <summary>
        /// Populates an EntityBase object with a specific fill level.
        /// </summary>
        /// <param name="Entity">Object to populate.</param>
        /// <param name="FillLevel">Indicates how much to populate the object.</param>
        /// <param name="EntityCustomFillLevelFlag">Determines (optionally) the custom options for a specific FillLevel.</param>
        /// <param name="AdditionalData">Additional information passed to the method to aid in populating the object.</param>
        override public void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
        {
            // Stays null when Entity is not a folder entity, and that sends the call to the base
            // FillEntity below.
            ReplicatorFolderEntity ThisEntity = null;
            
            if (Entity is ReplicatorFolderEntity)
                ThisEntity = Entity as ReplicatorFolderEntity;

            // The anchor flag is read for any non-null entity, folder or not. AdditionalData is
            // split on ':' and only the second part is used. "x:1" sets IsAnchorPoint true and
            // "x:0" sets it false, because any nonzero integer converts to true. "x" and "x:abc"
            // leave the flag unchanged.
            if (!string.IsNullOrEmpty(AdditionalData) && Entity != null)
            {
                string[] AdditionalParameter = AdditionalData.Split(':');
                if (AdditionalParameter.Length > 1)
                {
                    Int32 Result = 0;
                    if (Int32.TryParse(AdditionalParameter[1], out Result))
                        Entity.IsAnchorPoint = Convert.ToBoolean(Result);
                }
            }

            // A folder entity with a bound SPFolder is handled entirely here and never reaches
            // base.FillEntity, so only the ChildContainers part of FillLevel has an effect for it.
            if (ThisEntity != null && ThisEntity.GetSPFolder() != null)
            {

                if (TestFill(EntityFillLevel.ChildContainers, FillLevel))
                {
                    List<ReplicatorFolderEntity> FoundFolders = new List<ReplicatorFolderEntity>();
                    foreach (SPFolder Child in ThisEntity.GetSPFolder().SubFolders)
                    {
                        try
                        {
                            // Only subfolders backed by a list item become child entities, and
                            // each one is bound to the same parent list as this folder.
                            if (Child.Item != null)
                            {
                                ReplicatorFolderEntity FoundFolder = new ReplicatorFolderEntity();
                                FoundFolder.SetSPFolder(ThisEntity.ParentList, Child);
                                FoundFolders.Add(FoundFolder);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one subfolder is logged and skipped, so the remaining
                            // children are still collected.
                            BrabefenException.LogErrorException(ex);
                        }
                    }
                    // ChildContainers is replaced, not merged. With no qualifying subfolders it
                    // becomes an empty array.
                    Entity.ChildContainers = FoundFolders.ToArray();
                }
            }
            else
                base.FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);
        }

        #endregion

        #region Write Operations

        /// <summary>
        /// Creates an entity.
        /// </summary>
        /// <param name="OldEntity">Pre-change version of an entity.</param>
        /// <param name="NewEntity">Post-change version of an entity.</param>
        /// <param name="ParentEntity">Parent entity of TargetEntity.</param>
        /// <returns>Returns the created folder entity.</returns>
        override public IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
        {
            // These casts throw InvalidCastException when the entities are not folder and list
            // entities. ParentEntity must also be non-null, because its ParentWeb is read next.
            ReplicatorFolderEntity FolderEntity = (ReplicatorFolderEntity)OldEntity;
            ReplicatorFolderEntity NewFolderEntity = (ReplicatorFolderEntity)NewEntity;
            ReplicatorFolderEntity TargetFolderEntity = null;

            ReplicatorListEntity ListEntity = (ReplicatorListEntity)ParentEntity;
            ReplicatorWebEntity WebEntity = ListEntity.ParentWeb;
            ReplicatorSiteEntity SiteEntity = WebEntity.ParentSite;

            // ListUrl joins the web root folder's server-relative URL with the list root folder
            // URL. For example, "/sites/a/" plus "Docs" gives "/sites/a/Docs".
            Uri ListUrl = new Uri(ListEntity.GetSPList().ParentWeb.RootFolder.ServerRelativeUrl + ListEntity.GetSPList().RootFolder.Url, UriKind.Relative);
            // The path ends with the new entity's own name, so ParentFolder addresses the folder
            // being created, not its parent. Its Item is what the returned entity is bound to
            // after creation.
            SPFolder ParentFolder = ListEntity.GetSPList().ParentWeb.GetFolder(this.buildFolderPath(ListUrl.ToString(), NewFolderEntity.FolderPath, NewFolderEntity.EntityName));
            if (TargetFolderEntity == null)
            {
                try
                {
                    // createFolder builds the folder from NewFolderEntity.FullName, with the
                    // createMissingParentFolders setting passed through.
                    createFolder(WebEntity, FolderEntity, NewFolderEntity.FullName, ListEntity, createMissingParentFolders, true);
                    TargetFolderEntity = new ReplicatorFolderEntity();
                    TargetFolderEntity.SetSPListItem(ListEntity, ParentFolder.Item);
                    // The newly bound target is locked under the Folders event id before it is
                    // returned.
                    lockEntity(Constants.EventId.Folders, TargetFolderEntity, true, false);
                }
                catch (Exception ex)
                {
                    // Any failure is rethrown as a ReplicatorException that names the folder. The
                    // outer message is preferred, and the inner exception's message is used only
                    // when the outer one is empty.
                    string MessageToDisplay = ex.Message;
                    if (string.IsNullOrEmpty(MessageToDisplay) && ex.InnerException != null)
                        MessageToDisplay = ex.InnerException.Message;

                    throw new ReplicatorException(ResourceText.GetString("ERR_CREATING_FLDR_WITH_DETAILS", NewFolderEntity.FullName, MessageToDisplay));
                }
            }
            return TargetFolderEntity;
        }

        /// <summary>
        /// Updates an entity.
        /// </summary>
        /// <param name="OldEntity">Pre-change version of an entity.</param>
        /// <param name="NewEntity">Post-change version of an entity.</param>
        /// <param name="TargetEntity">Target entity, the entity to be updated.</param>
        /// <returns>Returns the updated target entity.</returns>
        public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
        {
            // TargetEntity must be non-null here, since its ParentList is read before any check.
            ReplicatorListItemEntity FolderEntity = (ReplicatorListItemEntity)OldEntity;
            ReplicatorListItemEntity NewFolderEntity = (ReplicatorListItemEntity)NewEntity;
            ReplicatorListItemEntity TargetFolderEntity = (ReplicatorListItemEntity)TargetEntity;

            ReplicatorListEntity ListEntity = TargetFolderEntity.ParentList;
            ReplicatorWebEntity WebEntity = ListEntity.ParentWeb;
            ReplicatorSiteEntity SiteEntity = WebEntity.ParentSite;

            // ParentFolderId stays Guid.Empty when nothing exists at the path the new entity
            // describes. That empty value selects the move branch below.
            Guid ParentFolderId = Guid.Empty;
            Uri ListUrl = new Uri(ListEntity.GetSPList().ParentWeb.RootFolder.ServerRelativeUrl + ListEntity.GetSPList().RootFolder.Url, UriKind.Relative);
            SPFolder ParentFolder = ListEntity.GetSPList().ParentWeb.GetFolder(this.buildFolderPath(ListUrl.ToString(), NewFolderEntity.FolderPath, NewFolderEntity.EntityName));
            if (ParentFolder.Exists)
                ParentFolderId = ParentFolder.UniqueId;

            // Nothing is moved when the target already is the folder at the desired path.
            // Otherwise there are three cases. With no folder at that path, the target is moved
            // there. With an existing folder and an empty target, the target is deleted and the
            // entity is rebound to the existing folder. With an existing folder and a non-empty
            // target, an error is raised.
            if (TargetFolderEntity != null && TargetFolderEntity.GetSPListItem().UniqueId != ParentFolderId)
            {
                SPFolder ThisFolder = TargetFolderEntity.GetSPListItem().Folder;
                if (ParentFolderId == Guid.Empty)
                    TargetFolderEntity.GetSPListItem().Folder.MoveTo(ParentFolder.Url);
                else if (ThisFolder.Files.Count == 0 && ThisFolder.SubFolders.Count == 0)
                {
                    // Both lock types are registered with the destination item's ID before the
                    // delete runs.
                    OperationHost.LockEntity((int)ReplicatorOptions.GUIDTypeEnum.listid, ListEntity.EntityId, ParentFolder.Item.ID.ToString(), true, false);
                    OperationHost.LockEntity((int)ReplicatorOptions.GUIDTypeEnum.folderids, ListEntity.EntityId, ParentFolder.Item.ID.ToString(), true, false);
                    // The empty target folder is removed through its parent's SubFolders
                    // collection, and the entity is then pointed at the folder that already
                    // occupied the path.
                    ThisFolder.ParentFolder.SubFolders.Delete(ThisFolder.Url);
                    TargetFolderEntity.SetSPListItem(ListEntity, ParentFolder.Item);
                }
                else
                {
                    ReplicatorException.ThrowException(ResourceText.GetString("UNABLE_TO_RENAME_MOVE", ThisFolder.Url, ParentFolder.Url), ReplicatorException.Level.Error);
                }
            }

            // Content type order is applied before the Folders and ListItems locks and before the
            // base update.
            updateContentTypeOrder(NewFolderEntity, TargetFolderEntity);
            lockEntity(Constants.EventId.Folders, TargetFolderEntity, true, false);
            lockEntity(Constants.EventId.ListItems, TargetFolderEntity, true, false);

            base.UpdateEntity(OldEntity, NewEntity, TargetEntity, IsNew);

            if (SPMeeting.IsMeetingWorkspaceWeb(WebEntity.GetSPWeb()))
                return TargetFolderEntity;


            return TargetFolderEntity;
        }

        /// <summary>
        /// Attachments are replaced, not merged. When the list allows attachments, every existing
        /// one is deleted, and then each attachment of the new entity is added using bytes fetched
        /// from OperationHost.GetData by its Key. When the list disallows attachments, the item is
        /// left unchanged.
        /// </summary>
        protected override void updateItemAttachments(ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity ListItem, bool IsNew)
        {
            if (ListItem.ParentList.GetSPList().EnableAttachments)
            {
                // Deleting index 0 until the count reaches zero removes every attachment without
                // enumerating the collection while it shrinks.
                while (ListItem.GetSPListItem().Attachments.Count > 0)
                {
                    ListItem.GetSPListItem().Attachments.Delete(ListItem.GetSPListItem().Attachments[0]);
                }

                Int32 Attachments = 0;
                // A null Attachments collection leaves the item with no attachments after the
                // deletions above.
                if (NewListItemEntity.Attachments != null)
                {
                    foreach (IAttachmentEntity Attachment in NewListItemEntity.Attachments)
                    {
                        byte[] AttachmentValue = null;
                        AttachmentValue = OperationHost.GetData(Attachment.Key);
                        ListItem.GetSPListItem().Attachments.Add(Attachment.EntityName, AttachmentValue);
                        Attachments++;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves each name in ContentTypeOrder against the content types of the folder's list,
        /// then assigns the matches, in the same order, as the folder's unique content type order.
        /// Names that throw or resolve to null are dropped, so an order naming only unknown types
        /// assigns an empty list. A null ContentTypeOrder skips the whole step, including the
        /// refresh.
        /// </summary>
        protected void updateContentTypeOrder(ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity TargetListItemEntity)
        {
            SPFolder ThisFolder = TargetListItemEntity.GetSPListItem().Folder;
            if (NewListItemEntity.ContentTypeOrder != null)
            {
                List<SPContentType> ContentTypes = new List<SPContentType>();
                foreach (string ContentTypeOrder in NewListItemEntity.ContentTypeOrder)
                {
                    SPContentType SourceContentType = null;
                    try
                    {
                        SourceContentType = ThisFolder.Item.ParentList.ContentTypes[ContentTypeOrder];
                        if (SourceContentType != null)
                            ContentTypes.Add(SourceContentType);
                    }
                    catch
                    {
                        //ignore entities that don't exist in the source server.
                    }
                }
                // An ArgumentOutOfRangeException from the assignment or the update is swallowed,
                // so the entity refresh below still runs.
                try
                {
                    ThisFolder.UniqueContentTypeOrder = ContentTypes;
                    ThisFolder.Update();
                }
                catch (ArgumentOutOfRangeException)
                {
                }
                TargetListItemEntity.Refresh();
            }
        }

        /// <summary>
        /// Builds folder path using List Root Folder, FolderPath (ex.Folder/) and Leaf Name (ex. FolderName).
        /// </summary>
        /// <param name="ListUrl">List Root Folder</param>
        /// <param name="FolderPath">Folder path (ex.Folder1/Folder2)</param>
        /// <param name="LeafName">Leaf Name of the Folder (ex. FolderName).</param>
        /// <returns>Folder path.</returns>
        protected string buildFolderPath(string ListUrl,string FolderPath, string LeafName)
        {
            // For example, "/sites/a/Docs", "" and "F1" format to "/sites/a/Docs//F1", and the
            // replace yields "/sites/a/Docs/F1". Replace makes one left-to-right pass over
            // non-overlapping pairs, so a run of three slashes still leaves two.
            return string.Format("{0}/{1}/{2}", ListUrl, FolderPath, LeafName).Replace("//","/");
        }
        #endregion
        #region Locking
        /// <summary>
        /// Adds an object's (list/folder/item) ID to list of locked objects, if they are not already locked.
        /// Prevents loop-backs in synchronization.
        /// </summary>
        /// <param name="EventId">Id of the event type. i.e. lock folders or addins etc</param>
        /// <param name="ParentEntity">ReplicatorListEntity to lock.</param>
        /// <param name="OldEntity">Old ReplicatorListItemEntity to be locked.</param>
        /// <param name="NewEntity">New ReplicatorListItemEntity used to find the author to lock.</param>
        /// <param name="TargetEntity">Target ReplicatorListItemEntity to lock.</param>
        /// <param name="IgnoreEvent">Passed on to the event-specific locks.</param>
        /// <param name="ForceAdded">When True, ForceAdd's entities, when not locked.</param>
        public override void LockEntity(Int32 EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
            ReplicatorListItemEntity OldListItemEntity = (ReplicatorListItemEntity)OldEntity;
            ReplicatorListItemEntity NewListItemEntity = (ReplicatorListItemEntity)NewEntity;
            ReplicatorListItemEntity TargetListItemEntity = (ReplicatorListItemEntity)TargetEntity;
            ReplicatorListEntity ParentListEntity = (ReplicatorListEntity)ParentEntity;
            ReplicatorWebEntity ParentWebEntity = (ParentListEntity != null) ? ParentListEntity.ParentWeb : null;

            // Without a target, the locks are keyed on the parent list's EntityId. OldEntity must
            // then be non-null, since its LockString is read. When ParentEntity is also null,
            // nothing is locked.
            if (TargetListItemEntity == null)
            {
                if (ParentListEntity != null)
                {
                    String LockString = ParentListEntity.GetSPList().RootFolder.ServerRelativeUrl + "/" + OldListItemEntity.LockString;
                    // The author lock defaults to the current user's ID. It is replaced by the Id
                    // of the author found for NewEntity when that lookup succeeds.
                    String AuthorLockString = ParentWebEntity.GetSPWeb().CurrentUser.ID.ToString();
                    if (NewListItemEntity != null)
                    {
                        ReplicatorUserEntity AuthorEntity = new UserOperations(OperationHost).FindEntity(ParentWebEntity.ParentEntity, NewListItemEntity.AuthorEntity, null) as ReplicatorUserEntity;
                        if (AuthorEntity != null)
                            AuthorLockString = AuthorEntity.Id;
                    }
                    //This will prevent list items from using the same ID as the parent web.
                    OperationHost.LockEntity((int)ReplicatorOptions.GUIDTypeEnum.lists, ParentListEntity.EntityId, LockString, true, ForceAdded);
                    OperationHost.LockEntity((int)ReplicatorOptions.GUIDTypeEnum.lists, ParentListEntity.EntityId, AuthorLockString, true, ForceAdded);
                    OperationHost.LockEntity((int)ReplicatorOptions.GUIDTypeEnum.folders, ParentListEntity.EntityId, LockString, true, ForceAdded);
                    OperationHost.LockEntity((int)ReplicatorOptions.GUIDTypeEnum.sites, ParentListEntity.EntityId, AuthorLockString, true, ForceAdded);
                    OperationHost.LockEntity((int)ReplicatorOptions.GUIDTypeEnum.sites, ParentListEntity.EntityId, ParentWebEntity.GetSPWeb().CurrentUser.ID.ToString(), true, ForceAdded);
                    // This lock alone uses the caller's EventId and IgnoreEvent, with an empty
                    // string as its value. The other locks in this branch pass true for the ignore
                    // flag.
                    OperationHost.LockEntity(EventId, ParentListEntity.EntityId, string.Empty, IgnoreEvent, ForceAdded);//These locks get called on create, move or delete
                    //if the lists is empty, lock the items.
                    if (ParentListEntity.GetSPList().ItemCount < 1)
                        OperationHost.LockEntity((int)ReplicatorOptions.GUIDTypeEnum.listitems, ParentListEntity.EntityId, string.Empty, true, ForceAdded);
                    //Lock entity to own value.
                    if (LockString.StartsWith("/"))
                    {
                        // The same path is also locked without its leading slash, so
                        // "/sites/a/Docs/F1" is registered again as "sites/a/Docs/F1".
                        LockString = LockString.Substring(1);
                        OperationHost.LockEntity((int)ReplicatorOptions.GUIDTypeEnum.lists, ParentListEntity.EntityId, LockString, true, ForceAdded);
                    }
                }
            }
            else
            {
                // With a target, the lockEntity helper locks it under six types. Only listid and
                // folderids honour IgnoreEvent; the other four always pass true.
                lockEntity((int)ReplicatorOptions.GUIDTypeEnum.sites, TargetListItemEntity, true, ForceAdded);
                lockEntity(Constants.EventId.ListItems, TargetListItemEntity, true, ForceAdded);
                lockEntity((int)ReplicatorOptions.GUIDTypeEnum.lists, TargetListItemEntity, true, ForceAdded);
                lockEntity((int)ReplicatorOptions.GUIDTypeEnum.folders, TargetListItemEntity, true, ForceAdded);
                lockEntity((int)ReplicatorOptions.GUIDTypeEnum.listid, TargetListItemEntity, IgnoreEvent, ForceAdded);
                lockEntity((int)ReplicatorOptions.GUIDTypeEnum.folderids, TargetListItemEntity, IgnoreEvent, ForceAdded);
            }
        }
        #endregion
        #region Helper
        /// <summary>
        /// Adds a folder to the bottom of the parent folder structure.
        /// </summary>
        /// <param name="ParentWeb">SPWeb containing the root folder.</param>
        /// <param name="FolderPath">Path of the parent folder (Format: ParentFolder/ParentFolder/etc.)</param>
        internal SPFolder addFolder(ReplicatorWebEntity ParentWeb, string FolderPath)
        {
            // Walks FolderPath from the web's root folder and creates each missing segment,
            // returning the deepest folder.
            return findFolder(FolderPath, ParentWeb.GetSPWeb().RootFolder, true);
        }

        internal SPFolder findFolder(string FolderPath, SPFolder RootFolder, bool CreateIfMissing)
        {
            // The path is split on '/' into a queue, so "A/B" is visited as "A" and then "B".
            Queue<string> FolderPathQueue = new Queue<string>(FolderPath.Split('/'));
            return findFolder(FolderPathQueue, RootFolder, CreateIfMissing);
        }

        internal SPFolder findFolder(Queue<string> FolderPath, SPFolder RootFolder, bool CreateIfMissing)
        {
            // Each recursive call consumes one segment, and an empty queue returns the folder
            // reached so far.
            if (FolderPath.Count == 0) return RootFolder;

            SPFolder ChildFolder = null;
            string NextDirectory = FolderPath.Dequeue();
            foreach (SPFolder Folder in RootFolder.SubFolders)
            {
                // Names are compared with ==, so the match is exact and case-sensitive, and the
                // first match wins.
                if (Folder.Name == NextDirectory)
                {
                    ChildFolder = Folder;
                    break;
                }
            }
            if (ChildFolder == null)
            {
                // An unmatched empty segment ends the walk at the current folder, and later
                // segments are not visited. With "A/B/", the trailing empty segment returns B.
                // With "/A", the leading empty segment returns the starting folder.
                if (NextDirectory.Length == 0) return RootFolder;
                // When creation is off, any missing named segment makes the whole lookup return
                // null.
                if (CreateIfMissing)
                    ChildFolder = RootFolder.SubFolders.Add(NextDirectory);
                else
                    return null;
            }
            return findFolder(FolderPath, ChildFolder, CreateIfMissing);
        }
        #endregion
    }
}
