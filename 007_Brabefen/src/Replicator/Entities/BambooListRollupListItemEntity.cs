using System;
using System.Collections;
using System.Xml;

using Brabefen.Entities;
using Brabefen.Replicator.Entities;

namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// List Item for List Rollup List
    /// </summary>
    [Serializable]
    public class BambooListRollupListItemEntity : ReplicatorListItemEntity
    {
        #region Constants

        public const string ENTITY_ELEMENT_NAME = "BambooListRollupListItemEntity";

        internal const string URLFIELD_LMASTER_URL_ELEMENT_NAME = "UrlFieldLMasterURL";
        internal const string URLFIELD_LR_SITE_URL_ELEMENT_NAME = "UrlFieldLRSiteURL";
        internal const string EXCLUDE_LIST_URLS_ELEMENT_NAME = "ExcludeListURLs";
        internal const string EXCLUDE_LIST_URL_ELEMENT_NAME = "ExcludeListURL";
        internal const string LIST_NAMES_ELEMENT_NAME = "ListNames";
        internal const string LIST_NAME_ELEMENT_NAME = "ListName";
        internal const string LOAD_EXCLUDE_URLS_ELEMENT_NAME = "LoadExcludeUrls";
        internal const string LOAD_EXCLUDE_URL_ELEMENT_NAME = "LoadExcludeUrl";
        internal const string LR_COLUMNS_ELEMENT_NAME = "LRColumns";
        internal const string LR_COLUMN_ELEMENT_NAME = "LRColumn";
        internal const string MASTER_LIST_NAME_ATTRIBUTE_NAME = "MasterListName";
        internal const string XML_QUERY_CDATA_ELEMENT_NAME = "XMLQuery";

        public const int EntityEventId = 19;

        public const string BAMBOO_LIST_ROLLUP_CONFIGURATION_LIST_NAME = "Bamboo List Rollup Configuration";
       
        #endregion

        #region Fields

        /// <summary>
        /// The following field contains the URL for the URL field in the Master List Configuration List
        /// </summary>
        public SPUrlEntity UrlFieldLMasterURL;

        /// <summary>
        /// The following field contains the URL for the URL field in the List Rollup Configuration List
        /// </summary>
        public SPUrlEntity UrlFieldLRSiteURL;

        /// <summary>
        /// The following field contains the list of URLs to exclude for List List Rolllup repliation.
        /// </summary>
        public ArrayList ExcludeListURLs;

        /// <summary>
        /// The following field contains the list names to include in the List List Rollup configuration
        /// </summary>
        public ArrayList ListNames;

        /// <summary>
        /// The following field contains the list of URLs to exclude when updating the list_list list in the load connection
        /// </summary>
        public ArrayList LoadExcludeUrls;

        /// <summary>
        /// The following field contains the list of columns to be included for List List Rolllup repliation.
        /// </summary>
        public ArrayList LRColumns;

        /// <summary>
        /// The following field contains the value of a master list name. (Used for propagation)
        /// </summary>
        public string MasterListName;

        /// <summary>
        /// The following field contains the XML query that allows source list to select whihc fields to query
        /// </summary>
        public string XMLQuery;

        #endregion

        #region Serialization/Deserialization
        
        /// <summary>
        /// Converts this instance of a Bamboo List Rollup List Item to an XML element
        /// </summary>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            XmlElement XmlObj = base.SaveToXML(XmlDoc, XmlNamespace, String.IsNullOrEmpty(ElementName) ? ENTITY_ELEMENT_NAME : ElementName, SchemaVersion, SaveContents);

            // With SaveContents false, only the base element is written, and none of the rollup
            // settings.
            if (SaveContents)
            {
                // Save the List MasterListConfiguration URL for the rollup configuration item
                if (UrlFieldLMasterURL != null)
                {
                    // The child element names carry a "rep" prefix, for example
                    // "rep:UrlFieldLMasterURL"; the loader looks them up by the same prefixed
                    // names, so the two must match.
                    string strMasterUrlFieldElementName = string.Format("{0}:{1}", "rep", URLFIELD_LMASTER_URL_ELEMENT_NAME);
                    XmlElement XmlSPUrlEntity = UrlFieldLMasterURL.SaveToXML(XmlDoc, XmlNamespace, strMasterUrlFieldElementName, SchemaVersion, SaveContents);                    
                    XmlObj.AppendChild(XmlSPUrlEntity);
                }


                // Save the URL of the List List Rolllup site
                if (UrlFieldLRSiteURL != null)
                {
                    string strLRUrlFieldElementName = string.Format("{0}:{1}", "rep", URLFIELD_LR_SITE_URL_ELEMENT_NAME);
                    XmlElement XmlSPUrlEntity = UrlFieldLRSiteURL.SaveToXML(XmlDoc, XmlNamespace, strLRUrlFieldElementName, SchemaVersion, SaveContents);
                    XmlObj.AppendChild(XmlSPUrlEntity);
                }

                // Save the list of URLs to exclude from being included in the List List Rollup configuration
                if (ExcludeListURLs != null && ExcludeListURLs.Count > 0)
                {
                    string strExcludeUrlsXmlElementName = string.Format("{0}:{1}", "rep", EXCLUDE_LIST_URLS_ELEMENT_NAME);
                    XmlElement XmlExcludeUrlsEntity = XMLHelpers.CreateElement(XmlDoc, strExcludeUrlsXmlElementName, XmlNamespace);
                    // Every item must be an SPUrlEntity, or the foreach cast throws.
                    foreach (SPUrlEntity spUrl in ExcludeListURLs)
                    {
                        string strExcludeUrlXmlElementName = string.Format("{0}:{1}", "rep", EXCLUDE_LIST_URL_ELEMENT_NAME);
                        XmlElement XmlUrlEntity = spUrl.SaveToXML(XmlDoc, XmlNamespace, strExcludeUrlXmlElementName, SchemaVersion, SaveContents);
                        XmlExcludeUrlsEntity.AppendChild(XmlUrlEntity);
                    }
                    XmlObj.AppendChild(XmlExcludeUrlsEntity);
                }

                // Save the list of List Names to include in the List List Rollup configuration
                if (ListNames != null && ListNames.Count > 0)
                {
                    string strListNamesXmlElementName = string.Format("{0}:{1}", "rep", LIST_NAMES_ELEMENT_NAME);
                    XmlElement XmlListNamesEntity = XMLHelpers.CreateElement(XmlDoc, strListNamesXmlElementName, XmlNamespace);

                    foreach (string strName in ListNames)
                    {
                        // Save the List Name
                        string strListNameElementName = string.Format("{0}:{1}", "rep", LIST_NAME_ELEMENT_NAME);
                        XmlElement XmlListNameEntity = XMLHelpers.CreateElement(XmlDoc, strListNameElementName, XmlNamespace);
                        XmlListNameEntity.InnerText = strName;
                        XmlListNamesEntity.AppendChild(XmlListNameEntity);
                    }
                    XmlObj.AppendChild(XmlListNamesEntity);
                }

                // Save the list of URLs to exclude from being loaded to the List_List list on the load connection
                if (LoadExcludeUrls != null && LoadExcludeUrls.Count > 0)
                {
                    string strLEUrlsXmlElementName = string.Format("{0}:{1}", "rep", LOAD_EXCLUDE_URLS_ELEMENT_NAME);
                    XmlElement XmlLEUrlsCore = XMLHelpers.CreateElement(XmlDoc, strLEUrlsXmlElementName, XmlNamespace);
                    foreach (SPUrlEntity spUrl in LoadExcludeUrls)
                    {
                        string strLEUrlXmlElementName = string.Format("{0}:{1}", "rep", LOAD_EXCLUDE_URL_ELEMENT_NAME);
                        XmlElement XmlLEUrlEntity = spUrl.SaveToXML(XmlDoc, XmlNamespace, strLEUrlXmlElementName, SchemaVersion, SaveContents);
                        XmlLEUrlsCore.AppendChild(XmlLEUrlEntity);
                    }
                    XmlObj.AppendChild(XmlLEUrlsCore);
                }

                // Save the list of column to include in the List List Rollup configuration
                if (LRColumns != null && LRColumns.Count > 0)
                {
                    string strLRColumnXmlElementName = string.Format("{0}:{1}", "rep", LR_COLUMNS_ELEMENT_NAME);
                    XmlElement XmlLRColumnEntity = XMLHelpers.CreateElement(XmlDoc, strLRColumnXmlElementName, XmlNamespace);
                    // Every item must be a ppField, or the foreach cast throws.
                    foreach (ppField ppField in LRColumns)
                    {
                        string strLRColumnElementName = string.Format("{0}:{1}", "rep", LR_COLUMN_ELEMENT_NAME);
                        XmlElement XmlppFieldEntity = ppField.SaveToXML(XmlDoc, XmlNamespace, strLRColumnElementName, SchemaVersion, SaveContents);
                        XmlLRColumnEntity.AppendChild(XmlppFieldEntity);
                    }
                    XmlObj.AppendChild(XmlLRColumnEntity);
                }

                // Save Master List Name for propagation 
                if (!String.IsNullOrEmpty(MasterListName))
                {
                    // Stored as an attribute on the entity element rather than as a child element.
                    XmlObj.Attributes.Append(XmlDoc.CreateAttribute(MASTER_LIST_NAME_ATTRIBUTE_NAME)).Value = MasterListName;
                }

                //Save the XML query string that will be used by the install connection to determine which columns will be queried on the source connection
                if (!String.IsNullOrEmpty(XMLQuery))
                {
                    string strXMLQueryElementName = string.Format("{0}:{1}", "rep", XML_QUERY_CDATA_ELEMENT_NAME);
                    XmlElement XMLQueryCData = XMLHelpers.CreateElement(XmlDoc, strXMLQueryElementName, XmlNamespace);
                    XMLQueryCData.InnerText = XMLQuery;
                    XmlObj.AppendChild(XMLQueryCData);
                }
            }
            return XmlObj;
        }

        /// <summary>
        /// Method loads List List Rollup XML into the List List Rollup entity
        /// </summary>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // Load the List List Rollup XML
            base.LoadXML(Element, LoadContents, EntityFactory);

            if (LoadContents)
            {                
                // Load the master configuration list url
                string strMasterUrlFieldElementName = string.Format("{0}:{1}", "rep", URLFIELD_LMASTER_URL_ELEMENT_NAME);
                if (Element[strMasterUrlFieldElementName] != null)
                {
                    // Loads into an existing object when one is already present, replacing it only
                    // when it is null.
                    if (this.UrlFieldLMasterURL == null)
                    {
                        this.UrlFieldLMasterURL = new SPUrlEntity();
                    }
                    this.UrlFieldLMasterURL.LoadXML(Element[strMasterUrlFieldElementName], LoadContents, EntityFactory);
                }

                // Load the url of the list list rollup site
                string strLRUrlFieldElementName = string.Format("{0}:{1}", "rep", URLFIELD_LR_SITE_URL_ELEMENT_NAME);
                if (Element[strLRUrlFieldElementName] != null)
                {
                    if (UrlFieldLRSiteURL == null)
                    {
                        this.UrlFieldLRSiteURL = new SPUrlEntity();
                    }
                    UrlFieldLRSiteURL.LoadXML(Element[strLRUrlFieldElementName], LoadContents, EntityFactory);                    
                }

                // Load the list of urls that should be excluded from replication
                string strExcludeUrlsXmlElementName = string.Format("{0}:{1}",
                    "rep", EXCLUDE_LIST_URLS_ELEMENT_NAME);
                if (Element[strExcludeUrlsXmlElementName] != null)
                {
                    // Appends to any existing list, so loading twice into the same instance
                    // duplicates the entries.
                    if (ExcludeListURLs == null)
                    {
                        this.ExcludeListURLs = new ArrayList();
                    }
                    
                    // Load each exclude url
                    foreach (XmlElement node in Element[strExcludeUrlsXmlElementName].ChildNodes)
                    {
                        SPUrlEntity spUrl = new SPUrlEntity();

                        spUrl.LoadXML(node, LoadContents, EntityFactory);

                        ExcludeListURLs.Add(spUrl);
                    }
                }

                // Load the list of list names that should be included in replication
                string strListNamesXmlElementName = string.Format("{0}:{1}",
                    "rep", LIST_NAMES_ELEMENT_NAME);
                if (Element[strListNamesXmlElementName] != null)
                {
                    if (ListNames == null)
                    {
                        this.ListNames = new ArrayList();
                    }
                    // Iterate over each node - so that we don't include any blank fields
                    foreach (XmlElement node in Element[strListNamesXmlElementName].ChildNodes)
                    {
                        string strListNameXmlElementName = node.InnerText;
                        // Blank names are dropped, so a saved list of three that includes one
                        // empty name loads back as two.
                        if (!String.IsNullOrEmpty(strListNameXmlElementName))
                            ListNames.Add(strListNameXmlElementName);
                    }

                }

                // Load the list of urls that should be excluded from being loaded to the List_List list
                string strLEUrlsElementName = string.Format("{0}:{1}",
                    "rep", LOAD_EXCLUDE_URLS_ELEMENT_NAME);
                if (Element[strLEUrlsElementName] != null)
                {
                    if (LoadExcludeUrls == null)
                    {
                        this.LoadExcludeUrls = new ArrayList();
                    }

                    // Load each exclude url
                    foreach (XmlElement node in Element[strLEUrlsElementName].ChildNodes)
                    {
                        SPUrlEntity spUrl = new SPUrlEntity();

                        spUrl.LoadXML(node, LoadContents, EntityFactory);

                        LoadExcludeUrls.Add(spUrl);
                    }
                }


                // Load the list of list of columns that should be included in the list list rollup rep.
                string strLRColumnsXmlElementName = string.Format("{0}:{1}",
                    "rep", LR_COLUMNS_ELEMENT_NAME);
                if (Element[strLRColumnsXmlElementName] != null)
                {
                    if (LRColumns == null)
                    {
                        this.LRColumns = new ArrayList();
                    }

                    // Load each column
                    foreach (XmlElement node in Element[strLRColumnsXmlElementName].ChildNodes)
                    {
                        ppField ppField = new ppField();

                        ppField.LoadXML(node, LoadContents, EntityFactory);

                        LRColumns.Add(ppField);
                    }
                }

                // Load the MasterListName attribute value
                if (Element.Attributes[MASTER_LIST_NAME_ATTRIBUTE_NAME] != null)
                {
                    this.MasterListName = Element.Attributes[MASTER_LIST_NAME_ATTRIBUTE_NAME].Value;
                }

                // Loat the XMLQuery - select the columns that the List Rollup Repicator should query for
                string strXMLQueryElementName = string.Format("{0}:{1}",
                  "rep", XML_QUERY_CDATA_ELEMENT_NAME);
                if (Element[strXMLQueryElementName] != null)
                {
                    this.XMLQuery = Element[strXMLQueryElementName].InnerText;
                }
            }
        }
        #endregion
    }
}
