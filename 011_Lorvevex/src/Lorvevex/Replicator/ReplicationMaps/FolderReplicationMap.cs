/*
 * Queues replication events for a SharePoint folder that owns a replication map, and describes
 * that map to the rest of the replicator. The map's name is built from the family name, the folder
 * path and the map type. The map also declares which event groups and container types it handles.
 * On a queue request, queueEvents resolves a queue-set name and an optional Modified-date window
 * from the event settings. Then, under elevated privileges, it queues a folder-update event
 * against the parent folder's map, followed by either one item chosen by ID or every item in the
 * folder, page by page. replicateListItem is the per-item step shared by all these paths; it
 * writes add, version, checkout and workflow events through the same data-access object.
 */
using System;
using System.Collections.Generic;
using Brabefen.Replicator.Entities;
using System.Collections;

using Lorvevex.Replicator;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;
using Brabefen.Entities;
using Brabefen.Replicator.Interfaces.ReplicationMaps;
using Microsoft.SharePoint;
using Brabefen.Replicator.Interfaces;
using Microsoft.SharePoint.Workflow;
using Lorvevex.Replicator.Data;
using Lorvevex.Common;
using IReplicationMapFamily = Brabefen.Replicator.Interfaces.IReplicationMapFamily;

namespace Lorvevex.Replicator.ReplicationMaps
{
    /// <summary>
    /// Replication map whose owner is a folder entity; most members read from or delegate to
    /// MapOwner.
    /// </summary>
    [DataBound]
    public class FolderReplicationMap : ReplicationMap
    {
        /// <summary>
        /// Item field that, when present and non-null, replaces the item's UniqueId as the
        /// identifier sent with the delete event queued ahead of a version replay.
        /// </summary>
        internal const string LISTITEMIDFIELDNAME = "ParentListItemID";

        /// <summary>
        /// Only fixes the map type; everything else is left to the base class.
        /// </summary>
        internal FolderReplicationMap()
        {
            this.Type = ReplicationMapType.Folder;
        }

        /// <summary>
        /// Wraps a row of the replication objects dataset; all arguments go straight to the base
        /// constructor.
        /// </summary>
        internal FolderReplicationMap(PublishServer PublishServer, BaseCollection ParentCollection, ReplicationObjectsDS.ReplicationObjectsRow Row, bool bNewDSRow)
            : base(PublishServer, ParentCollection, Row, bNewDSRow)
        {
        }

        public override string Name
        {
            // Name is read-only; assigning to it throws NotSupportedException.
            set { throw new System.NotSupportedException(); }
            get
            {
                // When the owner is not an IFolderEntity, the name is just "/". Otherwise it takes
                // the form "{family} - {path} - {type}".
                string sFolderPath = "/";
                if ((this.MapOwner as IFolderEntity) != null)
                {
                    if (this.MapOwner is ReplicatorFolderEntity)
                    {
                        ReplicatorFolderEntity oFolder = (ReplicatorFolderEntity)this.MapOwner;
                        // The root URL is lowercased, but only its length is used below, so the
                        // case does not affect the cut.
                        string sParentUrl= oFolder.ParentList.GetSPList().RootFolder.ServerRelativeUrl.ToLower();
                        string sFolderRelativeUrl = String.Empty;
                        try
                        {
                            // Cuts the list root prefix off by length, leaving the folder's path
                            // below the list; Substring throws only when the folder URL is shorter
                            // than the root URL, and then the relative part stays empty.
                            sFolderRelativeUrl = oFolder.GetSPFolder().ServerRelativeUrl.Substring(sParentUrl.Length);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            //no big deal - it means the folder is the same url as the list path
                        }

                        // The path is rebuilt from the web URL and the list's EntityName rather
                        // than taken from the folder's own URL, so the list segment uses the
                        // entity name.
                        sFolderPath = StringHelpers.Combine(oFolder.ParentList.ParentWeb.GetSPWeb().ServerRelativeUrl, oFolder.ParentList.EntityName);
                        sFolderPath = StringHelpers.Combine(sFolderPath, sFolderRelativeUrl);
                    }
                    else
                    {
                        // Any other IFolderEntity owner must also implement IListItemEntity,
                        // because this cast is unchecked.
                        sFolderPath = ((IListItemEntity)this.MapOwner).FolderPath;
                    }

                    // Ensures a leading slash, e.g. "sites/a/Docs" becomes "/sites/a/Docs".
                    if (!sFolderPath.StartsWith("/"))
                        sFolderPath = String.Format("/{0}", sFolderPath);

                    sFolderPath = String.Format("{0} - {1} - {2}", this.Family.Name, sFolderPath, this.TypeAsString);
                }
                return sFolderPath;
              }

        }

