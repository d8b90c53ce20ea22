/*
 * Finds a replicated list in the target's recycle bin, locks it by a path-based name and fills its
 * entity through the ordinary list operations. FindEntity searches the target web's recycle bin
 * and, only on a miss, the site collection's under elevated privileges. Both searches go through
 * the overridden getRecycleBinItem. It builds a directory from the web URL and RootFolderName and
 * matches a List entry titled with the EntityName.
 */
using System;
using System.Collections.Generic;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;

namespace Brabefen.EntityOperations.SOM
{
    public class RecycleBinItemListOperations : RecycleBinItemOperations
    {
        /// <summary>
        /// Returns the list entity that exists in the target recycle bin
        /// </summary>
        /// <param name="ParentEntity">Parent web entity</param>
        /// <param name="OldEntity">List of the source</param>
        /// <param name="NewEntity">Modified list of the source</param>
        /// <returns>null if the list is not in a recycle bin, else its entity</returns>
        public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
        {
            ReplicatorListEntity targetEntity = null;
            ReplicatorWebEntity targetWebEntity = (ReplicatorWebEntity)ParentEntity;
            ReplicatorSiteEntity targetSiteEntity = targetWebEntity.ParentSite;
            SPRecycleBinItem recycleItem = getRecycleBinItem(ParentEntity, OldEntity, targetWebEntity.GetSPWeb().RecycleBin);
            if (recycleItem == null)
            {
                // The site collection bin is tried only when the web bin has no match; the
                // delegate assigns the captured recycleItem.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    recycleItem = getRecycleBinItem(ParentEntity, OldEntity, targetSiteEntity.GetSPSite().RecycleBin);
                });
            }
            if (recycleItem != null)
            {
                targetEntity = new ReplicatorListEntity();
                targetEntity.SetSPRecycleBinItem(targetWebEntity, recycleItem);
            }
            return targetEntity;
        }

        public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
            ReplicatorListEntity sourceEntity = (ReplicatorListEntity)OldEntity;
            ReplicatorListEntity targetEntity = (ReplicatorListEntity)TargetEntity;
            ReplicatorWebEntity targetWebEntity = (ReplicatorWebEntity)ParentEntity;
            ReplicatorSiteEntity parentSiteEntity = targetWebEntity.ParentSite;

            // The lock name falls back to the source Title when the target entity or its recycle
            // bin item cannot be read.
            string lockName = sourceEntity.Title;
            try
            {
                lockName = targetEntity.GetSPRecycleBinItem().LeafName;
            }
            catch { }

            Guid parentSiteId = targetWebEntity.EntityId;
            // Unlike the lookup, this prefix starts from the site collection's server-relative URL
            // without its leading slash, and it is empty for a root site collection.
            string webSeverRelativeUrl = (!parentSiteEntity.GetSPSite().ServerRelativeUrl.Equals(@"/") ? parentSiteEntity.GetSPSite().ServerRelativeUrl.TrimStart(new char[] { '/' }) : string.Empty);

            string listSeverRelativeUrl = (!string.IsNullOrEmpty(sourceEntity.RootFolderName) ? sourceEntity.RootFolderName : string.Empty);
            // Every occurrence of EntityName is removed from RootFolderName and trailing slashes
            // are trimmed, leaving the folder part before the list's own name. An empty result
            // adds nothing to the prefix.
            listSeverRelativeUrl = listSeverRelativeUrl.Replace(sourceEntity.EntityName, string.Empty).TrimEnd(new char[] { '/' });
            if (!string.IsNullOrEmpty(listSeverRelativeUrl))
            {
                if (string.IsNullOrEmpty(webSeverRelativeUrl))
                {
                    webSeverRelativeUrl = listSeverRelativeUrl;
                }
                else
                {
                    webSeverRelativeUrl = webSeverRelativeUrl + @"/" + listSeverRelativeUrl;
                }
            }

            // The lock name is appended directly to the combined prefix without a separator, and
            // the lock is requested with the target web's EntityId.
            string listLockName = webSeverRelativeUrl + lockName;

            OperationHost.LockEntity(EventId, parentSiteId, listLockName, IgnoreEvent, ForceAdded);
        }

        /// <summary>
        /// Fills the entity with appropriate data (fields, view, content type)
        /// </summary>
        /// <param name="Entity">Entity to fill</param>
        public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
        {
            // Filling is left entirely to ListOperations; no fill level is recorded here.
            new Brabefen.EntityOperations.SOM.ListOperations().FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);
        }

        protected override SPRecycleBinItem getRecycleBinItem(IEntity ParentEntity, IEntity OldEntity, SPRecycleBinItemCollection RecycleBin)
        {
            ReplicatorListEntity oldListEntity = (ReplicatorListEntity)OldEntity;
            ReplicatorWebEntity targetWebEntity = (ReplicatorWebEntity)ParentEntity;

            // The root web contributes an empty string; any other web contributes its URL without
            // the leading slash, followed by a trailing slash.
            string webSeverRelativeUrl = (!targetWebEntity.GetSPWeb().ServerRelativeUrl.Equals(@"/") ? targetWebEntity.GetSPWeb().ServerRelativeUrl.TrimStart(new char[] { '/' }) + "/" : string.Empty);
            if (string.IsNullOrEmpty(oldListEntity.RootFolderName))
            {
                // With no RootFolderName the trailing slash is dropped, so the directory is just
                // the web path. Example: web /sites/a with RootFolderName Lists gives
                // sites/a/Lists, and with none it gives sites/a.
                webSeverRelativeUrl = webSeverRelativeUrl.TrimEnd(new char[] { '/' });
            }
            else
            {
                webSeverRelativeUrl = webSeverRelativeUrl + oldListEntity.RootFolderName;
            }

            return getRecycleBinItem(webSeverRelativeUrl, oldListEntity.EntityName, SPRecycleBinItemType.List, RecycleBin);
        }
    }
}
