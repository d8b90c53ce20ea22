/*
 * Finds a replicated web in the target's recycle bin, locks it and fills its entity through the
 * ordinary web operations. FindEntity searches the parent web's recycle bin and, only on a miss,
 * the site collection's under elevated privileges. The overridden getRecycleBinItem builds the
 * expected directory from the parent web URL and the source's ParentRelativeUrl. It then scans for
 * an entry of the constant item type whose LeafName equals the source Title.
 */
using System;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Brabefen.Replicator.Utilities;

namespace Brabefen.EntityOperations.SOM
{
    public class RecycleBinItemWebOperations : RecycleBinItemOperations
    {
        /// <summary>
        /// This value is cast to SPRecycleBinItemType and compared with each entry's ItemType to
        /// select the entries this class matches.
        /// </summary>
        private const Int32 WEB_SPRECYCLEBINTYPE_VALUE = 10;

        /// <summary>
        /// Returns the web recycle bin entity that exists in the target
        /// </summary>
        /// <param name="ParentEntity">Parent web entity</param>
        /// <param name="OldEntity">Web of the source</param>
        /// <param name="NewEntity">Modified web of the source</param>
        /// <returns>null if the web is not in a recycle bin, else its entity</returns>
        public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
        {
            ReplicatorWebEntity targetEntity = null;
            ReplicatorWebEntity targetWebEntity = (ReplicatorWebEntity)ParentEntity;
            ReplicatorSiteEntity targetSiteEntity = targetWebEntity.ParentSite;
            SPRecycleBinItem recycleBinItem = getRecycleBinItem(ParentEntity, OldEntity, targetWebEntity.GetSPWeb().RecycleBin);
            if (recycleBinItem == null)
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // The elevated fallback to the site collection bin runs only when the parent
                    // web's bin gave no match.
                    recycleBinItem = getRecycleBinItem(ParentEntity, OldEntity, targetSiteEntity.GetSPSite().RecycleBin);
                });
            }
            if (recycleBinItem != null)
            {
                targetEntity = new ReplicatorWebEntity();
                targetEntity.SetSPRecycleBinItem(targetWebEntity, recycleBinItem);
            }
            return targetEntity;
        }

        public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
            ReplicatorWebEntity sourceEntity = (ReplicatorWebEntity)OldEntity;
            ReplicatorWebEntity targetEntity = (ReplicatorWebEntity)TargetEntity;
            ReplicatorWebEntity targetWebEntity = (ReplicatorWebEntity)ParentEntity;

            // The found item's LeafName replaces the source Title as the lock name when it can be
            // read; any exception keeps the Title.
            string lockName = sourceEntity.Title;
            try
            {
                lockName = targetEntity.GetSPRecycleBinItem().LeafName;
            }
            catch { }
            Guid parentSiteId = targetWebEntity.EntityId;
            // ParentRelativeUrl is prefixed directly with no separator added, and the lock is
            // requested with the parent web's EntityId.
            string itemLockName = sourceEntity.ParentRelativeUrl + lockName;

            OperationHost.LockEntity(EventId, parentSiteId, itemLockName, IgnoreEvent, ForceAdded);
        }

        /// <summary>
        /// Fills the entity with appropriate data
        /// </summary>
        /// <param name="Entity">Entity to fill</param>
        public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
        {
            // Filling is delegated entirely to WebOperations with this operation host.
            new WebOperations(this.OperationHost).FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);
        }

        protected override SPRecycleBinItem getRecycleBinItem(IEntity ParentEntity, IEntity OldEntity, SPRecycleBinItemCollection RecycleBin)
        {
            SPRecycleBinItem item = null;
            ReplicatorWebEntity oldWebEntity = (ReplicatorWebEntity)OldEntity;
            ReplicatorWebEntity targetEntity = (ReplicatorWebEntity)ParentEntity;

            // The root web gives an empty string here. With no ParentRelativeUrl,
            // trimming turns it into an empty string.
            string directoryString = (!targetEntity.GetSPWeb().ServerRelativeUrl.Equals(@"/") ? targetEntity.GetSPWeb().ServerRelativeUrl.TrimStart(new char[] { '/' }) + "/" : "");
            if (string.IsNullOrEmpty(oldWebEntity.ParentRelativeUrl))
            {
                directoryString = directoryString.TrimEnd(new char[] { '/' });
            }
            else
            {
                // Example: parent web /sites/a and ParentRelativeUrl sub give sites/a/sub; with no
                // ParentRelativeUrl the result is sites/a.
                directoryString = directoryString + oldWebEntity.ParentRelativeUrl;
            }

            // Unlike the base scan, this loop compares LeafName rather than Title with the source
            // Title, using case-sensitive equality. It returns the first match or null.
            foreach (SPRecycleBinItem recycleBinItem in RecycleBin)
            {
                if ((recycleBinItem.ItemType == (SPRecycleBinItemType)WEB_SPRECYCLEBINTYPE_VALUE) &&
                    recycleBinItem.DirName == directoryString && recycleBinItem.LeafName.Equals(oldWebEntity.Title))
                {
                    item = recycleBinItem;
                    break;
                }
            }
            return item;
        }
    }
}
