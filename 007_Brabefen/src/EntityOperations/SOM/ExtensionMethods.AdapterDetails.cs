/*
 * Reads the settings of four kinds of InfoPath data-connection adapter (SharePoint list, web
 * service, XML file and folder-based data adapter) from nodes of a form manifest into entity
 * objects, and writes changed values back into those same nodes. Each Load method copies attribute
 * values into the entity and wraps every URL in an SPUrlEntity parented to the list's web. The
 * matching Update method re-parents that URL, calls UpdateUrl and writes the resulting URL back to
 * the attribute it came from. For SharePoint list adapters, Load turns the list ID into a title
 * and builds one field entry per child node. Update finds the list again by that title, writes its
 * ID back, and pairs the fields with child nodes by index, so it expects the node that Load read.
 * LoadTemplate unpacks the template package, loads its manifest into a FormDefinitionFile and then
 * records whether the template is browser activated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.InfoPath;
using Brabefen.Replicator.Utilities.InfoPath;
using Lorvevex.Replicator.Utilities;
using Microsoft.SharePoint;
using DataAdapter = Brabefen.Replicator.Entities.InfoPath.DataAdapter;
using FormDefinitionFile = Brabefen.Replicator.Entities.InfoPath.FormDefinitionFile;
using InfoPathTemplate = Brabefen.Replicator.Entities.InfoPath.InfoPathTemplate;
using SharePointListAdapter = Brabefen.Replicator.Entities.InfoPath.SharePointListAdapter;
using SharePointListAdapterField = Brabefen.Replicator.Entities.InfoPath.SharePointListAdapterField;
using WebServiceAdapter = Brabefen.Replicator.Entities.InfoPath.WebServiceAdapter;
using XmlFileAdapter = Brabefen.Replicator.Entities.InfoPath.XmlFileAdapter;

namespace Brabefen.EntityOperations.SOM
{
    public static partial class ExtensionMethods
    {
        /// <summary>
        /// Fills a SharePoint list adapter from the attributes of its manifest node. It reads name,
        /// siteURL, sharePointListID, contentTypeID and relativeListUrl. An attribute that is
        /// missing or empty leaves the matching property untouched. After the attributes, each
        /// child node of the adapter node becomes one field entry.
        /// </summary>
        public static void LoadAdapterDetails(this SharePointListAdapter SharePointListAdapter, IConnection Connection, ReplicatorListEntity InfoPathList, ContentTypeHelper ContentType, XmlNode ListAdapterNode, string TemplateFilePath, XmlNamespaceManager nsMgr)
        {
            // SharePoint List Adapter Properties
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("SharePointListAdapter::LoadAdapterDetails", "Start");
            }

            string listId = string.Empty;
            string name = string.Empty;
            string listRelativeUrl = string.Empty;
            string siteUrl = string.Empty;
            string contentTypeID = string.Empty;

            // Starts as the list's own web; when siteURL is present it is replaced by the web the
            // data connection points at, and the list lookup by ID below searches that web.
            ReplicatorWebEntity List_Web = InfoPathList.ParentWeb;

            // name
            name = ListAdapterNode.Attributes["name"] != null ? ListAdapterNode.Attributes["name"].Value : string.Empty;
            // An empty or missing name leaves EntityName with whatever value it already had.
            if (!string.IsNullOrEmpty(name))
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("SharePointListAdapter::LoadAdapterDetails", "name=" + name);
                }
                SharePointListAdapter.EntityName = name;
            }

            // siteUrl
            siteUrl = ListAdapterNode.Attributes["siteURL"] != null ? ListAdapterNode.Attributes["siteURL"].Value : string.Empty;
            if (!string.IsNullOrEmpty(siteUrl))
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("SharePointListAdapter::LoadAdapterDetails", "siteUrl=" + siteUrl);
                }
                // The URL entity is parented to the passed-in list's web, not to List_Web, even
                // though siteURL may point elsewhere.
                SPUrlEntity url = new SPUrlEntity();
                url.ParentEntity = InfoPathList.ParentWeb;
                SetUrl(url, siteUrl);
                SharePointListAdapter.SiteURL = url;
                // This happens after the URL entity is stored, so SiteURL keeps the raw attribute
                // value while List_Web becomes the web resolved from it and the template path.
                List_Web = FileHelpers.GetDataConnectionWeb(Connection, List_Web, siteUrl, TemplateFilePath);
            }

            // sharePointListID
            listId = ListAdapterNode.Attributes["sharePointListID"] != null ? ListAdapterNode.Attributes["sharePointListID"].Value : string.Empty;
            if (!string.IsNullOrEmpty(listId))
            {
                // The Guid constructor throws on a malformed string, and that exception is caught
                // by the outer catch below, which logs it through LogException. Parsing that
                // yields Guid.Empty stores neither an ID nor a title.
                Guid ListGuid = Guid.Empty;
                try
                {
                    ListGuid = new Guid(listId);

                    if (ListGuid != Guid.Empty)
                    {
                        SharePointListAdapter.SharePointListID = ListGuid;
                        try
                        {
                            // The list is looked up again only when the adapter names a different
                            // list than the one passed in. Reassigning the parameter affects this
                            // method only; the caller's list object is not replaced. The content
                            // type and field lookups further down then use the list found here.
                            if (InfoPathList.EntityId != SharePointListAdapter.SharePointListID)
                            {
                                // The new entity is assigned before the lookup runs. If the lookup
                                // throws, InfoPathList is that fresh entity rather than the
                                // original list, and the title and later lookups read from it.
                                InfoPathList = new ReplicatorListEntity();                                
                                SetSPList(InfoPathList, List_Web, GetSPWeb(List_Web).Lists[SharePointListAdapter.SharePointListID]);                                
                            }
                        }
                        catch (Exception e)
                        {
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("SharePointListAdapter::LoadAdapterDetails", "Unable to Locate List=(" + listId + ") SiteUrl=(" + siteUrl.ToString() + ") WebUrl=(" + List_Web.Url + ")", "ERROR=" + e.Message);
                            }
                        }

                        if (InfoPathList != null)
                        {
                            // The title comes from the replacement list when the IDs differed,
                            // otherwise from the list passed in. Update later uses this title to
                            // find the list again.
                            SharePointListAdapter.SharePointListTitle = InfoPathList.Title;
                        }
                    }

                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("SharePointListAdapter::LoadAdapterDetails", "List.Title=" + InfoPathList.Title);
                    }
                }
                catch (Exception sl_id_e)
                {
                    // Reached for a malformed ID string and for any failure in reading the title
                    // or tracing. The error is logged and processing continues with the remaining
                    // attributes.
                    ReplicatorException.LogException(sl_id_e, "SharePointListAdapter::LoadAdapterDetails", "Unable to Locate List=(" + listId + ")" + Environment.NewLine + "SiteUrl=(" + siteUrl.ToString() + ")" + Environment.NewLine + "WebUrl=(" + List_Web.Url + ")" + Environment.NewLine + "ERROR=" + sl_id_e.Message);
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("SharePointListAdapter::LoadAdapterDetails", "ERROR Unable to Locate List=(" + listId + ") SiteUrl=(" + siteUrl.ToString() + ") WebUrl=(" + List_Web.Url + ")", "ERROR=" + sl_id_e.Message);
                    }
                }
            }

            // The helper's name is the default; it is overwritten below when contentTypeID
            // resolves to a content type on the list.
            if (ContentType != null)
            {
                SharePointListAdapter.ContentTypeName = ContentType.Name;
            }

            // contentTypeId
            contentTypeID = ListAdapterNode.Attributes["contentTypeID"] != null ? ListAdapterNode.Attributes["contentTypeID"].Value : string.Empty;
            // The raw contentTypeID string is stored whether or not it can be resolved on the
            // list.
            if (!string.IsNullOrEmpty(contentTypeID))
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("SharePointListAdapter::LoadAdapterDetails", "contentTypeID=" + contentTypeID);
                }
                SharePointListAdapter.ContentTypeID = contentTypeID;
                if (InfoPathList != null)
                {
                    try
                    {
                        // SPContentTypeId parses the hexadecimal ID string; a malformed value
                        // throws and is handled by the catch below.
                        SPContentTypeId id = new SPContentTypeId(contentTypeID);
                        SPContentType ct = GetSPList(InfoPathList).ContentTypes[id];
                        if (ct != null)
                        {
                            if (GeneralSettings.TraceInfo)
                            {
                                // This trace prints the name still held before it is replaced by
                                // the list's content type name on the next step.
                                GeneralSettings.TraceExecution("SharePointListAdapter::LoadAdapterDetails", "ContentTypeName=" + SharePointListAdapter.ContentTypeName);
                            }

                            // Taking the name from the list's own content type lets Update look
                            // the type up by name on the target list and write back that list's
                            // ID.
                            SharePointListAdapter.ContentTypeName = ct.Name;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure here is logged and swallowed; ContentTypeName keeps the
                        // helper's value, or stays unset when no helper was given.
                        ReplicatorException.LogException(e, "SharePointListAdapter::LoadAdapterDetails", "Unable to Locate contentTypeId=" + SharePointListAdapter.ContentTypeID + Environment.NewLine + " ERROR=" + e.Message);
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("SharePointListAdapter::LoadAdapterDetails", "Unable to Locate contentTypeId=" + SharePointListAdapter.ContentTypeID, "ERROR=" + e.Message);
                        }
                    }
                }
            }

            // listRelativeUrl
            listRelativeUrl = ListAdapterNode.Attributes["relativeListUrl"] != null ? ListAdapterNode.Attributes["relativeListUrl"].Value : string.Empty;
            if (!string.IsNullOrEmpty(listRelativeUrl))
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("SharePointListAdapter::LoadAdapterDetails", "listRelativeUrl=" + listRelativeUrl);
                }
                // InfoPathList may already be the list found by ID above, so this URL is parented
                // to that list's web rather than to the one passed in.
                SPUrlEntity url = new SPUrlEntity();
                url.ParentEntity = InfoPathList.ParentWeb;
                SetUrl(url, listRelativeUrl);
                SharePointListAdapter.RelativeListUrl = url;
            }

            //<xsf:field displayName="Subject" innerPath="/ows_Subject" outerPath="/question" isMandatory="true">
            //  <xsf:value fieldRefId="60b6bccc-0a2b-43d7-bbfb-d66035d7a8d3"/>
            //</xsf:field>
            SharePointListAdapter.Fields = new List<SharePointListAdapterField>();

            // ChildNodes holds every node type, so Fields gets one entry per child node in
            // document order, not only one per field element. UpdateAdapterDetails relies on this,
            // since it pairs Fields[i] with ChildNodes[i].
            if (ListAdapterNode.ChildNodes != null && ListAdapterNode.ChildNodes.Count > 0)
            {
                foreach (XmlNode fieldNode in ListAdapterNode.ChildNodes)
                {
                    SharePointListAdapterField field = new SharePointListAdapterField();
                    // Each field is loaded against InfoPathList as it stands after the ID lookup,
                    // so fields are resolved on the list the adapter names.
                    LoadSharePointListAdapterField(field, InfoPathList, fieldNode);
                    SharePointListAdapter.Fields.Add(field);                    
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("SharePointListAdapter::LoadAdapterDetails", "End");
            }
        }

        /// <summary>
        /// Writes the adapter's values back into its manifest node. It writes siteURL and
        /// relativeListUrl, finds the list by title to write its ID, then the content type ID, then
        /// each field. Unlike Load, it rethrows errors from the list and content type steps after
        /// logging them. The siteURL and relativeListUrl attributes are written without a null
        /// check, so each must exist whenever the matching property is set. That holds when the
        /// node is the one Load read.
        /// </summary>
        public static void UpdateAdapterDetails(this SharePointListAdapter SharePointListAdapter, IConnection Connection, ReplicatorListEntity InfoPathList, ContentTypeHelper ContentType, ref XmlNode ListAdapter, string TemplateFilePath, XmlNamespaceManager nsMgr)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("SharePointListAdapter::UpdateAdapterDetails", "Start");
                if (TemplateFilePath != null)
                {
                    GeneralSettings.TraceExecution("SharePointListAdapter::UpdateAdapterDetails", "TemplateFilePath=" + TemplateFilePath);
                }
            }

            // Starts as the list's own web; replaced below by the web resolved from the updated
            // site URL, so that the title lookup searches there.
            ReplicatorWebEntity List_Web = null;
            List_Web = InfoPathList.ParentWeb;

            if (SharePointListAdapter.SiteURL != null)
            {
                // ParentEntity is reassigned to the web of the list given to this call, which can
                // differ from the one used at load time, before UpdateUrl runs.
                SharePointListAdapter.SiteURL.ParentEntity = InfoPathList.ParentWeb;

                UpdateUrl(SharePointListAdapter.SiteURL);

                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("SharePointListAdapter::UpdateAdapterDetails", "SiteURL.Url=" + SharePointListAdapter.SiteURL.ContextUrl);
                }

                // The attribute is written before List_Web is recomputed, and GetDataConnectionWeb
                // is given the same updated ContextUrl that was just written.
                ListAdapter.Attributes["siteURL"].Value = SharePointListAdapter.SiteURL.ContextUrl;
                List_Web = FileHelpers.GetDataConnectionWeb(Connection, List_Web, SharePointListAdapter.SiteURL.ContextUrl, TemplateFilePath);
            }

            // The relative list URL is written back, but unlike siteURL it does not change
            // List_Web.
            if (SharePointListAdapter.RelativeListUrl != null)
            {
                SharePointListAdapter.RelativeListUrl.ParentEntity = InfoPathList.ParentWeb;

                UpdateUrl(SharePointListAdapter.RelativeListUrl);
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("SharePointListAdapter::UpdateAdapterDetails", "RelativeListUrl.Url=" + SharePointListAdapter.RelativeListUrl.ContextUrl);
                }
                ListAdapter.Attributes["relativeListUrl"].Value = SharePointListAdapter.RelativeListUrl.ContextUrl;
            }

            //<xsf:sharePointListAdapter name="DataAdapter0" sharePointListID="{14AC1A43-05B6-4380-8D1A-B889DCC0AB06}" contentTypeID="0x01" siteURL="{@SharePointSiteURL}">
            if (!string.IsNullOrEmpty(SharePointListAdapter.SharePointListTitle) && ListAdapter != null)
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("SharePointListAdapter::UpdateAdapterDetails", "SharePointListTitle=" + SharePointListAdapter.SharePointListTitle);
                }

                // The list is found again by title in List_Web, and the ID written back comes from
                // that list. So sharePointListID ends up naming whatever list bears that title in
                // the resolved web.
                try
                {
                    try
                    {
                        // On failure InfoPathList is set to null below, which skips the ID,
                        // content type and field updates. Those attributes keep their loaded
                        // values, and no exception reaches the caller from this step.
                        InfoPathList = new ReplicatorListEntity();
                        SetSPList(InfoPathList, List_Web, GetSPWeb(List_Web).Lists[SharePointListAdapter.SharePointListTitle]);
                    }
                    catch (Exception e)
                    {
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("SharePointListAdapter::UpdateAdapterDetails", "Unable to Locate List=" + SharePointListAdapter.SharePointListTitle, "ERROR=" + e.Message);
                        }
                        InfoPathList = null;
                    }

                    if (InfoPathList != null)
                    {
                        // Format "B" gives the hyphenated GUID inside braces, and ToUpper matches
                        // the upper-case form of the manifest's own attribute. For example,
                        // 14ac1a43-05b6-4380-8d1a-b889dcc0ab06 is written as
                        // {14AC1A43-05B6-4380-8D1A-B889DCC0AB06}.
                        ListAdapter.Attributes["sharePointListID"].Value = InfoPathList.EntityId.ToString("B").ToUpper();

                        // contentTypeId
                        if (!string.IsNullOrEmpty(SharePointListAdapter.ContentTypeName))
                        {
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("SharePointListAdapter::UpdateAdapterDetails", "ContentTypeName=" + SharePointListAdapter.ContentTypeName);
                            }

                            try
                            {
                                // The helper's ID is only a fallback. The content type with the
                                // same name on the resolved list takes precedence. A failed lookup
                                // by name, for example when that list has no such content type, is
                                // swallowed by the empty catch, and the fallback is kept.
                                string ContentTypeID = string.Empty;
                                if (ContentType != null)
                                {
                                    ContentTypeID = ContentType.Id.ToString();                                    
                                }

                                try
                                {
                                    ContentTypeID = GetSPList(InfoPathList).ContentTypes[SharePointListAdapter.ContentTypeName].Id.ToString();
                                }
                                catch { }

                                // Only a non-empty contentTypeID is overwritten, and only with a
                                // non-empty ID, so an empty or missing attribute is left as it is.
                                if (!string.IsNullOrEmpty(ContentTypeID) && ListAdapter.Attributes["contentTypeID"] != null && !string.IsNullOrEmpty(ListAdapter.Attributes["contentTypeID"].Value))
                                {
                                    ListAdapter.Attributes["contentTypeID"].Value = ContentTypeID;
                                }
                            }
                            catch (Exception ct_id_e)
                            {
                                ReplicatorException.LogException(ct_id_e, "SharePointListAdapter::UpdateAdapterDetails", "Unable to Locate ContentTypeName=" + SharePointListAdapter.SharePointListTitle + Environment.NewLine + " ERROR=" + ct_id_e.Message);
                                if (GeneralSettings.TraceInfo)
                                {
                                    GeneralSettings.TraceExecution("SharePointListAdapter::UpdateAdapterDetails", "Unable to Locate ContentTypeName=" + SharePointListAdapter.ContentTypeName, "ERROR=" + ct_id_e.Message);
                                }
                                // Rethrowing sends the error to the outer catch, which logs it a
                                // second time under the list title and rethrows it to the caller.
                                throw;
                            }
                        }

                        if (InfoPathList != null)
                        {
                            // Field i is paired with child node i, matching the order in which
                            // Load built Fields. XmlNodeList returns null for an index past its
                            // end, so a node with fewer children than Fields passes null to the
                            // field update.
                            for (int i = 0; i < SharePointListAdapter.Fields.Count; i++)
                            {
                                SharePointListAdapterField field = SharePointListAdapter.Fields[i];
                                if (field != null)
                                {
                                    // fieldNode is a local copy of the reference. If the callee
                                    // assigns a different node through ref, that node is not
                                    // placed back into ListAdapter's children.
                                    XmlNode fieldNode = ListAdapter.ChildNodes[i];
                                    UpdateSharePointListAdapterField(field, InfoPathList, ref fieldNode);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Catches failures from the ID write, the rethrown content type error and the
                    // field updates. Each is logged and traced, then rethrown.
                    ReplicatorException.LogException(e, "SharePointListAdapter::UpdateAdapterDetails", "Unable to Locate List=" + SharePointListAdapter.SharePointListTitle + Environment.NewLine + " ERROR=" + e.Message);
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("SharePointListAdapter::UpdateAdapterDetails", "Unable to Locate List=" + SharePointListAdapter.SharePointListTitle, "ERROR=" + e.Message);
                    }
                    throw;
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("SharePointListAdapter::UpdateAdapterDetails", "End");
            }
        }

        /// <summary>
        /// Fills a web service adapter from its manifest node. It reads name and wsdlUrl from the
        /// node's attributes, and serviceUrl from its first xsf:operation child. Each URL becomes
        /// an SPUrlEntity parented to the list's web. nsMgr must define the xsf prefix, or the
        /// XPath query throws.
        /// </summary>
        public static void LoadAdapterDetails(this WebServiceAdapter WebServiceAdapter, ReplicatorListEntity InfoPathList, XmlNode WebServiceAdapterNode, string TemplateFilePath, XmlNamespaceManager nsMgr)
        {
            // Web Service Adapter Properties
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("WebServiceAdapter::GetAdapterDetails", "Start");
            }

            ReplicatorWebEntity List_Web = null;
            List_Web = InfoPathList.ParentWeb;

            // name
            string name = WebServiceAdapterNode.Attributes["name"] != null ? WebServiceAdapterNode.Attributes["name"].Value : string.Empty;
            if (!string.IsNullOrEmpty(name))
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("WebServiceAdapter::GetAdapterDetails", "name=" + name);
                }
                WebServiceAdapter.EntityName = name;
            }

            // wsdlUrl
            string wsdlUrl = string.Empty;
            string serviceUrl = string.Empty;

            wsdlUrl = WebServiceAdapterNode.Attributes["wsdlUrl"] != null ? WebServiceAdapterNode.Attributes["wsdlUrl"].Value : string.Empty;
            if (!string.IsNullOrEmpty(wsdlUrl))
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("WebServiceAdapter::GetAdapterDetails", "wsdlUrl=" + wsdlUrl);
                }
                SPUrlEntity url = new SPUrlEntity();
                url.ParentEntity = InfoPathList.ParentWeb;
                SetUrl(url, wsdlUrl);
                WebServiceAdapter.WsdlURL = url;
            }

            //serviceUrl
            if (WebServiceAdapterNode.ChildNodes.Count > 0)
            {
                // Only the first operation element is read. The node count check skips the query
                // on a node with no children.
                XmlNode operationNode = WebServiceAdapterNode.SelectSingleNode("./xsf:operation", nsMgr);
                if (operationNode != null)
                {
                    // A missing or empty serviceUrl leaves ServiceURL unset, and Update then skips
                    // writing the operation node.
                    serviceUrl = operationNode.Attributes["serviceUrl"] != null ? operationNode.Attributes["serviceUrl"].Value : string.Empty;
                    if (!string.IsNullOrEmpty(serviceUrl))
                    {
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("WebServiceAdapter::GetAdapterDetails", "serviceUrl=" + serviceUrl);
                        }
                        SPUrlEntity url = new SPUrlEntity();
                        url.ParentEntity = InfoPathList.ParentWeb;
                        SetUrl(url, serviceUrl);
                        WebServiceAdapter.ServiceURL = url;
                    }
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("WebServiceAdapter::GetAdapterDetails", "End");
            }
        }

        /// <summary>
        /// Writes the WSDL URL and the service URL back into a web service adapter node. Each is
        /// rewritten only when the matching property is set, which Load does only for a non-empty
        /// attribute. So the wsdlUrl and serviceUrl attributes are expected to exist.
        /// </summary>
        public static void UpdateAdapterDetails(this WebServiceAdapter WebServiceAdapter, ReplicatorListEntity InfoPathList, ref XmlNode WebServiceAdapterNode, string TemplateFilePath, XmlNamespaceManager nsMgr)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("WebServiceAdapter::UpdateAdapterDetails", "Start");
                if (TemplateFilePath != null)
                {
                    GeneralSettings.TraceExecution("WebServiceAdapter::UpdateAdapterDetails", "TemplateFilePath=" + TemplateFilePath);
                }
            }

            ReplicatorWebEntity List_Web = null;
            List_Web = InfoPathList.ParentWeb;

            if (WebServiceAdapter.WsdlURL != null)
            {
                // The URL is re-parented to the web of the list given to this call before
                // UpdateUrl runs, and ContextUrl is read only after that.
                WebServiceAdapter.WsdlURL.ParentEntity = InfoPathList.ParentWeb;

                UpdateUrl(WebServiceAdapter.WsdlURL);

                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("WebServiceAdapter::UpdateAdapterDetails", "WsdlURL.Url=" + WebServiceAdapter.WsdlURL.ContextUrl);
                }

                WebServiceAdapterNode.Attributes["wsdlUrl"].Value = WebServiceAdapter.WsdlURL.ContextUrl;
            }

            if (WebServiceAdapter.ServiceURL != null)
            {
                WebServiceAdapter.ServiceURL.ParentEntity = InfoPathList.ParentWeb;

                // UpdateUrl runs even when the node has no operation element, but the updated URL
                // is written only into the first xsf:operation child, mirroring how Load read it.
                UpdateUrl(WebServiceAdapter.ServiceURL);

                if (WebServiceAdapterNode.ChildNodes.Count > 0)
                {
                    XmlNode operationNode = WebServiceAdapterNode.SelectSingleNode("./xsf:operation", nsMgr);
                    if (operationNode != null)
                    {
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("WebServiceAdapter::UpdateAdapterDetails", "ServiceURL.Url=" + WebServiceAdapter.ServiceURL.ContextUrl);
                        }

                        operationNode.Attributes["serviceUrl"].Value = WebServiceAdapter.ServiceURL.ContextUrl;
                    }
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("WebServiceAdapter::UpdateAdapterDetails", "End");
            }
        }

        /// <summary>
        /// Fills an XML file adapter with its name and with its fileUrl wrapped in an SPUrlEntity
        /// parented to the list's web. A missing or empty attribute leaves the property untouched.
        /// </summary>
        public static void LoadAdapterDetails(this XmlFileAdapter XmlFileAdapter, ReplicatorListEntity InfoPathList, XmlNode FileAdapterNode, string TemplateFilePath, XmlNamespaceManager nsMgr)
        {
            // XML File Adapter Properties
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("XmlFileAdapter::GetAdapterDetails", "Start");
            }

            ReplicatorWebEntity List_Web = null;
            List_Web = InfoPathList.ParentWeb;

            // name
            string name = FileAdapterNode.Attributes["name"] != null ? FileAdapterNode.Attributes["name"].Value : string.Empty;
            if (!string.IsNullOrEmpty(name))
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("XmlFileAdapter::GetAdapterDetails", "name=" + name);
                }
                XmlFileAdapter.EntityName = name;
            }

            // fileUrl
            string fileUrl = string.Empty;

            fileUrl = FileAdapterNode.Attributes["fileUrl"] != null ? FileAdapterNode.Attributes["fileUrl"].Value : string.Empty;
            if (!string.IsNullOrEmpty(fileUrl))
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("XmlFileAdapter::GetAdapterDetails", "fileUrl=" + fileUrl);
                }
                SPUrlEntity url = new SPUrlEntity();
                url.ParentEntity = InfoPathList.ParentWeb;
                SetUrl(url, fileUrl);
                // FileURL stays null when the attribute is absent, and UpdateAdapterDetails then
                // leaves the node alone.
                XmlFileAdapter.FileURL = url;
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("XmlFileAdapter::GetAdapterDetails", "End");
            }
        }

        /// <summary>
        /// Writes the file URL back to the fileUrl attribute after re-parenting it to the current
        /// list's web and calling UpdateUrl. The attribute is expected to exist whenever FileURL is
        /// set, as Load only sets it from that attribute.
        /// </summary>
        public static void UpdateAdapterDetails(this XmlFileAdapter XmlFileAdapter, ReplicatorListEntity InfoPathList, ref XmlNode FileAdapterNode, string TemplateFilePath, XmlNamespaceManager nsMgr)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("XmlFileAdapter::UpdateAdapterDetails", "Start");
                if (TemplateFilePath != null)
                {
                    GeneralSettings.TraceExecution("XmlFileAdapter::UpdateAdapterDetails", "TemplateFilePath=" + TemplateFilePath);
                }
            }

            ReplicatorWebEntity List_Web = null;
            List_Web = InfoPathList.ParentWeb;

            if (XmlFileAdapter.FileURL != null)
            {
                XmlFileAdapter.FileURL.ParentEntity = InfoPathList.ParentWeb;

                UpdateUrl(XmlFileAdapter.FileURL);

                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("XmlFileAdapter::UpdateAdapterDetails", "FileURL.Url=" + XmlFileAdapter.FileURL.ContextUrl);
                }

                FileAdapterNode.Attributes["fileUrl"].Value = XmlFileAdapter.FileURL.ContextUrl;
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("XmlFileAdapter::UpdateAdapterDetails", "End");
            }
        }

        /// <summary>
        /// Fills a folder-based data adapter. Its name goes to Name rather than EntityName, and its
        /// folder URL comes from the value attribute of the first xsf:folderURL child. That
        /// attribute is read without a null check, so a folderURL element must carry a value
        /// attribute, and nsMgr must define the xsf prefix.
        /// </summary>
        public static void LoadAdapterDetails(this DataAdapter DataAdapter, ReplicatorListEntity InfoPathList, XmlNode DataAdapterNode, string TemplateFilePath, XmlNamespaceManager nsMgr)
        {
            // Data Adapter Properties
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("DataAdapter::GetAdapterDetails", "Start");
            }

            ReplicatorWebEntity List_Web = null;
            List_Web = InfoPathList.ParentWeb;

            // name
            string name = DataAdapterNode.Attributes["name"] != null ? DataAdapterNode.Attributes["name"].Value : string.Empty;
            if (!string.IsNullOrEmpty(name))
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("DataAdapter::GetAdapterDetails", "name=" + name);
                }
                DataAdapter.Name = name;
            }

            // folderUrl
            string folderUrl = string.Empty;

            // SelectSingleNode returns null when there is no folderURL element, and the adapter
            // then keeps FolderURL unset.
            XmlNode folderURLNode = DataAdapterNode.SelectSingleNode("./xsf:folderURL", nsMgr);
            if (folderURLNode != null)
            {
                folderUrl = folderURLNode.Attributes["value"].Value;
                if (!string.IsNullOrEmpty(folderUrl))
                {
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("DataAdapter::GetAdapterDetails", "folderURL=" + folderUrl);
                    }

                    SPUrlEntity url = new SPUrlEntity();
                    url.ParentEntity = InfoPathList.ParentWeb;
                    SetUrl(url, folderUrl);
                    DataAdapter.FolderURL = url;
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("DataAdapter::GetAdapterDetails", "End");
            }
        }

        /// <summary>
        /// Writes the folder URL back into the value attribute of the first xsf:folderURL child.
        /// Unlike the other adapters, it writes the entity's Url, not its ContextUrl. Nothing is
        /// written when FolderURL is null or the element is absent.
        /// </summary>
        public static void UpdateAdapterDetails(this DataAdapter DataAdapter, ReplicatorListEntity InfoPathList, ref XmlNode DataAdapterNode, string TemplateFilePath, XmlNamespaceManager nsMgr)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("DataAdapter::UpdateAdapterDetails", "Start");
                if (TemplateFilePath != null)
                {
                    GeneralSettings.TraceExecution("DataAdapter::UpdateAdapterDetails", "TemplateFilePath=" + TemplateFilePath);
                }
            }

            ReplicatorWebEntity List_Web = null;
            List_Web = InfoPathList.ParentWeb;

            if (DataAdapter.FolderURL != null)
            {
                DataAdapter.FolderURL.ParentEntity = InfoPathList.ParentWeb;

                // UpdateUrl runs after the re-parenting, and Url is read afterwards for both the
                // trace and the attribute.
                UpdateUrl(DataAdapter.FolderURL);

                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("DataAdapter::UpdateAdapterDetails", "FolderURL.Url=" + DataAdapter.FolderURL.Url);
                }

                XmlNode folderURLNode = DataAdapterNode.SelectSingleNode("./xsf:folderURL", nsMgr);
                if (folderURLNode != null)
                {
                    folderURLNode.Attributes["value"].Value = DataAdapter.FolderURL.Url;
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("DataAdapter::UpdateAdapterDetails", "End");
            }
        }

        /// <summary>
        /// Loads a form template held in FileBytes. It unpacks the package to a directory, reads
        /// manifest.xsf from it, loads that text into a new FormDefinitionFile, deletes the
        /// directory, and then derives the browser-activation flag from the loaded definition. Any
        /// exception is logged and traced, never rethrown, so the caller receives the template in
        /// whatever state it reached.
        /// </summary>
        public static void LoadTemplate(this InfoPathTemplate InfoPathTemplate, IConnection Connection, ReplicatorListEntity List, ContentTypeHelper ContentType, string AbsoluleTemplateFilePath)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("InfoPathTemplate::LoadTemplate", "Start");
            }

            try
            {
                // Unpack returns the directory that holds the extracted files, and the manifest is
                // expected at its top level under the name manifest.xsf. If that file is missing,
                // ReadAllText throws and the catch below handles it.
                string unpackedDirectory = CABHelper.Unpack(InfoPathTemplate.FileBytes);
                string manifest = File.ReadAllText(Path.Combine(unpackedDirectory, "manifest.xsf"));
                InfoPathTemplate.FormDefinitionFile = new FormDefinitionFile();
                // The new definition is assigned to the template before it is loaded, so a failure
                // while loading leaves a partly filled FormDefinitionFile on the template.
                LoadFormDefinitionFile(InfoPathTemplate.FormDefinitionFile, Connection, List, ContentType, manifest, true, AbsoluleTemplateFilePath);
                // Deletion comes before the browser-activation check, since that check takes the
                // loaded FormDefinitionFile object and needs no file from the directory.
                CABHelper.TryDeleteDirectory(unpackedDirectory);
                // This is set last, so any earlier exception leaves IsTemplateBrowserActivated
                // with its previous value.
                InfoPathTemplate.IsTemplateBrowserActivated = IsTemplateBrowserActivated(InfoPathTemplate.FormDefinitionFile);
            }
            catch (Exception e)
            {
                ReplicatorException.LogException(e, "InfoPathTemplate::LoadTemplate" + Environment.NewLine + " ERROR=" + e.Message);
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("InfoPathTemplate::LoadTemplate", "ERROR=" + e.Message);
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("InfoPathTemplate::LoadTemplate", "End");
            }
        }
    }
}
