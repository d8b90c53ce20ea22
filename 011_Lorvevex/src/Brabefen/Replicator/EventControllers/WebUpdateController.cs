using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Entities;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Brabefen.Events.Interfaces;
using SharePoint = Microsoft.SharePoint;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.SharePointEvents;

namespace Brabefen.Replicator.EventControllers
{
    /// <summary>
    /// Handles update events for SubWebs.
    /// </summary>
    internal class WebUpdateController : WebController
    {
        public override void PostSerializeEvent(Lorvevex.Replicator.PackageConnection Connection)
        {
            // Relative bindings are reset before handling a rename so later events recompute
            // target URLs.
            Connection.Package.ReplicationMap.Servers.ResetRelativeBindings(Connection.Server);
                
            // next, a rename of the site - if not logically move it needs to propagate to the PP sites linked to from the PP children
            ReplicatorWebEntity oldWeb = (ReplicatorWebEntity)ControllerEvent.OldEntity;
            ReplicatorWebEntity newWeb = (ReplicatorWebEntity)ControllerEvent.NewEntity;
            // Comparison ignores case; only original renames, not replayed or forced events, queue
            // title updates.
            if (oldWeb != null && newWeb != null &&
                oldWeb.ParentRelativeUrl.ToUpper() != newWeb.ParentRelativeUrl.ToUpper() &&
                Event.SharePointEvent.OriginEventID == Guid.Empty && !Event.ForceAdd)
            {
                // the web was a rename - let's check to see if there's a PP link to this web's parent's site's sub sites
                try
                {
                    Lorvevex.Replicator.Web w = ((WebEvent)Event.SharePointEvent).ChildWeb;
                    //then check the parent web itself
                    Lorvevex.Replicator.PresentationPublisherHelpers.QueuePPSiteEvent(w, Connection, Lorvevex.Replicator.SharePointEvents.PPEvent.LookAndFeelEvents.SiteTitleUpdate, null, Event.ReplicationPackage.Classification);
                    // The root web has no parent web, so only subwebs also notify their parent.
                    if(!w.SPWeb.IsRootWeb)
                        Lorvevex.Replicator.PresentationPublisherHelpers.QueuePPSiteEvent(w.ParentWeb, Connection, Lorvevex.Replicator.SharePointEvents.PPEvent.LookAndFeelEvents.SiteTitleUpdate, null, Event.ReplicationPackage.Classification);
                }
                catch
                {
                    //some sites will not be PBs, so we don't raise a red flag in this case
                }
            }
        }

        /// <summary>
        /// This method should find the actual target entities that will be updated when the
        /// event is serialized.  Should use the SourceFilter as well as entities used in
        /// ExtractEntities and FindParent to create the target entities.  When target entities
        /// are found, they should be stored in the object.
        /// This function should not be called directly, but through the GetEntities method,
        /// since target entities will only be found once.
        /// </summary>
        /// <remarks>Defaults to look up the target entity by EntityId.  Only override this method
        /// to do some other kind of lookup</remarks>
        public override void FindTargetEntity(bool ThrowExceptionIfMissing)
        {
            base.FindTargetEntity(true);
        }

        /// <summary>
        /// This method should apply the effects of the event to the found target.  All required info
        /// should be in the object since the call to this is synchronous.  Note that the
        /// ReplicationController object will be shared across event applications, so if any data is
        /// needed to be remembered between applications, it should be stored as a member of the
        /// EventController subclass.
        /// </summary>
        public override void Apply(Lorvevex.Replicator.ReplicationQueueItem QueueItem)
        {
            ReplicatorWebEntity newEntity = (ReplicatorWebEntity)ControllerEvent.NewEntity;
            ReplicatorWebEntity targetEntity = (ReplicatorWebEntity)ControllerEvent.TargetEntity;

            // Example: "/a/b" becomes "a/b", and an empty URL becomes "/".
            string newRRU = (string.IsNullOrEmpty(newEntity.RootRelativeUrl)) ? "/" : newEntity.RootRelativeUrl.TrimStart('/');

            string xmlRRU = (RootUrl != null) ? StringHelpers.Combine(RootUrl, newRRU) : ("/" + newRRU);
            
            bool reinitMaps = false;
            // The comparison is made before the update because base.Apply changes the target's
            // URL; a root target never re-initialises its maps.
            if (targetEntity.GetSPWeb().ServerRelativeUrl != "/")
            {
                reinitMaps = xmlRRU != targetEntity.GetSPWeb().ServerRelativeUrl;
            }

            base.Apply(QueueItem);

            if (reinitMaps)
            {
                // have to get a new copy of the Web we just updated
                Lorvevex.Replicator.Site newParentSite = ((Lorvevex.Replicator.SPPublishServer)ControllerEvent.PublishServer).Sites[targetEntity.GetSPWeb().Site.ID];
                Lorvevex.Replicator.Web newParentWeb = newParentSite.AllWebs[targetEntity.EntityId];

                //clear the relative bindings for the child maps as well
                ICollection<IReplicationMap> maps = Connection.FetchMapsByEntityContainer(newParentWeb.Entity);
                
                foreach (Lorvevex.Replicator.ReplicationMaps.ReplicationMap map in maps)
                {
                    // Virtual maps keep their bindings.
                    if (!map.IsVirtualMap)
                        map.Servers.ResetRelativeBindings(QueueItem.Server);
                }
            }
        }
    }
}
