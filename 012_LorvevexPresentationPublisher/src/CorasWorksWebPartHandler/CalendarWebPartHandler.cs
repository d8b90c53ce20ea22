/*
 * Carries a calendar-style web part's list sources from a source page to its copy at a destination
 * web. PersistPartProperties deserializes the part's strViews configuration collection and
 * records, per configuration ID, a CWListHelper for each list. It stores the result under
 * "CWWebPartHelper" in the custom property bag. ApplyWebPartProperties reads that entry back and
 * deserializes the destination part's own strViews. It replaces each matching configuration's
 * lists, re-resolving lists that lay under the source base web at the destination, and serializes
 * the collection back into strViews. PostSaveWebPart does no work.
 */
using Lorvevex.PresentationPublisher.CorasWorksHelpers;
using Lorvevex.Replicator;
using Lorvevex.Replicator.SharePointEvents;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebParts;

using Lorvevex.PresentationPublisher.WebPartHandlers;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Brabefen;
using Brabefen.Entities;
using Brabefen.EntityOperations;
using Lorvevex.Replicator.EventHandlers;
using Brabefen.EntityOperations.SOM;

namespace Lorvevex.PresentationPublisher.CorasWorksWebPartHandler
{
    //Calendar Web Part
    class CalendarWebPartHandler : IWebPartHandler
    {
        /// <summary>
        /// Any failure is swallowed and no entry is added: a part that is not a CWWebPart,
        /// unreadable strViews, or a key already in the bag.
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
                CWWebPartHelper cwWebPartView = new CWWebPartHelper();
                System.Web.UI.WebControls.WebParts.WebPart spWebPart = WebPart;
                CorasWorks.Workplace.Common.CWWebPart cWWebPart = (CorasWorks.Workplace.Common.CWWebPart)spWebPart;
                CorasWorks.Workplace.Data.Engine.CWWebPartConfigurationCollection Configs =
                    (CorasWorks.Workplace.Data.Engine.CWWebPartConfigurationCollection)CorasWorks.Workplace.Data.Engine.CWSerializableBase.Deserialize(cWWebPart.strViews);
                foreach (System.Collections.Generic.KeyValuePair<string, CorasWorks.Workplace.Data.Engine.CWWebPartConfiguration> kvp in Configs.ConfigCollection)
                {
                    CWWebPartViewHelper viewHelper = new CWWebPartViewHelper();
                    viewHelper.ConfigID = kvp.Key;
                    foreach (CorasWorks.Workplace.Data.Engine.CWList list in kvp.Value.Lists)
                    {
                        // Each helper is built against the current source web, which fixes its
                        // relative path and TouchUpUrl.
                        CWListHelper listHelper = new CWListHelper(Web.GetSPWeb(), list.ParentWebTitle, list.ParentWebUrl, list.ListUrl, list.Title);
                        viewHelper.Lists.Add(listHelper);
                    }
                    cwWebPartView.Views.Add(viewHelper);
                }
                CustomWebPartPropertyBag.Add("CWWebPartHelper", cwWebPartView);
            }
            catch { }
        }

        /// <summary>
        /// Needs the entry stored by PersistPartProperties. If it is missing, the cast gives null,
        /// Views throws, and the outer catch leaves strViews unchanged.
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
                System.Web.UI.WebControls.WebParts.WebPart spWebPart = WebPart;
                CorasWorks.Workplace.Common.CWWebPart cWWebPart = (CorasWorks.Workplace.Common.CWWebPart)spWebPart;
                CWWebPartHelper cWebPartHelpers = (CWWebPartHelper)CustomWebPartPropertyBag["CWWebPartHelper"];
                CorasWorks.Workplace.Data.Engine.CWWebPartConfigurationCollection existingConfigCollection = (CorasWorks.Workplace.Data.Engine.CWWebPartConfigurationCollection)CorasWorks.Workplace.Data.Engine.CWSerializableBase.Deserialize(cWWebPart.strViews);
                foreach (var view in cWebPartHelpers.Views)
                {
                    // If this lookup of a captured configuration ID throws, the outer catch ends
                    // the method before strViews is written, and changes to earlier configurations
                    // are lost.
                    CorasWorks.Workplace.Data.Engine.CWWebPartConfiguration config = existingConfigCollection.ConfigCollection[view.ConfigID];
                    // Lists are cleared first, so a list whose rebuild fails is left out rather
                    // than kept as captured.
                    config.Lists.Clear();
                    foreach (CWListHelper listHelper in view.Lists)
                    {
                        // Each list has its own try, so one failed lookup drops only that list.
                        try
                        {
                            string parentWebUrl = listHelper.ParentWebUrl;
                            string parentWebTitle = listHelper.ParentWebTitle;
                            string listTitle = listHelper.Title;
                            string listUrl = listHelper.ListUrl;

                            // Without TouchUpUrl the captured values are reused as they are. With
                            // it, the web at the relative path in the destination site collection
                            // supplies the web URL and title, and the list there supplies its
                            // title and default view URL.
                            if (listHelper.TouchUpUrl)
                            {
                                // The using block disposes the opened web once its values are
                                // read.
                                using (Microsoft.SharePoint.SPWeb currentWeb = Web.GetSPWeb().Site.OpenWeb(listHelper.ParentWebRelativeUrl))
                                {
                                    parentWebUrl = currentWeb.Url;
                                    parentWebTitle = currentWeb.Title;
                                    // The list is looked up by title in the opened web.
                                    Microsoft.SharePoint.SPList list = currentWeb.Lists[listHelper.Title];
                                    listTitle = list.Title;
                                    listUrl = list.DefaultViewUrl;
                                }
                            }
                            CorasWorks.Workplace.Data.Engine.CWList cWList = new CorasWorks.Workplace.Data.Engine.CWList(parentWebUrl, parentWebTitle, listTitle, listUrl);
                            config.Lists.Add(cWList);
                        }
                        catch { }
                    }
                }
                // Writing the serialized collection back to strViews is what stores the rebuilt
                // lists on the part.
                cWWebPart.strViews = existingConfigCollection.Serialize();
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
