/*
 * Replication map for a whole web application. It has no Site, a fixed parent URL of "/", always
 * reports itself valid and never allows custom binding. queueEvents refuses to run when the
 * publish server is disabled. It then turns the target servers into a comma-separated ID list and,
 * under elevated privileges, queues only the term store add event for the web application's root
 * site.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.SharePointEvents;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using Brabefen.Replicator.Utilities;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
using Lorvevex.Replicator.Utilities.Settings;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.EntityOperations.SOM;

namespace Lorvevex.Replicator.ReplicationMaps
{
    [DataBound]
    public class VirtualServerReplicationMap : ReplicationMap
    {
        #region Constructors

		/// <summary>
		/// The parameterless constructor only fixes the map type to WebApplication.
		/// </summary>
		internal VirtualServerReplicationMap()
        {
            base.Type = ReplicationMapType.WebApplication;
        }

        internal VirtualServerReplicationMap(PublishServer PublishServer, BaseCollection ParentCollection, ReplicationObjectsDS.ReplicationObjectsRow Row, bool bNewDSRow)
            : base(PublishServer, ParentCollection, Row, bNewDSRow)
        {
        }

        #endregion

        #region Overrides
        public override EventGroup[] SupportedEventGroups
        {
            get
            {
                return new EventGroup[] { Replicator.EventGroups[EventGroupIds.WebApplicationEvents] };
            }
        }
        public override Brabefen.Entities.LogicalContainerType[] SupportedEventContainerTypes
        {
            get
            {
                return new Brabefen.Entities.LogicalContainerType[] { Brabefen.Entities.LogicalContainerType.WebApplication,
                    Brabefen.Entities.LogicalContainerType.SiteCollection, Brabefen.Entities.LogicalContainerType.WebSite
                };
            }
        }
        public override EventGroup[] QueueableEventGroups
        {
            get
            {
                // Array positions matter: index 5 is the workflow group, disabled below when the
                // license lacks workflow support.
                EventGroup[] queableEventGroups = new EventGroup[] 
                { Replicator.EventGroups[EventGroupIds.WebApplicationEvents],
                  Replicator.EventGroups[EventGroupIds.SiteEvents],                  
                  Replicator.EventGroups[EventGroupIds.WebEvents],
                  Replicator.EventGroups[EventGroupIds.ListEvents],
                  Replicator.EventGroups[EventGroupIds.ListItemEvents],
                  Replicator.EventGroups[EventGroupIds.WorkFlowEvents]
                };
                if (!Replicator.License.IsEnabledFeature(Common.LicenseFeatureType.SharepointWorkflowSupport))
                    queableEventGroups[5].Enabled = false;
                return queableEventGroups;
            }
        }

        public override Site Site
        {
            get
            {
                // A web application map has no site collection, so callers must handle a null
                // Site.
                return null;
            }
        }

        public override string ParentRelativeUrl
        {
            get
            {
                if (_parentRelativeUrl == null)
                {
                    try
                    {
                        // Always "/"; the setter below ignores assignments, so the value can never
                        // change.
                        _parentRelativeUrl = "/";
                    }
                    catch { }
                }
                return _parentRelativeUrl;
            }
            internal set { }    // don't let anything set this in a VS map
        }

        protected override void queueEvents(List<Server> Servers, System.Collections.IList EventsToQueue, System.Collections.IList EventsToExclude, Boolean QueueListItemVersions, String ListTitle, Boolean ClearList, Int32 ListItemID, Boolean ClearPage, String QueueSetName, EventSettings EventSettings, string SequenceKey, IClassification Classification)
        {
            // A disabled publish server raises an error before the site is opened or any event is
            // queued.
            if (!this.PublishServer.Enabled)
                throw new ReplicatorException(ResourceText.GetString("ERR_WEBAPP_NOT_ENABLED"));

            // The SPSite is opened outside the elevated block and disposed once the block returns.
            using (SPSite site = new SPSite(this.PublishServer.Url))
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				String ReplicationServers = string.Empty;
                // Servers not bound in this map are dropped. Example: servers 2 and 6 with only 6
                // bound give "6".
                ReplicationServers = ReplicationMapServerCollection.ConvertServerListToString(Servers, this);

                // TermStoreAddEvent is the only event this map queues; it is keyed to the web
                // application root site's ID.
                if (OkToQueueEvent(EventsToQueue, EventsToExclude, (Int32)ReplicationEvents.TermStoreAddEvent))
                {
                    this.PublishServer.AddEvent(this, string.Empty, ReplicationServers, site.ID, Guid.Empty, -1, Guid.Empty, string.Empty,
                        -1, -1, -1, Guid.Empty, string.Empty, Guid.Empty, string.Empty, (Int32)ReplicationEvents.TermStoreAddEvent, string.Empty, true, true, string.Empty,
                        string.Empty, string.Empty, true, string.Empty, true, QueueSetName, string.Empty, null, Classification.InternalId);
                }
            });            
		}	
		public override bool IsValid
		{
			// Always valid, because no site or web has to be opened to check it.
			get { return true; }
		}

        /// <summary>
        /// Determines if a given ReplicationMapServer can be customBound
        /// </summary>
        /// <returns>False.  VirtualServerReplicationMaps cannot be Custom bound</returns>
        public override Boolean AllowsCustomBinding
        {
            get
            {
                return false;
            }
        }

        #endregion

		#region Enums

		public enum ReplicationEvents
        {
			TermStoreAddEvent = 6000,
            NavigationTermStoreAddEvent = 6010,
        }

		#endregion
    }
}
