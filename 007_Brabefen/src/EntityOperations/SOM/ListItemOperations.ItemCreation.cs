/*
 * Creates items in a SharePoint list so that they can keep the ID they had at the source, and
 * gathers item data for replication: users, folder paths, which fields to skip, and document file
 * contents. CreateListItem adds the item through addListItem and locks it against the add and
 * update events. It then forces the source ID through setListItemId. If the list's ID counter has
 * not yet reached that ID, it instead deletes and re-adds the item until its ID catches up.
 * Settings read through OperationHost decide whether IDs are kept, whether parent folders are
 * created, and whether file contents are hashed. extractDocLibFile reads the file as its
 * checking-out user sees it, compares it with the previous version by MD5, and builds the
 * attachment through createAttachment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Principal;

using Microsoft.SharePoint;

using Brabefen.Connections.SOM.Interfaces;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Lorvevex.Replicator.Utilities;
using Brabefen.Entities;
using ResourceText = Brabefen.Replicator.Utilities.ResourceText;

namespace Brabefen.EntityOperations.SOM
{
    public partial class ListItemOperations : OperationBase
    {
        #region Fields

        /// <summary>
        /// True unless the ListItemEvent setting DoNotCreateMissingParentFolders is set. The value
        /// is read once and cached in the nullable backing field, so later changes to the setting
        /// are not seen by this instance.
        /// </summary>
        protected bool createMissingParentFolders
        {
            get
            {
                if (!_createMissingParentFolders.HasValue)
                {
                    // The setting names the opposite behaviour, so its result is negated: the
                    // setting present gives false, and the setting absent gives true.
                    _createMissingParentFolders = !OperationHost.TestSetting("Lorvevex.Replicator.EventHandlers.ListItemEvent",
                                                                             Constants.ListItemEventSettings.DoNotCreateMissingParentFolders.ToString());
                }

                return _createMissingParentFolders.Value;
            }
        }
        #endregion

        /// <summary>
        /// Deletes from the list every item whose Author resolves to the Windows identity the
        /// process runs under. Any exception ends the method silently, so a failure part way
        /// through leaves the remaining items in place.
        /// </summary>
        protected void checkForItemsFromAppPoolUser(ReplicatorListEntity List)
        {
            try
            {
                string applicationPoolUserName = string.Empty;

                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    applicationPoolUserName = identity.Name;
                }

                SPUser User = List.ParentWeb.GetSPWeb().AllUsers[applicationPoolUserName];
                // The query matches on the user's display name, so the login comparison below
                // narrows the hits to items really authored by this account.
                string camlQuery = getListQueryByUser(User);
                SPListItemCollection items = runQuery(List, camlQuery, false, -1);

                int itemCount = items.Count;

                if (itemCount > 0)
                {
                    // Deleting by ID shrinks the collection, so the loop walks from the last index
                    // down; walking forward would skip the item that slides into a deleted slot.
                    for (int i = itemCount - 1; i >= 0; i--)
                    {
                        SPListItem item = items[i];
                        ReplicatorUserEntity author = new ReplicatorUserEntity();
                        ReplicatorSiteEntity Site = List.ParentWeb.ParentSite;
                        // The raw Author field value is resolved into a user entity so that its
                        // login name can be compared with the process account's login.
                        author.SetSPUser(Site, (string)item["Author"]);

                        if (author.EntityName == User.LoginName)
                        {
                            items.DeleteItemById(item.ID);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a CAML Where clause matching the Author field against the user's display name.
        /// Escape turns XML-special characters into entities, so a name like "A &amp; B" becomes "A
        /// &amp;amp; B" and the clause stays well-formed. Subclasses may override it to change the
        /// match.
        /// </summary>
        protected virtual string getListQueryByUser(SPUser User)
        {
            string camlQuery = string.Empty;

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemEvent::getListQueryByUser", "Start getListQueryByUser");

            camlQuery = "<Where><Eq><FieldRef Name='Author'/>" + "<Value Type='User'>" +
                        System.Security.SecurityElement.Escape(User.Name) + "</Value></Eq></Where>";

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ListItemEvent::getListQueryByUser", "getListQueryByUser",
                                               "camlQuery=" + camlQuery);
                GeneralSettings.TraceExecution("ListItemEvent::getListQueryByUser", "End getListQueryByUser");
            }

            return camlQuery;
        }

        /// <summary>
        /// Adds the item described by NewListItemEntity under Folder and tries to give it
        /// OldListItemEntity's ID when UpdateId is true and the MaintainItemIds setting allows it.
        /// A content type named by the new entity must exist in the list, or a ReplicatorException
        /// is thrown before anything is added. When IsNew is set, the field values are copied and
        /// saved. The returned entity wraps the item that is finally kept, which may not be the one
        /// first added.
        /// </summary>
        protected ReplicatorListItemEntity CreateListItem(ReplicatorWebEntity ParentWeb, SPFolder Folder,
                                                          ReplicatorListEntity List,
                                                          ReplicatorListItemEntity OldListItemEntity,
                                                          ReplicatorListItemEntity NewListItemEntity,
                                                          SPFileSystemObjectType ObjectType, string Title,
                                                          bool UpdateId, bool IsNew)
        {
            ReplicatorListItemEntity newItem = null;
            if ((string.IsNullOrEmpty(NewListItemEntity.ContentTypeName) == false) &&
                (List.GetSPList().ContentTypes[NewListItemEntity.ContentTypeName] == null))
            {
                throw new ReplicatorException(ResourceText.GetString("LIST_ITEM_ADD_CONTENT_TYPE_DNE", Title,
                                                                     NewListItemEntity.ContentTypeName));
            }
            // The item exists from this point but is not saved yet; the ID work below runs on it
            // before the first Update.
            newItem = addListItem(Folder, List, NewListItemEntity, ObjectType, Title);

            // The source item's ID is the target. Every ID comparison below is against this value.
            int itemId = OldListItemEntity.Id;

            // determine if we want to update the item id
            bool IsUpdated = true;
            // Set when the ID counter is still below the target ID, which switches to the
            // delete-and-re-add loop near the end.
            bool SetIDinRecycleBin = false;
            int nextAvailableId = -1;
            // lock the attributes we first set

            lockEntity((int)EventIds.ListItemEvents.ListItemAdd, newItem);
            // The add and update events are locked before any ID or field change. The same pair of
            // locks is applied again after the ID step and after each Update.
            lockEntity((int)EventIds.ListItemEvents.ListItemUpdate, newItem);
            
            object tempBool = null;
            // IsUpdated is passed in as the default (true); a false result turns ID preservation
            // off for this call.
            if (OperationHost.TestSetting(IsUpdated, "Lorvevex.Replicator.EventHandlers.ListItemEvent", Constants.ListItemEventSettings.MaintainItemIds.ToString(), out tempBool) == false)
            {
                IsUpdated = false;
            }

            //if setting already false then no need to init var or change setting from false.
            if (IsUpdated)
            {
                try
                {
                    // If an item with the source ID already exists in the destination, that ID
                    // cannot be taken, so preservation is dropped. A failing query is ignored and
                    // leaves IsUpdated true.
                    if (runQuery(List, "<Where><Eq><FieldRef Name='ID'/><Value Type='Counter'>" + itemId + "</Value></Eq></Where>", true, 1).Count > 0)
                    {
                        IsUpdated = false;
                    }
                }
                catch
                {
                    ;
                }
            }

            //  update the destination item id if we are allowed
            if (UpdateId == true)
            {

                if (IsUpdated)
                {
                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ListItemEvent::CreateListItem", "Fetch NextAvailable=" + nextAvailableId.ToString());

                    //get the connection that way we have the checkrecycle bin and also not need this logic
                    // in every connection.
                    ReplicatorSiteEntity Site = ParentWeb.ParentSite;
                    ISOMConnectionArtifact connectionArtifact = null;

                    // The connection artifact supplies the list's next available ID. When no
                    // artifact is found, nextAvailableId stays -1.
                    connectionArtifact = (ISOMConnectionArtifact)OperationHost.Connection.FetchConnectionArtifactForEntity(Site);


                    if (connectionArtifact != null)
                    {
                        nextAvailableId = connectionArtifact.GetNextAvailableId(List);
                    }

                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ListItemEvent::CreateListItem", "NextAvailable Fetched=" + nextAvailableId.ToString());

                    // Special case when the added item is smaller than an existing item.
                    // In that case the nextAvailableId will be smaller than the desired item id, but not
                    // available. We need to find the first available id as a workaround.
                    if ((List.GetSPList().ItemCount > 0) && (nextAvailableId <= itemId))
                    {
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("ListItemEvent::CreateListItem", "COUNT > 0. nextAvailableId=" + nextAvailableId.ToString());

                        // The first item of the ID-ordered query sets the base, plus one. For
                        // example, a first item with ID 7 gives 8. If the query returns nothing,
                        // the current value is incremented, so -1 becomes 0.
                        SPListItemCollection items = runQuery(List, "<OrderBy><FieldRef Name='ID' /></OrderBy>", true, 1);
                        if (items.Count > 0)
                        {
                            nextAvailableId = items[0].ID;
                        }
                        nextAvailableId = nextAvailableId + 1;

                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("ListItemEvent::CreateListItem", " COUNT > 0. nextAvailableId=" + nextAvailableId.ToString());
                    }

                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ListItemEvent::CreateListItem", "nextAvailableId > ItemId = " + (nextAvailableId > itemId).ToString());

                    // if we might have an item id available then check
                    if (nextAvailableId > itemId)
                    {
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("ListItemEvent::CreateListItem", "Start setListItemid");

                        // The counter is already past the target, so the ID can be written
                        // directly. For example, a target of 5 with next available 9 sets the item
                        // to 5. With a target of 12 and next available 9, the else branch applies
                        // instead.
                        setListItemId(ParentWeb, NewListItemEntity, newItem, itemId);

                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("ListItemEvent::CreateListItem", "End setListItemid");
                    }
                    else
                    {
                        // we will have to repeat the loop
                        SetIDinRecycleBin = true;
                    }
                }
            }

            lockEntity((int)EventIds.ListItemEvents.ListItemAdd, newItem);
            lockEntity((int)EventIds.ListItemEvents.ListItemUpdate, newItem);

            // Folders skip the field copy. Update persists the item, with its forced ID if one was
            // set.
            if (IsNew)
            {
                if (ObjectType != SPFileSystemObjectType.Folder)
                    updateItemFields(NewListItemEntity, newItem);

                newItem.Update();
                // lock the attributes we first set
                lockEntity((int)EventIds.ListItemEvents.ListItemAdd, newItem);
                lockEntity((int)EventIds.ListItemEvents.ListItemUpdate, newItem);
            }


            if (SetIDinRecycleBin == true)
            {

                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("ListItemEvent::CreateListItem", "buildUpListItemIds", "ItemId=" + nextAvailableId.ToString());
                    GeneralSettings.TraceExecution("ListItemEvent::CreateListItem", "buildUpListItemIds", "newItem.ID=" + newItem.Id.ToString());
                }
                // Each pass deletes the item and adds it again, which takes the next ID from the
                // list's counter. The loop stops once the ID reaches or passes the target. For
                // example, a first ID of 9 with target 12 deletes 9, 10 and 11 and keeps 12. Only
                // addListItem and Update run inside the loop.
                while (newItem.Id < itemId)
                {
                    // delete this item so that we can rebuild it
                    // we have to lock it or else our delete event will delete the file
                    if ((newItem.Type == ListItemEntityType.ListItem) || (newItem.Type == ListItemEntityType.File))
                    {
                        // Without the delete lock, the replicator's own delete handling would act
                        // on this removal. Items and files lock ListItemDelete. Folders lock
                        // FolderDelete, and on WSS 3.0 also ListItemDelete.
                        lockEntity((int)EventIds.ListItemEvents.ListItemDelete, newItem);
                    }
                    else
                    {
                        lockEntity((int)EventIds.ListItemEvents.FolderDelete, newItem);
                        if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
                        {
                            lockEntity((int)EventIds.ListItemEvents.ListItemDelete, newItem);
                        }
                    }

                    newItem.GetSPListItem().Delete();
                    newItem = addListItem(Folder, List, NewListItemEntity, ObjectType, Title);
                    lockEntity((int)EventIds.ListItemEvents.ListItemAdd, newItem);
                    lockEntity((int)EventIds.ListItemEvents.ListItemUpdate, newItem);
                    newItem.Update();
                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ListItemEvent::CreateListItem", "WHILE buildUpListItemIds", "newItem.ID=" + newItem.Id.ToString());
                }
            }

            return newItem;
        }

        /// <summary>
        /// Builds a new entity from the template through createEntity and attaches an unsaved
        /// SharePoint item. The item is added at Folder's server-relative URL with the given object
        /// type and title. The caller must call Update to persist it.
        /// </summary>
        protected virtual ReplicatorListItemEntity addListItem(SPFolder Folder, ReplicatorListEntity List, ReplicatorListItemEntity NewListItemEntity, SPFileSystemObjectType ObjectType, string Title)
        {
            ReplicatorListItemEntity NewListItem = createEntity(NewListItemEntity);
            //get the newly created item
            NewListItem.SetSPListItem(List, List.GetSPList().Items.Add(Folder.ServerRelativeUrl, ObjectType, Title));
            return NewListItem;
        }

        /// <summary>
        /// Tries to change ListItem's ID to ItemId by calling the item's non-public
        /// SetIDForMigration method through reflection. It proceeds when NewListItemEntity.Id is
        /// positive, differs from the current ID, is not in use in the list, and is not held in the
        /// recycle bin; for surveys and issue lists, a matching recycle-bin entry is purged
        /// instead. Every exception is caught and traced, so a failure leaves the item with the ID
        /// SharePoint gave it.
        /// </summary>
        protected void setListItemId(ReplicatorWebEntity ParentWeb, ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity ListItem, int ItemId)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemEvent::setListItemId", "Start");

            SPList spList = ListItem.GetSPListItem().ParentList;

            bool setItemId = false;

            try
            {
                // These checks use NewListItemEntity.Id, while the value written later is the
                // ItemId argument.
                if (ListItem.Id != NewListItemEntity.Id && NewListItemEntity.Id > 0)
                {
                    try
                    {
                        //Try to see if we can access the item, and if so then we can't replace
                        //because the item already exists.
                        try
                        {
                            ListItem.Refresh();
                            // GetItemById throws ArgumentException when no item has that ID, which
                            // is the case that allows the change. A successful lookup means the ID
                            // is taken. Any other exception reaches the surrounding catch with
                            // setItemId still false.
                            spList.GetItemById(NewListItemEntity.Id);
                            if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("ListItemEvent::setListItemId", "Item exists");

                            setItemId = false;
                        }
                        catch (System.ArgumentException)
                        {
                            setItemId = true;
                        }

                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("ListItemEvent::setListItemId", "setItemId=" + setItemId.ToString());

                        if (setItemId == true)
                        {
                            ReplicatorSiteEntity Site = ParentWeb.ParentSite;
                            ISOMConnectionArtifact connectionArtifact = null;

                            connectionArtifact = (ISOMConnectionArtifact)OperationHost.Connection.FetchConnectionArtifactForEntity(Site);


                            //if the item found in the recycle bin then we can't replace id
                            if (connectionArtifact != null)
                            {
                                // A true result from CheckRecycleBinForItemId means a recycled
                                // item still holds the ID, so it cannot be reused as is.
                                setItemId = !connectionArtifact.CheckRecycleBinForItemId(spList.ID, NewListItemEntity.Id);
                            }

                            if (setItemId == false)
                            {
                                // For surveys and issue lists, the blocking entry is removed from
                                // the web's recycle bin for good. It matches when the leaf name
                                // with "_.000" removed equals the ID and the directory equals the
                                // root folder URL without its leading slash. For example, leaf
                                // "12_.000" in "sites/a/Lists/Issues" matches ID 12. setItemId
                                // becomes true even when no entry matched, unless an exception
                                // occurs.
                                if ((spList.BaseType == SPBaseType.Survey) || (spList.BaseType == SPBaseType.Issue))
                                {
                                    try
                                    {
                                        String spRecycleId = string.Empty;
                                        string DirName = spList.RootFolder.ServerRelativeUrl.Remove(0, 1);

                                        foreach (SPRecycleBinItem item in spList.ParentWeb.RecycleBin)
                                        {
                                            if (item.LeafName.Replace("_.000", "") == NewListItemEntity.Id.ToString() && item.DirName == DirName)
                                            {
                                                spRecycleId = item.ID.ToString();
                                                break;
                                            }
                                        }

                                        if (spRecycleId != string.Empty)
                                        {
                                            Guid[] deleteItem = { new Guid(spRecycleId) };
                                            spList.ParentWeb.RecycleBin.Delete(deleteItem);
                                        }

                                        setItemId = true;
                                    }
                                    catch { ;}
                                }
                            }
                        }
                    }
                    catch (Exception Ex)
                    {
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("ListItemEvent::setListItemId", "Catch :" + Ex.Message);
                    }
                }

                if ((setItemId == true) && (ListItem.GetSPListItem() != null))
                {
                    Type spListItem = ListItem.GetSPListItem().GetType();

                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ListItemEvent::setListItemId", "spListItem Type=" + spListItem.ToString());

                    // GetMethod returns null if the method is not found. Invoke then throws, and
                    // the outer catch traces the message.
                    MethodInfo setID = spListItem.GetMethod("SetIDForMigration", BindingFlags.Instance | BindingFlags.NonPublic);

                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ListItemEvent::setListItemId", "SetIDForMigration Begin");

                    setID.Invoke(ListItem.GetSPListItem(), new object[] { ItemId });

                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ListItemEvent::setListItemId", "SetIDForMigration End");
                }
            }
            catch (Exception Ex)
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("ListItemEvent::setListItemId", "Catch1 :" + Ex.Message);
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemEvent::setListItemId", "End");
        }

        #region List ItemVersion
        /// <summary>
        /// Returns true when the absolute gap between the two times is at most the threshold in
        /// milliseconds. For example, an event 750 ms before creation gives -750, flipped to 750,
        /// which is within a threshold of 1000.
        /// </summary>
        private bool isListItemWithinListCreationThreshold(DateTime CreationTime, DateTime EventTime, double entityCreationThreshold)
        {
            var withinListCreatiomThreshold = false;

            var diff = EventTime.Subtract(CreationTime);
            var millisecDiff = diff.TotalMilliseconds;

            if (millisecDiff < 0)
            {
                millisecDiff = millisecDiff * -1;
            }

            if (millisecDiff <= entityCreationThreshold)
            {
                withinListCreatiomThreshold = true;
            }

            return withinListCreatiomThreshold;
        }
        #endregion

        /// <summary>
        /// Returns the folder path of the item relative to its list's root folder, or an empty
        /// string at the root. Paths that do not start with the root URL are returned unchanged.
        /// </summary>
        protected string getListRelativePath(ReplicatorListItemEntity ListItem)
        {
            SPListItem spListItem = ListItem.GetSPListItem();

            string ServerRelativePath = string.Empty;

            switch (ListItem.Type)
            {
                case ListItemEntityType.ListItem:
                    ServerRelativePath = spListItem.Url;
                    // A list item's Url ends in its ID. Cutting at "/" plus the ID leaves the
                    // folder: "Lists/Tasks/Sub/12_.000" becomes "Lists/Tasks/Sub", and the prefix
                    // step then yields "Sub". A match at index 0, or no match, gives an empty
                    // path.
                    int LocationPath = ServerRelativePath.LastIndexOf("/" + spListItem.ID.ToString());

                    if (LocationPath > 0)
                    {
                        ServerRelativePath = ServerRelativePath.Substring(0, LocationPath);
                    }
                    else
                    {
                        ServerRelativePath = string.Empty;
                    }
                    break;
                case ListItemEntityType.Folder:
                    // Folders and files take their parent folder's URL directly, with no ID
                    // trimming.
                    ServerRelativePath = spListItem.Folder.ParentFolder.Url;
                    break;
                case ListItemEntityType.File:
                    ServerRelativePath = spListItem.File.ParentFolder.Url;
                    break;
            }

            return (ServerRelativePath.StartsWith(spListItem.ParentList.RootFolder.Url)
                        ? ServerRelativePath.Substring(spListItem.ParentList.RootFolder.Url.Length).Trim('/')
                            : ServerRelativePath);
        }

        /// <summary>
        /// Copies name, login and email from the user. A null user yields an entity with none of
        /// these set.
        /// </summary>
        private ReplicatorUserEntity setUser(SPUser User)
        {
            ReplicatorUserEntity ListItemUser = new ReplicatorUserEntity();

            if (User != null)
            {
                ListItemUser.DisplayName = User.Name;
                ListItemUser.EntityName = User.LoginName;
                ListItemUser.EmailAddress = User.Email;
            }

            return ListItemUser;
        }

        /// <summary>
        /// Reads the named user field of a list item version and resolves it to a user entity. A
        /// missing field is traced at verbose level. A value that cannot be resolved leaves the
        /// entity empty rather than failing.
        /// </summary>
        private ReplicatorUserEntity setUser(SPWeb SourceWeb,
                                             SPListItemVersion SourceListItemVersion, string UserFieldName)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemAddController::setUser", "Start");

            ReplicatorUserEntity ListItemUser = new ReplicatorUserEntity();

            String userID = string.Empty;

            try
            {
                userID = (string)SourceListItemVersion[UserFieldName];
            }
            catch (System.ArgumentException)
            {
                if (GeneralSettings.TraceVerbose)
                    GeneralSettings.TraceExecution("ListItemOperations::setUser", string.Format("Unable to retrieve member string for field '{0}'.", UserFieldName));
            }

            if (!String.IsNullOrEmpty(userID))
            {
                if (GeneralSettings.TraceVerbose)
                    GeneralSettings.TraceExecution("ListItemOperations::setUser", string.Format("Member string '{0}'.", userID));

                try
                {
                    // The raw field string is parsed as a user lookup value in the source web. A
                    // value that does not parse throws ArgumentException and is caught below.
                    SPFieldUserValue SPUser = new SPFieldUserValue(SourceWeb, userID);
                    if (SPUser.User != null)
                    {
                        ListItemUser.DisplayName = SPUser.User.Name;
                        ListItemUser.EntityName = SPUser.User.LoginName;
                        ListItemUser.EmailAddress = SPUser.User.Email;
                    }
                    else if (GeneralSettings.TraceVerbose)
                        GeneralSettings.TraceExecution("ListItemOperations::setUser", "Unable to find user in SharePoint.");
                }
                catch (System.ArgumentException Ex)
                {
                    if (GeneralSettings.TraceVerbose)
                        GeneralSettings.TraceExecution("ListItemOperations::setUser", string.Format("Unable to find user in SharePoint. '{0}'", Ex.Message));
                }
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemAddController::setUser", "End");

            return ListItemUser;
        }

        /// <summary>
        /// Returns the author and editor IDs of a survey item version as reported by the site's
        /// connection artifact. Both stay -1 when no artifact is found. The version is wrapped in
        /// web, list and item entities in that order, because each entity is set from its parent.
        /// </summary>
        protected virtual void GetSurveyAuthorEditor(ReplicatorSiteEntity SourceSite,
                                                     SPListItemVersion NewListItem,
                                                     out int AuthorId, out int EditorId)
        {
            AuthorId = -1;
            EditorId = -1;

            //get the connection that way we have the checkrecycle bin and also not need this logic
            // in every connection.

            ISOMConnectionArtifact connectionArtifact = (ISOMConnectionArtifact)OperationHost.Connection.FetchConnectionArtifactForEntity(SourceSite);

            if (connectionArtifact != null)
            {
                ReplicatorWebEntity SourceWeb = new ReplicatorWebEntity();

                SourceWeb.SetSPWeb(SourceSite, NewListItem.ListItem.Web);

                ReplicatorListEntity SourceList = new ReplicatorListEntity();

                SourceList.SetSPList(SourceWeb, NewListItem.ListItem.ParentList);

                ReplicatorListItemEntity SourceItem = new ReplicatorListItemEntity();

                SourceItem.SetSPListItemVersion(SourceList, NewListItem);


                connectionArtifact.GetSurveyAuthorEditor(SourceItem, out AuthorId, out EditorId);
            }
        }

        /// <summary>
        /// Returns true when a field should be skipped. The checks run in order. Null, page
        /// separator, computed and workflow status fields are skipped, and so are lookups with
        /// CountRelated. Fields of external lists other than BdcIdentity are kept before any list
        /// is checked. Read-only fields are skipped unless ReplicateReadOnlyFields is on or the
        /// field is in _includeFields. Then _omitFields and _fieldSpecificOmitList can still skip
        /// it. Name matches ignore case through ToUpper.
        /// </summary>
        protected virtual bool checkFieldOmitList(SPField SPField)
        {
            if (SPField == null || SPField.Type == SPFieldType.PageSeparator || SPField.Type == SPFieldType.Computed || SPField.Type == SPFieldType.WorkflowStatus)
            {
                return true;
            }

            if (SPField.Type == SPFieldType.Lookup)
            {
                if (((SPFieldLookup)SPField).CountRelated)
                {
                    return true;
                }
            }

            // get around SharePoint bug that does not allow modifying external fields or BdcIdentity fields.
            if (LIST_TEMPLATE_EXTERNAL == (int)SPField.ParentList.BaseTemplate
                && !SPField.StaticName.Equals("BdcIdentity"))
            {
                // This early return bypasses the read-only, omit and field-specific checks for
                // external list fields.
                return false;
            }

            bool omitField = false;

            if (SPField.ReadOnlyField &&
                !OperationHost.GetConfiguration<bool>("Replicator.Settings.GeneralSettings.ReplicateReadOnlyFields"))
            {
                bool IncludeField = false;
                // The include list only rescues read-only fields; it has no effect on the omit
                // lists below.
                foreach (string FieldName in _includeFields)
                {
                    if (FieldName.ToUpper() == SPField.InternalName.ToUpper())
                    {
                        IncludeField = true;
                        break;
                    }
                }

                if (IncludeField != true)
                {
                    omitField = true;
                }
            }

            if (omitField == false)
            {
                // Applies to any field not already omitted, read-only or not.
                foreach (string FieldName in _omitFields)
                {
                    if (FieldName.ToUpper() == SPField.InternalName.ToUpper())
                    {
                        omitField = true;
                        break;
                    }
                }
            }

            // see if this is a field specific filter on the omit list
            if (_fieldSpecificOmitList != null && omitField == false)
            {
                // This list may be null, which the condition above allows for by skipping the
                // check.
                foreach (string fieldName in _fieldSpecificOmitList)
                {
                    if (fieldName.ToUpper() == SPField.InternalName.ToUpper())
                    {
                        omitField = true;
                        break;
                    }
                }
            }
            return omitField;
        }

        /// <summary>
        /// Retrieves the file of the specified document library item as an attachment.
        /// </summary>
        /// <param name="ListItemEntity"></param>
        /// <param name="includeBytes">true = use the file as seen by the user who has it checked out</param>
        /// <returns>
        /// the attachment for the item's file,
        /// or null if file data is excluded or the file does not exist</returns>
        private AttachmentEntity extractDocLibFile(ReplicatorListItemEntity ListItemEntity, bool includeBytes)
        {
            // The version matching the entity's label becomes the attachment source. When it is
            // null, the current file is used instead.
            SPFile CurrentFile = ListItemEntity.GetSPListItemVersion().ListItem.File;
            SPFileVersion CurrentVersion = CurrentFile.Versions.GetVersionFromLabel(ListItemEntity.Version);

            SPUser CheckedOutByUser = null;

            if (includeBytes == true)
            {
                try
                {
                    //determine if the item is checked out, if so update the document 
                    //with the person who checked it out.
                    if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
                    {
                        // WSS 3.0 exposes CheckedOutBy. Other versions read the CheckedOutByUser
                        // property by name through the helper.
                        CheckedOutByUser = CurrentFile.CheckedOutBy;
                    }
                    else
                    {
                        // Get the CheckedOutByUser property value.
                        CheckedOutByUser = WSSVersionHelper.GetPropertyValue<SPUser>(CurrentFile, "CheckedOutByUser");
                    }

                    //Get the CheckedOutBy user and update the item checkout in the connection
                    if (CheckedOutByUser != null)
                    {
                        SPListItemVersion ListItemVersion = ListItemEntity.GetSPListItemVersion();
                        if (ListItemVersion != null)
                        {
                            // The site is reopened with the checking-out user's token so the file
                            // is read as that user sees it. If that user lacks access, a
                            // ReplicatorException naming their login is raised. Site and web are
                            // disposed on leaving the using blocks.
                            using (SPSite s = new SPSite(ListItemEntity.GetSPListItem().Web.Url, CheckedOutByUser.UserToken))
                            {
                                using (SPWeb w = s.OpenWeb())
                                {
                                    try
                                    {
                                        SPListItem ListItem = w.Lists[ListItemVersion.ListItem.ParentList.Title].GetItemByUniqueId(ListItemEntity.GetSPListItem().UniqueId);

                                        int ListTemplateMemberGroup = 850;
                                        // For web page libraries and list template 850,
                                        // CurrentFile keeps the file loaded in the original
                                        // context.
                                        if ((ListItemEntity.ParentList.GetSPList().BaseTemplate != SPListTemplateType.WebPageLibrary) && ((int)ListItemEntity.ParentList.GetSPList().BaseTemplate != ListTemplateMemberGroup))
                                        {
                                            CurrentFile = ListItem.File;
                                        }

                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                        throw new ReplicatorException(ResourceText.GetString("CHECKOUT_USER_HAS_NO_PERMS", CheckedOutByUser.LoginName), ReplicatorException.Level.Error);
                                    }
                                }
                            }
                        }
                    }

                }
                catch (SPException)
                {
                    // An SPException while resolving the checked-out copy is ignored, and the file
                    // already in CurrentFile is used.
                    ;
                }
            }

            // only check hash for office docs or if we want to check for all doc types.

            ListItemEntity.FileIdenticalToPreviousVersion = false;

            // Office documents are always compared with their previous version. Other files are
            // compared only when RepFileContentsOnlyIfChanged is set.
            bool RepFileContentsOnlyIfChanged = OperationHost.TestSetting("Lorvevex.Replicator.EventHandlers.ListItemEvent", "RepFileContentsOnlyIfChanged");

             
            if (this.isOfficeDoc(CurrentFile.Name) | RepFileContentsOnlyIfChanged )
            {
                SPFileVersion PrevVersion = null;
                try
                {
                    if (!string.IsNullOrEmpty(ListItemEntity.PreviousVersion))
                    {
                        // The previous version is found by label. Its Modified value is recorded
                        // on the entity. An unknown label raises ArgumentException, which becomes
                        // a ReplicatorException.
                        foreach (SPFileVersion SPVersion in CurrentFile.Versions)
                        {
                            if (SPVersion.VersionLabel == ListItemEntity.PreviousVersion)
                            {
                                PrevVersion = SPVersion;
                                break;
                            }
                        }
                        ListItemEntity.LastVersionModifiedDate = (DateTime)CurrentFile.Item.Versions.GetVersionFromLabel(ListItemEntity.PreviousVersion)["Modified"];
                    }
                }
                catch (ArgumentException Ex)
                {
                    throw new ReplicatorException(ResourceText.GetString("COULD_NOT_LOAD_PREV_VER_MOD_DOC_LIB"), Ex);
                }


                //Determine if the document is identical to the last version.
                //We want to avoid having to re-write the file to the destination
                //by using the SPFile's Change() method and then having to fix
                //it back to its original state after the item has been restored.
                try
                {
                    long size = CurrentFile.Length;

                    // Equal size is a cheap precheck; only same-size files are read and hashed.
                    // For example, 2048 bytes against a previous 2050 skips hashing and leaves the
                    // flag false.
                    if (PrevVersion != null && size == PrevVersion.Size)
                    {
                        byte[] MD5Bytes1 = null;
                        byte[] MD5Bytes2 = null;

                        byte[] Bytes1 = null;
                        byte[] Bytes2 = null;


                        Bytes1 = PrevVersion.OpenBinary();
                        Bytes2 = CurrentFile.OpenBinary();

                        if (Bytes1 != null && Bytes2 != null)
                        {
                            Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "DocLibItemEvent - MD5 comparison start");


                            using (System.Security.Cryptography.MD5CryptoServiceProvider MD5Provider1 = new System.Security.Cryptography.MD5CryptoServiceProvider())
                            {
                                using (System.Security.Cryptography.MD5CryptoServiceProvider MD5Provider2 = new System.Security.Cryptography.MD5CryptoServiceProvider())
                                {
                                    MD5Bytes1 = MD5Provider1.ComputeHash(Bytes1);
                                    MD5Bytes2 = MD5Provider2.ComputeHash(Bytes2);

                                    if (MD5Bytes1.Length == MD5Bytes2.Length)
                                    {
                                        int Count = 0;
                                        // The digests are compared byte by byte. Count reaches the
                                        // length only when every byte matches, and only then is
                                        // the file marked identical.
                                        while ((Count < MD5Bytes2.Length) && (MD5Bytes2[Count] == MD5Bytes1[Count]))
                                        {
                                            Count++;
                                        }

                                        if (Count == MD5Bytes2.Length)
                                        {
                                            ListItemEntity.FileIdenticalToPreviousVersion = true;
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
                catch (IOException Ex)
                {
                    // The failure is traced and rethrown, so an unreadable file stops extraction.
                    Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("loadListItemData", "Hash comparison", Ex.Message);
                    throw;
                }
            }

            AttachmentEntity StandardContentFile = null;

            // Returns null when the DocLibItemEvent setting ExcludeFileData is set, or when the
            // file is missing. The attachment always uses ordinal 0 here.
            if (!OperationHost.TestSetting("Lorvevex.Replicator.EventHandlers.DocLibItemEvent", "ExcludeFileData") && CurrentFile != null && CurrentFile.Exists == true)
            {
                if (CurrentVersion == null)
                {
                    StandardContentFile = createAttachment(ListItemEntity, CurrentFile, 0);
                }
                else
                {
                    StandardContentFile = createAttachment(ListItemEntity, CurrentVersion, 0);
                }
            }

            return StandardContentFile;
        }

        /// <summary>
        /// Loads the version's bytes into memory and builds the attachment through the overload
        /// below. Author and editor are taken from the parent SPFile, not from the version. An
        /// SPException while reading either one leaves that user null. The stream is disposed as
        /// soon as the overload returns.
        /// </summary>
        protected virtual AttachmentEntity createAttachment(ReplicatorListItemEntity ListItemEntity, SPFileVersion FileVersion, int Ordinal)
        {
            //assume the attachment was created okay. If Create returns null then the attachment was not added.
            AttachmentEntity Attachment = null;

            //	Get the file stream
            using (MemoryStream stream = new MemoryStream(FileVersion.OpenBinary()))
            {
                SPFile spFile = FileVersion.File;
                SPUser spAuthor = null;
                SPUser spEditor = null;
                try
                {
                    spAuthor = spFile.Author;
                }
                catch (SPException)
                {
                    ;
                }
                try
                {
                    spEditor = spFile.ModifiedBy;
                }
                catch (SPException)
                {
                    ;
                }

                Attachment = createAttachment(ListItemEntity.EntityId, stream, spFile.Name, spFile.TimeCreated, spFile.TimeLastModified, spAuthor, spEditor, Ordinal);
            }

            return Attachment;
        }
    }
}
