/*
 * Represents a document library item that records its file or folder name and its list-relative
 * folder path when state is loaded. Those values let a matching item be found by URL when the base
 * class lookup returns nothing. loadState must have run before findExistingItem, or the rebuilt
 * URL lacks its name and path.
 */
using System;
using System.IO;

using Microsoft.SharePoint;

using Brabefen.Replicator.Entities;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;

using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.Utilities
{
    /// <summary>
    /// This is an object that contains all the information for a documenty library item.
    /// </summary>
    [Serializable]
    internal class DocLibItem : ListItem
    {
        private string _name = string.Empty;

        /// <summary>
        /// This constructor will take a SPListItem and create a 
        /// DocLibItem from it.
        /// </summary>
        /// <param name="ListItem">The SPListItem to transfer to this object.</param>
        internal DocLibItem(Web Web, SPListItem ListItem, bool AllowMatchTitleOnly)
            : base(Web, ListItem, AllowMatchTitleOnly)
        {
        }

        protected override void loadState(SPListItem ListItem)
        {
            base.loadState(ListItem);
            // An item that has a file takes its name and parent folder from that file; any other
            // item is treated as a folder, and the same values come from its Folder.
            if (ListItem.File != null)
            {
                _name = ListItem.File.Name;
                _folderPath = getListRelativePath(Web.Lists[ListItem.ParentList.Title], ListItem.File.ParentFolder.ServerRelativeUrl);
                return;
            }
            _name = ListItem.Folder.Name;
            _folderPath = getListRelativePath(Web.Lists[ListItem.ParentList.Title], ListItem.Folder.ParentFolder.ServerRelativeUrl);
        }

        public override SPListItem findExistingItem(ReplicatorListEntity ParentList, bool ThrowExceptionIfMissing)
        {
            SPListItem item = null;
            item = base.findExistingItem(ParentList,ThrowExceptionIfMissing);
            // Fallback used only when the base lookup finds nothing: the URL is rebuilt from the
            // list root, the folder path and the name. For example, root 'Docs', path 'a/b' and
            // name 'x.txt' give 'Docs/a/b/x.txt'. An exception, a missing file or a file with no
            // item all leave the result null, and ThrowExceptionIfMissing has no effect here.
            if (item == null )
            {               
                SPFile file = null;
                try
                {
                    var _parentsite =  ParentList.ParentWeb;                    
                    string _uri = ParentList.GetSPList().RootFolder.Url + "/" + _folderPath;
                    if (!_uri.EndsWith("/"))
                    {
                        _uri += "/";
                    }
                    _uri += _name;
                    file = _parentsite.GetSPWeb().GetFile(_uri);
                    if (file.Exists)
                    {
                        if (file.Item != null)
                        {
                            item = file.Item;
                        }
                    }
                }
                catch { }
            }
            return item;
        }
    }
}
