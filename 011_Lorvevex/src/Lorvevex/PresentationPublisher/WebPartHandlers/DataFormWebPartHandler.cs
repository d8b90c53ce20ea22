using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Lorvevex.Replicator.EventHandlers;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Entities;
using Microsoft.SharePoint;
using Brabefen.Connections;
using Lorvevex.Replicator.SharePointEvents;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Publishing.WebControls;
using System.Xml;
using Microsoft.SharePoint.Administration;
using System.IO;
using Microsoft.VisualBasic;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    /// <summary>
    /// Handler for data form web parts; used to track hardset list instances, as well as urls in data source and parameter bindings
    /// </summary>
    class DataFormWebPartHandler : IWebPartHandler
    {
        // use for retry's if we run into file in use errors
        private const int MAX_RETRY_COUNT = 5;

        private const string SOURCE_START = "<sources>";
        private const string SOURCE_END = "</sources>";
        private const string SOAP_START = "<sharepoint:SoapDataSource";
        private const string SOAP_END = "</sharepoint:SoapDataSource>";
        private const string ATTRIB_LISTID = "listid";
        private const string ATTRIB_DEFAULT_VALUE = "defaultvalue";
        private const string ATTRIB_NAME = "name";

        private const string ATTRIB_VIEW_NAME = "viewName";
        private const string ATTRIB_LIST_NAME = "listName";

        private const string GUID_SEP = "_x002d_";
        private const string WSDL_SEP = "_vti_bin";

        private const string SELECT_URL = "SelectUrl";
        private const string WSDL_PATH = "WsdlPath";
        private string[] DATA_VIEW_SOAP_FIELDS = new string[] { SELECT_URL, "InsertUrl", "UpdateUrl", "DeleteUrl", WSDL_PATH, "XPath" };
        /// <summary>
        /// Helper method to gather list definitions from reader's list id and default value
        /// </summary>
        /// <param name="Web">source web for list</param>
        /// <param name="reader">xml reader tracking where we are</param>
        /// <param name="attribeName">name we are looking for</param>
        /// <param name="attribValue">attribute within reader we are looking for</param>
        /// <param name="listIdGuid">resultant guid of list</param>
        /// <param name="list">resultant sp list object</param>
        private void getListInfoFromXML(ReplicatorWebEntity Web, XmlTextReader reader, string attribeName, string attribValue, ref Guid listIdGuid, ref ReplicatorListEntity list)
        {
            listIdGuid = Guid.Empty;
            string listIdGuidStr = string.Empty;
            string listName = string.Empty;

            // get list guid
            try
            {
                // check if list attrib exists first
                if (reader.Value != null && reader.Value.Length > 0 && reader.Value == attribeName)
                {
                    // move from name to list id attribute
                    reader.MoveToAttribute(attribValue);
                    if (reader.Value != null && reader.Value.Length > 0)
                    {
                        // get list guid
                        listIdGuidStr = reader.Value;

                        // set list name
                        if (!string.IsNullOrEmpty(listIdGuidStr))
                        {
                            // set the guid object
                            listIdGuid = new Guid(listIdGuidStr);

                            // set the list
                            if (listIdGuid != Guid.Empty)
                            {
                                // get list title
                                list = new ReplicatorListEntity();
                                // Looks the list up in the source web by id; a missing list throws
                                // into the catch.
                                list.SetSPList(Web, Web.GetSPWeb().Lists[listIdGuid]);

                                // set list title
                                listName = list.Title;
                            }
                        }
                    }
                }
            }
            catch
            {
                // continue on
            }
        }

        /// <summary>
        /// Helper method to gather list id and default value
        /// </summary>
        /// <param name="Web">source web for list</param>
        /// <param name="DataSourceString">data source in xml</param>
        /// <returns>list of list guid and sp list entity</returns>
        private Hashtable parseDataSourceForLists(ReplicatorWebEntity Web, string DataSourceString)
        {
            Hashtable returnList = new Hashtable();

            // get the list ids and display names
            try
            {
                // lower case source
                DataSourceString = DataSourceString.ToLower();

                // get lists from sources string
                if (!string.IsNullOrEmpty(DataSourceString))
                {
                    // get lists from data source
                    int startIndex = DataSourceString.IndexOf(SOURCE_START, StringComparison.OrdinalIgnoreCase);
                    int endIndex = DataSourceString.IndexOf(SOURCE_END, StringComparison.OrdinalIgnoreCase);

                    // get list xml
                    if (startIndex > -1 && endIndex > -1)
                    {
                        // get source
                        string listInfo = DataSourceString.Substring(startIndex, endIndex - startIndex + SOURCE_END.Length);

                        // reader
                        XmlTextReader reader = null;

                        // create our reader
                        byte[] byteArray = Encoding.UTF8.GetBytes(listInfo);

                        // create memory stream and reader
                        using (MemoryStream ms = new MemoryStream(byteArray))
                        {
                            using (reader = new XmlTextReader(ms))
                            {
                                // set namespaces to false, we might run into some malformed
                                // soap info...we are waaay too specific here anyway...
                                reader.Namespaces = false;

                                // never resolve external resources
                                reader.XmlResolver = null;

                                // Every node is examined. Only elements whose name attribute
                                // matches "listid" contribute an entry.
                                while (reader.Read())
                                {
                                    // list variables
                                    string listName = string.Empty;
                                    Guid listIdGuid = Guid.Empty;
                                    ReplicatorListEntity list = null;

                                    // check node type
                                    switch (reader.NodeType)
                                    {
                                        // check if it is an element and has attributes
                                        case XmlNodeType.Element:

                                            if (reader.HasAttributes)
                                            {
                                                // check for name attribute..look for "SubView"
                                                reader.MoveToAttribute(ATTRIB_NAME);

                                                if (reader.Value != null && reader.Value.Length > 0)
                                                {
                                                    // get list info
                                                    getListInfoFromXML(Web, reader, ATTRIB_LISTID, ATTRIB_DEFAULT_VALUE, ref listIdGuid, ref list);
                                                }
                                            }

                                            break;
                                    }

                                    // add to hashtable if we have data
                                    try
                                    {
                                        if (listIdGuid != Guid.Empty)
                                        {
                                            // Hashtable.Add throws on a repeated key. The catch
                                            // makes the first occurrence of a list id win.
                                            returnList.Add(listIdGuid, list);
                                        }
                                    }
                                    catch
                                    {
                                        // do not add duplicates
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // continue on
            }

            // An empty table is returned when there are no sources, when parsing fails, or when a
            // null string throws at ToLower.
            return returnList;
        }

        /// <summary>
        /// Parse SOAP "sources"
        /// </summary>
        /// <param name="soapInfo">soap information in string form</param>
        /// <param name="nsmgr">namespace info</param>
        /// <returns>reader</returns>
        private XmlReader getSOAPDataReader(string soapInfo, ref XmlNamespaceManager nsmgr)
        {
            // return reader
            XmlReader reader = null;

            try
            {
                // create our reader
                NameTable nt = new NameTable();

                // set namaspace manager
                nsmgr = new XmlNamespaceManager(nt);

                // The SOAP fragment uses the "sharepoint" prefix without declaring it. The prefix
                // is supplied through the parser context so the fragment still parses.
                nsmgr.AddNamespace("sharepoint", "http://schemas.microsoft.com/sharepoint/soap/");
                XmlParserContext context = new
                    XmlParserContext(null, nsmgr, null, XmlSpace.None);

                // set conformance level for fragment
                XmlReaderSettings settings = new XmlReaderSettings();
                // The extracted text is a single element cut from a larger string, not a full
                // document, so fragment conformance is needed.
                settings.ConformanceLevel = ConformanceLevel.Fragment;

                // get our xml data reader
                reader = XmlReader.Create(new StringReader(soapInfo), settings, context);
            }
            catch
            {
                // Errors are rethrown, so callers must handle parse setup failures themselves.
                throw;
            }

            return reader;
        }

        /// <summary>
        /// Helper method to build up sharepoint:SOAPDataSource for "SelectUrl", "WsdlPath"
        /// </summary>
        /// <param name="Web">source web</param>
        /// <param name="DataSourceString">datasource string</param>
        /// <param name="SOAPDataSourceUrls">soap datasource urls</param>
        /// <param name="OperationHost">operator host</param>
        private void setDataSourceSoapUrls(ReplicatorWebEntity Web, ref string DataSourceString, Hashtable SOAPDataSourceUrls, IEntityOperationHost OperationHost)
        {
            // xml
            XmlDocument x = new XmlDocument();
            XmlElement mXmlRoot = null;
            XmlNamespaceManager nsmgr = null;

            // get soap info
            string soapInfo = getSOAPConnectionInfo(DataSourceString);

            // containing url
            string containingUrl;

            // get soap info
            try
            {
                // get reader
                using (XmlReader reader = getSOAPDataReader(soapInfo, ref nsmgr))
                {
                    // load document from reader
                    x.Load(reader);

                    // select nodes
                    if (x != null && x.ChildNodes.Count >= 0)
                    {
                        // DocumentElement is the single SOAP data source element. Its attributes
                        // hold the service URLs to rewrite.
                        mXmlRoot = x.DocumentElement;
                    }
                }
            }
            catch
            {
                // do nothing
            }

            // containing url
            containingUrl = string.Empty;

            // now update links for each soap
            if (mXmlRoot != null)
            {
                // Keys here are attribute names such as "SelectUrl" and "WsdlPath", plus the
                // non-URL entries "ListName", "ViewUrl" and "SrcViewId". Those extra entries fail
                // the SPUrlEntity check and are skipped.
                foreach (DictionaryEntry ent in SOAPDataSourceUrls)
                {
                    // check for sp url entity
                    if (ent.Value is SPUrlEntity)
                    {
                        // get xml attrib
                        string key = ent.Key.ToString();

                        // get url
                        SPUrlEntity dataUrl = (SPUrlEntity)ent.Value;

                        // update url to destination
                        dataUrl.ParentEntity = Web;
                        // UpdateUrl maps the stored source URL to the destination. ContextUrl then
                        // holds the value to write back.
                        dataUrl.UpdateUrl();

                        try
                        {
                            // update attribute value
                            mXmlRoot.Attributes[key].Value = dataUrl.ContextUrl;

                            // check if we need to update the wsdl since we have to cache this
                            if (ent.Key.ToString() == WSDL_PATH)
                            {
                                // The destination WSDL URL doubles as the web URL for locating the
                                // list and view.
                                containingUrl = dataUrl.ContextUrl;
                            }
                        }
                        catch
                        {
                            // do nothing
                        }
                    }
                }
            }

            // serialize to xml
            string mXml = mXmlRoot != null ? mXmlRoot.OuterXml : string.Empty;

            // put back into the original source string
            if (!string.IsNullOrEmpty(mXml))
            {
                // The SOAP element text cut from the source is replaced with its rewritten
                // serialization.
                DataSourceString = DataSourceString.Replace(soapInfo, mXml);

                // remove the schema
                DataSourceString = DataSourceString.Replace("xmlns:sharepoint=\"http://schemas.microsoft.com/sharepoint/soap/\"", "");
            }

            // resolve SrcViewId reference in XSL if it exists and if we have a containing web url
            if (SOAPDataSourceUrls.ContainsKey("ListName") && !string.IsNullOrEmpty(containingUrl))
            {
                // see if we need to update view
                string listName = SOAPDataSourceUrls["ListName"].ToString();

                // get view url
                if (SOAPDataSourceUrls.ContainsKey("ViewUrl"))
                {
                    string viewUrl = SOAPDataSourceUrls["ViewUrl"].ToString();

                    // get view id of source view 
                    string sourceViewId = SOAPDataSourceUrls["SrcViewId"].ToString();

                    // get list, view, webs and site for view source
                    ReplicatorListEntity wpList = null;
                    SPView wpView = null;
                    ReplicatorWebEntity wpWeb = null;
                    ReplicatorSiteEntity wpSite = null;
                    try
                    {
                        // An empty view name makes the lookup find the view by its URL instead of
                        // by id.
                        getListAndViewForWp(containingUrl, Web, listName, string.Empty, viewUrl, ref wpSite, ref wpWeb, ref wpList, ref wpView, OperationHost);

                        // get the guid of the view we need
                        string viewId = wpView.ID.ToString("B").ToUpper();
                        viewId = viewId.Replace("{", "");
                        viewId = viewId.Replace("}", "");
                        // The XSL holds view ids with each dash written as "_x002d_". For example,
                        // "AB-CD" becomes "AB_x002D_CD" after upper-casing, so the source id must
                        // be encoded the same way to be found.
                        string srcViewId = viewId.ToUpper().Replace("-", GUID_SEP);

                        // set source view id
                        sourceViewId = sourceViewId.ToUpper().Replace("-", GUID_SEP);

                        // replace in xsl
                        DataSourceString = DataSourceString.Replace(sourceViewId, srcViewId);
                    }
                    catch
                    {
                        // do nothing
                    }
                }
            }
        }

        /// <summary>
        /// Helper method to get sharepoint:SOAPDataSource
        /// </summary>
        /// <param name="DataSourceString">string of datasource</param>
        /// <returns>string of "sharepoint:SOAPDataSource"</returns>
        private string getSOAPConnectionInfo(string DataSourceString)
        {
            // get soap sources string
            string soapSourceString = string.Empty;
            if (!string.IsNullOrEmpty(DataSourceString))
            {
                // get indexes
                int startIndex = DataSourceString.IndexOf(SOAP_START, StringComparison.OrdinalIgnoreCase);
                int endIndex = DataSourceString.IndexOf(SOAP_END, StringComparison.OrdinalIgnoreCase);

                // get list xml
                if (startIndex > -1 && endIndex > -1)
                {
                    // get source
                    soapSourceString = DataSourceString.Substring(startIndex, endIndex - startIndex + SOAP_END.Length);
                }
            }

            return soapSourceString;
        }

        /// <summary>
        /// Helper method to gather SOAP URLs to process
        /// </summary>
        /// <param name="Web">source web</param>
        /// <param name="DataSourceString">datasource</param>
        /// <param name="OperationHost">operation host</param>
        /// <returns>hashtable of soap info</returns>
        private Hashtable parseDataSourceForSoapUrls(ReplicatorWebEntity Web, string DataSourceString, IEntityOperationHost OperationHost)
        {
            // hashtable
            Hashtable returnList = new Hashtable();

            // xml
            XmlNamespaceManager nsmgr = null;

            // view name
            string viewName = string.Empty;

            // list name
            string listName = string.Empty;
            string id = string.Empty;

            // connection info
            string webUrl = string.Empty;
            string viewUrl = string.Empty;
            string srcViewId = string.Empty;
            string wsdlPath = string.Empty;

            try
            {
                // must have a data source
                if (!string.IsNullOrEmpty(DataSourceString))
                {
                    // get soap string
                    string soapInfo = getSOAPConnectionInfo(DataSourceString);

                    // must have soap info
                    if (!string.IsNullOrEmpty(soapInfo))
                    {
                        // get reader
                        using (XmlReader reader = getSOAPDataReader(soapInfo, ref nsmgr))
                        {
                            // read xml
                            while (reader.Read())
                            {
                                // check node type
                                switch (reader.NodeType)
                                {
                                    // check if it is an element and has attributes
                                    case XmlNodeType.Element:

                                        // cache specific things we are looking for
                                        switch (reader.Name)
                                        {
                                            // A viewName or listName element's value is its text
                                            // child, so the reader steps one node forward to read
                                            // it.
                                            case ATTRIB_VIEW_NAME:

                                                // view name
                                                reader.Read();
                                                viewName = reader.Value;
                                                break;

                                            case ATTRIB_LIST_NAME:

                                                // list name
                                                reader.Read();
                                                listName = reader.Value;
                                                break;
                                        }

                                        // now look for sharepoint urls
                                        if (reader.HasAttributes)
                                        {
                                            // check for select url attribute
                                            reader.MoveToAttribute(SELECT_URL);

                                            // check if valid
                                            if (reader.Name == SELECT_URL)
                                            {
                                                // loop through the attributes that can contain sharepoint urls
                                                foreach (string key in DATA_VIEW_SOAP_FIELDS)
                                                {
                                                    // url
                                                    string containingUrl = string.Empty;

                                                    // go back to element
                                                    reader.MoveToElement();

                                                    // move to attribute
                                                    reader.MoveToAttribute(key);

                                                    // check if not null
                                                    if (reader.Value != null)
                                                    {
                                                        // create sp url entity
                                                        SPUrlEntity spUrlEntity = new SPUrlEntity();

                                                        // set it's url to the url of the source farm
                                                        spUrlEntity.ParentEntity = Web;
                                                        spUrlEntity.SetUrl(reader.Value);

                                                        // add attribute name
                                                        returnList.Add(key, spUrlEntity);

                                                        // check if we need to cache wsdl
                                                        if (reader.Name == WSDL_PATH)
                                                        {
                                                            wsdlPath = reader.Value;
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        break;
                                }
                            }
                        }
                    }
                }

                // attempt to get view and list
                if (!string.IsNullOrEmpty(listName) && !string.IsNullOrEmpty(viewName))
                {
                    // get list, view by name
                    ReplicatorListEntity wpList = null;
                    SPView wpView = null;
                    ReplicatorWebEntity wpWeb = null;
                    ReplicatorSiteEntity wpSite = null;
                    try
                    {
                        // The WSDL path locates the owning web, and the view is looked up by its
                        // encoded GUID name.
                        getListAndViewForWp(wsdlPath, Web, listName, viewName, string.Empty, ref wpSite, ref wpWeb, ref wpList, ref wpView, OperationHost);

                        // add values
                        if (wpList != null && wpList.GetSPList() != null)
                        {
                            // These three keys are read back by setDataSourceSoapUrls at the
                            // destination to remap the view id.
                            returnList.Add("ListName", wpList.Title);

                            if(wpView != null)
                            {
                                returnList.Add("ViewUrl", wpView.Url);
                                // The view id is stored as a Guid object, not as a string.
                                returnList.Add("SrcViewId", wpView.ID);
                            }
                        }
                    }
                    catch {
                        // do nothing we should have to link it some how
                    }
                }
            }
            catch
            {
                // keep going
            }

            // An entry is returned even when partial. Any failure keeps whatever was collected
            // before it.
            return returnList;

        }

        /// <summary>
        /// Helper to get list and view
        /// </summary>
        /// <param name="webUrl">url of web</param>
        /// <param name="Web">web to copy list over to</param>
        /// <param name="listName">list name</param>
        /// <param name="viewName">view name</param>
        /// <param name="viewUrl">view url</param>
        /// <param name="wpSite">site entity</param>
        /// <param name="wpWeb">web connection including list entity root web</param>
        /// <param name="wpList">list entity</param>
        /// <param name="wpView">view entity</param>
        private void getListAndViewForWp(string webUrl, ReplicatorWebEntity Web, string listName, string viewName, string viewUrl, ref ReplicatorSiteEntity wpSite, ref ReplicatorWebEntity wpWeb, ref ReplicatorListEntity wpList, ref SPView wpView, IEntityOperationHost OperationHost)
        {
            // fix our web id..i.e. _vti_bin on WSDL stuffs
            if (webUrl.Contains(WSDL_SEP))
            {
                // A WSDL path carries "/_vti_bin/…" after the web URL. Cutting there leaves the
                // URL of the web that owns the service.
                int wsdlIndex = webUrl.IndexOf(WSDL_SEP, StringComparison.OrdinalIgnoreCase);
                webUrl = webUrl.Substring(0, wsdlIndex);
            }

            // get the web and root web
            wpSite = (ReplicatorSiteEntity)OperationHost.Connection.FetchEntityByURL(null, webUrl, LogicalContainerType.WebSite, false);
            // The site-relative part of the web URL is what OpenWeb expects.
            string webRelativeUrl = webUrl.Replace(wpSite.Url, "");
            if (wpSite != null)
            {
                // get web connection info
                wpWeb = new ReplicatorWebEntity();
                wpWeb.SetSPWeb(wpSite, wpSite.GetSPSite().OpenWeb(webRelativeUrl));

                // get list
                string wpListName = listName;
                Guid listGuid = Guid.Empty;
                if (wpWeb != null)
                {
                    // Up to five attempts. Each one refreshes the web so a freshly created list
                    // can be seen. The check for 4 is the last index under MAX_RETRY_COUNT, so the
                    // two must change together.
                    for (int i = 0; i < MAX_RETRY_COUNT; i++)
                    {
                        // set web to not using cache
                        wpWeb.Refresh();

                        // check for list guid, if so, we need to convert to proper format
                        if (listName.Contains(GUID_SEP))
                        {
                            // set proper id
                            wpListName = wpListName.Replace(GUID_SEP, "-");

                            // set list guid
                            listGuid = new Guid(wpListName);

                            // try to set list
                            try
                            {
                                // look for list
                                wpList = new ReplicatorListEntity();
                                wpList.SetSPList(wpWeb, wpWeb.GetSPWeb().Lists[listGuid]);
                            }
                            catch
                            {
                                // check if this was the last try
                                if (i == 4)
                                    throw;

                                // retry
                                continue;
                            }

                            // break out of loop
                            break;
                        }

                        // try to set list or find list
                        try
                        {
                            // look for list
                            wpList = new ReplicatorListEntity();
                            // Plain names are looked up by title, with the same retry and rethrow
                            // on the last attempt.
                            wpList.SetSPList(wpWeb, wpWeb.GetSPWeb().Lists[listName]);
                        }
                        catch
                        {
                            // check if this was the last try
                            if (i == 4)
                                throw;

                            // retry
                            continue;
                        }

                        // break out of loop
                        break;
                    }

                    // set it
                    if (wpList != null)
                    {
                        // set name
                        listName = wpList.Title;

                        // get list 
                        if (wpList != null && wpList.GetSPList() != null)
                        {

                            // check if we need to get view
                            if (!string.IsNullOrEmpty(viewName))
                            {
                                // fix guid
                                viewName = viewName.Replace(GUID_SEP, "-");

                                // convert guid
                                Guid viewGuid = new Guid(viewName);

                                // now get view
                                wpView = wpList.GetViews()[viewGuid];

                            }
                            else if (!string.IsNullOrEmpty(viewUrl))
                            {
                                // now get view
                                wpView = wpList.FindExistingView(viewUrl);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Helper method to set our parameter bindings
        /// </summary>
        /// <param name="Web">web for datasource</param>
        /// <param name="paramBindingList">hashtable for parameter bindings</param>
        /// <param name="parameterBindingsXML">xml document containing parameter bindings</param>
        /// <param name="XPath">xml path</param>
        /// <param name="AttributeName">attribute to get data from</param>
        /// <param name="Seperator">seperator to split multi-valued parameters like ";"</param>
        private void packageParameterBinding(ReplicatorWebEntity Web, Hashtable paramBindingList, XmlDocument parameterBindingsXML, string XPath, string AttributeName, string Seperator)
        {
            // set from src XML
            XmlNode paramBindingVal = parameterBindingsXML.SelectSingleNode(XPath);
            if (paramBindingVal != null)
            {
                // holds the default value
                string paramBindVal = string.Empty;

                // attempt to get default attribute
                XmlAttribute paramBindingDefVal = paramBindingVal.Attributes[AttributeName];
                if (paramBindingDefVal != null)
                {
                    // set the binding value
                    paramBindVal = paramBindingDefVal.Value;

                    // if we need to look for a multi-valued item
                    if (!string.IsNullOrEmpty(Seperator))
                    {
                        // split it up...for example urls delimited by ";" or scopes delimited by ";"
                        string[] splitVals = paramBindVal.Split(Seperator.ToCharArray());

                        // array of valid kpi web objects
                        ArrayList kpiWebs = new ArrayList();

                        // get each value
                        if (splitVals.Length != 0)
                        {
                            foreach (string kpiUrl in splitVals)
                            {
                                // must have a value
                                if (!string.IsNullOrEmpty(kpiUrl))
                                {
                                    // get the kpi sp url entity
                                    SPUrlEntity kpiSPUrl = new SPUrlEntity();

                                    // set it's url to the url of the source farm
                                    kpiSPUrl.ParentEntity = Web;
                                    kpiSPUrl.SetUrl(kpiUrl);

                                    // all good add to list
                                    kpiWebs.Add(kpiSPUrl);
                                }
                            }
                        }
                        else
                        {
                            // this is a weird case should have a sep but may not have one if no urls match
                            SPUrlEntity kpiSPUrl = new SPUrlEntity();

                            // set it's url to the url of the source farm
                            kpiSPUrl.ParentEntity = Web;
                            kpiSPUrl.SetUrl(paramBindVal);

                            // all good add to list
                            kpiWebs.Add(kpiSPUrl);

                        }

                        // add to the binding list
                        paramBindingList.Add(paramBindingVal.Attributes["Name"].Value, kpiWebs);

                    }
                    else
                    {
                        // no sep, get url of this entity
                        SPUrlEntity spUrlEntity = new SPUrlEntity();

                        // set it's url to the url of the source farm
                        spUrlEntity.ParentEntity = Web;
                        spUrlEntity.SetUrl(paramBindVal);

                        // add to the binding list
                        paramBindingList.Add(paramBindingVal.Attributes["Name"].Value, spUrlEntity);
                    }

                }

            }

        }

        /// <summary>
        /// Update our package bindings
        /// </summary>
        /// <param name="Web">web</param>
        /// <param name="paramBindingList">param bindings</param>
        /// <param name="parameterBindingsXML">param bindings xml</param>
        /// <param name="AttributeName">attribute</param>
        private void updatePackageParameterBinding(ReplicatorWebEntity Web, Hashtable paramBindingList, XmlDocument parameterBindingsXML, string AttributeName)
        {
            // must have a parameter entry
            if (paramBindingList != null && paramBindingList.Count > 0)
            {
                // check for param updated
                foreach (DictionaryEntry ent in paramBindingList)
                {
                    // get name
                    string paramName = ent.Key.ToString();

                    // get value
                    string paramVal = string.Empty;

                    // get xml parameter
                    string xPath = "./ParameterBindings/ParameterBinding[@Name= '" + paramName + "']";

                    // get node
                    XmlNode paramNode = parameterBindingsXML.SelectSingleNode(xPath);

                    // check if not null and value exists
                    SPUrlEntity spUrlEntity;
                    if (ent.Value is ArrayList)
                    {
                        // get array list
                        ArrayList vals = (ArrayList)ent.Value;

                        // process each
                        foreach (SPUrlEntity spUrl in vals)
                        {
                            // set it's url to the url of the source farm
                            spUrl.ParentEntity = Web;
                            spUrl.UpdateUrl();

                            // add to param value
                            paramVal = paramVal + spUrl.ContextUrl + ";";
                        }
                    }
                    else
                    {
                        // get url of this entity
                        spUrlEntity = (SPUrlEntity)ent.Value;

                        // set it's url to the url of the source farm
                        spUrlEntity.ParentEntity = Web;
                        spUrlEntity.UpdateUrl();

                        // regular url
                        paramVal = spUrlEntity.ContextUrl;
                    }

                    // Only an existing DefaultValue attribute is overwritten, and an empty rebuilt
                    // value leaves the binding unchanged.
                    if (paramNode != null && !string.IsNullOrEmpty(paramVal))
                    {
                        // change the binding
                        XmlNode paramBindingDetNode = paramNode.Attributes["DefaultValue"];
                        if (paramBindingDetNode != null)
                        {
                            paramBindingDetNode.Value = paramVal;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Track datasource and param binding list ids
        /// </summary>
        /// <param name="SharePointEvent">sp event</param>
        /// <param name="Web">web</param>
        /// <param name="OperationHost">operation host</param>
        /// <param name="spContainerFile">web part page</param>
        /// <param name="WebPartPropertyBag">web part props</param>
        /// <param name="CustomWebPartPropertyBag">webpart custom bag</param>
        /// <param name="WebPart">actual web part</param>
        public void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {
            // The cast throws for any part that is not a DataFormWebPart.
            DataFormWebPart dataFormWP = (DataFormWebPart)WebPart;
            {
                // list name
                string listName = string.Empty;
                string datasourceString = string.Empty;
                string listId = string.Empty;
                string paramBindings = string.Empty;
                string xsl = string.Empty;
                string listNameParameters = string.Empty;

                // hashtable defs
                Hashtable listIds = new Hashtable();
                Hashtable SOAPDataSourceUrls = new Hashtable();

                // sp url entity for webpart
                SPUrlEntity webUrlEntity = null;

                // attempt to start processing
                int defValIndex = 0;

                try
                {
                    // create a web url entity for wherever this page is...and process as normal
                    // in case we ever need to resolve relative urls
                    webUrlEntity = new SPUrlEntity();
                    // The page's web URL is captured so the destination can map source URLs to
                    // their destination form.
                    webUrlEntity.ParentEntity = Web;
                    webUrlEntity.SetUrl(Web.Url);

                    // get the list id
                    Guid lList = Guid.Empty;
                    if (!string.IsNullOrEmpty(dataFormWP.ListName))
                    {
                        // convert valid guids to list name                            
                        lList = new Guid(dataFormWP.ListName);
                        try
                        {
                            // get list if exists
                            if (lList != Guid.Empty)
                            {
                                // get sp list title for display name
                                ReplicatorListEntity refList = new ReplicatorListEntity();
                                // The title is resolved so the destination can look the list up by
                                // name, since its id will differ.
                                refList.SetSPList(Web, Web.GetSPWeb().Lists[lList]);
                                listName = refList.Title;

                            }
                        }
                        catch
                        {
                            // ignore list name translation, try using it as is, posible xslt or list title has changed
                        }
                    }

                    // Dataform web part has four properties we need to read: DataSources, ListName, ParameterBindings, Xsl and ListNameParameters
                    datasourceString = dataFormWP.DataSourcesString;

                    // get list name parameters
                    string listParams = dataFormWP.DataFields;

                    // convert list name parameters to list names
                    if (!string.IsNullOrEmpty(listParams))
                    {
                        string[] listIdParams = listParams.Split(';');
                    }

                    // parse data source to get soap based data sources (i.e. SelectUrl, InsertUrl, WsdlPath..etc)
                    if (!string.IsNullOrEmpty(datasourceString))
                    {
                        try
                        {
                            // This check is case-sensitive, unlike the extraction, which ignores
                            // case.
                            if (datasourceString.Contains(SOAP_START) && datasourceString.Contains(SOAP_END))
                            {
                                SOAPDataSourceUrls = parseDataSourceForSoapUrls(Web, datasourceString, OperationHost);

                                // add to property bag
                                CustomWebPartPropertyBag.Add("SOAPDataSourceUrls", SOAPDataSourceUrls);
                            }
                        }
                        catch
                        {
                            // do nothing
                        }
                    }

                    // parse data source for id's
                    if (!string.IsNullOrEmpty(datasourceString))
                    {
                        listIds = parseDataSourceForLists(Web, datasourceString);
                    }

                    // get bindings, xsl and list names
                    paramBindings = dataFormWP.ParameterBindings;
                    xsl = dataFormWP.Xsl;

                    // we need to get DefListGuid info....in the params bindings string
                    if (paramBindings != null && paramBindings.Length > 0)
                    {
                        // get the text
                        defValIndex = paramBindings.IndexOf("ListID", StringComparison.OrdinalIgnoreCase);

                        // get default value index
                        if (defValIndex > 0)
                        {
                            // get default val index
                            defValIndex = paramBindings.IndexOf("DefaultValue=", defValIndex, StringComparison.OrdinalIgnoreCase);
                            if (defValIndex > 0)
                            {
                                // replace
                                listId = paramBindings.Substring(defValIndex + 14, new Guid().ToString().Length + 2);

                                // get web part list name
                                Guid paramBindingListId = new Guid(listId);
                                // The list's title is kept so the destination can find its own
                                // list and swap the id.
                                listNameParameters = Web.GetSPWeb().Lists[paramBindingListId].Title;
                            }
                        }
                    }

                    // Parse paramBindings we want to track the url's as well

                    if (!string.IsNullOrEmpty(paramBindings))
                    {
                        // create xml documen
                        XmlDocument paramBindingsDoc = new XmlDocument();

                        // never resolve external resources
                        paramBindingsDoc.XmlResolver = null;

                        // create xml doc from string
                        string paramBindingsXmlStr = string.Empty;

                        // add xml doc version and namespaces so
                        // that we can process an xml document
                        paramBindingsXmlStr = "<ParameterBindings>" + (paramBindings + "</ParameterBindings>");

                        // load doc
                        paramBindingsDoc.LoadXml(paramBindingsXmlStr);

                        if (paramBindingsDoc != null)
                        {
                            // param binding list hashtable
                            Hashtable paramBindingList = new Hashtable();

                            // package page url
                            packageParameterBinding(Web, paramBindingList, paramBindingsDoc, "./ParameterBindings/ParameterBinding[@Name= 'PageUrl']", "DefaultValue", string.Empty);

                            // package kpi webs
                            packageParameterBinding(Web, paramBindingList, paramBindingsDoc, "./ParameterBindings/ParameterBinding[@Name= 'listUrls']", "DefaultValue", ";");

                            // package master/include kgb lists
                            packageParameterBinding(Web, paramBindingList, paramBindingsDoc, "./ParameterBindings/ParameterBinding[@Name= 'masterList']", "DefaultValue", string.Empty);
                            packageParameterBinding(Web, paramBindingList, paramBindingsDoc, "./ParameterBindings/ParameterBinding[@Name= 'includeList']", "DefaultValue", string.Empty);

                            // add to property bag
                            if (paramBindingList != null && paramBindingList.Count > 0)
                            {
                                // Added only when at least one binding was packaged. The
                                // destination checks for the key before using it.
                                CustomWebPartPropertyBag.Add("paramBindingList", paramBindingList);
                            }

                            // also parse query xml for xpaths that contain urls..i.e. This[@url="https://anotherdomain.example/search.aspx"]...
                            XmlNode querXmlNode = paramBindingsDoc.SelectSingleNode("./ParameterBindings/ParameterBinding[@Name= 'queryXml']");
                            if (querXmlNode != null)
                            {
                                //  sets our 'default value' to be processed
                                XmlAttribute queryXmlValNode = querXmlNode.Attributes["DefaultValue"];
                                if (queryXmlValNode != null)
                                {
                                    // get default value
                                    string queryXmlVal = queryXmlValNode.Value;

                                    // decode the default value
                                    string destVal = HttpUtility.HtmlDecode(queryXmlVal);
                                }
                            }
                        }
                    }

                    // set our params
                    CustomWebPartPropertyBag.Add("ListName", listName);
                    // All values go into the bag even when empty, so the destination can rely on
                    // the keys being present.
                    CustomWebPartPropertyBag.Add("ListNameParameters", listNameParameters);
                    CustomWebPartPropertyBag.Add("DataSourceString", datasourceString);
                    CustomWebPartPropertyBag.Add("ListId", listId);
                    CustomWebPartPropertyBag.Add("ParameterBindings", paramBindings);
                    CustomWebPartPropertyBag.Add("XSL", xsl);
                    CustomWebPartPropertyBag.Add("ListIds", listIds);
                    CustomWebPartPropertyBag.Add("WebURL", webUrlEntity);
                    CustomWebPartPropertyBag.Add("WebURL", webUrlEntity);
                }

                catch
                {
                    // do nothing..continue on
                }
            }
        }

        /// <summary>
        /// Helper method to process and url and return result
        /// </summary>
        /// <param name="DestWeb">dest web</param>
        /// <param name="altUrl">alt urls</param>
        /// <param name="UrlZoneIndex">index of zone</param>
        /// <param name="returnString">string to change</param>
        private bool processURL(ReplicatorWebEntity DestWeb, DictionaryEntry altUrl, int UrlZoneIndex, ref string returnString)
        {
            // set zone enum
            SPUrlZone urlZoneType = (SPUrlZone)altUrl.Key;

            // trim off last /
            string srcAltUrl = altUrl.Value.ToString();
            if (srcAltUrl.EndsWith("/"))
                srcAltUrl = srcAltUrl.Substring(0, srcAltUrl.Length - 1);

            // copy & fix src url
            string fixSrcAltUrl = srcAltUrl;

            // get dest alt url
            string destAltUrl = string.Empty;
            string fixDestAltUrl = string.Empty;

            // contains alt
            bool containsAltredUrl = false;

            // fix any xml encodes we have to the url
            fixSrcAltUrl = fixSrcAltUrl.Replace("/", "_x002F_");

            // check if piece of string has one
            if (returnString.ToUpper().Contains(srcAltUrl.ToUpper()))
            {
                containsAltredUrl = true;
            }
            else if (returnString.ToUpper().Contains(fixSrcAltUrl.ToUpper()))
            {
                containsAltredUrl = true;
            }

            // check if we need to get the new alt url value for the cur url
            if (containsAltredUrl)
            {
                // get dest alt url
                SPAlternateUrlCollection destAltUrlCol = DestWeb.GetSPWeb().Site.WebApplication.AlternateUrls;
                int urlZoneIndex = 0;
                foreach (SPAlternateUrl altSrcUrl in destAltUrlCol)
                {
                    // get url type
                    SPUrlZone destAltUrlType = altSrcUrl.UrlZone;

                    // compare url zone with this one
                    if (destAltUrlType == urlZoneType)
                    {
                        // get dest val alt
                        destAltUrl = altSrcUrl.Uri.ToString();

                        // timr off last slash
                        if (destAltUrl.EndsWith("/"))
                            destAltUrl = destAltUrl.Substring(0, destAltUrl.Length - 1);

                        // cache url type if we don't have one
                        if (UrlZoneIndex <= 1)
                            break;

                        // check for index
                        urlZoneIndex++;
                        // If fewer matches exist than the requested index, the last match in the
                        // zone is kept, because destAltUrl is overwritten on every match.
                        if (UrlZoneIndex == urlZoneIndex)
                        {
                            break;
                        }
                    }
                }

                // get fixSrcAltUrl
                if (!string.IsNullOrEmpty(destAltUrl))
                {
                    // fix any xml encodes we have to the url
                    fixDestAltUrl = destAltUrl.Replace("/", "_x002F_");

                    // replace directly in string
                    returnString = returnString.Replace(fixSrcAltUrl, fixDestAltUrl);
                    returnString = returnString.Replace(srcAltUrl, destAltUrl);
                }
            }

            // Returns true when the source alternate URL occurred in either form, whether or not a
            // destination value was found.
            return containsAltredUrl;
        }

        /// <summary>
        /// Helper method to fix all urls from source values in param bindings and data source to destination values
        /// </summary>
        /// <param name="DestWeb">dest web</param>
        /// <param name="DestWebUrlEntity">dest web url entity</param>
        /// <param name="returnString">thing we want to fix for returning</param>
        private void fixAllUrls(ReplicatorWebEntity DestWeb, SPUrlEntity DestWebUrlEntity, ref string returnString)
        {
            // user has attempted to modify
            // we need to check for instances of the src alternate url
            // and replace these with the corresponding dest alternate url.
            // an alternate url is application dependant and has not default value.
            // the alternate url dictionary is keyed with zone and val is uri
            bool containsAltredUrl = false;

            // process urls
            if (DestWebUrlEntity != null && !string.IsNullOrEmpty(returnString))
            {
                // The listing takes priority over AlternateUrls whenever it is not null, even if
                // it is empty.
                if (DestWebUrlEntity.AlternateUrlListing != null)
                {
                    foreach (KeyValuePair<SPUrlZone, string> altUrl in DestWebUrlEntity.AlternateUrlListing)
                    {
                        // Only the first alternate URL found in the string is rewritten; the loop
                        // stops as soon as processURL reports a hit.
                        containsAltredUrl = processURL(DestWeb, new DictionaryEntry(altUrl.Key, altUrl.Value), DestWebUrlEntity.UrlZoneIndex, ref returnString);

                        // break if we have one that is match
                        if (containsAltredUrl)
                            break;
                    }
                }
                else if (DestWebUrlEntity.AlternateUrls != null)
                {
                    foreach (DictionaryEntry altUrl in DestWebUrlEntity.AlternateUrls)
                    {
                        // Without a listing, the plain alternate URL table is used, and the zone
                        // index is forced to 0, so the first match in each zone is taken.
                        containsAltredUrl = processURL(DestWeb, altUrl, 0, ref returnString);

                        // break if we have one that is match
                        if (containsAltredUrl)
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Sets source lists we track from the package to the actual destination guid in the dataform web part
        /// </summary>
        /// <param name="RepEvent">repl event</param>
        /// <param name="Web">web</param>
        /// <param name="OperationHost">operation host</param>
        /// <param name="spContainerFile">web part page</param>
        /// <param name="WebPartPropertyBag">webpart prop</param>
        /// <param name="CustomWebPartPropertyBag">webpart custom</param>
        /// <param name="WebPart">webpart</param>
        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            DataFormWebPart dataFormWP = (DataFormWebPart)WebPart;
            {
                // list name
                string listName = string.Empty;
                string datasourceString = string.Empty;
                string listId = string.Empty;
                string paramBindings = string.Empty;
                string xsl = string.Empty;
                string listNameParameters = string.Empty;

                // list params hashtable defs
                Hashtable listIds = null;

                // alt url type
                SPUrlEntity destOrgWebUrlEntity = null;
                string destOrgWebUrlEntityWebUrl = string.Empty;

                // fix url helper method
                if (CustomWebPartPropertyBag.Contains("WebURL") && CustomWebPartPropertyBag["WebURL"] != null)
                {
                    // get orginal
                    destOrgWebUrlEntity = (SPUrlEntity)CustomWebPartPropertyBag["WebURL"];

                    // update to get current value of the entity since it may have changed
                    destOrgWebUrlEntity.ParentEntity = Web;
                    // UpdateUrl recomputes ContextUrl against the destination web. The trailing
                    // slash is removed so that concatenating a quote matches the stored form.
                    destOrgWebUrlEntity.UpdateUrl();
                    destOrgWebUrlEntityWebUrl = destOrgWebUrlEntity.ContextUrl;

                    // trim off last /
                    if (destOrgWebUrlEntityWebUrl.EndsWith("/"))
                        destOrgWebUrlEntityWebUrl = destOrgWebUrlEntityWebUrl.Substring(0, destOrgWebUrlEntityWebUrl.Length - 1);
                }

                // get dest info
                if (CustomWebPartPropertyBag.Contains("ListName"))
                {
                    listName = (string)CustomWebPartPropertyBag["ListName"];
                }

                if (CustomWebPartPropertyBag.Contains("DataSourceString") && CustomWebPartPropertyBag["DataSourceString"] != null)
                {
                    datasourceString = (string)CustomWebPartPropertyBag["DataSourceString"];

                    // soap sources
                    if (CustomWebPartPropertyBag.Contains("SOAPDataSourceUrls"))
                    {
                        // get link entitlies
                        Hashtable SOAPDataSourceUrls = (Hashtable)CustomWebPartPropertyBag["SOAPDataSourceUrls"];
                        if (SOAPDataSourceUrls.Count > 0)
                        {
                            // set urls for soap sources
                            setDataSourceSoapUrls(Web, ref datasourceString, SOAPDataSourceUrls, OperationHost);

                            // set back in the data form
                            dataFormWP.DataSourcesString = datasourceString;
                        }
                    }
                }

                // fix
                if (!string.IsNullOrEmpty(destOrgWebUrlEntityWebUrl))
                {
                    // fix data source
                    string dsrcStr = datasourceString;
                    // Only a source web URL immediately followed by a quote is swapped, which
                    // limits the replace to whole attribute values. The alternate-URL scan runs
                    // only when this direct swap changed nothing.
                    datasourceString = datasourceString.Replace(destOrgWebUrlEntity.Url + "\"", destOrgWebUrlEntityWebUrl + "\"");

                    // no changes made, fix urls
                    if (datasourceString == dsrcStr)
                    {
                        fixAllUrls(Web, destOrgWebUrlEntity, ref datasourceString);
                    }

                    // set back in the data form
                    dataFormWP.DataSourcesString = datasourceString;
                }

                if (CustomWebPartPropertyBag.Contains("ListId") && CustomWebPartPropertyBag["ListId"] != null)
                {
                    listId = (string)CustomWebPartPropertyBag["ListId"];
                }

                if (CustomWebPartPropertyBag.Contains("ListIds") && CustomWebPartPropertyBag["ListIds"] != null)
                {
                    listIds = (Hashtable)CustomWebPartPropertyBag["ListIds"];
                }

                if (CustomWebPartPropertyBag.Contains("ParameterBindings"))
                {
                    if (CustomWebPartPropertyBag["ParameterBindings"] != null)
                    {
                        paramBindings = (string)CustomWebPartPropertyBag["ParameterBindings"];
                    }

                    // The stored bindings are written back before URL fixing, so the part still
                    // has the source bindings if fixing is skipped for lack of a destination web
                    // URL.
                    dataFormWP.ParameterBindings = paramBindings;
                }

                // fix
                if (!string.IsNullOrEmpty(destOrgWebUrlEntityWebUrl))
                {
                    // fix parameter bindings
                    string prdbintStr = paramBindings;
                    // Same rule as for the data source: a direct swap of quote-terminated URLs
                    // first, and the alternate-URL scan only as a fallback.
                    paramBindings = paramBindings.Replace(destOrgWebUrlEntity.Url + "\"", destOrgWebUrlEntityWebUrl + "\"");

                    // no changes made, fix urls
                    if (paramBindings == prdbintStr)
                    {
                        fixAllUrls(Web, destOrgWebUrlEntity, ref paramBindings);
                    }

                    // set back in the data form
                    dataFormWP.ParameterBindings = paramBindings;
                }

                if (CustomWebPartPropertyBag.Contains("XSL") && CustomWebPartPropertyBag["XSL"] != null)
                {
                    xsl = (string)CustomWebPartPropertyBag["XSL"];
                }

                // fix
                if (!string.IsNullOrEmpty(destOrgWebUrlEntityWebUrl))
                {
                    // fix xsl
                    string xslStr = xsl;
                    // The XSL is fixed in a local copy only. The part's own Xsl property is
                    // updated further down, and only when list parameters are present.
                    xsl = xsl.Replace(destOrgWebUrlEntity.Url + "\"", destOrgWebUrlEntityWebUrl + "\"");

                    // no changes made, fix urls
                    if (xsl == xslStr)
                    {
                        fixAllUrls(Web, destOrgWebUrlEntity, ref xsl);
                    }
                }

                if (CustomWebPartPropertyBag.Contains("ListNameParameters") && CustomWebPartPropertyBag["ListNameParameters"] != null)
                {
                    listNameParameters = (string)CustomWebPartPropertyBag["ListNameParameters"];
                }

                if (!string.IsNullOrEmpty(destOrgWebUrlEntityWebUrl))
                {
                    // fix params
                    string listNamesStr = listNameParameters;
                    // The list name parameter is a list title and is later used for a lookup by
                    // title, so a URL rewrite only matters if the title holds URL text.
                    listNameParameters = listNameParameters.Replace(destOrgWebUrlEntity.Url + "\"", destOrgWebUrlEntityWebUrl + "\"");
                    if (listNameParameters == listNamesStr)
                    {
                        // no changes made, fix urls
                        fixAllUrls(Web, destOrgWebUrlEntity, ref listNameParameters);
                    }
                }

                // set list name
                if (!string.IsNullOrEmpty(listName))
                {

                    // set the list name
                    SPList list = Web.GetSPWeb().Lists[listName];

                    // get data web part id
                    dataFormWP.ListName = list.ID.ToString("B").ToUpper();
                }

                // get the list id parameters
                if (!string.IsNullOrEmpty(listNameParameters) && !string.IsNullOrEmpty(listNameParameters))
                {
                    // replace instances of the original parameter binding with the new id
                    SPList listParam = Web.GetSPWeb().Lists[listNameParameters];
                    // The braced upper-case form matches how the source id was cut out of the
                    // bindings, which includes the braces, so the plain Replace can find it.
                    string wpNewParamBindingListId = listParam.ID.ToString("B").ToUpper();
                    if (!string.IsNullOrEmpty(listId))
                    {
                        // These replaces start from the local strings, so they overwrite any
                        // earlier assignment of the part's DataSourcesString and ParameterBindings
                        // in this method.
                        dataFormWP.DataSourcesString = datasourceString.Replace(listId, wpNewParamBindingListId);
                        dataFormWP.ParameterBindings = paramBindings.Replace(listId, wpNewParamBindingListId);

                        // replace other lists if we have them
                        if (listIds != null)
                        {
                            foreach(DictionaryEntry ent in listIds)
                            {
                                // get src guid
                                string srcGuid =  ent.Key.ToString().ToUpper();
                                
                                // get dest guid if it exists
                                if(ent.Value != null && ent.Value is ReplicatorListEntity)
                                {
                                    ReplicatorListEntity listObj = (ReplicatorListEntity)ent.Value;
                                    if (listObj != null)
                                    {
                                        ReplicatorListEntity destEnt = null;

                                        // get list
                                        try
                                        {
                                            destEnt = new ReplicatorListEntity();
                                            // The destination list is matched by the source list's
                                            // title, not by id. A list missing at the destination
                                            // throws, and that entry is skipped.
                                            destEnt.SetSPList(Web, Web.GetSPWeb().Lists[listObj.Title]);

                                            // get id
                                            if (destEnt != null && destEnt.GetSPList() != null)
                                            {
                                                // set new guid
                                                string destGuid = string.Empty;
                                                destGuid = destEnt.EntityId.ToString().ToUpper();

                                                // replace
                                                if (!string.IsNullOrEmpty(destGuid))
                                                {
                                                    // Each extra source list id is replaced in both the
                                                    // data source and the bindings. The replace is
                                                    // case-sensitive, so only upper-case occurrences
                                                    // change.
                                                    dataFormWP.DataSourcesString = dataFormWP.DataSourcesString.Replace(srcGuid.ToUpper(), destGuid.ToUpper());
                                                    dataFormWP.ParameterBindings = dataFormWP.ParameterBindings.Replace(srcGuid.ToUpper(), destGuid.ToUpper());
                                                }
                                            }
                                        }
                                        catch { 
                                            // do nothing we should fail'ish...!
                                            // could be possible that we have a wsdl that references another
                                            // webpart page that we have not copied yet...
                                        }
                                    }
                                }
                            }
                        }

                        // process XSLT
                        if (dataFormWP.Xsl != null)
                        {
                            // The XSL receives the same braced id swap as the data source and the
                            // bindings.
                            dataFormWP.Xsl = dataFormWP.Xsl.Replace(listId, wpNewParamBindingListId);

                            // fix xsl references
                            if (!string.IsNullOrEmpty(destOrgWebUrlEntityWebUrl))
                            {
                                string dwpXsl = dataFormWP.Xsl;
                                string dwpXslTmp = dataFormWP.Xsl;
                                // URL fixing works on a temporary copy; the comparison below is
                                // against the unchanged Xsl, so the alternate-URL scan always runs
                                // here.
                                dwpXslTmp = dwpXslTmp.Replace(destOrgWebUrlEntity.Url, destOrgWebUrlEntityWebUrl);

                                // no changes made, fix urls
                                if (dataFormWP.Xsl == dwpXsl)
                                {
                                    fixAllUrls(Web, destOrgWebUrlEntity, ref dwpXslTmp);
                                }
                                // The temporary copy, with both the direct swap and any
                                // alternate-URL changes, becomes the final XSL.
                                dataFormWP.Xsl = dwpXslTmp;
                            }
                        }
                    }
                }


                // resolve parameter bindings
                if (!string.IsNullOrEmpty(dataFormWP.ParameterBindings) && CustomWebPartPropertyBag.ContainsKey("paramBindingList"))
                {
                    // list params hashtable defs
                    Hashtable paramBindingList = (Hashtable)CustomWebPartPropertyBag["paramBindingList"];

                    // create xml documen
                    XmlDocument paramBindingsDoc = new XmlDocument();

                    // never resolve external resources
                    paramBindingsDoc.XmlResolver = null;

                    // create xml doc from string
                    string paramBindingsXmlStr = string.Empty;

                    // add xml doc version and namespaces so
                    // that we can process an xml document
                    paramBindingsXmlStr = "<ParameterBindings>" + (dataFormWP.ParameterBindings + "</ParameterBindings>");

                    // load doc
                    paramBindingsDoc.LoadXml(paramBindingsXmlStr);

                    if (paramBindingsDoc != null)
                    {
                        // update param bindings
                        updatePackageParameterBinding(Web, paramBindingList, paramBindingsDoc, "DefaultValue");

                        // check for query xml with urls..look for any instance of the destOrguWebUrlEntity and replace
                        string destVal = string.Empty;
                        XmlNode querXmlNode = paramBindingsDoc.SelectSingleNode("./ParameterBindings/ParameterBinding[@Name= 'queryXml']");
                        if (querXmlNode != null)
                        {
                            // get default value
                            XmlAttribute queryXmlValNode = querXmlNode.Attributes["DefaultValue"];
                            if (queryXmlValNode != null)
                            {
                                // get default value
                                string queryXmlVal = queryXmlValNode.Value;
                                if (!string.IsNullOrEmpty(queryXmlVal))
                                {
                                    // get server names from web content source
                                    destVal = resolveServerNames(destOrgWebUrlEntity, queryXmlVal);

                                    // set val
                                    queryXmlValNode.Value = destVal;
                                }
                            }
                        }

                        // post generate parameter bindings
                        string newParamBinding = paramBindingsDoc.OuterXml;
                        // Removes the wrapper added before loading, leaving the sibling binding
                        // elements as the part expects them.
                        newParamBinding = newParamBinding.Replace("<ParameterBindings>", "");
                        newParamBinding = newParamBinding.Replace("</ParameterBindings>", "");

                        // set back
                        dataFormWP.ParameterBindings = newParamBinding;
                    }
                }

                // resolve datasource strings
                string dataSourceVal = dataFormWP.DataSourcesString;
                if (!string.IsNullOrEmpty(dataSourceVal))
                {
                    // get server names from destination web
                    dataSourceVal = resolveServerNames(destOrgWebUrlEntity, dataFormWP.DataSourcesString);

                    // set back
                    dataFormWP.DataSourcesString = dataSourceVal;
                }
            }


        }

        /// <summary>
        /// Resolve server names from src to dest...mostly needed for wsdl's and datasource locations
        /// </summary>
        /// <param name="DestWebUrlEntity">url entity</param>
        /// <param name="ValuesToResolve">values that might need resolving</param>
        /// <returns>fixed values</returns>
        private string resolveServerNames(SPUrlEntity DestWebUrlEntity, string ValuesToResolve)
        {
            // copy
            string resolvedServerNames = ValuesToResolve;

            // get the source and destination server names
            if (DestWebUrlEntity != null)
            {
                // SourceRootWebUrl must contain a scheme separator after index 0; otherwise the
                // value is returned unchanged.
                string srcServName = DestWebUrlEntity.SourceRootWebUrl;
                int defValIndex = -1;
                defValIndex = srcServName.IndexOf("//");
                if (defValIndex > 0)
                {
                    srcServName = srcServName.Substring(defValIndex + 2, srcServName.Length - 2 - defValIndex);
                    string destServName = DestWebUrlEntity.RootWebUrl;
                    defValIndex = -1;
                    defValIndex = destServName.IndexOf("//");
                    if (defValIndex > 0)
                    {
                        // The destination root is cut the same way, so both names keep or drop a
                        // trailing slash alike before the plain text replace.
                        destServName = destServName.Substring(defValIndex + 2, destServName.Length - 2 - defValIndex);

                        // set destination back on query string
                        resolvedServerNames = ValuesToResolve.Replace(srcServName, destServName);
                    }
                }
            }

            return resolvedServerNames;
        }

        /// <summary>
        /// Post save web part
        /// </summary>
        /// <param name="RepEvent">repl event</param>
        /// <param name="Web">web</param>
        /// <param name="OperationHost">operation engine</param>
        /// <param name="spContainerFile">web file of wp page</param>
        /// <param name="WebPartPropertyBag">web part bag</param>
        /// <param name="CustomWebPartPropertyBag">web part custom bag</param>
        /// <param name="WebPart">webpart</param>
        public bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            // require checkin
            bool requireCheckin = false;

            // Always false, so no check-in is requested after saving.
            return requireCheckin;
        }
    }
}
