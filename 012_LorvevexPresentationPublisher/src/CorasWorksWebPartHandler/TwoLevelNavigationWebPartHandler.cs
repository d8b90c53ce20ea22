/*
 * Carries six link-valued settings of a navigation web part across replication by wrapping each
 * non-empty one in an SPUrlEntity stored under a fixed key in the custom property bag.
 * PersistPartProperties fills that bag from the part. ApplyWebPartProperties later reads the same
 * keys and writes the rebound URLs back onto the part. Both methods must use identical key
 * strings. PostSaveWebPart adds no further step.
 */
namespace Lorvevex.PresentationPublisher.CorasWorksWebPartHandler
{
    using CorasWSC.Two.Level.Navigation;
    using Brabefen.Connections;
    using Brabefen.EntityOperations.SOM;
    using Brabefen.Replicator.Entities;
    using Microsoft.SharePoint;
    using System.Collections;
    using System.Web.UI.WebControls.WebParts;
    using Lorvevex.Replicator;
    using Lorvevex.Replicator.EventHandlers;

    /// <summary>
    /// Holds no fields, so one instance can serve any number of parts; all state travels in the
    /// property bags passed to each call.
    /// </summary>
    internal class TwoLevelNavigationWebPartHandler : IWebPartHandler
    {
        /// <summary>
        /// Casting to CWWebPart happens inside the try, so a part of another type, or any other
        /// exception, is swallowed by the empty catch. Entries added before the failure stay in the
        /// bag and later ones are skipped.
        /// </summary>
        public void PersistPartProperties(Lorvevex.Replicator.SharePointEvents.Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {
            try
            {
                CWWebPart navigationPart = (CWWebPart)WebPart;
                // All six values are read before anything is added, so a throwing getter leaves
                // the bag without any of these keys.
                string navigationXml = navigationPart.NavigationXml;
                string urlToTabsXml = navigationPart.UrlToTabsXml;
                string tabsXml = navigationPart.TabsXml;
                string urlToNavigationItemsXml = navigationPart.UrlToNavigationItemsXml;
                string navXml = navigationPart.NavXml;                    
                string passThroughXML = navigationPart.PassThroughXML;
                
                // Null or empty values get no entry. For example, if TabsXml is "" there is no
                // "ppUrlTabsXml" key, so ApplyWebPartProperties leaves TabsXml on the target part
                // as it already is.
                if (!string.IsNullOrEmpty(navigationXml))
                {
                    SPUrlEntity data = new SPUrlEntity();
                    // The entity keeps the link with the web it came from. Hashtable.Add throws if
                    // the key is already present, which the catch would swallow and so end the
                    // loop of additions early.
                    data.SetContext(Web, navigationXml);
                    CustomWebPartPropertyBag.Add("ppUrlNavigationXml", data);
                }
                if (!string.IsNullOrEmpty(urlToTabsXml))
                {
                    SPUrlEntity urlToTabsXmlEntity = new SPUrlEntity();
                    urlToTabsXmlEntity.SetContext(Web, urlToTabsXml);
                    CustomWebPartPropertyBag.Add("ppUrlUrlToTabsXml", urlToTabsXmlEntity);
                }
                if (!string.IsNullOrEmpty(tabsXml))
                {
                    SPUrlEntity tabsXmlEntity = new SPUrlEntity();
                    tabsXmlEntity.SetContext(Web, tabsXml);
                    CustomWebPartPropertyBag.Add("ppUrlTabsXml", tabsXmlEntity);
                }
                if (!string.IsNullOrEmpty(urlToNavigationItemsXml))
                {
                    SPUrlEntity urlToNavigationItemsXmlEntity = new SPUrlEntity();
                    urlToNavigationItemsXmlEntity.SetContext(Web, urlToNavigationItemsXml);
                    CustomWebPartPropertyBag.Add("ppUrlUrlToNavigationItemsXml", urlToNavigationItemsXmlEntity);
                }
                if (!string.IsNullOrEmpty(navXml))
                {
                    SPUrlEntity navXmlEntity = new SPUrlEntity();
                    navXmlEntity.SetContext(Web, navXml);
                    CustomWebPartPropertyBag.Add("ppUrlNavXml", navXmlEntity);
                }                
                if (!string.IsNullOrEmpty(passThroughXML))
                {
                    SPUrlEntity passThroughXmlEntity = new SPUrlEntity();
                    passThroughXmlEntity.SetContext(Web, passThroughXML);
                    CustomWebPartPropertyBag.Add("ppUrlPassThroughXML", passThroughXmlEntity);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each key is optional and handled on its own. Because the catch surrounds all six blocks,
        /// an exception in one silently skips the rest, while properties already set keep their new
        /// values. WebPart is never reassigned; changes reach it through the cast reference.
        /// </summary>
        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            try
            {
                // item and WebPart refer to the same object, so setting properties on item updates
                // the caller's part.
                CWWebPart item = (CWWebPart)WebPart;
                if (CustomWebPartPropertyBag.ContainsKey("ppUrlNavigationXml"))
                {
                    SPUrlEntity entity = (SPUrlEntity)CustomWebPartPropertyBag["ppUrlNavigationXml"];
                    // Rebinding to the receiving web re-resolves the stored link against that
                    // site. ContextUrl is read only after this call.
                    entity.SetContext(Web);
                    item.NavigationXml = entity.ContextUrl;
                }
                if (CustomWebPartPropertyBag.ContainsKey("ppUrlUrlToTabsXml"))
                {
                    SPUrlEntity urlToTabsXmlEntity = (SPUrlEntity)CustomWebPartPropertyBag["ppUrlUrlToTabsXml"];
                    // Same rebind-then-read order as the first block: ContextUrl is taken only
                    // after SetContext(Web).
                    urlToTabsXmlEntity.SetContext(Web);
                    item.UrlToTabsXml = urlToTabsXmlEntity.ContextUrl;
                }
                if (CustomWebPartPropertyBag.ContainsKey("ppUrlTabsXml"))
                {
                    SPUrlEntity tabsXmlEntity = (SPUrlEntity)CustomWebPartPropertyBag["ppUrlTabsXml"];
                    tabsXmlEntity.SetContext(Web);
                    item.TabsXml = tabsXmlEntity.ContextUrl;
                }
                if (CustomWebPartPropertyBag.ContainsKey("ppUrlUrlToNavigationItemsXml"))
                {
                    SPUrlEntity urlToNavigationItemsXmlEntity = (SPUrlEntity)CustomWebPartPropertyBag["ppUrlUrlToNavigationItemsXml"];
                    urlToNavigationItemsXmlEntity.SetContext(Web);
                    item.UrlToNavigationItemsXml = urlToNavigationItemsXmlEntity.ContextUrl;
                }
                if (CustomWebPartPropertyBag.ContainsKey("ppUrlNavXml"))
                {
                    SPUrlEntity navXmlEntity = (SPUrlEntity)CustomWebPartPropertyBag["ppUrlNavXml"];
                    navXmlEntity.SetContext(Web);
                    item.NavXml = navXmlEntity.ContextUrl;
                }                
                if (CustomWebPartPropertyBag.ContainsKey("ppUrlPassThroughXML"))
                {
                    SPUrlEntity passThroughXmlEntity = (SPUrlEntity)CustomWebPartPropertyBag["ppUrlPassThroughXML"];
                    passThroughXmlEntity.SetContext(Web);
                    item.PassThroughXML = passThroughXmlEntity.ContextUrl;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false without touching the part or either bag.
        /// </summary>
        public bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            return false;
        }
    }
}
