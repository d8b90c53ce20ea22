using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using SharePoint = Microsoft.SharePoint;

using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Connections.SOM;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;
using Brabefen.Replicator.Data;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Data;
using ReplicationObjectsDAL = Lorvevex.Replicator.Data.ReplicationObjectsDAL;
using ReplicationPackagesDAL = Brabefen.Replicator.Data.ReplicationPackagesDAL;

namespace Brabefen.Replicator.EventControllers
{
    /// <summary>
    /// This controller handles events that are generic updates.  It will forward them onto any sites that need
    /// them.
    /// </summary>
    internal class SiteBackupController : ReplicatorEventController
    {
        /// <summary>
        /// This method should extract entities that will be needed to forward the event. Should only
        /// use the SourceFilter and any entity needed to find the entities used for the third
        /// step of target entities.  All other work should be done at the FindTargets step.
        /// This function should not be called directly, but through the GetEntities method,
        /// since entities will only be extracted once.
        /// </summary>
        public override void ExtractEntities()
        {
            if (this.EntityOperations == null)
            {
                ReplicatorException.ThrowException(Lorvevex.Replicator.Utilities.ResourceText.GetString("MISSING_ENTITY_OPERATIONS", new object[] { this.ControllerEvent.EventType }), false);
            }

            //bring the source filter into the Controller Event.
            this.ControllerEvent.SourceData = this.Event.SharePointEvent.SourceData;

            //get the old entity from the Sharepoint Event
            bool HasEntityBeenFilled = false;
            // HasEntityBeenFilled tells whether retrieval already filled the entity, which avoids
            // a second fill below.
            this.ControllerEvent.OldEntity = this.Event.SharePointEvent.RetrieveOldEntity(this, out HasEntityBeenFilled);

            // Check to see if we need to update this event back to the source - i.e. it aleardy happened in the front fo the User
            if (this.ControllerEvent.IsPackaged == false)
                return;

            // check to see if the Old entity is a valid entity
            if (this.ControllerEvent.OldEntity == null)
            {
                string ErrorMessage = string.Empty;
                string PackageName = Event.SharePointEvent.Description;
                // Check to see if there was a successful request for the Old Entity
                if (this.ControllerEvent.OldEntity == null)
                {
                    ErrorMessage = Lorvevex.Replicator.Utilities.ResourceText.GetString("MISSING_OLD_ENTITY");
                }
                else
                {
                    PackageName = this.ControllerEvent.OldEntity.EntityName;
                }

                // The error is recorded on the send direction and extraction stops: there is no
                // site to back up.
                this.ControllerEvent.MarkError(ErrorMessage, true, Brabefen.Replicator.Interfaces.ReplicationDirection.Outbound);
                return;
            }

            // If the Entity byte[] was filled during the Extract, then do not execute the fill again.
            if (this.ControllerEvent.OldEntity != null && HasEntityBeenFilled == false)
            {
                this.EntityOperations.FillEntity(this.ControllerEvent.OldEntity, EntityFillLevel.Ids, ContentEntityFillLevel.None, string.Empty);
            }

            if (this.ControllerEvent.OldEntity != null)
            {
                //since the FillEntity function already checks the entity id exists, set this here to save a tiny bit of time
                this.Event.overrideDescription(EntityOperations.GenerateEntityDescription(this.ControllerEvent.OldEntity));
            }

            ReplicatorSiteEntity oldEntity = (ReplicatorSiteEntity)this.ControllerEvent.OldEntity;

            // The backup file is named after the event ID inside the package folder so concurrent
            // events do not collide; Apply rebuilds the same name.
            string backupFile = this.Event.ReplicationPackage.PackageFolder + this.Event.EventID + ".bak";
            ((Connection)this.Connection).PublishServer.SPWebApplication.Sites.Backup(oldEntity.Url, backupFile, true);

            using (Stream filestream = File.OpenRead(backupFile))
            {
                // The backup is stored in the package under the event ID with an empty path, the
                // key Apply uses to get it back.
                this.Event.ReplicationPackage.BitBucket.AddItem(this.Event.EventID, string.Empty, backupFile, filestream, false, -1);
            }

            // The temporary file is removed once its contents are in the package.
            File.Delete(backupFile);
        }

        #region IEventController Members

        /// <summary>
        /// This method should apply the effects of the event to the found target.  All required info
        /// should be in the object since the call to this is synchronous.  Note that the
        /// ReplicationController object will be shared across event applications, so if any data is
        /// needed to be remembered between applications, it should be stored as a member of the
        /// EventController subclass.
        /// </summary>
        public override void Apply(Lorvevex.Replicator.ReplicationQueueItem QueueItem)
        {
            // A site backup can only be restored onto the same SharePoint version it came from.
            if (this.Event.SourceSharePointVersion != WSSVersionHelper.SharePointVersionNumber)
            {
                throw new ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("ERR_BACKUP_VERSION_DOES_NOT_MATCH"));
            }

