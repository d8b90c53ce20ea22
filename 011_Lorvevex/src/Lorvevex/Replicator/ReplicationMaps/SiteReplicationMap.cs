/*
 * Replication map for one site collection. It declares which event groups and container types
 * apply, derives its parent URL and validity from the underlying SPSite, and caches both.
 * queueEvents either queues a relative site-collection delete or queues the events that rebuild
 * the site collection on target servers. Those events are a web-application-level restore, then
 * users, groups in ID order, social features, site features and navigation. resolveMap sends
 * site-collection restore through subsite-create events to the parent map when one exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.Replicator.Utilities;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Utilities.Settings;
using Brabefen.Replicator.Interfaces;
using Brabefen.EntityOperations.SOM;
using Microsoft.SharePoint.Publishing;

namespace Lorvevex.Replicator.ReplicationMaps
{
    [DataBound]
    public class SiteReplicationMap : ReplicationMap
    {
        #region Members

        /// <summary>
        /// Null until IsValid is first read; after that the cached result is returned for the life
        /// of this instance.
        /// </summary>
        private bool? _isValid;

        #endregion Members

        #region ctor

		/// <summary>
		/// The parameterless constructor only fixes the map type to SiteCollection.
		/// </summary>
		internal SiteReplicationMap()
        {
            base.Type = ReplicationMapType.SiteCollection;
        }

        internal SiteReplicationMap(PublishServer PublishServer, BaseCollection ParentCollection, ReplicationObjectsDS.ReplicationObjectsRow Row, bool bNewDSRow)
            : base(PublishServer, ParentCollection, Row, bNewDSRow)
        {
        }

        #endregion ctor

        #region Overrides

        public override EventGroup[] SupportedEventGroups
        {
            get
            {
                return new EventGroup[] { Replicator.EventGroups[EventGroupIds.SiteEvents] };
            }
        }
        public override Brabefen.Entities.LogicalContainerType[] SupportedEventContainerTypes
        {
            get
            {
                return new Brabefen.Entities.LogicalContainerType[] { Brabefen.Entities.LogicalContainerType.SiteCollection, Brabefen.Entities.LogicalContainerType.WebSite };
            }
        }
        public override EventGroup[] QueueableEventGroups
        {
            get
            {
                // Array positions matter: index 4 is the workflow group, which the license check
                // below disables.
                EventGroup[] queableEventGroups = new EventGroup[] 
                {     Replicator.EventGroups[EventGroupIds.SiteEvents]
                    , Replicator.EventGroups[EventGroupIds.WebEvents] 
                    , Replicator.EventGroups[EventGroupIds.ListEvents] 
                    , Replicator.EventGroups[EventGroupIds.ListItemEvents]
                    , Replicator.EventGroups[EventGroupIds.WorkFlowEvents]};
                if (!Replicator.License.IsEnabledFeature(Common.LicenseFeatureType.SharepointWorkflowSupport))
                    queableEventGroups[4].Enabled = false;

                return queableEventGroups;
            }
        }

        public override string ParentRelativeUrl
        {
            get
            {
                // The URL is cached once computed. If opening the site throws, the value stays
                // null and the next read tries again.
                if (_parentRelativeUrl == null)
                {
                    try
                    {
                        // A host-named site collection is identified by its full URL; otherwise
                        // the server-relative URL is used.
                        if (Site.SPSite.HostHeaderIsSiteName)
                            _parentRelativeUrl = Site.SPSite.Url;
                        else
                            _parentRelativeUrl = Site.SPSite.ServerRelativeUrl;
                    }
                    catch { }
                }
                return _parentRelativeUrl;
            }
            internal set
            {
                _parentRelativeUrl = value;
            }
        }

        public override Boolean IsValid
        {
            get
            {
                if (!_isValid.HasValue)
                {
                    try
                    {
                        // Reading the site's ID is the validity probe: any exception while
                        // resolving Site or SPSite marks the map invalid.
                        Guid g = this.Site.SPSite.ID;
                        _isValid = true;
                    }
                    catch
                    {
                        _isValid = false;
                    }
                }
                return _isValid.Value;
            }
        }

        public override Brabefen.Entities.IEntity[] ChildContainers
        {
            get
            {
                return Site.ChildContainers.ToArray();
            }
        }

        public override Brabefen.Entities.IEntity MapOwner 
        { 
            get
            {
                return base.MapOwner;
            }
            internal set
            {
                // Keeps SiteID in step with the owner entity, so SiteID always reflects the last
                // owner assigned.
                base.MapOwner = value;
                SiteID = this.MapOwner.EntityId;
            }
        }

        protected override void queueEvents(List<Server> Servers, System.Collections.IList EventsToQueue, System.Collections.IList EventsToExclude, Boolean QueueListItemVersions, String ListTitle, Boolean ClearList, Int32 ListItemID, Boolean ClearPage, String QueueSetName, EventSettings EventSettings, string SequenceKey, IClassification Classification)
        {
            // Nothing is queued for an invalid map. For a valid map, a requested relative site
            // delete takes precedence: it is queued alone, and none of the rebuild events below
            // are sent.
            if (IsValid)
            {
                if (Enabled && OkToQueueEvent(EventsToQueue, EventsToExclude, (Int32)ReplicationEvents.BySiteRelativeSiteDelete, this))
                {
                    this.PublishServer.AddEvent(null, InheritanceReplicationMap, Servers, EventGroupIds.WebApplicationEvents, (Int32)ReplicationEvents.BySiteRelativeSiteDelete, this.Site.Url, (ReplicatorSiteEntity)this.Site, true, QueueSetName, EventSettings, Classification.InternalId);
                }
                else
                {
                    if (Enabled)
                    {
                        // The restore is checked against the inheritance map rather than this map.
                        // It is always queued when this map is its own inheritance map.
                        if (OkToQueueEvent(EventsToQueue, EventsToExclude, (Int32)ReplicationEvents.ByWebAppSiteRestore, InheritanceReplicationMap) || this == InheritanceReplicationMap)
                        {
                            this.PublishServer.AddEvent(null, InheritanceReplicationMap, Servers, this.Site.ID, null, null, null, 
                                -1, Guid.Empty, String.Empty, Guid.Empty, this.Site.RootWeb.SPWeb.Title, this.Site.ID.ToString(), 
                                EventGroupIds.WebApplicationEvents, (Int32)ReplicationEvents.ByWebAppSiteRestore, this.Site.Url, true, true, QueueSetName, string.Empty, 
                                EventSettings, Classification.InternalId);
                        }
                    }

                    if (Enabled && OkToQueueEvent(EventsToQueue, EventsToExclude, (Int32)ReplicationEvents.UserCreate))
                    {
                        // Queues one UserCreate event for each user of the root web's site users
                        // collection.
                        foreach (Microsoft.SharePoint.SPUser spUser in this.Site.RootWeb.SPWeb.SiteUsers)
                        {
                            ReplicatorUserEntity user = new ReplicatorUserEntity();
                            user.SetSPUser((ReplicatorSiteEntity)this.Site.Entity, spUser);

                            this.PublishServer.AddEvent(null, this, Servers, (ReplicatorSiteEntity)this.Site, user,
                                (Int32)ReplicationEvents.UserCreate, true, QueueSetName, EventSettings, Classification.InternalId);
                        }
                    }

                    if (Enabled && OkToQueueEvent(EventsToQueue, EventsToExclude, (Int32)ReplicationEvents.GroupCreate))
                    {
                        // Keyed by group ID, so groups are queued in ascending ID order whatever
                        // order SiteGroups returns them in.
                        SortedList<int, Microsoft.SharePoint.SPGroup> groups = new SortedList<int, Microsoft.SharePoint.SPGroup>();

                        foreach (Microsoft.SharePoint.SPGroup spGroup in this.Site.RootWeb.SPWeb.SiteGroups)
                            groups.Add(spGroup.ID, spGroup);

                        //Creates each group based on ID. this maintains the integrity of group ownerships and names later on.
                        foreach (Microsoft.SharePoint.SPGroup spGroup in groups.Values)
                        {
                            ReplicatorGroupEntity group = new ReplicatorGroupEntity();
                            group.SetSPGroup((ReplicatorSiteEntity)this.Site, spGroup);
                            
                            this.PublishServer.AddEvent(null, this, Servers, (ReplicatorSiteEntity)this.Site, group,
                                (Int32)ReplicationEvents.GroupCreate, true, QueueSetName, EventSettings, Classification.InternalId);
                        }
                    }

                    // Social site events are queued only on SharePoint major version 15 or later,
                    // and only when the root web uses the SPSNEWS template. The work is then
                    // handed to SiteHelper.
                    if (Enabled &&
                        OkToQueueEvent(EventsToQueue, EventsToExclude, (Int32)SiteReplicationMap.ReplicationEvents.SocialSiteFeatureBegin) &&
                        WSSVersionHelper.SharePointVersionNumber.Major >= 15 &&
                        this.Site.RootWeb.SPWeb.WebTemplateId == (Int32)WebTemplate.SPSNEWS)
                    {
                        SiteHelper helper = SiteHelper.getSiteHelper();
                        helper.QueueSocialSiteEvents(this.PublishServer, this, this.Site, Servers, QueueSetName, EventSettings, Classification);
                    }

                    if (Enabled && OkToQueueEvent(EventsToQueue, EventsToExclude, (Int32)ReplicationEvents.SiteFeature))
                    {
                        this.PublishServer.AddEvent(null, this, Servers, this.Site.ID, (ReplicatorSiteEntity)this.Site, null, null,
                            -1, Guid.Empty, String.Empty, this.Site.ID, Guid.Empty.ToString(), String.Empty,
                            EventGroupIds.SiteEvents, (Int32)ReplicationEvents.SiteFeature, string.Format("{0} - Features", this.Site.SPSite.RootWeb.Title), true, true, QueueSetName, string.Empty,
                            EventSettings, Classification.InternalId);
                    }

                    // Navigation state is queued only for publishing sites.
                    if (Enabled && PublishingSite.IsPublishingSite(Site.SPSite) && OkToQueueEvent(EventsToQueue, EventsToExclude, (Int32)ReplicationEvents.NavigationState))
                    {
                        this.PublishServer.AddEvent(null, this, Servers, this.Site.ID, (ReplicatorSiteEntity)this.Site, null, null,
                            -1, Guid.Empty, String.Empty, this.Site.ID, Guid.Empty.ToString(), String.Empty,
                            EventGroupIds.SiteEvents, (Int32)ReplicationEvents.NavigationState, String.Empty, true, true, QueueSetName, string.Empty,
                            EventSettings, Classification.InternalId);
                    }
                }
            }
        }

        public override void GenerateReplicationReport(Server Server, bool IncludeChildren, Boolean QueueMissingItems, Boolean RetrieveRemoteData, Boolean IncludeDeletes, String ListTitle, Boolean Verbose, Boolean ForceMatch, Boolean KeyMode, String QueueSetName, Boolean IgnoreConflicts)
        {
            // Without IncludeChildren, the report only writes this verbose line.
            ReplicatorWriteVerbose.WriteVerbose(String.Format("Site Collection: {0}", this.Site.Url));

            if (IncludeChildren)
            {
				Brabefen.Events.Interfaces.IReplicationMap[] webMaps = this.GetReplicationMaps(true);

                if (webMaps != null && webMaps.Length > 0)
                {
					foreach (ReplicationMap m in webMaps)
                    {
						// Looks up each child map's web in the site. The first map whose web is
						// the root web gets the report delegated to it, and the loop stops there.
						Web w = Site.AllWebs[m.WebID];
                        if(w.SPWeb.IsRootWeb)
                        {
                            m.GenerateReplicationReport(Server, IncludeChildren, QueueMissingItems, RetrieveRemoteData, IncludeDeletes, ListTitle, Verbose, ForceMatch, KeyMode, QueueSetName, IgnoreConflicts);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Determines the ReplicationMap for which to apply a given Event.  The SiteReplicationMap checks
        /// handles subsite events specially.  All other events are handled by the ReplicationMap base class.
        /// </summary>
        internal override ReplicationMap resolveMap(Event SharePointEvent)
        {
            // The range is inclusive on both ends. For example, an event of type 801 on a map with
            // a parent is resolved by the parent map; the same event on a top map falls through to
            // the base class.
            if (ParentReplicationMap != null &&
                SharePointEvent.EventTypeId >= (int)ReplicationEvents.SiteCollectionRestore &&
                SharePointEvent.EventTypeId <= (int)ReplicationEvents.SubsiteCreate)
            {
                return ParentReplicationMap;
            }

            return base.resolveMap(SharePointEvent);
        }

        #endregion

        #region Enums

        /// <summary>
        /// The stored event codes this map queues and resolves (see EventFactory and
        /// PublishServer.AddEvent): a site collection restored from the web application is the site
        /// collection add (800), a relative site delete the site collection delete (802), which the
        /// publish server queues in the web application group.
        /// </summary>
        public enum ReplicationEvents
        {
            UserCreate = 300,
            GroupCreate = 500,
            SiteCollectionRestore = 800,
            /// <summary>
            /// Enum members that share a value are aliases: ByWebAppSiteRestore equals
            /// SiteCollectionRestore (800) and SubsiteCreate equals BySiteRelativeSiteDelete (802),
            /// so comparisons cannot tell them apart.
            /// </summary>
            ByWebAppSiteRestore = 800,
            BySiteRelativeSiteDelete = 802,
            SubsiteCreate = 802,
            SiteFeature = 4400,
            SocialSiteFeatureBegin = 7000,
            NavigationState = 9010
        }

        #endregion
    }
}
