/*
 * Maps SharePoint list fields between source and destination lists by internal name or title,
 * copies navigation and social data settings onto destination entities, and parses an XML form
 * definition into adapter lists and URL references. A FormDefinitionFile holds the XML text, a
 * parsed XmlDocument cached on first use, and the namespace manager built with it. Every XPath
 * query here depends on the prefixes that loadDefinitionFile registers, so parsing must happen
 * before any adapter lookup. LoadFormDefinitionFile parses the XML and, for a full load, fills
 * each adapter list and then rebuilds the reference and URL lists. UpdateFormDefinitionFile runs
 * the matching update steps in the same order and ends by saving URLs. Most field lookups swallow
 * SharePoint errors and fall back from internal name to title.
 */
namespace Brabefen.EntityOperations.SOM
{
    using Brabefen.Connections;
    using Brabefen.Entities;
    using Brabefen.Replicator;
    using Brabefen.Replicator.Entities;
    using Brabefen.Replicator.Entities.InfoPath;
    using Brabefen.Replicator.Entities.LookAndFeel;
    using Microsoft.SharePoint;
    using Lorvevex.PresentationPublisher;
    using Lorvevex.Replicator.Utilities;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;

    public static partial class ExtensionMethods
    {
        /// <summary>
        /// Fills every list of the web to full content level and indexes it by title. Any
        /// exception, including the one Dictionary.Add throws on a second list with the same title,
        /// is swallowed and ends the loop. The caller then gets only the lists added before the
        /// failure.
        /// </summary>
        private static Dictionary<string, ReplicatorListEntity> loadDestLists(ReplicatorWebEntity Web, IEntityOperationHost OperationsHost)
        {
            Dictionary<string, ReplicatorListEntity> dictionarys = new Dictionary<string, ReplicatorListEntity>();
            try
            {
                // One ListOperations instance is reused for all lists. Its host is set once,
                // before any FillEntity call.
                ListOperations listOperation = new ListOperations();
                listOperation.OperationHost = OperationsHost;
                foreach (ReplicatorListEntity list in Web.Lists)
                {
                    listOperation.FillEntity(list, EntityFillLevel.Contents, ContentEntityFillLevel.Full, string.Empty);
                    dictionarys.Add(list.Title, list);
                }
            }
            catch
            {
            }
            return dictionarys;
        }

        /// <summary>
        /// Sets the tree view and quick launch flags on the destination web, then applies
        /// publishing navigation properties. The publishing step is wrapped so that its failure
        /// does not stop the closing Update call, which runs on the web returned by GetSPWeb in
        /// either case.
        /// </summary>
        private static void setNavigationProperties(ReplicatorWebEntity DestinationWeb, SiteNavigationEntity NewSiteNavigationEntity, Version SourceSharePointVersion)
        {
            GetSPWeb(DestinationWeb).TreeViewEnabled = NewSiteNavigationEntity.TreeViewEnabled;
            GetSPWeb(DestinationWeb).QuickLaunchEnabled = NewSiteNavigationEntity.QuickLaunchEnabled;
            try
            {
                // A source at major version 12 carries only single include-subsites and
                // include-pages flags. Each is copied into both the current and the global
                // setting, so IncludeSubSitesInNavigation = true sets CurrentIncludeSubSites and
                // GlobalIncludeSubSites to true. For other versions the current and global values
                // are passed on unchanged.
                if (SourceSharePointVersion.Major == 12)
                {
                    NewSiteNavigationEntity.CurrentIncludeSubSites = NewSiteNavigationEntity.IncludeSubSitesInNavigation;
                    NewSiteNavigationEntity.CurrentIncludePages = NewSiteNavigationEntity.IncludePagesInNavigation;
                    NewSiteNavigationEntity.GlobalIncludeSubSites = NewSiteNavigationEntity.IncludeSubSitesInNavigation;
                    NewSiteNavigationEntity.GlobalIncludePages = NewSiteNavigationEntity.IncludePagesInNavigation;
                }
                PublishingHelper.GetHelper().SetPublishingProperties(DestinationWeb, NewSiteNavigationEntity);
            }
            catch
            {
            }
            GetSPWeb(DestinationWeb).Update();
        }

