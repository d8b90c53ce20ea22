using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using System.Reflection;
using Lorvevex.Replicator.Utilities;
using Brabefen.EntityOperations;
using Brabefen.Replicator.Utilities;
using Brabefen.EntityOperations.SOM.Utilities;
using System.IO;
using Brabefen;
using Lorvevex.Replicator;
using Brabefen.EntityOperations.SOM.LookAndFeel;
using LAF = Brabefen.EntityOperations.SOM.LookAndFeel;
using ResourceText = Brabefen.Replicator.Utilities.ResourceText;

namespace Brabefen.EntityOperations.SOM
{
    /// <summary>
    /// Encapsulates CRUD operations, as well as fill operations, for SharePoint object model implementations of <see cref="PageLibraryItemEntity" />.
    /// </summary>
    public class PageLibraryItemOperations : ListItemOperations
    {
        private const string WIKI_PAGE_CONTENT_TYPE = "Wiki Page";
        private const string PUBLISHING_PAGE_LAYOUT_START = "<mso:PublishingPageLayout msdt:dt=\"string\">";
        private const string PUBLISHING_PAGE_LAYOUT_END = "</mso:PublishingPageLayout>";
        private const string PUBLISHING_PAGE_LAYOUT_RELATIVE_URL_START = "/_catalogs";

        /// <summary>
        /// Creates a new instance of <see cref="PageLibraryItemOperations" />.
        /// </summary>
        public PageLibraryItemOperations()
            : base()
        {

        }

        protected override List<string> CheckedOutUpdatedFields
        {
            get
            {
                // These fields hold the page body and are the ones listed for update while the
                // page is checked out.
                return new List<string>() { "Wiki Content", "Page Content" };
            }
        }

        /// <summary>
        /// Implements <see cref="IEntityFiller.FillEntity(IEntity, Enum, Enum)" />.  Populates <paramref name="Entity"/> with property values and summary data, sets a reference to the corresponding DOM object, and populates any ancillary objects attached to <paramref name="Entity"/> based on the values of <paramref name="FillLevel"/> and <paramref name="EntityCustomsegment"/>.
        /// </summary>
        /// <param name="Entity">An <see cref="IEntity" /> object to be filled.</param>
        /// <param name="FillLevel">An <see cref="Enum" /> representing the base level of properties to be used to populate <paramref name="Entity" />.</param>
        /// <param name="EntityCustomFillLevelFlag">An <see cref="Enum" /> representing the custom level of properties to be used to populate <paramref name="Entity" />.</param>
        public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
        {
            base.FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);

