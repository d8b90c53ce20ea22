/*
 * Shared field conversion for list-view events, where subclasses supply only the event name.
 * Serialize writes the old view's identity: file and directory names, parent list title, name and
 * id. From the new view it writes the whole view object, its web part page, the personal flag and
 * the user. Deserialize builds two separate views from DeserializedEntityType. Both get the
 * identity fields. The new view is then overwritten with the stored view's properties and given
 * the stored web part page, stamped for placement as a page view.
 */
namespace Brabefen.Replicator.EntityMappers.LookAndFeel
{
    using System;
    using System.Collections;
    using Brabefen.Entities;
    using Brabefen.Replicator.Entities.LookAndFeel;
    using Lorvevex.Replicator.EventHandlers;

    internal abstract class ViewEntityMapper : EntityMapperBase
    {
        /// <summary>
        /// Every key has the "ViewEvent+" prefix, keeping it apart from similar keys such as the
        /// web part page mapper's "_WebPartPageFile".
        /// </summary>
        private const string ORIG_FILE_NAME = "ViewEvent+_OrigFileName";
        private const string ORIG_DIR_NAME = "ViewEvent+_OrigDirName";
        private const string PP_VIEW = "ViewEvent+_ppView";
        private const string WEB_PART_PAGE_FILE = "ViewEvent+_WebPartPageFile";
        private const string PARENT_LIST_TITLE = "ViewEvent+_ParentListTitle";
        private const string VIEW_TITLE = "ViewEvent+_ViewTitle";
        private const string PERSONAL_VIEW = "ViewEvent+_PersonalView";
        private const string VIEW_USER = "ViewEvent+_ViewUser";
        private const string VIEW_GUID = "ViewEvent+_ViewGuid";

        /// <summary>
        /// Abstract override: each concrete mapper must name its own event.
        /// </summary>
        public abstract override string EventTypeName { get; }

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            ViewEntity oldView = (ViewEntity) Event.OldEntity;
            ViewEntity newView = (ViewEntity) Event.NewEntity;

            // Identity comes only from the old view. For an event with no old view, these keys are
            // not written.
            if (oldView != null)
            {
                Fields[ORIG_FILE_NAME] = oldView.FileName;
                Fields[ORIG_DIR_NAME] = oldView.DirName;
                Fields[PARENT_LIST_TITLE] = oldView.ParentListTitle;
                Fields[VIEW_TITLE] = oldView.EntityName;
                Fields[VIEW_GUID] = oldView.Id;
            }

            if (newView != null)
            {
                // The complete new view is stored, so Deserialize can copy every property from it.
                Fields[PP_VIEW] = newView;
                Fields[WEB_PART_PAGE_FILE] = newView.WebPartPage;
                Fields[PERSONAL_VIEW] = newView.IsPersonalView;
                Fields[VIEW_USER] = newView.User;
            }
            else
            {
                // When there is no new view, the personal flag comes from the old view, so at
                // least one of the two must be non-null.
                Fields[PERSONAL_VIEW] = oldView.IsPersonalView;
            }
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            // Unlike the single-instance mappers, old and new are two separate objects.
            // DeserializedEntityType must be a ViewEntity type with a parameterless constructor.
            IEntity oldEntity = (IEntity) Activator.CreateInstance(DeserializedEntityType);
            IEntity newEntity = (IEntity) Activator.CreateInstance(DeserializedEntityType);

            ViewEntity oldEntityView = (ViewEntity) oldEntity;
            ViewEntity newEntityView = (ViewEntity) newEntity;

