/*
 * Carries a grid web part's resource path and its SharePoint parameter string through replication.
 * On persist, the resource path is wrapped in an SPUrlEntity bound to the source web. The
 * parameter string is loaded into a SharePointParameter when it is not empty, and the raw string
 * is stored as well, each under a fixed key in the custom property bag. On apply, the URL entity
 * is rebound to the target web and its resolved URL is written to ResourcePath. The parameter
 * object then rewrites the web part's current parameter string by reference. Either method
 * rethrows any exception.
 */
using System.Collections;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Bamboo.WebParts;
using Lorvevex.Replicator.SharePointEntities;
using Lorvevex.Replicator.Utilities;
using Lorvevex.PresentationPublisher.WebPartHandlers;
using Lorvevex.PresentationPublisher.BambooWPHandlers;
using Lorvevex.PresentationPublisher.BambooWPHandlers.BambooDataViewerHelpers;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.EventHandlers;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    internal class BambooDataViewerWebPartHandler : IWebPartHandler
    {
        #region IWebPartHandler Members
        #region Persist WebPart
        public void PersistPartProperties(Lorvevex.Replicator.SharePointEvents.Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {
            


            try
            {
                // Failures here are rethrown to the caller rather than swallowed.
                BambooSPGridView bamboodataviewer = (BambooSPGridView)WebPart;
                {
                    #region //Display GridView Settings...
                    string sViewSettings = bamboodataviewer.ParameterSharepoint;
                    #endregion

                    #region //PackageResourcePath
                    // With an empty path no key is added, and Apply then leaves ResourcePath
                    // unchanged.
                    string sResourcePath = bamboodataviewer.ResourcePath;
                    if (!string.IsNullOrEmpty(sResourcePath))
                    {
                        //Now set the Entity...
                        SPUrlEntity Resource = new SPUrlEntity();

                        // Binding to the source web here is what lets Apply rebind the same entity
                        // to the target web.
                        Resource.SetContext(Web, sResourcePath);

                        CustomWebPartPropertyBag.Add("ppUrlFieldResourcePath", Resource);
                    }

                   
                    SharePointParameter DataViewerLists = null;

                    // The parameter object is created only for a non-empty settings string, and
                    // Apply skips its step when the key is absent.
                    if (!string.IsNullOrEmpty(sViewSettings))
                    {
                        DataViewerLists = new SharePointParameter();
                        DataViewerLists.LoadData(Web, sViewSettings);
                        CustomWebPartPropertyBag.Add("BambooSharePointParameter", DataViewerLists);
                    }

                    // The raw string is added unconditionally, even when empty; Hashtable.Add
                    // throws if the key is already present.
                    CustomWebPartPropertyBag.Add("BambooDataViewConfiguration", sViewSettings);

                    #endregion
                }
            }
            catch
            {
                throw;
            }

        }
        #endregion
        #region Apply Web Part
        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            

            try
            {

                BambooSPGridView bamboodataviewer = (BambooSPGridView)WebPart;
                {
                    #region //Handle Display Settings...
                    if (CustomWebPartPropertyBag.ContainsKey("BambooDataViewConfiguration"))
                    {
                        string sDisplayYearsReserve = CustomWebPartPropertyBag["BambooDataViewConfiguration"].ToString();


                    }
                    #endregion

                    #region //Handle Resource Path....
                    // The key exists only when Persist saw a non-empty resource path.
                    if (CustomWebPartPropertyBag.ContainsKey("ppUrlFieldResourcePath"))
                    {
                        
                        SPUrlEntity resource = (SPUrlEntity)CustomWebPartPropertyBag["ppUrlFieldResourcePath"];
                        // Rebinding to the target web resolves the path, which is written back to
                        // ResourcePath.
                        resource.SetContext(Web);
                        bamboodataviewer.ResourcePath = resource.ContextUrl;
                    }
                    #endregion



                    #region //Handle DataViewer Main Chart/Lookup ListData...
                    if (CustomWebPartPropertyBag.ContainsKey("BambooSharePointParameter"))
                    {
                        SharePointParameter SharePoint = (SharePointParameter)CustomWebPartPropertyBag["BambooSharePointParameter"];
                        // The string to rewrite comes from the web part itself, not from the bag,
                        // and UpdateData's ref result replaces it.
                        string Parameters = bamboodataviewer.ParameterSharepoint;
                       
                        if (SharePoint != null)
                        {
                            SharePoint.UpdateData(Web, ref Parameters);
                            bamboodataviewer.ParameterSharepoint = Parameters;

                        }
                    }
                    #endregion
                        


                        
                }
            }
            catch
            {
                throw;
            }
        }
        #endregion
        #region Post SaveWeb Part
        /// <summary>
        /// Returns false, and no work is done after the save.
        /// </summary>
        public bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            return false;
        }
        #endregion
        #endregion
    }
}