            PageLibraryItemEntity ListItem = (PageLibraryItemEntity)Entity;
            SPListItem DOMListItem = ListItem.GetSPListItem();
            bool IsWiki = false;
            if (DOMListItem != null)
            {
                // A page is treated as wiki when the library's best-match content type for "Wiki
                // Page" equals the item's content type id, or, failing that, when the item has the
                // built-in wiki field.
                if (DOMListItem.ParentList.ContentTypes[WIKI_PAGE_CONTENT_TYPE] != null)
                {
                    if (DOMListItem[SPBuiltInFieldId.ContentTypeId].ToString().Equals(DOMListItem.ParentList.ContentTypes.BestMatch(DOMListItem.ParentList.ContentTypes[WIKI_PAGE_CONTENT_TYPE].Id).ToString()))
                    {
                        IsWiki = true;
                    }
                }
                if (!IsWiki)
                {
                    try
                    {
                        // Looking up a field that does not exist throws ArgumentException, which
                        // here just means the item is not a wiki page.
                        if (DOMListItem.Fields[SPBuiltInFieldId.WikiField]!=null)
                        {
                            IsWiki = true;
                        }
                    }
                    catch (ArgumentException)
                    { }
                }

                bool getWebparts = true;
                // Web parts are read only when file contents are requested and feature 14 is
                // licensed; a settings value of "FALSE" for IncludeWebParts turns them off, and
                // any error reading that setting leaves them on.
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ListItemEntityFillLevel.WebParts) && OperationHost.IsFeatureLicensed(14))
                {
                    try
                    {
                        object PageUpdateSetting = null;
                        if ((OperationHost.TestSetting(false, "Lorvevex.Replicator.EventHandlers.ListItemEvent", Constants.SiteSettingsUpdateEventSettings.IncludeWebParts.ToString(), out PageUpdateSetting) && ((string)PageUpdateSetting).ToUpper() == "FALSE"))
                        {
                            getWebparts = false;
                        }
                    }
                    catch
                    { }

                    if (getWebparts)
                    {
                        WebPartPageEntity WebPartPage = new WebPartPageEntity();
                        // Web part scope 1 is used when reading the source page; the write side
                        // reuses whatever scope was captured here.
                        WebPartPage.SetWebPartPageFile(ListItem.ParentList.ParentWeb, DOMListItem.File, 1);
                        
                        WebPartPageOperations Op = WebPartPageOperations.Create(OperationHost);
                        WebPartPageOperations.WebPartPageEntityFillLevel FillFlags = WebPartPageOperations.WebPartPageEntityFillLevel.Metadata | WebPartPageOperations.WebPartPageEntityFillLevel.WebParts | WebPartPageOperations.WebPartPageEntityFillLevel.WebPartConnections | WebPartPageOperations.WebPartPageEntityFillLevel.FileEntity;
                        Op.FillEntity(WebPartPage, EntityFillLevel.ChildContainers, FillFlags, string.Empty);

                        //update settings no check out, not as view
                        WebPartPage.CheckOutPage = false;
                        // The page is cleared before writing because page layouts already hold web
                        // parts inside their own wrappers, so properties are not set on each part.
                        WebPartPage.ClearPage = true;//page layouts are written with <webpart> wrappers no need to set web part properties
                        WebPartPage.IsPageView = false;
                        ListItem.WebPartPageFile = WebPartPage;
                    }
                }
            }

            ListItem.IsWiki = IsWiki;
        }

        /// <summary>
        /// Implements <see cref="IEntityWriter.UpdateEntity(IEntity, IEntity, IEntity, bool)" />.  Updates <paramref name="TargetEntity" /> to match <paramref name="NewEntity" /> based on the properties provided by <paramref name="OldEntity" />.
        /// </summary>
        /// <param name="OldEntity">An <see cref="IEntity" /> representing the previous state of the source entity.</param>
        /// <param name="NewEntity">An <see cref="IEntity" /> representing the current state of the source entity.</param>
        /// <param name="TargetEntity">An <see cref="IEntity" /> representing the target entity to be updated.  This object must be of an applicable domain.</param>
        /// <param name="IsNew">True if TargetEntity is a fresh instance with no curent state values.</param>
        public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
        {
            PageLibraryItemEntity NewListItem = (PageLibraryItemEntity)NewEntity;
            PageLibraryItemEntity TargetListItem = (PageLibraryItemEntity)TargetEntity;

            TargetEntity = base.UpdateEntity(OldEntity, NewEntity, TargetEntity, IsNew);
            // The web part copy is gated on the same licensed feature as the fill, so an
            // unlicensed host ignores any captured web parts.
            if (OperationHost.IsFeatureLicensed(14))
            {
                WebPartPageEntity WebParts = NewListItem.WebPartPageFile;
                if (WebParts != null)
                {
                    SPListItem DOMListItem = TargetListItem.GetSPListItem();
                    Type ConnType = Assembly.Load("Lorvevex.Replicator").GetType("Brabefen.Connections.SOM.Connection");
                    IReplicatorEvent EventHost = null;
                    if (ConnType != null)
                    {
                        MethodInfo mi = ConnType.GetMethod("GetReplicatorEventForEventID", new[] { typeof(int) });
                        if (mi!= null)
                        {
                            // Event 9030 is resolved by reflection on the connection; if the type
                            // or method cannot be found, EventHost stays null and the next call on
                            // it throws.
                            EventHost = (IReplicatorEvent)mi.Invoke(OperationHost.Connection, new object[] { 9030 });
                        }
                    }
                    Version NewListItemOriginPlatformVersion = null;
                    if (!string.IsNullOrEmpty(NewListItem.OriginPlatformVersion))
                    {
                        NewListItemOriginPlatformVersion = new Version(NewListItem.OriginPlatformVersion);
                    }
                    else
                    {
                        // Items with no origin version are treated as coming from major version
                        // 12, the behaviour before multiple source platforms were recorded.
                        NewListItemOriginPlatformVersion = new Version(12, 0);
                    }

                    EventHost.TestIfEventIsApplicable(NewListItemOriginPlatformVersion);

                    object SettingVar;
                    // Both settings are read into the same variable and the values are not used
                    // afterwards in this method.
                    OperationHost.TestSetting(false, "Lorvevex.PresentationPublisher.EventHandlers.WebPartPageUpdateEvent", Constants.WebPartEventSettings.ProcessUnSupportedWebParts.ToString(), out SettingVar);
                    OperationHost.TestSetting(false, "Lorvevex.PresentationPublisher.EventHandlers.WebPartPageUpdateEvent", Constants.WebPartEventSettings.TreatUnSupportedAsErrors.ToString(), out SettingVar);

                    //check out file if required
                    bool OldFileWasCheckedOut = false;
                    // Libraries that force check-out need the file checked out before web parts
                    // can be written; only a check-out made here is checked back in, so a file
                    // already checked out by someone stays that way.
                    if (DOMListItem.ParentList.ForceCheckout && DOMListItem.File.CheckOutStatus == SPFile.SPCheckOutStatus.None)
                    {
                        DOMListItem.File.CheckOut();
                        OldFileWasCheckedOut = true;
                    }
                     
                    SPFile OldPageFile = DOMListItem.File;
                    WebPartPageEntity OldWebPartsEntity = new WebPartPageEntity();
                    OldWebPartsEntity.SetWebPartPageFile(TargetListItem.ParentList.ParentWeb, OldPageFile, WebParts.WebPartScope);
                    OldWebPartsEntity.IsPageView = WebParts.IsPageView;
                    Brabefen.EntityOperations.SOM.LookAndFeel.WebPartPageOperations WebPartsOperation = Brabefen.EntityOperations.SOM.LookAndFeel.WebPartPageOperations.Create(this.OperationHost);
                    // The new web part page is passed as both old and new state, so the target
                    // page is brought to match it in full rather than by difference.
                    WebPartsOperation.UpdateEntity(WebParts, WebParts, OldWebPartsEntity, false);

                    //return to original check out state
                    if (OldFileWasCheckedOut)
                    {
                        // The check-in is skipped if the web part update throws, which would leave
                        // the file checked out.
                        DOMListItem.File.CheckIn("");
                    }                    
                } //WebParts != null
            }
            return TargetListItem;
        }

        protected override void updateItemAttachments(ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity ListItem, bool IsNew)
        {
            PageLibraryItemEntity MyListItemEntity = (PageLibraryItemEntity)NewListItemEntity;
            Version NewListItemOriginPlatformVersion = null;
            if (!string.IsNullOrEmpty(NewListItemEntity.OriginPlatformVersion))
            {
                NewListItemOriginPlatformVersion = new Version(NewListItemEntity.OriginPlatformVersion);
            }
            else
            {
                NewListItemOriginPlatformVersion = new Version(12, 0);
            }

            //can only write wiki page to a server of the same major version
            NewListItemEntity.NotOkToUpdateFile = ((MyListItemEntity.IsWiki.HasValue?MyListItemEntity.IsWiki.Value:false) && (!WSSVersionHelper.SharePointVersionNumber.Major.Equals(NewListItemOriginPlatformVersion.Major)));
            base.updateItemAttachments(NewListItemEntity, ListItem, IsNew);
        }

        protected override ReplicatorListItemEntity addFileToDocLib(ReplicatorListEntity ParentList, ReplicatorListItemEntity OldListItemEntity, ReplicatorListItemEntity NewListItemEntity)
        {
            // The destination folder, and any missing parents when allowed, must exist before the
            // file is added to it.
            createFolder(ParentList.ParentWeb, OldListItemEntity, NewListItemEntity.FolderPath, ParentList, createMissingParentFolders, false);
            string folderLocation = ParentList.GetSPList().RootFolder.ServerRelativeUrl + "/" + NewListItemEntity.FolderPath;
            // A trailing slash is ensured so the file name can be appended directly; an empty
            // folder path yields the library root followed by "/".
            if (!folderLocation.EndsWith("/"))
                folderLocation += "/";

            string fileName = folderLocation + NewListItemEntity.Attachments[0].EntityName;
            bool fileAdded = false;
            
            Version NewListItemOriginPlatformVersion = null;
            if (!string.IsNullOrEmpty(NewListItemEntity.OriginPlatformVersion))
            {
                NewListItemOriginPlatformVersion = new Version(NewListItemEntity.OriginPlatformVersion);
            }
            else
            {
                //backwards compatability for version previous to support of multiple dependent platforms
                NewListItemOriginPlatformVersion = new Version(12, 0);
            }

            ReplicatorListItemEntity CreatedItemEntity = null;

            //can only write wiki page to a server of the same major version
            PageLibraryItemEntity MyListItemEntity = (PageLibraryItemEntity)NewListItemEntity;
            // The wiki path is taken only when the major versions match; otherwise the page falls
            // through to the normal file copy below.
            if (!((MyListItemEntity.IsWiki.HasValue?MyListItemEntity.IsWiki.Value:false) && (!WSSVersionHelper.SharePointVersionNumber.Major.Equals(NewListItemOriginPlatformVersion.Major))))
            {
                // Only items whose content type name is exactly "Wiki Page" are created as wiki
                // page files, because a wiki folder has no page layout and only its child pages
                // do.
                if (MyListItemEntity.ContentTypeName == WIKI_PAGE_CONTENT_TYPE)   //wiki folder has no page layout, only child aspx pages do
                {
                    //add wiki page as a file aspx
                    SPFile newFile = ParentList.GetSPList().RootFolder.Files.Add(fileName, SPTemplateFileType.WikiPage);
                    CreatedItemEntity = createEntity(OldListItemEntity);
                    CreatedItemEntity.SetSPListItem(ParentList, newFile.Item);
                    fileAdded = true;
                }
            }
            // Any page not created as a wiki page, including wiki pages blocked by a version
            // mismatch, is copied as an ordinary document.
            if (!fileAdded)
            {
                CreatedItemEntity = base.addFileToDocLib(ParentList, OldListItemEntity, NewListItemEntity);
            }
            
            return CreatedItemEntity;
        }

        /// <summary>
        /// Relinks the page layout association for wiki and other pages.  The item must be Either checked out or have check out enabled on the list.
        /// </summary>
        /// <param name="Item">The item that will have its Page layout association updated, and after the method is called will reflect updates.</param>
        internal void relinkPageLayout(ref SPListItem Item)
        {
            SPDocumentLibrary ParentDocLib = (SPDocumentLibrary)Item.ParentList;

            // Only .aspx files can hold a page layout reference; other files and empty contents
            // are left untouched.
            if (Item.File.Url.ToUpper().EndsWith(".ASPX"))
            {
                string FileContents = Lorvevex.Replicator.Utilities.FileHelpers.GetFileContentsAsString(Item.File, ".ASPX");
                if (FileContents != null && FileContents.Length > 0)
                {
                    try
                    {
                        SPFile newFile = Item.File;
                        SPWeb DestWeb = Item.Web;
                        string  DbPageLayoutRelativeURL = string.Empty;
                        bool urlChanged = replacePageLayoutUrl(ref FileContents, DestWeb.Site, ref DbPageLayoutRelativeURL);
                        if (urlChanged && !string.IsNullOrEmpty(DbPageLayoutRelativeURL))
                        {
                            // The PublishingPageLayout property is set to the rebuilt URL and
                            // saved with SystemUpdate, so the edit does not change the modified-by
                            // or version values.
                            Item.Properties["PublishingPageLayout"] = DbPageLayoutRelativeURL;
                            Item.SystemUpdate();
                        }
                        if (Lorvevex.Replicator.Utilities.FileHelpers.UpdateAssemblyReferences(ref FileContents, false, ref newFile) || urlChanged)
                        {
                            // The item is reloaded by id after any change to file or properties,
                            // so the caller's reference shows the saved state.
                            SPListItem ListItem = Item.ParentList.GetItemById(Item.ID);
                            Item = ListItem;

                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while relinking is wrapped in a ReplicatorException with a
                        // localized message, keeping the original exception as the inner one.
                        throw new ReplicatorException(ResourceText.GetString("UNABLE_RELINK_PAGE_LAYOUT_URL"), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Corrects the PageLayout property for a publishing page layout page that is derived from an existing page layouts on a site.  This function
        /// returns true if a change was made to item to correct the layout.
        /// </summary>
        /// <param name="PageLayoutContents">The contents of the aspx file to be replicated as char string.  Used to get the PageLayoutUrl.</param>
        /// <param name="DestinationSite">The site for the SPWeb, used to check the layout url is not the same as the destination site.</param>
        /// <param name="DbPageLayoutRelativeUrl">Database url to be replaced with Http site collection masterpagegallery/_catalogs/PageLayout.aspx</param>
        /// <returns></returns>
        private bool replacePageLayoutUrl(ref string PageLayoutContents, SPSite DestinationSite, ref string DbPageLayoutRelativeUrl)
        {
            bool IsUpdated = false;
            try
            {
                int PageLayoutStartIdx = 0, PageLayoutEndIdx = 0;
                string PageLayoutUrl = string.Empty;
                string DestinationWebHttp = DestinationSite.Url;
                string PageLayoutPath = string.Empty;
                //check if need to update page layout
                PageLayoutStartIdx = PageLayoutContents.IndexOf(PUBLISHING_PAGE_LAYOUT_START);
                PageLayoutEndIdx = PageLayoutContents.IndexOf(PUBLISHING_PAGE_LAYOUT_END);
                // Both markers must be found past position zero; a property block at the very
                // start of the file, or a missing end marker, leaves the contents unchanged and
                // the method returns false.
                if (PageLayoutStartIdx > 0 && PageLayoutEndIdx > 0)
                {
                    PageLayoutUrl = PageLayoutContents.Substring(PageLayoutStartIdx + PUBLISHING_PAGE_LAYOUT_START.Length, (PageLayoutEndIdx - PageLayoutStartIdx) - PUBLISHING_PAGE_LAYOUT_START.Length);
                    //check if http web site path has changed
                    if (!PageLayoutUrl.Contains(DestinationWebHttp)) // site.weburl
                    {
                        IsUpdated = true;
                    }
                }
                // Any exception while parsing is swallowed, so the caller only sees whether a
                // difference from the destination URL was detected.
                if (IsUpdated)
                {
                    int ListItemPathIdx = PageLayoutUrl.IndexOf(PUBLISHING_PAGE_LAYOUT_RELATIVE_URL_START);
                    // The layout path is kept from "/_catalogs" onward so it can be re-rooted on
                    // the destination site; a URL without that segment stays marked as updated but
                    // nothing is replaced.
                    if (ListItemPathIdx > 0)
                    {
                        PageLayoutPath = PageLayoutUrl.Substring(ListItemPathIdx, PageLayoutUrl.Length - ListItemPathIdx);
                        int PublishingUrlIdx = 0;
                        PublishingUrlIdx = PageLayoutPath.IndexOf(',');
                        if (PublishingUrlIdx > 0)
                        {
                            // A root site collection has the server relative URL "/", so it is not
                            // prefixed, which avoids a double slash such as "//_catalogs/...".
                            if (DestinationSite.ServerRelativeUrl.Length > 1)
                                DbPageLayoutRelativeUrl = DestinationSite.ServerRelativeUrl + PageLayoutPath.Substring(0, PublishingUrlIdx);
                            else
                                DbPageLayoutRelativeUrl = PageLayoutPath.Substring(0, PublishingUrlIdx);
                        }
                        // This assignment always replaces the value set in the comma branch above,
                        // so the caller receives the destination site URL joined to the full
                        // layout path, including any text after the comma.
                        DbPageLayoutRelativeUrl = DestinationWebHttp + PageLayoutPath;
                        // Every occurrence of the old layout URL in the file text is replaced, not
                        // only the one inside the property block.
                        PageLayoutContents = PageLayoutContents.Replace(PageLayoutUrl, DbPageLayoutRelativeUrl);
                    }
                }

            }
            catch
            {
                //nothing changes from here ignore error, different than the command line, but the command line asks in advance.
            }
            return IsUpdated;
        }

    }
}