            if (oldEntityView != null)
            {
                // The old view receives only identity fields.
                oldEntityView.FileName = getField<string>(Fields, ORIG_FILE_NAME);
                oldEntityView.DirName = getField<string>(Fields, ORIG_DIR_NAME);
                oldEntityView.ParentListTitle = getField<string>(Fields, PARENT_LIST_TITLE);
                oldEntityView.EntityName = getField<string>(Fields, VIEW_TITLE);
                oldEntityView.Id = getField<Guid>(Fields, VIEW_GUID);
            }
            if (newEntityView != null)
            {
                // The new view starts from the original (old) file name, directory, list title,
                // name and id.
                newEntityView.FileName = getField<string>(Fields, ORIG_FILE_NAME);
                newEntityView.DirName = getField<string>(Fields, ORIG_DIR_NAME);
                newEntityView.ParentListTitle = getField<string>(Fields, PARENT_LIST_TITLE);
                newEntityView.EntityName = getField<string>(Fields, VIEW_TITLE);
                newEntityView.Id = getField<Guid>(Fields, VIEW_GUID);

                // These values stand only if no stored view is found; otherwise the copy below
                // replaces them.
                newEntityView.IsPersonalView = getField<bool>(Fields, PERSONAL_VIEW);
                newEntityView.User = getField<IUserEntity>(Fields, VIEW_USER);


               // The stored view's values replace the identity fields. For a view renamed from
               // "All Items" to "Open Items", VIEW_TITLE gives "All Items", and the copy at
               // EntityName sets "Open Items". The old entity keeps "All Items". FileName and
               // DirName are not copied, so they keep the original values.
               ViewEntity ppViewEntity = getField<ViewEntity>(Fields, PP_VIEW);

                if (ppViewEntity != null)
                {
                    newEntityView.AggregationsStatus = ppViewEntity.AggregationsStatus;
                    newEntityView.AggregationCalendars = ppViewEntity.AggregationCalendars;
                    newEntityView.Aggregations = ppViewEntity.Aggregations;
                    newEntityView.StyleId = ppViewEntity.StyleId;
                    newEntityView.DefaultView = ppViewEntity.DefaultView;
                    newEntityView.DefaultViewForContentType = ppViewEntity.DefaultViewForContentType;
                    newEntityView.EditorModified = ppViewEntity.EditorModified;
                    newEntityView.Formats = ppViewEntity.Formats;
                    newEntityView.GroupByFooter = ppViewEntity.GroupByFooter;
                    newEntityView.GroupByHeader = ppViewEntity.GroupByHeader;
                    newEntityView.Hidden = ppViewEntity.Hidden;
                    newEntityView.IncludeRootFolder = ppViewEntity.IncludeRootFolder;
                    newEntityView.MobileDefaultView = ppViewEntity.MobileDefaultView;
                    newEntityView.ContentTypeName = ppViewEntity.ContentTypeName;
                    newEntityView.MobileView = ppViewEntity.MobileView;
                    newEntityView.OpenApplicationExtension = ppViewEntity.OpenApplicationExtension;
                    newEntityView.Paged = ppViewEntity.Paged;
                    newEntityView.Query = ppViewEntity.Query;
                    newEntityView.RowLimit = ppViewEntity.RowLimit;
                    newEntityView.RowLimitExceeded = ppViewEntity.RowLimitExceeded;
                    newEntityView.EntityName = ppViewEntity.EntityName;
                    newEntityView.TitleResourceId = ppViewEntity.TitleResourceId;
                    newEntityView.ToolbarType = ppViewEntity.ToolbarType;
                    newEntityView.ToolbarTemplateName = ppViewEntity.ToolbarTemplateName;
                    newEntityView.ViewFilesMappedInternalName = ppViewEntity.ViewFilesMappedInternalName;
                    newEntityView.ViewFilesMappedFieldTitles = ppViewEntity.ViewFilesMappedFieldTitles;
                    newEntityView.ViewFieldsMapped = ppViewEntity.ViewFieldsMapped;
                    newEntityView.ViewBody = ppViewEntity.ViewBody;
                    newEntityView.ViewData = ppViewEntity.ViewData;
                    newEntityView.ViewEmpty = ppViewEntity.ViewEmpty;
                    newEntityView.ViewHeader = ppViewEntity.ViewHeader;
                    newEntityView.ViewFooter = ppViewEntity.ViewFooter;
                    newEntityView.ViewFields = ppViewEntity.ViewFields;
                    newEntityView.ViewType = ppViewEntity.ViewType;
                    newEntityView.Scope = ppViewEntity.Scope;
                    newEntityView.ContentTypeId = ppViewEntity.ContentTypeId;
                    newEntityView.IsPersonalView = ppViewEntity.IsPersonalView;
                    newEntityView.User = ppViewEntity.User;
                    newEntityView.ParentListId = ppViewEntity.ParentListId;
                    newEntityView.Url = ppViewEntity.Url;
                    newEntityView.ViewPage = ppViewEntity.ViewPage;
                    newEntityView.ServerRelativeUrl = ppViewEntity.ServerRelativeUrl;
                    newEntityView.ParentListTitle = ppViewEntity.ParentListTitle;
                    newEntityView.ParentWebUrl = ppViewEntity.ParentWebUrl;
                    newEntityView.BaseViewId = ppViewEntity.BaseViewId;
                    newEntityView.ListViewXml = ppViewEntity.ListViewXml;
                    newEntityView.SchemaXml = ppViewEntity.SchemaXml;
                    newEntityView.Threaded = ppViewEntity.Threaded;
                    newEntityView.IsDiscThreaded = ppViewEntity.IsDiscThreaded;
                    newEntityView.IsDiscFlat = ppViewEntity.IsDiscFlat;
                    newEntityView.Id = ppViewEntity.Id;
                    newEntityView.UserId = ppViewEntity.UserId;
                    newEntityView.UserLoginName = ppViewEntity.UserLoginName;
                    newEntityView.ZoneId = ppViewEntity.ZoneId;
                    newEntityView.Flags = ppViewEntity.Flags;
                    newEntityView.ZoneIndex = ppViewEntity.ZoneIndex;
                    newEntityView.SourceSharePointVersion = ppViewEntity.SourceSharePointVersion;
                    newEntityView.ViewFileStatus = ppViewEntity.ViewFileStatus;
                    newEntityView.ViewFileContents = ppViewEntity.ViewFileContents;
                }

                // The stored web part page is attached to the new view only if present.
                WebPartPageEntity webPartPage = getField<WebPartPageEntity>(Fields, WEB_PART_PAGE_FILE);

                if (webPartPage != null)
                {
                    foreach (Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity webpartEntity in webPartPage.WebPartListOrdered)
                    {
                        // Web parts with no origin version get the event's source platform version
                        // as text. Those that already have one keep it, and nothing is stamped
                        // when the event has no source version.
                        if (String.IsNullOrEmpty(webpartEntity.OriginPlatformVersion) &&
                            Event.SourceSharePointVersion != null)
                        {
                            webpartEntity.OriginPlatformVersion = Event.SourceSharePointVersion.ToString();
                        }
                    }

                    // A page restored through a view event is always marked for checkout,
                    // clearing, and page-view handling.
                    webPartPage.CheckOutPage = true;
                    webPartPage.ClearPage = true;
                    webPartPage.IsPageView = true;

                    newEntityView.WebPartPage = webPartPage;
                }
            }
            // The old view carries the original identity, and the new view carries the
            // replacement.
            Event.OldEntity = oldEntity;
            Event.NewEntity = newEntity;
        }
    }
}
