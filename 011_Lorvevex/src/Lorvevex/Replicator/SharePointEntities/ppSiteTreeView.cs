/*
 * Site tree-view entity for replication, built on ppSite, that passes AddEvent and SetContext
 * straight to its base and adds two static lock helpers. Each helper locks the destination web
 * twice under number 9018: once with an empty name and once with the web's title. The internal
 * helper uses an IEntityOperationHost, and the public one records the locks through the
 * replication event's publish server for one server. LoadState does nothing.
 */
using System;
using System.Collections.Generic;
using System.Web;

using Microsoft.SharePoint.Publishing.Navigation;
using Microsoft.SharePoint;

using Brabefen.Replicator.Entities;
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
    public class ppSiteTreeView : ppSite
    {
        public ppSiteTreeView(Web Web)
            : base(Web)
        {
            // _web belongs to ppSite and is set here after the base constructor has also received
            // this web.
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
                OperationHost.LockEntity(9018, DestinationWeb.ID, string.Empty, IgnoreEvent, ForceAdded);
                // The second key carries the web title read at call time, so a later rename
                // changes the key. Any exception, including one from the first call, is swallowed,
                // and the remaining lock is skipped.
                OperationHost.LockEntity(9018, DestinationWeb.ID, DestinationWeb.SPWeb.Title, IgnoreEvent, ForceAdded);
            }
            catch { }
        }
        public static void Lock(ReplicationPackageEvent RepEvent, Web DestinationWeb, Server Server, bool IgnoreEvent, bool ForceAdded)
        {
            try
            {
                // Both locks record the destination site collection ID, the web and its ID,
                // differing only by the empty versus title name; failures end the method silently.
                RepEvent.PublishServer.AddItemLock(RepEvent, Server, DestinationWeb.Site.SPSite.ID, DestinationWeb,
                    "", DestinationWeb.SPWeb.ID, IgnoreEvent, 9018, ForceAdded);

                RepEvent.PublishServer.AddItemLock(RepEvent, Server, DestinationWeb.Site.SPSite.ID, DestinationWeb,
                    DestinationWeb.SPWeb.Title.ToString(), DestinationWeb.SPWeb.ID, IgnoreEvent, 9018, ForceAdded);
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