        public override EventGroup[] SupportedEventGroups
        {
            get
            {
                EventGroup[] oEventGroup = new EventGroup[3];

                oEventGroup[0] = Replicator.EventGroups[EventGroupIds.ListItemEvents];
                oEventGroup[1] = Replicator.EventGroups[EventGroupIds.WorkFlowEvents];
                // When the workflow-support license feature is off, the workflow group is still
                // returned but marked disabled.
                if (!Replicator.License.IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.SharepointWorkflowSupport))
                {
                    oEventGroup[1].Enabled = false;
                }

                return oEventGroup;
            }
        }

        public override Brabefen.Entities.LogicalContainerType[] SupportedEventContainerTypes
        {
            get
            {
                return new Brabefen.Entities.LogicalContainerType[] { Brabefen.Entities.LogicalContainerType.Folder };
            }
        }

        /// <summary>
        /// Unlike SupportedEventGroups, this does not consult the license, so the workflow group is
        /// listed as queueable either way.
        /// </summary>
        public override EventGroup[] QueueableEventGroups
        {
            get
            {

                EventGroup[] oEventGroup = new EventGroup[2];

                oEventGroup[0] = Replicator.EventGroups[EventGroupIds.ListItemEvents];
                oEventGroup[1] = Replicator.EventGroups[EventGroupIds.WorkFlowEvents];
                return oEventGroup;
            }
        }

        public override Brabefen.Entities.IEntity[] ChildContainers
        {
            get
            {
                return this.MapOwner.ChildContainers;
            }
        }

        public override string ParentRelativeUrl
        {
            get
            {
                // Replace removes every occurrence of the parent URL, not only a prefix; e.g.
                // "/s/Docs/A" with parent "/s/Docs" gives "/A".
                return this.MapOwner.Url.Replace(this.MapOwner.ParentEntity.Url, "");
            }
        }

        public override bool IsValid
        {
            get
            {
                // The map counts as valid only while an owner entity is attached.
                return (base.MapOwner != null);
            }
        }

