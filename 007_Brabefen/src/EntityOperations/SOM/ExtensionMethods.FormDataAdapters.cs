/*
 * Reads and rewrites the adapter entries of an InfoPath form definition held in an XmlDocument.
 * The get methods select davAdapter nodes by XPath through the file's NamespaceManager, create one
 * DataAdapter per node and fill it with LoadAdapterDetails. Each update method runs its XPath
 * again and passes the i-th node, with the i-th entry of the matching adapter list, to
 * UpdateAdapterDetails. That pairing is by index, so for davAdapters the get method must run first
 * on the same document. saveWildcardUrls rewrites URL attributes that match stored InfoPathUrl
 * entries, and the two field methods map an internalName attribute to a ppField and back.
 * Per-adapter exceptions are caught and logged, and the loop continues.
 */
using System;
using System.Xml;
using System.Text;
using System.Collections.Generic;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Publishing;

using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.InfoPath;

using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.EntityOperations.SOM
{
    public static partial class ExtensionMethods
    {
        #region ConstructorMethods
        /// <summary>
        /// Builds FormDefinitionFile.DataAdapters from the davAdapter elements under
        /// xsf:dataAdapters, in document order. Each call replaces the list with a new one, so
        /// entries from an earlier call are dropped. A document with no such elements ends with an
        /// empty list rather than null, and updateDataAdapters then has nothing to pair. Example:
        /// three davAdapter nodes where LoadAdapterDetails throws on the second still give a
        /// three-entry list, and the second entry holds only what was set before the throw.
        /// </summary>
        private static void getDataAdapters(Brabefen.Replicator.Entities.InfoPath.FormDefinitionFile FormDefinitionFile, ReplicatorListEntity List, XmlDocument XmlDoc, string TemplateFilePath)
        {
            // Trace lines are written only when GeneralSettings.TraceInfo is on; the Start and End
            // lines bracket the method's own work.
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::getDataAdapters", "Start"); }            
            // The leading // searches the whole document, so xDocumentClass is found wherever it
            // sits. The xsf prefix has to be defined in FormDefinitionFile.NamespaceManager,
            // because XPath with an unregistered prefix throws, and this call is outside any try.
            if ((XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataAdapters/xsf:davAdapter", FormDefinitionFile.NamespaceManager)) != null)
            {
                XmlNodeList xmlNodeList = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataAdapters/xsf:davAdapter", FormDefinitionFile.NamespaceManager);
                // The list is created only inside this branch, so when the check above fails the
                // property keeps whatever it held before.
                FormDefinitionFile.DataAdapters = new List<DataAdapter>();
                foreach (XmlNode FormDefinitionXmlNode in xmlNodeList)
                {
                    // Declared before the try so the catch can still read the adapter's Name and
                    // FolderURL when loading fails.
                    DataAdapter DataAdapter = null;
                    try
                    {
                        DataAdapter = new DataAdapter();
                        // The adapter is added before loading, so the list stays aligned with the
                        // node list. A node that fails is logged and the loop moves on.
                        FormDefinitionFile.DataAdapters.Add(DataAdapter);
                        // LoadAdapterDetails fills the adapter from this node, with List and
                        // TemplateFilePath passed through; any exception it throws is handled by
                        // the catch below.
                        LoadAdapterDetails(DataAdapter, List, FormDefinitionXmlNode, TemplateFilePath, FormDefinitionFile.NamespaceManager);
                    }
                    catch (Exception ex)
                    {
                        // If Name or FolderURL is null, StringBuilder.Append adds nothing, so the
                        // message still builds with an empty value after that label.
                        Brabefen.Replicator.ReplicatorException.LogException(ex, "FormDefinitionFile::getDataAdapters", (new System.Text.StringBuilder())
                                .Append("dataAdapter Name=")
                                .Append(DataAdapter.Name)
                                .Append(Environment.NewLine)
                                .Append(" FolderURL=")
                                .Append(DataAdapter.FolderURL)
                                .Append(Environment.NewLine)
                                .Append(" ERROR=")
                                .Append(ex.Message)
                                .ToString());
                        // The trace copy carries the same details on a single line and is written
                        // only when TraceInfo is on; the log entry above is written either way.
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("FormDefinitionFile::getDataAdapters", (new System.Text.StringBuilder())
                                .Append("xmlFileAdapter Name=")
                                .Append(DataAdapter.Name)
                                .Append(" FolderURL=")
                                .Append(DataAdapter.FolderURL)
                                .Append(" ERROR=")
                                .Append(ex.Message)
                                .ToString());
                        }
                    }

                }
            }
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::getDataAdapters", "End"); }
        }
        /// <summary>
        /// Submit counterpart of getDataAdapters. It builds SubmitDataAdapters from the davAdapter
        /// elements under xsf:submit, one entry per node in document order, for
        /// updateSubmitDataAdapters to pair by index. Submit and data davAdapters are kept in
        /// separate lists, so an index in one list never refers to a node of the other. A new list
        /// replaces any earlier one on each call.
        /// </summary>
        private static void getSubmitDataAdapters(Brabefen.Replicator.Entities.InfoPath.FormDefinitionFile FormDefinitionFile, ReplicatorListEntity List, XmlDocument XmlDoc, string TemplateFilePath)
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::getSubmitDataAdapters", "Start"); }            
            if ((XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:submit/xsf:davAdapter", FormDefinitionFile.NamespaceManager)) != null)
            {
                XmlNodeList xmlNodeList = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:submit/xsf:davAdapter", FormDefinitionFile.NamespaceManager);
                FormDefinitionFile.SubmitDataAdapters = new List<DataAdapter>();
                foreach (XmlNode FormDefinitionXmlNode in xmlNodeList)
                {
                    DataAdapter DataAdapter = null;
                    try
                    {
                        DataAdapter = new DataAdapter();
                        // As with data adapters, the adapter is added before loading, so a node
                        // whose details fail to load is logged and keeps its position.
                        FormDefinitionFile.SubmitDataAdapters.Add(DataAdapter);
                        LoadAdapterDetails(DataAdapter, List, FormDefinitionXmlNode, TemplateFilePath, FormDefinitionFile.NamespaceManager);
                    }
                    catch (Exception ex)
                    {
                        // The "submit" label in this message separates these entries from those of
                        // getDataAdapters, which otherwise have the same shape.
                        Brabefen.Replicator.ReplicatorException.LogException(ex, "FormDefinitionFile::getSubmitDataAdapters", (new System.Text.StringBuilder())
                                .Append("submit dataAdapter Name=")
                                .Append(DataAdapter.Name)
                                .Append(Environment.NewLine)
                                .Append(" FolderURL=")
                                .Append(DataAdapter.FolderURL)
                                .Append(Environment.NewLine)
                                .Append(" ERROR=")
                                .Append(ex.Message)
                                .ToString());
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("FormDefinitionFile::getDataAdapters", (new System.Text.StringBuilder())
                                .Append("xmlFileAdapter Name=")
                                .Append(DataAdapter.Name)
                                .Append(" FolderURL=")
                                .Append(DataAdapter.FolderURL)
                                .Append(" ERROR=")
                                .Append(ex.Message)
                                .ToString());
                        }
                    }

                }
            }
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::getDataAdapters", "End"); }
        }
        /// <summary>
        /// Rewrites URL attributes in the definition returned by GetXmlDefinitionFile so they point
        /// at the target web. For each stored InfoPathUrl it visits every element named ElementName
        /// whose AttributeName value equals AttributeValue. It sets the URL entity's ParentEntity
        /// to Web, runs UpdateUrl, and writes back either AbsoluteUrl or RelativeUrl. Only the
        /// in-memory document is changed; nothing in this method saves it. A null or empty Urls
        /// collection, or a null definition, leaves everything as it was.
        /// </summary>
        private static void saveWildcardUrls(Brabefen.Replicator.Entities.InfoPath.FormDefinitionFile FormDefinitionFile, ReplicatorWebEntity Web)
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::saveWildcardUrls", "Start"); }            

            Brabefen.Replicator.Entities.SPUrlEntity formUrl;
            if (FormDefinitionFile.Urls != null)
            {
                if (FormDefinitionFile.Urls.Count > 0)
                {
                    if (GetXmlDefinitionFile(FormDefinitionFile) != null)
                    {
                        foreach (InfoPathUrl InfoPathUrl in FormDefinitionFile.Urls)
                        {
                            // GetElementsByTagName matches on the qualified name as written,
                            // prefix included, so ElementName must carry the same prefix the
                            // definition uses. Elements are visited in document order.
                            foreach (XmlNode element in GetXmlDefinitionFile(FormDefinitionFile).GetElementsByTagName(InfoPathUrl.ElementName))
                            {
                                // Elements of that name that lack the attribute are skipped rather
                                // than causing a failure.
                                if (element.Attributes.GetNamedItem(InfoPathUrl.AttributeName) != null && element.Attributes.GetNamedItem(InfoPathUrl.AttributeName).Value != null)
                                {
                                    // The comparison is ordinal and case-sensitive, so a stored
                                    // value that differs from the attribute only in letter case
                                    // does not match, and the attribute is left unchanged.
                                    if (element.Attributes.GetNamedItem(InfoPathUrl.AttributeName).Value == InfoPathUrl.AttributeValue)
                                    {
                                        formUrl = InfoPathUrl.FormUrl;
                                        // One InfoPathUrl can match several elements. For each
                                        // match the same FormUrl is given the web and passed to
                                        // UpdateUrl again before its value is written.
                                        // ParentEntity is set first so UpdateUrl runs with the
                                        // target web attached.
                                        formUrl.ParentEntity = Web;
                                        UpdateUrl(formUrl);
                                        if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::loadWildcardUrls", "updatedField.Url=" + formUrl.Url); }
                                        // IsAbsoluteUrl, read after UpdateUrl, picks the form that
                                        // is written: true writes AbsoluteUrl and anything else
                                        // writes RelativeUrl. Example: a matched attribute whose
                                        // entity reports false gets RelativeUrl, replacing the old
                                        // value in place.
                                        if (formUrl.IsAbsoluteUrl == true)
                                        {
                                            element.Attributes.GetNamedItem(InfoPathUrl.AttributeName).Value = formUrl.AbsoluteUrl;
                                        }
                                        else
                                        {
                                            element.Attributes.GetNamedItem(InfoPathUrl.AttributeName).Value = formUrl.RelativeUrl;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::saveWildcardUrls", "End"); }
        }
        /// <summary>
        /// Second pass over the main-query SharePoint list adapters. It pairs
        /// SharePointListAdapters[i] with the i-th sharepointListAdapterRW node under xsf:query,
        /// and UpdateAdapterDetails rewrites that node using the connection and content type. The
        /// pairing is purely positional, so the list must be in the same order as these nodes. The
        /// loop runs over the list's count, so nodes past that count are left as they are. For
        /// positions past the node count, the XmlNodeList indexer yields null, and that null is
        /// what gets passed on.
        /// </summary>
        private static void updateQuerySPListAdapters(Brabefen.Replicator.Entities.InfoPath.FormDefinitionFile FormDefinitionFile, Brabefen.Connections.IConnection Connection, ReplicatorListEntity List, ContentTypeHelper ContentType, XmlDocument XmlDoc, string TemplateFilePath)
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::updateQuerySPListAdapters", "Start"); }

            // A null list skips the whole pass; an empty list runs no iterations.
            if (FormDefinitionFile.SharePointListAdapters != null)
            {
                if ((XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:query/xsf:sharepointListAdapterRW", FormDefinitionFile.NamespaceManager)) != null)
                {
                    XmlNodeList xmlNodeList = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:query/xsf:sharepointListAdapterRW", FormDefinitionFile.NamespaceManager);
                    for (int i = 0; i < FormDefinitionFile.SharePointListAdapters.Count; i++)
                    {
                        // Declared outside the try so the catch can name the adapter whose update
                        // threw.
                        SharePointListAdapter SharePointListAdapter = null;
                        try
                        {
                            SharePointListAdapter = FormDefinitionFile.SharePointListAdapters[i];
                            XmlNode FormDefinitionXmlNode = xmlNodeList[i];
                                
                            // The node is passed by ref, but the local is not read again after the
                            // call. Only edits made to the node itself, such as its attributes or
                            // children, reach XmlDoc.
                            UpdateAdapterDetails(SharePointListAdapter, Connection, List, ContentType, ref FormDefinitionXmlNode, TemplateFilePath, FormDefinitionFile.NamespaceManager);
                        }
                        catch (Exception ex)
                        {
                            // The log records EntityName and SharePointListID to identify the
                            // adapter. The loop then moves to the next index, so one failing
                            // adapter does not stop the others.
                            Brabefen.Replicator.ReplicatorException.LogException(ex, "FormDefinitionFile::updateQuerySPListAdapters", (new System.Text.StringBuilder())
                                .Append("sharePointListAdapter Name=")
                                .Append(SharePointListAdapter.EntityName)
                                .Append(Environment.NewLine)
                                .Append(" SharePointListID=")
                                .Append(SharePointListAdapter.SharePointListID)
                                .Append(Environment.NewLine)
                                .Append(" ERROR=")
                                .Append(ex.Message)
                                .ToString());

                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("FormDefinitionFile::updateQuerySPListAdapters", (new System.Text.StringBuilder())
                                    .Append("sharePointListAdapter Name=")
                                    .Append(SharePointListAdapter.EntityName)
                                    .Append(" SharePointListID=")
                                    .Append(SharePointListAdapter.SharePointListID)
                                    .Append(" ERROR=")
                                    .Append(ex.Message)
                                    .ToString());
                            }
                        }
                            
                    }
                }
            }
            
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::updateQuerySPListAdapters", "End"); }
        }
        /// <summary>
        /// Same positional pass for the SharePoint list adapters of secondary data sources, the
        /// sharepointListAdapterRW nodes under xsf:dataObjects/xsf:dataObject/xsf:query, paired
        /// with DataObjectsSharePointListAdapters. This list is separate from the main-query list,
        /// so its indices start at zero on their own. With one main-query adapter and two
        /// data-object adapters, the main one is index 0 in updateQuerySPListAdapters and the other
        /// two are indices 0 and 1 here.
        /// </summary>
        private static void updateDataObjectsSPListAdapters(Brabefen.Replicator.Entities.InfoPath.FormDefinitionFile FormDefinitionFile, Brabefen.Connections.IConnection Connection, ReplicatorListEntity List, ContentTypeHelper ContentType, XmlDocument XmlDoc, string TemplateFilePath)
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::updateDataObjectsSPListAdapters", "Start"); }

            if (FormDefinitionFile.DataObjectsSharePointListAdapters != null)
            {
                // The path requires the adapter to sit inside a dataObject's query, so main-query
                // adapters directly under xsf:query are not matched here.
                if ((XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataObjects/xsf:dataObject/xsf:query/xsf:sharepointListAdapterRW", FormDefinitionFile.NamespaceManager)) != null)
                {
                    XmlNodeList xmlNodeList = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataObjects/xsf:dataObject/xsf:query/xsf:sharepointListAdapterRW", FormDefinitionFile.NamespaceManager);
                    for (int i = 0; i < FormDefinitionFile.DataObjectsSharePointListAdapters.Count; i++)
                    {
                        SharePointListAdapter SharePointListAdapter = null;
                        try
                        {
                            SharePointListAdapter = FormDefinitionFile.DataObjectsSharePointListAdapters[i];
                            XmlNode FormDefinitionXmlNode = xmlNodeList[i];

                            UpdateAdapterDetails(SharePointListAdapter, Connection, List, ContentType, ref FormDefinitionXmlNode, TemplateFilePath, FormDefinitionFile.NamespaceManager);
                        }
                        catch (Exception ex)
                        {
                            Brabefen.Replicator.ReplicatorException.LogException(ex, "FormDefinitionFile::updateDataObjectsSPListAdapters", (new System.Text.StringBuilder())
                                .Append("sharePointListAdapter Name=")
                                .Append(SharePointListAdapter.EntityName)
                                .Append(Environment.NewLine)
                                .Append("SharePointListID=")
                                .Append(SharePointListAdapter.SharePointListID)
                                .Append(Environment.NewLine)
                                .Append(" ERROR=")
                                .Append(ex.Message)
                                .ToString());
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("FormDefinitionFile::updateDataObjectsSPListAdapters", (new System.Text.StringBuilder())
                                    .Append("sharePointListAdapter Name=")
                                    .Append(SharePointListAdapter.EntityName)
                                    .Append(" SharePointListID=")
                                    .Append(SharePointListAdapter.SharePointListID)
                                    .Append(" ERROR=")
                                    .Append(ex.Message)
                                    .ToString());
                            }
                        }
                    }
                }
            }

            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::updateDataObjectsSPListAdapters", "End"); }
        }
        /// <summary>
        /// Pairs WebServiceAdapters[i] with the i-th webServiceAdapter node among the data-object
        /// queries. It calls the UpdateAdapterDetails overload that takes no connection or content
        /// type. The ordering rule and failure handling match the SharePoint list passes.
        /// </summary>
        private static void updateDataObjectsWebServiceAdapters(Brabefen.Replicator.Entities.InfoPath.FormDefinitionFile FormDefinitionFile, ReplicatorListEntity List, XmlDocument XmlDoc, string TemplateFilePath)
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::updateDataObjectsWebServiceAdapters", "Start"); }
            if (FormDefinitionFile.WebServiceAdapters != null)
            {
                if ((XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataObjects/xsf:dataObject/xsf:query/xsf:webServiceAdapter", FormDefinitionFile.NamespaceManager)) != null)
                {
                    XmlNodeList xmlNodeList = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataObjects/xsf:dataObject/xsf:query/xsf:webServiceAdapter", FormDefinitionFile.NamespaceManager);
                    for (int i = 0; i < FormDefinitionFile.WebServiceAdapters.Count; i++)
                    {
                        WebServiceAdapter WebServiceAdapter = null;
                        try
                        {
                            WebServiceAdapter = FormDefinitionFile.WebServiceAdapters[i];
                            XmlNode FormDefinitionXmlNode = xmlNodeList[i];

                            UpdateAdapterDetails(WebServiceAdapter, List, ref FormDefinitionXmlNode, TemplateFilePath, FormDefinitionFile.NamespaceManager);
                        }
                        catch (Exception ex)
                        {
                            // ServiceURL and WsdlURL are included so a failed update shows which
                            // endpoints the adapter carried.
                            Brabefen.Replicator.ReplicatorException.LogException(ex, "FormDefinitionFile::updateDataObjectsWebServiceAdapters", (new System.Text.StringBuilder())
                                .Append("sharePointListAdapter Name=")
                                .Append(WebServiceAdapter.EntityName)
                                .Append(Environment.NewLine)
                                .Append(" ServiceURL=")
                                .Append(WebServiceAdapter.ServiceURL)
                                .Append(Environment.NewLine)
                                .Append(" WsdlURL=")
                                .Append(WebServiceAdapter.WsdlURL)
                                .Append(Environment.NewLine)
                                .Append(" ERROR=")
                                .Append(ex.Message)
                                .ToString());
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("FormDefinitionFile::updateDataObjectsWebServiceAdapters", (new System.Text.StringBuilder())
                                    .Append("sharePointListAdapter Name=")
                                    .Append(WebServiceAdapter.EntityName)
                                    .Append(" ServiceURL=")
                                    .Append(WebServiceAdapter.ServiceURL)
                                    .Append(" WsdlURL=")
                                    .Append(WebServiceAdapter.WsdlURL)
                                    .Append(" ERROR=")
                                    .Append(ex.Message)
                                    .ToString());
                            }
                        }
                    }
                }
            }

            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::updateDataObjectsWebServiceAdapters", "End"); }
        }
        /// <summary>
        /// Same positional pass for xmlFileAdapter nodes among the data-object queries, paired with
        /// XmlFileAdapters. When an update fails, the adapter is recorded by EntityName and
        /// FileURL.
        /// </summary>
        private static void updateDataObjectsXmlFileAdapters(Brabefen.Replicator.Entities.InfoPath.FormDefinitionFile FormDefinitionFile, ReplicatorListEntity List, XmlDocument XmlDoc, string TemplateFilePath)
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::updateDataObjectsXmlFileAdapters", "Start"); }
            if (FormDefinitionFile.XmlFileAdapters != null)
            {
                if ((XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataObjects/xsf:dataObject/xsf:query/xsf:xmlFileAdapter", FormDefinitionFile.NamespaceManager)) != null)
                {
                    XmlNodeList xmlNodeList = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataObjects/xsf:dataObject/xsf:query/xsf:xmlFileAdapter", FormDefinitionFile.NamespaceManager);
                    for (int i = 0; i < FormDefinitionFile.XmlFileAdapters.Count; i++)
                    {
                        XmlFileAdapter XmlFileAdapter = null;
                        try
                        {
                            XmlFileAdapter = FormDefinitionFile.XmlFileAdapters[i];
                            XmlNode FormDefinitionXmlNode = xmlNodeList[i];

                            UpdateAdapterDetails(XmlFileAdapter, List, ref FormDefinitionXmlNode, TemplateFilePath, FormDefinitionFile.NamespaceManager);
                        }
                        catch (Exception ex)
                        {
                            Brabefen.Replicator.ReplicatorException.LogException(ex, "FormDefinitionFile::updateDataObjectsXmlFileAdapters", (new System.Text.StringBuilder())
                                .Append("sharePointListAdapter Name=")
                                .Append(XmlFileAdapter.EntityName)
                                .Append(Environment.NewLine)
                                .Append(" FileURL=")
                                .Append(XmlFileAdapter.FileURL)
                                .Append(Environment.NewLine)
                                .Append(" ERROR=")
                                .Append(ex.Message)
                                .ToString());
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("FormDefinitionFile::updateDataObjectsXmlFileAdapters", (new System.Text.StringBuilder())
                                    .Append("sharePointListAdapter Name=")
                                    .Append(XmlFileAdapter.EntityName)
                                    .Append(" FileURL=")
                                    .Append(XmlFileAdapter.FileURL)
                                    .Append(" ERROR=")
                                    .Append(ex.Message)
                                    .ToString());
                            }
                        }
                    }
                }
            }

            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::updateDataObjectsWebServiceAdapters", "End"); }
        }
        /// <summary>
        /// Second pass over the folder adapters that getDataAdapters loaded. It re-runs the same
        /// XPath and relies on DataAdapters[i] belonging to the i-th node. Nodes that failed to
        /// load are still kept in the list, so the pairing holds.
        /// </summary>
        private static void updateDataAdapters(Brabefen.Replicator.Entities.InfoPath.FormDefinitionFile FormDefinitionFile, ReplicatorListEntity List, XmlDocument XmlDoc, string TemplateFilePath)
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::updateDataAdapters", "Start"); }
            // A null list skips the pass, and an empty list means the document had no such nodes;
            // both leave the document untouched.
            if (FormDefinitionFile.DataAdapters != null)
            {
                if ((XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataAdapters/xsf:davAdapter", FormDefinitionFile.NamespaceManager)) != null)
                {
                    XmlNodeList xmlNodeList = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:dataAdapters/xsf:davAdapter", FormDefinitionFile.NamespaceManager);
                    for (int i = 0; i < FormDefinitionFile.DataAdapters.Count; i++)
                    {
                        DataAdapter DataAdapter = null;
                        try
                        {
                            DataAdapter = FormDefinitionFile.DataAdapters[i];
                            // An adapter whose loading failed in getDataAdapters is paired here
                            // too, so UpdateAdapterDetails runs with whatever values loading left
                            // on it. If it throws, the error is logged like any other.
                            XmlNode FormDefinitionXmlNode = xmlNodeList[i];

                            UpdateAdapterDetails(DataAdapter, List, ref FormDefinitionXmlNode, TemplateFilePath, FormDefinitionFile.NamespaceManager);
                        }
                        catch (Exception ex)
                        {
                            Brabefen.Replicator.ReplicatorException.LogException(ex, "FormDefinitionFile::updateDataAdapters", (new System.Text.StringBuilder())
                                .Append("dataAdapter Name=")
                                .Append(DataAdapter.Name)
                                .Append(Environment.NewLine)
                                .Append(" FolderURL=")
                                .Append(DataAdapter.FolderURL)
                                .Append(Environment.NewLine)
                                .Append(" ERROR=")
                                .Append(ex.Message)
                                .ToString());
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("FormDefinitionFile::updateDataAdapters", (new System.Text.StringBuilder())
                                    .Append("dataAdapter Name=")
                                    .Append(DataAdapter.Name)
                                    .Append(" FolderURL=")
                                    .Append(DataAdapter.FolderURL)
                                    .Append(" ERROR=")
                                    .Append(ex.Message)
                                    .ToString());
                            }
                        }
                    }
                }
            }
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::updateQuerySPListAdapters", "End"); }
        }
        /// <summary>
        /// Submit counterpart of updateDataAdapters. It pairs SubmitDataAdapters, built by
        /// getSubmitDataAdapters, with the davAdapter nodes under xsf:submit and rewrites each
        /// through UpdateAdapterDetails. Both methods must run against the same document so this
        /// node list matches the one the list was built from.
        /// </summary>
        private static void updateSubmitDataAdapters(Brabefen.Replicator.Entities.InfoPath.FormDefinitionFile FormDefinitionFile, ReplicatorListEntity List, XmlDocument XmlDoc, string TemplateFilePath)
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::updateSubmitDataAdapters", "Start"); }

            // A null list means there is nothing to update, and the document is left untouched.
            if (FormDefinitionFile.SubmitDataAdapters != null)
            {
                if ((XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:submit/xsf:davAdapter", FormDefinitionFile.NamespaceManager)) != null)
                {
                    XmlNodeList xmlNodeList = XmlDoc.DocumentElement.SelectNodes("//xsf:xDocumentClass/xsf:submit/xsf:davAdapter", FormDefinitionFile.NamespaceManager);
                    for (int i = 0; i < FormDefinitionFile.SubmitDataAdapters.Count; i++)
                    {
                        DataAdapter DataAdapter = null;
                        try
                        {
                            DataAdapter = FormDefinitionFile.SubmitDataAdapters[i];
                            // Lookup is by position only; loading keeps an entry for every node.
                            XmlNode FormDefinitionXmlNode = xmlNodeList[i];

                            UpdateAdapterDetails(DataAdapter, List, ref FormDefinitionXmlNode, TemplateFilePath, FormDefinitionFile.NamespaceManager);
                        }
                        catch (Exception ex)
                        {
                            Brabefen.Replicator.ReplicatorException.LogException(ex, "FormDefinitionFile::updateSubmitDataAdapters", (new System.Text.StringBuilder())
                                .Append("dataAdapter Name=")
                                .Append(DataAdapter.Name)
                                .Append(Environment.NewLine)
                                .Append(" FolderURL=")
                                .Append(DataAdapter.FolderURL)
                                .Append(Environment.NewLine)
                                .Append(" ERROR=")
                                .Append(ex.Message)
                                .ToString());
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("FormDefinitionFile::updateSubmitDataAdapters", (new System.Text.StringBuilder())
                                    .Append("dataAdapter Name=")
                                    .Append(DataAdapter.Name)
                                    .Append(" FolderURL=")
                                    .Append(DataAdapter.FolderURL)
                                    .Append(" ERROR=")
                                    .Append(ex.Message)
                                    .ToString());
                            }
                        }

                    }
                }
            }
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FormDefinitionFile::updateSubmitDataAdapters", "End"); }
        }
        #endregion
        #region SharePointListAdapterFieldMethods
        /// <summary>
        /// Resolves the list field that a SharePoint list adapter's field node refers to. The
        /// node's internalName attribute is looked up in the field collection GetFields returns for
        /// List, and the result is wrapped in a new ppField stored on the adapter field. Whitespace
        /// nodes are skipped and leave Field unchanged. Any failure in the lookup or the wrapping
        /// is caught and only traced, so Field keeps its previous value and the caller gets no
        /// exception.
        /// </summary>
        public static void LoadSharePointListAdapterField(this SharePointListAdapterField SharePointListAdapterField, ReplicatorListEntity List, XmlNode FieldNode)
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("SharePointListAdapterField::SharePointListAdapterField", "Start"); }
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("SharePointListAdapterField::SharePointListAdapterField", "ListID=" + List.EntityId); }
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("SharePointListAdapterField::SharePointListAdapterField", "ListTitle=" + List.Title); }

            string fieldInternalName = string.Empty;
            try
            {
                if (FieldNode is XmlWhitespace == false)
                {
                    // A missing attribute gives an empty name instead of a NullReferenceException
                    // on .Value, and the lookup below then decides what happens.
                    fieldInternalName = (FieldNode.Attributes["internalName"] != null) ? FieldNode.Attributes["internalName"].Value : string.Empty;
                    if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("SharePointListAdapterField::SharePointListAdapterField", "fieldInternalName=" + fieldInternalName); }
                    // If the lookup throws for a name it cannot find, the catch below handles it
                    // and Field is not assigned.
                    Microsoft.SharePoint.SPField spField = GetFields(List).GetFieldByInternalName(fieldInternalName);
                    SharePointListAdapterField.Field = new Brabefen.Replicator.Entities.ppField(List, spField);
                }
            }
            catch (Exception ex)
            {
                // The error is only traced, so with TraceInfo off a failed lookup leaves no
                // record.
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("SharePointListAdapterField::SharePointListAdapterField", "ERROR=" + ex.Message); }
            }

            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("SharePointListAdapterField::SharePointListAdapterField", "End"); }
        }
        /// <summary>
        /// Reverse of LoadSharePointListAdapterField. After SetContext is given the stored field
        /// and the target List, the field's internal name is written into the node's internalName
        /// attribute, so the node carries whatever name the field holds after SetContext. It runs
        /// only when List and Field are both non-null and the node is not whitespace; otherwise the
        /// node is left as it was. The node is passed by ref, but only its attribute is edited.
        /// </summary>
        public static void UpdateSharePointListAdapterField(this SharePointListAdapterField SharePointListAdapterField, ReplicatorListEntity List, ref XmlNode FieldNode)
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("SharePointListAdapterField::UpdateSharePointListAdapterField", "Start"); }
            // These checks only guard the trace lines; the condition below decides whether
            // anything is written.
            if (List != null)
            {
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("SharePointListAdapterField::UpdateSharePointListAdapterField", "ListID=" + List.EntityId); }
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("SharePointListAdapterField::UpdateSharePointListAdapterField", "ListTitle=" + List.Title); }
            }
            if (SharePointListAdapterField.Field != null)
            {
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("SharePointListAdapterField::UpdateSharePointListAdapterField", "Field=" + SharePointListAdapterField.Field.InternalName); }
            }

            if (List != null && SharePointListAdapterField.Field != null && (FieldNode is XmlWhitespace == false))
            {
                SetContext(SharePointListAdapterField.Field, List);

                // InternalName is read after SetContext, so the value written is the one
                // SetContext leaves on the field. A null or empty name leaves the attribute as it
                // was.
                if (SharePointListAdapterField.Field != null && !string.IsNullOrEmpty(SharePointListAdapterField.Field.InternalName))
                {
                    // The attribute value is replaced in place, so the node keeps its position and
                    // other attributes, and the edit shows in the owning document.
                    FieldNode.Attributes["internalName"].Value = SharePointListAdapterField.Field.InternalName;
                }
            }

            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("SharePointListAdapterField::UpdateSharePointListAdapterField", "End"); }
        }
        #endregion
    }
}
