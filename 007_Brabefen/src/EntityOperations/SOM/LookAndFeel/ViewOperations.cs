/*
 * Reads, locates, creates, updates, deletes and locks SharePoint list views for a replication
 * engine, moving data between ViewEntity objects and live SPView objects. FindEntity resolves the
 * target view, and FillEntity copies a source view into its entity group by group under
 * ViewEntityFillLevel flags. CreateEntity adds the view on the target list, and UpdateEntity
 * writes the entity's values back, remapping field references and restoring page content and web
 * parts. lockEntity and the static LockViews, LockView and LockForm helpers register event locks
 * with the shared OperationHost, keyed by event id, container id and name. CascadeEntity clears
 * the host's locks, relocks and then queues the event.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Xml;
using System.IO;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Brabefen.Replicator.Utilities;
using Brabefen.Utilities;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Brabefen.Entities.SOM.LookAndFeel;
using Brabefen.EntityOperations.SOM.Utilities;
using ResourceText = Brabefen.Replicator.Utilities.ResourceText;

namespace Brabefen.EntityOperations.SOM.LookAndFeel
{
    /// <summary>
    /// Operation handler for view entities. Each override casts its IEntity arguments to
    /// ViewEntity, and the parent to ReplicatorListEntity, so any other entity type fails with
    /// InvalidCastException.
    /// </summary>
    public class ViewOperations : OperationBase
    {
        #region Constructors

        public ViewOperations()
            : base()
        { }

        public ViewOperations(IEntityOperationHost OperationHost)
            : base(OperationHost)
        { }

        internal const int SP_2007_MAJOR_VERSION = 12;

        #endregion

        #region Static Methods

        /// <summary>
        /// Builds an empty entity of the same runtime type as OldEntity, so subclasses of
        /// ViewEntity carry through. The type needs a public parameterless constructor, and the
        /// result has no view until SetSPView is called.
        /// </summary>
        protected static ViewEntity createEntity(ViewEntity OldEntity)
        {
            return (ViewEntity)Activator.CreateInstance(OldEntity.GetType());
        }

        #endregion

        #region Method Used to find an entity for a give connection object

        /// <summary>
        /// Tries four lookups in order: the SPView already bound to OldEntity, then the parent
        /// list's views by Id, then by EntityName, then a scan of view URLs for the file name.
        /// Returns null when none of them matches, and throws when the parent list is not bound.
        /// </summary>
        public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
        {
            ViewEntity VEntity = null;
            ViewEntity OEnt = (ViewEntity)OldEntity;
            ViewEntity NEnt = (ViewEntity)NewEntity;
            // Fast path. When OldEntity already holds a live view, a fresh entity is wrapped
            // around that same view and its own ParentList, and every lookup below is skipped.
            if (OEnt.GetSPView() != null)
            {
                VEntity = createEntity(OEnt);
                VEntity.SetSPView(OEnt.ParentList, OEnt.GetSPView());
            }

            if (VEntity == null)
            {
                ReplicatorListEntity ParEnt = (ReplicatorListEntity)ParentEntity;
                SPView OSPView = null;
                // No lookup can work without a bound list, so a resource-text ReplicatorException
                // is raised here.
                if (ParEnt.GetSPList() == null)
                    throw new ReplicatorException(ResourceText.GetString("LIST_DNE"));
                // A miss in the view collection indexer raises ArgumentException, which is caught
                // so the title lookup can run next.
                try   // look by id
                { OSPView = ParEnt.GetViews()[OEnt.Id]; }
                catch (ArgumentException)
                { }

                if (OSPView == null)
                {
                    try  // look by title
                    { OSPView = ParEnt.GetViews()[OEnt.EntityName]; }
                    catch (ArgumentException)
                    { }
                }

                if (OSPView == null)
                {
                    // Any failure during the URL scan is swallowed, which leaves OSPView null and
                    // the result null.
                    try
                    {
                        // Lets try to find a view by looking for files that might have the same name!
                        if (!string.IsNullOrEmpty(OEnt.FileName))
                        {
                            // FileName can carry a "dir:file" form, like the AdditionalData that
                            // FillEntity parses, and only the text after the last colon is kept.
                            // For example, "Lists/Docs:AllItems.aspx" becomes "AllItems.aspx".
                            // This writes back into OldEntity's FileName.
                            if (OEnt.FileName.Contains(":"))
                            {
                                string[] tFName = OEnt.FileName.Split(':');
                                OEnt.FileName = tFName[tFName.Length - 1];
                            }
                            foreach (SPView tView in ParEnt.GetViews())
                            {
                                // A case-insensitive substring match where the first view in
                                // collection order wins. A FileName of "Items.aspx" would also
                                // match ".../AllItems.aspx" if that view came first.
                                if (tView.ServerRelativeUrl.ToLower().Contains(OEnt.FileName.ToLower()))
                                {
                                    OSPView = tView;
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    { }

                }

                if (OSPView != null)
                {
                    VEntity = createEntity(OEnt);
                    VEntity.SetSPView(ParEnt, OSPView);
                }
            }
            return VEntity;
        }
        #endregion

        #region Method to collect the required data from the connection object to the application object
        /// <summary>
        /// Sets the fill levels, takes title and URL from the bound view, and parses AdditionalData
        /// into DirName and FileName relative to the web. It then copies each content group whose
        /// ViewEntityFillLevel flag TestFillContents accepts. View.ParentList must be bound, and
        /// the content groups read HiddenView directly.
        /// </summary>
        public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
        {
            Entity.FillLevel = FillLevel;
            Entity.ContentFillLevel = EntityCustomFillLevelFlag;

            ViewEntity View = (ViewEntity)Entity;
            SPView HiddenView = View.GetSPView();
            SPList List = View.ParentList.GetSPList();


            // Title and URL are copied whenever a view is bound, whatever the fill level.
            if (HiddenView != null)
            {
                View.EntityName = HiddenView.Title;
                View.ServerRelativeUrl = HiddenView.ServerRelativeUrl;
            }

            if (!string.IsNullOrEmpty(AdditionalData))
            {
                // "Lists/Docs:AllItems.aspx" gives DirName "Lists/Docs" and FileName
                // "AllItems.aspx". A string without a colon goes wholly into FileName with an
                // empty DirName. Segments after the second are read only through the five-or-more
                // check below.
                string[] tData = AdditionalData.Split(':');
                if (tData.Length > 1)
                {
                    View.DirName = tData[0];
                    View.FileName = tData[1];
                    // With five or more segments, the personal flag comes from pUsername. A
                    // non-empty name marks the view personal and resolves the user through
                    // UserOperations against the parent list. An empty name clears IsPersonalView.
                    if (tData.Length > 4)
                    {
                        // This will restore views to the right place (personalized or not and map user).
                        string pUsername = string.Empty;

                        if (!string.IsNullOrEmpty(pUsername))
                        {
                            View.IsPersonalView = true;
                            UserOperations UserOps = new UserOperations(OperationHost);
                            UserOps.OperationHost = this.OperationHost;
                            ReplicatorUserEntity tUser = new ReplicatorUserEntity();
                            tUser.Id = pUsername;
                            View.User = (IUserEntity)UserOps.FindEntity(View.ParentList, tUser, null);
                        }
                        else
                        {
                            View.IsPersonalView = false;
                        }
                    }
                }
                else
                {
                    View.FileName = AdditionalData;
                    View.DirName = string.Empty;
                }

                // Strips the web's own path from DirName so it becomes web-relative. Take web
                // "/sites/a" and DirName "/sites/a/Lists/Docs": the prefix becomes "sites/a/",
                // Replace gives "/Lists/Docs", and the leading slash is removed, leaving
                // "Lists/Docs". The Length > 1 test skips the root web "/".
                string tWebRelUrl = List.ParentWeb.ServerRelativeUrl;
                if (View.DirName != null && View.DirName.Length > 0 && tWebRelUrl.Length > 1)
                {
                    if (tWebRelUrl[0] == '/')
                        tWebRelUrl = tWebRelUrl.Substring(1, tWebRelUrl.Length - 1);
                    tWebRelUrl += "/";
                    View.DirName = View.DirName.Replace(tWebRelUrl, "");

                    if (View.DirName[0] == '/')
                        View.DirName = View.DirName.Substring(1, View.DirName.Length - 1);
                }

            }


            // Each block below copies one group, and runs only when TestFillContents accepts both
            // the overall level and that group's ViewEntityFillLevel flag.
            if (TestFillContents(FillLevel))
            {
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ViewEntityFillLevel.ViewPage))
                {
                    try
                    {
                        // Records the page's customization status and reads the page contents only
                        // when the page is Customized. UpdateEntity later uses this status to
                        // decide whether to revert the target page. Any failure here leaves both
                        // fields unset.
                        SPFile vfile = List.ParentWeb.GetFile(HiddenView.Url);

                        if (vfile != null && vfile.Exists)
                        {
                            View.ViewFileStatus = vfile.CustomizedPageStatus;
                            if (vfile.CustomizedPageStatus == SPCustomizedPageStatus.Customized)
                            {
                                View.ViewFileContents = FileHelpers.GetPageContentsAsString(vfile);
                            }

                        }
                    }
                    catch { }


                }
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ViewEntityFillLevel.Aggregations))
                {
                    View.Aggregations = HiddenView.Aggregations;
                    View.AggregationsStatus = HiddenView.AggregationsStatus;
                }

                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ViewEntityFillLevel.ContentType))
                {
                    // Both the id and, when it resolves in the list, the content type name are
                    // stored. UpdateEntity matches by name first and falls back to the id.
                    View.ContentTypeId = HiddenView.ContentTypeId.ToString();
                    SPContentType viewContentType = HiddenView.ParentList.ContentTypes[HiddenView.ContentTypeId];
                    if (viewContentType != null)
                    {
                        View.ContentTypeName = viewContentType.Name;
                    }
                }

                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ViewEntityFillLevel.Metadata))
                {
                    View.IsPersonalView = HiddenView.PersonalView;

                    // SPView.Type is a string such as "HTML". It is parsed case-insensitively into
                    // SPViewType and stored as an int, which CreateEntity casts back. An unknown
                    // string raises ArgumentException here, and nothing catches it.
                    View.ViewType = (int)Enum.Parse(typeof(SPViewCollection.SPViewType),
                                                        HiddenView.Type, true);

                    View.StyleId = HiddenView.StyleID;
                    View.DefaultViewForContentType = HiddenView.DefaultViewForContentType;
                    View.IncludeRootFolder = HiddenView.IncludeRootFolder;
                    View.MobileDefaultView = HiddenView.MobileDefaultView;
                    View.MobileView = HiddenView.MobileView;
                    View.OpenApplicationExtension = HiddenView.OpenApplicationExtension;
                    View.ToolbarType = HiddenView.ToolbarType;
                    View.ToolbarTemplateName = HiddenView.ToolbarTemplateName;

                    View.DefaultView = HiddenView.DefaultView;
                    View.EditorModified = HiddenView.EditorModified;
                    View.Formats = HiddenView.Formats;
                    View.GroupByFooter = HiddenView.GroupByFooter;
                    View.GroupByHeader = HiddenView.GroupByHeader;

                    View.Hidden = HiddenView.Hidden;

                    View.Paged = HiddenView.Paged;

                    View.Query = HiddenView.Query;
                    View.RowLimit = HiddenView.RowLimit;
                    View.RowLimitExceeded = HiddenView.RowLimitExceeded;
                    View.Scope = (int)HiddenView.Scope;

                    View.ViewBody = HiddenView.ViewBody;
                    View.ViewData = HiddenView.ViewData;
                    View.ViewHeader = HiddenView.ViewHeader;
                    View.ViewFooter = HiddenView.ViewFooter;
                    View.ViewEmpty = HiddenView.ViewEmpty;
                    View.Url = HiddenView.Url;
                    View.ServerRelativeUrl = HiddenView.ServerRelativeUrl;

                    View.ParentWebUrl = View.ParentList.ParentWeb.ServerRelativeUrl.ToString();
                    // BaseViewID is a string. Convert.ToInt32 turns null into 0 and throws
                    // FormatException on non-numeric text.
                    View.BaseViewId = Convert.ToInt32(HiddenView.BaseViewID);
                    View.Threaded = HiddenView.Threaded;


                    // Discussion boards only. A view counts as threaded when Threaded is set or it
                    // shows the "Threading" field. Otherwise it counts as flat when it shows
                    // "StatusBar". When neither applies, both flags keep their prior values.
                    if (View.ParentList.GetSPList().BaseTemplate == SPListTemplateType.DiscussionBoard)
                    {
                        if (View.Threaded)
                            View.IsDiscThreaded = true;
                        else if (HiddenView.ViewFields.Exists("Threading"))
                            View.IsDiscThreaded = true;
                        else if (HiddenView.ViewFields.Exists("StatusBar"))
                            View.IsDiscFlat = true;
                    }

                    View.SourceSharePointVersion = WSSVersionHelper.SharePointVersionNumber;

                }

                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ViewEntityFillLevel.Schemas))
                {
                    // Both values are read through reflection from SPView properties, because
                    // ListViewXml is not public.
                    View.ListViewXml = this.getListViewXml(HiddenView);
                    View.SchemaXml = getSchemaXml(HiddenView);
                }

                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ViewEntityFillLevel.ViewFields))
                {
                    // Builds a name-to-title Hashtable plus two parallel ArrayLists in view order,
                    // where index i of the titles list belongs to index i of the internal names
                    // list. UpdateEntity relies on that pairing. A field that FindField cannot
                    // resolve, or a repeated name that makes Hashtable.Add throw, is caught and
                    // left out of all three.
                    View.ViewFields = HiddenView.ViewFields.ToStringCollection();
                    View.ViewFieldsMapped = new Hashtable();
                    View.ViewFilesMappedInternalName = new ArrayList();
                    View.ViewFilesMappedFieldTitles = new ArrayList();
                    foreach (string str in HiddenView.ViewFields)
                    {
                        try
                        {
                            string strTitle = FieldTypes.Field.FindField(View.ParentList, str).Title;
                            View.ViewFieldsMapped.Add(str, strTitle);
                            if (!View.ViewFilesMappedInternalName.Contains(
                                str))
                            {
                                View.ViewFilesMappedInternalName.Add(str);
                                View.ViewFilesMappedFieldTitles.Add(strTitle);
                            }
                        }
                        catch { }

                    }
                    // On WSS30, properties read from the view's web part override several values
                    // filled above, including Id, ViewBody, EntityName and ViewType.
                    if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
                    {
                        SetViewFieldValues(View, HiddenView.ID, View.ParentList.ParentWeb);
                    }
                }

                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ViewEntityFillLevel.WebPartPageFile))
                {
                    OperationHost.TestSetting("Lorvevex.PresentationPublisher.EventHandlers.WebPartPageUpdateEvent",
                                                Constants.WebPartEventSettings.ProcessUnSupportedWebParts.ToString());
                    // A view with a resolved user has its web parts read at user scope, otherwise
                    // at shared scope.
                    PersonalizationScope WebPartScope = PersonalizationScope.Shared;
                    if (View.User != null)
                    {
                        WebPartScope = PersonalizationScope.User;
                    }

                    // For shared views, finds the page file by DirName and FileName, falling back
                    // to the view's own URL. It then fills a WebPartPageEntity with contents and
                    // child containers and attaches it as the view's page.
                    if (!View.IsPersonalView)
                    {
                        WebPartPageOperations wpo = WebPartPageOperations.Create(OperationHost);
                        ReplicatorWebEntity wEnt = View.ParentList.ParentWeb;
                        SPFile csFile = wpo.findExistingFile(wEnt.GetSPWeb(), View.DirName, View.FileName);
                        // There appears to be a problem affecting the content stream and it being blank
                        // this is just a quick fix!
                        if (csFile == null || !csFile.Exists)
                        {
                            csFile = wEnt.GetSPWeb().GetFile(View.GetSPView().Url);
                        }

                        if (csFile != null && csFile.Exists)
                        {
                            WebPartPageEntity wpEnt = new WebPartPageEntity();
                            wpEnt.SetWebPartPageFile(wEnt, csFile, (int)WebPartScope);
                            wpo.FillEntity(wpEnt, (EntityFillLevel.Contents | EntityFillLevel.ChildContainers),
                                                ContentEntityFillLevel.Full, string.Empty);
                            wpEnt.User = View.User;
                            wpEnt.IsPageView = true;
                            View.WebPartPage = wpEnt;
                        }

                    }

                }
            }


        }

        /// <summary>
        /// Gets the ISPWebPart helper from the connection artifact for the web's site and reads the
        /// properties of the web part showing view ViewGuid. The entity is overwritten only when
        /// the result is valid. An exception partway keeps the assignments made before it.
        /// </summary>
        internal void SetViewFieldValues(ViewEntity viewEntity, Guid ViewGuid, ReplicatorWebEntity Web)
        {
            Entities.SOM.LookAndFeel.ISPWebPart oSPWebPart = null;
            Connections.SOM.Interfaces.ISOMConnectionArtifact tArtifact =
                (Connections.SOM.Interfaces.ISOMConnectionArtifact)OperationHost.Connection.FetchConnectionArtifactForEntity(Web.ParentSite);
            if (tArtifact != null)
                oSPWebPart = tArtifact.SharePointWebPart;

            if (oSPWebPart != null)
            {
                Entities.SOM.LookAndFeel.ISPWebPart spWebPart = oSPWebPart.GetWebPartProperties(Web, ViewGuid, 1);
                if (spWebPart != null && spWebPart.IsValid)
                {
                    try
                    {
                        viewEntity.Id = ViewGuid;
                        viewEntity.ViewBody = spWebPart.View;
                        viewEntity.BaseViewId = spWebPart.BaseViewID;
                        viewEntity.EntityName = spWebPart.DisplayName;
                        viewEntity.ViewType = spWebPart.Type;

                        // Webpart properties
                        viewEntity.ZoneId = spWebPart.ZoneID;
                        viewEntity.ZoneIndex = spWebPart.PartOrder;
                        viewEntity.Flags = spWebPart.Flags;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Reads the non-public ListViewXml property and returns the inner markup of its first View
        /// element, without the wrapper. "&lt;View Name='x'&gt;&lt;Query/&gt;&lt;/View&gt;" gives
        /// "&lt;Query/&gt;". A missing property gives an empty string, and an empty value is
        /// returned as is. Malformed XML makes LoadXml throw XmlException to the caller.
        /// </summary>
        internal string getListViewXml(SPView WebPartView)
        {
            string tString = string.Empty;
            System.Reflection.PropertyInfo pInfo = WebPartView.GetType().GetProperty("ListViewXml", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (pInfo != null)
            {
                tString = pInfo.GetValue(WebPartView, null) as string;
                if (tString != null && tString.Length > 0)
                {
                    XmlDocument tXml = new XmlDocument();
                    tXml.LoadXml(tString);
                    tString = tXml.SelectSingleNode("//View").InnerXml;
                }
            }
            return tString;
        }

        /// <summary>
        /// Reads SchemaXml through reflection, public or not. Returns null when the value is not a
        /// string.
        /// </summary>
        internal string getSchemaXml(SPView spView)
        {
            string str = string.Empty;
            Type type = spView.GetType();

            System.Reflection.PropertyInfo pInfo = type.GetProperty("SchemaXml", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            return pInfo.GetValue(spView, null) as string;

        }

        #endregion
        #region Methods used to check for conflicts
        /// <summary>
        /// Views never report a conflict, so every event proceeds.
        /// </summary>
        public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
        {
            return false;
        }
        #endregion
        #region Methods used to Delete  objects
        /// <summary>
        /// Deletes the bound view, or raises a warning when the target has no view. Every
        /// exception, the warning included, is rethrown as a Warning-level ReplicatorException that
        /// keeps only the message.
        /// </summary>
        public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
        {
            ViewEntity oEntity = (ViewEntity)TargetEntity;

            try
            {

                if (oEntity.GetSPView() != null)
                {
                    oEntity.Delete();
                }
                else
                {
                    throw new ReplicatorException(ResourceText.GetString("WARNING_DELETE_VIEW"), ReplicatorException.Level.Warning);
                }

            }
            catch (Exception e)
            {
                throw new ReplicatorException(e.Message, ReplicatorException.Level.Warning);
            }

        }
        #endregion
        #region Methods used to Update objects

        /// <summary>
        /// For shared views, first deletes any existing page file at the source DirName and
        /// FileName, ignoring errors. It then adds the view with the full field list. If that
        /// throws or returns null, it retries once with ViewFields cleared, which also empties
        /// NewEntity.ViewFields. A second failure propagates. Returns an entity of NewEntity's
        /// runtime type bound to the new view.
        /// </summary>
        public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
        {
            ViewEntity OEntity = (ViewEntity)OldEntity;
            ViewEntity NEntity = (ViewEntity)NewEntity;
            ViewEntity TEntity = null;
            ReplicatorListEntity ParEnt = (ReplicatorListEntity)ParentEntity;
            // ViewType holds the int stored by FillEntity's Enum.Parse, cast back to the
            // SharePoint enum.
            SPViewCollection.SPViewType vType = (SPViewCollection.SPViewType)NEntity.ViewType;

            SPView spView;

            try
            {
                if (!NEntity.IsPersonalView)
                {
                    SPFile csFile = WebPartPageOperations.Create(OperationHost).findExistingFile(ParEnt.ParentWeb.GetSPWeb(), NEntity.DirName, NEntity.FileName);
                    if (csFile != null)
                    {
                        csFile.Delete();
                    }
                }
            }
            catch { }


            spView = null;
            try
            {
                spView = ParEnt.GetViews().Add(NEntity.EntityName,
                                    NEntity.ViewFields,
                                    NEntity.Query,
                                    NEntity.RowLimit,
                                    NEntity.Paged,
                                    NEntity.DefaultView,
                                    vType,
                                    NEntity.IsPersonalView
                                    );
            }
            catch { }
            // The fallback view has no fields, and UpdateEntity's field rebuild adds those that
            // resolve on the target.
            if (spView == null)
            {
                NEntity.ViewFields.Clear();
                spView = ParEnt.GetViews().Add(NEntity.EntityName,
                                    NEntity.ViewFields,
                                    NEntity.Query,
                                    NEntity.RowLimit,
                                    NEntity.Paged,
                                    NEntity.DefaultView,
                                    vType,
                                    NEntity.IsPersonalView);
            }

            if (spView != null)
            {
                TEntity = createEntity(NEntity);
                TEntity.SetSPView(ParEnt, spView);
            }



            return TEntity;

        }
        /// <summary>
        /// Plain update, with both web-part options off.
        /// </summary>
        public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
        {
            return UpdateEntity(OldEntity, NewEntity, TargetEntity, IsNew, false, false);
        }

        /// <summary>
        /// Runs in order: revert or rewrite the target page, rebuild view fields and remap field
        /// names inside the source strings, copy the view properties and call Update, rename the
        /// page file, run the web-part hooks, then restore the web-part page. Returns the refreshed
        /// TargetEntity, whose view must be bound.
        /// </summary>
        public IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew, bool IsWebPartView,
                                        bool IsXsltListViewWebPart)
        {
            ViewEntity oEntity = (ViewEntity)OldEntity;
            ViewEntity NEntity = (ViewEntity)NewEntity;
            ViewEntity TEntity = (ViewEntity)TargetEntity;
            SPView spView = TEntity.GetSPView();

            SPFile vFile = TEntity.ParentList.ParentWeb.GetSPWeb().GetFile(spView.Url);

            try
            {
                // A page customized on the target but not on the source is reverted to its
                // definition. A failure here is rethrown with its inner exception.
                if (vFile.CustomizedPageStatus == SPCustomizedPageStatus.Customized &&
                    NEntity.ViewFileStatus != SPCustomizedPageStatus.Customized)
                {
                    vFile.RevertContentStream();
                }
            }
            catch (Exception ex)
            {
                throw new ReplicatorException(ex.Message, ex);
            }


            if (!string.IsNullOrEmpty(NEntity.ViewFileContents) && vFile != null && vFile.Exists)
            {
                string tString;
                tString = NEntity.ViewFileContents;

                // FileHelpers.UpdateAssemblyReferences receives the source page markup along with
                // the target file by reference.
                FileHelpers.UpdateAssemblyReferences(ref tString, true, ref vFile);
            }

            #region Update Individual Fields

            // Refreshes and re-reads the view so the field and property changes apply to current
            // server state, after the page was reverted or rewritten.
            TEntity.Refresh();
            spView = TEntity.GetSPView();

            // Clears the view's fields and re-adds each mapped field that resolves on the target,
            // first by internal name and then by title. For example, source "Status0" titled
            // "Status" might resolve to target "Status". The view then gets "Status", and each
            // quoted "Status0" in the six source strings becomes "Status". A field that resolves
            // nowhere has its FieldRef elements removed instead.
            if (NEntity.ViewFilesMappedInternalName != null)
            {
                spView.ViewFields.DeleteAll();
                ArrayList tViewFieldsMappedInternalName = NEntity.ViewFilesMappedInternalName;
                ArrayList tViewFieldsMappedFieldTitles = NEntity.ViewFilesMappedFieldTitles;
                for (int i = 0; i < tViewFieldsMappedInternalName.Count; i++)
                {
                    try
                    {
                        string thisInternalName = string.Empty;
                        string thisFieldName = string.Empty;
                        string thisFieldTitle = string.Empty;
                        Microsoft.SharePoint.SPField tField = null;
                        thisFieldName = tViewFieldsMappedInternalName[i].ToString();
                        // The titles list must be at least as long as the names list. A shorter
                        // one throws for that index, which the per-field catch absorbs.
                        thisFieldTitle = tViewFieldsMappedFieldTitles[i].ToString();
                        tField = FieldTypes.Field.FindField(TEntity.ParentList, thisFieldName);
                        if (tField == null)
                        {
                            tField = FieldTypes.Field.FindField(TEntity.ParentList, thisFieldTitle);
                        }
                        if (tField != null)
                        {

                            thisInternalName = tField.InternalName;

                            spView.ViewFields.Add(thisInternalName);
                            // Only quoted occurrences are replaced, so "\"Title\"" changes while
                            // names that merely contain it, such as Title0, are left alone.
                            if (thisFieldName != thisInternalName)
                            {
                                if (!string.IsNullOrEmpty(NEntity.ListViewXml))
                                    NEntity.ListViewXml = NEntity.ListViewXml.Replace("\"" + thisFieldName + "\"", "\"" + thisInternalName + "\"");
                                if (!string.IsNullOrEmpty(NEntity.SchemaXml))
                                    NEntity.SchemaXml = NEntity.SchemaXml.Replace("\"" + thisFieldName + "\"", "\"" + thisInternalName + "\"");
                                if (!string.IsNullOrEmpty(NEntity.ViewBody))
                                    NEntity.ViewBody = NEntity.ViewBody.Replace("\"" + thisFieldName + "\"", "\"" + thisInternalName + "\"");
                                if (!string.IsNullOrEmpty(NEntity.GroupByFooter))
                                    NEntity.GroupByFooter = NEntity.GroupByFooter.Replace("\"" + thisFieldName + "\"", "\"" + thisInternalName + "\"");
                                if (!string.IsNullOrEmpty(NEntity.GroupByHeader))
                                    NEntity.GroupByHeader = NEntity.GroupByHeader.Replace("\"" + thisFieldName + "\"", "\"" + thisInternalName + "\"");
                                if (!string.IsNullOrEmpty(NEntity.Query))
                                    NEntity.Query = NEntity.Query.Replace("\"" + thisFieldName + "\"", "\"" + thisInternalName + "\"");
                            }

                        }
                        else
                        {

                            // Both spellings, with and without a space before "/>", are removed. A
                            // FieldRef with other attributes matches neither and stays.
                            string fieldRefNostrip = "<FieldRef Name=\"" + thisFieldName + "\"/>";
                            string fieldRefStrip = "<FieldRef Name=\"" + thisFieldName + "\" />";
                            if (!string.IsNullOrEmpty(NEntity.ListViewXml))
                            {
                                NEntity.ListViewXml = NEntity.ListViewXml.Replace(fieldRefNostrip, "");
                                NEntity.ListViewXml = NEntity.ListViewXml.Replace(fieldRefStrip, "");
                            }
                            if (!string.IsNullOrEmpty(NEntity.SchemaXml))
                            {
                                NEntity.SchemaXml = NEntity.SchemaXml.Replace(fieldRefNostrip, "");
                                NEntity.SchemaXml = NEntity.SchemaXml.Replace(fieldRefStrip, "");
                            }
                            if (!string.IsNullOrEmpty(NEntity.ViewBody))
                            {
                                NEntity.ViewBody = NEntity.ViewBody.Replace(fieldRefNostrip, "");
                                NEntity.ViewBody = NEntity.ViewBody.Replace(fieldRefStrip, "");
                            }
                            if (!string.IsNullOrEmpty(NEntity.GroupByFooter))
                            {
                                NEntity.GroupByFooter = NEntity.GroupByFooter.Replace(fieldRefNostrip, "");
                                NEntity.GroupByFooter = NEntity.GroupByFooter.Replace(fieldRefStrip, "");
                            }
                            if (!string.IsNullOrEmpty(NEntity.GroupByHeader))
                            {
                                NEntity.GroupByHeader = NEntity.GroupByHeader.Replace(fieldRefNostrip, "");
                                NEntity.GroupByHeader = NEntity.GroupByHeader.Replace(fieldRefStrip, "");
                            }
                            if (!string.IsNullOrEmpty(NEntity.Query))
                            {
                                NEntity.Query = NEntity.Query.Replace(fieldRefNostrip, "");
                                NEntity.Query = NEntity.Query.Replace(fieldRefStrip, "");
                            }

                        }


                    }
                    catch
                    { }
                }
            }

            // AggregationsStatus is copied only when the source has one, so an empty value keeps
            // the target's setting.
            spView.Aggregations = NEntity.Aggregations;
            if (!string.IsNullOrEmpty(NEntity.AggregationsStatus))
            {
                spView.AggregationsStatus = NEntity.AggregationsStatus;
            }
            spView.DefaultView = NEntity.DefaultView;
            spView.DefaultViewForContentType = NEntity.DefaultViewForContentType;
            spView.Formats = NEntity.Formats;
            spView.GroupByFooter = NEntity.GroupByFooter;
            spView.GroupByHeader = NEntity.GroupByHeader;
            spView.Hidden = NEntity.Hidden;
            spView.EditorModified = NEntity.EditorModified;
            spView.IncludeRootFolder = NEntity.IncludeRootFolder;
            // The mobile settings may be rejected with ArgumentException or SPException. Either is
            // ignored and the other properties still apply.
            try
            {
                spView.MobileDefaultView = NEntity.MobileDefaultView;
                spView.MobileView = NEntity.MobileView;
            }
            catch (ArgumentException)
            { }
            catch (SPException)
            { }

            try
            {
                spView.OpenApplicationExtension = NEntity.OpenApplicationExtension;
            }
            catch
            { }

            try
            {
                spView.Paged = NEntity.Paged;
            }
            catch (NullReferenceException)
            {

            }

            spView.Query = NEntity.Query;
            spView.RowLimit = NEntity.RowLimit;
            spView.RowLimitExceeded = NEntity.RowLimitExceeded;

            try
            {
                // Scope is stored as an int and cast back. Any failure keeps the target's scope.
                spView.Scope = (SPViewScope)NEntity.Scope;
            }
            catch
            { }
            SPViewStyle style = null;
            // StyleId must be numeric. Convert.ToInt32 throws FormatException otherwise, and
            // nothing here catches it.
            if (!string.IsNullOrEmpty(NEntity.StyleId))
            {
                style = TEntity.ParentList.ParentWeb.GetSPWeb().ViewStyles.StyleByID(Convert.ToInt32(NEntity.StyleId));
                spView.ApplyStyle(style);
            }

            spView.Title = NEntity.EntityName;

            try
            {
                // The content type is matched by name first and otherwise rebuilt from the stored
                // id. Any failure leaves the target's content type as it was.
                if (!string.IsNullOrEmpty(NEntity.ContentTypeName))
                {
                    SPContentType viewContentType = TEntity.ParentList.GetSPList().ContentTypes[NEntity.ContentTypeName];
                    spView.ContentTypeId = viewContentType.Id;
                }
                else
                {
                    SPContentTypeId viewContentType = new SPContentTypeId(NEntity.ContentTypeId);
                    spView.ContentTypeId = viewContentType;
                }
            }
            catch { }
            spView.ViewBody = NEntity.ViewBody;
            spView.ViewData = NEntity.ViewData;
            spView.ViewEmpty = NEntity.ViewEmpty;
            spView.ViewFooter = NEntity.ViewFooter;
            spView.ViewHeader = NEntity.ViewHeader;
            // Commits all the assignments above in one call. The rename below reads the view's URL
            // after this commit.
            spView.Update();

            // URL could change.

            try
            {
                // Renames the page file when the view URL does not contain the source FileName,
                // compared case-insensitively, or differs from the source Url. The new name is
                // FileName, or the last segment of NEntity.Url when the URLs differ. For example,
                // "Lists/Docs/Forms/AllItems.aspx" with source Url ".../Forms/Mine.aspx" moves the
                // file to ".../Forms/Mine.aspx". Errors are swallowed.
                if (spView.Url.ToUpper().IndexOf(NEntity.FileName.ToUpper()) < 0 || spView.Url != NEntity.Url)
                {
                    SPFile csFile = TEntity.ParentList.ParentWeb.GetSPWeb().GetFile(spView.Url);
                    int index = 0;
                    index = csFile.ServerRelativeUrl.LastIndexOf("/");
                    if (index > 0)
                    {
                        string fName = csFile.ServerRelativeUrl.Substring(index + 1, csFile.ServerRelativeUrl.Length - index - 1);
                        string newName = NEntity.FileName;
                        string dName = csFile.ServerRelativeUrl.Substring(0, index);

                        if (spView.Url != NEntity.Url)
                        {
                            index = NEntity.Url.LastIndexOf("/");
                            newName = NEntity.Url.Substring(index + 1, NEntity.Url.Length - index - 1);
                        }
                        if (dName[0] == '/')
                        {
                            dName = dName.Substring(1, dName.Length - 1);
                        }

                        if (newName != null && newName.Length > 0)
                        {
                            // Replace swaps every occurrence of "/" + old name in the file URL.
                            // MoveTo's true argument overwrites a file already at the new URL.
                            string tempUrl = csFile.Url.Replace("/" + fName, "/" + newName);

                            csFile.MoveTo(tempUrl, true);
                        }
                    }

                }
            }
            catch
            { }

            // If this is being set as a Web Part View then we need to update the web part information.
            if (IsWebPartView)
            {
                // Virtual hook that is empty in this class.
                updateWebPartView(OldEntity, NewEntity, TargetEntity, IsXsltListViewWebPart);
            }

            // On WSS30, writes the view body, base view id, zone, order and flags to the view's
            // web part through the connection's ISPWebPart helper, ignoring failures.
            if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
            {
                Entities.SOM.LookAndFeel.ISPWebPart oSPWebPart = null;
                Connections.SOM.Interfaces.ISOMConnectionArtifact tArtifact =
                    (Connections.SOM.Interfaces.ISOMConnectionArtifact)OperationHost.Connection.FetchConnectionArtifactForEntity(
                                                                        TEntity.ParentList.ParentWeb.ParentSite);
                if (tArtifact != null)
                    oSPWebPart = tArtifact.SharePointWebPart;

                if (oSPWebPart != null)
                {
                    try
                    {
                        oSPWebPart.SetWebPartProperties(TEntity.ParentList.ParentWeb, spView.ID, NEntity.BaseViewId, NEntity.ViewBody,
                                                        NEntity.ZoneId, NEntity.ZoneIndex, -1, NEntity.Flags, 1);
                    }
                    catch
                    { }
                }
            }

            // Refreshes again so the returned entity shows the committed view, rename and web-part
            // changes.
            TEntity.Refresh();
            #endregion

            // Are we restoring the Webpart page notes?

            if (NEntity.WebPartPage != null)
            {
                // Rebuilds a page entity on the target view's file, using a new list holding the
                // source's ordered web parts, the source scope and the IsPageView flag.
                // WebPartPageOperations.UpdateEntity then receives the source page as both old and
                // new.
                WebPartPageEntity tWebPartPage = NEntity.WebPartPage;
                SPFile csFile = TEntity.ParentList.ParentWeb.GetSPWeb().GetFile(TEntity.GetSPView().ServerRelativeUrl);
                WebPartPageEntity nWPEntity = new WebPartPageEntity();
                nWPEntity.WebPartListOrdered = new ArrayList();
                nWPEntity.WebPartListOrdered.AddRange(tWebPartPage.WebPartListOrdered);
                nWPEntity.ParentView = TEntity;


                nWPEntity.SetWebPartPageFile(TEntity.ParentList.ParentWeb, csFile, NEntity.WebPartPage.WebPartScope);
                nWPEntity.IsPageView = tWebPartPage.IsPageView;
                WebPartPageOperations.Create(OperationHost).UpdateEntity(tWebPartPage, tWebPartPage, nWPEntity, false);

            }

            return TEntity;
        }

        /// <summary>
        /// Override point for web-part views. It does nothing here.
        /// </summary>
        protected virtual void updateWebPartView(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsXsltListViewWebPart)
        { }

        #endregion
        #region Methods used to Lock objects
        /// <summary>
        /// Calls lockEntity with IgnoreEvent forced to true, whatever the caller passes, and with
        /// AllServers true.
        /// </summary>
        public override void LockEntity(int EventId,
                                            IEntity ParentEntity,
                                            IEntity OldEntity,
                                            IEntity NewEntity,
                                            IEntity TargetEntity,
                                            bool IgnoreEvent,
                                            bool ForceAdded)
        {
            lockEntity(EventId, ParentEntity, OldEntity, NewEntity, TargetEntity, true,
                        ForceAdded, true);
        }

        /// <summary>
        /// Registers locks for everything a view change can touch. This covers the view's title and
        /// id under its list, its form and file names under the web, every view and form of the
        /// parent list, and views of lists used by web parts on the page. It also covers the title
        /// resource id, file events by full URL and leaf name, every WebFileDelete, the old page
        /// file and site navigation.
        /// </summary>
        protected virtual void lockEntity(int EventId,
                                            IEntity ParentEntity,
                                            IEntity OldEntity,
                                            IEntity NewEntity,
                                            IEntity TargetEntity,
                                            bool IgnoreEvent,
                                            bool ForceAdded,
                                            bool AllServers)
        {
            ViewEntity OEntity = (ViewEntity)OldEntity;
            ViewEntity NEntity = (ViewEntity)NewEntity;
            ReplicatorListEntity ParEnt = (ReplicatorListEntity)ParentEntity;
            ReplicatorWebEntity WebEntity = ParEnt.ParentWeb;
            // The file URL defaults to OldEntity.FileName. It is replaced by the target view's Url
            // when a target exists, or by the new entity's DirName/FileName otherwise.
            string ServerRelativeUrl = OEntity.FileName;

            if (TargetEntity != null)
            {
                SPView spView = ((ViewEntity)TargetEntity).GetSPView();
                Guid listId = spView.ParentList.ID;
                string viewTitle = spView.Title;
                // The assembly can rename files through cascade if we don't lock the
                // file name we will miss the rename event.
                if (EventId == (int)EventIds.ViewEvents.ViewUpdate ||
                        EventId == (int)EventIds.ViewEvents.ViewAdd)
                {
                    OperationHost.LockEntity((int)EventIds.ViewEvents.ViewUpdate, listId, viewTitle, IgnoreEvent, ForceAdded);
                    OperationHost.LockEntity((int)EventIds.ViewEvents.ViewAdd, listId, viewTitle, IgnoreEvent, ForceAdded);
                }
                else
                {
                    // Changed the entity id to a string here can't see a problem with it.  Was making no sense as a guid.
                    OperationHost.LockEntity(EventId, listId, viewTitle, IgnoreEvent, ForceAdded);
                    // Other events are locked twice: by title and by the view id as a string.
                    OperationHost.LockEntity(EventId, listId, spView.ID.ToString(), IgnoreEvent, ForceAdded);
                }
                ServerRelativeUrl = spView.Url;

                #region Lock Form

                string viewFileName = spView.Url;
                string[] viewFileNames = viewFileName.Split('/');
                // Keeps the leaf of the URL, so "Lists/Docs/Forms/AllItems.aspx" gives
                // "AllItems.aspx", and the FormAdd lock uses that name under the web id.
                if (viewFileNames.Length > 0)
                {
                    viewFileName = viewFileNames[viewFileNames.Length - 1];
                }
                OperationHost.LockEntity((int)EventIds.ListEvents.FormAdd, WebEntity.GetSPWeb().ID, viewFileName, true, ForceAdded);

                #endregion
            }
            else
            {
                ServerRelativeUrl = NEntity.DirName + "/" + NEntity.FileName;
            }

            // AllServers sets IgnoreEvents for the whole list's views: true when called through
            // LockEntity, false through CascadeEntity.
            if (AllServers)
            {
                LockViews(OperationHost, WebEntity, ParEnt, true, true, false);
            }
            else
            {
                LockViews(OperationHost, WebEntity, ParEnt, true, false, false);
            }
            if (NEntity != null)
            {
                if (NEntity.WebPartPage != null)
                {
                    foreach (WebPartEntity _Wp in NEntity.WebPartPage.WebPartListOrdered)
                    {
                        if (!string.IsNullOrEmpty(_Wp.ListName))
                        {
                            ReplicatorListEntity tParentListEntity = null;
                            try
                            {
                                tParentListEntity = new ReplicatorListEntity();
                                // A web-part list name that does not exist in the web throws
                                // ArgumentException, and that list is skipped.
                                tParentListEntity.SetSPList(WebEntity, WebEntity.GetSPWeb().Lists[_Wp.ListName]);
                            }
                            catch (ArgumentException)
                            {
                                tParentListEntity = null;
                            }
                            if (tParentListEntity != null)
                            {
                                foreach (SPView _WpView in tParentListEntity.GetViews())
                                {
                                    Guid tListId = _WpView.ParentList.ID;
                                    string tViewTitle = _WpView.Title;
                                    // Locking the web parts this view is consuming!
                                    try
                                    {
                                        OperationHost.LockEntity((int)EventIds.ViewEvents.ViewUpdate, tListId, tViewTitle, IgnoreEvent, ForceAdded);
                                        // Each consumed view is locked under both its list id and
                                        // its web id, for update, add and delete.
                                        OperationHost.LockEntity((int)EventIds.ViewEvents.ViewUpdate, _WpView.ParentList.ParentWeb.ID, tViewTitle, IgnoreEvent, ForceAdded);
                                        OperationHost.LockEntity((int)EventIds.ViewEvents.ViewAdd, tListId, tViewTitle, IgnoreEvent, ForceAdded);
                                        OperationHost.LockEntity((int)EventIds.ViewEvents.ViewAdd, _WpView.ParentList.ParentWeb.ID, tViewTitle, IgnoreEvent, ForceAdded);
                                        OperationHost.LockEntity((int)EventIds.ViewEvents.ViewDelete, tListId, tViewTitle, IgnoreEvent, ForceAdded);
                                        OperationHost.LockEntity((int)EventIds.ViewEvents.ViewDelete, _WpView.ParentList.ParentWeb.ID, tViewTitle, IgnoreEvent, ForceAdded);
                                    }
                                    catch
                                    { }
                                }
                            }
                        }
                    }
                }
                OperationHost.LockEntity((int)EventIds.ViewEvents.ViewUpdate, ParEnt.EntityId, NEntity.EntityName, IgnoreEvent, ForceAdded);
                OperationHost.LockEntity((int)EventIds.ViewEvents.ViewAdd, ParEnt.EntityId, NEntity.EntityName, IgnoreEvent, ForceAdded);
                OperationHost.LockEntity((int)EventIds.ViewEvents.ViewDelete, ParEnt.EntityId, NEntity.EntityName, IgnoreEvent, ForceAdded);
                // Locking by the resource id as this is the way that the GoTo links(Menu) are authored.
                if (NEntity.TitleResourceId != null && NEntity.TitleResourceId != NEntity.EntityName)
                {
                    OperationHost.LockEntity((int)EventIds.ViewEvents.ViewUpdate, ParEnt.EntityId, NEntity.TitleResourceId, IgnoreEvent, ForceAdded);
                    OperationHost.LockEntity((int)EventIds.ViewEvents.ViewAdd, ParEnt.EntityId, NEntity.TitleResourceId, IgnoreEvent, ForceAdded);
                    OperationHost.LockEntity((int)EventIds.ViewEvents.ViewDelete, ParEnt.EntityId, NEntity.TitleResourceId, IgnoreEvent, ForceAdded);
                }

                #region Lock Form
                OperationHost.LockEntity((int)EventIds.ListEvents.FormAdd, WebEntity.GetSPWeb().ID, NEntity.FileName, true, ForceAdded);
                #endregion

            }

            // File events are locked under Guid.Empty and under the web id, once for the full URL
            // and again for its leaf name.
            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileUpdate, Guid.Empty, ServerRelativeUrl, true, ForceAdded);
            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileAdd, Guid.Empty, ServerRelativeUrl, true, ForceAdded);
            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileDelete, Guid.Empty, ServerRelativeUrl, true, ForceAdded);


            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileUpdate, WebEntity.GetSPWeb().ID, ServerRelativeUrl, true, ForceAdded);
            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileAdd, WebEntity.GetSPWeb().ID, ServerRelativeUrl, true, ForceAdded);
            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileDelete, WebEntity.GetSPWeb().ID, ServerRelativeUrl, true, ForceAdded);

            string lName = ServerRelativeUrl;
            int index = 0;
            index = ServerRelativeUrl.LastIndexOf("/");
            // The leaf name follows the last slash. "Lists/Docs/Forms/AllItems.aspx" gives
            // "AllItems.aspx", and a URL without a slash, or with one only at index 0, is used
            // whole.
            if (index > 0)
            {
                lName = lName.Substring(index + 1, lName.Length - index - 1);
            }

            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileUpdate, Guid.Empty, lName, true, ForceAdded);
            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileAdd, Guid.Empty, lName, true, ForceAdded);
            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileDelete, Guid.Empty, lName, true, ForceAdded);
            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileUpdate, WebEntity.GetSPWeb().ID, lName, true, ForceAdded);
            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileAdd, WebEntity.GetSPWeb().ID, lName, true, ForceAdded);
            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileDelete, WebEntity.GetSPWeb().ID, lName, true, ForceAdded);
            // Lock ALL file operations
            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileDelete, Guid.Empty, string.Empty, true, ForceAdded);
            // An empty name locks WebFileDelete for every file, both globally and within the web.
            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileDelete, WebEntity.GetSPWeb().ID, string.Empty, true, ForceAdded);

            try
            {
                // The old page file is also delete-locked by its UniqueId. Lookup failures are
                // ignored.
                SPFile OldWebPartPageFile =
                    WebPartPageOperations.Create(OperationHost).findExistingFile(WebEntity.GetSPWeb(), OEntity.DirName, OEntity.FileName);
                if (OldWebPartPageFile != null)
                    OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileDelete, OldWebPartPageFile.UniqueId, string.Empty, true, ForceAdded);
            }
            catch
            { }

            try
            {
                SiteNavigationOperations.SiteNavigationLock(OperationHost, WebEntity, true, ForceAdded);
            }
            catch
            { }
        }

        /// <summary>
        /// Resolves the list by title and delegates to the list overload. Any failure, including a
        /// missing title, is swallowed and locks nothing.
        /// </summary>
        internal static void LockViews(
                                        IEntityOperationHost OperationHost,
                                        ReplicatorWebEntity ParentWeb,
                                        string ListTitle,
                                        bool LockFileEvents,
                                        bool IgnoreEvents,
                                        bool ForceAdded)
        {
            try
            {
                ReplicatorListEntity ListEnt = new ReplicatorListEntity();
                ListEnt.SetSPList(ParentWeb, ParentWeb.GetSPWeb().Lists[ListTitle]);
                if (ListEnt != null && ListEnt.GetSPList() != null)
                {
                    LockViews(OperationHost, ParentWeb, ListEnt, LockFileEvents, IgnoreEvents, ForceAdded);
                }
            }
            catch
            { }


        }

        /// <summary>
        /// Locks every view and then every form of the list. The first exception ends both loops
        /// silently, so the remaining items stay unlocked.
        /// </summary>
        internal static void LockViews(IEntityOperationHost OperationHost,
                                            ReplicatorWebEntity ParentWeb,
                                            ReplicatorListEntity List,
                                            bool LockFileEvents,
                                            bool IgnoreEvents,
                                            bool ForceAdded)
        {
            try
            {
                foreach (SPView spViewTemp in List.GetSPList().Views)
                {
                    LockView(OperationHost, ParentWeb, spViewTemp, LockFileEvents, IgnoreEvents, ForceAdded);
                }
                foreach (SPForm spForm in List.GetSPList().Forms)
                {
                    LockForm(OperationHost, ParentWeb, spForm);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Locks FormAdd for the leaf of the form URL under the web id, with IgnoreEvent true and
        /// ForceAdded false. The navigation lock is outside the try, so its exceptions reach
        /// LockViews, whose catch ends the loop.
        /// </summary>
        internal static void LockForm(IEntityOperationHost OperationHost,
                                        ReplicatorWebEntity DestinationWeb,
                                        SPForm SPForm)
        {
            try
            {
                string ftitle = SPForm.ServerRelativeUrl;
                string[] tstr = ftitle.Split('/');
                if (tstr.Length > 0)
                {
                    ftitle = tstr[tstr.Length - 1];
                }
                OperationHost.LockEntity((int)EventIds.ListEvents.FormAdd, DestinationWeb.GetSPWeb().ID,
                                                    ftitle, true, false);
            }
            catch { }
            SiteNavigationOperations.SiteNavigationLock(OperationHost, DestinationWeb, true, false);
        }

        /// <summary>
        /// Locks update, add and delete by view title under the list id, and FormAdd by URL leaf
        /// under the web. When LockFileEvents is set, it also locks file update and add by file
        /// name, where a failed GetFile leaves the name empty and the locks still go in. Site
        /// navigation is locked last.
        /// </summary>
        internal static void LockView(IEntityOperationHost OperationHost,
                                        ReplicatorWebEntity ParentWeb,
                                        SPView spViewTemp,
                                        bool LockFileEvents,
                                        bool IgnoreEvents,
                                        bool ForceAdded)
        {
            try
            {
                string tViewTitle = string.Empty;
                tViewTitle = spViewTemp.Title;
                try
                {
                    OperationHost.LockEntity((int)EventIds.ViewEvents.ViewUpdate, spViewTemp.ParentList.ID, tViewTitle, IgnoreEvents, ForceAdded);
                    OperationHost.LockEntity((int)EventIds.ViewEvents.ViewAdd, spViewTemp.ParentList.ID, tViewTitle, IgnoreEvents, ForceAdded);
                    OperationHost.LockEntity((int)EventIds.ViewEvents.ViewDelete, spViewTemp.ParentList.ID, tViewTitle, IgnoreEvents, ForceAdded);

                    #region Lock Form
                    string viewFileName = string.Empty;
                    viewFileName = spViewTemp.Url;
                    string[] viewFileNames = viewFileName.Split('/');
                    if (viewFileNames.Length > 0)
                    {
                        viewFileName = viewFileNames[viewFileNames.Length - 1];
                    }
                    OperationHost.LockEntity((int)EventIds.ListEvents.FormAdd, ParentWeb.EntityId, viewFileName, IgnoreEvents, ForceAdded);
                    #endregion
                }
                catch
                { }
                try
                {
                    if (LockFileEvents)
                    {
                        string tfileName = string.Empty;
                        try
                        {
                            tfileName = ParentWeb.GetSPWeb().GetFile(spViewTemp.Url).Name;
                        }
                        catch
                        { }
                        OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileUpdate, ParentWeb.EntityId, tfileName, IgnoreEvents, ForceAdded);
                        OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileAdd, ParentWeb.EntityId, tfileName, IgnoreEvents, ForceAdded);
                    }
                }
                catch
                {
                }
            }
            catch
            { }
            SiteNavigationOperations.SiteNavigationLock(OperationHost, ParentWeb, true, ForceAdded);
        }

        #endregion
        #region Methods used to Descriptions of objeccts
        /// <summary>
        /// Shows the URL, then the name in parentheses, for example
        /// "/sites/a/Lists/Docs/Forms/AllItems.aspx (All Documents)".
        /// </summary>
        public override string GenerateEntityDescription(IEntity Entity)
        {
            ViewEntity OEntity = (ViewEntity)Entity;
            return string.Format("{0} ({1})", OEntity.ServerRelativeUrl, OEntity.EntityName);
        }
        #endregion
        #region EntityOperations_5_5_0 - c changed methods - CascadeEntity

        /// <summary>
        /// Clears the host's locks first, then registers fresh ones and queues the event under the
        /// list event group. A delete locks only the view's title under its list id. Any other
        /// event calls lockEntity with IgnoreEvent and AllServers both false.
        /// </summary>
        public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
        {
            if (EventId != (int)EventIds.ViewEvents.ViewDelete)
            {
                OperationHost.Unlock();
                lockEntity(EventId, TargetEntity.ParentEntity, OldEntity, NewEntity, TargetEntity, false, ForceAdd, false);
                OperationHost.AddEvent(OldEntity, TargetEntity, EventGroupIds.ListEvents, EventId, string.Empty, ForceAdd, QueueSetName, ClassificationId);
            }
            else
            {
                OperationHost.Unlock();
                ViewEntity oEntity = (ViewEntity)TargetEntity;
                OperationHost.LockEntity(EventId, oEntity.ParentList.EntityId, oEntity.EntityName, false, ForceAdd);
                OperationHost.AddEvent(OldEntity, TargetEntity, EventGroupIds.ListEvents, EventId, string.Empty, ForceAdd, QueueSetName, ClassificationId);
            }

        }

        #endregion

        /// <summary>
        /// Bit flags tested one group at a time in FillEntity. Values combine with OR, so Metadata
        /// | ViewFields is 16 + 64 = 80.
        /// </summary>
        [Flags]
        public enum ViewEntityFillLevel
        {
            None = 0,
            Full = 1,
            ViewPage = 2,
            Aggregations = 4,
            ContentType = 8,
            Metadata = 16,
            Schemas = 32,
            ViewFields = 64,
            WebPartPageFile = 128
        }
    }

}
