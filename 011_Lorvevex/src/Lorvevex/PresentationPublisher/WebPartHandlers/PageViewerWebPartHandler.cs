/*
 * Carries page viewer web parts through replication. It saves the part's content link together
 * with the source web's server-relative URL, then on the target rewrites the link through the web
 * entity's fixSiteUrl so it is re-based from the source web. PostSaveWebPart does nothing and
 * always returns false.
 */
using System;
using System.Collections;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Brabefen.EntityOperations.SOM.LookAndFeel;
using Brabefen.Replicator.Utilities;
using Microsoft.SharePoint;
using System.Web.UI.WebControls.WebParts;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM;
using System.Web.UI;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Microsoft.SharePoint.WebPartPages;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.EventHandlers;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;


namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class PageViewerWebPartHandler : IWebPartHandler
    {
        /// <summary>
        /// Method to store the content link and the source site url
        /// of the page viewer web part.
        /// </summary>
        public void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {
            try     {
                // The cast throws InvalidCastException for any other part type, and the catch
                // rethrows it unchanged.
                PageViewerWebPart lppf = (PageViewerWebPart)WebPart;
                {

                    string contentLink = lppf.ContentLink;
                    string sourceServerSiteRelativeUrl = Web.GetSPWeb().ServerRelativeUrl;

                    CustomWebPartPropertyBag.Add("ContentLink", contentLink);
                    // The source web URL is saved because the target needs it to re-base the link.
                    // Hashtable.Add throws if either key already exists in the bag.
                    CustomWebPartPropertyBag.Add("SourceServerSiteRelativeUrl", sourceServerSiteRelativeUrl);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Method to apply the webpart changes, and set certain parameters required 
        /// for a replication to complete
        /// </summary>
        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {

            string contentLink = string.Empty;
            string sourceWeb = string.Empty;
            try
            {
                PageViewerWebPart lppf = (PageViewerWebPart)WebPart;
                {

                    // Only parts persisted with ContentLink are rewritten.
                    // SourceServerSiteRelativeUrl is then read without a check, so if it is
                    // missing, ToString throws.
                    if (CustomWebPartPropertyBag.Contains("ContentLink"))
                    {
                        contentLink = CustomWebPartPropertyBag["ContentLink"].ToString();
                        sourceWeb = CustomWebPartPropertyBag["SourceServerSiteRelativeUrl"].ToString();

                        // fixSiteUrl receives the saved link, the source web URL and an empty
                        // string, and its result replaces ContentLink on the part.
                        contentLink = Web.fixSiteUrl(contentLink, sourceWeb, string.Empty);

                        lppf.ContentLink = contentLink;
                    }


                }
            }
            catch
            {
                throw;
            }
        }

        public bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            bool retVal = false;
            return retVal;
        }
    }
}
