/*
 * Carries a file upload part's site address to the destination web. PersistPartProperties wraps a
 * non-empty SiteURL in an SPUrlEntity given the source web and stores it under "ppSiteUrlField".
 * ApplyWebPartProperties calls SetContext on that entity with the destination web and writes its
 * Url back to SiteURL. An empty address stores nothing, so SiteURL is then left as it is.
 */
using System.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;

using Lorvevex.PresentationPublisher.WebPartHandlers;
using CorasWSC;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using Brabefen.Connections.SOM;
using Brabefen.EntityOperations;
using Brabefen.EntityOperations.SOM;
using Lorvevex.Replicator.EventHandlers;

namespace Lorvevex.PresentationPublisher.CorasWorksWebPartHandler
{
    //
    //This uses the following DLL:  CorasWSC.SPFileUpload.Dll
    //
    class FileUploadWebPartHandler : IWebPartHandler
    {
        /// <summary>
        /// Any failure, including a part that isn't an SPFileUpload or a key already in the bag, is
        /// swallowed.
        /// </summary>
        public void PersistPartProperties(Event SharePointEvent
                                    , Brabefen.Replicator.Entities.ReplicatorWebEntity Web
                                    , IEntityOperationHost OperationHost
                                    , Microsoft.SharePoint.SPFile spContainerFile
                                    , Hashtable WebPartPropertyBag
                                    , ref Hashtable CustomWebPartPropertyBag
                                    , System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {
                SPFileUpload FilUploader = (SPFileUpload)WebPart;
                string siteUrl = FilUploader.SiteURL;
                // A null or empty SiteURL adds no key, which the apply step treats as nothing to
                // rewrite.
                if (!string.IsNullOrEmpty(siteUrl))
                {
                    SPUrlEntity srcUrl = new SPUrlEntity();
                    srcUrl.SetContext(Web, siteUrl);
                    CustomWebPartPropertyBag.Add("ppSiteUrlField", srcUrl);
                }
            }
            catch { }
        }

        /// <summary>
        /// SiteURL changes only when the key is present with a non-null value; a failure before the
        /// assignment leaves it unchanged.
        /// </summary>
        public void ApplyWebPartProperties(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent
                                               , Brabefen.Replicator.Entities.ReplicatorWebEntity Web
                                               , IEntityOperationHost OperationHost
                                               , Microsoft.SharePoint.SPFile spContainerFile
                                               , Hashtable WebPartPropertyBag
                                               , Hashtable CustomWebPartPropertyBag
                                               , ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {
                SPFileUpload FilUploader = (SPFileUpload)WebPart;
                if (CustomWebPartPropertyBag.ContainsKey("ppSiteUrlField") && CustomWebPartPropertyBag["ppSiteUrlField"] != null)
                {
                    SPUrlEntity strUrlField = (SPUrlEntity)CustomWebPartPropertyBag["ppSiteUrlField"];
                    // The entity was set up with the source web, so it is given the destination
                    // web before Url is read.
                    strUrlField.SetContext(Web);
                    FilUploader.SiteURL = strUrlField.Url;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns false and does nothing else.
        /// </summary>
        public bool PostSaveWebPart(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent
                                                , Brabefen.Replicator.Entities.ReplicatorWebEntity Web
                                                , IEntityOperationHost OperationHost
                                                , Microsoft.SharePoint.SPFile spContainerFile
                                                , Hashtable WebPartPropertyBag
                                                , Hashtable CustomWebPartPropertyBag
                                                , ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            return false;
        }
    }
}
