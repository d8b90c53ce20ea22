/*
 * Replicates which list a ContentByQueryWebPart queries by storing the list's title instead of its
 * GUID. Persist records the title, the original WebUrl, and a cleaned form of WebUrl with the
 * "~sitecollection" token and slashes removed. Apply cleans the stored WebUrl the same way and
 * maps it with ppUrlField.FixSiteUrl, passing the cleaned source value. It then looks the list up
 * by title and writes that entity's id back as ListGuid. PostSaveWebPart does no work.
 */
using Brabefen.Connections;
using Lorvevex.Replicator;
using System;
using System.Collections;
using Lorvevex.PresentationPublisher;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.Publishing.WebControls;
using Microsoft.SharePoint;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    internal class ContentByQueryWebPartHandler : IWebPartHandler
    {
        public void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {
            ContentByQueryWebPart contentByQueryWebPart = (ContentByQueryWebPart)WebPart;
            {
                string listName = string.Empty;
                string webUrl = contentByQueryWebPart.WebUrl;
                string originalWebUrl = contentByQueryWebPart.WebUrl;
                string sourceWebUrl = string.Empty;
                string listGuid = contentByQueryWebPart.ListGuid;
                ReplicatorListEntity replicatorListEntity = null;
                if (!string.IsNullOrEmpty(webUrl))
                {
                    // Example: "~sitecollection/news" loses the token to become "/news", and then
                    // "news" after the slash removal below.
                    if(webUrl.Contains("~sitecollection"))
                    {
                        webUrl = webUrl.Replace("~sitecollection", "");
                    }
                    if (webUrl.StartsWith("/"))
                    {
                        // Replace removes every '/', not only the leading one, so "/a/b" becomes
                        // "ab".
                        webUrl = webUrl.Replace("/", "");
                    }
                    sourceWebUrl = webUrl;
                    // The web opened here is disposed by the using block, while the list itself is
                    // read from Web's own list collection.
                    using (Web.GetSPWeb().Site.OpenWeb(webUrl))
                    {
                        if (!string.IsNullOrEmpty(listGuid))
                        {
                            replicatorListEntity = new ReplicatorListEntity();
                            // new Guid throws FormatException if ListGuid is not a valid GUID
                            // string.
                            replicatorListEntity.SetSPList(Web, Web.GetSPWeb().Lists[new Guid(listGuid)]);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(listGuid))
                {
                    replicatorListEntity = new ReplicatorListEntity();
                    replicatorListEntity.SetSPList(Web, Web.GetSPWeb().Lists[new Guid(listGuid)]);
                }
                // listName stays empty when no list GUID is set, and apply then leaves ListGuid
                // untouched.
                if (replicatorListEntity != null && replicatorListEntity.GetSPList() != null)
                {
                    listName = replicatorListEntity.Title;
                }
                // WebUrl keeps the unmodified value, token included, while SourceWebUrl holds the
                // cleaned form that apply passes to FixSiteUrl as the source path.
                CustomWebPartPropertyBag.Add("ListName", listName);
                CustomWebPartPropertyBag.Add("WebUrl", originalWebUrl);
                CustomWebPartPropertyBag.Add("SourceWebUrl", sourceWebUrl);
            }
        }

        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            ContentByQueryWebPart contentByQueryWebPart = (ContentByQueryWebPart)WebPart;
            {
                string listName = string.Empty;
                string webUrl = string.Empty;
                string sourceWebUrl = string.Empty;
                // Each key is read only if present, so a missing key leaves its value as an empty
                // string.
                if (CustomWebPartPropertyBag.Contains("ListName"))
                {
                    listName = CustomWebPartPropertyBag["ListName"].ToString();
                }
                if (CustomWebPartPropertyBag.Contains("WebUrl"))
                {
                    webUrl = CustomWebPartPropertyBag["WebUrl"].ToString();
                }
                if (CustomWebPartPropertyBag.Contains("SourceWebUrl"))
                {
                    sourceWebUrl = CustomWebPartPropertyBag["SourceWebUrl"].ToString();
                }

                if (!string.IsNullOrEmpty(webUrl))
                {
                    if (webUrl.Contains("~sitecollection"))
                    {
                        webUrl = webUrl.Replace("~sitecollection", "");
                    }
                    if (webUrl.StartsWith("/"))
                    {
                        webUrl = webUrl.Replace("/", "");
                    }
                    // Example: stored "news" with source "news" on a destination web "/sites/b".
                    // FixSiteUrl prefixes the slash to get "/news", which does not start with
                    // "news", so "news" comes back unchanged.
                    webUrl = ppUrlField.FixSiteUrl(Web, webUrl, sourceWebUrl, string.Empty);
                    using (Web.GetSPWeb().Site.OpenWeb(webUrl))
                    {
                        if (!string.IsNullOrEmpty(listName))
                        {
                            ReplicatorListEntity replicatorListEntity = new ReplicatorListEntity();
                            // The string indexer resolves the list by its title in Web's list
                            // collection.
                            replicatorListEntity.SetSPList(Web, Web.GetSPWeb().Lists[listName]);
                            // The resolved entity's EntityId is written back as the part's
                            // ListGuid.
                            contentByQueryWebPart.ListGuid = replicatorListEntity.EntityId.ToString();
                        }
                        // Returning here skips the lookup below, so whenever WebUrl is set the
                        // list is resolved only inside the using block.
                        return;
                    }
                }
                // Reached only when the stored WebUrl is empty; the title is looked up in Web's
                // own lists.
                if (!string.IsNullOrEmpty(listName))
                {
                    ReplicatorListEntity replicatorListEntity = new ReplicatorListEntity();
                    replicatorListEntity.SetSPList(Web, Web.GetSPWeb().Lists[listName]);
                    contentByQueryWebPart.ListGuid = replicatorListEntity.EntityId.ToString();
                }
            }
        }

        public bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            return false;
        }

        private const string SITE_COL = "~sitecollection";
    }
}
