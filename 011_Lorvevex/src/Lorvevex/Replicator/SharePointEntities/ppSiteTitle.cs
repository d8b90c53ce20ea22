/*
 * Site-title entity for replication, built on ppSite, that delegates AddEvent and SetContext to
 * its base and adds two static lock helpers. Both helpers take the same pair of locks under number
 * 9016 on the destination web: one keyed by an empty name and one keyed by the web's current
 * title. One helper goes through an IEntityOperationHost, and the other goes through the event's
 * publish server for a given server. LoadState does nothing.
 */
using System;
using System.Collections.Generic;
using System.Web;

using Microsoft.SharePoint;

using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.Rules;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities.Settings;

using Lorvevex.Replicator.Utilities.Databases;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM.LookAndFeel;

namespace Lorvevex.Replicator.SharePointEntities
{
    [Serializable()]
    public class ppSiteTitle : ppSite
    {
        public ppSiteTitle(Web Web)
            : base(Web)
        {
            // _web is inherited from ppSite; it is assigned here after the base constructor has
            // also been given the same web.
            _web = Web;
        }

        public override void AddEvent(SPPublishServer PublishServer, ReplicationMap Map, List<Server> Servers, Guid EventGroupId, int EventId, bool AddIfExists, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {

            base.AddEvent(PublishServer, Map, Servers, EventGroupId, EventId, AddIfExists, ForceAdd, QueueSetName, EventSettings, ClassificationId);
        }

        internal static void Lock(IEntityOperationHost OperationHost, Web DestinationWeb, bool IgnoreEvent, bool ForceAdded)
        {
            try
            {
                // Taking one lock with an empty name and one with the current title means either
                // key is covered. The catch-all swallows any failure, such as a missing SPWeb, and
                // if the first lock throws, the second is never taken.
                OperationHost.LockEntity(9016, DestinationWeb.ID, string.Empty, IgnoreEvent, ForceAdded);
                OperationHost.LockEntity(9016, DestinationWeb.ID, DestinationWeb.SPWeb.Title, IgnoreEvent, ForceAdded);
            }
            catch { }
        }
        public static void Lock(ReplicationPackageEvent RepEvent, Web DestinationWeb, Server Server, bool IgnoreEvent, bool ForceAdded)
        {
            try
            {
                // Same pair of keys as the host version, but recorded through the publish server
                // with the destination site collection ID, the web and its ID for the given
                // server.
                RepEvent.PublishServer.AddItemLock(RepEvent, Server, DestinationWeb.Site.SPSite.ID, DestinationWeb,
                    "", DestinationWeb.SPWeb.ID, IgnoreEvent, 9016, ForceAdded);

                RepEvent.PublishServer.AddItemLock(RepEvent, Server, DestinationWeb.Site.SPSite.ID, DestinationWeb,
                    DestinationWeb.SPWeb.Title.ToString(), DestinationWeb.SPWeb.ID, IgnoreEvent, 9016, ForceAdded);
            }
            catch { }

        }

        public override void LoadState(object SharePointEntity, Event SharePointEvent, ReplicationPackageEvent RepEvent)
        {

        }

        public override void SetContext(SPPublishServer PublishServer, object Context, ReplicationMap ReplicationMap)
        {
            base.SetContext(PublishServer, Context, ReplicationMap);
        }
    }
}
