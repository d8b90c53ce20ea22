/*
 * Carries a QuickPoll web part's list name and list URL from a source web to a destination through
 * a custom property bag. PersistPartProperties tries to resolve the list from the URL and stores
 * its title and the raw URL. For a URL with a slash it also stores a URL entity.
 * ApplyWebPartProperties writes the name back and takes the URL from that entity, re-bound to the
 * destination web, when one was stored.
 */
using System;
using System.Web.UI.WebControls.WebParts;
using System.Collections;
using Brabefen.Replicator.Entities;
using KWizCom.SharePoint.WebParts.QuickPoll;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    internal class KwizComQuickPollWebPartHandler : IWebPartHandler
    {
        #region IWebPartHandler Members

        /// <summary>
        /// Only Web and WebPart are read. The cast throws InvalidCastException for any part that is
        /// not a QuickPoll.
        /// </summary>
        public void PersistPartProperties(Lorvevex.Replicator.SharePointEvents.Event SharePointEvent, ReplicatorWebEntity Web, 
            IEntityOperationHost OperationHost, Microsoft.SharePoint.SPFile spContainerFile, System.Collections.Hashtable WebPartPropertyBag, 
            ref System.Collections.Hashtable CustomWebPartPropertyBag, System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {

            try
            {
                //cast the sharepoint webpart as a QuickPoll webpart
                QuickPoll QPWebPart = (KWizCom.SharePoint.WebParts.QuickPoll.QuickPoll)WebPart;

                String ListName = QPWebPart.PWPProperties.ListName;
                String ListUrl = QPWebPart.PWPProperties.ListUrl;

                SPUrlEntity ppListUrl = null;
                ReplicatorWebEntity rep = Web;
                ReplicatorListEntity SPList = null;
                // With a null or empty ListUrl no lookup is done, and the raw ListName is stored.
                if (ListUrl != null && ListUrl.Length > 0)
                {
                    // Only a value with a slash is kept as a URL entity; a token is carried as the
                    // raw string alone.
                    if (ListUrl.Contains("/"))
                    {
                        ppListUrl = new SPUrlEntity();
                        ppListUrl.SetContext(Web, ListUrl);
                    }
                    try
                    {
                        rep = KwizComHelper.GetWebFromUrl(Web, ListUrl);
                        SPList = new Brabefen.Replicator.Entities.ReplicatorListEntity();
                        // Any failure in resolving the web or the list is caught and leaves SPList
                        // null, so the raw name is stored instead of the title.
                        SPList.SetSPList(rep, rep.GetSPWeb().Lists[ListName]);
                    }
                    catch
                    {
                        SPList = null;
                    }
                }

                if (SPList != null)
                {
                    // Hashtable.Add throws ArgumentException if the key is already in the bag.
                    CustomWebPartPropertyBag.Add("ListName", SPList.Title);
                }
                else
                {
                    CustomWebPartPropertyBag.Add("ListName", ListName);
                }
                if (ppListUrl != null)
                {
                    CustomWebPartPropertyBag.Add("ppListUrl", ppListUrl);
                }
                // The raw URL is stored in every case. The apply side uses it only when no
                // "ppListUrl" entry exists.
                CustomWebPartPropertyBag.Add("ListUrl", ListUrl);


            }
            catch
            {
                throw;
            }
        }

        public void ApplyWebPartProperties(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, 
            IEntityOperationHost OperationHost, Microsoft.SharePoint.SPFile spContainerFile, System.Collections.Hashtable WebPartPropertyBag,
            System.Collections.Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {
                //cast the sharepoint webpart as a QuickPoll webpart
                QuickPoll QPWebPart = (KWizCom.SharePoint.WebParts.QuickPoll.QuickPoll)WebPart;

                // Nothing is changed when "ListName" is absent. When it is present, a null "ListUrl"
                // is carried across as null.
                if (CustomWebPartPropertyBag.Contains("ListName"))
                {
                    String listName = string.Empty;
                    string tempListUrl = string.Empty;
                    // The stored value must not be null, because ToString is called on it.
                    listName = CustomWebPartPropertyBag["ListName"].ToString();
                    tempListUrl = CustomWebPartPropertyBag["ListUrl"] as string;

                    QPWebPart.PWPProperties.ListName = listName;

                    if (CustomWebPartPropertyBag.Contains("ppListUrl"))
                    {
                        SPUrlEntity QPUrlField = (SPUrlEntity)CustomWebPartPropertyBag["ppListUrl"];
                        // SetContext re-binds the source URL to the destination web, and its Url
                        // replaces the stored raw URL.
                        QPUrlField.SetContext(Web);
                        tempListUrl = QPUrlField.Url;
                    }
                    QPWebPart.PWPProperties.ListUrl = tempListUrl;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns false and does nothing else after the part is saved.
        /// </summary>
        public bool PostSaveWebPart(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, Microsoft.SharePoint.SPFile spContainerFile, System.Collections.Hashtable WebPartPropertyBag, System.Collections.Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            return false;
        }
        #endregion
    }
}
