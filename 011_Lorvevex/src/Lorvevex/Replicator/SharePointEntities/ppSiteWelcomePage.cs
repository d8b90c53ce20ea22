/*
 * Welcome-page entity for a site, built on ppSite. It has no AddEvent override, so event queuing
 * is whatever ppSite does. Its two static lock helpers take a pair of locks under number 9017 on
 * the destination web, one keyed by an empty name and one by the web title. They work either
 * through an IEntityOperationHost or through the event's publish server for one server.
 */
using System;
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
    public class ppSiteWelcomePage : ppSite
    {
        public ppSiteWelcomePage(Web Web)
            : base(Web)
        {
            // Sets the inherited _web after the base constructor has been given the same web.
            _web = Web;
        }
        internal static void Lock(IEntityOperationHost OperationHost, Web DestinationWeb, bool IgnoreEvent, bool ForceAdded)
        {
            try
            {
                // Locks first with an empty name, then with the current web title. A failure of
                // either call is swallowed, and if the first fails, the second is never made.
                OperationHost.LockEntity(9017, DestinationWeb.ID, string.Empty, IgnoreEvent, ForceAdded);
                OperationHost.LockEntity(9017, DestinationWeb.ID, DestinationWeb.SPWeb.Title, IgnoreEvent, ForceAdded);
            }
            catch { }
        }
        public static void Lock(ReplicationPackageEvent RepEvent, Web DestinationWeb, Server Server, bool IgnoreEvent, bool ForceAdded)
        {
            try
            {
                RepEvent.PublishServer.AddItemLock(RepEvent, Server, DestinationWeb.Site.SPSite.ID, DestinationWeb,
                    "", DestinationWeb.SPWeb.ID, IgnoreEvent, 9017, ForceAdded);

                RepEvent.PublishServer.AddItemLock(RepEvent, Server, DestinationWeb.Site.SPSite.ID, DestinationWeb,
                    DestinationWeb.SPWeb.Title.ToString(), DestinationWeb.SPWeb.ID, IgnoreEvent, 9017, ForceAdded);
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