        /// <summary>
        /// Copies each argument onto the entity unchanged and makes the given web its parent
        /// entity.
        /// </summary>
        public static void SetSocialData(this SocialDataEntity socialDataEntity, string SPItemUrl, int UserID, string SpecificItem, int SocialDataType, string OldSocialData, ReplicatorWebEntity ParentWeb)
        {
            socialDataEntity.SPItemUrl = SPItemUrl;
            socialDataEntity.UserID = UserID;
            socialDataEntity.SpecificItem = SpecificItem;
            socialDataEntity.SocialDataType = SocialDataType;
            socialDataEntity.OldSocialData = OldSocialData;
            socialDataEntity.ParentEntity = ParentWeb;
        }

        /// <summary>
        /// The list must be assigned first, because updateFieldReferences resolves the internal
        /// name against PPField.List.
        /// </summary>
        public static void SetContext(this ppField PPField, ReplicatorListEntity List)
        {
            PPField.List = List;
            updateFieldReferences(PPField);
        }

        /// <summary>
        /// Returns the first field whose title matches case-insensitively. It returns null when
        /// nothing matches, or when Title is null or reading the list fails, because the exception
        /// is swallowed.
        /// </summary>
        public static SPField FindFieldByTitle(this ppField PPField, ReplicatorListEntity List, string Title)
        {
            SPField item = null;
            try
            {
                foreach (SPField field in GetSPList(List).Fields)
                {
                    // ToUpper uses the current culture. For example, "status" and "STATUS" match,
                    // and the loop stops at the first such field.
                    if (!field.Title.ToUpper().Equals(Title.ToUpper()))
                    {
                        continue;
                    }
                    item = field;
                    break;
                }
            }
            catch
            {
            }
            return item;
        }

        /// <summary>
        /// Resolves the destination internal name in three stages. It tries the given internal
        /// name, then the Fields indexer by title, then the case-insensitive title scan. Example:
        /// if "OldName" is missing but a field titled "Status" exists with internal name "Status0",
        /// the result is "Status0". If every stage fails, the given InternalName is returned
        /// unchanged.
        /// </summary>
        public static string GetFieldInternalName(this ppField PPField, ReplicatorListEntity List, string InternalName, string Title)
        {
            string internalName = InternalName;
            try
            {
                SPField item = null;
                try
                {
                    // A missing internal name makes this lookup throw. The catch leaves item null
                    // so that the title lookups still run.
                    item = GetSPList(List).Fields.GetFieldByInternalName(InternalName);
                }
                catch
                {
                }
                try
                {
                    if (item == null)
                    {
                        // The indexer also throws when no field has this title. Swallowing that
                        // exception lets the case-insensitive scan below make a last attempt.
                        item = GetSPList(List).Fields[Title];
                    }
                }
                catch
                {
                }
                if (item == null)
                {
                    item = PPField.FindFieldByTitle(List, Title);
                }
                // If item is still null, reading InternalName throws here, and the outer catch
                // keeps the original name as the result.
                internalName = item.InternalName;
            }
            catch
            {
            }
            return internalName;
        }

        /// <summary>
        /// Looks up the field by internal name only and returns its title. It returns an empty
        /// string when the field is not found or the lookup fails.
        /// </summary>
        public static string GetFieldTitle(this ppField PPField, ReplicatorListEntity List, string InternalName)
        {
            string title = string.Empty;
            try
            {
                SPField item = null;
                try
                {
                    // Goes through GetFields rather than GetSPList, unlike the other lookups in
                    // this class.
                    item = GetFields(List).GetFieldByInternalName(InternalName);
                }
                catch
                {
                }
                if (item != null)
                {
                    title = item.Title;
                }
            }
            catch
            {
            }
            return title;
        }

        /// <summary>
        /// Resolves the replicator list to its SharePoint list and defers to the SPList overload.
        /// </summary>
        public static SPField FindField(this ppField PPField, ReplicatorListEntity List, string InternalName, string Title)
        {
            return PPField.FindField(GetSPList(List), InternalName, Title);
        }

