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
using Lorvevex.Replicator.Utilities.Settings;

namespace Lorvevex.Replicator.ReplicationMaps
{
    /// <summary>
    /// Replication map of one list. The list settings (folder mapping, folder filter of reports,
    /// form relinking) and the full replication of the list's items are those of the list's entry
    /// in its web's map (ReplicationMapList), which this map takes over.
    /// </summary>
    [DataBound]
    public class ListReplicationMap : ReplicationMap
    {
        [NonSerialized]
        private ReplicationMapList _mapList;

        internal ListReplicationMap()
        {
            this.Type = ReplicationMapType.List;
        }

        internal ListReplicationMap(PublishServer PublishServer, BaseCollection ParentCollection, ReplicationObjectsDS.ReplicationObjectsRow Row, bool bNewDSRow)
            : base(PublishServer, ParentCollection, Row, bNewDSRow)
        {
        }

        public override string Name
        {
            // The name is always computed from the owner and cannot be set.
            set { throw new System.NotSupportedException(); }
            get
            {
                string sListPath = "/";
                ReplicatorListEntity list = this.MapOwner as ReplicatorListEntity;
                if (list != null)
                {
                    sListPath = StringHelpers.Combine(list.ParentWeb.GetSPWeb().ServerRelativeUrl, list.EntityName);
                    if (!sListPath.StartsWith("/"))
                        sListPath = String.Format("/{0}", sListPath);
                    // The result takes the form "<family name> - /sites/a/Docs - <TypeAsString>".
                    sListPath = String.Format("{0} - {1} - {2}", this.Family.Name, sListPath, this.TypeAsString);
                }
                return sListPath;
            }
        }

        public override EventGroup[] SupportedEventGroups
        {
            get
            {
                EventGroup[] oEventGroup = new EventGroup[3];

                oEventGroup[0] = Replicator.EventGroups[EventGroupIds.ListEvents];
                oEventGroup[1] = Replicator.EventGroups[EventGroupIds.ListItemEvents];
                oEventGroup[2] = Replicator.EventGroups[EventGroupIds.WorkFlowEvents];
                // Without a workflow licence the group stays listed but is disabled, as in the
                // folder map.
                if (!Replicator.License.IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.SharepointWorkflowSupport))
                {
                    oEventGroup[2].Enabled = false;
                }

                return oEventGroup;
            }
        }

        public override Brabefen.Entities.LogicalContainerType[] SupportedEventContainerTypes
        {
            get
            {
                return new Brabefen.Entities.LogicalContainerType[] { Brabefen.Entities.LogicalContainerType.List };
            }
        }

        public override EventGroup[] QueueableEventGroups
        {
            get
            {
                EventGroup[] oEventGroup = new EventGroup[3];

                oEventGroup[0] = Replicator.EventGroups[EventGroupIds.ListEvents];
                oEventGroup[1] = Replicator.EventGroups[EventGroupIds.ListItemEvents];
                oEventGroup[2] = Replicator.EventGroups[EventGroupIds.WorkFlowEvents];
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
                return this.MapOwner.Url.Replace(this.MapOwner.ParentEntity.Url, "");
            }
        }

        public override bool IsValid
        {
            get
            {
                return (base.MapOwner != null);
            }
        }

        /// <summary>
        /// The list's entry in the map of its web, added to that map's lists when it has none yet.
        /// A list map whose web has no map in this family has none.
        /// </summary>
        internal ReplicationMapList MapList
        {
            get
            {
                if (_mapList == null && this.MapOwner != null)
                {
                    WebReplicationMap webMap = null;
                    try
                    {
                        webMap = this.PublishServer.Connection.FetchMapByEntityContainer(this.MapOwner.ParentEntity, this.FamilyId, true) as WebReplicationMap;
                    }
                    catch (KeyNotFoundException) { }

                    if (webMap != null && webMap.MapLists != null)
                    {
                        _mapList = webMap.MapLists[this.MapOwner.EntityId] ?? webMap.MapLists.Add((ReplicatorListEntity)this.MapOwner, true);
                    }
                }
                return _mapList;
            }
        }

        /// <summary>
        /// Folder, relative to the list root, that items are mapped to; empty for the list root.
        /// </summary>
        public string ListRelativeURL
        {
            get { return this.MapList != null ? this.MapList.ListRelativeURL : string.Empty; }
            set
            {
                if (this.MapList != null)
                    this.MapList.ListRelativeURL = value;
            }
        }

        /// <summary>
        /// Whether replication reports cover only the folder of ListRelativeURL.
        /// </summary>
        public bool ReportOnlySpecifiedFolderFilter
        {
            get { return this.MapList != null && this.MapList.ReportOnlySpecifiedFolderFilter; }
            set
            {
                if (this.MapList != null)
                    this.MapList.ReportOnlySpecifiedFolderFilter = value;
            }
        }

        /// <summary>
        /// The folder that reports compare against; the list's root folder without a folder filter.
        /// </summary>
        internal SPFolder FolderForQueueCompare
        {
            get
            {
                if (this.MapList != null)
                    return this.MapList.FolderForQueueCompare;
                return ((ReplicatorListEntity)this.MapOwner).GetSPList().RootFolder;
            }
        }

        /// <summary>
        /// Whether forms of form library items are relinked to the destination; on by default.
        /// </summary>
        public bool RelinkForms
        {
            get { return this.MapList == null || this.MapList.RelinkForms; }
            set
            {
                if (this.MapList != null)
                    this.MapList.RelinkForms = value;
            }
        }

        /// <summary>
        /// Queues the list and its items through the list's entry in its web's map, within the
        /// replication dates the event settings give.
        /// </summary>
        protected override void queueEvents(List<Server> Servers, System.Collections.IList EventsToQueue, System.Collections.IList EventsToExclude, bool QueueListItemVersions, string ListTitle, bool ClearList, int ListItemID, bool ClearPage, string QueueSetName, EventSettings EventSettings, string SequenceKey, IClassification Classification)
        {
            if (!this.Enabled)
                return;

            if (this.MapList == null)
                throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_EVENT_CONTAINER"));

            if (QueueSetName == null || QueueSetName == string.Empty)
            {
                QueueSetName = String.Format("{1} {2} UTC - {0}", this.Name, DateTime.UtcNow.ToShortDateString(), DateTime.UtcNow.ToShortTimeString());
            }

            DateTime startDate = DateTime.MinValue;
            DateTime endDate = DateTime.MaxValue;
            if (EventSettings != null)
            {
                ReplicationEvent oEvent = EventSettings[typeof(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent).FullName];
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

            ReplicationMapList mapList = this.MapList;
            mapList.PerformFullReplication(Servers, mapList.ParentWeb, EventsToQueue, EventsToExclude, QueueListItemVersions, ListTitle, ClearList, ListItemID, ClearPage,
                QueueSetName, startDate, endDate, EventSettings, Classification.InternalId);
        }
    }
}