            ReplicatorSiteEntity targetEntity = (ReplicatorSiteEntity)this.ControllerEvent.TargetEntity;
            // The old site ID is kept because the restore replaces the site and gives it a new ID,
            // and maps still point at the old one.
            Guid prevTargetSiteId = Guid.Empty;
            if (targetEntity != null)
            {
                prevTargetSiteId = targetEntity.EntityId;
            }

            string backupFile = this.Event.ReplicationPackage.PackageFolder + this.Event.EventID + ".bak";

            try
            {
                this.Event.ReplicationPackage.BitBucket.GetItem(this.Event.EventID, string.Empty, backupFile);

                ((Connection)this.Connection).PublishServer.SPWebApplication.Sites.Restore(targetEntity.Url, backupFile, true, targetEntity.HostHeaderUrl);
            }
            finally
            {
                // Cleanup failures are swallowed so they cannot hide an error from the restore.
                try
                {
                    File.Delete(backupFile);
                }
                catch
                {
                }
            }

            // The restored site is fetched again by URL to pick up its new ID and state.
            targetEntity = (ReplicatorSiteEntity)((Connection)this.Connection).PublishServer.Sites.GetSiteByURL(targetEntity.Url, true);
            targetEntity.Refresh();

            // update the reference in all replication maps, replication logs, and replication jobs

            using (ReplicationObjectsDAL replicationObjectsDAL = new ReplicationObjectsDAL(this.Replicator, this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase))
            {
                // Stored map, log and job references move from the old site ID to the restored
                // one.
                replicationObjectsDAL.UpdateReplicationMapSiteId(((Connection)this.Connection).PublishServer.ID, prevTargetSiteId, targetEntity.EntityId);
            }

            //get a list of replication map families
            Lorvevex.Replicator.PublishServer publishServer = null;
            if (this.Connection is Connection)
            {
                publishServer = ((Connection)this.Connection).PublishServer;
            }
            else if (this.Connection is Connections.Replicator.Connection)
            {
                Connections.Replicator.Connection RepConn = (Connections.Replicator.Connection)this.Connection;
                if (RepConn.ContextConnection is Connection)
                {
                    publishServer = ((Connection)RepConn.ContextConnection).PublishServer;
                }
            }
            // publishServer stays null for any other connection type, and this line then throws.
            ReplicationMapFamiliesCollection targetFams = publishServer.AllReplicationMapFamilies;

            //and update other info
            foreach (ReplicationMapFamily family in targetFams)
            {
                if (family.SiteId == prevTargetSiteId)
                {
                    // Only families owned by the replaced site are re-pointed to the restored
                    // site.
                    family.MapFamilyOwner = targetEntity;
                    family.SystemUpdate(false);

                    family.AllReplicationMaps.Refresh(true);

                    foreach (ReplicationMap map in family.AllReplicationMaps)
                    {
                        map.SiteID = targetEntity.EntityId;
                        // Clearing the anchor and reading it back forces it to be worked out again
                        // for the new site before saving.
                        map.AnchorRepositoryId = null;
                        string anchorRepositoryId = map.AnchorRepositoryId;
                        map.SystemUpdate(false);
                    }
                }
            }

            ReplicatorDatabase replicatorDatabase = null;
            IConnectionArtifact connectionArtifact = this.Connection.FetchConnectionArtifactForEntity(targetEntity);
            if (connectionArtifact != null && connectionArtifact is ReplicatorDatabase)
            {
                replicatorDatabase = (ReplicatorDatabase)connectionArtifact;
            }

            if (replicatorDatabase != null)
            {
                using (ReplicationPackagesDAL replicationPackagesDAL = new ReplicationPackagesDAL(replicatorDatabase, this.Replicator.Impersonator))
                {
                    // Item locks recorded for the site and each of its webs are removed so stale
                    // locks from before the restore do not block replication.
                    replicationPackagesDAL.RemoveItemLockForSiteId(targetEntity.GetSPSite().ID);
                    foreach (SharePoint.SPWeb SubWeb in targetEntity.GetSPSite().AllWebs)
                    {
                        replicationPackagesDAL.RemoveItemLock(SubWeb.ID);
                    }
                }
            }

            if (this.Event.ReplicationPackage.Adaptive == false)
            {
                this.EntityOperations.CascadeEntity(this.Event.EventType,
                                                this.ControllerEvent.OldEntity,
                                                this.ControllerEvent.NewEntity,
                                                targetEntity,
                                                this.Event.ForceAdd,
                                                this.Event.QueueSetName,
                                                this.Event.ReplicationPackage.Classification.InternalId);
            }
        }

        #endregion
    }
}
