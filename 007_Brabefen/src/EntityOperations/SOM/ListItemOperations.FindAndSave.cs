using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Meetings;
using Brabefen;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Connections;
using Brabefen.Connections.SOM.Interfaces;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Brabefen.EntityOperations.SOM.Utilities;
using Lorvevex.Replicator.Utilities;
namespace Brabefen.EntityOperations.SOM
{	
	/// <summary>
	/// Custom core functionality for the Item object
	/// </summary>
    public	partial class ListItemOperations : OperationBase
    {




        #region Helper Functions

        /// <summary>
        /// Gets a File from a List given the filename and web.
        /// </summary>
        /// <param name="list">The List of the File.</param>
        /// <param name="web">The Web of the File</param>
        /// <param name="filePath">The server-relative file path.</param>
        /// <param name="oldListItemEntity">The entity being copied.</param>
        /// <returns>The SPFile if it exists; otherwise, null.</returns>
        private SPFile getFile(SPList list, SPWeb web, string filePath, ReplicatorListItemEntity oldListItemEntity)
        {
            SPFile spfile = null;

            // check if file exists
            spfile = web.GetFile(filePath);
            if (spfile.Exists)
            {
                if (spfile.CheckOutStatus != SPFile.SPCheckOutStatus.None)
                {
                    if (spfile.Item == null)
                    {
                    }
                }
            }
            else
            {
                // Edge case: a checked out file hasn't been saved yet, so GetFile fails
                // For example, delta replication during an existing PPS replication
                if (list.ForceCheckout)
                {
                    foreach (SPCheckedOutFile outFile in ((SPDocumentLibrary)list).CheckedOutFiles)
                    {
                        // Matches by substring of the URL and only when the source has an editor.
                        // The check-out is taken over only when the source editor's login equals
                        // the current holder and that holder is not the current user.
                        if (outFile.Url.Contains(filePath) && oldListItemEntity.Editor != null)
                        {
                            // Take over the check-out so we don't get an orphaned checked-out file
                            if (outFile.CheckedOutBy.LoginName != web.CurrentUser.LoginName
                                && oldListItemEntity.EditorEntity.EntityName == outFile.CheckedOutBy.LoginName)
                            {
                                outFile.TakeOverCheckOut();
                            }

                            // Re-fetches by the checked-out file's own URL, because the first
                            // GetFile by path reported no file.
                            spfile = web.GetFile(outFile.Url);
                            break;
                        }
                    }
                }
            }

            return spfile;
        }






        /// <summary>
        /// Finds a Document Item with the specified path in the specified Document Library.
        /// </summary>
        /// <param name="ParentList">The List to search.</param>
        /// <param name="OldListItemEntity">The document to look for.</param>
        /// <returns>The Document Item, if found; otherwise, null.</returns>
        private ReplicatorListItemEntity findFolder(ReplicatorListEntity ParentList, ReplicatorListItemEntity OldListItemEntity)
        {
            ReplicatorListItemEntity folderEntity = null;
            string folderUrl = ParentList.GetSPList().RootFolder.Url;
            string folderPath = string.Empty;

            // Ensures a trailing slash so Path.Combine joins the root-folder URL and the folder
            // path without merging names.
            if (!folderUrl.EndsWith("/"))
            {
                folderUrl = folderUrl + "/";
            }

            try
            {
                // On .NET Framework, Path.Combine throws on invalid path characters. That failure
                // is reported as a source-folder error.
                folderPath = System.IO.Path.Combine(folderUrl, OldListItemEntity.FolderPath ?? string.Empty).TrimEnd('/');
                folderPath = folderPath + '/' + OldListItemEntity.EntityName;
            }
            catch
            {
                throw new ReplicatorException(String.Format(ResourceText.GetString("ERROR_DETERMINING_SOURCE_FOLDER"), OldListItemEntity.FolderPath, OldListItemEntity.EntityName));
            }

            folderUrl = "/" + folderPath;
            folderUrl = ParentList.ParentWeb.ServerRelativeUrl + folderUrl;

            SPFolder folderNew = null;
            try
            {
                // The folder is first looked up by the web-relative path with the leading slash
                // removed. If that finds nothing, the list-relative folderPath is tried.
                if (folderUrl != null && folderUrl.Length > 0 && folderUrl.IndexOf("/") == 0)
                {
                    folderUrl = folderUrl.Substring(1);
                }


                folderNew = ParentList.ParentWeb.GetSPWeb().GetFolder(folderUrl);

                if (!folderNew.Exists)
                {
                    folderNew = null;
                }




            }
            catch (System.IO.FileNotFoundException)
            {
            }

            if (folderNew == null)
            {
                try
                {
                    folderNew = ParentList.ParentWeb.GetSPWeb().GetFolder(folderPath);
                }
                catch (System.IO.FileNotFoundException)
                {
                }
            }
            if (folderNew != null && folderNew.Exists)
            {
                folderEntity = createEntity(OldListItemEntity);
                folderEntity.SetSPListItem(ParentList, folderNew.Item);
            }

            return folderEntity;
        }

       
        /// <summary>
        /// Finds the existing item by query.
        /// </summary>
        /// <param name="ParentList">The parent list.</param>
        /// <param name="OldListItemEntity">The old list item entity.</param>
        /// <param name="Query">The query.</param>
        /// <param name="CompareListCreatedTime">if set to <c>true</c> [compare list created time].</param>
        /// <param name="ExcludeFolderFromQuery">if set to <c>true</c> [exclude folder from query].</param>
        /// <returns></returns>
        private ReplicatorListItemEntity findExistingItemByQuery(ReplicatorListEntity ParentList, ReplicatorListItemEntity OldListItemEntity, string Query, bool CompareListCreatedTime, bool ExcludeFolderFromQuery, bool SkipCopyProofCheck)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ListItemEvent::findExistingItemByQuery", "Start - findExistingItem");
                GeneralSettings.TraceExecution("ListItemEvent::findExistingItemByQuery", "Query", Query);
            }

