/*
 * Replicates the web parts of a SharePoint web part page. FillEntity reads a source page into a
 * WebPartPageEntity: its path, a wiki flag, its web parts sorted by zone, its connections and its
 * file entity. FindEntity locates the matching page on a target web, and UpdateEntity rewrites
 * that page by clearing its parts, adding the captured ones, publishing it and reconnecting the
 * parts. Each helper opens its own SPLimitedWebPartManager and disposes it together with its Web.
 * Parts that only load inside a web request get an HttpContext built by setHTTPContext, which sets
 * _isContextNull; the finally blocks test that flag before setting HttpContext.Current back to
 * null.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Brabefen;
using Brabefen.Entities;
using Brabefen.Entities.SOM;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;

using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;

using System.Reflection;

using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

using System.IO;
using System.Web;

using FieldTypes = Microsoft.SharePoint.SPFieldType;

using Constants = Brabefen.EntityOperations.SOM.Constants;

namespace Brabefen.EntityOperations.SOM.LookAndFeel {

    /// <summary>
    /// Handles web part pages for the operation host. It reads pages, finds them and updates their
    /// parts, and it locks and queues their events. Instances are obtained through Create, which
    /// picks the implementation for the running SharePoint version. CreateEntity and DeleteEntity
    /// throw NotSupportedException.
    /// </summary>
    public class WebPartPageOperations : OperationBase {

        #region Constants

        /// <summary>
        /// A page counts as a wiki page when its list item has this field and the field's value is
        /// non-null and non-empty. The flag is set in FillEntity's Metadata step.
        /// </summary>
        internal const string WIKI_FIELD_FIELD_NAME = "WikiField";
        /// <summary>
        /// Compared against a web part's runtime type name, with both sides upper-cased, to find
        /// parts that SharePoint returned in place of a part it could not load.
        /// </summary>
        private const string MICROSOFT_SHAREPOINT_WEBPARTPAGES_ERRORWEBPART_TYPE_NAME = "Microsoft.SharePoint.WebPartPages.ErrorWebPart";

        /// <summary>
        /// FindEntity tries inbound list remapping only when the directory name contains "Lists" or
        /// "Forms". This is a plain substring test, so a folder named "MyListsArchive" also
        /// qualifies.
        /// </summary>
        private const string LISTS_DIR_NAME = "Lists";
        private const string FORMS_DIR_NAME = "Forms";

        /// <summary>
        /// FillEntity compares this with SPException.ErrorCode. An SPException with this code while
        /// the web part manager is being opened is swallowed, and the page is then filled without
        /// web parts, connections or file entity. Any other code is rethrown.
        /// </summary>
        private const int APPLICATION_EXCEPTION = unchecked((int)0x80131600);

        #endregion

        #region Enums

        /// <summary>
        /// Flags passed as EntityCustomFillLevelFlag to choose which sections FillEntity fills.
        /// Each section is guarded by TestFillContents with one of these values: Metadata for the
        /// wiki check, WebParts for the ordered part list, WebPartConnections and FileEntity for
        /// their entities. The values are powers of two, so they combine; for example, Metadata |
        /// WebParts = 6.
        /// </summary>
        [FlagsAttribute]
        public enum WebPartPageEntityFillLevel {
            None = 0,
            Full = 1,
            Metadata = 2,
            WebParts = 4,
            WebPartConnections = 8,
            FileEntity = 16
        }

        #endregion

        #region Fields

        /// <summary>
        /// Set to true by setHTTPContext when it builds an HttpContext because none existed. Every
        /// cleanup block requires this flag before it nulls HttpContext.Current. The field is
        /// marked NonSerialized, so it is left out when the object is serialized.
        /// </summary>
        [NonSerialized]
        private bool _isContextNull;
        /// <summary>
        /// Full type names matched with a case-insensitive Contains against each part's type name
        /// in persistAllWebParts. A match sets RequiresHTTPContext on the captured entity, so
        /// addAllWebParts builds an HttpContext before adding that part on the target.
        /// </summary>
        private string[] _webPartsRequiringContext = new string[] { "Microsoft.Office.Server.WebAnalytics.Reporting.WhatsPopularWebPart", "Microsoft.SharePoint.Portal.WebControls.KPIListWebPart", "Microsoft.Office.Server.WebControls.ChartWebPart" };

        #endregion

        #region Static Methods

        /// <summary>
        /// Chooses the implementation by SharePoint major version. WSS30 loads a type with this
        /// class's own full name from the connections assembly, and every other version loads the
        /// WSS40 subclass from the WSS40 assembly. The args array is handed to CreateInstance
        /// unchanged. A null result is returned as null; an object of another type makes the cast
        /// throw InvalidCastException.
        /// </summary>
        public static WebPartPageOperations Create(params object[] args) {
            WebPartPageOperations webPartPageOperations = null;
            if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30) {
                webPartPageOperations = (WebPartPageOperations)Brabefen.Replicator.Utilities.WSSVersionHelper.CreateInstance("Brabefen.EntityOperations.SOM.LookAndFeel.WebPartPageOperations", "Brabefen.Connections.SOM", args);
            }
            else {
                webPartPageOperations = (WebPartPageOperations)Brabefen.Replicator.Utilities.WSSVersionHelper.CreateInstance("Brabefen.Replicator.WSS40.EntityOperations.SOM.LookAndFeel.WebPartPageOperations", "Brabefen.Replicator.WSS40", args);
            }

            return webPartPageOperations;
        }

        #endregion

        #region Constructors

        public WebPartPageOperations() { }

        /// <summary>
        /// Used by subclasses and by CreateInstance; it passes the host to OperationBase, which
        /// exposes it as OperationHost.
        /// </summary>
        protected WebPartPageOperations(Brabefen.Connections.IEntityOperationHost OperationHost)
            : base(OperationHost) { }

        #endregion

        #region FillEntity

        /// <summary>
        /// Fills a WebPartPageEntity from the page. First it derives DirName and FileName from
        /// AdditionalData, written as "dir:file" or "file". Then, only when TestFillContents allows
        /// content, it reads the wiki flag, the web parts, the connections and the file entity
        /// through one web part manager. The fill levels are stored on the entity before any work,
        /// so they stay recorded even if a later step throws.
        /// </summary>
        public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, String AdditionalData) {
            Entity.FillLevel = FillLevel;
            Entity.ContentFillLevel = EntityCustomFillLevelFlag;

            WebPartPageEntity WebPartPageEntity = (WebPartPageEntity)Entity;
            ReplicatorWebEntity RepWeb = WebPartPageEntity.ParentWeb;

            // Set up file path
            if (!String.IsNullOrEmpty(AdditionalData)) {
                // With more than one ':' only the first two pieces are used. For example, "a:b:c"
                // gives DirName "a" and FileName "b".
                String[] data = AdditionalData.Split(':');
                if (data.Length > 1) {
                    WebPartPageEntity.DirName = data[0];
                    WebPartPageEntity.FileName = data[1];
                }
                else {
                    WebPartPageEntity.FileName = AdditionalData;
                    WebPartPageEntity.DirName = String.Empty;
                }

                String DestinationWebUrl = RepWeb.GetSPWeb().ServerRelativeUrl;

                // The prefix stripping and outbound remapping are skipped for a root web, whose
                // ServerRelativeUrl "/" has length 1. For example, with web "/sites/team" and
                // DirName "sites/team/Pages", the prefix "sites/team/" is removed and leaves
                // "Pages", which is then remapped.
                if (!String.IsNullOrEmpty(WebPartPageEntity.DirName) && DestinationWebUrl.Length > 1) {
                    if (DestinationWebUrl[0] == '/') {
                        DestinationWebUrl = DestinationWebUrl.Substring(1, DestinationWebUrl.Length - 1);
                    }

                    String tempDestinationWebUrl = DestinationWebUrl + "/";
                    int tempDestinationWebUrLIndex = WebPartPageEntity.DirName.IndexOf(tempDestinationWebUrl);

                    // When DirName lies outside this web it keeps its path, and only a leading '/'
                    // is removed below.
                    if (WebPartPageEntity.DirName.StartsWith(tempDestinationWebUrl)) {
                        WebPartPageEntity.DirName = WebPartPageEntity.DirName.Substring(tempDestinationWebUrl.Length, WebPartPageEntity.DirName.Length - tempDestinationWebUrl.Length);
                    }

                    if (!String.IsNullOrEmpty(WebPartPageEntity.DirName) && WebPartPageEntity.DirName[0] == '/') {
                        WebPartPageEntity.DirName = WebPartPageEntity.DirName.Substring(1, WebPartPageEntity.DirName.Length - 1);
                    }

                    WebPartPageEntity.DirName = ExtensionMethods.RemapURLForListRemappingOutbound(OperationHost, WebPartPageEntity.DirName);
                }
            }

            // WebRelativeUrl is set on every call, even without AdditionalData. FindEntity later
            // uses it to strip the web prefix from DirName on the target side.
            WebPartPageEntity.WebRelativeUrl = RepWeb.GetSPWeb().ServerRelativeUrl;

            // Set up WebParts contents

            if (TestFillContents(FillLevel)) {
                // GetWebPartPageFile must already return the page here. Its Url is traced and the
                // file is used for every step below.
                SPFile WebPartPageFile = WebPartPageEntity.GetWebPartPageFile();

                if (GeneralSettings.TraceInfo) {
                    GeneralSettings.TraceExecution("WebPartPageOperations-FillEntity", "WebPartPageOperations.FillEntity,WebPartPageFile=" + WebPartPageFile.Url);
                    GeneralSettings.TraceExecution("WebPartPageOperations-FillEntity", "WebPartPageOperations.FillEntity,WebUrl=" + RepWeb.GetSPWeb().Url);
                }

                //Try/catch block added to catch RootWebOnly file exceptions
                try {
                    RepWeb.GetSPWeb().AllowUnsafeUpdates = true;
                }
                catch { }

                // Files outside a list throw SPException from Item; this is treated as having no
                // item. IsWikiPage is only ever set to true here, never reset, so an entity reused
                // after a wiki fill keeps the flag.
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebPartPageEntityFillLevel.Metadata)) {
                    SPListItem wikiFileItem = null;

                    try {
                        wikiFileItem = WebPartPageFile.Item;
                    }
                    catch (SPException) {
                    }

                    if (wikiFileItem != null) {
                        if (wikiFileItem.Fields.ContainsField(WIKI_FIELD_FIELD_NAME)) {
                            // A null field value and an empty string both leave the page marked as
                            // not a wiki page.
                            if (!string.IsNullOrEmpty(wikiFileItem[WIKI_FIELD_FIELD_NAME] != null ? wikiFileItem[WIKI_FIELD_FIELD_NAME].ToString() : string.Empty)) {
                                WebPartPageEntity.IsWikiPage = true;
                            }
                        }
                    }
                }

                SPLimitedWebPartManager spDestLimitedWebPartManager = null;
                try {
                    try {
                        // When the file is checked out, the manager is opened from a web obtained
                        // as the checkout owner. The file is looked up again there by UniqueId, so
                        // the parts are read from that user's view of the file. The scope comes
                        // from the entity's WebPartScope, cast to PersonalizationScope.
                        if (WebPartPageFile.CheckedOutBy == null) {
                            spDestLimitedWebPartManager = WebPartPageFile.GetLimitedWebPartManager((PersonalizationScope)WebPartPageEntity.WebPartScope);
                        }
                        else {
                            spDestLimitedWebPartManager = RepWeb.GetSPWebAsUser(RepWeb.ParentSite, WebPartPageFile.CheckedOutBy).GetFile(WebPartPageFile.UniqueId).GetLimitedWebPartManager((PersonalizationScope)WebPartPageEntity.WebPartScope);
                        }
                    }
                    catch (SPException ex) {
                        if (ex.ErrorCode != APPLICATION_EXCEPTION) {
                            throw;
                        }
                    }

                    // Every section below needs the manager. If it stayed null because of the
                    // swallowed error code, the entity still gets the three page flags but no
                    // parts, connections or file entity.
                    if (spDestLimitedWebPartManager != null) {
                        if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebPartPageEntityFillLevel.WebParts)) {
                            String warningMessage = String.Empty;

                            // persistAllWebParts returns the parts already sorted by zone and zone
                            // index. UpdateEntity's addAllWebParts later adds them to the target
                            // in this order.
                            WebPartPageEntity.WebPartListOrdered = persistAllWebParts(spDestLimitedWebPartManager, WebPartPageEntity, ref warningMessage, WebPartPageEntity.IsWikiPage);
                            WebPartPageEntity.WarningMessages = warningMessage;
                        }

                        if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebPartPageEntityFillLevel.WebPartConnections)) {
                            WebPartConnectionsEntity connectionsEntity = new WebPartConnectionsEntity();
                            connectionsEntity.SetWebPartConnectionCollection(WebPartPageEntity, spDestLimitedWebPartManager.SPWebPartConnections);

                            // Connections are always filled with Contents | ChildContainers and
                            // Full, whatever levels the caller asked for.
                            WebPartConnectionsOperations.Create(OperationHost).FillEntity(connectionsEntity, (EntityFillLevel.Contents | EntityFillLevel.ChildContainers), ContentEntityFillLevel.Full, String.Empty);

                            WebPartPageEntity.WebPartConnections = connectionsEntity;
                        }

                        if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebPartPageEntityFillLevel.FileEntity)) {
                            FileEntity fileEntity = new FileEntity();
                            fileEntity.SetSPFile(WebPartPageEntity);

                            WebPartPageEntity.FileEntity = fileEntity;
                        }
                    }

                    // These flags are set whenever content was filled. UpdateEntity reads
                    // CheckOutPage to decide on checkout, publishing and undo, and ClearPage to
                    // remove existing parts first. IsPageView starts false so
                    // clearWebPartsFromPage works it out again on the target.
                    WebPartPageEntity.CheckOutPage = true;
                    WebPartPageEntity.ClearPage = true;
                    WebPartPageEntity.IsPageView = false;
                }
                finally {
                    // Disposing the manager's Web also releases the web opened as the checkout
                    // owner in the branch above.
                    if (spDestLimitedWebPartManager != null) {
                        if (spDestLimitedWebPartManager.Web != null)
                            spDestLimitedWebPartManager.Web.Dispose();
                        spDestLimitedWebPartManager.Dispose();
                    }
                }

                if (GeneralSettings.TraceInfo) {
                    GeneralSettings.TraceExecution("WebPartPageOperations-FillEntity", "End - WebPartPageOperations.FillEntity");
                }
            }
        }

        /// <summary>
        /// Builds the ordered list of WebPartEntity objects for the page. Each part is checked for
        /// an error placeholder and for a need for HttpContext, then kept only if it is supported
        /// or unsupported parts are allowed by setting. It is filled through WebPartOperations and
        /// finally sorted by ZoneId and ZoneIndex. The finally blocks clear any HttpContext built
        /// along the way, once per part and once at the end.
        /// </summary>
        private ArrayList persistAllWebParts(SPLimitedWebPartManager spDestLimitedWebPartManager, WebPartPageEntity WebPartPageEntity, ref String warningMessage, bool IsWikiPage) {
            SPFile spPageFile = WebPartPageEntity.GetWebPartPageFile();
            ReplicatorWebEntity RepWeb = WebPartPageEntity.ParentWeb;

            if (GeneralSettings.TraceInfo) {
                GeneralSettings.TraceExecution("WebPartPageOperations-FillEntity", "Start - WebPartPageOperations.persistAllWebParts");
                GeneralSettings.TraceExecution("WebPartPageOperations-FillEntity", "WebPartPageOperations.persistAllWebParts,PageURL=" + spPageFile.Url);
            }

            ArrayList webPartList = new ArrayList();

            try {
                SPLimitedWebPartCollection spWPCollection = spDestLimitedWebPartManager.WebParts;
                if (GeneralSettings.TraceInfo) {
                    GeneralSettings.TraceExecution("WebPartPageOperations-FillEntity", "WebPartPageOperations.persistAllWebParts,SPLimitedWebPartCollectionCount=" + spWPCollection.Count);
                }

                webPartList.Clear();

                List<SortedWebPartEntry> sortedWebParts = new List<SortedWebPartEntry>();

                for (int wpc = 0; wpc < spWPCollection.Count; wpc++) {
                    bool requiresHTTPContext = false;

                    System.Web.UI.WebControls.WebParts.WebPart webPart = spWPCollection[wpc];
                    // An error placeholder is loaded again through getSpecialWP at the same index
                    // with an HttpContext in place. The ?? keeps the placeholder when that reload
                    // yields nothing.
                    if (webPart.GetType().ToString().ToUpper().Equals(MICROSOFT_SHAREPOINT_WEBPARTPAGES_ERRORWEBPART_TYPE_NAME.ToUpper())) {
                        webPart = getSpecialWP(RepWeb, wpc, WebPartPageEntity) ?? webPart;

                        //webPart is still error web part
                        if (webPart.GetType().ToString().ToUpper().Equals(MICROSOFT_SHAREPOINT_WEBPARTPAGES_ERRORWEBPART_TYPE_NAME.ToUpper())) {
                            // Only parts that are still placeholders after the reload are flagged.
                            // Known context-dependent types are flagged in the else branch.
                            requiresHTTPContext = true;
                        }
                    }
                    else {
                        foreach (String webPartTypeIter in _webPartsRequiringContext) {
                            if (webPart.GetType().ToString().ToUpper().Contains(webPartTypeIter.ToUpper())) {
                                requiresHTTPContext = true;
                                break;
                            }
                        }
                    }

                    bool isSupportedWebPartControl = false;

                    try {
                        WebPartEntity wpRInfo = new WebPartEntity();
                        wpRInfo.SetWebPart(WebPartPageEntity, webPart, this.OperationHost);
                        wpRInfo.RequiresHTTPContext = requiresHTTPContext;

                        // The supported-part test is made through reflection on the host's
                        // connection type. If the type or its GetSupportedWebPart(String) method
                        // is missing, or it returns null, the part counts as unsupported.
                        // Assembly.Load throws when the assembly is absent, and nothing here
                        // catches that.
                        Type connectionType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Brabefen.Connections.SOM.Connection");
                        if (connectionType != null) {
                            MethodInfo getSupportedWebPart = connectionType.GetMethod("GetSupportedWebPart", new Type[] { typeof(String) });
                            if (getSupportedWebPart != null) {
                                Object result = getSupportedWebPart.Invoke(this.OperationHost.Connection, new Object[] { webPart.GetType().ToString() });
                                if (result != null) {
                                    isSupportedWebPartControl = ((ISupportedWebPart)result).Supported;
                                }
                            }
                        }

                        // The setting lets unsupported parts be captured as well; the same setting
                        // gates deletion in clearWebPartsFromPage.
                        bool processUnsupportedWebParts = this.OperationHost.TestSetting("Lorvevex.PresentationPublisher.EventHandlers.WebPartPageUpdateEvent", Constants.WebPartEventSettings.ProcessUnSupportedWebParts.ToString());

                        if (isSupportedWebPartControl || processUnsupportedWebParts) {
                            // Parts that are still error placeholders are never filled or listed,
                            // even when supported, so they are not carried to the target.
                            if (!webPart.GetType().ToString().ToUpper().Equals(MICROSOFT_SHAREPOINT_WEBPARTPAGES_ERRORWEBPART_TYPE_NAME.ToUpper())) {
                                try {
                                    // There is no catch, only a finally. An exception from the web
                                    // part fill runs the finally and then leaves both
                                    // persistAllWebParts and FillEntity, so the partly built list
                                    // is discarded.
                                    WebPartOperations.Create(OperationHost).FillEntity(wpRInfo, (EntityFillLevel.Contents | EntityFillLevel.ChildContainers), ContentEntityFillLevel.Full, String.Empty);
                                }
                                finally {
                                    if (GeneralSettings.TraceInfo) {
                                        GeneralSettings.TraceExecution("WebPartPageOperations-FillEntity", "WebPartPageOperations.persistAllWebParts, ADDING-" + wpRInfo.EntityName
                                            + "-" + wpRInfo.ZoneId + "-" + wpRInfo.ZoneIndex);
                                    }

                                    if (wpRInfo != null) {
                                        SortedWebPartEntry webPartOrdered = new SortedWebPartEntry();
                                        webPartOrdered.ZoneId = wpRInfo.ZoneId;
                                        webPartOrdered.ZoneIndex = wpRInfo.ZoneIndex;
                                        webPartOrdered.WebPart = wpRInfo;
                                        sortedWebParts.Add(webPartOrdered);
                                    }
                                }
                            }
                        }
                    }
                    finally {
                        // Clears a context built for this part, so the next part starts without
                        // one unless it needs its own.
                        if (HttpContext.Current != null && _isContextNull) {
                            HttpContext.Current = null;
                        }
                    }
                }

                // The sort relies on SortedWebPartEntry's own comparison, which receives ZoneId
                // and ZoneIndex. The returned list therefore follows page layout rather than
                // collection order.
                sortedWebParts.Sort();

                foreach (SortedWebPartEntry webPartOrdered in sortedWebParts) {
                    webPartList.Add(webPartOrdered.WebPart);
                }
            }
            finally {
                if (HttpContext.Current != null && _isContextNull) {
                    HttpContext.Current = null;
                }
            }

            if (GeneralSettings.TraceInfo) {
                GeneralSettings.TraceExecution("WebPartPageOperations-LoadState", "WebPartPageOperations.persistAllWebParts,webPartListCount=" + webPartList.Count);
                GeneralSettings.TraceExecution("WebPartPageOperations-LoadState", "End - WebPartPageOperations.persistAllWebParts");
            }

            return webPartList;
        }

        /// <summary>
        /// Opens a second manager on the page, using the file's parent web and Shared scope with an
        /// HttpContext in place, and returns the part at the same index. This assumes both managers
        /// list the parts in the same order. An index past the end, or any exception, gives null,
        /// and the caller then keeps the placeholder.
        /// </summary>
        private System.Web.UI.WebControls.WebParts.WebPart getSpecialWP(ReplicatorWebEntity RepWeb, int WebPartIndex, WebPartPageEntity WebPartPageEntity) {
            System.Web.UI.WebControls.WebParts.WebPart webPartToReturn = null;
            SPFile spPageFile = WebPartPageEntity.GetWebPartPageFile();
            SPLimitedWebPartManager spDestLimitedWebPartManager = null;
            SPWeb webToUse = spPageFile.ParentFolder.ParentWeb;

            try {
                setHTTPContext(webToUse);
                spDestLimitedWebPartManager = webToUse.GetLimitedWebPartManager(spPageFile.Url, PersonalizationScope.Shared);
                SPLimitedWebPartCollection spWPCollection = spDestLimitedWebPartManager.WebParts;
                if (spWPCollection.Count > WebPartIndex) {
                    webPartToReturn = spWPCollection[WebPartIndex];
                }
            }
            catch {
            }
            finally {
                if (spDestLimitedWebPartManager != null) {
                    if (spDestLimitedWebPartManager.Web != null)
                        spDestLimitedWebPartManager.Web.Dispose();
                    if (spDestLimitedWebPartManager != null)
                        spDestLimitedWebPartManager.Dispose();
                }
            }

            return webPartToReturn;
        }

        /// <summary>
        /// Builds an HttpContext only when none exists. The request has an empty file name, the
        /// web's URL and an empty query string, and the response writes to a StringWriter. The web
        /// is stored in Items under "HttpHandlerSPWeb" for code that reads the current web from the
        /// request items. Any failure is swallowed, and _isContextNull may already be true by then.
        /// </summary>
        private void setHTTPContext(SPWeb SPWeb) {
            try {
                if (HttpContext.Current == null) {
                    _isContextNull = true;

                    using (StringWriter sOut = new StringWriter()) {
                        HttpContext.Current = new HttpContext(new HttpRequest("", SPWeb.Url, ""), new HttpResponse(sOut));
                        HttpContext.Current.Items["HttpHandlerSPWeb"] = SPWeb;
                    }
                }
            }
            catch {
            }
        }

        #endregion

        #region UpdateEntity

        /// <summary>
        /// Creates an entity of the same runtime type as OldEntity, so a subclass of
        /// WebPartPageEntity stays a subclass. Activator.CreateInstance requires a public
        /// parameterless constructor.
        /// </summary>
        protected static WebPartPageEntity createEntity(WebPartPageEntity OldEntity) {
            return (WebPartPageEntity)Activator.CreateInstance(OldEntity.GetType());
        }

        /// <summary>
        /// Finds the target page. If the old entity still resolves to a file, that file is wrapped
        /// for RepWeb with the old entity's scope. Otherwise the page is looked up by DirName and
        /// FileName on RepWeb, and a plain WebPartPageEntity with the new entity's scope is
        /// returned, or null when the file does not exist.
        /// </summary>
        public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity) {
            WebPartPageEntity WebPartPageEntity = (WebPartPageEntity)OldEntity;
            WebPartPageEntity NewWebPartPageEntity = (WebPartPageEntity)NewEntity;
            WebPartPageEntity TargetWebPartPageEntity = null;
            ReplicatorWebEntity RepWeb = (ReplicatorWebEntity)ParentEntity;

            if (WebPartPageEntity.GetWebPartPageFile() != null) {
                TargetWebPartPageEntity = createEntity(WebPartPageEntity);

                TargetWebPartPageEntity.SetWebPartPageFile(RepWeb, WebPartPageEntity.GetWebPartPageFile(), WebPartPageEntity.WebPartScope);
            }

            if (TargetWebPartPageEntity == null) {
                SPFile pageFile = null;

                String webRelativeUrl = WebPartPageEntity.WebRelativeUrl;
                String tempDirName = String.Empty;

                if (!String.IsNullOrEmpty(WebPartPageEntity.DirName)) {
                    tempDirName = WebPartPageEntity.DirName;
                }

                //Fix for List to Folder remapping
                if (!String.IsNullOrEmpty(tempDirName)) {
                    // The inbound remap is used only when its result differs ignoring case. Errors
                    // from it are swallowed and the name stays unchanged. For example,
                    // "Lists/Docs/Forms" passes the substring test and may map to a remapped
                    // folder.
                    if (tempDirName.Contains(LISTS_DIR_NAME) || tempDirName.Contains(FORMS_DIR_NAME)) {
                        try {
                            string testRemapUrl = RepWeb.RemapURLForListRemappingInbound(tempDirName);
                            if (testRemapUrl.ToUpper() != tempDirName.ToUpper())
                                tempDirName = testRemapUrl;
                        }
                        catch {
                        }
                    }
                }

                // For example, "Pages" becomes "/Pages". An empty DirName becomes "/".
                if (!tempDirName.StartsWith("/")) {
                    tempDirName = "/" + tempDirName;
                }

                // Strips the web's server-relative URL from the front. For example, with
                // WebRelativeUrl "/sites/team", "/sites/team/Pages" becomes "/Pages". For a root
                // web "/", "/Pages" becomes "Pages". A null WebRelativeUrl makes StartsWith throw
                // ArgumentNullException.
                if (tempDirName.StartsWith(webRelativeUrl) && tempDirName.IndexOf(webRelativeUrl) == 0) {
                    tempDirName = tempDirName.Substring(webRelativeUrl.Length, tempDirName.Length - webRelativeUrl.Length);
                }

                // findExistingFile throws ReplicatorException when lookup fails, so that case
                // leaves FindEntity as an exception rather than a null result.
                pageFile = findExistingFile(RepWeb.GetSPWeb(), tempDirName, WebPartPageEntity.FileName);

                // SPWeb.GetFile returns an object even for a missing URL, so Exists decides
                // whether a target page was found.
                if (pageFile != null && pageFile.Exists) {
                    TargetWebPartPageEntity = new WebPartPageEntity();
                    TargetWebPartPageEntity.SetWebPartPageFile(RepWeb, pageFile, NewWebPartPageEntity.WebPartScope);
                    TargetWebPartPageEntity.DirName = tempDirName;
                }
            }

            return TargetWebPartPageEntity;
        }

        /// <summary>
        /// Turns a directory and file name into a web-relative URL and fetches the file. When
        /// DirName is the web's own URL, each path segment found in that URL has "segment/" removed
        /// from FileName. For example, DirName "/sites/team" and FileName "sites/team/default.aspx"
        /// give "default.aspx". Otherwise DirName + "/" + FileName is used; "/Pages" and
        /// "Home.aspx" give "Pages/Home.aspx" once leading slashes are stripped.
        /// </summary>
        public SPFile findExistingFile(SPWeb Web, string DirName, string FileName) {
            SPFile targetSPFile = null;

            try {
                String[] tempDirNameSplit = DirName.Split('/');

                String tempPageName = FileName;
                String tempDirName = DirName;

                if (!tempDirName.StartsWith("/")) {
                    tempDirName = "/" + tempDirName;
                }

                if (tempDirName.ToUpper() == Web.ServerRelativeUrl.ToUpper()) {
                    foreach (String dirIter in tempDirNameSplit) {
                        String tempDirNameIter = dirIter + "/";

                        // Empty segments, from a leading '/', are skipped because they become "/".
                        // Replace removes the segment anywhere in the file name, not only at its
                        // start.
                        if (tempDirNameIter != "/" && Web.ServerRelativeUrl.ToUpper().IndexOf(dirIter.ToUpper()) >= 0) {
                            tempPageName = tempPageName.Replace(tempDirNameIter, "");
                        }
                    }
                }
                else {
                    tempPageName = DirName + "/" + FileName;
                }

                // Removes every leading slash, but keeps a lone "/" so GetFile is never given an
                // empty string from this path.
                while (tempPageName.StartsWith("/") && tempPageName != "/") {
                    tempPageName = tempPageName.Substring(1, tempPageName.Length - 1);
                }

                targetSPFile = Web.GetFile(tempPageName);

                if (targetSPFile == null) {
                    throw new ReplicatorException(Utilities.ResourceText.GetString("ERR_WEB_FILE_NOT_FOUND") + FileName + " - " + Web.ServerRelativeUrl);
                }
            }
            catch (Exception e) {
                // Every failure, including the null check above, comes back as a
                // ReplicatorException whose text holds the file name, the web URL and the original
                // message. The original exception is not attached as an inner exception.
                throw new ReplicatorException(Utilities.ResourceText.GetString("ERR_WEB_FILE_NOT_FOUND") + FileName + " - " + Web.ServerRelativeUrl + Environment.NewLine + "ERROR:" + e.Message);
            }

            return targetSPFile;
        }

        /// <summary>  
        ///  Updates web part page in SharePoint (used for renames)
        /// </summary>     
        public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, Boolean IsNew) {
            // Works in this order: reload the target file and its list item, check it out if the
            // list forces checkout, clear existing connections and parts, add the captured parts,
            // publish, restore connections, then remove duplicate part IDs. A failure anywhere in
            // the main block undoes the checkout and rethrows. After the block, validatePage
            // reopens the page.
            WebPartPageEntity oldWebPartPageEntity = (WebPartPageEntity)OldEntity;
            WebPartPageEntity newWebPartPageEntity = (WebPartPageEntity)NewEntity;
            WebPartPageEntity targetWebPartPageEntity = (WebPartPageEntity)TargetEntity;

            SPFile spWebPartPageFile = targetWebPartPageEntity.GetWebPartPageFile();

            ReplicatorListItemEntity spExpressionWPPageListItemEntity = null;

            // The source's file entity, when present, is given to CheckOut alongside the target's
            // list item entity.
            if (newWebPartPageEntity.FileEntity != null) {
                spExpressionWPPageListItemEntity = newWebPartPageEntity.FileEntity;
            }

            ReplicatorListItemEntity pageListItemEntity = null;

            SPListItem wikiFileItem = null;

            // Despite the variable name, any list item of the file is used here, not only wiki
            // items. Files outside a list leave pageListItemEntity null, which turns off checkout,
            // publishing and undo.
            try {
                wikiFileItem = targetWebPartPageEntity.GetWebPartPageFile().Item;
            }
            catch (SPException) {
            }

            if (wikiFileItem != null) {
                pageListItemEntity = new ReplicatorListItemEntity();
                ReplicatorListEntity listEntity = new ReplicatorListEntity();
                // The list is fetched again by ID from the target web's Lists, so the list entity
                // is bound to the target web's own SPWeb.
                listEntity.SetSPList(targetWebPartPageEntity.ParentWeb, targetWebPartPageEntity.ParentWeb.GetSPWeb().Lists[wikiFileItem.ParentList.ID]);
                pageListItemEntity.SetSPListItem(listEntity, wikiFileItem);
            }


            FileOperations fileOperations = new FileOperations(OperationHost);

            if (GeneralSettings.TraceInfo) {
                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "Start - WebPartPageOperations.UpdateEntity");
                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "targetWebPartPageEntity.ParentWeb=" + targetWebPartPageEntity.ParentWeb.ServerRelativeUrl);
                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "targetWebPartPageFile=" + spWebPartPageFile.Url);
            }

            bool md5Used = false;

            // After the parent web is refreshed, the file is fetched again by UniqueId, so the
            // later steps work on a current SPFile rather than the one read before the refresh.
            targetWebPartPageEntity.ParentWeb.Refresh();

            SPLimitedWebPartManager spDestLimitedWebPartManager = null;

            try {
                spWebPartPageFile = targetWebPartPageEntity.ParentWeb.GetSPWeb().GetFile(spWebPartPageFile.UniqueId);
                try {
                    spWebPartPageFile.Item.ParentList.ParentWeb.AllowUnsafeUpdates = true;
                }
                catch { }

                // Checkout happens only when requested, when the file has a list item, when the
                // list forces checkout and when the file is not yet checked out. Errors are
                // swallowed, so the update continues on the file as it is. After a checkout the
                // file reference switches to the item's File.
                if (newWebPartPageEntity.CheckOutPage) {
                    try {
                        if (pageListItemEntity != null) {
                            SPListItem destPageListItem = pageListItemEntity.GetSPListItem();
                            if (destPageListItem != null && destPageListItem.ParentList.ForceCheckout && destPageListItem.File.CheckOutStatus == SPFile.SPCheckOutStatus.None) {
                                if (GeneralSettings.TraceInfo) {
                                    GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "Start - WebPartPageOperations.UpdateEntity - FileOperations.CheckOut");
                                }

                                fileOperations.CheckOut(spExpressionWPPageListItemEntity, pageListItemEntity, true);

                                spWebPartPageFile = destPageListItem.File;

                                if (GeneralSettings.TraceInfo) {
                                    GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "End - WebPartPageOperations.UpdateEntity - FileOperations.CheckOut");
                                }
                            }
                        }
                    }
                    catch {
                    }
                }

                String warningMessageOutBound = String.Empty;
                String errorMessages = String.Empty;

                spDestLimitedWebPartManager = spWebPartPageFile.GetLimitedWebPartManager((PersonalizationScope)newWebPartPageEntity.WebPartScope);

                // Existing connections are removed before any part is deleted or added. The
                // returned entity replaces the target; if the call fails, the old target is kept.
                if (newWebPartPageEntity.WebPartConnections != null) {
                    try {
                        targetWebPartPageEntity = (WebPartPageEntity)WebPartConnectionsOperations.Create(OperationHost).ClearAllConnectionsFromPage(newWebPartPageEntity, targetWebPartPageEntity);
                    }
                    catch {
                    }
                }

                // Collects the IDs of incoming parts and a zone index offset beyond them. For
                // example, incoming ZoneIndex values 0, 3 and 150 raise the offset from 100 to
                // 151. A kept part at index 2 then moves to 153, after every incoming position.
                if (newWebPartPageEntity.ClearPage) {
                    List<Guid> WebPartIdsToKeep = new List<Guid>();

                    int webPartwebPartZoneOrderOffset = 100;

                    foreach (WebPartEntity webPartEntityIter in newWebPartPageEntity.WebPartListOrdered) {
                        WebPartIdsToKeep.Add(webPartEntityIter.Id);
                        if (webPartEntityIter.ZoneIndex > webPartwebPartZoneOrderOffset) {
                            webPartwebPartZoneOrderOffset = webPartEntityIter.ZoneIndex + 1;
                        }
                    }

                    // clearWebPartsFromPage opens its own manager. This manager is reopened
                    // afterwards so that it sees the deletions.
                    clearWebPartsFromPage(targetWebPartPageEntity, WebPartIdsToKeep, webPartwebPartZoneOrderOffset);

                    disposeManager(spDestLimitedWebPartManager);
                    spDestLimitedWebPartManager = null;
                    spDestLimitedWebPartManager = spWebPartPageFile.GetLimitedWebPartManager((PersonalizationScope)newWebPartPageEntity.WebPartScope);

                    bool removeMessage = false;

                    // A second pass runs whenever parts remain, this time with an HttpContext in
                    // place. Its errors are swallowed. The manager is reopened after the attempt
                    // whether or not it removed anything.
                    if (spDestLimitedWebPartManager.WebParts.Count > 0) {
                        try {
                            try {
                                //If HttpContext is not set, if web parts have no context for some reason, the clearWebParts fails
                                setHTTPContext(targetWebPartPageEntity.ParentWeb.GetSPWeb());

                                clearWebPartsFromPage(targetWebPartPageEntity, WebPartIdsToKeep, webPartwebPartZoneOrderOffset);
                            }
                            catch {
                            }
                        }
                        finally {
                            try {
                                if (HttpContext.Current != null && _isContextNull) {
                                    HttpContext.Current = null;
                                }
                            }
                            catch { }
                        }
                        removeMessage = true;
                    }

                    if (removeMessage) {
                        disposeManager(spDestLimitedWebPartManager);
                        spDestLimitedWebPartManager = null;
                        spDestLimitedWebPartManager = spWebPartPageFile.GetLimitedWebPartManager((PersonalizationScope)newWebPartPageEntity.WebPartScope);
                    }
                }

                if (!String.IsNullOrEmpty(newWebPartPageEntity.WarningMessages)) {
                    warningMessageOutBound = newWebPartPageEntity.WarningMessages;
                }

                // A Warning-level ReplicatorException from addAllWebParts is kept in
                // errorMessages, and publishing and reconnecting still run. It is thrown again as
                // a warning further down. Error-level and other exceptions leave through the outer
                // catch, which undoes the checkout.
                try {
                    //Add EACH entity.  Web UI does them all in a single set, but the web parts are entirely independent.
                    addAllWebParts(newWebPartPageEntity, targetWebPartPageEntity);
                }
                catch (ReplicatorException exception) {
                    if (exception.ExceptionLevel == ReplicatorException.Level.Warning) {
                        errorMessages = exception.Message;
                    }
                    else {
                        throw;
                    }
                }
                catch (Exception exception) {
                    throw new ReplicatorException(exception.Message, exception.InnerException);
                }

                if (GeneralSettings.TraceInfo) {
                    GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "WebPartPageOperations.UpdateEntity, warningMessageOutBound=" + warningMessageOutBound);
                }

                // Publishing happens only when the list forces check-out and the file is still
                // checked out. The FileLevel comes from the incoming FileEntity, or from the page
                // entity when it was filled without one.
                if (newWebPartPageEntity.CheckOutPage) {
                    if (pageListItemEntity != null) {
                        SPListItem destPageListItem = pageListItemEntity.GetSPListItem();
                        if (destPageListItem != null && destPageListItem.ParentList.ForceCheckout && destPageListItem.File.CheckOutStatus != SPFile.SPCheckOutStatus.None) {
                            if (GeneralSettings.TraceInfo) {
                                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "Start - WebPartPageOperations.UpdateEntity - FileOperations.Publish");
                            }

                            fileOperations.Publish(pageListItemEntity, newWebPartPageEntity.FileEntity != null ? newWebPartPageEntity.FileEntity.FileLevel : newWebPartPageEntity.FileLevel);

                            if (GeneralSettings.TraceInfo) {
                                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "End - WebPartPageOperations.UpdateEntity - FileOperations.Publish");
                            }
                        }
                    }
                }

                // Connections are restored only when the new entity has at least one. The web is
                // refreshed, the file is reloaded by UniqueId and the manager is reopened in
                // Shared scope first. Any failure appends the resource warning to errorMessages
                // instead of throwing here.
                if (newWebPartPageEntity.WebPartConnections != null && newWebPartPageEntity.WebPartConnections.Connections != null) {
                    try {
                        if (newWebPartPageEntity.WebPartConnections.Connections.Count > 0) {
                            targetWebPartPageEntity.ParentWeb.Refresh();

                            targetWebPartPageEntity.ParentWeb.GetSPWeb().AllowUnsafeUpdates = true;

                            spWebPartPageFile = targetWebPartPageEntity.ParentWeb.GetSPWeb().GetFile(spWebPartPageFile.UniqueId);

                            disposeManager(spDestLimitedWebPartManager);
                            spDestLimitedWebPartManager = null;
                            spDestLimitedWebPartManager = spWebPartPageFile.GetLimitedWebPartManager(PersonalizationScope.Shared);

                            if (HttpContext.Current != null && md5Used) {
                                HttpContext.Current = null;
                            }

                            WebPartConnectionsOperations.Create(OperationHost).UpdateEntity(oldWebPartPageEntity, newWebPartPageEntity, targetWebPartPageEntity, IsNew);
                        }
                    }
                    catch {
                        errorMessages += Utilities.ResourceText.GetString("WARNING_UNABLE_TO_CONNECT_WEBPARTS_ON_PAGE");
                    }
                }

                // This throw is inside the outer try, so the catch below runs UndoCheckout when a
                // checkout was requested, then rethrows. The duplicate cleanup that follows is
                // skipped whenever a warning is reported.
                if (errorMessages != null && errorMessages.Length > 0) {
                    throw new ReplicatorException(errorMessages, ReplicatorException.Level.Warning);
                }

                // Hashtable.Add throws ArgumentException for an ID it already holds, so the catch
                // runs only for the second and later parts that share an ID. It deletes that part
                // and records the ID.
                Hashtable htControlID = new Hashtable();
                ArrayList duplicateWebPartIds = new ArrayList();

                for (int i = 0; i < spDestLimitedWebPartManager.WebParts.Count; i++) {
                    System.Web.UI.WebControls.WebParts.WebPart nextWebPart = null;
                    try {
                        nextWebPart = spDestLimitedWebPartManager.WebParts[i];
                        htControlID.Add(nextWebPart.ID, nextWebPart.ID);
                    }
                    catch {
                        if (GeneralSettings.TraceInfo) {
                            GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "UpdateEntity - duplicate Web Part Found Title=" + nextWebPart.Title + " Type=" + nextWebPart.GetType() + " ID=" + nextWebPart.ID);
                        }
                        try {
                            spDestLimitedWebPartManager.DeleteWebPart(nextWebPart);
                        }
                        catch { }
                        duplicateWebPartIds.Add(nextWebPart.ID);
                    }
                }

                // For each recorded ID, FindExistingWebPart is asked again and whatever it returns
                // is deleted. This repeats until it returns null or the manager's part count at
                // loop start is reached, so every copy with that ID can be removed, including the
                // first.
                if (duplicateWebPartIds.Count > 0) {
                    foreach (string wpID in duplicateWebPartIds) {
                        Guid id = convertToSPGuid(wpID);
                        System.Web.UI.WebControls.WebParts.WebPart wp = targetWebPartPageEntity.FindExistingWebPart(id, OperationHost);
                        for (int i = 0, c = spDestLimitedWebPartManager.WebParts.Count; wp != null && i < c; i++) {
                            if (GeneralSettings.TraceInfo) {
                                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "UpdateEntity - Delete Duplicate Web Part Title=" + wp.Title + " Type=" + wp.GetType() + " ID=" + wp.ID);
                            }

                            if (wp != null) {
                                try {
                                    spDestLimitedWebPartManager.DeleteWebPart(wp);
                                }
                                catch {
                                }
                            }
                            try {
                                wp = targetWebPartPageEntity.FindExistingWebPart(id, OperationHost);
                            }
                            catch (Exception e) {
                                if (GeneralSettings.TraceInfo) {
                                    GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "UpdateEntity - ERROR deleting Web Part=" + e.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch {
                // Undo is attempted only when a checkout was requested and the item still
                // resolves. The original exception is then rethrown unchanged.
                if (pageListItemEntity != null) {
                    SPListItem destPageListItem = pageListItemEntity.GetSPListItem();
                    if (newWebPartPageEntity.CheckOutPage && destPageListItem != null) {
                        if (GeneralSettings.TraceInfo) {
                            GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "Start - WebPartPageOperations.UpdateEntity - FileOperations.UndoCheckOut");
                        }

                        fileOperations.UndoCheckout(pageListItemEntity);

                        if (GeneralSettings.TraceInfo) {
                            GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "End - WebPartPageOperations.UpdateEntity - FileOperations.UndoCheckOut");
                        }
                    }
                }
                throw;
            }
            finally {
                if (spDestLimitedWebPartManager != null) {
                    if (spDestLimitedWebPartManager.Web != null)
                        spDestLimitedWebPartManager.Web.Dispose();
                    spDestLimitedWebPartManager.Dispose();
                }
            }

            if (GeneralSettings.TraceInfo) {
                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "End - WebPartPageOperations.UpdateEntity");
            }

            // validatePage reopens the page's manager once the update's manager has been disposed.
            // Any exception from that step is wrapped as a ReplicatorException that keeps the
            // original as its inner exception.
            bool pageValid = true;
            try {
                pageValid = validatePage(targetWebPartPageEntity);
            }
            catch (Exception ex) {
                throw new ReplicatorException(ex.Message, ex);
            }

            if (GeneralSettings.TraceInfo) {
                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "pageValid=" + pageValid.ToString());
            }

            return targetWebPartPageEntity;
        }

        /// <summary>
        /// Removes or moves the parts already on the target page through its own manager. The loop
        /// runs backwards, so deleting a part does not shift the indexes still to be visited. A
        /// part is kept when it is a page view's only list form, the view's own list view, a shared
        /// part seen in User scope, unsupported while unsupported parts are not processed, or
        /// refused by ClearAdditionalWebParts. The remaining parts are deleted, or moved when their
        /// ID is in WebPartIds.
        /// </summary>
        private void clearWebPartsFromPage(WebPartPageEntity WebPartPageEntity, List<Guid> WebPartIds, int ZoneOffset) {
            if (WebPartPageEntity != null) {

                SPFile spPageFile = WebPartPageEntity.GetWebPartPageFile();
                SPLimitedWebPartManager spDestLimitedWebPartManager = spPageFile.GetLimitedWebPartManager((PersonalizationScope)WebPartPageEntity.WebPartScope);

                bool processUnsupportedWebParts = this.OperationHost.TestSetting("Lorvevex.PresentationPublisher.EventHandlers.WebPartPageUpdateEvent", Constants.WebPartEventSettings.ProcessUnSupportedWebParts.ToString());
                bool treatUnsupportedAsErrors = this.OperationHost.TestSetting("Lorvevex.PresentationPublisher.EventHandlers.WebPartPageUpdateEvent", Constants.WebPartEventSettings.TreatUnSupportedAsErrors.ToString());

                bool isWikiPage = WebPartPageEntity.IsWikiPage;
                bool isPageView = WebPartPageEntity.IsPageView;

                if (GeneralSettings.TraceInfo) {
                    GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "Start - WebPartPageOperations.clearWebPartsFromPage");
                    GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "WebPartPageOperations.clearWebPartsFromPage - BeforeClear, WebPartCount=" + spDestLimitedWebPartManager.WebParts.Count.ToString());
                }

                try {
                    SPLimitedWebPartCollection spWPCollection = spDestLimitedWebPartManager.WebParts;
                    int originalWebPartCount = spWPCollection.Count;

                    // A page already known as a page view with a single part is left untouched.
                    // Pages with more than one part are always examined.
                    if (!isPageView || (isPageView && originalWebPartCount > 1)) {
                        for (int wpc = spWPCollection.Count - 1; wpc >= 0; wpc--) {

                            System.Web.UI.WebControls.WebParts.WebPart currentWebPart = null;

                            try {
                                currentWebPart = spWPCollection[wpc];

                                WebPartEntity wpRInfo = new WebPartEntity();
                                wpRInfo.SetWebPart(WebPartPageEntity, currentWebPart, this.OperationHost);

                                //if it does not support the web part do not clear it.
                                bool isSupportedWebPartControl = false;
                                bool RequiredWebPart = true;
                                String webPartType = currentWebPart.GetType().ToString();
                                bool webPartOnPage = true;

                                // A page whose only part is a ListFormWebPart is marked as a page
                                // view, and that part is kept.
                                if (originalWebPartCount == 1 && currentWebPart is Microsoft.SharePoint.WebPartPages.ListFormWebPart) {
                                    WebPartPageEntity.IsPageView = true;
                                    webPartOnPage = false;
                                }

                                if (webPartOnPage) {
                                    try {
                                        // A ListViewWebPart is kept when it shows the entity's
                                        // parent list. With one part a matching list title is
                                        // enough; with several, the view's ID must also equal the
                                        // part's StorageKey. Errors here, such as a null
                                        // ParentView, are swallowed and leave RequiredWebPart
                                        // true, so the part is deleted.
                                        if (currentWebPart.GetType() == typeof(Microsoft.SharePoint.WebPartPages.ListViewWebPart)) {

                                            using (Microsoft.SharePoint.WebPartPages.ListViewWebPart listId = (Microsoft.SharePoint.WebPartPages.ListViewWebPart)currentWebPart) {
                                                if (WebPartPageEntity.ParentView.ParentList != null && WebPartPageEntity.ParentView.ParentList.Title.Length > 0) {
                                                    SPList sourceList = WebPartPageEntity.ParentView.ParentList.ParentWeb.GetSPWeb().Lists[listId.ListName];

                                                    if (originalWebPartCount == 1) {
                                                        if (sourceList.Title == WebPartPageEntity.ParentView.ParentList.Title) {
                                                            RequiredWebPart = false;
                                                        }
                                                    }
                                                    else if (originalWebPartCount > 1) {
                                                        if (WebPartPageEntity.ParentView.ParentList.GetViews()[WebPartPageEntity.ParentView.Id].ID == listId.StorageKey)
                                                            if (sourceList.Title == WebPartPageEntity.ParentView.ParentList.Title) {
                                                                RequiredWebPart = false;
                                                            }
                                                    }
                                                }
                                            }
                                        }
                                        else {
                                            RequiredWebPart = ClearAdditionalWebParts(currentWebPart, WebPartPageEntity, originalWebPartCount);
                                        }
                                    }
                                    catch {
                                    }

                                    Type connectionType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Brabefen.Connections.SOM.Connection");
                                    if (connectionType != null) {
                                        MethodInfo getSupportedWebPart = connectionType.GetMethod("GetSupportedWebPart", new Type[] { typeof(String) });
                                        if (getSupportedWebPart != null) {
                                            Object result = getSupportedWebPart.Invoke(this.OperationHost.Connection, new Object[] { webPartType });
                                            if (result != null) {
                                                isSupportedWebPartControl = ((ISupportedWebPart)result).Supported;
                                            }
                                        }
                                    }

                                    // A manager in User scope keeps shared parts, so only personal
                                    // parts are removed.
                                    if (currentWebPart.IsShared && spDestLimitedWebPartManager.Scope == PersonalizationScope.User) {
                                        RequiredWebPart = false;
                                    }

                                    if ((isSupportedWebPartControl || processUnsupportedWebParts) && RequiredWebPart) {

                                        if (GeneralSettings.TraceInfo) {
                                            GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "Start - spLimitedWebPartManager.DeleteWebPart");
                                            GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "WebPartPageOperations.clearWebPartsFromPage,DeleteWebPartTitle=" + currentWebPart.Title);
                                            GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "WebPartPageOperations.clearWebPartsFromPage,DeleteWebPartType=" + currentWebPart.GetType().ToString());
                                        }

                                        Guid wpId = convertToSPGuid(wpRInfo);

                                        Guid id = convertToSPGuid(currentWebPart.ID);

                                        bool webPartShouldBeCleared = true;
                                        // Parts are matched against the keep list only when the
                                        // file's LengthByUser has entries and the part's ID parses
                                        // to a non-empty GUID. Otherwise webPartShouldBeCleared
                                        // stays true and the part is deleted.
                                        if (spPageFile.LengthByUser.Count > 0) {
                                            if (id != Guid.Empty) {
                                                if (!WebPartIds.Contains(id)) {
                                                    webPartShouldBeCleared = true;
                                                }
                                                else {
                                                    webPartShouldBeCleared = false;
                                                }
                                            }
                                        }

                                        if (webPartShouldBeCleared) {
                                            // Error placeholders are never deleted here; they stay
                                            // on the page.
                                            if (!currentWebPart.GetType().ToString().ToUpper().Equals(MICROSOFT_SHAREPOINT_WEBPARTPAGES_ERRORWEBPART_TYPE_NAME.ToUpper())) {
                                                spDestLimitedWebPartManager.DeleteWebPart(currentWebPart);
                                            }
                                        }
                                        else {
                                            String zoneId = WebPartPageEntity.GetWebPartZone(wpRInfo);
                                            // Kept parts move into the zone that GetWebPartZone
                                            // reports, at ZoneOffset plus their current index. For
                                            // example, offset 151 and index 2 give 153.
                                            // SaveChanges stores the move at once.
                                            int zoneOrderId = ZoneOffset + currentWebPart.ZoneIndex;

                                            spDestLimitedWebPartManager.MoveWebPart(currentWebPart, zoneId, zoneOrderId);
                                            spDestLimitedWebPartManager.SaveChanges(currentWebPart);
                                        }

                                        if (GeneralSettings.TraceInfo) {
                                            GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "End - spDestLimitedWebPartManager.DeleteWebPart");
                                        }
                                    }
                                }
                            }
                            catch {
                                throw;
                            }
                            finally {
                                // Each part is disposed after its turn, whether it was deleted,
                                // moved or kept, and whether or not an exception occurred.
                                if (currentWebPart != null)
                                    currentWebPart.Dispose();
                            }
                        }
                    }
                }
                catch {
                    throw;
                }
                finally {
                    if (GeneralSettings.TraceInfo) {
                        GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "WebPartPageOperations.clearWebPartsFromPage - AfterClear, WebPartCount=" + spDestLimitedWebPartManager.WebParts.Count.ToString());
                        GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "End - WebPartPageOperations.clearWebPartsFromPage");
                    }
                    disposeManager(spDestLimitedWebPartManager);
                }
            }
        }

        /// <summary>
        /// Extension point for parts that are not ListViewWebParts. Returning true lets the part be
        /// deleted and false keeps it. The base implementation returns true for every part.
        /// </summary>
        protected virtual bool ClearAdditionalWebParts(System.Web.UI.WebControls.WebParts.WebPart WebPartIter, WebPartPageEntity WebPartPageEntity, int OriginalWPCount) {
            return true;
        }

        /// <summary>
        /// Adds the captured parts to the target in two passes, closed parts first and open parts
        /// second, each pass in list order. Each part is found or created and then updated under
        /// elevated privileges. Failures do not stop the loop; they are gathered and reported once
        /// at the end.
        /// </summary>
        private void addAllWebParts(WebPartPageEntity NewWebPartPageEntity, WebPartPageEntity TargetWebPartPageEntity) {
            String warningMessageOutBound = NewWebPartPageEntity.WarningMessages;
            String errorMessageOutBound = String.Empty;

            if (GeneralSettings.TraceInfo) {
                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "Start - WebPartPageOperations.addAllWebParts");
            }

            foreach (WebPartEntity webPartEntityIter in NewWebPartPageEntity.WebPartListOrdered) {
                try {
                    if (webPartEntityIter.IsClosed) {
                        if (webPartEntityIter.RequiresHTTPContext) {
                            setHTTPContext(TargetWebPartPageEntity.ParentWeb.GetSPWeb());
                        }

                        // The delegate runs synchronously under RunWithElevatedPrivileges.
                        // FindEntity decides between updating an existing part and creating a new
                        // one, and created tells updateEntity which case applied.
                        SPSecurity.RunWithElevatedPrivileges(delegate() {
                            // Try to create the web part.
                            WebPartEntity targetWebPartEntity = null;
                            WebPartOperations webPartOperations = WebPartOperations.Create(OperationHost);
                            targetWebPartEntity = (WebPartEntity)webPartOperations.FindEntity(TargetWebPartPageEntity, webPartEntityIter, webPartEntityIter);

                            bool created = false;

                            if (targetWebPartEntity == null) {
                                // If it's not found, create it.
                                targetWebPartEntity = (WebPartEntity)webPartOperations.CreateEntity(webPartEntityIter, webPartEntityIter, TargetWebPartPageEntity);
                                created = true;
                            }
                            if (targetWebPartEntity != null) {
                                // Use UpdateEntity to save the settings of the web part into SharePoint
                                bool requireHttpContext = false;
                                targetWebPartEntity = (WebPartEntity)webPartOperations.updateEntity(webPartEntityIter, webPartEntityIter, targetWebPartEntity, created, ref requireHttpContext);

                                // When updateEntity reports through the ref flag that it needs
                                // HttpContext, it is called once more with created set to false.
                                if (requireHttpContext) {
                                    webPartOperations.updateEntity(webPartEntityIter, webPartEntityIter, targetWebPartEntity, false, ref requireHttpContext);
                                }
                            }
                        });
                    }
                }
                catch (ReplicatorException exception) {
                    // Warnings are added only if their text is not already contained in the
                    // accumulated warnings. Errors are always appended with a line break.
                    if (exception.ExceptionLevel == ReplicatorException.Level.Warning) {
                        if (!warningMessageOutBound.Contains(exception.Message))
                            warningMessageOutBound += (exception.Message + Environment.NewLine);
                    }
                    else {
                        errorMessageOutBound += (exception.Message + Environment.NewLine);
                    }
                }
                catch (Exception exception) {
                    errorMessageOutBound += (exception.Message + Environment.NewLine);
                    
                }
                finally {
                    // Clears a context built for this part before the next one, even after a
                    // failure.
                    try {
                        if (HttpContext.Current != null && _isContextNull) {
                            HttpContext.Current = null;
                        }
                    }
                    catch {
                    }
                }
            }

            if (GeneralSettings.TraceInfo) {
                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "WebPartPageOperations.addAllWebParts,WebPartList.Count = " + NewWebPartPageEntity.WebPartListOrdered.Count.ToString());
                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "End - WebPartPageOperations.addAllWebParts - Closed");
            }

            if (GeneralSettings.TraceInfo) {
                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "WebPartPageOperations.addAllWebParts,WebPartList.Count = " + NewWebPartPageEntity.WebPartListOrdered.Count.ToString());
                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "Start - WebPartPageOperations.addAllWebParts - Open");
            }

            foreach (WebPartEntity webPartEntityIter in NewWebPartPageEntity.WebPartListOrdered) {

                try {

                    if (!webPartEntityIter.IsClosed) {
                        if (webPartEntityIter.RequiresHTTPContext) {
                            setHTTPContext(TargetWebPartPageEntity.ParentWeb.GetSPWeb());
                        }

                        SPSecurity.RunWithElevatedPrivileges(delegate() {
                            // Try to create the web part.
                            WebPartEntity targetWebPartEntity = null;
                            WebPartOperations webPartOperations = WebPartOperations.Create(OperationHost);
                            targetWebPartEntity = (WebPartEntity)webPartOperations.FindEntity(TargetWebPartPageEntity, webPartEntityIter, webPartEntityIter);

                            bool created = false;

                            if (targetWebPartEntity == null) {
                                // If it's not found, create it.
                                targetWebPartEntity = (WebPartEntity)webPartOperations.CreateEntity(webPartEntityIter, webPartEntityIter, TargetWebPartPageEntity);
                                created = true;
                            }
                            if (targetWebPartEntity != null) {
                                // Use UpdateEntity to save the settings of the web part into SharePoint
                                bool requireHttpContext = false;
                                targetWebPartEntity = (WebPartEntity)webPartOperations.updateEntity(webPartEntityIter, webPartEntityIter, targetWebPartEntity, created, ref requireHttpContext);

                                if (requireHttpContext) {
                                    webPartOperations.updateEntity(webPartEntityIter, webPartEntityIter, targetWebPartEntity, false, ref requireHttpContext);
                                }
                            }
                        });
                    }
                }
                catch (ReplicatorException exception) {
                    if (exception.ExceptionLevel == ReplicatorException.Level.Warning) {
                        if (!warningMessageOutBound.Contains(exception.Message))
                            warningMessageOutBound += (exception.Message + Environment.NewLine);
                    }
                    else {
                        // In the open-part pass, error-level failures also record the inner
                        // exception's message.
                        errorMessageOutBound += (exception.Message + Environment.NewLine);
                        if (exception.InnerException != null) {
                            errorMessageOutBound += (exception.InnerException.Message + Environment.NewLine);
                        }
                    }
                }
                catch (Exception exception) {
                    errorMessageOutBound += (exception.Message + Environment.NewLine);
                }
                finally {
                    try {
                        if (HttpContext.Current != null && _isContextNull) {
                            HttpContext.Current = null;
                        }
                    }
                    catch {
                    }
                }
            }

            if (GeneralSettings.TraceInfo) {
                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "WebPartPageOperations.addAllWebParts,WebPartList.Count = " + NewWebPartPageEntity.WebPartListOrdered.Count.ToString());
                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "End - WebPartPageOperations.addAllWebParts - Open");
            }

            // When errors exist, they come first after "ERRORS:", and any warnings follow after a
            // blank line and "WARNINGS:", all thrown at Error level. For example, error "A" and
            // warning "W" give "ERRORS:", "A", "", "WARNINGS:", "W" on separate lines. With only
            // warnings, they are thrown at Warning level instead.
            if (errorMessageOutBound != null && errorMessageOutBound.Length > 0) {
                String throwingErrorErrorMessageOutBound = "ERRORS:" + Environment.NewLine;
                throwingErrorErrorMessageOutBound += errorMessageOutBound;

                if (warningMessageOutBound != null && warningMessageOutBound.Length > 0) {
                    throwingErrorErrorMessageOutBound += Environment.NewLine + "WARNINGS:" + Environment.NewLine;
                    throwingErrorErrorMessageOutBound += warningMessageOutBound;
                }

                throw new ReplicatorException(throwingErrorErrorMessageOutBound, ReplicatorException.Level.Error);
            }

            if (warningMessageOutBound != null && warningMessageOutBound.Length > 0) {
                throw new ReplicatorException(warningMessageOutBound, ReplicatorException.Level.Warning);
            }

            if (GeneralSettings.TraceInfo) {
                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "End - WebPartPageOperations.addAllWebParts");
            }
        }

        /// <summary>
        /// Opens and disposes a manager for the page in its stored scope, after trying to allow
        /// unsafe updates on the item's web. Any exception while opening is rethrown to
        /// UpdateEntity.
        /// </summary>
        private bool validatePage(WebPartPageEntity WebPartPageEntity) {
            bool pageValid = true;

            if (GeneralSettings.TraceInfo) {
                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "Start - WebPartPageOperations.ValidatePage");
            }

            SPLimitedWebPartManager spDestLimitedWebPartManager = null;

            try {
                SPFile spWebPartPageFile = WebPartPageEntity.GetWebPartPageFile();
                try {
                    spWebPartPageFile.Item.ParentList.ParentWeb.AllowUnsafeUpdates = true;
                }
                catch { }

                spDestLimitedWebPartManager = spWebPartPageFile.GetLimitedWebPartManager((PersonalizationScope)WebPartPageEntity.WebPartScope);
            }
            catch {
                throw;
            }
            finally {
                if (spDestLimitedWebPartManager != null) {
                    if (spDestLimitedWebPartManager.Web != null)
                        spDestLimitedWebPartManager.Web.Dispose();
                    spDestLimitedWebPartManager.Dispose();
                }
            }

            if (GeneralSettings.TraceInfo) {
                GeneralSettings.TraceExecution("WebPartPageOperations-UpdateEntity", "End - WebPartPageOperations.ApplyEvent");
            }

            return pageValid;
        }

        /// <summary>
        /// Starts from the ID parsed by the string overload. The StorageKey replaces it when the
        /// part is a SharePoint WebPartPages.WebPart; for other types the failed cast is swallowed
        /// and the parsed ID is kept.
        /// </summary>
        private Guid convertToSPGuid(WebPartEntity WebPartEntity) {
            System.Web.UI.WebControls.WebParts.WebPart webPart = WebPartEntity.GetWebPart();

            Guid spGuid = Guid.Empty;
            spGuid = convertToSPGuid(webPart.ID.ToString());

            try {
                spGuid = ((Microsoft.SharePoint.WebPartPages.WebPart)webPart).StorageKey;
            }
            catch { }

            return spGuid;
        }

        /// <summary>
        /// Disposes the manager's Web before the manager itself; null is ignored. UpdateEntity and
        /// clearWebPartsFromPage call it whenever they reopen a manager.
        /// </summary>
        private static void disposeManager(SPLimitedWebPartManager manager) {
            if (manager != null) {
                if (manager.Web != null)
                    manager.Web.Dispose();
                manager.Dispose();
            }
        }

        /// <summary>
        /// Turns a web part control ID into a GUID. It removes "g_" and turns '_' into '-'; for
        /// example, "g_0f8fad5b_d9cb_469f_a165_70867728950e" gives
        /// "0f8fad5b-d9cb-469f-a165-70867728950e". IDs that do not parse, such as "WebPart1", give
        /// Guid.Empty.
        /// </summary>
        private Guid convertToSPGuid(String Id) {
            Guid spGuid = Guid.Empty;
            String guid = Id.ToString();

            guid = guid.Replace("g_", "");
            guid = guid.Replace("_", "-");

            try {
                spGuid = new Guid(guid);
            }
            catch { }

            return spGuid;
        }

        #endregion

        #region Lock

        public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded) {
            lockEntity(EventId, ParentEntity, OldEntity, NewEntity, TargetEntity, true, ForceAdded);
        }

        /// <summary>
        /// Locks the page update event under the web's ID and the file name. Then it locks the add,
        /// update, checkout and checkin events of the page's list under the editor's ID. The
        /// discarded casts still throw InvalidCastException when the old or new entity has another
        /// type. Failures after the page lock are swallowed, so the list item locks may be missing.
        /// </summary>
        internal void lockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded) {
            _ = (WebPartPageEntity)OldEntity;
            _ = (WebPartPageEntity)NewEntity;
            WebPartPageEntity TargetEntityWebPageEntity = (WebPartPageEntity)TargetEntity;
            ReplicatorWebEntity RepWeb = (ReplicatorWebEntity)ParentEntity;

            if (TargetEntityWebPageEntity != null) {
                String pageName = TargetEntityWebPageEntity.FileName;

                OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.WebPartPageUpdate, RepWeb.GetSPWeb().ID, pageName, IgnoreEvent, ForceAdded);

                try {
                    SPFile spPageFile = TargetEntityWebPageEntity.GetWebPartPageFile();
                    if (spPageFile != null && spPageFile.Item != null) {
                        String editorLoginName = String.Empty;

                        try {
                            ReplicatorUserEntity spUserRInfo = new ReplicatorUserEntity();
                            // The Editor value must cast to String and resolve to a user. Any
                            // failure uses "0" as the ID for the list item locks.
                            spUserRInfo.SetSPUser(RepWeb.ParentSite, (String)spPageFile.Item["Editor"]);
                            editorLoginName = spUserRInfo.Id;
                        }
                        catch {
                            editorLoginName = "0";
                        }

                        Guid spPageListGuid = spPageFile.Item.ParentList.ID;

                        OperationHost.LockEntity((int)EventIds.ListItemEvents.ListItemAdd, spPageListGuid, editorLoginName, IgnoreEvent, ForceAdded);
                        OperationHost.LockEntity((int)EventIds.ListItemEvents.ListItemUpdate, spPageListGuid, editorLoginName, IgnoreEvent, ForceAdded);
                        OperationHost.LockEntity((int)EventIds.ListItemEvents.ListItemCheckout, spPageListGuid, editorLoginName, IgnoreEvent, ForceAdded);
                        OperationHost.LockEntity((int)EventIds.ListItemEvents.ListItemCheckin, spPageListGuid, editorLoginName, IgnoreEvent, ForceAdded);
                    }
                }
                catch {
                }
            }
        }

        #endregion

        #region CascadeEntity

        /// <summary>
        /// Releases the host's locks, takes new locks for this page with IgnoreEvent false, then
        /// queues the event in the list item event group. TargetEntity.ParentEntity must be a
        /// ReplicatorWebEntity, because lockEntity casts it.
        /// </summary>
        public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, String QueueSetName, Guid ClassificationId) {

            OperationHost.Unlock();
            lockEntity(EventId, TargetEntity.ParentEntity, OldEntity, NewEntity, TargetEntity, false, ForceAdd);
            OperationHost.AddEvent(OldEntity, TargetEntity, EventGroupIds.ListItemEvents, EventId, String.Empty, ForceAdd, QueueSetName, ClassificationId);
        }

        #endregion

        #region CheckForConflict

        public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity) {
            bool forceAdded = false;

            return forceAdded;
        }

        /// <summary>
        /// A web part page comes and goes with its file (list item or web file operations); this
        /// operation only reads and updates the web parts on it.
        /// </summary>
        public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity) {
            throw new NotSupportedException("Web part pages are created with their file.");
        }

        public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity) {
            throw new NotSupportedException("Web part pages are deleted with their file.");
        }

        #endregion
    }
}
