using System;
using System.Linq;
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Lorvevex.Replicator;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Data;
using Brabefen.EntityOperations.SOM;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Utilities.Settings;
using Microsoft.SharePoint;

namespace Brabefen.Replicator.EventControllers
{
    /// <summary>
    /// Invokes miscellaneous event controller methods depending upon the state of the controller and 
    /// the type of replication connection
    /// </summary>
    internal class ListItemQueueVersionsController : ListItemController
    {
        public override void ExtractEntities()
        {
            Lorvevex.Replicator.SharePointEvents.ListItemEvent li = (Lorvevex.Replicator.SharePointEvents.ListItemEvent)this.Event.SharePointEvent;
            //This action can be done on the version history too, so find it.
            bool IsFromVersionHistory = false;
            // The flag reporting whether the entity came from version history is read but never
            // used afterwards.
            ControllerReplicatorEvent.OldEntity = li.RetrieveOldEntity(this, out IsFromVersionHistory);
        }

        public override void Apply(ReplicationQueueItem QueueItem)
        {
            // Requires FindParent to have set a list parent. Any other kind of parent entity
            // throws on the ParentList cast.
            ReplicatorSiteEntity Site = this.ParentList.ParentWeb.ParentSite;
            IConnectionArtifact Artifact = this.Connection.FetchConnectionArtifactForEntity(Site);
            ReplicatorDatabase ReplicatorDb = null;
            if (Artifact != null && Artifact is ReplicatorDatabase)
            {
                ReplicatorDb = (ReplicatorDatabase)Artifact;
            }
            // With no replicator database artifact, the DAL is created with null.
            using (ReplicationObjectsDAL RepdDAL = new ReplicationObjectsDAL(this.Replicator, ReplicatorDb))
            {


                // Every failure while queuing is passed on to the caller, so part of the events may already be
                // queued when an error stops the rest.
                try
                {
                    string title = TargetListItemEntity.Title;
                    if (string.IsNullOrEmpty(title))
                    {
                        title = TargetListItemEntity.EntityName;
                    }
                    //Add the main object.
                    string SpId = string.Empty;
                    try
                    {
                        SpId = TargetListItemEntity.ReplicatorId.ToString();
                    }
                    catch { }
                    // The destination URI has the form "1:" followed by the parent list id.
                    string destUri = ("1:" + this.TargetListItemEntity.ParentListId.ToString());
                    RepdDAL.AddEvent(this.Event.ReplicationMap, string.Empty, this.ParentList.ParentWeb.GetSPWeb(), (ReplicatorListEntity)TargetListItemEntity.ParentEntity, TargetListItemEntity.GetSPListItem(), title, this.TargetListItemEntity.Id.ToString(), 2, false, destUri, SpId, string.Empty, false, true, QueueItem.QueueSetName, null, QueueItem.ReplicationPackage.Classification.InternalId);

                    //Add each version to the database so they are queued separately.
                    SPListItem li = TargetListItemEntity.GetSPListItem();

                    // Versions[0] is the newest version, so walking down from Count - 1 queues
                    // them oldest first. For example, with 3 versions the order is index 2, then
                    // 1, then 0.
                    for (int i = li.Versions.Count - 1; i > -1 ; i--) //Start at oldest item
                    {
                        SPListItemVersion oItem = li.Versions[i];
                        ((Brabefen.Connections.SOM.Connection)this.Connection).PublishServer.AddItemLock(this.Event, 0, QueueItem.Server, this.ParentList.ParentWeb.GetSPWeb().Site.ID, TargetListItemEntity.ParentList, li.ID.ToString(), false, Event.ForceAdd);
                        string versionUri = string.Empty;
                        string versionTitle = li.ParentList.Title + " - " + title + " - Version " + oItem.VersionLabel;
                        //Ignoring conflicts keeps items that were deleted in the source and are in the versions batch from being deleted in the destination.
                        EventSettings EvtSettings = new EventSettings();
                        if (this.Event.ReplicationMap != null && this.Event.ReplicationMap.EventSettings != null)
                        {
                            EvtSettings = EventSettings.LoadSettings(this.Event.ReplicationMap.EventSettings.XML);
                        }
                        EvtSettings.AddIgnoreConflicts();
                        //Action 0 is add.
                        RepdDAL.AddEvent(this.Event.ReplicationMap, string.Empty, this.ParentList.ParentWeb.GetSPWeb(), (ReplicatorListEntity)TargetListItemEntity.ParentEntity, li, versionTitle, string.Empty, 0, true, oItem.VersionLabel, false, true, QueueItem.QueueSetName, EvtSettings, QueueItem.ReplicationPackage.Classification.InternalId);

                    }

                    //Version completion action.
                    RepdDAL.AddEvent(this.Event.ReplicationMap, string.Empty, this.ParentList.ParentWeb.GetSPWeb(), (ReplicatorListEntity)TargetListItemEntity.ParentEntity, li, "", "",
                        8, true, true, QueueItem.QueueSetName, null, this.Event.ReplicationPackage.Classification.InternalId);
                }
                catch
                {
                    throw;
                }
            }
        }
    }
}
