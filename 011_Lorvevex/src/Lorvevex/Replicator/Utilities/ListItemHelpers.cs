using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Microsoft.SharePoint;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint.Utilities;

	namespace Lorvevex.Replicator.Utilities
		{
	public class ListItemHelpers
    {
        /// <summary>
        /// Finds the folder that holds the entity, by entity type. Returns null when the entity has
        /// no SharePoint item or the type is not one of the three handled.
        /// </summary>
        public static SPFolder GetParentFolder(ReplicatorListItemEntity ListItem)
        {
            SPFolder parentFolder = null;
            SPListItem parentItem = ListItem.GetSPListItem();
            if (parentItem != null)
            {
                string relativePath = string.Empty;
                switch (ListItem.Type)
                {
                    case ListItemEntityType.ListItem:
                        relativePath = parentItem.Url;
                        // Plain list items have a URL of the form "folder/ID…". Cutting at the
                        // last "/ID" leaves the folder path. When that part is not found after
                        // position 0, the item is taken to be in the root folder.
                        int itemIdOnPath = relativePath.LastIndexOf("/" + parentItem.ID.ToString());
                        if (itemIdOnPath > 0)
                        {
                            relativePath = relativePath.Substring(0, itemIdOnPath);
                            parentFolder = parentItem.ParentList.ParentWeb.GetFolder(relativePath);
                        }
                        else
                        {
                            parentFolder = parentItem.ParentList.RootFolder;
                        }
                        break;
                    case ListItemEntityType.Folder:
                        parentFolder = parentItem.Folder.ParentFolder;
                        break;
                    case ListItemEntityType.File:
                        parentFolder = parentItem.File.ParentFolder;
                        break;
                }
            }
            return parentFolder;
        }

		public static SPFolder GetParentFolder(SPListItem ListItem)
        {
            SPFolder parentFolder = null;
            return parentFolder;

        }

        /// <summary>
        /// Depth-first search from the given folder. Returns the first folder whose direct items
        /// include the item's ID, or null if none do.
        /// </summary>
        public static SPFolder GetParentFolder(SPListItem itemToFind, SPFolder folder)
        {
            SPQuery query = new SPQuery();
            query.Folder = folder;
            SPListItemCollection list = itemToFind.ParentList.GetItems(query);

            foreach (SPListItem item in list)
            {
                if (item.ID == itemToFind.ID)
                {
                    return folder;
                }
                if (item.Folder != null)
                {
                    SPFolder parentItem = GetParentFolder(itemToFind, item.Folder);
                    if (parentItem != null)
                    {
                        return parentItem;
                    }
                }
            }

            return null;
        }

        public static string GetListRelativePath(ReplicatorListEntity List, string RelativePath)
        {
            // An empty path returns empty, and so does a null path, which skips the block below.
            if (RelativePath == string.Empty)
                return string.Empty;
            
            string listRelativePath;
            string returnRelativePath = string.Empty;
          
            if ( !string.IsNullOrEmpty ( RelativePath))
            {
                //RelativeUrl of item is full path to item if it's not in a subfolder; otherwise, it's Subfolder/Item.
                //It does not contain the root folder of the list or the path to the list.
                if (RelativePath.StartsWith("HTTP", StringComparison.OrdinalIgnoreCase))
                {
                    // For a full URL, the prefix here is built from the web's server-relative URL,
                    // so it only matches when the path contains that server-relative part. The
                    // result has a trailing '/', for example "Sub/X/".
                    listRelativePath = List.ParentWeb.ServerRelativeUrl + "/" + List.GetSPList().RootFolder.Url + "/";
                }
                else
                {
                    if (!RelativePath.StartsWith("/"))
                        RelativePath = "/" + RelativePath;
                    listRelativePath = List.GetSPList().RootFolder.ServerRelativeUrl + "/";
                }

                if (!RelativePath.EndsWith("/"))
                    RelativePath += "/";


                int index = RelativePath.IndexOf(listRelativePath);
                if (index == -1)
                    throw new ReplicatorException(ResourceText.GetString("UNABLE_DETERMINE_FLDR", RelativePath));
                returnRelativePath = RelativePath.Substring(index + listRelativePath.Length);
            }
            
            return returnRelativePath;
        }

        public static SPFolder FindFolder(string FolderPath, ReplicatorListEntity RootList)
        {
            // Unlike findFolder in ListItem, this lookup never creates folders.
            Queue folderUrl = new Queue(FolderPath.Split('/'));
            return FindFolder(folderUrl, RootList.GetSPList(), RootList.GetSPList().RootFolder);
        }

        public static SPFolder FindFolder(Queue FolderPath, SPList RootList, SPFolder ParentFolder)
        {
            if (FolderPath.Count == 0)
                return ParentFolder;

            SPFolder newFolder = null;
            string folderName = (string)FolderPath.Dequeue();

            foreach (SPFolder sfolder in ParentFolder.SubFolders)
            {
                // Names are compared without regard to case.
                if (sfolder.Name.ToUpper() == folderName.ToUpper()) //can match Attachments to attachments, etc.
                {
                    newFolder = sfolder;
                    break;
                }
            }
            // A missing non-empty segment returns null unless the only remaining
            // segment is the empty one after a final '/'. In that case the current folder is
            // returned.
            if (newFolder == null)
            {
                //empty string before final slash is an empty folder in a URL, please do not remove
                //RootFolder has no subfolders and is returned
                if (folderName.Length == 0)
                {
                    //this is the root folder! Deals with lists whose root folders live in document libraries
                    return ParentFolder;
                }
                //if we run into the issue of the last item being empty, it indicates that the previous folder was the correct one
                if (FolderPath.Count == 1 && FolderPath.Peek().ToString().Length == 0)
                {
                    return ParentFolder;
                }
                return null;
            }
            return FindFolder(FolderPath, RootList, newFolder);
        }
   }
}