        protected override void queueEvents(List<Server> Servers, System.Collections.IList EventsToQueue, System.Collections.IList EventsToExclude, bool QueueListItemVersions, string ListTitle, bool ClearList, int ListItemID, bool ClearPage, string QueueSetName, Lorvevex.Replicator.Utilities.Settings.EventSettings EventSettings, string SequenceKey, IClassification Classification)
        {
            // A null or empty set name becomes "{short date} {short time} UTC - {Name}", formatted
            // with the current culture from the current UTC time.
            if (QueueSetName == null || QueueSetName == string.Empty)
            {
                QueueSetName = String.Format("{1} {2} UTC - {0}", this.Name, DateTime.UtcNow.ToShortDateString(), DateTime.UtcNow.ToShortTimeString());
            }

            // The default window is unbounded. Each bound is replaced only when its setting can be
            // read and parsed; otherwise the catch discards the error and that bound stays open.
            DateTime startDate = DateTime.MinValue;
            DateTime endDate = DateTime.MaxValue;
            if (EventSettings != null)
            {
                Lorvevex.Replicator.Utilities.Settings.ReplicationEvent oEvent = EventSettings[typeof(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent).FullName];
                if (oEvent != null)
                {
                    string sValue = string.Empty;
                    try
                    {
                        oEvent.GetEventSetting(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent.ReplicationPackageEventSettings.MinReplicationDate.ToString(), out sValue);
                        startDate = DateTime.Parse(sValue);
                    }
                    catch
                    { }
                    try
                    {
                        oEvent.GetEventSetting(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent.ReplicationPackageEventSettings.MaxReplicationDate.ToString(), out sValue);
                        endDate = DateTime.Parse(sValue);
                    }
                    catch
                    { }

                }
            }

            // All remaining list, item and database work runs inside this delegate; the return at
            // its end exits only the delegate.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {


                string sServers = string.Empty;
                // The server list is flattened once into the string passed to every AddEvent call
                // below.
                sServers = ReplicationMapServerCollection.ConvertServerListToString(Servers, this);

                ReplicationObjectsDAL dlServer = new ReplicationObjectsDAL(Replicator, this.Site.ReplicatorDatabase);

                ReplicatorFolderEntity oFolder = (ReplicatorFolderEntity)(this.MapOwner);

                // The data-access object is disposed when the delegate finishes, after every event
                // for this request has been added.
                using (dlServer)
                {

                    // Only when the owner sits inside another folder is a folder-update event
                    // queued. It is filed under the parent folder's map in the same family,
                    // falling back to this map when the lookup returns null or throws
                    // KeyNotFoundException.
                    if (oFolder.ParentEntity as ReplicatorFolderEntity != null && this.Enabled)
                    {
                        ReplicationMap parentMap = null;
                        try
                        {
                            parentMap = (ReplicationMap)this.PublishServer.Connection.FetchMapByEntityContainer(oFolder.ParentEntity, this.FamilyId, true);
                        }
                        catch (KeyNotFoundException) { }
                        if (parentMap == null) {
                            parentMap = this;
                        }
                        if (OkToQueueEvent(EventsToQueue, EventsToExclude, (int)SharePointEvents.ListItemEvent.Events.FolderUpdate))
                            dlServer.AddEvent(parentMap, sServers, oFolder.ParentList.ParentWeb.GetSPWeb(), oFolder.ParentList, oFolder.GetSPFolder().Item, oFolder.GetSPFolder().Name, oFolder.GetSPFolder().ServerRelativeUrl, (int)SharePointEvents.ListItemEvent.Events.FolderUpdate, true, true, QueueSetName, EventSettings, Classification.InternalId);
                    }

                if (Enabled)
                {

                    // A non-negative ListItemID selects one item. It is queued only if its
                    // Modified value lies inside the window and it is not a workflow task; any
                    // failure, including an unknown ID, is swallowed, so nothing is queued.
                    if (ListItemID >= 0)
                    {
                        try
                        {
                            SPListItem item = oFolder.ParentList.GetSPList().GetItemById(ListItemID);

                            if (startDate <= (DateTime)item["Modified"] && endDate >= (DateTime)item["Modified"] && !ReplicationMapList.IsSharepointWorkflowTask(item) && !ReplicationMapList.IsWorkflowTask(item))
                            {

                                replicateListItem(sServers, oFolder.GetSPFolder().ParentWeb, SequenceKey, dlServer, item, ListItemID, EventsToQueue, EventsToExclude, QueueListItemVersions, true, QueueSetName, EventSettings, Classification.InternalId, true);
                            }
                        }
                        catch
                        { }
                    }
                    else if (OkToQueueEvent(EventsToQueue, EventsToExclude, (int)SharePointEvents.ListItemEvent.Events.ListItemAdd) || OkToQueueEvent(EventsToQueue, EventsToExclude, (int)SharePointEvents.ListItemEvent.Events.ListItemWorkflowInstanceAdd))
                    {
                        // Otherwise the whole folder is walked, but only when list-item-add or
                        // workflow-instance-add events are allowed.
                        SPList oSPList = oFolder.ParentList.GetSPList();

                        // The query is scoped to this folder and returns at most 100 rows per
                        // page.
                        SPQuery query = new SPQuery();
                        query.Folder = oFolder.GetSPFolder();
                        query.MeetingInstanceId = -1;
                        query.RowLimit = 100;
                        SPListItemCollection items;

                        // Each pass fetches one page, and the page's ListItemCollectionPosition
                        // becomes the start of the next; the loop ends when SharePoint returns a
                        // null position.
                        do
                        {
                            items = null;

                            try
                            {
                                items = oSPList.GetItems(query);

                                int iSPCount = oSPList.Items.Count;
                            }
                            catch (Exception)
                            { }

                            foreach (SPListItem li in items)
                            {
                                // Items whose Modified value falls outside the start/end window
                                // are skipped before any other check.
                                if (startDate <= (DateTime)li["Modified"] && endDate >= (DateTime)li["Modified"])
                                {

                                    bool bProcessItem = true;
                                    if (ListItemID >= 0)
                                    {
                                        bProcessItem = li.ID == ListItemID;
                                    }
                                    // Workflow task items are never replicated by this walk.
                                    if (ReplicationMapList.IsSharepointWorkflowTask(li) || ReplicationMapList.IsWorkflowTask(li))
                                    {
                                        bProcessItem = false;
                                    }
                                    if (bProcessItem)
                                    {

                                        // Only non-folder items are queued, except in discussion
                                        // boards, where folder items are queued as well.
                                        if ((li.Folder == null || oSPList.BaseTemplate == SPListTemplateType.DiscussionBoard))
                                        {
                                            replicateListItem(sServers, li.ParentList.ParentWeb, SequenceKey, dlServer, li, ListItemID, EventsToQueue, EventsToExclude, QueueListItemVersions, bProcessItem, QueueSetName, EventSettings, Classification.InternalId, true);
                                            if (bProcessItem && ListItemID >= 0)
                                                break;
                                        }

                                    }
                                }
                            }
                            query.ListItemCollectionPosition = items.ListItemCollectionPosition;

                        } while (query.ListItemCollectionPosition != null);

                        try
                        {
                            // For lists whose BaseTemplate number is 212, files directly in the
                            // root folder are also queued within the same date window, without the
                            // workflow-task filter. A failure on one file skips only that file; a
                            // failure enumerating the folder ends this pass.
                            if ((int)oSPList.BaseTemplate == 212)
                            {
                                foreach (SPFile file in oSPList.RootFolder.Files)
                                {
                                    if (startDate <= (DateTime)file.Item["Modified"] && endDate >= (DateTime)file.Item["Modified"])
                                    {

                                        try
                                        {
                                            SPListItem li = file.Item;
                                            bool bProcessItem = true;
                                            if (ListItemID >= 0)
                                            {
                                                bProcessItem = li.ID == ListItemID;
                                            }

                                            if (bProcessItem)
                                            {
                                                replicateListItem(sServers, li.ParentList.ParentWeb, SequenceKey, dlServer, li, ListItemID, EventsToQueue, EventsToExclude, QueueListItemVersions, bProcessItem, QueueSetName, EventSettings, Classification.InternalId, true);
                                            }
                                            if (bProcessItem && ListItemID >= 0)
                                                break;
                                        }
                                        catch
                                        { }
                                    }
                                }
                            }

                        }
                        catch
                        { }

                    }
                }
                } //end using dlServer

                return;

            });




        }




        #region Helpers
        /// <summary>
        /// Queues the events for one item in this order: either a delete followed by a replay of
        /// every version, or a single add; then a checkout event; then workflow events.
        /// </summary>
        private void replicateListItem(string SpecificServer, SPWeb Web, string SequenceKey, ReplicationObjectsDAL dlServer, SPListItem item, int ListItemID, System.Collections.IList EventsToQueue, System.Collections.IList EventsToExclude, bool QueueItemVersions, bool QueueItem, string QueueSetName, Lorvevex.Replicator.Utilities.Settings.EventSettings EventSettings, Guid ClassificationId, bool ForceAdd)
        {
            bool bRecurring = false;

            
            SPList itemSPList = item.ParentList;
            ReplicatorListEntity oList = new ReplicatorListEntity();
            // Wraps the item's own list in a list entity so AddEvent receives it and the event
            // names can use its Title.
            oList.SetSPList(null, itemSPList);

            // Issue lists take the version-replay path whenever versioning is on, regardless of
            // QueueItemVersions.
            if (itemSPList.BaseType == SPBaseType.Issue)
            {
                bRecurring = true;
            }

            // The display name falls back from Title to Name when Title is empty or throws; if
            // both fail, it stays empty.
            string sItemName = string.Empty;
            try
            {
                sItemName = item.Title;
            }
            catch { }
            if (sItemName == string.Empty)
                try
                {
                    sItemName = item.Name;
                }
                catch { }

            if (OkToQueueEvent(EventsToQueue, EventsToExclude, (int)SharePointEvents.ListItemEvent.Events.ListItemAdd))
            {

                if ((bRecurring || QueueItemVersions) && itemSPList.EnableVersioning)
                {
                    String sChildEntities = "1:" + item.ParentList.ID.ToString();
                    string itemId = item.UniqueId.ToString();
                    try
                    {
                        if (item[LISTITEMIDFIELDNAME] != null)
                        {
                            itemId = (string)item[LISTITEMIDFIELDNAME];
                        }
                    }
                    catch { }
                    // The delete event for the item is queued before any version add, carrying the
                    // list ID and the chosen item identifier.
                    dlServer.AddEvent(this, SpecificServer, Web, oList, item, sItemName, item.ID.ToString(), (int)SharePointEvents.ListItemEvent.Events.ListItemDelete, false, sChildEntities, itemId, string.Empty, false, ForceAdd, QueueSetName, EventSettings, ClassificationId);

                    // Walks from the highest index down; since index 0 of a SharePoint version
                    // collection is the newest, versions are added oldest first. Checked-out
                    // drafts are skipped.
                    for (int i = item.Versions.Count - 1; i > -1; i--)
                    {
                        SPListItemVersion vers = item.Versions[i];
                        if (vers.Level != SPFileLevel.Checkout)
                        {
                            // EventSettings is created if null and flagged to ignore conflicts.
                            // The same object is passed to every later AddEvent in this method,
                            // including the workflow events, and a caller-supplied object is
                            // changed in place.
                            if (EventSettings == null)
                                EventSettings = new Lorvevex.Replicator.Utilities.Settings.EventSettings();
                            EventSettings.AddIgnoreConflicts();
                            dlServer.AddEvent(this, SpecificServer, Web, oList, item, oList.Title + " - " + sItemName + " - Version " + vers.VersionLabel, string.Empty, (int)SharePointEvents.ListItemEvent.Events.ListItemAdd, true, vers.VersionLabel, false, ForceAdd, QueueSetName, EventSettings, ClassificationId);
                        }
                    }


                    // The queue-versions event is added after all the version adds.
                    dlServer.AddEvent(this, SpecificServer, Web, oList, item, "", "", (int)SharePointEvents.ListItemEvent.Events.ListItemQueueVersionsEvent, false, ForceAdd, QueueSetName, EventSettings, ClassificationId);
                }
                else
                {
                    // Otherwise only one add is queued. If the newest version is a checkout, the
                    // first older non-checkout version is queued as a version add, and nothing is
                    // queued if there is none. If no version can be read, or the newest is not a
                    // checkout, the item itself is queued.
                    SPListItemVersion minorVersion = null;
                    try
                    {
                        minorVersion = item.Versions[0];
                    }
                    catch
                    { }

                    if (minorVersion != null && minorVersion.Level == SPFileLevel.Checkout)
                    {
                        for (int i = 1; i < item.Versions.Count; i++)
                        {
                            if (item.Versions[i].Level != SPFileLevel.Checkout)
                            {
                                minorVersion = item.Versions[i];
                                dlServer.AddEvent(this, SpecificServer, Web, oList, item, String.Format("{0} - {1} - Version {2}", oList.Title, sItemName, minorVersion.VersionLabel), string.Empty, (int)SharePointEvents.ListItemEvent.Events.ListItemAdd, true, minorVersion.VersionLabel, true, ForceAdd, QueueSetName, EventSettings, ClassificationId);
                                break;
                            }
                        }
                    }
                    else
                    {
                        dlServer.AddEvent(this, SpecificServer, Web, oList, item, oList.Title + " - " + sItemName, string.Empty, (int)SharePointEvents.ListItemEvent.Events.ListItemAdd, false, ForceAdd, QueueSetName, EventSettings, ClassificationId);
                    }
                }




                // Nested inside the add check, so both add and checkout events must be allowed.
                // Only documents under a long-term checkout qualify.
                if (OkToQueueEvent(EventsToQueue, EventsToExclude, (int)SharePointEvents.ListItemEvent.Events.ListItemCheckout))
                {
                    if (itemSPList.BaseType == SPBaseType.DocumentLibrary)
                    {
                        if (item.File != null)
                        {
                            if (item.File.CheckOutStatus == SPFile.SPCheckOutStatus.LongTerm) //This is needed until we find a way to cehck to see if checkout is required for a doclib
                                dlServer.AddEvent(this, SpecificServer, Web, oList, item, "", "", (int)SharePointEvents.ListItemEvent.Events.ListItemCheckout, false, ForceAdd, QueueSetName, EventSettings, ClassificationId);
                        }
                    }
                }

            }

            // Workflow events carry the map's LocalFamilyId as their set ID only when ForceAdd is
            // set, and Guid.Empty otherwise; every call in this file passes true.
            Guid setId = Guid.Empty;
            if (ForceAdd)
            {
                setId = LocalFamilyId;
            }
            if (OkToQueueEvent(EventsToQueue, EventsToExclude, (int)SharePointEvents.ListItemEvent.Events.ListItemWorkflowInstanceAdd))
            {

                // Only workflows that are not completed are queued. Cancelled or terminated ones
                // also get a cancel event; for the rest, each task whose Status text is exactly
                // "Completed" is queued as an update of that task item.
                foreach (SPWorkflow workflow in item.Workflows)
                {
                    if (!(workflow.IsCompleted))
                    {
                        dlServer.AddEvent(setId, SequenceKey, SpecificServer, Guid.Empty, SiteID, Web.ID, workflow.ParentList.ID, (int)workflow.ParentList.BaseTemplate, item.ID, workflow.InstanceId, string.Empty, workflow.ParentList.ID, item.ID.ToString(), string.Empty, (int)SharePointEvents.ListItemEvent.Events.ListItemWorkflowInstanceAdd, string.Empty, false, false, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId, string.Empty);

                        if (workflow.InternalState == SPWorkflowState.Cancelled || workflow.InternalState == SPWorkflowState.Terminated)
                        {
                            dlServer.AddEvent(setId, SequenceKey, SpecificServer, Guid.Empty, SiteID, Web.ID, workflow.ParentList.ID, (int)workflow.ParentList.BaseTemplate, item.ID, workflow.InstanceId, string.Empty, workflow.ParentList.ID, item.ID.ToString(), string.Empty, (int)SharePointEvents.ListItemEvent.Events.WorkflowInstanceCancel, string.Empty, false, false, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId, string.Empty);
                        }
                        else
                        {
                            foreach (SPWorkflowTask task in workflow.Tasks)
                            {
                                if (task["Status"] != null && task["Status"].ToString().Equals("Completed") == true)
                                {
                                    dlServer.AddEvent(setId, SequenceKey, SpecificServer, Guid.Empty, SiteID, Web.ID, task.ParentList.ID, (int)task.ParentList.BaseTemplate, task.ID, task.UniqueId, string.Empty, task.ParentList.ID, task.ID.ToString(), string.Empty, (int)SharePointEvents.ListItemEvent.Events.ListItemUpdate, string.Empty, false, false, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId, string.Empty);
                                }
                            }
                        }
                    }
                }

            }

        }
        #endregion
    }
}
