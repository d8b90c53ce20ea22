/*
 * Reads and rewrites InfoPath data connection (UDCX) files held in a SharePoint data connection
 * library while items are replicated. FillEntity calls getDataConnectionInfo, which parses the
 * source file's XML into the entity: the connection type, a WSDL url, the SelectCommand and
 * UpdateCommand url values as SPUrlEntity objects tied to the source web, and a list title
 * resolved from the ListId GUID. UpdateEntity calls updateDataConnectionInfo with the filled
 * source entity. That method points each stored url at the target web, writes it into the target
 * file's XML, and replaces ListId with the GUID of the target list that has the same title. The
 * file is saved back only when the serialized XML differs from what was read, so the fill step
 * must run on the source entity before the update step can use its properties.
 */
using System;
using System.IO;
using System.Xml;

using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;

using Microsoft.SharePoint;
using Brabefen.EntityOperations.SOM.Utilities;

using Lorvevex.Replicator.Utilities;

namespace Brabefen.EntityOperations.SOM
{
    /// <summary>
    /// Operation implementation used for Data Connection Library Items within a SharePoint environment.
    /// </summary>
    public class DataConnectionLibraryItemOperations : ListItemOperations
    {
        /// <summary>
        /// These paths use the "udc" prefix, so they resolve only through a namespace manager that
        /// has registered it; each of the two private methods registers it after loading the XML.
        /// </summary>
        private const String DATA_SOURCE_TYPE_XPATH = "//udc:DataSource/udc:Type";
        private const String WSDL_CONNECTION_XPATH = "//udc:DataSource/udc:ConnectionInfo/udc:WsdlUrl";
        /// <summary>
        /// Name of the attribute on the DataSource Type node whose text is parsed into the
        /// ConnectionTypes enum during fill.
        /// </summary>
        private const String CONNNECTION_TYPE_ATTRIBUTE = "Type";

        /// <summary>
        /// The "./" paths are relative, so they are evaluated against a SelectCommand or
        /// UpdateCommand node. For that reason the one ServiceUrl path serves both sections.
        /// </summary>
        private const String SERVICE_URL_XPATH = "./udc:ServiceUrl";
        private const String SUBMIT_XPATH = "./udc:Submit";
        private const String WEB_URL_XPATH = "./udc:WebUrl";
        private const String QUERY_XPATH = "./udc:Query";
        private const String LISTID_XPATH = "./udc:ListId";
        private const String FOLDER_NAME_XPATH = "./udc:FolderName";

        /// <summary>
        /// Absolute paths to the two command sections. Each section is read and rewritten on its
        /// own, and a file may contain either one, both or neither.
        /// </summary>
        private const String SELECT_COMMAND_XPATH = "//udc:DataSource/udc:ConnectionInfo/udc:SelectCommand";
        private const String UPDATE_COMMAND_XPATH = "//udc:DataSource/udc:ConnectionInfo/udc:UpdateCommand";
        
        #region Constructor
        /// <summary>
        /// Default constructor
        /// </summary>
        public DataConnectionLibraryItemOperations()
            : base()
        {
        }
        #endregion

        #region Overrides

        /// <summary>
        /// The base class fills the standard list item data first. The UDCX file is parsed only
        /// when TestFillContents accepts the fill level.
        /// </summary>
        public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
        {
            base.FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);

            if (TestFillContents(FillLevel))
            {
                // The cast requires the caller to pass a DataConnectionLibraryItemEntity. Any
                // other entity type raises InvalidCastException here.
                DataConnectionLibraryItemEntity dataConnectionLibraryItemEntity = (DataConnectionLibraryItemEntity)Entity;

                getDataConnectionInfo(dataConnectionLibraryItemEntity);
            }
        }

