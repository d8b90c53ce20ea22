using System;
using System.Data;
using Lorvevex.Replicator.EventHandlers;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
using Brabefen.Entities;
using Brabefen.Replicator.EventControllers;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM;
using Microsoft.SharePoint;
using Brabefen.Replicator.Utilities;
using System.Collections.Generic;
using System.Security;


namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// List event
    /// </summary>
    public class ListEvent : WebEvent
    {
        /// <summary>
        /// Hides the base Events enum; the values must match the codes routed to ListEvent by
        /// EventFactory (100 to 103) and the shared restore code 3301.
        /// </summary>
        public new enum Events
        {
            ListAdd = 100,
            ListUpdate = 101,
            ListDelete = 102,
            ListClear = 103,
            ListPermissionAdd = 200,
            ListPermissionUpdate = 201,
            ListPermissionDelete = 202,
            RecycleBinRestore = 3301
        }

        private const int LIST_TEMPLATE_SOLUTIONCATALOG = 121;

        /// <summary>
        /// -2 means not yet read; -1 from the base means the base type is unknown, so it is read
        /// from the live source list.
        /// </summary>
        private int _listBaseType = -2;

        public ListEvent() { }

        public ListEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        /// <summary>
        /// Copies the list's ID, template and title onto the event, then fills the site fields from
        /// the list's parent web.
        /// </summary>
        public void SetList(SPList List)
        {
            // map properties for list
            ListID = List.ID;
            ListTemplateType = (int)List.BaseTemplate;
            ItemName = List.Title;
            // map common site settings
            SetWeb(List.ParentWeb);
        }

        public SPBaseType ListBaseType
        {
            get
            {
                if (_listBaseType == -2)
                {
                    // The value is cached after the first read, so later changes to the base value
                    // are not seen by this property.
                    _listBaseType = base.ListBaseType;
                    if (_listBaseType == -1)
                    {
                        _listBaseType = (int)this.SourceList.GetSPList().BaseType;
                    }
                }

                return (SPBaseType)_listBaseType;
            }
        }

        /// <summary>
        /// Uses the live source list as the reference list; this throws if the source list cannot
        /// be loaded.
        /// </summary>
        protected string getListRelativePath(string RelativePath)
        {
            return this.getListRelativePath(this.SourceList.GetSPList(), RelativePath);
        }

        /// <summary>
        /// This function is generally used by menu views or web part deployments.  They are defined by the Url attribute with a relative Url
        /// for site scoped settings and a system one for farm scoped ones.  We need to make a distinction between how these Urls are represented.
        /// EX
        /// View Url="/SUBSITE/PAGES/CERTIFIED.ASPX" -- site scoped view.  Needs to be recalculated between maps
        /// WebPart Url="http://server/1.0project/RFIs/SUBSITE/_catalogs/wp/webpart name.dwp" -- farm scoped web part.  Should not be changed between maps
        /// EX
        /// Menu View Src Url="RFIs/Forms/AllItems.aspx" -- site scoped view.  Needs to be recalculated between maps
        /// LookAndFeel.ListTemplate Type="User Solutions Scoped List" Url="/_catalogs/users/Lists/HHHHsSimpleQuestionnaire"
        /// 
        /// The two rules above are important for detecting the right method to pass these locations through
        /// If the Url starts with the http:// rule then it's a fully qualified farm scoped attribute and we should not modify it
        /// If the Url does not begin with http:// then it is a site scoped attribute and needs to be recalculated
        /// </summary>
        /// <param name="RelativePath">string</param>
        /// <returns>string</returns>
        protected string getListRelativePath(SPList OldList, string RelativePath)
        {
            // Returns the path below the list root, ending in "/". For example,
            // "RFIs/Forms/AllItems.aspx" with a root of "/RFIs" becomes
            // "/RFIs/Forms/AllItems.aspx/", and the result is "Forms/AllItems.aspx/". Throws
            // ReplicatorException if no root can be found in the path.
            string listRootURL;
            string listRelativePath = string.Empty;
            if (RelativePath == string.Empty)
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(RelativePath))
            {
                // A path starting with "HTTP" in any case is a full URL, compared against the
                // full web URL of the source list.
                if (RelativePath.StartsWith("HTTP", StringComparison.OrdinalIgnoreCase))
                {
                    // The full-URL root is always taken from the source list, even when a
                    // different OldList is passed in.
                    listRootURL = this.SourceList.GetSPList().ParentWeb.Url + "/" + this.SourceList.GetSPList().RootFolder.Url + "/";
                }
                else
                {
                    // A leading "/" is added so the path lines up with the server-relative root
                    // URL.
                    if (RelativePath.IndexOf("/") != 0)
                    {
                        RelativePath = "/" + RelativePath;
                    }
                    listRootURL = OldList.RootFolder.ServerRelativeUrl + "/";
                }

                // A trailing "/" is added to both path and root so that a root such as "/RFIs/"
                // does not match inside "/RFIs2/".
                if (!RelativePath.EndsWith("/"))
                {
                    RelativePath = RelativePath + "/";
                }

                int iSearchIndex = RelativePath.IndexOf(listRootURL);
                if (iSearchIndex == -1)
                {
                    // Fallback used only for list replication maps: each server in the first
                    // ";"-separated group of SpecificServer is tried in order, and the first root
                    // that is found inside the path wins.
                    if (!string.IsNullOrEmpty(this.SpecificServer))
                    {
                        if (ReplicationMap is Lorvevex.Replicator.ReplicationMaps.ListReplicationMap)
                        {
                            string[] serverIDs = null;
                            try
                            {
                                // Any failure while splitting leaves serverIDs null, and the
                                // fallback is then skipped.
                                serverIDs = this.SpecificServer.Split(';')[0].Split(',');
                            }
                            catch
                            { }

                            if (serverIDs != null && serverIDs.Length > 0)
                            {
                                foreach (string idStr in serverIDs)
                                {
                                    Lorvevex.Replicator.ReplicationMaps.ReplicationMapServer server = null;
                                    try
                                    {
                                        // A non-numeric ID or an unknown server is ignored, and
                                        // the loop moves on to the next ID.
                                        server = (ReplicationMap as ReplicationMap).Servers.GetReplicationMapServerByServerID(Int32.Parse(idStr));
                                    }
                                    catch
                                    { }

                                    if (server != null)
                                    {
                                        if (RelativePath.ToUpper().StartsWith("HTTP"))
                                        {
                                            // Cut off the URL, we don't need it anymore
                                            RelativePath = new Uri(RelativePath).LocalPath;
                                        }
                                        // Collapses doubled slashes in the configured server URL
                                        // before searching.
                                        listRootURL = server.ServerRelativeURL.Replace("//", "/");
                                        iSearchIndex = RelativePath.IndexOf(listRootURL);
                                        if (iSearchIndex != -1)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (iSearchIndex == -1)
                {
                    // Reached when neither the list root nor any configured server root occurs in
                    // the path.
                    throw new ReplicatorException(ResourceText.GetString("UNABLE_DETERMINE_FLDR", new object[] { RelativePath }));
                }
                else
                {
                    // Set the path to be relative to the list
                    listRelativePath = RelativePath.Substring(iSearchIndex + (listRootURL).Length);
                }
            }
            return listRelativePath;
        }

        /// <summary>
        /// Marks events on document libraries with SubEventTypeId 1. If the source list cannot be
        /// loaded, the sub type is left unchanged and packaging still goes ahead.
        /// </summary>
        public override bool PrePackageEvent(ReplicationMap Map)
        {
            SPList oOldList = null;
            try
            {
                oOldList = this.SourceList.GetSPList();
            }
            catch { }

            if (oOldList != null && oOldList.BaseType == SPBaseType.DocumentLibrary)
            {
                this.SubEventTypeId = 1;
            }

            return true;
        }

        protected override List<string> buildParentRepositoryId()
        {
            List<string> oIDs = base.buildParentRepositoryId();
            // A deleted list is not added as a parent repository ID, so the event is grouped only
            // under the web's IDs.
            if (this.ListID != Guid.Empty && this.EventTypeId != (int)Events.ListDelete)
            {
                oIDs.Add(this.ListID.ToString());
            }
            return oIDs;
        }

        /// <summary>
        /// Errors are logged and not rethrown, so the caller may receive a partly built entity.
        /// EntityFilled is always true.
        /// </summary>
        protected internal override IEntity RetrieveOldEntity(IReplicatorEventController EventController, out bool EntityFilled)
        {
            ReplicatorListEntity oOldEntity = null;
            try
            {

                oOldEntity = new ReplicatorListEntity();
                if (this.SourceWeb == null || this.SourceWeb.SPWeb == null)
                {
                    // The web being gone only marks the event as skipped; the next line still
                    // reads SourceWeb.Entity, and any exception it causes is caught below.
                    EventController.Event.MarkSystemSkipped(ResourceText.GetString("WARNING_WEB_DELETED"));
                }

                oOldEntity.ParentEntity = SourceWeb.Entity;
                if (this.EventTypeId == (int)ListEvent.Events.ListAdd || this.EventTypeId == (int)ListEvent.Events.ListUpdate ||
                  this.EventTypeId == (int)ListEvent.Events.ListClear)
                {
                    // adding a list, get the entity we need to add
                    oOldEntity = this.SourceList;
                    if (this.SourceList != null)
                    {
                        EventController.EntityOperations.FillEntity(oOldEntity,
                            (Brabefen.Entities.EntityFillLevel)1,
                            (Brabefen.Entities.ContentEntityFillLevel)0,
                            string.Empty);
                    }

                    // PreviousName takes priority so that a renamed list can still be found under
                    // its old title.
                    if (string.IsNullOrEmpty(this.PreviousName))
                    {
                        oOldEntity.Title = this.ItemName;
                    }
                    else
                    {
                        oOldEntity.Title = this.PreviousName;
                    }
                }
                else
                {
                    oOldEntity.Title = this.ItemName;
                    oOldEntity.Title = EventController.EntityOperations.OperationHost.GetRemappedEntityName(oOldEntity.Title);
                }

                // For a recycle bin restore, the root folder name is taken from the text after the
                // first ':' in SourceData; without a ':' it stays empty.
                if (((ControllerEvent)EventController.Event).EventType == (int)ListEvent.Events.RecycleBinRestore)
                {
                    if (string.IsNullOrEmpty(oOldEntity.RootFolderName))
                    {
                        string[] arrRootFolderUrl = this.SourceData.Split(':');
                        oOldEntity.EntityName = SourceList.GetSPList().Title;
                        oOldEntity.RootFolderName = arrRootFolderUrl.Length > 1 ? arrRootFolderUrl[1] : string.Empty;
                    }
                }
                else if (!string.IsNullOrEmpty(this.SourceData))
                {
                    oOldEntity.Title = this.SourceData;
                    oOldEntity.Title = EventController.EntityOperations.OperationHost.GetRemappedEntityName(oOldEntity.Title);
                }
            }
            catch (Exception ex)
            {
                ReplicatorException.LogErrorException(ex);
            }

            EntityFilled = true;
            return oOldEntity;
        }

        protected internal override IEntity RetrieveNewEntity(IReplicatorEventController EventController, IEntity OldEntity, out bool EntityFilled)
        {
            EntityFilled = true;
            ReplicatorListEntity newEntity = null;

            try
            {

                ControllerEvent eventArgs = (ControllerEvent)EventController.Event;

                // Restore and clear events return null here, which means no new entity is built
                // for them.
                if (eventArgs.EventType != (int)ListEvent.Events.RecycleBinRestore && eventArgs.EventType != (int)ListEvent.Events.ListClear)
                {
                    newEntity = (ReplicatorListEntity)EventController.EntityOperations.FindEntity(this.SourceWeb.Entity, eventArgs.OldEntity, eventArgs.NewEntity);

                    // The base fill level of 126 always has ChildrenFull added; Fields is
                    // added only when the ListEvent setting with value 5 is turned on.
                    ReplicatorListEntity.ListEntityFillLevel fillLevel = (ReplicatorListEntity.ListEntityFillLevel)126;

                    ReplicatorEventController re = (ReplicatorEventController)EventController;
                    bool testResult = false;
                    object testValue = null;
                    testResult = re.TestSetting(testResult, "Lorvevex.Replicator.EventHandlers.ListEvent", ((Brabefen.EntityOperations.SOM.ListOperations.ListEventSettings)5).ToString(), out testValue);
                    if (testResult)
                    {
                        fillLevel = fillLevel | ReplicatorListEntity.ListEntityFillLevel.Fields; //1024
                    }
                    fillLevel = fillLevel | ReplicatorListEntity.ListEntityFillLevel.ChildrenFull;

                    EventController.EntityOperations.FillEntity(newEntity, (Brabefen.Entities.EntityFillLevel)2, fillLevel, SourceData);
                }
            }
            catch (ArgumentException ae)
            {
                if (ThrowException)
                {
                    ReplicatorException rEx = new ReplicatorException(ResourceText.GetString("LIST_DNE"), ReplicatorException.Level.Information);
                    throw rEx;
                }
            }

            if (newEntity != null)
            {
                newEntity.Title = EventController.EntityOperations.OperationHost.GetRemappedEntityName(newEntity.Title);
            }
            return newEntity;
        }
        /// <summary>
        /// Deletes expect the list to be absent already, so not finding it is not an error.
        /// </summary>
        internal virtual bool ThrowException
        {
            get
            {
                bool bThrow = true;
                if (this.EventTypeId == (int)ListEvent.Events.ListDelete)
                {
                    bThrow = false;
                }
                return bThrow;
            }
        }

        public override void ValidateEventContainer()
        {
            base.ValidateEventContainer();

            // The local copy catches only lookup and access errors; the check below reads the
            // property again, so it can still throw.
            Web SourceWeb = null;
            try
            {
                SourceWeb = this.SourceWeb;
            }
            catch (KeyNotFoundException) { }
            catch (UnauthorizedAccessException) { }

            if (this.SourceWeb == null)
            {
                ReplicatorException.ThrowException(ResourceText.GetString("ERR_WEB_MISSING"), ReplicatorException.Level.Information);
            }

            // List events fail when targeting hidden doc libraries
            if ((this.EventTypeId == (int)ListEvent.Events.ListAdd || this.EventTypeId == (int)ListEvent.Events.ListUpdate)
                && this.SourceList?.PlatformEntity != null && !ListEvent.IsSupportedListType(this.Replicator, (SPList)this.SourceList.PlatformEntity))
            {
                ReplicatorException.ThrowException(ResourceText.GetString("HIDDEN_LIST"), ReplicatorException.Level.Information);
            }
        }

        /// <summary>
        /// The rules apply in order, and later rules override earlier ones. Hidden and system lists
        /// are excluded, master page, home page and meeting lists are always allowed, galleries are
        /// allowed when the setting permits, and any list titled "NintexForms" is always allowed.
        /// </summary>
        public static bool IsSupportedListType(Lorvevex.Replicator.Replicator Replicator, SPList List)
        {
            SPListTemplateType templateType = List.BaseTemplate;
            bool bRetVal = true;

            // exclude hidden lists + all related system lists
            if (List.Hidden || templateType == SPListTemplateType.DataSources || templateType == SPListTemplateType.ListTemplateCatalog ||
                templateType == SPListTemplateType.WebPartCatalog || templateType == SPListTemplateType.WebTemplateCatalog ||
                templateType == SPListTemplateType.UserInformation)
            {
                bRetVal = false;
            }

            // These templates are allowed even when the list is hidden.
            if (templateType == SPListTemplateType.MasterPageCatalog || templateType == SPListTemplateType.HomePageLibrary || templateType == SPListTemplateType.Meetings)
            {
                bRetVal = true;
            }

            if (Replicator.Settings.ReplicationEvents.AllowGalleriesInMaps)
            {
                if (templateType == SPListTemplateType.ListTemplateCatalog || (int)templateType == LIST_TEMPLATE_SOLUTIONCATALOG ||
                    templateType == SPListTemplateType.WebTemplateCatalog)
                {
                    bRetVal = true;
                }
            }

            // This exact-title check runs last, so it allows the list even if it is hidden or a
            // system list.
            if (List.Title == "NintexForms")
            {
                bRetVal = true;
            }

            return bRetVal;
        }

        /// <summary>
        /// After a list add or update, queues the list's default view unless the event was forced
        /// or the creation-time check fails. Any error is swallowed, so the list event itself does
        /// not fail.
        /// </summary>
        public override void QueueAdditionalEvents(IEntity OldEntity, IEntity NewEntity, IEntityOperationHost OperationHost)
        {
            if (this.EventTypeId == (int)ListEvent.Events.ListAdd || this.EventTypeId == (int)ListEvent.Events.ListUpdate)
            {
                ReplicatorListEntity newEntity = (ReplicatorListEntity)NewEntity;
                try
                {
                    if (!this.ForceAdd)
                    {
                        bool processEventCreationCheck =
                            checkCreationTime(newEntity.Created, Replicator.Settings.GeneralSettings.EntityCreateThreshold);
                        string sDataName = string.Empty;
                        if (NewEntity != null)
                        {
                            sDataName = NewEntity.EntityName;
                        }
                        else if (OldEntity != null)
                        {
                            sDataName = OldEntity.EntityName;
                        }

                        if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                        {
                            Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution(
                                "PreQueueReplicationPackage=", "processEventCreationCheck=" + processEventCreationCheck.ToString(), sDataName,
                                EventID);
                        }

                        if (processEventCreationCheck)
                        {
                            queueDefaultView(newEntity, OperationHost);
                        }
                    }
                }
                catch { }
            }
        }

        private void queueDefaultView(ReplicatorListEntity ListEntity, IEntityOperationHost OperationHost)
        {
            // 14 is the license feature ID checked for view replication.
            if (!OperationHost.IsFeatureLicensed(14))
            {
                // deliberately does nothing if view feature is not licensed.
            }
            else
            {
                // do not queue a view if one came with this list to replicate
                if (this.OriginConnectionName == null || this.OriginConnectionName.Length == 0)
                {
                    // Only updates queue the default view; an added list already brings one with
                    // it.
                    if (this.EventTypeId == (int)ListEvent.Events.ListUpdate)
                    {
                        // when a list is initially added, it comes with a view
                        // if we are updating, just queue up the default view
                        SPList oList = ListEntity.GetSPList();
                        SPView oViewDefault = oList.DefaultView;

                        ViewEntity newView = new ViewEntity();
                        newView.SetSPView(ListEntity, oViewDefault);

                        // do not queue if the view was generated during event group creation
                        if (string.IsNullOrEmpty(this.OriginConnectionName) || this.OriginConnectionName == Guid.Empty.ToString())
                        {
                            if (!this.ForceAdd)
                            {
                                //Add the view event
                                OperationHost.Connection.AddEvent(
                                    this.ReplicationMap,
                                    null,
                                    newView,
                                    EventGroupIds.ListEvents,
                                    9002,
                                    string.Empty,
                                    true,
                                    this.QueueSetName,
                                    this.ClassificationId);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// These names are used by their string form as setting keys, so renaming them changes
        /// which stored settings are read.
        /// </summary>
        public enum Settings
        {
            /// <summary>
            /// Boolean: default (false) - Disables Versioning on the destination list if the source has versioning disabled
            /// If the source list has versioning enabled, and the destination has versioning disabled, no change is made
            /// Related --> reWrapField (allows a user to send things 2 stage while enabling a field)
            /// </summary>
            DisableVersionEnabling,

            /// <summary>
            /// Boolean: default (true) - Generates content type conflicts where the same named content type exists broken in the system
            /// Disable this to not break the content type
            /// </summary>
            GenerateListConflicts,

			///	<summary>
            /// Boolean: default (false) - Bypasses title changes to custom fields when the field type changes to make SharePoint's handling
            /// of this circumsvent this issue.  Sets the flag in Lorvevex.Replicator.SPMAP.Utilities.SPDataConversion for use
            /// when making List Properties calls intended to change the title
            /// }* Enabling this could cause a synchronization issue between source and target list
			/// </summary>
			IgnoreColumnTitleChanges,

            /// <summary>
            /// Boolean: default (false) - By default external lists are replicated with all their data schema information and their
            /// columns are linked to LOB leaf relationships 
            /// Setting the KPKey of "Lorvevex.Replicator.EventHandlers.ListEvent" to 3, will substitute external columns for standard columns
            /// while building the ExternalList object and navigate on their behalf down to the 2007 and downward compatible Lists.asmx interface.
            /// </summary>
            ReplicateExternalListsAsGeneric,

            /// <summary>
            /// Boolean: default (false) - Enables the properties for email header, message, to, cc, bcc, reply to in the replication set
            /// When this option is set OnFarmCacheChangeRebuildMap will rebuild the maps for each change to text settings on the source list
            /// as the list events are gathered dynamically
            /// </summary>
            IncludeEmailSettings,
        }
    }
}
