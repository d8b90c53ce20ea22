/*
 * Carries list view web parts through replication. On the source side, PersistPartProperties reads
 * the part's list and view and writes these into the custom property bag: the remapped list name,
 * the folder, the file name, a toolbar code, the list template, the title URL and a filled view
 * entity. On the target side, ApplyWebPartProperties rebinds the part to the list found by that
 * name. PostSaveWebPart, when ppView is present, rebinds the part again and updates a matching
 * existing view from the stored entity. The methods share state only through that bag, so the keys
 * the first method writes must be the ones the later two read. ListViewWebPartHelper separately
 * applies a toolbar type through non-public SharePoint members reached by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;
using Brabefen;
using Brabefen.EntityOperations.SOM;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    /// <summary>
    /// Implements IWebPartHandler for ListViewWebPart. Each method casts the incoming part, so a
    /// part of another type throws InvalidCastException. The two target-side methods rewrap that as
    /// ReplicatorException.
    /// </summary>
    public class ListViewWebPartHandler : IWebPartHandler
    {
        /// <summary>
        /// Method to fix references to views and lists
        /// </summary>
        public virtual void PersistPartProperties(Lorvevex.Replicator.SharePointEvents.Event SharePointEvent, Brabefen.Replicator.Entities.ReplicatorWebEntity Web, Brabefen.Connections.IEntityOperationHost OperationHost, SPFile spContainerFile,
            Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {
            ListViewWebPart lvwp = (ListViewWebPart)WebPart;
            {
                string lListName = lvwp.ListName;
                Brabefen.Replicator.Entities.SPUrlEntity urlEntity = null;
                Brabefen.Replicator.Entities.ReplicatorListEntity rle = new Brabefen.Replicator.Entities.ReplicatorListEntity();
                // The part's ListName holds the list's GUID as a string, so the source list is
                // looked up by id. A value that is not a GUID makes the Guid constructor throw
                // FormatException, which nothing here catches.
                rle.SetSPList(Web, Web.GetSPWeb().Lists[new Guid(lListName)]);

                string lName = string.Empty;
                lName = rle.Title;

                try
                {
                    // The bag stores the host's remapped title rather than the id, because the
                    // target side finds the list by name. If the remap throws, lName keeps the
                    // source title and urlEntity stays null, so no ppTitleUrl key is written.
                    lName = OperationHost.GetRemappedEntityName(lName);

                    // The title URL is wrapped in an entity parented to the source web, so the
                    // target side can re-resolve it against its own web through UpdateUrl.
                    urlEntity = new Brabefen.Replicator.Entities.SPUrlEntity();
                    urlEntity.ParentEntity = Web;
                    urlEntity.SetUrl(lvwp.TitleUrl);
                    
                }
                catch{}


                // The view is looked up by the part's ViewGuid on the source list. Its toolbar
                // setting is stored as an int: Standard gives 0, None gives 2, and any other value
                // gives 1.
                SPView lsp = rle.GetSPList().GetView(new Guid(lvwp.ViewGuid));
                int Toolbartype = 0;
                switch (lsp.ToolbarType)
                {
                    case "Standard":
                        Toolbartype = 0;
                        break;
                    case "None":
                        Toolbartype = 2;
                        break;
                    default:
                        Toolbartype = 1;
                        break;
                }

                int idx = 0;
                string viewUrl = lsp.ServerRelativeUrl;
                idx = viewUrl.LastIndexOf("/");
                string viewname = string.Empty;
                string folderName = string.Empty;
                // When the view URL has no slash (idx -1) or only a leading one (idx 0), viewname
                // and folderName both stay empty.
                if (idx > 0)
                {
                    // Example: for a web at /sites/a, the view URL
                    // /sites/a/Lists/Tasks/AllItems.aspx gives viewname AllItems.aspx and
                    // folderName /sites/a/Lists/Tasks. That becomes /Lists/Tasks once the web URL
                    // is removed, then Lists/Tasks once the leading slash is dropped.
                    viewname = viewUrl.Substring(idx + 1, viewUrl.Length - idx - 1);     //get the view name from the lsp's url
                    folderName = viewUrl.Substring(0, idx);
                    string webUrl = lsp.ParentList.ParentWeb.ServerRelativeUrl;
                    // A root web has the server-relative URL "/", whose length of 1 skips the
                    // strip, so only the leading slash is removed below.
                    if (webUrl.Length > 1)
                    {
                        folderName = folderName.Replace(webUrl, "");
                    }
                    if (folderName.Length > 0 && folderName[0] == '/')
                    {
                        folderName = folderName.Substring(1, folderName.Length - 1);
                    }
                }

                //add the webpart property bag values into the custom web part property bag
                CustomWebPartPropertyBag.Add("FolderName", folderName);
                // Hashtable.Add throws ArgumentException on a duplicate key, so the caller's bag
                // must not already hold these keys. FolderName, FileName, ListName and ToolBarType
                // are always written; ListTemplateType and ppTitleUrl are conditional.
                CustomWebPartPropertyBag.Add("FileName", viewname);
                CustomWebPartPropertyBag.Add("ListName", lName);
                CustomWebPartPropertyBag.Add("ToolBarType", Toolbartype);
                if (rle != null && rle.GetSPList() != null)
                    CustomWebPartPropertyBag.Add("ListTemplateType", (int)rle.GetSPList().BaseTemplate);
                if (urlEntity != null)
                    CustomWebPartPropertyBag.Add("ppTitleUrl",urlEntity);

                // The view is captured as an entity tied to the source list, so PostSaveWebPart
                // can reapply it on the target from the bag.
                Brabefen.Replicator.Entities.LookAndFeel.ViewEntity view = new Brabefen.Replicator.Entities.LookAndFeel.ViewEntity();
                view.SetSPView(rle, lsp);

                Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations viewOps = null;
                // Outside WSS 3.0, the version-specific ViewOperations subclass is created by
                // reflection from the assembly that WSSVersionHelper returns. It uses the
                // parameterless constructor (empty argument array), and OperationHost is assigned
                // afterwards.
                if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion != Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
                {
                    System.Reflection.Assembly assembly = Brabefen.Replicator.Utilities.WSSVersionHelper.GetAssembly();
                    viewOps = (Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations)assembly.CreateInstance("Brabefen.Replicator.WSS40.EntityOperations.SOM.LookAndFeel.ViewOperations", true, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new Object[0], null, null);
                    viewOps.OperationHost = OperationHost;
                }
                else
                { 
                    // On WSS 3.0, the base ViewOperations is constructed directly with the host.
                    viewOps = new Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations(OperationHost);
                }
               
                bool fillJSLink = true;
                object fillJSLinkValue = null;
                // TestSetting is given true as the default, keyed by the view event handler's name
                // and the WebPartPageFile level name. Its result decides whether the web part page
                // file is captured in addition to view fields, schemas, view page and metadata.
                fillJSLink = OperationHost.TestSetting(fillJSLink, "Lorvevex.PresentationPublisher.EventHandlers.ViewEvent", Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations.ViewEntityFillLevel.WebPartPageFile.ToString(), out fillJSLinkValue);
                Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations.ViewEntityFillLevel fillLevel = Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations.ViewEntityFillLevel.ViewFields | Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations.ViewEntityFillLevel.Schemas | Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations.ViewEntityFillLevel.ViewPage | Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations.ViewEntityFillLevel.Metadata;
                  if (fillJSLink)
                   {
                       fillLevel |= Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations.ViewEntityFillLevel.WebPartPageFile;
                   }
                // FillEntity loads the view at the combined level before the entity is stored
                // under ppView. The presence of ppView is what makes PostSaveWebPart act.
                viewOps.FillEntity(view, Brabefen.Entities.EntityFillLevel.Contents, fillLevel, string.Empty);
                CustomWebPartPropertyBag.Add("ppView", view);
                
            }
        }

        /// <summary>
        /// Rebinds the part on the target. The list is found by the stored ListName title, then
        /// ListName, WebId, ViewGuid, DetailLink and TitleUrl are rewritten. Any failure not caught
        /// locally is rethrown as ReplicatorException naming the list and the web URL.
        /// </summary>
        public void ApplyWebPartProperties(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent, Brabefen.Replicator.Entities.ReplicatorWebEntity Web, Brabefen.Connections.IEntityOperationHost OperationHost, SPFile spContainerFile,
            Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            string list = string.Empty;
            int toolbarType = 0;
            try
            {
                ListViewWebPart lvwp = (ListViewWebPart)WebPart;
                {
                    list = CustomWebPartPropertyBag["ListName"].ToString();
                    // ListName and ToolBarType must both be in the bag. A missing key yields null,
                    // ToString then throws, and the outer catch rewraps the error.
                    toolbarType = Convert.ToInt32(CustomWebPartPropertyBag["ToolBarType"].ToString());
                    Brabefen.Replicator.Entities.ReplicatorListEntity rle = null;
                    try
                    {
                        rle = new Brabefen.Replicator.Entities.ReplicatorListEntity();
                        rle.SetSPList(Web, Web.GetSPWeb().Lists[list]);
                    }
                    catch 
                    {
                        // If the lookup by title fails, Web.Refresh is called and the lookup is
                        // retried once. A second failure reaches the outer catch.
                        Web.Refresh();
                        rle = new Brabefen.Replicator.Entities.ReplicatorListEntity();
                        rle.SetSPList(Web, Web.GetSPWeb().Lists[list]);
                    }
                    
                    //change webpart properties to reference the changed list and view
                    lvwp.ListName = rle.EntityId.ToString("B").ToUpper();
                    // ListName, set just above, takes the target list id in braced upper-case GUID
                    // form. WebId points at the target web.
                    lvwp.WebId = Web.GetSPWeb().ID;
                    // ViewGuid is cleared, then set to the part's StorageKey only when that key is
                    // non-empty. A part without a storage key therefore ends with an empty
                    // ViewGuid.
                    lvwp.ViewGuid = string.Empty;
                    if (lvwp.StorageKey != Guid.Empty)
                        lvwp.ViewGuid = lvwp.StorageKey.ToString();

                    //Web part detail link is not critical
                    try
                    {
                        // DetailLink and TitleUrl are best-effort: their exceptions are swallowed,
                        // and the part keeps whatever value it had.
                        lvwp.DetailLink = rle.GetSPList().DefaultViewUrl;
                    }
                    catch { }

                    // Grab the URL for the Title from the custom bag if possible
                    if (CustomWebPartPropertyBag.Contains("ppTitleUrl"))
                    {
                        try
                        {
                            Brabefen.Replicator.Entities.SPUrlEntity urlEntity = (Brabefen.Replicator.Entities.SPUrlEntity)CustomWebPartPropertyBag["ppTitleUrl"];
                            // The stored URL entity is re-parented to the target web before
                            // UpdateUrl, so ContextUrl is computed against the target rather than
                            // the source web.
                            urlEntity.ParentEntity = Web;
                            urlEntity.UpdateUrl();

                            lvwp.TitleUrl = urlEntity.ContextUrl;
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Brabefen.Replicator.ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST", list, Web.Url), ex);
            }        
        }

        /// <summary>
        /// Returns true only when the SharePoint major version is WSS 3.0, and false otherwise.
        /// Only when ppView is in the bag does it rebind the part and update an existing view; any
        /// failure there is rethrown as ReplicatorException.
        /// </summary>
        public virtual bool PostSaveWebPart(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent, Brabefen.Replicator.Entities.ReplicatorWebEntity Web, Brabefen.Connections.IEntityOperationHost OperationHost, SPFile spContainerFile,
            Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {

            bool Requires2PhaseCheckIn = false;

            if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
			{
			    Requires2PhaseCheckIn = true;
			}

            string list = string.Empty;
            try
            {
                if (CustomWebPartPropertyBag.Contains("ppView"))
                {
                    ListViewWebPart lvwp = (ListViewWebPart)WebPart;
                    {
                        // Unlike ApplyWebPartProperties, there is no refresh-and-retry here; a
                        // failed list lookup goes straight to the outer catch.
                        list = CustomWebPartPropertyBag["ListName"].ToString();

                        Brabefen.Replicator.Entities.ReplicatorListEntity rle = new Brabefen.Replicator.Entities.ReplicatorListEntity();
                        rle.SetSPList(Web, Web.GetSPWeb().Lists[list]);

                        //change webpart properties to reference the changed list and view
                        lvwp.ListName = rle.EntityId.ToString("B").ToUpper();
                        lvwp.WebId = Web.GetSPWeb().ID;
                        // Here ViewGuid takes StorageKey without the non-empty check used in
                        // ApplyWebPartProperties.
                        lvwp.ViewGuid = lvwp.StorageKey.ToString();

                        try
                        {
                            lvwp.DetailLink = rle.GetSPList().DefaultViewUrl;
                        }
                        catch { }


                        string folderName = CustomWebPartPropertyBag["FolderName"].ToString();
                        // FileName must be present, or ToString throws and the outer catch rewraps
                        // the error.
                        string fileName = CustomWebPartPropertyBag["FileName"].ToString();

                        #region update view
                        if (CustomWebPartPropertyBag.Contains("ppView"))
                        {
                            Brabefen.Replicator.Entities.LookAndFeel.ViewEntity view = (Brabefen.Replicator.Entities.LookAndFeel.ViewEntity)CustomWebPartPropertyBag["ppView"];
                            Brabefen.Replicator.Entities.LookAndFeel.ViewEntity existingView = null;
                            SPView sView = null;
                            try
                            {
                            // The existing view is found by StorageKey when the part has one,
                            // otherwise by file name. Any exception during the search is
                            // swallowed, which leaves sView null and skips the update.
                            if (lvwp.StorageKey != Guid.Empty)
                                sView = rle.GetViews()[lvwp.StorageKey];
                            else if (fileName != null && fileName.Length > 0)
                            {
                                // Only the text after the last colon is kept, so x:AllItems.aspx
                                // becomes AllItems.aspx. The first view, in collection order,
                                // whose server-relative URL contains that text (ignoring case) is
                                // chosen.
                                if (fileName.Contains(":"))
                                {
                                    string[] arr = fileName.Split(':');
                                    fileName = arr[arr.Length - 1];
                                }
                                foreach (SPView v in rle.GetViews())
                                {
                                    if (v.ServerRelativeUrl.ToLower().Contains(fileName.ToLower()))
                                    {
                                        sView = v;
                                        break;
                                    }
                                }
                            }
                            }
                            catch { }

                            if (sView != null)
                            {
                                existingView = new Brabefen.Replicator.Entities.LookAndFeel.ViewEntity();
                                existingView.SetSPView(rle,sView);
                            }

                            if (existingView != null)
                            {
                                Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations viewOps = null;
                                if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion != Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
			                    {
			                         System.Reflection.Assembly assembly = Brabefen.Replicator.Utilities.WSSVersionHelper.GetAssembly();
                                     // Unlike PersistPartProperties, the reflected ViewOperations
                                     // here receives OperationHost as its constructor argument.
                                     viewOps = (Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations)assembly.CreateInstance("Brabefen.Replicator.WSS40.EntityOperations.SOM.LookAndFeel.ViewOperations", true, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new Object[]{OperationHost}, null, null);
			                    }
			                    else
			                    { 
			                        viewOps = new Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations(OperationHost);
			                    }

                                // The stored entity is passed as both of the first two arguments,
                                // with the found view as the existing entity; the three boolean
                                // flags are fixed.
                                viewOps.UpdateEntity(view, view, existingView, false, true, false);
                            }
                        }
                        #endregion

                        // check and see if title URL is set
                        if (CustomWebPartPropertyBag.Contains("ppTitleUrl"))
                        {
                            try
                            {
                                Brabefen.Replicator.Entities.SPUrlEntity urlEntity = (Brabefen.Replicator.Entities.SPUrlEntity)CustomWebPartPropertyBag["ppTitleUrl"];
                                urlEntity.ParentEntity = Web;
                                urlEntity.UpdateUrl();

                                lvwp.TitleUrl = urlEntity.ContextUrl;
                            }
                            catch { }
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                throw new Brabefen.Replicator.ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST", list, Web.Url), ex);
            }

            return Requires2PhaseCheckIn;
        }
    }

    /// <summary>
    /// Applies a toolbar type to a list view web part by invoking the non-public
    /// ApplyViewToListWebPart through reflection. It passes the part's braced upper-case storage
    /// key, its list name, its view GUID and the enum value as a uint.
    /// </summary>
    public static class ListViewWebPartHelper
    {
        internal static void SetToolbarType2(ListViewWebPart lvwp, SPLimitedWebPartManager limitedWebPartManager, ListViewWebPartToolbarType type)
        {
            string storageKeyString = lvwp.StorageKey.ToString("B").ToUpper();
            string listName = lvwp.ListName;
            string viewGuid = lvwp.ViewGuid;
            uint toolbarType = (uint)type;

            

            // SPLimitedWebPartManager doesn't expose a member holding its internal SPWebPartManager. But it uses it in every method,
            // so it should be safe to access it by reflection (it isn't optimized for speed but it doesn't matter).
            System.Reflection.PropertyInfo fieldInfo = typeof(SPLimitedWebPartManager).GetProperty("WebPartManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // The internal manager comes from the non-public WebPartManager property; it stays owned
            // by the limited manager.
            SPWebPartManager internalWebPartManager = (SPWebPartManager)fieldInfo.GetValue(limitedWebPartManager,null);
            {

                // This internal SPWebPartManager actually has an SPWebParts collection, which has an ApplyViewToListWebPart
                // method. But it is internal-only, that's why we use reflection here.
                System.Reflection.PropertyInfo internalWebPartCollectionInfo = typeof(SPWebPartManager).GetProperty("SPWebParts",     System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                SPWebPartCollection internalWebPartCollection = (SPWebPartCollection)internalWebPartCollectionInfo.GetValue(internalWebPartManager, null);
                
                // The method is chosen by exact signature: three strings, a uint, and a uint
                // passed by reference. GetMethod returns null when no such member exists.
                System.Reflection.MethodInfo methodInfo = typeof(SPWebPartCollection).GetMethod("ApplyViewToListWebPart", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new Type[] { typeof(string), typeof(string), typeof(string), typeof(uint), typeof(uint).MakeByRefType()  }, null);
                // parameters[4] stays null for the by-ref uint. After Invoke, the array holds
                // whatever the method wrote there, and this code does not read it.
                object[] parameters = new object[5];
                parameters[0] = storageKeyString;
                parameters[1] = listName;
                parameters[2] = viewGuid;
                parameters[3] = toolbarType;
                
                methodInfo.Invoke(internalWebPartCollection, parameters);
            }
        }
    }
}