        /// <summary>
        /// Runs the base item update first, then rewrites the connection XML of the target file
        /// that the target entity's list item points to. OldEntity and IsNew are only passed on to
        /// the base class. The same TargetEntity reference is returned.
        /// </summary>
        public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, Boolean IsNew)
        {
            base.UpdateEntity(OldEntity, NewEntity, TargetEntity, IsNew);

            // NewEntity carries the url and list-title values gathered by getDataConnectionInfo.
            // TargetEntity supplies the file to rewrite and the web that the urls are re-pointed
            // at.
            DataConnectionLibraryItemEntity sourceDCLibItemEntity = (DataConnectionLibraryItemEntity)NewEntity;
            DataConnectionLibraryItemEntity targetDCLibItemEntity = (DataConnectionLibraryItemEntity)TargetEntity;

            updateDataConnectionInfo(sourceDCLibItemEntity, targetDCLibItemEntity);

            return TargetEntity;
        }
        #endregion

        #region Private
        /// <summary>
        /// Complete updating / re-adjustment of the XML for Data Connection Library Items
        /// </summary>
        /// <param name="Entity"></param>
        /// <param name="TargetEntity"></param>
        private void updateDataConnectionInfo(
            DataConnectionLibraryItemEntity Entity,
            DataConnectionLibraryItemEntity TargetEntity)
        {
            // The target web is the parent assigned to every url value below, so that UpdateUrl
            // recomputes it against the destination instead of the source.
            SPListItem dataConnLibDocument = TargetEntity.GetSPListItem();
            ReplicatorWebEntity targetWeb = TargetEntity.ParentList.ParentWeb;

            // The Start and End trace lines frame the whole method, including the case where the
            // item is not a .udcx file and nothing is changed.
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", "Start");

            //checks for if the list item can be loaded and if it's a valid UDCX file first
            if (dataConnLibDocument != null && dataConnLibDocument.File != null &&
               dataConnLibDocument.File.Url.EndsWith(".udcx", StringComparison.OrdinalIgnoreCase))
            {
                //logging used for traceInfo
                if (GeneralSettings.TraceInfo)
                {
                    // Trace output only. It records which file and which connection type the
                    // rewrite is about to handle.
                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", "Item.File.Name=" + dataConnLibDocument.File.Name);
                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", "ConnectionType=" + Entity.ConnectionType.ToString());
                }

                // Stays null until parsing starts. The later null check guards the save decision.
                XmlDocument updatedXmlRootDoc = null;

                //Attempt to load, return file contents as a string using ".UDCX" case sensitive, the XML information on the UDCX file
                String xmlFileContentsString = dataConnLibDocument.File.GetFileContentsAsString(".UDCX");

                //continue to updating data information if the UDCX XML file comes back valid
                if (!String.IsNullOrEmpty(xmlFileContentsString))
                {
                    // Any failure while parsing, looking up the list, or saving is caught below
                    // and rethrown as a ReplicatorException. This includes the ReplicatorException
                    // raised by the list lookup, which is wrapped again with the same message.
                    try
                    {
                        // Load initial XML file contents
                        updatedXmlRootDoc = new XmlDocument();
                        updatedXmlRootDoc.LoadXmlContentsFromString(xmlFileContentsString);

                        // The namespace manager shares the document's name table, which lets the
                        // prefixed XPath constants match the file's namespaced elements.
                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(updatedXmlRootDoc.NameTable);

                        nsmgr.AddNamespace("udc", "http://schemas.microsoft.com/office/infopath/2006/udc");

                        // The WSDL node is looked up even when the entity has no WsdlUrl. In that
                        // case it is not used.
                        XmlNode wsdlNode = updatedXmlRootDoc.SelectSingleNode(WSDL_CONNECTION_XPATH, nsmgr);

                        // For Shared Service Provider Connections, there's a WSDL, and and this will be parsed out accordingly
                        if (Entity.WsdlUrl != null)
                        {
                            // Re-parenting onto the target web, then calling UpdateUrl, produces
                            // the destination form of the url. ContextUrl is the value written
                            // back into the node.
                            Entity.WsdlUrl.ParentEntity = targetWeb;
                            Entity.WsdlUrl.UpdateUrl(); //get updated value from the target web.
                            wsdlNode.InnerXml = Entity.WsdlUrl.ContextUrl;

                            if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", WSDL_CONNECTION_XPATH, "WsdlUrlNode.InnerXml=" + wsdlNode.InnerXml);
                        }

                        // The SelectCommand section holds up to four values: WebUrl, ServiceUrl,
                        // Query and ListId. Each one is rewritten only if the entity carries a
                        // value for it.
                        XmlNode selectCommand = updatedXmlRootDoc.SelectSingleNode(SELECT_COMMAND_XPATH, nsmgr);

                        if (selectCommand != null)
                        {
                            // Stays empty unless a WebUrl value exists. It is then passed to
                            // GetDataConnectionWeb when the list is located, so the order of these
                            // blocks matters.
                            String webUrl = String.Empty;

                            //for web url node in UDC file, we save it and store it off to be used later 
                            if (Entity.SelectCommandWebUrl != null)
                            {
                                // The entity property is set during fill only when the source file
                                // had a non-empty WebUrl node. Writing through SelectSingleNode
                                // therefore relies on the target file containing the same child.
                                Entity.SelectCommandWebUrl.ParentEntity = targetWeb;
                                Entity.SelectCommandWebUrl.UpdateUrl();
                                selectCommand.SelectSingleNode(WEB_URL_XPATH, nsmgr).InnerXml = Entity.SelectCommandWebUrl.ContextUrl;
                                // AbsoluteUrl, not ContextUrl, is kept for the web lookup, while
                                // ContextUrl is what goes into the XML.
                                webUrl = Entity.SelectCommandWebUrl.AbsoluteUrl;

                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", WEB_URL_XPATH, "InnerXml=" + selectCommand.SelectSingleNode(WEB_URL_XPATH, nsmgr).InnerXml);
                            }

                            // If ServiceUrl (WSS 2007), update it
                            if (Entity.SelectCommandServiceUrl != null)
                            {
                                // ServiceUrl follows the same pattern: re-parent, recompute, and
                                // write the context form into the node.
                                Entity.SelectCommandServiceUrl.ParentEntity = targetWeb;
                                Entity.SelectCommandServiceUrl.UpdateUrl();
                                selectCommand.SelectSingleNode(SERVICE_URL_XPATH, nsmgr).InnerXml = Entity.SelectCommandServiceUrl.ContextUrl;

                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", SERVICE_URL_XPATH, "InnerXml=" + selectCommand.SelectSingleNode(SERVICE_URL_XPATH, nsmgr).InnerXml);
                            }

                            // If Query (WSS 2007), update it
                            if (Entity.SelectCommandQuery != null)
                            {
                                // The Query value is stored as a url entity too, so it is
                                // recomputed against the target web in the same way.
                                Entity.SelectCommandQuery.ParentEntity = targetWeb;
                                Entity.SelectCommandQuery.UpdateUrl();
                                selectCommand.SelectSingleNode(QUERY_XPATH, nsmgr).InnerXml = Entity.SelectCommandQuery.ContextUrl;

                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", QUERY_XPATH, "InnerXml=" + selectCommand.SelectSingleNode(QUERY_XPATH, nsmgr).InnerXml);
                            }

                            // If ListId (WSS 2007), update it
                            if (!String.IsNullOrEmpty(Entity.SelectCommandListTitle))
                            {
                                String targetUrl = dataConnLibDocument.File.ParentFolder.Url;
                                if (targetUrl.EndsWith("/"))
                                {
                                    targetUrl += "/";
                                }

                                // The server-relative path of the folder holding the target file
                                // is what GetDataConnectionWeb receives, together with the target
                                // web and webUrl, which is empty when the file has no WebUrl.
                                targetUrl = dataConnLibDocument.File.ParentFolder.ServerRelativeUrl;

                                // A null result means no web was resolved. The ListId node then
                                // keeps whatever GUID the target file already holds.
                                ReplicatorWebEntity connWeb = FileHelpers.GetDataConnectionWeb(OperationHost.Connection, targetWeb, webUrl, targetUrl);
                                if (connWeb != null)
                                {
                                    if (GeneralSettings.TraceInfo)
                                    {
                                        GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", "_selectCommandListTitle=" + Entity.SelectCommandListTitle);
                                    }

                                    try
                                    {
                                        ReplicatorListEntity connectionList = new ReplicatorListEntity();
                                        // The list is found on the resolved web by the title
                                        // captured during fill. The SharePoint title indexer
                                        // throws when no list has that title, and that error is
                                        // turned into the message built below.
                                        connectionList.SetSPList(connWeb, connWeb.GetSPWeb().Lists[Entity.SelectCommandListTitle]);

                                        if (connectionList != null)
                                        {
                                            if (GeneralSettings.TraceInfo)
                                            {
                                                GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", "connectionList.ID=" + connectionList.EntityId);
                                            }

                                            // Format "B" writes the GUID as 32 hex digits in
                                            // hyphenated groups inside braces. The ListId node
                                            // ends up naming the target list's own identifier.
                                            selectCommand.SelectSingleNode(LISTID_XPATH, nsmgr).InnerXml = connectionList.EntityId.ToString("B");
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        // The resource message names both the list title and
                                        // webUrl, and the original exception text is appended on a
                                        // new line so the trace shows both.
                                        string message = ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST", Entity.SelectCommandListTitle, webUrl);
                                        message += Environment.NewLine;
                                        message += "ERROR=" + exception.Message;

                                        if (GeneralSettings.TraceInfo)
                                        {
                                            GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", "ERROR=" + message);
                                        }

                                        throw new ReplicatorException(message, exception.InnerException);
                                    }
                                }
                            }
                        }

                        // The UpdateCommand section is handled whether or not a SelectCommand
                        // section was found.
                        XmlNode updateCommand = updatedXmlRootDoc.SelectSingleNode(UPDATE_COMMAND_XPATH, nsmgr);

                        if (updateCommand != null)
                        {
                            // FolderName, Submit and ServiceUrl under UpdateCommand are each
                            // rewritten only when fill captured a non-empty value for them.
                            if (Entity.UpdateFolderName != null)
                            {
                                Entity.UpdateFolderName.ParentEntity = targetWeb;
                                Entity.UpdateFolderName.UpdateUrl();
                                updateCommand.SelectSingleNode(FOLDER_NAME_XPATH, nsmgr).InnerXml = Entity.UpdateFolderName.ContextUrl;

                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", FOLDER_NAME_XPATH, "InnerXml=" + updateCommand.SelectSingleNode(FOLDER_NAME_XPATH, nsmgr).InnerXml);
                            }

                            // The submit url is re-parented and recomputed like the others, then
                            // written as the Submit node's content.
                            if (Entity.UpdateSubmitUrl != null)
                            {
                                Entity.UpdateSubmitUrl.ParentEntity = targetWeb;
                                Entity.UpdateSubmitUrl.UpdateUrl();
                                updateCommand.SelectSingleNode(SUBMIT_XPATH, nsmgr).InnerXml = Entity.UpdateSubmitUrl.ContextUrl;

                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", SUBMIT_XPATH, "InnerXml=" + updateCommand.SelectSingleNode(SUBMIT_XPATH, nsmgr).InnerXml);
                            }

                            // Uses the same relative ServiceUrl path as the SelectCommand block,
                            // but evaluates it under UpdateCommand, so the two values are kept
                            // separate.
                            if (Entity.UpdateCommandServiceUrl != null)
                            {
                                Entity.UpdateCommandServiceUrl.ParentEntity = targetWeb;
                                Entity.UpdateCommandServiceUrl.UpdateUrl();
                                updateCommand.SelectSingleNode(SERVICE_URL_XPATH, nsmgr).InnerXml = Entity.UpdateCommandServiceUrl.ContextUrl;

                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", SERVICE_URL_XPATH, "InnerXml=" + updateCommand.SelectSingleNode(SERVICE_URL_XPATH, nsmgr).InnerXml);
                            }
                        }

                        //check to see if we should re-save the Document
                        bool saveChanges = false;

                        //if the updatedXmlRootDoc exists, compare the XML from the original file with the updated XML, 
                        //continuing to saving the updated DCL document if they are not equal
                        if (updatedXmlRootDoc != null)
                            if (xmlFileContentsString != updatedXmlRootDoc.OuterXml)
                                saveChanges = true;

                        // The comparison is on raw text, so any difference between the
                        // re-serialized document and the original string counts as a change, not
                        // only an edited url.
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", "StasaveChanges=" + saveChanges.ToString());

                        // When nothing changed, the target file is left untouched, which avoids
                        // writing a new file version for an identical document.
                        if (saveChanges)
                        {
                            if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", "Start - Saving updated Document");

                            // The document is serialized into memory and its bytes are taken with
                            // ToArray before SaveBinary replaces the target file's content.
                            using (MemoryStream newXMLContent = new MemoryStream())
                            {
                                updatedXmlRootDoc.Save(newXMLContent);
                                Byte[] contentBytes = newXMLContent.ToArray();

                                if (newXMLContent != null)
                                    newXMLContent.Close();

                                // SaveBinary overwrites the whole file content with the serialized
                                // XML.
                                dataConnLibDocument.File.SaveBinary(contentBytes);
                            }

                            if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", "End - Saving updated Document");
                        }
                    }
                    catch (Exception exception)
                    {
                        // The error is traced first, then wrapped as a ReplicatorException that
                        // carries the message and the original inner exception.
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", "ERROR=" + exception.Message);
                        throw new ReplicatorException(exception.Message, true, exception.InnerException);
                    }
                }
            }
            // Reached on every path that does not throw, including the ones that skip the file
            // because it is missing, not a .udcx file, or empty.
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("DataConnectionLibraryItem::UpdateDataConnectionInfo", "End");
        }


        /// <summary>
        /// Get the Data Connection Library Information for onto the given SPUdcxDataSource 
        /// </summary>
        /// <param name="Entity"></param>
        private void getDataConnectionInfo(DataConnectionLibraryItemEntity Entity)
        {
            // The source item and its web. Every url entity created below gets this web as its
            // parent, which later lets the update step re-point it at the target web.
            SPListItem dclItem = Entity.GetSPListItem();
            ReplicatorWebEntity currentWeb = Entity.ParentList.ParentWeb;

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("DataConnectionLibraryItem::getDataConnectionInfo", "Start");

            //checks for if the list item can be loaded and if it's a valid UDCX file first
            if (dclItem != null && dclItem.File != null &&
                dclItem.File.Url.EndsWith(".udcx", StringComparison.OrdinalIgnoreCase))
            {
                //logging used for traceInfo
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::getDataConnectionInfo", "Item.File.Name=" + dclItem.File.Name);

                //Attempt to load, return file contents as a string using ".UDCX" case sensitive, the XML information on the UDCX file
                String xmlFileContentsString = dclItem.File.GetFileContentsAsString(".UDCX");

                //continue to getting data information if the UDCX XML file comes back valid
                if (!String.IsNullOrEmpty(xmlFileContentsString))
                {
                    // Errors from parsing, enum handling outside the inner try, or the list lookup
                    // are all turned into a ReplicatorException by the catch at the end.
                    try
                    {
                        // Load initial XML file contents
                        XmlDocument updatedXmlRootDoc = new XmlDocument();
                        updatedXmlRootDoc.LoadXmlContentsFromString(xmlFileContentsString);

                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(updatedXmlRootDoc.NameTable);

                        nsmgr.AddNamespace("udc", "http://schemas.microsoft.com/office/infopath/2006/udc");

                        // Get Connection-Type From XML (based upon what was originally in the UDCX file)
                        //
                        // 1) Microsoft Business Data Connectivity Service (A Shared Service Provider connection)
                        // 2) SQL Server
                        // 3) OLE DB
                        // 4) ODBC
                        // 5) XML Document
                        XmlNode dataSourceTypeNode = updatedXmlRootDoc.SelectSingleNode(DATA_SOURCE_TYPE_XPATH, nsmgr);

                        // A file without a DataSource Type node leaves ConnectionType unchanged.
                        if (dataSourceTypeNode != null)
                        {
                            // If the Type attribute is absent, the attribute indexer returns null
                            // and reading Value throws. The outer catch turns that into a
                            // ReplicatorException.
                            string connectionType = dataSourceTypeNode.Attributes[CONNNECTION_TYPE_ATTRIBUTE].Value;

                            if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("DataConnectionLibraryItem::getDataConnectionInfo", "connectionType=" + connectionType);

                            if (!string.IsNullOrEmpty(connectionType))
                            {
                                try
                                {
                                    // Enum.Parse is case-sensitive here. A name that is not a
                                    // ConnectionTypes member throws, is swallowed, and leaves
                                    // ConnectionType at its previous value.
                                    Entity.ConnectionType = (DataConnectionLibraryItemEntity.ConnectionTypes)Enum.Parse(typeof(DataConnectionLibraryItemEntity.ConnectionTypes), connectionType);
                                }
                                catch { /* ignore error it means we dont know the enum */ }
                            }
                        }

                        // For Shared Service Provider Connections, there's a WSDL, and and this will be parsed out accordingly
                        XmlNode wsdlNode = updatedXmlRootDoc.SelectSingleNode(WSDL_CONNECTION_XPATH, nsmgr);

                        if (wsdlNode != null)
                        {
                            // InnerXml returns the node's content as markup text, which is the url
                            // string when the node holds plain text.
                            string wsdlUrl = wsdlNode.InnerXml;

                            if (!String.IsNullOrEmpty(wsdlUrl))
                            {
                                // The url entity is bound to the source web before SetUrl, so the
                                // value is interpreted relative to the web it was read from.
                                SPUrlEntity wsdlUrlEntity = new SPUrlEntity();
                                wsdlUrlEntity.ParentEntity = currentWeb;
                                wsdlUrlEntity.SetUrl(wsdlUrl);
                                Entity.WsdlUrl = wsdlUrlEntity;

                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::getDataConnectionInfo", WSDL_CONNECTION_XPATH, "wsdlUrl=" + wsdlUrl);
                            }
                        }

                        // Get SelectCommand (Source)
                        // 1) From Http Get
                        // 2) From OleDBSource
                        // 3) From OdbcSource
                        // 4) From SqlSource
                        // 5) From XmlSource
                        XmlNode selectCommand = updatedXmlRootDoc.SelectSingleNode(SELECT_COMMAND_XPATH, nsmgr);

                        // With no SelectCommand section, none of the select-side properties are
                        // set, and the update step skips them.
                        if (selectCommand != null)
                        {
                            // The SelectCommand node may contain WebUrl, ServiceUrl, Query and
                            // ListId children. A missing child is read as an empty value.
                            string webUrl = selectCommand.SelectSingleNode(WEB_URL_XPATH, nsmgr) != null ? selectCommand.SelectSingleNode(WEB_URL_XPATH, nsmgr).InnerXml : String.Empty;
                            // An empty or missing WebUrl leaves SelectCommandWebUrl unset. webUrl
                            // stays empty and is still passed to the web lookup for ListId.
                            if (!String.IsNullOrEmpty(webUrl))
                            {
                                SPUrlEntity webUrlEntity = new SPUrlEntity();
                                webUrlEntity.ParentEntity = currentWeb;
                                webUrlEntity.SetUrl(webUrl);
                                Entity.SelectCommandWebUrl = webUrlEntity;

                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::getDataConnectionInfo", WEB_URL_XPATH, "webUrl=" + webUrl);
                            }

                            // If ServiceUrl (WSS 2007), getting it
                            string serviceUrl = selectCommand.SelectSingleNode(SERVICE_URL_XPATH, nsmgr) != null ? selectCommand.SelectSingleNode(SERVICE_URL_XPATH, nsmgr).InnerXml : String.Empty;

                            // A non-empty ServiceUrl becomes a url entity on the source web. The
                            // update step later rewrites it in place.
                            if (!string.IsNullOrEmpty(serviceUrl))
                            {
                                SPUrlEntity serviceUrlEntity = new SPUrlEntity();
                                serviceUrlEntity.ParentEntity = currentWeb;
                                serviceUrlEntity.SetUrl(serviceUrl);
                                Entity.SelectCommandServiceUrl = serviceUrlEntity;

                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::getDataConnectionInfo", WEB_URL_XPATH, "SERVICE_URL_XPATH=" + serviceUrl);
                            }

                            // If Query (WSS 2007), getting it
                            string queryUrl = selectCommand.SelectSingleNode(QUERY_XPATH, nsmgr) != null ? selectCommand.SelectSingleNode(QUERY_XPATH, nsmgr).InnerXml : String.Empty;
                            // The Query text is held as a url entity, which makes it subject to
                            // the same re-pointing as the other values.
                            if (!String.IsNullOrEmpty(queryUrl))
                            {
                                SPUrlEntity queryUrlEntity = new SPUrlEntity();
                                queryUrlEntity.ParentEntity = currentWeb;
                                queryUrlEntity.SetUrl(queryUrl);
                                Entity.SelectCommandQuery = queryUrlEntity;

                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::getDataConnectionInfo", QUERY_XPATH, "QUERY_XPATH=" + Entity.SelectCommandQuery);
                            }

                            #region ListId
                            // GetListId (WSS 2007)
                            String listIdString = selectCommand.SelectSingleNode(LISTID_XPATH, nsmgr) != null ? selectCommand.SelectSingleNode(LISTID_XPATH, nsmgr).InnerXml : String.Empty;

                            // The list is carried to the update step by its title rather than its
                            // GUID. The update step finds the list by that title on the target
                            // side and writes that list's GUID.
                            if (!String.IsNullOrEmpty(listIdString))
                            {
                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::getDataConnectionInfo", "listIdString="
                                        + listIdString);

                                //get the parent folder name and URL to pass in
                                String targetUrl = dclItem.File.ParentFolder.Url;
                                // The folder's server-relative url is what is finally passed on,
                                // mirroring the update step so that both look up the web in the
                                // same way.
                                if (targetUrl.EndsWith("/"))
                                {
                                    targetUrl += "/";
                                }
                                targetUrl = dclItem.File.ParentFolder.ServerRelativeUrl;

                                // GetDataConnectionWeb receives the source web, the WebUrl value
                                // and the folder path. When it returns null, no title is recorded
                                // and the update step leaves ListId alone.
                                ReplicatorWebEntity connWeb = FileHelpers.GetDataConnectionWeb(OperationHost.Connection, currentWeb, webUrl, targetUrl);
                                if (connWeb != null)
                                {
                                    try
                                    {
                                        // A ListId that is not a valid GUID makes the constructor
                                        // throw FormatException. A GUID with no matching list
                                        // makes the list indexer throw. Both end in the
                                        // ERR_UNABLE_TO_LOCATE_LIST message below.
                                        Guid connListId = new Guid(listIdString);
                                        ReplicatorListEntity connectionList = new ReplicatorListEntity();
                                        connectionList.SetSPList(connWeb, connWeb.GetSPWeb().Lists[connListId]);

                                        // Only the title is kept, which is the key the update step
                                        // uses to find the list on the destination web.
                                        Entity.SelectCommandListTitle = connectionList.Title;

                                        GeneralSettings.TraceExecution("DataConnectionLibraryItem::getDataConnectionInfo", "_selectCommandListTitle="
                                            + Entity.SelectCommandListTitle);
                                    }
                                    catch (Exception exception)
                                    {
                                        // The message names the raw ListId text and webUrl,
                                        // followed by the underlying exception text.
                                        string message = ResourceText.GetString(
                                            "ERR_UNABLE_TO_LOCATE_LIST", listIdString, webUrl);
                                        message += Environment.NewLine;
                                        message += "ERROR=" + exception.Message;

                                        if (GeneralSettings.TraceInfo)
                                            GeneralSettings.TraceExecution("DataConnectionLibraryItem::getDataConnectionInfo", "ERROR="
                                                + message);

                                        throw new ReplicatorException(message, exception.InnerException);
                                    }
                                }
                            }
                            #endregion
                        }

                        // Get UpdateCommand (Used for Forms and Later)
                        XmlNode updateCommand = updatedXmlRootDoc.SelectSingleNode(UPDATE_COMMAND_XPATH, nsmgr);

                        // The UpdateCommand values are read independently of the SelectCommand
                        // section, and each missing or empty child leaves its property unset.
                        if (updateCommand != null)
                        {
                            // The UpdateCommand node may likewise hold FolderName, Submit and
                            // ServiceUrl children; a missing one is read as an empty value.
                            string folderName = updateCommand.SelectSingleNode(FOLDER_NAME_XPATH, nsmgr) != null ? updateCommand.SelectSingleNode(FOLDER_NAME_XPATH, nsmgr).InnerXml : String.Empty;

                            // The folder name is stored as a url entity so it can be recomputed
                            // against the target web during update.
                            if (!String.IsNullOrEmpty(folderName))
                            {
                                SPUrlEntity folderNameEntity = new SPUrlEntity();
                                folderNameEntity.ParentEntity = currentWeb;
                                folderNameEntity.SetUrl(folderName);
                                Entity.UpdateFolderName = folderNameEntity;

                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::getDataConnectionInfo", FOLDER_NAME_XPATH, "updateFolderName=" + folderName);
                            }

                            string submitUrl = updateCommand.SelectSingleNode(SUBMIT_XPATH, nsmgr) != null ? updateCommand.SelectSingleNode(SUBMIT_XPATH, nsmgr).InnerXml : String.Empty;
                            // The submit url follows the same rule: only a non-empty value is
                            // recorded.
                            if (!String.IsNullOrEmpty(submitUrl))
                            {
                                SPUrlEntity submitUrlEntity = new SPUrlEntity();
                                submitUrlEntity.ParentEntity = currentWeb;
                                submitUrlEntity.SetUrl(submitUrl);
                                Entity.UpdateSubmitUrl = submitUrlEntity;

                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::getDataConnectionInfo", SUBMIT_XPATH, "updateSubmitUrl=" + submitUrl);
                            }

                            // This serviceUrl is a separate variable from the one in the
                            // SelectCommand block and fills UpdateCommandServiceUrl, not
                            // SelectCommandServiceUrl.
                            string serviceUrl = updateCommand.SelectSingleNode(SERVICE_URL_XPATH, nsmgr) != null ? updateCommand.SelectSingleNode(SERVICE_URL_XPATH, nsmgr).InnerXml : String.Empty;
                            if (!String.IsNullOrEmpty(serviceUrl))
                            {
                                SPUrlEntity serviceUrlEntity = new SPUrlEntity();
                                serviceUrlEntity.ParentEntity = currentWeb;
                                serviceUrlEntity.SetUrl(serviceUrl);
                                Entity.UpdateCommandServiceUrl = serviceUrlEntity;

                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("DataConnectionLibraryItem::getDataConnectionInfo", SERVICE_URL_XPATH, "updateCommandServiceUrl=" + serviceUrl);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // The failure is traced, then rethrown as a ReplicatorException with its
                        // message and the original inner exception.
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("DataConnectionLibraryItem::getDataConnectionInfo", "ERROR=" + exception.Message);
                        throw new ReplicatorException(exception.Message, true, exception.InnerException);
                    }
                }
            }
            // Logged whenever the method returns normally, whether or not a UDCX file was parsed.
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("DataConnectionLibraryItem::getDataConnectionInfo", "End");
        }

        #endregion
    }
}