        /// <summary>
        /// Tries the internal name first and falls back to the title only when the first lookup
        /// yields nothing. It returns null when both fail.
        /// </summary>
        public static SPField FindField(this ppField PPField, SPList List, string InternalName, string Title)
        {
            SPField field = null;
            try
            {
                field = List.Fields.GetFieldByInternalName(InternalName);
            }
            catch
            {
            }
            if (field == null)
            {
                try
                {
                    // An empty or null title is never used for a lookup, so a field without a
                    // valid internal name and without a title resolves to null.
                    if (!string.IsNullOrEmpty(Title))
                    {
                        field = List.Fields.GetField(Title);
                    }
                }
                catch
                {
                }
            }
            return field;
        }

        /// <summary>
        /// The destination title is taken verbatim from the source title. The internal name is
        /// resolved against the destination list, falling back to the source internal name when
        /// nothing matches.
        /// </summary>
        private static void updateFieldReferences(ppField PPField)
        {
            PPField.Title = PPField.SourceTitle;
            PPField.InternalName = PPField.GetFieldInternalName(PPField.List, PPField.SourceInternalName, PPField.SourceTitle);
        }

        /// <summary>
        /// Stores the XML, parses it if no document is cached yet, and on a full load builds every
        /// adapter list and then the URL list. Failures are logged and traced, then rethrown, so
        /// the closing "End" trace is written only on success.
        /// </summary>
        public static void LoadFormDefinitionFile(this FormDefinitionFile FormDefinitionFile, IConnection Connection, ReplicatorListEntity List, ContentTypeHelper ContentType, string FormDefXml, bool FullDataLoad, string TemplateFilePath)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::LoadFormDefinitionFile", "Start");
            }
            try
            {
                FormDefinitionFile.FormDefXml = FormDefXml;
                // Parsing here creates the namespace manager that every XPath query in the steps
                // below needs.
                loadDefinitionFile(FormDefinitionFile, FormDefXml);
                // Without a full load only the XML is parsed; the adapter, reference and URL lists
                // keep whatever they held before.
                if (FullDataLoad)
                {
                    // Each step receives the same cached document. Main query list adapters are
                    // read before the secondary data object adapters, and plain data and submit
                    // adapters come after those.
                    getQuerySPListAdapters(FormDefinitionFile, Connection, List, ContentType, FormDefinitionFile.GetXmlDefinitionFile(), TemplateFilePath);
                    getDataObjectsSPListAdapters(FormDefinitionFile, Connection, List, ContentType, FormDefinitionFile.GetXmlDefinitionFile(), TemplateFilePath);
                    getDataObjectsWebServiceAdapters(FormDefinitionFile, List, FormDefinitionFile.GetXmlDefinitionFile(), TemplateFilePath);
                    getDataObjectsXmlFileAdapters(FormDefinitionFile, List, FormDefinitionFile.GetXmlDefinitionFile(), TemplateFilePath);
                    getDataAdapters(FormDefinitionFile, List, FormDefinitionFile.GetXmlDefinitionFile(), TemplateFilePath);
                    getSubmitDataAdapters(FormDefinitionFile, List, FormDefinitionFile.GetXmlDefinitionFile(), TemplateFilePath);
                    // Runs last and clears References and Urls before refilling them from the
                    // whole document.
                    loadWildcardUrls(FormDefinitionFile, List.ParentWeb);
                }
            }
            catch (Exception exception)
            {
                ReplicatorException.LogException(exception, string.Concat("FormDefinitionFile::LoadFormDefinitionFile", Environment.NewLine, " ERROR=", exception.Message));
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("FormDefinitionFile::LoadFormDefinitionFile", string.Concat("ERROR=", exception.Message));
                }
                throw;
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::LoadFormDefinitionFile", "End");
            }
        }

        /// <summary>
        /// Stores the new XML text and runs the update counterpart of each load step in the same
        /// order, ending with saveWildcardUrls. Errors are logged and traced with the same
        /// "FormDefinitionFile::LoadFormDefinitionFile" text as the load path, then rethrown.
        /// </summary>
        public static void UpdateFormDefinitionFile(this FormDefinitionFile FormDefinitionFile, IConnection Connection, ReplicatorListEntity List, ContentTypeHelper ContentType, string FormDefXml, string TemplateFilePath)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::UpdateFormDefinitionFile", "Start");
            }
            try
            {
                FormDefinitionFile.FormDefXml = FormDefXml;
                updateQuerySPListAdapters(FormDefinitionFile, Connection, List, ContentType, FormDefinitionFile.GetXmlDefinitionFile(), TemplateFilePath);
                updateDataObjectsSPListAdapters(FormDefinitionFile, Connection, List, ContentType, FormDefinitionFile.GetXmlDefinitionFile(), TemplateFilePath);
                updateDataObjectsWebServiceAdapters(FormDefinitionFile, List, FormDefinitionFile.GetXmlDefinitionFile(), TemplateFilePath);
                updateDataObjectsXmlFileAdapters(FormDefinitionFile, List, FormDefinitionFile.GetXmlDefinitionFile(), TemplateFilePath);
                updateDataAdapters(FormDefinitionFile, List, FormDefinitionFile.GetXmlDefinitionFile(), TemplateFilePath);
                updateSubmitDataAdapters(FormDefinitionFile, List, FormDefinitionFile.GetXmlDefinitionFile(), TemplateFilePath);
                saveWildcardUrls(FormDefinitionFile, List.ParentWeb);
            }
            catch (Exception exception)
            {
                ReplicatorException.LogException(exception, string.Concat("FormDefinitionFile::LoadFormDefinitionFile", Environment.NewLine, " ERROR=", exception.Message));
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("FormDefinitionFile::LoadFormDefinitionFile", string.Concat("ERROR=", exception.Message));
                }
                throw;
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::UpdateFormDefinitionFile", "End");
            }
        }

        /// <summary>
        /// Walks the document depth-first and adds an SPReference for each node, and for each
        /// attribute, that SPReference.IsSPReference accepts. A node-level reference is stored with
        /// a null attribute name, and an attribute reference carries that attribute's name.
        /// </summary>
        private static void fillXmlReferences(FormDefinitionFile FormDefinitionFile, XmlNode xmlElement)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::fillXmlReferences", "Start");
            }
            if (xmlElement == null)
            {
                return;
            }
            // The negated test is true when the element is one of the three adapter types. Such an
            // element and its whole subtree are skipped, because the adapter loaders read those
            // nodes instead.
            if (!(xmlElement.Name != "xsf:sharepointListAdapterRW" && xmlElement.Name != "xsf:xmlFileAdapter" && xmlElement.Name != "xsf:webServiceAdapter"))
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("FormDefinitionFile::fillXmlReferences", "End");
                }
                return;
            }
            // Per XmlNode, Value is null for elements and holds the text for text and
            // attribute-like nodes, so this check matters mainly for child text nodes reached by
            // the recursion.
            if (SPReference.IsSPReference(xmlElement.Name, xmlElement.Value))
            {
                FormDefinitionFile.References.Add(new SPReference(FormDefinitionFile, xmlElement, null));
            }
            if (xmlElement.Attributes != null)
            {
                // One element can yield several references, one for each qualifying attribute, in
                // attribute order.
                foreach (XmlAttribute attribute in xmlElement.Attributes)
                {
                    if (!SPReference.IsSPReference(attribute.Name, attribute.Value))
                    {
                        continue;
                    }
                    FormDefinitionFile.References.Add(new SPReference(FormDefinitionFile, xmlElement, attribute.Name));
                }
            }
            if (xmlElement.ChildNodes != null)
            {
                // Children include text nodes, so text content is checked through the node-level
                // test on the next call.
                foreach (XmlNode childNode in xmlElement.ChildNodes)
                {
                    fillXmlReferences(FormDefinitionFile, childNode);
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::fillXmlReferences", "End");
            }
        }

        /// <summary>
        /// Returns the cached document as text, either compact through OuterXml or indented.
        /// </summary>
        public static string ToXml(this FormDefinitionFile FormDefinitionFile, bool formatted)
        {
            string outerXml;
            if (!formatted)
            {
                outerXml = FormDefinitionFile.GetXmlDefinitionFile().OuterXml;
            }
            else
            {
                StringBuilder stringBuilder = new StringBuilder();
                // Disposing the writer flushes it into the StringBuilder, so the string is read
                // only after the using block ends.
                using (XmlTextWriter xmlTextWriter = new XmlTextWriter(new StringWriter(stringBuilder)))
                {
                    xmlTextWriter.Formatting = Formatting.Indented;
                    FormDefinitionFile.GetXmlDefinitionFile().Save(xmlTextWriter);
                }
                outerXml = stringBuilder.ToString();
            }
            return outerXml;
        }

        /// <summary>
        /// Parses FormDefXml on first use and caches the result. When FormDefXml is null or empty
        /// nothing is parsed and null is returned.
        /// </summary>
        public static XmlDocument GetXmlDefinitionFile(this FormDefinitionFile FormDefinitionFile)
        {
            if (FormDefinitionFile.XmlDefinitionFile == null)
            {
                loadDefinitionFile(FormDefinitionFile, FormDefinitionFile.FormDefXml);
            }
            return FormDefinitionFile.XmlDefinitionFile;
        }

        /// <summary>
        /// True only when the xsf2:wss element has a browserEnable attribute equal to "yes",
        /// compared ignoring case. "YES" gives true, while "no" or a missing element or attribute
        /// gives false.
        /// </summary>
        public static bool IsTemplateBrowserActivated(this FormDefinitionFile FormDefinitionFile)
        {
            bool flag = false;
            XmlNode xmlNodes = FormDefinitionFile.GetXmlDefinitionFile().SelectSingleNode("//xsf2:solutionPropertiesExtension/xsf2:wss", FormDefinitionFile.NamespaceManager);
            if (xmlNodes != null && xmlNodes.Attributes["browserEnable"] != null && xmlNodes.Attributes["browserEnable"].Value.Equals("yes", StringComparison.OrdinalIgnoreCase))
            {
                flag = true;
            }
            return flag;
        }

        /// <summary>
        /// Parses the XML only when no document is cached and the text is non-empty, so a later
        /// call with different XML does not replace an existing document.
        /// </summary>
        private static void loadDefinitionFile(FormDefinitionFile FormDefinitionFile, string Xml)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::loadDefinitionFile(XML)", "Start");
            }
            if (FormDefinitionFile.XmlDefinitionFile == null && !string.IsNullOrEmpty(Xml))
            {
                FormDefinitionFile.XmlDefinitionFile = new XmlDocument();
                FormDefinitionFile.XmlDefinitionFile.LoadXml(Xml);
                // The manager shares the document's NameTable. The queries in this class use the
                // xsf and xsf2 prefixes, and an XPath expression with an unregistered prefix
                // throws an XPathException.
                FormDefinitionFile.NamespaceManager = new XmlNamespaceManager(FormDefinitionFile.XmlDefinitionFile.NameTable);
                FormDefinitionFile.NamespaceManager.AddNamespace("xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
                FormDefinitionFile.NamespaceManager.AddNamespace("xsf2", "http://schemas.microsoft.com/office/infopath/2006/solutionDefinition/extensions");
                FormDefinitionFile.NamespaceManager.AddNamespace("xsf3", "http://schemas.microsoft.com/office/infopath/2009/solutionDefinition/extensions");
                FormDefinitionFile.NamespaceManager.AddNamespace("msxsl", "urn:schemas-microsoft-com:xslt");
                FormDefinitionFile.NamespaceManager.AddNamespace("xd", "http://schemas.microsoft.com/office/infopath/2003");
                FormDefinitionFile.NamespaceManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                FormDefinitionFile.NamespaceManager.AddNamespace("xdUtil", "http://schemas.microsoft.com/office/infopath/2003/xslt/Util");
                FormDefinitionFile.NamespaceManager.AddNamespace("xdXDocument", "http://schemas.microsoft.com/office/infopath/2003/xslt/xDocument");
                FormDefinitionFile.NamespaceManager.AddNamespace("xdMath", "http://schemas.microsoft.com/office/infopath/2003/xslt/Math");
                FormDefinitionFile.NamespaceManager.AddNamespace("xdDate", "http://schemas.microsoft.com/office/infopath/2003/xslt/Date");
                FormDefinitionFile.NamespaceManager.AddNamespace("xdExtension", "http://schemas.microsoft.com/office/infopath/2003/xslt/extension");
                FormDefinitionFile.NamespaceManager.AddNamespace("xdEnvironment", "http://schemas.microsoft.com/office/infopath/2006/xslt/environment");
                FormDefinitionFile.NamespaceManager.AddNamespace("xdUser", "http://schemas.microsoft.com/office/infopath/2006/xslt/User");
                FormDefinitionFile.NamespaceManager.AddNamespace("my", "http://schemas.microsoft.com/office/infopath/2009/WSSList/cmeDataFields");
                FormDefinitionFile.NamespaceManager.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
                FormDefinitionFile.NamespaceManager.AddNamespace("d", "http://schemas.microsoft.com/office/infopath/2009/WSSList/dataFields");
                FormDefinitionFile.NamespaceManager.AddNamespace("pc", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                FormDefinitionFile.NamespaceManager.AddNamespace("xdServerInfo", "http://schemas.microsoft.com/office/infopath/2009/xslt/ServerInfo");
                FormDefinitionFile.NamespaceManager.AddNamespace("ma", "http://schemas.microsoft.com/office/2009/metadata/properties/metaAttributes");
                FormDefinitionFile.NamespaceManager.AddNamespace("q", "http://schemas.microsoft.com/office/infopath/2009/WSSList/queryFields");
                FormDefinitionFile.NamespaceManager.AddNamespace("dms", "http://schemas.microsoft.com/office/2009/documentManagement/types");
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::loadDefinitionFile(XML)", "End");
            }
        }

        /// <summary>
        /// Rebuilds References from the document root, then turns each reference that is a URL into
        /// an InfoPathUrl. Non-URL references stay in References but get no entry in Urls.
        /// </summary>
        private static void loadWildcardUrls(FormDefinitionFile FormDefinitionFile, ReplicatorWebEntity Web)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::loadWildcardUrls", "Start");
            }
            FormDefinitionFile.Urls = new List<InfoPathUrl>();
            FormDefinitionFile.References = new List<SPReference>();
            fillXmlReferences(FormDefinitionFile, FormDefinitionFile.GetXmlDefinitionFile().DocumentElement);
            // Iterates a read-only view of the list that fillXmlReferences just filled.
            foreach (SPReference readOnly in FormDefinitionFile.References.AsReadOnly())
            {
                if (readOnly.IsUrl)
                {
                    SPUrlEntity sPUrlEntity = new SPUrlEntity()
                    {
                        ParentEntity = Web
                    };
                    // The raw value is parsed with the destination web as its parent, so a
                    // relative value is interpreted against that web.
                    SetUrl(sPUrlEntity, readOnly.Value);
                    // Keeps the node name, attribute name and original value, so a save step can
                    // find the spot to rewrite. The attribute name is null when the reference came
                    // from the node itself.
                    InfoPathUrl infoPathUrl = new InfoPathUrl(sPUrlEntity, readOnly.NodeName, readOnly.AttributeName, readOnly.Value);
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("FormDefinitionFile::loadWildcardUrls", string.Concat("infoPathUrl=", infoPathUrl));
                    }
                    FormDefinitionFile.Urls.Add(infoPathUrl);
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::loadWildcardUrls", "End");
            }
        }

        /// <summary>
        /// Reads the adapters of the main query, under xsf:xDocumentClass/xsf:query. The list is
        /// replaced on each call. An adapter whose details fail to load is logged and kept, so the
        /// list stays aligned with the nodes, and the remaining adapters are still processed.
        /// </summary>
        private static void getQuerySPListAdapters(FormDefinitionFile FormDefinitionFile, IConnection Connection, ReplicatorListEntity List, ContentTypeHelper ContentType, XmlDocument XmlDoc, string TemplateFilePath)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::getQuerySPListAdapters", "Start");
            }
            // Matches only adapters directly under the main query. Adapters under xsf:dataObjects
            // are collected separately into DataObjectsSharePointListAdapters.
            XmlNodeList xmlNodes = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:query/xsf:sharepointListAdapterRW", FormDefinitionFile.NamespaceManager);
            if (xmlNodes != null)
            {
                xmlNodes = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:query/xsf:sharepointListAdapterRW", FormDefinitionFile.NamespaceManager);
                FormDefinitionFile.SharePointListAdapters = new List<SharePointListAdapter>();
                foreach (XmlNode xmlNode in xmlNodes)
                {
                    SharePointListAdapter sharePointListAdapter = null;
                    try
                    {
                        sharePointListAdapter = new SharePointListAdapter();
                        FormDefinitionFile.SharePointListAdapters.Add(sharePointListAdapter);
                        LoadAdapterDetails(sharePointListAdapter, Connection, List, ContentType, xmlNode, TemplateFilePath, FormDefinitionFile.NamespaceManager);
                    }
                    catch (Exception exception)
                    {
                        ReplicatorException.LogException(exception, "FormDefinitionFile::getQuerySPListAdapters ", string.Concat(new object[] { "sharePointListAdapter Name=", sharePointListAdapter.EntityName, Environment.NewLine, " SharePointListID=", sharePointListAdapter.SharePointListID, Environment.NewLine, " ERROR=", exception.Message }));
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("FormDefinitionFile::getQuerySPListAdapters", string.Concat(new object[] { "sharePointListAdapter Name=", sharePointListAdapter.EntityName, " SharePointListID=", sharePointListAdapter.SharePointListID, " ERROR=", exception.Message }));
                        }
                    }
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::getQuerySPListAdapters", "End");
            }
        }

        /// <summary>
        /// Reads the list adapters of every secondary data object query into a fresh
        /// DataObjectsSharePointListAdapters list. Each adapter is added before its details are
        /// loaded, so one that throws is logged with its name and list ID, keeps its place, and the
        /// loop goes on.
        /// </summary>
        private static void getDataObjectsSPListAdapters(FormDefinitionFile FormDefinitionFile, IConnection Connection, ReplicatorListEntity List, ContentTypeHelper ContentType, XmlDocument XmlDoc, string TemplateFilePath)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::getDataObjectsSPListAdapters", "Start");
            }
            // SelectNodes returns nodes in document order, so list positions follow the order of
            // the dataObject queries in the XML.
            XmlNodeList xmlNodes = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataObjects/xsf:dataObject/xsf:query/xsf:sharepointListAdapterRW", FormDefinitionFile.NamespaceManager);
            if (xmlNodes != null)
            {
                xmlNodes = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataObjects/xsf:dataObject/xsf:query/xsf:sharepointListAdapterRW", FormDefinitionFile.NamespaceManager);
                FormDefinitionFile.DataObjectsSharePointListAdapters = new List<SharePointListAdapter>();
                foreach (XmlNode xmlNode in xmlNodes)
                {
                    SharePointListAdapter sharePointListAdapter = null;
                    try
                    {
                        sharePointListAdapter = new SharePointListAdapter();
                        FormDefinitionFile.DataObjectsSharePointListAdapters.Add(sharePointListAdapter);
                        LoadAdapterDetails(sharePointListAdapter, Connection, List, ContentType, xmlNode, TemplateFilePath, FormDefinitionFile.NamespaceManager);
                    }
                    catch (Exception exception)
                    {
                        ReplicatorException.LogException(exception, "FormDefinitionFile::getDataObjectsSPListAdapters", string.Concat(new object[] { "sharePointListAdapter Name=", sharePointListAdapter.EntityName, Environment.NewLine, " SharePointListID=", sharePointListAdapter.SharePointListID, Environment.NewLine, " ERROR=", exception.Message }));
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("FormDefinitionFile::getDataObjectsSPListAdapters", string.Concat(new object[] { "sharePointListAdapter Name=", sharePointListAdapter.EntityName, " SharePointListID=", sharePointListAdapter.SharePointListID, " ERROR=", exception.Message }));
                        }
                    }
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::getDataObjectsSPListAdapters", "End");
            }
        }

        /// <summary>
        /// Collects web service adapters from the xsf:dataObject queries into a fresh
        /// WebServiceAdapters list. An adapter that fails to load is logged with its service and
        /// WSDL URLs and kept in its place.
        /// </summary>
        private static void getDataObjectsWebServiceAdapters(FormDefinitionFile FormDefinitionFile, ReplicatorListEntity List, XmlDocument XmlDoc, string TemplateFilePath)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::getQueryWebServiceAdapters", "Start");
            }
            // Only webServiceAdapter elements inside dataObject queries are matched; one directly
            // under the main query is not collected here.
            XmlNodeList xmlNodes = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataObjects/xsf:dataObject/xsf:query/xsf:webServiceAdapter", FormDefinitionFile.NamespaceManager);
            if (xmlNodes != null)
            {
                xmlNodes = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataObjects/xsf:dataObject/xsf:query/xsf:webServiceAdapter", FormDefinitionFile.NamespaceManager);
                FormDefinitionFile.WebServiceAdapters = new List<WebServiceAdapter>();
                foreach (XmlNode xmlNode in xmlNodes)
                {
                    WebServiceAdapter webServiceAdapter = null;
                    try
                    {
                        webServiceAdapter = new WebServiceAdapter();
                        FormDefinitionFile.WebServiceAdapters.Add(webServiceAdapter);
                        // This overload takes no connection or content type, unlike the list
                        // adapter loader.
                        LoadAdapterDetails(webServiceAdapter, List, xmlNode, TemplateFilePath, FormDefinitionFile.NamespaceManager);
                    }
                    catch (Exception exception)
                    {
                        ReplicatorException.LogException(exception, "FormDefinitionFile::getQueryWebServiceAdapters", string.Concat(new object[] { "webServiceAdapter Name=", webServiceAdapter.EntityName, Environment.NewLine, " ServiceURL=", webServiceAdapter.ServiceURL, Environment.NewLine, " WsdlURL=", webServiceAdapter.WsdlURL, Environment.NewLine, " ERROR=", exception.Message }));
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("FormDefinitionFile::getQueryWebServiceAdapters", string.Concat(new object[] { "webServiceAdapter Name=", webServiceAdapter.EntityName, " ServiceURL=", webServiceAdapter.ServiceURL, " WsdlURL=", webServiceAdapter.WsdlURL, " ERROR=", exception.Message }));
                        }
                    }
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::getQueryFileAdapters", "End");
            }
        }

        /// <summary>
        /// Collects XML file adapters from the xsf:dataObject queries into a fresh XmlFileAdapters
        /// list. An adapter that fails to load is logged with its FileURL and kept in its place.
        /// </summary>
        private static void getDataObjectsXmlFileAdapters(FormDefinitionFile FormDefinitionFile, ReplicatorListEntity List, XmlDocument XmlDoc, string TemplateFilePath)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::getQueryXmlFileAdapters", "Start");
            }
            // Only xmlFileAdapter elements inside dataObject queries are matched, in document
            // order.
            XmlNodeList xmlNodes = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataObjects/xsf:dataObject/xsf:query/xsf:xmlFileAdapter", FormDefinitionFile.NamespaceManager);
            if (xmlNodes != null)
            {
                xmlNodes = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataObjects/xsf:dataObject/xsf:query/xsf:xmlFileAdapter", FormDefinitionFile.NamespaceManager);
                FormDefinitionFile.XmlFileAdapters = new List<XmlFileAdapter>();
                foreach (XmlNode xmlNode in xmlNodes)
                {
                    XmlFileAdapter xmlFileAdapter = null;
                    try
                    {
                        xmlFileAdapter = new XmlFileAdapter();
                        FormDefinitionFile.XmlFileAdapters.Add(xmlFileAdapter);
                        LoadAdapterDetails(xmlFileAdapter, List, xmlNode, TemplateFilePath, FormDefinitionFile.NamespaceManager);
                    }
                    catch (Exception exception)
                    {
                        ReplicatorException.LogException(exception, "FormDefinitionFile::getQueryXmlFileAdapters", string.Concat(new object[] { "xmlFileAdapter Name=", xmlFileAdapter.EntityName, Environment.NewLine, " SharePointListID=", xmlFileAdapter.FileURL, Environment.NewLine, " ERROR=", exception.Message }));
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("FormDefinitionFile::getQueryXmlFileAdapters", string.Concat(new object[] { "xmlFileAdapter Name=", xmlFileAdapter.EntityName, " SharePointListID=", xmlFileAdapter.FileURL, " ERROR=", exception.Message }));
                        }
                    }
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FormDefinitionFile::getQueryXmlFileAdapters", "End");
            }
        }
    }
}
