/*
 * Represents a whole site (web) as a replication entity and queues a publish-server event for it.
 * The Web comes from the constructor or from SetContext. AddEvent collects the IDs of the
 * requested servers that the replication map targets, then passes the web's ID and title in the
 * list positions of the event. LoadState does nothing.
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
    public class ppSite : SharePointEntity
    {
        #region Private Members

        /// <summary>
        /// Not serialized, so it is not carried with a serialized entity.
        /// </summary>
        [NonSerialized()]
        protected Site _site = null;


        /// <summary>
        /// Must be set by the Web constructor or by SetContext before AddEvent runs; it is not
        /// serialized either.
        /// </summary>
        [NonSerialized()]
        protected Web _web = null;

        #endregion

        #region Constructors

        public ppSite(Web Web)
            : base(Web)
        {
            _web = Web;
        }

        public ppSite()
            : base()
        {

        }

        #endregion

        #region Public Methods

        public override void AddEvent(SPPublishServer PublishServer, ReplicationMap Map, List<Server> Servers, Guid EventGroupId, int EventId, bool AddIfExists, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            if (Servers == null)
            {
                throw new System.ArgumentNullException("Servers");
            }

            string srcWebName = string.Empty;
            string destWebName = string.Empty;
            string srcListName = string.Empty;
            string destListName = string.Empty;
            string srcWebUrl = string.Empty;
            string destWebUrl = string.Empty;
            int srcListTypeId = -1;
            Guid srcListId = Guid.Empty;

            string strservers = "";
            // Builds a comma-separated list of server IDs. Example: for servers 3, 5 and 7 where
            // the map holds 3 and 7, this gives "3,7," and then "3,7" after the trim.
            foreach (Server server in Servers)
            {
                if ((server != null) && (Map != null))
                {
                    try
                    {
                        if (Map.Servers.Contains(server))
                        {
                            strservers += server.ServerID.ToString();
                            strservers += ",";
                        }
                    }
                    catch { } //Can throw errors when the server id is not determined.
                }
            }
            // Removes the trailing comma; when no server matches, the string stays empty.
            strservers = strservers.Trim(',');

            srcWebName = _web.SPWeb.Title;
            // The web's ID fills both list-ID slots and, as text, the destination web URL slot;
            // its title fills the name slots, and the list type is -1.
            destWebUrl = _web.SPWeb.ID.ToString();
            destListName = _web.SPWeb.Title;
            srcListId = _web.SPWeb.ID;
            srcListTypeId = -1;
            Map.PublishServer.AddEvent(null, Map,  strservers, _web.SPWeb.Site.ID, 
                _web.Site, _web, null, srcListTypeId, srcListId, destListName, srcListId, destListName, destWebUrl, 
                EventGroupId, EventId, srcWebName, AddIfExists, false, ForceAdd, 
                QueueSetName, string.Empty, EventSettings, ClassificationId);
        }

        public override void LoadState(object SharePointEntity, SharePointEvents.Event SharePointEvent, ReplicationPackageEvent RepEvent)
        {
        }

        #endregion

        #region Public Properties

        public Site Site
        {
            get {return _site; }
        }

        public Web Web
        {
            get { return _web; }
        }

        #endregion


        public override void SetContext(SPPublishServer PublishServer, object Context, ReplicationMap ReplicationMap)
        {
            base.SetContext(PublishServer, Context, ReplicationMap);
            // Context must be a Web; any other type makes the cast throw InvalidCastException
            // after the base has already stored its context.
            _web = (Web)Context;
        }
    }
}
