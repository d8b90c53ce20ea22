/*
 * Finds a replicated list item, folder or file in the target's recycle bin, locks it by its path
 * and fills its entity from version data. FindEntity calls the overridden getRecycleBinItem, which
 * picks a lookup by the source entity's Type. List items are found by a GUID from the target
 * site's connection artifact. Folders and files are found by directory, title and item type
 * through the base class scan. The web's recycle bin is searched first and the site collection's
 * only when that yields nothing. The folder lookup may shorten the source entity's FolderPath in
 * place, and later calls then see the shortened value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Brabefen.Replicator.Utilities;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Brabefen.Connections.SOM.Interfaces;

namespace Brabefen.EntityOperations.SOM
{
    public class RecycleBinItemListItemOperations : RecycleBinItemOperations
    {
        /// <summary>
        /// Returns the list item entity that exists in the target recycle bin
        /// </summary>
        /// <param name="ParentEntity">Parent list entity</param>
        /// <param name="OldEntity">List item of the source</param>
        /// <param name="NewEntity">Modified list item of the source</param>
        /// <returns>null if the list item is not in a recycle bin, else its entity</returns>
        public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
        {
            ReplicatorListItemEntity targetEntity = null;
            ReplicatorListEntity targetListEntity = (ReplicatorListEntity)ParentEntity;
            ReplicatorWebEntity targetWebEntity = targetListEntity.ParentWeb;
            // Searches the target web's own recycle bin first; a null result means no match there,
            // not an error.
            SPRecycleBinItem recycleItem = getRecycleBinItem(ParentEntity, OldEntity, targetWebEntity.GetSPWeb().RecycleBin);
            if (recycleItem == null)
            {
                // Only on a miss is the site collection recycle bin searched, inside
                // RunWithElevatedPrivileges; the delegate assigns the captured recycleItem.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    ReplicatorSiteEntity targetSite = targetWebEntity.ParentSite;
                    recycleItem = getRecycleBinItem(ParentEntity, OldEntity, targetSite.GetSPSite().RecycleBin);
                });
            }
            if (recycleItem != null)
            {
                // A new entity is created only on a hit and bound to the target web and the found
                // recycle bin item; otherwise null is returned.
                targetEntity = new ReplicatorListItemEntity();
                targetEntity.SetSPRecycleBinItem(targetWebEntity, recycleItem);
            }
            return targetEntity;
        }

        public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
            ReplicatorListItemEntity sourceEntity = (ReplicatorListItemEntity)OldEntity;
            ReplicatorListItemEntity targetEntity = (ReplicatorListItemEntity)TargetEntity;
            ReplicatorListEntity targetListEntity = (ReplicatorListEntity)ParentEntity;
            ReplicatorWebEntity targetWebEntity = targetListEntity.ParentWeb;
            // The source Title is the fallback lock name. The recycle bin item's LeafName replaces
            // it when it can be read, and any exception there, such as from a null TargetEntity,
            // leaves the Title in place.
            string lockName = sourceEntity.Title;
            try
            {
                lockName = targetEntity.GetSPRecycleBinItem().LeafName;
            }
            catch { }
            Guid parentSiteId = targetWebEntity.EntityId;
            //Get the target root folder
            string listSeverRelativeUrl = string.Empty;
            // The web's server-relative URL loses its leading slash and gains a trailing one,
            // except for the root web, which contributes nothing; the list root folder URL
            // follows. Example: web /sites/a and root folder Lists/Tasks give sites/a/Lists/Tasks.
            listSeverRelativeUrl = (!targetWebEntity.ServerRelativeUrl.Equals("/") ? targetWebEntity.ServerRelativeUrl.TrimStart(new char[] { '/' }) + "/" : string.Empty);
            listSeverRelativeUrl = listSeverRelativeUrl + targetListEntity.GetSPList().RootFolder.Url;

            if (!string.IsNullOrEmpty(sourceEntity.FolderPath))
            {
                // Only a folder path is joined with a single slash. Without one, the lock name
                // follows the root folder URL directly.
                listSeverRelativeUrl = listSeverRelativeUrl.TrimEnd(new char[] { '/' }) + @"/" + sourceEntity.FolderPath.TrimStart(new char[] { '/' });
            }

            // The path and name are joined with a single slash.
            string itemLockName = listSeverRelativeUrl.TrimEnd(new char[] { '/' }) + @"/" + lockName;

            // The lock is requested with the target web's EntityId and the full item path.
            // Example: FolderPath /F1 and lock name Item1 give sites/a/Lists/Tasks/F1/Item1.
            OperationHost.LockEntity(EventId, parentSiteId, itemLockName, IgnoreEvent, ForceAdded);
        }

        /// <summary>
        /// Fills the entity with appropriate data (fields, attachment, list item versions)
        /// </summary>
        /// <param name="Entity">Entity to fill</param>
        public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
        {
            // The fill levels are recorded on the entity before delegating, so
            // ListItemOperations.FillEntity receives an entity that already carries them.
            Entity.FillLevel = FillLevel;
            Entity.ContentFillLevel = EntityCustomFillLevelFlag;

            new Brabefen.EntityOperations.SOM.ListItemOperations(this.OperationHost).FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);
            ReplicatorListItemEntity targetListItemEntity = (ReplicatorListItemEntity)Entity;
            // Created and Title are then overwritten from the list item version the entity holds.
            SPListItemVersion sourceListRecycleItemVersion = targetListItemEntity.GetSPListItemVersion();
            try
            {
                targetListItemEntity.Created = (DateTime)sourceListRecycleItemVersion["Created"];
            }
            catch
            {
                // Any failure reading Created falls back to the current UTC time, including a null
                // version, a missing field or a non-DateTime value.
                targetListItemEntity.Created = DateTime.UtcNow;
            }
            try
            {
                // A null Title falls back to the list item's Name. An ArgumentException is
                // swallowed and leaves the Title set by ListItemOperations; other exceptions
                // propagate.
                targetListItemEntity.Title = (string)sourceListRecycleItemVersion["Title"];
                if (targetListItemEntity.Title == null)
                {
                    targetListItemEntity.Title = targetListItemEntity.GetSPListItem().Name;
                }
            }
            catch (ArgumentException)
            { }
        }

        protected override SPRecycleBinItem getRecycleBinItem(IEntity ParentEntity, IEntity OldEntity, SPRecycleBinItemCollection RecycleBin)
        {
            SPRecycleBinItem item = null;
            ReplicatorListItemEntity oldListItemEntity = (ReplicatorListItemEntity)OldEntity;
            ReplicatorListEntity targetListEntity = (ReplicatorListEntity)ParentEntity;
            // The lookup depends on the source entity's Type: ListItem goes by GUID, Folder by
            // path, and any other value is looked up as a File entry.
            if (oldListItemEntity.Type == ListItemEntityType.ListItem)
            {
                item = getListItemFromRecycleBin(ParentEntity, OldEntity, RecycleBin);
            }
            else if (oldListItemEntity.Type == ListItemEntityType.Folder)
            {
                string folderPath = (!targetListEntity.GetSPList().ParentWeb.ServerRelativeUrl.Equals("/") ? targetListEntity.GetSPList().ParentWeb.ServerRelativeUrl.TrimStart(new char[] { '/' }) + "/" : string.Empty);
                folderPath = folderPath + targetListEntity.GetSPList().RootFolder.Url;
                if (!string.IsNullOrEmpty(oldListItemEntity.FolderPath))
                {
                    // When FolderPath already contains the web and root folder prefix, that prefix
                    // is removed so it is not repeated. This writes back to the source entity, so
                    // a second lookup in the site collection bin and later LockEntity calls see
                    // the shortened path. Example: prefix sites/a/Docs and FolderPath
                    // sites/a/Docs/F1 leave /F1, which gives sites/a/Docs/F1.
                    if (oldListItemEntity.FolderPath.Contains(folderPath))
                    {
                        oldListItemEntity.FolderPath = oldListItemEntity.FolderPath.Replace(folderPath, string.Empty);
                    }
                    folderPath = folderPath.TrimEnd(new char[] { '/' }) + @"/" + oldListItemEntity.FolderPath.TrimStart(new char[] { '/' });
                }
                // Folder entities are matched against Folder entries by EntityName. Other types are
                // matched against File entries by Title.
                item = getRecycleBinItem(folderPath, OldEntity.EntityName, SPRecycleBinItemType.Folder, RecycleBin);
            }
            else
            {
                string directory = "";
                if (!targetListEntity.GetSPList().ParentWeb.ServerRelativeUrl.Equals("/"))
                {
                    directory = targetListEntity.GetSPList().ParentWeb.ServerRelativeUrl.TrimStart(new char[] { '/' });
                    // A slash is appended only when the trimmed web URL is non-empty, so the
                    // directory never starts with a slash.
                    if (directory != "")
                    {
                        directory += "/";
                    }
                }
                directory += targetListEntity.GetSPList().RootFolder.Url;
                if (!string.IsNullOrEmpty(oldListItemEntity.FolderPath))
                {
                    // Example: web /sites/a, root folder Docs and FolderPath /F1 give
                    // sites/a/Docs/F1, which is compared exactly with each entry's DirName.
                    directory = directory.TrimEnd(new char[] { '/' }) + @"/" + oldListItemEntity.FolderPath.TrimStart(new char[] { '/' });
                }
                item = getRecycleBinItem(directory, oldListItemEntity.Title, SPRecycleBinItemType.File, RecycleBin);
            }
            return item;
        }

        /// <summary>
        /// Resolves a plain list item by id instead of by path: the target site's connection
        /// artifact maps the source item and target list to a recycle bin item GUID.
        /// </summary>
        private SPRecycleBinItem getListItemFromRecycleBin(IEntity ParentEntity, IEntity OldEntity, SPRecycleBinItemCollection RecycleBin)
        {
            SPRecycleBinItem itemToReturn = null;
            ReplicatorListItemEntity oldListItemEntity = (ReplicatorListItemEntity)OldEntity;
            ReplicatorListEntity targetListEntity = (ReplicatorListEntity)ParentEntity;

            Guid guid = Guid.Empty;

            ISOMConnectionArtifact targetArtifact = (ISOMConnectionArtifact)this.OperationHost.Connection.FetchConnectionArtifactForEntity(targetListEntity.ParentWeb.ParentSite);

            // A missing artifact leaves Guid.Empty, and an empty GUID skips the lookup and returns
            // null.
            if (targetArtifact != null)
                guid = targetArtifact.GetRecycleBinItemGuid(oldListItemEntity, targetListEntity);

            if (guid != Guid.Empty)
            {
                try
                {
                    // An ArgumentException from GetItemById is swallowed and gives null, so
                    // FindEntity can go on to the site collection recycle bin.
                    itemToReturn = RecycleBin.GetItemById(guid);
                }
                catch (ArgumentException)
                { }
            }
            return itemToReturn;
        }
    }
}
