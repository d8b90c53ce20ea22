// Stands in for Microsoft.SharePoint.SPList, SPDocumentLibrary and SPListCollection: lists of the in-memory farm with their items, folders, fields, views and content types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    /// <summary>A list of a web.</summary>
    public class SPList : ISecurableObject
    {
        internal readonly List<SPListItem> AllItems = new List<SPListItem>();
        internal int NextItemId = 1;
        private SPRoleAssignmentCollection _roleAssignments;

        internal SPList(SPWeb web, string title, string description, string url, int templateType)
        {
            ParentWeb = web;
            ID = Guid.NewGuid();
            Title = title;
            Description = description ?? "";
            BaseTemplate = (SPListTemplateType)templateType;
            BaseType = BaseTypeOf(templateType);
            Created = DateTime.UtcNow;
            LastItemModifiedDate = Created;
            EnableAttachments = BaseType != SPBaseType.DocumentLibrary;
            EnableFolderCreation = BaseType == SPBaseType.DocumentLibrary;
            AllowDeletion = true;
            OnQuickLaunch = false;
            ReadSecurity = 1; WriteSecurity = 1;
            MajorVersionLimit = 0; MajorWithMinorVersionsLimit = 0;
            Fields = new SPFieldCollection(web, this);
            ContentTypes = new SPContentTypeCollection(web, this);
            Views = new SPViewCollection(this);
            WorkflowAssociations = new SPWorkflowAssociationCollection(this, null);
            EventReceivers = new SPEventReceiverDefinitionCollection();
            SPFolder parent = web.RootFolder;
            string[] parts = url.Trim('/').Split('/');
            for (int i = 0; i < parts.Length - 1; i++) parent = parent.SubFolders.Ensure(parts[i]);
            RootFolder = parent.SubFolders.Ensure(parts[parts.Length - 1]);
            RootFolder.ParentListId = ID;
            RootFolder.List = this;
            Forms = new SPFormCollection(this);
            SPFieldCollection.AddListColumns(this);
            SPContentType baseCt = web.AvailableContentTypes[BaseType == SPBaseType.DocumentLibrary ? SPBuiltInContentTypeId.Document : SPBuiltInContentTypeId.Item];
            if (baseCt != null) ContentTypes.AddCopy(baseCt);
            SPContentType folderCt = web.AvailableContentTypes[SPBuiltInContentTypeId.Folder];
            if (folderCt != null) ContentTypes.AddCopy(folderCt).Hidden = true;
            Views.Add("All Items", new System.Collections.Specialized.StringCollection(), "", 30, true, true);
        }

        internal static SPBaseType BaseTypeOf(int templateType)
        {
            switch ((SPListTemplateType)templateType)
            {
                case SPListTemplateType.DocumentLibrary: case SPListTemplateType.PictureLibrary: case SPListTemplateType.XMLForm:
                case SPListTemplateType.WebPageLibrary: case SPListTemplateType.MasterPageCatalog: case SPListTemplateType.WebPartCatalog:
                case SPListTemplateType.ListTemplateCatalog: case SPListTemplateType.WebTemplateCatalog: case SPListTemplateType.DataConnectionLibrary:
                case SPListTemplateType.ThemeCatalog: case SPListTemplateType.SolutionCatalog: case SPListTemplateType.HomePageLibrary:
                case SPListTemplateType.DataSources: case SPListTemplateType.NoCodeWorkflows:
                    return SPBaseType.DocumentLibrary;
                case SPListTemplateType.Survey: return SPBaseType.Survey;
                case SPListTemplateType.DiscussionBoard: return SPBaseType.DiscussionBoard;
                case SPListTemplateType.IssueTracking: return SPBaseType.Issue;
                default:
                    return templateType >= 10000 && templateType < 20000 ? SPBaseType.DocumentLibrary : SPBaseType.GenericList;
            }
        }

        public Guid ID { get; internal set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public SPWeb ParentWeb { get; private set; }
        public string ParentWebUrl { get { return ParentWeb.ServerRelativeUrl; } }
        public SPFolder RootFolder { get; private set; }
        public string DefaultViewUrl { get { SPView v = DefaultView; return v == null ? RootFolder.ServerRelativeUrl : v.ServerRelativeUrl; } }
        public SPView DefaultView { get { return Views.Items.FirstOrDefault(v => v.DefaultView) ?? Views.Items.FirstOrDefault(); } }
        public SPListTemplateType BaseTemplate { get; private set; }
        public SPBaseType BaseType { get; private set; }
        public Guid TemplateFeatureId { get; internal set; }
        public DateTime Created { get; internal set; }
        public DateTime LastItemModifiedDate { get; internal set; }
        public SPFieldCollection Fields { get; private set; }
        public SPContentTypeCollection ContentTypes { get; private set; }
        public SPViewCollection Views { get; private set; }
        public SPFormCollection Forms { get; private set; }
        public SPWorkflowAssociationCollection WorkflowAssociations { get; private set; }
        public SPEventReceiverDefinitionCollection EventReceivers { get; private set; }
        public int ItemCount { get { return AllItems.Count; } }
        public string ImageUrl { get; set; }

        public bool ContentTypesEnabled { get; set; }
        public bool EnableVersioning { get; set; }
        public bool EnableMinorVersions { get; set; }
        public bool EnableModeration { get; set; }
        public bool EnableAttachments { get; set; }
        public bool EnableFolderCreation { get; set; }
        public bool ForceCheckout { get; set; }
        public bool Hidden { get; set; }
        public bool OnQuickLaunch { get; set; }
        public bool AllowDeletion { get; set; }
        public bool AllowMultiResponses { get; set; }
        public bool ShowUser { get; set; }
        public bool NoCrawl { get; set; }
        public bool AllowEveryoneViewItems { get; set; }
        public bool EnableAssignToEmail { get; set; }
        public int ReadSecurity { get; set; }
        public int WriteSecurity { get; set; }
        public int MajorVersionLimit { get; set; }
        public int MajorWithMinorVersionsLimit { get; set; }
        public DraftVisibilityType DraftVersionVisibility { get; set; }
        public DefaultItemOpen DefaultItemOpen { get; set; }
        public string SendToLocationName { get; set; }
        public string SendToLocationUrl { get; set; }
        public string EmailAlias { get; set; }
        public SPAlertTemplate AlertTemplate { get; set; }
        public string DocumentTemplateUrl { get; set; }

        /// <summary>The list's definition as CAML.</summary>
        public string SchemaXml
        {
            get
            {
                return "<List ID=\"" + ID.ToString("B") + "\" Title=\"" + System.Security.SecurityElement.Escape(Title) + "\" ServerTemplate=\"" + (int)BaseTemplate + "\" BaseType=\"" + (int)BaseType
                    + "\" RootFolder=\"" + RootFolder.ServerRelativeUrl + "\" EnableVersioning=\"" + EnableVersioning + "\" EnableMinorVersions=\"" + EnableMinorVersions + "\" ModeratedList=\"" + EnableModeration
                    + "\">" + Fields.SchemaXml + "</List>";
            }
        }
        /// <summary>
        /// This stub returns every item whose file is checked out, in any list type. SharePoint
        /// offers this on document libraries only, and returns just the checked-out files that have
        /// no checked-in version.
        /// </summary>
        public SPBaseCollection CheckedOutFiles { get { return new SPCheckedOutFilesList(AllItems.Where(i => i.File != null && i.File.CheckOutStatus != SPFile.SPCheckOutStatus.None).Select(i => new SPCheckedOutFile(i.File))); } }

        /// <summary>The list's items (not its folders), in all folders.</summary>
        public SPListItemCollection Items { get { return new SPListItemCollection(this, AllItems.Where(i => i.FileSystemObjectType != SPFileSystemObjectType.Folder)); } }

        /// <summary>The list's folders, in all folders.</summary>
        public SPListItemCollection Folders { get { return new SPListItemCollection(this, AllItems.Where(i => i.FileSystemObjectType == SPFileSystemObjectType.Folder)); } }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = AllItems.FirstOrDefault(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        public SPListItem GetItemByUniqueId(Guid uniqueId)
        {
            SPListItem item = AllItems.FirstOrDefault(i => i.UniqueId == uniqueId);
            if (item == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        public SPView GetView(Guid viewGuid) { return Views[viewGuid]; }


        /// <summary>The items a query selects: its folder and scope, its CAML filter and order, its row limit.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            return new SPListItemCollection(this, SPQuery.Run(this, query));
        }

        public SPListItemCollection GetItems(SPView view)
        {
            return GetItems(new SPQuery(view));
        }

        /// <summary>
        /// The field names are ignored here, so all of the list's items come back with all their
        /// values. SharePoint loads only the named fields for the returned items.
        /// </summary>
        public SPListItemCollection GetItems(params string[] fields) { return Items; }

        /// <summary>Adds a new item (saved on Update).</summary>
        public SPListItem AddItem() { return Items.Add(); }

        public SPListItem AddItem(string folderUrl, SPFileSystemObjectType underlyingObjectType, string leafName)
        {
            return Items.Add(folderUrl, underlyingObjectType, leafName);
        }

        internal SPListItem AddItemWithId(int id)
        {
            SPListItem item = new SPListItem(this, RootFolder, SPFileSystemObjectType.File) { PendingId = id };
            return item;
        }

        internal void Saved(SPListItem item)
        {
            LastItemModifiedDate = DateTime.UtcNow;
            ParentWeb.LastItemModifiedDate = LastItemModifiedDate;
        }

        public bool HasUniqueRoleAssignments { get { return _roleAssignments != null; } }

        public SPRoleAssignmentCollection RoleAssignments { get { return _roleAssignments ?? ParentWeb.RoleAssignments; } }

        public void BreakRoleInheritance(bool copyRoleAssignments)
        {
            if (_roleAssignments != null) return;
            SPRoleAssignmentCollection inherited = ParentWeb.RoleAssignments;
            _roleAssignments = new SPRoleAssignmentCollection(ParentWeb);
            if (copyRoleAssignments) _roleAssignments.CopyFrom(inherited);
        }

        /// <summary>
        /// clearSubscopes is ignored in this stub. Folders and items below keep any unique role
        /// assignments they already had. In SharePoint, true makes them inherit again.
        /// </summary>
        public void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes) { BreakRoleInheritance(copyRoleAssignments); }

        public void ResetRoleInheritance() { _roleAssignments = null; }

        /// <summary>
        /// Both overloads grant every permission to anyone in this stub. SharePoint checks the mask
        /// against the permissions the user actually holds on the list.
        /// </summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissionMask) { return true; }
        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissionMask) { return true; }

        public SPWorkflowAssociation AddWorkflowAssociation(SPWorkflowAssociation association) { return WorkflowAssociations.Add(association); }
        public void UpdateWorkflowAssociation(SPWorkflowAssociation association) { WorkflowAssociations.Update(association); }
        public void RemoveWorkflowAssociation(SPWorkflowAssociation association) { WorkflowAssociations.Remove(association); }

        public void Update() { LastItemModifiedDate = DateTime.UtcNow; SPChangeLog.RecordList(this, SPChangeType.Update); SPFarmStore.Changed(); }
        public void Update(bool bFromMigration) { Update(); }

        public void Delete()
        {
            ParentWeb.Lists.Items.Remove(this);
            RootFolder.ParentFolder.SubFolders.Items.Remove(RootFolder);
            SPChangeLog.RecordList(this, SPChangeType.Delete);
            SPFarmStore.Changed();
        }

        /// <summary>Moves the list to the site's recycle bin.</summary>
        public Guid Recycle()
        {
            Delete();
            return ParentWeb.RecycleBin.Recycled(this, SPRecycleBinItemType.List, Title, ParentWeb.ServerRelativeUrl, () =>
            {
                ParentWeb.Lists.Items.Add(this);
                RootFolder.ParentFolder.SubFolders.Items.Add(RootFolder);
            });
        }

        public override string ToString() { return Title; }
    }

    /// <summary>A document library.</summary>
    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(SPWeb web, string title, string description, string url, int templateType) : base(web, title, description, url, templateType) { }
    }

    /// <summary>Files checked out to users.</summary>
    public class SPCheckedOutFile
    {
        private readonly SPFile _file;
        internal SPCheckedOutFile(SPFile file) { _file = file; }
        public string Url { get { return _file.Url; } }
        public string LeafName { get { return _file.Name; } }
        public SPUser CheckedOutBy { get { return _file.CheckedOutBy; } }
        public void TakeOverCheckOut() { _file.CheckedOutBy = _file.Web.CurrentUser; }
    }

    internal class SPCheckedOutFilesList : SPStubCollection<SPCheckedOutFile>
    {
        internal SPCheckedOutFilesList(IEnumerable<SPCheckedOutFile> files) { Items.AddRange(files); }
    }

    /// <summary>The lists of a web, by id, title or index.</summary>
    public class SPListCollection : SPStubCollection<SPList>
    {
        private readonly SPWeb _web;

        internal SPListCollection(SPWeb web) { _web = web; }

        public bool IncludeRootFolder { get; set; }

        public SPList this[string strListName]
        {
            get
            {
                SPList list = TryGetList(strListName);
                if (list == null) throw new ArgumentException("List '" + strListName + "' does not exist at site with URL '" + _web.Url + "'.");
                return list;
            }
        }

        public SPList this[Guid uniqueID]
        {
            get
            {
                SPList list = Items.FirstOrDefault(l => l.ID == uniqueID);
                if (list == null) throw new SPException("List does not exist.");
                return list;
            }
        }

        public SPList TryGetList(string listTitle)
        {
            return Items.FirstOrDefault(l => string.Equals(l.Title, listTitle, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// bFetchMetadata is ignored in this stub. The list is looked up by id alone and is
        /// returned the same way whichever flag is passed.
        /// </summary>
        public SPList GetList(Guid listId, bool bFetchMetadata) { return this[listId]; }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            return Add(title, description, null, Guid.Empty.ToString(), (int)templateType, "101");
        }

        public Guid Add(string title, string description, SPListTemplate template)
        {
            return Add(title, description, template.Type);
        }

        public Guid Add(string title, string description, string url, string strFeatureId, int templateType, string docTemplateType)
        {
            return Add(title, description, url, strFeatureId, templateType, docTemplateType, SPListTemplate.QuickLaunchOptions.Off);
        }

        public Guid Add(string title, string description, string url, string strFeatureId, int templateType, string docTemplateType, SPListTemplate.QuickLaunchOptions quickLaunchOptions)
        {
            if (string.IsNullOrEmpty(title)) throw new ArgumentException("A list needs a title.");
            if (TryGetList(title) != null) throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
            if (string.IsNullOrEmpty(url))
            {
                string leaf = new string(title.Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-').ToArray());
                url = BaseTypeIsLibrary(templateType) ? leaf : "Lists/" + leaf.Replace(" ", "");
            }
            SPList list = BaseTypeIsLibrary(templateType)
                ? new SPDocumentLibrary(_web, title, description, url, templateType)
                : new SPList(_web, title, description, url, templateType);
            Guid featureId;
            if (!string.IsNullOrEmpty(strFeatureId) && Guid.TryParse(strFeatureId, out featureId)) list.TemplateFeatureId = featureId;
            Items.Add(list);
            SPChangeLog.RecordList(list, SPChangeType.Add);
            SPFarmStore.Changed();
            return list.ID;
        }

        private static bool BaseTypeIsLibrary(int templateType) { return SPList.BaseTypeOf(templateType) == SPBaseType.DocumentLibrary; }

        public void Delete(Guid uniqueID) { this[uniqueID].Delete(); }

    }

    /// <summary>A form (display, edit, new) of a list.</summary>
    public class SPForm
    {
        internal SPForm(SPList list, PAGETYPE type, string leaf) { ParentList = list; Type = type; Url = SPUrl.Combine(list.RootFolder.Url, leaf); }
        public SPList ParentList { get; private set; }
        public PAGETYPE Type { get; private set; }
        public string Url { get; private set; }
        public string ServerRelativeUrl { get { return SPUrl.Combine(ParentList.ParentWeb.ServerRelativeUrl, Url); } }
    }

    public enum PAGETYPE { PAGE_INVALID = -1, PAGE_DEFAULTVIEW = 0, PAGE_NORMALVIEW = 1, PAGE_DIALOGVIEW = 2, PAGE_VIEW = 3, PAGE_DISPLAYFORM = 4, PAGE_EDITFORM = 6, PAGE_NEWFORM = 8 }

    public class SPFormCollection : SPStubCollection<SPForm>
    {
        internal SPFormCollection(SPList list)
        {
            Items.Add(new SPForm(list, PAGETYPE.PAGE_DISPLAYFORM, "DispForm.aspx"));
            Items.Add(new SPForm(list, PAGETYPE.PAGE_EDITFORM, "EditForm.aspx"));
            Items.Add(new SPForm(list, PAGETYPE.PAGE_NEWFORM, "NewForm.aspx"));
        }
        public SPForm this[PAGETYPE type] { get { return Items.FirstOrDefault(f => f.Type == type); } }
        public string SchemaXml { get { return "<Forms>" + string.Concat(Items.Select(f => "<Form Type=\"" + f.Type.ToString().Replace("PAGE_", "") + "\" Url=\"" + f.Url + "\" />")) + "</Forms>"; } }
    }
}
