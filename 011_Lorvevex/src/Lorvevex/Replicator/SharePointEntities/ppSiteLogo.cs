/*
 * Site-logo variant of the site entity: it keeps the base AddEvent behaviour and adds a static
 * Lock that records item locks for a destination web under code 9020. LoadState and SetContext add
 * nothing beyond the base.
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
    public class ppSiteLogo : ppSite
    {
        #region Constructors

        public ppSiteLogo(Web Web)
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
        /// Records two locks on the destination web through the package's publish server, one with
        /// an empty name and one with the web's title, both keyed by the site-collection and web
        /// IDs.
        /// </summary>
        public static void Lock(ReplicationPackageEvent RepEvent, Web DestinationWeb, Server Server, bool IgnoreEvent, bool ForceAdded)
        {
            // Any exception is swallowed, so a failed lock never stops the caller; if the first
            // call throws, the second is not attempted.
            try
            {
                   RepEvent.PublishServer.AddItemLock(RepEvent, Server, DestinationWeb.Site.SPSite.ID, DestinationWeb, "", DestinationWeb.SPWeb.ID, IgnoreEvent, 9020, ForceAdded);
                
                RepEvent.PublishServer.AddItemLock(RepEvent, Server, DestinationWeb.Site.SPSite.ID, DestinationWeb, DestinationWeb.SPWeb.Title.ToString(), DestinationWeb.SPWeb.ID, IgnoreEvent, 9020, ForceAdded);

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