            ReplicatorListItemEntity newExistingItem = null;
            SPListItemCollection ListItemCollection = null;

            SPFolder FolderPath = null;
            // Meetings lists and callers that ask to exclude the folder skip the folder-scoped
            // query and go straight to the recursive search of the whole list.
            if (ParentList.GetSPList().BaseTemplate == SPListTemplateType.Meetings | ExcludeFolderFromQuery)
            {
                FolderPath = null;
            }
            else
            {
                FolderPath = ParentList.ParentWeb.GetSPWeb().GetFolder(ParentList.GetSPList().RootFolder.Url + "/" + OldListItemEntity.FolderPath);
            }

            int itemCount = 1;
            try
            {
                if (FolderPath != null && FolderPath.Exists)
                {
                    //searching inside the folder
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("ListItemEvent::findExistingItemByQuery", string.Format("Folder: {0}", FolderPath.Url));
                    }

                    ListItemCollection = runQuery(ParentList, Query, FolderPath, false);
                }
                //seaching with the RootFolder
                if (ListItemCollection == null || ListItemCollection.Count == 0)
                {
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("ListItemEvent::findExistingItemByQuery", "Root Folder");
                    }

                    ListItemCollection = runQuery(ParentList, Query, true, -1);
                }

                if (ListItemCollection != null)
                {
                    itemCount = ListItemCollection.Count;
                }
            }
            catch
            {
                // Query failures are treated as "no existing item". itemCount then keeps its
                // starting value of 1, but the null collection still stops the search.
                ListItemCollection = null;
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ListItemEvent::findExistingItemByQuery", string.Format("Item Count: {0}", itemCount));
            }

            if (ListItemCollection != null && itemCount > 0)
            {
                foreach (SPListItem spItem in ListItemCollection)
                {
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("ListItemEvent::findExistingItemByQuery", string.Format("Item ID to compare: {0}", spItem.ID));
                    }

                    if (CompareListCreatedTime)
                    {
                        DateTime ListCreatedTime = ParentList.GetSPList().Created;
                        DateTime ListItemCreated = (DateTime)spItem["Created"];
                        ListItemCreated = ParentList.ParentWeb.GetSPWeb().RegionalSettings.TimeZone.LocalTimeToUTC(ListItemCreated);
                        TimeSpan timeSL;
                        // The target item's Created time is made UTC and then compared with the
                        // list's creation time. An item made within the configured threshold (in
                        // milliseconds) counts as a template-created match.
                        timeSL = ListItemCreated.Subtract(ListCreatedTime);
                        double difTime = timeSL.TotalMilliseconds;
                        if (difTime < 0)
                        {
                            difTime = difTime * (-1);
                        }

                        if (difTime <= OperationHost.GetConfiguration<int>("Replicator.Settings.GeneralSettings.SiteTemplateMatchingThreshold"))
                        {
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("ListItemEvent::findExistingItemByQuery", string.Format("Match Found. ID: {0}", spItem.ID));
                            }

                            newExistingItem = createEntity(OldListItemEntity);
                            newExistingItem.SetSPListItem(ParentList, spItem);
                            break;
                        }
                        else
                        {
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("ListItemEvent::findExistingItemByQuery", string.Format("No Match. Time diff: {0} ms", difTime));
                            }
                        }
                    }
                    else
                    {
                        if (SkipCopyProofCheck)
                        {
                            //No CopyProof check
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("ListItemEvent::findExistingItemByQuery", string.Format("Match Found. ID: {0}", spItem.ID));
                            }

                            newExistingItem = createEntity(OldListItemEntity);
                            newExistingItem.SetSPListItem(ParentList, spItem);
                            break;
                        }
                        // do copyproof check
                        int Id = int.MinValue;
                        Id = GetCopyProofId(spItem);
                        // A match is accepted when the stored id equals this item's own ID or when
                        // there is no id at all. A different id means the item was copied from
                        // elsewhere, so it is skipped.
                        if (Id == spItem.ID || Id == int.MinValue)
                        {
                            if (OldListItemEntity.MeetingInstance != null)
                            {
                                try
                                {
                                    // For meeting items only an item in the same meeting instance
                                    // counts. A missing or non-int InstanceID is swallowed and
                                    // leaves this item unmatched.
                                    int instanceIDSource = (int)((ReplicatorListItemEntity)OldListItemEntity.MeetingInstance).GetSPListItem()["InstanceID"];
                                    int instanceIDDest = (int)spItem["InstanceID"];
                                    if (instanceIDSource == instanceIDDest)
                                    {
                                        newExistingItem = createEntity(OldListItemEntity);
                                        newExistingItem.SetSPListItem(ParentList, spItem);
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                catch
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                newExistingItem = createEntity(OldListItemEntity);
                                newExistingItem.SetSPListItem(ParentList, spItem);
                            }

                            // Without a copy-proof id the match is kept but the loop goes on, so a
                            // later item carrying its own id can replace it. With an id the first
                            // match ends the search.
                            if (Id != int.MinValue)
                            {
                                break;
                            }

                        }
                        else
                        {
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("ListItemEvent::findExistingItemByQuery", string.Format("Copy proof Ids don't match: {0} - {1}", Id, spItem.ID));
                            }
                        }
                    }
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ListItemEvent::findExistingItemByQuery", "End - findExistingItem");
            }

            return newExistingItem;
        }

        private static int GetCopyProofId(SPListItem ListItem)
        {
            string busKey = string.Empty;
            try
            {
                busKey = (string)ListItem[LISTITEMIDFIELDNAME];
            }
            catch
            {
            }

            return GetCopyProofId(busKey);
            
        }

        private static int GetCopyProofId(string LorvevexKeyValue)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ListItemEvent::GetCopyProofId", "Start");
            }

            int Id = int.MinValue;
            if (!string.IsNullOrEmpty(LorvevexKeyValue) && LorvevexKeyValue.IndexOf(";") > -1)
            {
                try
                {
                    // Takes the text after the first ';' as the id. For example, "abc;42" gives
                    // 42. A non-numeric part leaves int.MinValue, which callers read as "no
                    // copy-proof id".
                    Id = Convert.ToInt32(LorvevexKeyValue.Split(';')[1]);
                }
                catch
                {
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ListItemEvent::GetCopyProofId", "End");
            }

            return Id;
        }


        protected SPListItemCollection runQuery(ReplicatorListEntity List, string Query, bool SearchRecursive, int RowLimit)
        {
            SPQuery q = new SPQuery();
            q.Query = Query;

            if (RowLimit > -1)
            {
                q.RowLimit = (uint)RowLimit;
            }

            if (SearchRecursive)
            {
                q.ViewAttributes = "Scope='RecursiveAll'";
            }

            return List.GetItems(q);
        }

        protected SPListItemCollection runQuery(ReplicatorListEntity List, string Query, SPFolder folder, bool SearchRecursive)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ListItemEvent::runQuery", "Start");
                GeneralSettings.TraceExecution("ListItemEvent::runQuery", "Start - ListItemEvent - runQuery", "Query=" + Query, null);
            }

            SPQuery q = new SPQuery();
            q.Query = Query;

            if (SearchRecursive)
            {
                q.ViewAttributes = "Scope='RecursiveAll'";
            }
            if (Microsoft.SharePoint.Meetings.SPMeeting.IsMeetingWorkspaceWeb(List.ParentWeb.GetSPWeb()))
            {
                // In a meeting workspace, -1 widens the query past the current meeting instance,
                // so items from every instance are returned.
                q.MeetingInstanceId = -1;
            }
            q.Folder = folder;

            return List.GetItems(q);
        }
        #endregion

        #region Create Folder Functions
        /// <summary>
        /// Finds the Document Item with the specified path in the specified document library.
        /// </summary>
        /// <param name="ParentWeb">The Web on which the Folder must reside.</param>
        /// <param name="ParentList">The List on which the Folder must reside.</param>
        /// <param name="FolderPath">The path to the Folder relative to the root folder of the list.</param>
        /// <param name="CreateIfMissing">Indicates whether a folder should be created if it can't be found.</param>
        /// <param name="AlwaysCreateLeafFolder">Indicates whether a leaf folder should be created, even if CreateIfMissing is false.</param>
        /// <returns>The SPFolder with the specified path, if found; otherwise, null.</returns>
        private SPFolder findFolder(ReplicatorWebEntity ParentWeb, ReplicatorListItemEntity OldListItemEntity, string FolderPath, ReplicatorListEntity ParentList, bool CreateIfMissing, bool AlwaysCreateLeafFolder)
        {
            System.Collections.Queue FolderPathArray = null;

            if (FolderPath == null)
            {
                FolderPathArray = new System.Collections.Queue();
            }
            else
            {
                // A trailing '/' is trimmed so it adds no empty last segment. A leading '/' still
                // gives an empty first segment.
                FolderPathArray = new System.Collections.Queue(FolderPath.TrimEnd('/').Split('/'));
            }

            return findFolder(ParentWeb, OldListItemEntity, FolderPathArray, ParentList, ParentList.GetSPList().RootFolder, CreateIfMissing, AlwaysCreateLeafFolder);
        }

        /// <summary>
        /// Finds the Document Item with the specified path in the specified document library.
        /// </summary>
        /// <param name="ParentWeb">The Web on which the Folder must reside.</param>
        /// <param name="ParentList">The List on which the Folder must reside.</param>
        /// <param name="FolderPath">The path to the Folder relative to the parent folder.</param>
        /// <param name="ParentFolder">The Folder to start searching for the desired Folder from.</param>
        /// <param name="CreateIfMissing">Indicates whether a folder should be created when it can't be found (regardless of AlwaysCreateLeafFolder).</param>
        /// <param name="AlwaysCreateLeafFolder">Indicates whether a leaf folder (an empty relative path) should be created if it can't be found.</param>
        /// <returns>The SPFolder with the specified path, if found; otherwise, null.</returns>
        private SPFolder findFolder(ReplicatorWebEntity ParentWeb, ReplicatorListItemEntity OldListItemEntity, System.Collections.Queue FolderPath, ReplicatorListEntity ParentList, SPFolder ParentFolder, bool CreateIfMissing, bool AlwaysCreateLeafFolder)
        {
            if (FolderPath.Count == 0)
            {
                //No Subfolder, Must be ParentFolder
                return ParentFolder;
            }

            //We have a possible Folder.
            SPFolder tmpFolder = null;
            // Takes one path segment per call. The queue is shared across the recursion, so each
            // level handles the next segment.
            string strFolderName = (string)FolderPath.Dequeue();

            // See if we can find the Folder in the Parent Folder's SubFolders
            foreach (SPFolder existingFolder in ParentFolder.SubFolders)
            {
                // Folder names are compared without regard to case.
                if (existingFolder.Name.ToUpper() == strFolderName.ToUpper())
                {
                    tmpFolder = existingFolder;
                    break;
                }
            }

            // Folder Not found, go create one if we must.
            if (tmpFolder == null)
            {
                //But first, if the first folder is "" (at root) return the ParentFolder.
                if (strFolderName.Length == 0)
                {
                    return ParentFolder;
                }

                // && binds tighter than ||. A folder is created whenever CreateIfMissing is set,
                // or when it is the last segment and AlwaysCreateLeafFolder is set.
                if (CreateIfMissing || FolderPath.Count == 0 && AlwaysCreateLeafFolder)
                {
                    SPListItem tmpListItem = null;
                    try
                    {
                        tmpListItem = CreateListItem(ParentWeb, ParentFolder, ParentList, OldListItemEntity, OldListItemEntity, SPFileSystemObjectType.Folder, strFolderName, true, true).GetSPListItem();
                    }
                    // Sometimes the SPFileSystemObjectType doesn't get created right.
                    // So, if we are having this problem, just go over it.
                    catch (Exception inner)
                    {
                        bool bThrowError = true;
                        if ((inner.InnerException != null))
                        {
                            if (inner.InnerException is COMException)
                            {
                                // On this COM error the folder create is retried with that boolean
                                // argument set to false. Any other failure is rethrown.
                                if (((COMException)inner.InnerException).ErrorCode == -2147217873)
                                {
                                    tmpListItem = CreateListItem(ParentWeb, ParentFolder, ParentList, OldListItemEntity, OldListItemEntity, SPFileSystemObjectType.Folder, strFolderName, false, true).GetSPListItem();
                                    bThrowError = false;
                                }
                            }
                        }

                        if (bThrowError)
                        {
                            throw;
                        }
                    }

                    tmpFolder = tmpListItem.Folder;
                }
                else
                {
                    throw new ReplicatorException(ResourceText.GetString("MISSING_PARENT_FOLDER", new object[] { strFolderName }), ReplicatorException.Level.Error);
                }
            }

            // Recursively continue to go through our folder list
            return findFolder(ParentWeb, OldListItemEntity, FolderPath, ParentList, tmpFolder, CreateIfMissing, AlwaysCreateLeafFolder);
        }

        /// <summary>
        /// Creates a folder with the specified relative path if it doesn't already exist.
        /// </summary>
        /// <param name="ParentWeb">The Web to create the folder in.</param>
        /// <param name="ParentList">The List to create the folder in.</param>
        /// <param name="FolderPath">The relative path of the folder to create.</param>
        /// <param name="CreateMissingParentFolders">Indicates whether to create parent folders in the specified path that don't already exist.  If false, any missing parent folders result in an error.</param>
        /// <param name="AlwaysCreateLeafFolder">Indicates whether to create the leaf folder (an empty string path) even if CreateMissingParentFolders is False.</param>
        protected SPFolder createFolder(ReplicatorWebEntity ParentWeb, ReplicatorListItemEntity OldListItemEntity, string FolderPath, ReplicatorListEntity ParentList, bool CreateMissingParentFolders, bool AlwaysCreateLeafFolder)
        {
            return findFolder(ParentWeb, OldListItemEntity, FolderPath, ParentList, CreateMissingParentFolders, AlwaysCreateLeafFolder);
        }

        #endregion

        #region Save Item Functions
        /// <summary>
        /// Saves the Item to the SPWeb, whether it's a folder or a Document.
        /// </summary>
        /// <param name="NewListItemEntity">The Item to save.</param>
        /// <param name="ParentWeb">The Web on which the Item will reside.</param>
        /// <param name="ListItem">The newly created ListItem.</param>
        /// <param name="UpdateMetadata">True to update the Metadata of the Item.</param>
        /// <param name="ForceModified">Whether to force the item to be updated, regardless of the Modified comparison.</param>
        /// <param name="OnlyUpdateIfNeeded">If True, the item will not be updated unless some part of it has been changed.</param>
        public void saveListItem(ReplicatorListItemEntity NewListItemEntity, ReplicatorWebEntity ParentWeb, ReplicatorListItemEntity ListItem, bool UpdateMetadata, bool ForceModified, bool OnlyUpdateIfNeeded, ListItemUpdateType UpdateType, bool IsNew)
        {
            // temp objects to store the fetched author and editor for comparison
            SPUser spAuthor = null;
            SPUser spEditor = null;

            // if author entity is null, an exception will be thrown
            try
            {
                // get the author account for the item
                spAuthor = (SPUser)NewListItemEntity.GetAuthor(ParentWeb.ParentSite, OperationHost).PlatformEntity;
            }
            catch
            {
                spAuthor = null;
            }

            // if editor account is null, an exception will be thrown
            try
            {
                // get the editor account for the item
                spEditor = (SPUser)NewListItemEntity.GetEditor(ParentWeb.ParentSite, OperationHost).PlatformEntity;
            }
            catch
            {
                spEditor = null;
            }

            // number of blank members
            string BlankMemberStr = string.Empty;

            if ((spAuthor == null) && (NewListItemEntity.Author != null))
            {
                BlankMemberStr = ResourceText.GetString("AUTHOR_LOGIN_NAME", new object[] { NewListItemEntity.AuthorEntity.EntityName });
            }
            if ((spEditor == null) && (NewListItemEntity.Editor != null))
            {
                if (BlankMemberStr.Length > 0)
                {
                    BlankMemberStr = BlankMemberStr + " and ";
                }

                BlankMemberStr = BlankMemberStr + ResourceText.GetString("EDITOR_LOGIN_NAME", new object[] { NewListItemEntity.EditorEntity.EntityName });
            }

            // if config is set to remap all users to container owner
            if (OperationHost.Connection.ReMapUserToContainerOwner)
            {
                // set author and editor to the default site owner if attempt to fetch them failed
                // before remapping, check account is still set to null
                if (spAuthor == null)
                {
                    try
                    {
                        spAuthor = ParentWeb.GetSPWeb().Site.Owner;
                    }
                    catch { }
                }
                if (spEditor == null)
                {
                    try
                    {
                        spEditor = ParentWeb.GetSPWeb().Site.Owner;
                    }
                    catch { }
                }
            }

            bool boolModifiedChanged = false;
            bool createNewList = false;


            /////////// AUTHOR
            try
            {
                if (IsNew)
                {
                    createNewList = true;
                }
                else
                {
                    ReplicatorUserEntity AuthorUser = new ReplicatorUserEntity();
                    AuthorUser.SetSPUser(ParentWeb.ParentSite, (string)ListItem.GetSPListItem()["Author"]);
                    // An existing item whose author is the system account is treated like a new
                    // item, so its author can be overwritten.
                    if (AuthorUser.EntityName.ToUpper() == @"SHAREPOINT\SYSTEM") {createNewList = true;}
                }
            }
            catch {}

            ReplicatorUserEntity oldAuthor = null;
            ReplicatorUserEntity oldEditor = null;


            UserOperations userEvent = new UserOperations(OperationHost);
            SPTimeZone tz;

            if (createNewList)
            {
            
                try
                {

                    if (spAuthor == null)
                    {
                        oldAuthor = new ReplicatorUserEntity();
                        oldAuthor.SetSPUser(ParentWeb.ParentSite, (string)ListItem.GetSPListItem()["Author"]);
                    }
                    else
                    {
                        oldAuthor = new ReplicatorUserEntity();
                        oldAuthor.SetSPUser(ParentWeb.ParentSite, spAuthor);
                    }

                    oldAuthor.ReadOnly = true;

                    userEvent.FindEntity(ParentWeb.ParentSite, oldAuthor, null);

                    string authorString2 = (string)ListItem.GetSPListItem()["Author"];
                    if (!string.IsNullOrEmpty(authorString2))
                    {
                        authorString2 = authorString2.ToUpper();
                    }
                    // The author is compared case-insensitively with the stored field value and is
                    // written only when it differs.
                    if ((UpdateMetadata && oldAuthor.MemberString.ToUpper() != authorString2))
                    {
                        ListItem.GetSPListItem()["Author"] = oldAuthor.MemberString;
                        boolModifiedChanged = true;
                    }
                }
                catch {}
            }

            /////////EDITOR

            try
            {
                if (spEditor == null)
                {
                    oldEditor = new ReplicatorUserEntity();
                    oldEditor.SetSPUser(ParentWeb.ParentSite, (string)ListItem.GetSPListItem()["Editor"]);
                }
                else
                {
                    oldEditor = new ReplicatorUserEntity();
                    oldEditor.SetSPUser(ParentWeb.ParentSite, spEditor);
                }

                oldEditor.ReadOnly = true;

                userEvent.FindEntity(ParentWeb.ParentEntity, oldEditor, null);

                string editorString2 = (string)ListItem.GetSPListItem()["Editor"];
                if (!string.IsNullOrEmpty(editorString2))
                {
                    editorString2 = editorString2.ToUpper();
                }

                // | makes ForceModified rewrite the editor even when it is unchanged. The whole
                // condition still requires UpdateMetadata.
                if ((UpdateMetadata && oldEditor.MemberString.ToUpper() != editorString2 | ForceModified))
                {
                    ListItem.GetSPListItem()["Editor"] = oldEditor.MemberString;
                    boolModifiedChanged = true;
                }
            }

            catch { }
            

            /////timestamps

            if (NewListItemEntity.Created == DateTime.MinValue) { NewListItemEntity.Created = DateTime.UtcNow; }
            if (NewListItemEntity.Modified == DateTime.MinValue) { NewListItemEntity.Modified = DateTime.UtcNow; }

            tz = ParentWeb.GetEffectiveTimeZone();

            try
            {
                if (UpdateMetadata)
                {
                    // Dates are held in UTC and stored as web-local time, so the comparison runs
                    // in local time.
                    if ((ListItem.GetSPListItem()["Created"] == null
                        || tz.UTCToLocalTime(NewListItemEntity.Created) != (DateTime)ListItem.GetSPListItem()["Created"]))
                    {
                        ListItem.GetSPListItem()["Created"] = tz.UTCToLocalTime(NewListItemEntity.Created);
                        boolModifiedChanged = true;
                    }
                }

                if (UpdateMetadata)
                {
                    if ((ListItem.GetSPListItem()["Modified"] == null
                        || tz.UTCToLocalTime(NewListItemEntity.Modified) != (DateTime)ListItem.GetSPListItem()["Modified"])
                        | ForceModified)
                    {
                        ListItem.GetSPListItem()["Modified"] = tz.UTCToLocalTime(NewListItemEntity.Modified);
                        boolModifiedChanged = true;
                    }
                }
            }
            catch { }

            if (ListItem.ParentList.GetSPList().EnableModeration && !string.IsNullOrEmpty(NewListItemEntity.ModerationComment)
                && !NewListItemEntity.ModerationComment.Equals(ListItem.GetSPListItem().ModerationInformation.Comment))
            {
                ListItem.GetSPListItem().ModerationInformation.Comment = NewListItemEntity.ModerationComment;
                boolModifiedChanged = true;
            }

            // Saves unless OnlyUpdateIfNeeded is set and no author, editor, date or comment
            // changed.
            if (OnlyUpdateIfNeeded == false || OnlyUpdateIfNeeded && boolModifiedChanged)
            {
                switch (UpdateType)
                {
                    case ListItemUpdateType.Update:
                        ListItem.Update();
                        break;
                    case ListItemUpdateType.Overwrite:
                        ListItem.UpdateOverwriteVersion();
                        break;
                    case ListItemUpdateType.System:
                        ListItem.SystemUpdate();
                        break;
                    case ListItemUpdateType.SystemOverwrite:
                        ListItem.SystemUpdate(false);
                        break;
                }
            }

            try
            {
                //Compare UTCToLocal with source date first, In case the sharepoint TimeZone is not set to GMT
                if (oldEditor.MemberString != (string)ListItem.GetSPListItem()["Editor"]
                || ListItem.GetSPListItem()["Modified"] == null
                || tz.UTCToLocalTime(NewListItemEntity.Modified) != (DateTime)ListItem.GetSPListItem()["Modified"])
                {
                    boolModifiedChanged = true;
                }
                else
                {
                    boolModifiedChanged = false;
                }
            }
            catch { }

            #region Clear Modified Field

            if ((UpdateMetadata && boolModifiedChanged))
            {
                int VersionId = int.MinValue;
                try
                {
                    // Versions[0] is the newest version. On failure, int.MinValue is passed
                    // through to the touch-up.
                    VersionId = ListItem.GetSPListItem().Versions[0].VersionId;
                }
                catch { }

                // If oldEditor is null or its Id is not numeric, this throws out of the method.
                correctListItemUsersAndTimesTouchUp(ParentWeb, NewListItemEntity, ListItem, VersionId, int.Parse(oldEditor.Id));

                // Reloads the item by ID so the entity reflects values written outside this
                // SPListItem instance.
                ListItem.SetSPListItem(ListItem.ParentList, ListItem.GetSPListItem().ParentList.GetItemById(ListItem.Id));
            }
            #endregion
        }

        protected virtual bool ShouldItemBeUpdated(ReplicatorWebEntity ParentWeb, ReplicatorListItemEntity NewListItemEntity, SPListItem ListItem)
        {
            SPTimeZone tz = ParentWeb.GetSPWeb().RegionalSettings.TimeZone;
            DateTime SourceModified = DateTime.MinValue;

            if (ListItem["Modified"] != null)
            {
                // The stored Modified time is converted to UTC so it can be compared with the
                // entity's UTC Modified time.
                SourceModified = tz.LocalTimeToUTC((DateTime)ListItem["Modified"]);
            }

            return NewListItemEntity.Modified != SourceModified;
        }

        protected virtual void correctListItemUsersAndTimesTouchUp(ReplicatorWebEntity ParentWeb, ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity ListItem, int VersionId, int Editor)
        {
            ISOMConnectionArtifact artifact = (ISOMConnectionArtifact)OperationHost.Connection.FetchConnectionArtifactForEntity(ParentWeb.ParentSite);
            if (artifact != null)
            {
                artifact.UpdateListItem(ListItem, VersionId, NewListItemEntity.Created, NewListItemEntity.Modified, NewListItemEntity.Modified, Editor);
            }
        }

        /// <summary>
        /// Returns the version id from generated version.
        /// </summary>
        /// <param name="numberToSplit">The number to split.</param>
        /// <returns></returns>
        public int generateVersionID(string numberToSplit)
        {
            int number = 0;
            int subNumber = 0;
            if (!string.IsNullOrEmpty(numberToSplit))
            {

                string[] numberParts = numberToSplit.Split('.');
                if (numberParts.Length > 1)
                {
                    number = Convert.ToInt32(numberParts[0]);
                    subNumber = Convert.ToInt32(numberParts[1]);
                }
                else
                {
                    try
                    {
                        number = Convert.ToInt32(numberToSplit);

                    }
                    catch { }
                }
            }

            // Packs a dotted version label into one int: major times 512 plus minor. For example,
            // "3.2" gives 3*512+2 = 1538 and "4" gives 2048. A label that isn't a number leaves 0,
            // and a non-numeric part in a dotted label throws.
            return (number * 512) + subNumber;
        }



        /// <summary>
        /// Update wss fields with new values given in format
        /// </summary>
        /// <param name="NewListItemEntity">The Item to update</param>
        /// <param name="ListItem">The Old Item to update</param>
        protected virtual void updateItemFields(ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity ListItem)
        {
            ReplicatorListEntity replicatorListEntity = (ReplicatorListEntity)ListItem.ParentEntity;

            if ((NewListItemEntity != null) && (NewListItemEntity.Metadata != null))
            {
                foreach (Field field in NewListItemEntity.Metadata)
                {
                    if (field != null)
                    {
                            // Workflow status fields are never written.
                            if (field.FieldType != SPFieldType.WorkflowStatus)
                            {
                                field.SetContext(OperationHost.Connection, ListItem.GetSPListItem(), OperationHost);

                                try
                                {
                                    // Date fields get the item's all-day flag before they are
                                    // written.
                                    if (field.GetType().Name.Contains("DateTimeField"))
                                    {
                                        ((Brabefen.EntityOperations.SOM.FieldTypes.DateTimeField)field).AllDayEvent = NeedUTCFormat(NewListItemEntity.Metadata);
                                        field.SetWSSField(); 
                                     }
                                    else
                                    {
                                        field.SetWSSField(); 
                                    }
                                }
                                catch (ReplicatorException ex) 
                                {
                                    // Only Error-level field failures mark the status. Other
                                    // failures skip that field and continue.
                                    if (ex.ExceptionLevel == ReplicatorException.Level.Error)
                                    {
                                        OperationHost.MarkStatus(Status.Error, ex.Message);
                                    }
                                }
                                catch { }
                            }
                    }
                    else
                    {
                        ReplicatorException.ThrowException(ResourceText.GetString("UNABLE_TO_FIND_METADATA_TYPE"), false);
                    }
                }
            }

            if (SPMeeting.IsMeetingWorkspaceWeb(replicatorListEntity.ParentWeb.GetSPWeb()))
            {
                // For recurring or multiple meeting workspaces, the series item takes its UID and
                // EventUrl from the list's first item, and the method returns at once.
                if (replicatorListEntity.Title == "Meeting Series")
                {
                    SPMeeting.GetMeetingInformation(replicatorListEntity.ParentWeb.GetSPWeb());

                    if (MtgUtility.IsRecurringOrMultipleMWS(replicatorListEntity.ParentWeb.GetSPWeb()))
                    {
                        ListItem.GetSPListItem()["UID"] = replicatorListEntity.GetAllItems()[0]["UID"];
                        ListItem.GetSPListItem()["EventUrl"] = replicatorListEntity.GetAllItems()[0]["EventUrl"];
                        return; 
                    }
                    
                }


              
                else if (NewListItemEntity.MeetingInstance != null && replicatorListEntity.GetSPList().BaseType != SPBaseType.DocumentLibrary)
                {
                    try
                    {
                        ListItem.GetSPListItem()["InstanceID"] = (int)((ReplicatorListItemEntity)NewListItemEntity.MeetingInstance).GetSPListItem()["InstanceID"];
                    }
                    catch
                    {
                        ListItem.GetSPListItem()["InstanceID"] = 0;
                    }


                }
            }
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Determines whether [is UTC format] [the specified metadata entity].
        /// </summary>
        /// <param name="metadataEntity">The metadata entity.</param>
        /// <returns>
        ///   <c>true</c> if [is UTC format] [the specified metadata entity]; otherwise, <c>false</c>.
        /// </returns>
        private bool NeedUTCFormat(Brabefen.Entities.IMetadataEntity[] metadataEntity)
        {
            bool AllDayEvent = false;
            // The last field whose name matches decides the result. If none matches, the result is
            // false.
            foreach (Field field in metadataEntity)
            {
                if (field.InternalName != null)
                {
                    if ((field.InternalName.Contains("AllDayEvent")))
                    {
                        AllDayEvent = field.Value.ToString().Contains("True");
                    }
                }
                else
                {
                    if ((field.EntityName.Contains("All Day Event")))
                    {
                        AllDayEvent = field.Value.ToString().Contains("True");
                    }
                }
            }

            return AllDayEvent;
        }
        #endregion
    }
}
