using System;
using System.Collections;
using System.Collections.Generic;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using SharePoint = Microsoft.SharePoint;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.ReplicationMaps;

namespace Brabefen.Replicator.EventControllers
{
    /// <summary>
    /// This class is the base class for all subweb events.
    /// </summary>
    internal class WebController : ReplicatorEventController
    {
        /// <summary>
        /// Key of the controller hint holding the destination URL used to place the web.
        /// </summary>
        public const string DESTINATION_URL_HIST = "DestinationUrlHint";

        /// <summary>
        /// This method should find the related parent entities and store them to be forwarded.  Should
        /// only use the SourceFilter as well as any other needed entities such as old entities to
        /// generate the parent entities that relate back to the source as well as back to other
        /// old entities that have already been serialized.
        /// This function should not be called directly, but through the GetEntities method,
        /// since parent entities will only be found once.
        /// </summary>
        /// <remarks>Defaults to look up the parent entity by EntityId.  Only override this method
        /// to do some other kind of lookup.</remarks>
        public override void FindParent()
        {
            ReplicatorWebEntity parentWeb = null;
            ReplicatorSiteEntity parentSite = null;

            // check to see if the parent container is defined...
            if (this.ParentContainer != null)
            {
                // determine the more specific type that we were handed...
                if (this.ParentContainer is IWebEntity)
                {
                    // this web is actually a subweb of the web specified as the parent container
                    parentWeb = (ReplicatorWebEntity)this.ParentContainer;
                }
                else if (this.ParentContainer is ReplicatorSiteEntity)
                {
                    parentSite = (ReplicatorSiteEntity)this.ParentContainer;
                }
            }

            // assume those are the only two of interest for now...
            if (parentWeb == null && parentSite != null)
            {
                string destinationURLHint = (string)ControllerEvent.ControllerHints[DESTINATION_URL_HIST];

                if (!string.IsNullOrEmpty(destinationURLHint))
                {
                    // root of queue is the root web - need to preceed with it's root-relative URL
                    Queue<string> webSiteQueue = new Queue<string>(destinationURLHint.Split('/'));

                    if (webSiteQueue.Count > 0)
                    {
                        ReplicatorWebEntity rootWeb = new ReplicatorWebEntity();
                        rootWeb.SetSPWeb(parentSite, parentSite.GetSPSite().RootWeb);

                        // The last segment is the web itself, so the walk stops one short and
                        // returns its parent.
                        parentWeb = findDeepestChildWeb(rootWeb, webSiteQueue);
                    }

                    if (parentWeb == null)
                    {
                        ReplicatorException.ThrowException(Lorvevex.Replicator.Utilities.ResourceText.GetString("UNABLE_TO_FIND_WEB", new object[] { destinationURLHint }), false);
                    }

                    this.ParentContainer = parentWeb;
                }
            }

            // parent "container" might be more a particular type than site or web - described in base implementation of this method
            // socket this web entity into WEB's location within logical container, which might be siteentity, subweb, parentlist, parentfolder...
            base.FindParent();
        }  

        /// <summary>
        /// Walks the queue one segment per level and returns the web for the second-to-last
        /// segment, or null when any segment cannot be opened.
        /// </summary>
        private ReplicatorWebEntity findDeepestChildWeb(ReplicatorWebEntity ParentWeb, Queue<string> WebSiteQueue)
        {
            if (WebSiteQueue.Count == 1)
            {
                return ParentWeb;
            }

            ReplicatorWebEntity loadedWeb = null;

            try
            {
                string webName = WebSiteQueue.Dequeue();

                // Empty segments, from leading or doubled slashes, keep the current web.
                if (string.IsNullOrEmpty(webName))
                {
                    // root site...no change to the parent web
                    loadedWeb = ParentWeb;
                }
                else
                {
                    try
                    {
                        loadedWeb = new ReplicatorWebEntity();
                        // A missing child web is swallowed, leaving loadedWeb null so the whole
                        // walk returns null.
                        loadedWeb.SetSPWeb(ParentWeb.ParentSite, ParentWeb.GetSPWeb().Webs[webName]);
                    }
                    catch
                    {
                        loadedWeb = null;
                    }
                }
            }
            catch (ReplicatorException)
            {
            }

            if (loadedWeb != null)
            {
                loadedWeb = findDeepestChildWeb(loadedWeb, WebSiteQueue);
            }

            return loadedWeb;
        }       

    }
}
