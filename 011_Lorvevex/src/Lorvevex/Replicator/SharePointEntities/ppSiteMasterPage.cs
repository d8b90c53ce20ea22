/*
 * Master-page variant of the site entity. It adds two static Lock overloads that lock the
 * destination web under code 9015: one goes through an entity-operation host, the other through
 * the publish server of a replication package event. Each overload locks twice, once with an empty
 * name and once with the web title, and swallows any failure.
 */
namespace Lorvevex.Replicator.SharePointEntities
{
    using System;
    using System.Collections.Generic;
    using Lorvevex.Replicator.ReplicationMaps;
    using Lorvevex.Replicator.Utilities;
    using Lorvevex.Replicator.Utilities.Settings;
    using Lorvevex.Replicator.Utilities.Databases;
    using Lorvevex.Replicator.EventHandlers;
    using Lorvevex.Replicator.SharePointEvents;
    using Brabefen.Licensing;
    using Microsoft.SharePoint;
    using Brabefen.Replicator.Entities;
    using Brabefen.Entities;
    [Serializable()]
    public class ppSiteMasterPage : ppSite
    {
        #region Constructors

        public ppSiteMasterPage(Web Web)
            : base(Web)
        {
            _web = Web;
        }

        #endregion


        public override void AddEvent(SPPublishServer PublishServer, ReplicationMap Map, List<Server> Servers, Guid EventGroupId, int EventId, bool AddIfExists, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            base.AddEvent(PublishServer, Map, Servers, EventGroupId, EventId, AddIfExists, ForceAdd, QueueSetName, EventSettings, ClassificationId);
        }

        /// <summary>
        /// Host-based overload: it locks by the wrapper's ID rather than by the site-collection and
        /// web IDs that the other overload passes.
        /// </summary>
        internal static void Lock(Brabefen.Connections.IEntityOperationHost OperationHost, Web DestinationWeb, bool IgnoreEvent, bool ForceAdded)
        {
            // A throw from the first LockEntity call skips the second one, and nothing reaches the
            // caller.
            try
            {
                OperationHost.LockEntity(9015, DestinationWeb.ID, "", IgnoreEvent, ForceAdded);
                OperationHost.LockEntity(9015, DestinationWeb.ID, DestinationWeb.SPWeb.Title.ToString(), IgnoreEvent, ForceAdded);

            }
            catch
            {
                //Do nothing we tried.
            }
        }

        /// <summary>
        /// Writes the same pair of locks through AddItemLock, which also takes the event, the
        /// target server and the site-collection ID.
        /// </summary>
        public static void Lock(ReplicationPackageEvent RepEvent, Web DestinationWeb, Server Server, bool IgnoreEvent, bool ForceAdded)
        {
            try
            {

                RepEvent.PublishServer.AddItemLock(RepEvent, Server, DestinationWeb.Site.SPSite.ID, DestinationWeb, "", DestinationWeb.SPWeb.ID, IgnoreEvent, 9015, ForceAdded);

                RepEvent.PublishServer.AddItemLock(RepEvent, Server, DestinationWeb.Site.SPSite.ID, DestinationWeb, DestinationWeb.SPWeb.Title.ToString(), DestinationWeb.SPWeb.ID, IgnoreEvent, 9015, ForceAdded);

            }
            catch
            {
                //Do nothing we tried.
            }
        }



        public override void LoadState(object SharePointEntity, SharePointEvents.Event SharePointEvent, ReplicationPackageEvent RepEvent)
        {
        }

        #region Public Methods

        public override void SetContext(SPPublishServer PublishServer, object Context, ReplicationMap ReplicationMap)
        {
            base.SetContext(PublishServer, Context, ReplicationMap);
        }

        #endregion
    }
}
