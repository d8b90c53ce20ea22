/*
 * Extension helpers over the SharePoint server object model for a replication layer. They delete a
 * navigation node tree after resetting its publishing navigation flags, and check list and library
 * URLs against the target web, falling back to a view lookup. They also copy publishing navigation
 * settings and content type data into replicator entities, resolve list item authors and editors,
 * and recover a replicator id stored in a list item field. The URL checks run in a fixed order:
 * validateListURL tries GetListFromUrl first and calls validateListURLUsingView only when that
 * fails, which in turn relies on FindExistingView.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Brabefen.Replicator.Entities.LookAndFeel;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.Navigation;
using Lorvevex.PresentationPublisher ;
using Lorvevex.Replicator.Utilities;
using System.Collections.Generic;
using Microsoft.SharePoint.Navigation;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM.Utilities;
using System.Web;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Workflow;
using System.Xml;

namespace Brabefen.EntityOperations.SOM
{
    public static partial class ExtensionMethods
    {
        /// <summary>
        /// Static array of lowercase property names, shared by every part of this partial class.
        /// </summary>
        static string[] _omitProperties = {"contenttype", "contenttypeid"}; 

        /// <summary>
        /// Static array of lowercase name fragments, shared by every part of this partial class.
        /// </summary>
        static string[] _omitPropertyType = {"vti_", "microsoft"};

        /// <summary>
        /// Deletes SPNavigationNodeRoot and its subtree. For each direct child, it calls itself on
        /// that child's children, then resets the root's publishing navigation flags, then deletes
        /// the root. The same NavigationNodeEntity and Web are passed to every recursive call, so
        /// the URL override below comes from that one entity at every depth.
        /// </summary>
        private static void deleteAllChildNodes(NavigationNodeEntity NavigationNodeEntity, ReplicatorWebEntity Web,
                                         SPNavigationNode SPNavigationNodeRoot)
        {
            try
            {
                // A null root deletes nothing and the method just returns.
                if (SPNavigationNodeRoot != null)
                {
                    if (SPNavigationNodeRoot.Children != null)
                    {
                        for (int i = 0; i < SPNavigationNodeRoot.Children.Count; i++)
                        {
                            // An error on one child is swallowed so the remaining children are
                            // still visited.
                            try
                            {
                                SPNavigationNode childNode = SPNavigationNodeRoot.Children[i];
                                if (childNode.Children != null && childNode.Children.Count > 0)
                                {
                                    // Grandchildren are walked from the last index down, so
                                    // deleting one does not shift the index of any grandchild not
                                    // yet visited.
                                    for (int x = childNode.Children.Count - 1; x >= 0; x--)
                                    {
                                        SPNavigationNode grandChildNode = childNode.Children[x];
                                        deleteAllChildNodes(NavigationNodeEntity, Web, grandChildNode);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Any failure while resetting navigation settings, including a missing
                    // "NodeType" property, is swallowed so the node is still deleted below.
                    try
                    {
                        //Reconfigure Heading and Page Urls before deleting
                        //After deleting these methods in the SharePoint object assembly will not work
                        if (SPNavigationNodeRoot.Properties["NodeType"].ToString() == "Area")
                        {
                            // The node's own Url is the default. When the entity carries a
                            // UrlField, that field is bound to Web, UpdateUrl runs, and its
                            // ContextUrl replaces the default.
                            string Url = SPNavigationNodeRoot.Url;
                            if (NavigationNodeEntity.UrlField != null)
                            {
                                NavigationNodeEntity.UrlField.ParentEntity = Web;
                                UpdateUrl(NavigationNodeEntity.UrlField);
                                Url = NavigationNodeEntity.UrlField.ContextUrl;
                            }
                            // An Area node maps to a web: that web is opened at Url, disposed by
                            // the using block, and given false for both navigation flags.
                            using (SPWeb PWeb = GetSPWeb(Web).Site.OpenWeb(Url))
                            {
                                Lorvevex.PresentationPublisher.PublishingHelper.SetPublishingWebNavSettings(PWeb, false, false);
                            }
                        }
                        if (SPNavigationNodeRoot.Properties["NodeType"].ToString() == "Page")
                        {
                            string Url = SPNavigationNodeRoot.Url;
                            if (NavigationNodeEntity.UrlField != null)
                            {
                                NavigationNodeEntity.UrlField.ParentEntity = Web;
                                UpdateUrl(NavigationNodeEntity.UrlField);
                                Url = NavigationNodeEntity.UrlField.ContextUrl;
                            }
                            // A Page node maps to a file: the list item behind the file at Url
                            // gets false for both page navigation flags.
                            Lorvevex.PresentationPublisher.PublishingHelper.SetPublishingPageNavSettings(GetSPWeb(Web).GetFile(Url).Item, false, false);
                        }
                    }
                    catch
                    {
                    }
                    // Reached whether or not the settings step above succeeded.
                    SPNavigationNodeRoot.Delete();
                }
            }
            catch
            {
                // Errors from Delete or the outer steps are rethrown unchanged with their stack.
                throw;
            }
        }
        /// <summary>
        /// Fallback check for an uppercased URL, used by validateListURL after GetListFromUrl
        /// fails. It takes a list name and a view file name from the URL and passes only when that
        /// list has a matching view. A null or empty URL, or one with neither marker, returns true.
        /// </summary>
        private static bool validateListURLUsingView(ReplicatorWebEntity Web, string tempURL)
        {
            //validate URLs that are not 
            //out-of-the-box list URLs(/Lists/ListName/ViewName.aspx)
            //or out-of-the-box library URLs(/ViewFormPages/Name.aspx)
            bool validated = true;
            if (!string.IsNullOrEmpty(tempURL))
            {
                try
                {
                    // All three values stay empty unless a marker is found, and an empty list name
                    // skips the view check entirely.
                    string spListName = string.Empty;
                    string fileName = string.Empty;
                    string viewName = string.Empty;
                    if (tempURL.Contains("/FORMS/"))
                    {
                        try
                        {
                            // Library form: the list name is the segment just before /FORMS/.
                            // Example: "/SITES/A/SHARED DOCUMENTS/FORMS/ALLITEMS.ASPX" gives
                            // fileName "/SITES/A/SHARED DOCUMENTS" and spListName "SHARED
                            // DOCUMENTS".
                            int pos1 = tempURL.IndexOf("/FORMS/");
                            if (pos1 > -1)
                            {
                                fileName = tempURL.Substring(0, pos1);
                                int pos2 = fileName.LastIndexOf("/");
                                spListName = fileName.Substring(pos2 + 1, fileName.Length - pos2 - 1);
                            }
                        }
                        catch
                        {
                            validated = false;
                        }
                    }
                    else
                        if (tempURL.Contains("/LISTS/"))
                        {
                            try
                            {
                                // List form: the list name is the text after /LISTS/ up to the
                                // last slash. Example: "/SITES/A/LISTS/TASKS/ALLITEMS.ASPX" gives
                                // fileName "TASKS/ALLITEMS.ASPX", pos2 5, and spListName "TASKS".
                                // With no slash after the name, pos2 is -1, Substring throws, and
                                // the result is false.
                                int pos1 = tempURL.IndexOf("/LISTS/");
                                if (pos1 > -1)
                                {
                                    fileName = tempURL.Substring(pos1 + "/LISTS/".Length, tempURL.Length - pos1 - "/LISTS/".Length);
                                    int pos2 = fileName.LastIndexOf("/");
                                    spListName = fileName.Substring(0, pos2);
                                }
                            }
                            catch
                            {
                                validated = false;
                            }
                        }
                    if (!string.IsNullOrEmpty(spListName))
                    {
                        ReplicatorListEntity DestList = new ReplicatorListEntity();
                        // The list is looked up by the extracted name in the web's Lists
                        // collection. A failed lookup lands in the outer catch and yields false.
                        SetSPList(DestList, Web, GetSPWeb(Web).Lists[spListName]);
                        int pos = tempURL.LastIndexOf("/");
                        if (pos > -1)
                        {
                            // The view name is the last path segment; in both examples above it is
                            // "ALLITEMS.ASPX".
                            viewName = tempURL.Substring(pos + 1, tempURL.Length - pos - 1);
                        }
                        if (!string.IsNullOrEmpty(viewName) && DestList != null && pos > -1)
                        {
                            try
                            {
                                if (FindExistingView(DestList, viewName) == null)
                                {
                                    validated = false;
                                }
                            }
                            catch
                            {
                                validated = false;
                            }
                        }
                    }
                }
                catch
                {
                    validated = false;
                }
            }
            
            return validated;
        }

        /// <summary>
        /// Returns the first view of the list whose server-relative URL contains OrigFileName,
        /// compared case-insensitively, or null. A null or empty name, no match, or any exception
        /// all give null.
        /// </summary>
        public static SPView FindExistingView(this ReplicatorListEntity DestList, string OrigFileName)
        {
            SPView retVal = null; ;
            try
            {
                if (OrigFileName != null && OrigFileName.Length > 0)
                {
                    // Only the text after the last colon is kept. Example: "x:AllItems.aspx"
                    // becomes "AllItems.aspx".
                    if (OrigFileName.Contains(":"))
                    {
                        string[] str = OrigFileName.Split(':');
                        OrigFileName = str[str.Length - 1];
                    }
                    foreach(SPView view in GetSPList(DestList).Views)
                    {
                        // This is a substring test, so "Items.aspx" also matches
                        // ".../AllItems.aspx". The first view in collection order wins.
                        if (view.ServerRelativeUrl.ToLower().Contains(OrigFileName.ToLower()))
                        {
                            retVal = view;
                            break;
                        }
                    }
                }
            }
            catch
            {
                retVal = null;
            }
            return retVal;
        }
        /// <summary>
        /// Returns true unless ValidateListURLs is set and URL is a /FORMS/ or /LISTS/ URL inside
        /// this web that cannot be resolved. A null URL throws at ToUpper, which runs before the
        /// try.
        /// </summary>
        private static bool validateListURL(ReplicatorWebEntity Web, string URL, bool ValidateListURLs)
        {
            //Target should be site relative. No need to validate that part.
            bool validated = true;
            bool blOOBListPage = false;
            string tempURL = URL.ToUpper();
            try
            {
                if (ValidateListURLs)
                {
                    if (tempURL.Contains("/FORMS/") ||
                  tempURL.Contains("/LISTS/"))
                    {
                        // Only URLs containing the web's server-relative URL, compared
                        // case-insensitively, count as list pages of this web; other list-like
                        // URLs pass unchecked.
                        if (URL.ToUpper().Contains(Web.ServerRelativeUrl.ToUpper()))
                        {
                            blOOBListPage = true;
                            // A null list, or an exception raised after blOOBListPage is set,
                            // leaves validated false and triggers the view fallback below. An
                            // exception raised before it is set returns false with no fallback.
                            if (GetSPWeb(Web).GetListFromUrl(URL) == null)
                            {
                                validated = false;
                            }
                        }
                    }
                }
            }
            catch
            {
                validated = false;
            }
            if (blOOBListPage)
            {
                if (!validated)
                {
                    // The uppercased copy is passed, which is why validateListURLUsingView matches
                    // uppercase markers.
                    validated = validateListURLUsingView(Web, tempURL);
                }
            }
            return validated;
        }
        /// <summary>
        /// Copies the web-level publishing navigation settings into the entity, but only when
        /// PublishingWeb.GetPublishingWeb returns a non-null value. Any exception is swallowed and
        /// leaves the entity untouched.
        /// </summary>
        public static void LoadSiteNavigationDataEntity(this SiteNavigationDataEntity SiteNavigationDataEntity, SPWeb Web)
        {
            try
            {
                if (PublishingWeb.GetPublishingWeb(Web) != null)
                {
                    // EntityName is passed in by ref, so the helper may keep it or replace it; the
                    // value it leaves is written back.
                    string entityName = SiteNavigationDataEntity.EntityName;
                    bool IsPubSite = false;
                    string URL = string.Empty;
                    bool TopBarNavigationVisible = false;
                    bool QuickLaunchVisible = false;
                    bool IsFile = false;
                    Lorvevex.PresentationPublisher.PublishingHelper.GetPublishingWebNavSettings(Web, ref IsPubSite, ref URL, ref entityName, ref TopBarNavigationVisible, ref QuickLaunchVisible, ref IsFile);
                    SiteNavigationDataEntity.EntityName = entityName;
                    SiteNavigationDataEntity.IsPubSite = IsPubSite;
                    SiteNavigationDataEntity.URL = URL;
                    SiteNavigationDataEntity.TopBarNavigationVisible = TopBarNavigationVisible;
                    SiteNavigationDataEntity.QuickLaunchVisible = QuickLaunchVisible;
                    SiteNavigationDataEntity.IsFile = IsFile;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Page-level counterpart: reads the navigation settings stored on a list item. The
        /// entity's fields are written only after the helper returns, so on an exception the only
        /// change is IsPubSite set to false and the other fields keep their old values.
        /// </summary>
        public static void LoadSiteNavigationDataEntity(this SiteNavigationDataEntity SiteNavigationDataEntity, SPListItem ListItem)
        {
            try
            {
                bool IsPubSite = false;
                string URL = string.Empty;
                bool TopBarNavigationVisible = false;
                bool QuickLaunchVisible = false;
                bool IsFile = false;
                Lorvevex.PresentationPublisher.PublishingHelper.GetPublishingPageNavSettings(ListItem, ref IsPubSite, ref URL, ref TopBarNavigationVisible, ref QuickLaunchVisible, ref IsFile);
                SiteNavigationDataEntity.IsPubSite = IsPubSite;
                SiteNavigationDataEntity.URL = URL;
                SiteNavigationDataEntity.TopBarNavigationVisible = TopBarNavigationVisible;
                SiteNavigationDataEntity.QuickLaunchVisible = QuickLaunchVisible;
                SiteNavigationDataEntity.IsFile = IsFile;
            }
            catch
            {
                SiteNavigationDataEntity.IsPubSite = false;
            }
        }

        /// <summary>
        /// Copies a ContentTypeHelper onto a content type entity. It copies the scalar properties,
        /// converts each FieldLink into a MetadataLinkEntity, and converts each DefaultDocumentItem
        /// into a DefaultDocumentEntity. FieldLinks is enumerated with no null check.
        /// </summary>
        public static void LoadReplicatorContentTypeEntity(this IContentTypeEntity ReplicatorContentTypeEntity, ContentTypeHelper ContentType)
        {
            ReplicatorContentTypeEntity.EntityName = ContentType.Name;
            ReplicatorContentTypeEntity.ParentName = ContentType.ParentName;
            ReplicatorContentTypeEntity.Hidden = ContentType.Hidden;
            ReplicatorContentTypeEntity.Group = ContentType.Group;
            ReplicatorContentTypeEntity.Description = ContentType.Description;
            ReplicatorContentTypeEntity.ReadOnly = ContentType.ReadOnly;

            List<IMetadataLinkEntity> links = new List<IMetadataLinkEntity>();
            foreach (FieldLink fieldLink in ContentType.FieldLinks)
            {
                IMetadataLinkEntity entity = new MetadataLinkEntity();
                entity.EntityName = fieldLink.Name;
                entity.Title = fieldLink.Title;
                entity.DisplayName = fieldLink.DisplayName;
                entity.Required = fieldLink.Required;
                entity.Hidden = fieldLink.Hidden;
                entity.Customization = fieldLink.Customization;
                entity.ReadOnly = fieldLink.ReadOnly;
                entity.Xml = fieldLink.Xml;
                entity.FieldInternalName = fieldLink.FieldInternalName;
                entity.FieldTitle = fieldLink.FieldTitle;
                links.Add(entity);
            }
            // The links array keeps the order of ContentType.FieldLinks and is empty when there
            // are none.
            ReplicatorContentTypeEntity.MetadataLinks = links.ToArray();
            ReplicatorContentTypeEntity.RequireClientRenderingOnNew = ContentType.RequireClientRenderingOnNew;
            ReplicatorContentTypeEntity.NewDocumentControlSet = ContentType.NewDocumentControlSet;
            ReplicatorContentTypeEntity.NewDocumentControl = ContentType.NewDocumentControl;
            ReplicatorContentTypeEntity.DocumentTemplate = ContentType.DocumentTemplate;
            ReplicatorContentTypeEntity.DocumentTemplateName = ContentType.DocumentTemplateName;
            ReplicatorContentTypeEntity.DocumentTemplateUrl = ContentType.DocumentTemplateUrl;
            ReplicatorContentTypeEntity.InfoPathTemplate = ContentType.InfoPathTemplate;
            // DocSetContentTypeIds is filled from the helper's ContentTypeId property.
            ReplicatorContentTypeEntity.DocSetContentTypeIds = ContentType.ContentTypeId;
            ReplicatorContentTypeEntity.SharedColumns = ContentType.SharedColumns;
            ReplicatorContentTypeEntity.SharedWelcomeColumns = ContentType.SharedWelcomeColumns;

            // When the source has no default documents, the entity's existing DefaultDocuments
            // value is left as it was rather than cleared.
            if (ContentType.DefaultDocuments != null)
            {
                List<IDefaultDocumentEntity> entities = new List<IDefaultDocumentEntity>();
                foreach (DefaultDocumentItem item in ContentType.DefaultDocuments)
                {
                    IDefaultDocumentEntity entity = new Brabefen.Entities.SOM.DefaultDocumentEntity();
                    entity.ContentTypeId = item.ContentTypeId;
                    entity.Name = item.Name;
                    entities.Add(entity);
                }
                ReplicatorContentTypeEntity.DefaultDocuments = entities.ToArray();
            }
        }

        /// <summary>
        /// Resolves the author once and caches the result on the entity. A null result from
        /// FindUser is not cached, so the lookup runs again on the next call. AuthorEntity must be
        /// a ReplicatorUserEntity or null, or the cast throws.
        /// </summary>
        public static IUserEntity GetAuthor(this ReplicatorListItemEntity ReplicatorListItemEntity, ReplicatorSiteEntity ParentSite, IEntityOperationHost OperationHost)
        {
            if (ReplicatorListItemEntity.AuthorUserEntity == null)
            {
                ReplicatorListItemEntity.AuthorUserEntity = FindUser((ReplicatorUserEntity)ReplicatorListItemEntity.AuthorEntity, OperationHost, ParentSite, false, false, false, true);
            }
            return ReplicatorListItemEntity.AuthorUserEntity;
        }

        /// <summary>
        /// Same lazy cache as GetAuthor, except that a null EditorEntity skips the lookup and
        /// returns whatever EditorUserEntity already holds.
        /// </summary>
        public static IUserEntity GetEditor(this ReplicatorListItemEntity ReplicatorListItemEntity, ReplicatorSiteEntity ParentSite, IEntityOperationHost OperationHost)
        {
            if (ReplicatorListItemEntity.EditorUserEntity == null && ReplicatorListItemEntity.EditorEntity != null)
            {
                ReplicatorListItemEntity.EditorUserEntity = FindUser((ReplicatorUserEntity)ReplicatorListItemEntity.EditorEntity, OperationHost, ParentSite, false, false, false, true);
            }
            return ReplicatorListItemEntity.EditorUserEntity;
        }
        /// <summary>
        /// Builds a user entity from the item's "Editor" field value, resolved against the parent
        /// web. ParentEntity must be a ReplicatorListEntity whose parent is a ReplicatorWebEntity;
        /// the casts run before the null check on ListItem. Returns null for a null item, a missing
        /// or empty field, or a value that resolves to no user.
        /// </summary>
        public static ReplicatorUserEntity GetEditorForListItem(this ReplicatorListItemEntity ReplicatorListItemEntity, ReplicatorSiteEntity SiteEntity, IEntity ParentEntity, SPListItem ListItem)
        {
            ReplicatorWebEntity ParentWeb = (ReplicatorWebEntity)((ReplicatorListEntity)ParentEntity).ParentEntity;
            ReplicatorUserEntity Editor = null;
            string Editor1 = string.Empty;
            if (ListItem != null)
            {
                try
                {
                    // A missing "Editor" field raises ArgumentException, which is treated as no
                    // editor.
                    if (ListItem["Editor"] != null)
                        Editor1 = ListItem["Editor"].ToString();
                }
                catch (ArgumentException)
                { }
            }
            if (!String.IsNullOrEmpty(Editor1))
            {
                // SPFieldUserValue parses the stored user lookup string in the context of the
                // parent web.
                SPFieldUserValue efVal = new SPFieldUserValue(GetSPWeb(ParentWeb), Editor1);

                if (efVal.User != null)
                {
                    Editor = new ReplicatorUserEntity();
                    SetSPUser(Editor, SiteEntity, efVal.User);
                }
            }
            return Editor;
        }
        /// <summary>
        /// Sets ReplicatorId from a list item field holding "&lt;id&gt;;&lt;item ID&gt;", trusting
        /// it only when the second part equals this item's ID. If no Guid results, ReplicatorId
        /// falls back to EntityId.
        /// </summary>
        public static void SetReplicatorId(this ReplicatorListItemEntity ReplicatorListItemENtity, SPListItem ListItem, Guid EventUniqueId)
        {
            string FieldVal = string.Empty;
            int ItemID = Int32.MinValue;
            if (ListItem != null)
            {
                ItemID = ListItem.ID;
                try
                {
                    // Only ArgumentException, raised for a missing field, is caught here; a null
                    // value leaves FieldVal null and skips parsing.
                    FieldVal = (string)ListItem[LISTITEMIDFIELDNAME];
                }
                catch (ArgumentException)
                { }
            }
            if (FieldVal != null)
            {
                if (FieldVal.IndexOf(";") > -1)
                {
                    try
                    {
                        string[] retVal = FieldVal.Split(';');
                        //Take care of ID
                        if (retVal.Length > 1)
                        {
                            // A non-numeric second part makes int.Parse throw, and the general
                            // catch below ignores the value.
                            int TempID = int.Parse(retVal[1]);
                            // A mismatched ID means the stored value belongs to a different item,
                            // so it is ignored.
                            if (TempID == ItemID)
                            {
                                //this is reliable, send it off to the source connector
                                try
                                {
                                    ReplicatorListItemENtity.ReplicatorId = new Guid(retVal[0]);
                                }
                                catch (FormatException)
                                {

                                }
                                //Take care of ID
                                if (ReplicatorListItemENtity.ReplicatorId == Guid.Empty)
                                {
                                    // Example: "17;12" on item 12. The Guid parse of "17" fails,
                                    // TryParse yields 17, and ParentListItemId becomes 17.
                                    // ReplicatorId is still empty at that point, so it later falls
                                    // back to EntityId.
                                    int ReplicatorID = Int32.MinValue;
                                    if (Int32.TryParse(
                                        retVal[0], out ReplicatorID))
                                    {
                                        ReplicatorListItemENtity.ParentListItemId = ReplicatorID;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {

                    }
                }
            }
            // Reached for a null item, a missing or empty field, a mismatched ID or a non-Guid
            // first part.
            if (ReplicatorListItemENtity.ReplicatorId == Guid.Empty)
            {
                ReplicatorListItemENtity.ReplicatorId = ReplicatorListItemENtity.EntityId;
            }

        }

        /// <summary>
        /// Finds the SPContentType for a workflow association. It uses the association's
        /// ParentContentType when a platform object is attached, and otherwise looks the type up by
        /// name in the parent list's content types.
        /// </summary>
        public static SPContentType GetContentType(this ContentTypeWorkflowAssociationEntity ContentTypeWorkflowAssociationEntity)
        {
            SPContentType ct = null;

            try
            {
                if (ContentTypeWorkflowAssociationEntity.PlatformEntity != null)
                    ct = ((SPWorkflowAssociation)ContentTypeWorkflowAssociationEntity.PlatformEntity).ParentContentType;
                else if (ContentTypeWorkflowAssociationEntity.ParentEntity != null)
                {
                    SPList list = ((ReplicatorListEntity)ContentTypeWorkflowAssociationEntity.ParentEntity).GetSPList();
                    ct = list.ContentTypes[ContentTypeWorkflowAssociationEntity.ContentTypeName];
                }
                else
                {
                    ReplicatorWebEntity web = ((ReplicatorListEntity)ContentTypeWorkflowAssociationEntity.ParentEntity).ParentWeb;
                    ct = web.GetSPWeb().AvailableContentTypes[ContentTypeWorkflowAssociationEntity.ContentTypeName];
                }
            }
            catch
            {
                // Any failure is rethrown as an ArgumentException built from the
                // "UNABLE_TO_FIND_CONTENTTYPE" resource text, the content type name and the parent
                // web's URL. The original exception is not attached.
                throw new ArgumentException(ResourceText.GetString("UNABLE_TO_FIND_CONTENTTYPE",
                    ContentTypeWorkflowAssociationEntity.ContentTypeName, ((ReplicatorListEntity)ContentTypeWorkflowAssociationEntity.ParentEntity).ParentWeb.ServerRelativeUrl));
            }

            return ct;
        }

        /// <summary>
        /// Fills the workflow instance entity from a live SPWorkflow; a null workflow leaves the
        /// entity unchanged.
        /// </summary>
        public static void SetSPWorkflow(this ListItemWorkflowInstanceEntity ListItemWorkflowInstanceEntity, ReplicatorSiteEntity SiteEntity, ReplicatorWebEntity ParentWeb, SPWorkflow Workflow)
        {
            if (Workflow != null)
            {
                ListItemWorkflowInstanceEntity.ListTitle = Workflow.ParentList.Title;
                ListItemWorkflowInstanceEntity.WorkflowAssociationName = Workflow.ParentAssociation.Name;
                // A new site entity is built from SiteEntity and the parent web's site, and the
                // initiator user is then resolved against that new entity.
                ReplicatorSiteEntity newSiteEntity = new ReplicatorSiteEntity();
                newSiteEntity.SetSPSite(SiteEntity, ParentWeb.GetSPWeb().Site);
                ListItemWorkflowInstanceEntity.WorkflowInitiator = new ReplicatorUserEntity();
                ListItemWorkflowInstanceEntity.WorkflowInitiator.SetSPUser(newSiteEntity, Workflow.AuthorUser);
                ListItemWorkflowInstanceEntity.BaseId = Workflow.ParentAssociation.BaseId;
                ListItemWorkflowInstanceEntity.IsDeclarative = Workflow.ParentAssociation.IsDeclarative;
                // BaseId, IsDeclarative and BaseTemplateName all come from the workflow's parent
                // association.
                ListItemWorkflowInstanceEntity.BaseTemplateName = Workflow.ParentAssociation.BaseTemplate.Name;
            }
        }
    }
}
