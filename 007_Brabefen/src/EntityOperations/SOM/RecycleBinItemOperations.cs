/*
 * Shared base for recycle bin replication operations. Subclasses override the entity-based
 * getRecycleBinItem to build a directory and title, then call the path-based overload here to scan
 * a recycle bin collection. Once a target is found, UpdateEntity restores it instead of changing
 * anything. Conflict checks, cascades and, by default, locking do nothing.
 */
using System;
using Microsoft.SharePoint;
using Brabefen.Entities;
using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.EntityOperations.SOM
{
    public abstract class RecycleBinItemOperations : OperationBase
    {
        public RecycleBinItemOperations()
        {
        }

        /// <summary>
        /// The default lookup finds nothing; subclasses override it to search for their own entity
        /// type.
        /// </summary>
        protected virtual SPRecycleBinItem getRecycleBinItem(IEntity ParentEntity, IEntity OldEntity, SPRecycleBinItemCollection RecycleBin)
        {
            return null;
        }

        protected SPRecycleBinItem getRecycleBinItem(string ItemPath, string ItemTitle, SPRecycleBinItemType RecycleBinItemType, SPRecycleBinItemCollection RecycleBin)
        {
            SPRecycleBinItem item = null;
            // A linear scan returns the first entry whose item type, DirName and Title all match
            // with exact, case-sensitive string equality. It returns null when none match or the
            // collection is empty.
            foreach (SPRecycleBinItem recycleBinItem in RecycleBin)
            {
                if ((recycleBinItem.ItemType == RecycleBinItemType) && (recycleBinItem.DirName == ItemPath) && (recycleBinItem.Title == ItemTitle))
                {
                    item = recycleBinItem;
                    break;
                }
            }
            return item;
        }

        public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
        {
            // Conflict checks always report no conflict, so a found recycle bin item is never
            // treated as conflicting.
            return false;
        }

        public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
        }

        public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
        {
            // A null or non-platform target throws a warning-level ReplicatorException. A platform
            // target whose PlatformEntity is not an SPRecycleBinItem is returned unchanged, and
            // nothing is done to it.
            if (TargetEntity != null && TargetEntity is Brabefen.Replicator.Entities.IPlatformEntity)
            {
                if (((Brabefen.Replicator.Entities.IPlatformEntity)TargetEntity).PlatformEntity is SPRecycleBinItem)
                {
                    SPRecycleBinItem recycleBinItem = ((Brabefen.Replicator.Entities.IPlatformEntity)TargetEntity).PlatformEntity as SPRecycleBinItem;
                    if (recycleBinItem != null)
                    {
                        try
                        {
                            recycleBinItem.Restore();
                        }
                        catch (Exception ex)
                        {
                            // If Restore throws, the error is traced when tracing is enabled and
                            // the item is then deleted instead. An exception from Delete is not
                            // caught and reaches the caller.
                            if (GeneralSettings.TraceError)
                            {
                                GeneralSettings.TraceExecution("RecycleBinItemOperations::UpdateEntity", "ERROR=" + ex.Message);
                            }
                            recycleBinItem.Delete();
                        }
                    }
                }
            }
            else
            {
                throw new Brabefen.Replicator.ReplicatorException("Item is not in the recycle bin.", Brabefen.Replicator.ReplicatorException.Level.Warning);
            }
            return TargetEntity;
        }

        public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
        {
        }

        // An item in the recycle bin is only restored (UpdateEntity); it is never created or
        // deleted through these operations.

        public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
        {
            throw new NotSupportedException("Recycle bin items are restored, not created.");
        }

        public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
        {
            throw new NotSupportedException("Recycle bin items are restored, not deleted.");
        }
    }
}
