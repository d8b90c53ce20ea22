/*
 * Carries the data-connection adapters and URLs of an InfoPath form definition through the
 * replicator's XML form. SaveToXML lets the base class build the entity element, then appends one
 * container element for each adapter list and one for the URLs. LoadXML reverses this: the base
 * class reads first, then each list is filled from the container with the matching name. The
 * container names live in shared constants so that save and load stay in step, and the parsed
 * document, its namespace manager and References take no part in either path.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities.InfoPath
{
    /// <summary>
    /// The form definition (manifest.xsf) of an InfoPath template: the data connections and URLs
    /// that point into the source farm and are rewritten for the target. The parsed document and
    /// its references are worked out again from FormDefXml where the template is saved, so only
    /// the adapters and URLs travel with the entity.
    /// </summary>
    [Serializable]
    public class FormDefinitionFile : EntityBase
    {
        /// <summary>
        /// Each constant names a container element under the entity element, and both SaveToXML and
        /// LoadXML use it, so renaming one makes LoadXML miss any list that was saved under the old
        /// name.
        /// </summary>
        private const string XML_FILE_ADAPTERS_ELEMENT_NAME = "XmlFileAdapters";
        private const string WEB_SERVICE_ADAPTERS_ELEMENT_NAME = "WebServiceAdapters";
        private const string DATA_OBJECTS_SHAREPOINT_LIST_ADAPTERS_ELEMENT_NAME = "DataObjectsSharePointListAdapters";
        private const string DATA_ADAPTERS_ELEMENT_NAME = "DataAdapters";
        private const string SUBMIT_DATA_ADAPTERS_ELEMENT_NAME = "SubmitDataAdapters";
        private const string SHAREPOINT_LIST_ADAPTERS_ELEMENT_NAME = "SharePointListAdapters";
        private const string URLS_ELEMENT_NAME = "Urls";

        /// <summary>
        /// XmlDocument is not serializable, so binary serialization skips this field and it comes
        /// back null after deserialization until XmlDefinitionFile is set again.
        /// </summary>
        [NonSerialized]
        private XmlDocument _xmlDefinitionFile;
        /// <summary>
        /// Skipped for the same reason as the document, so after deserialization both are null
        /// together and queries on XmlDefinitionFile cannot run until both are set again.
        /// </summary>
        [NonSerialized]
        private XmlNamespaceManager _namespaceManager;

        /// <summary>
        /// The text of manifest.xsf.
        /// </summary>
        public string FormDefXml { get; set; }

        /// <summary>
        /// FormDefXml parsed; null until it is parsed.
        /// </summary>
        public XmlDocument XmlDefinitionFile
        {
            get { return _xmlDefinitionFile; }
            set { _xmlDefinitionFile = value; }
        }

        /// <summary>
        /// The prefixes that the queries on XmlDefinitionFile use.
        /// </summary>
        public XmlNamespaceManager NamespaceManager
        {
            get { return _namespaceManager; }
            set { _namespaceManager = value; }
        }

        public List<XmlFileAdapter> XmlFileAdapters { get; set; }

        public List<WebServiceAdapter> WebServiceAdapters { get; set; }

        public List<SharePointListAdapter> DataObjectsSharePointListAdapters { get; set; }

        public List<DataAdapter> DataAdapters { get; set; }

        /// <summary>
        /// Holds the same type as DataAdapters, and both lists use DataAdapter as the item name, so
        /// only the container name keeps submit adapters apart from the others in saved XML.
        /// </summary>
        public List<DataAdapter> SubmitDataAdapters { get; set; }

        public List<SharePointListAdapter> SharePointListAdapters { get; set; }

        public List<InfoPathUrl> Urls { get; set; }

        /// <summary>
        /// The values in the definition that name something of the source farm.
        /// </summary>
        public List<SPReference> References { get; set; }

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // The base class gets the qualified form of ElementName from
            // InfoPathXml.QualifiedName, so the element carries that name rather than the bare one
            // the caller passed.
            XmlElement element = base.SaveToXML(XmlDoc, XmlNamespace, InfoPathXml.QualifiedName(ElementName), SchemaVersion, SaveContents);

            InfoPathXml.AppendList(XmlDoc, element, XmlNamespace, XML_FILE_ADAPTERS_ELEMENT_NAME, "XmlFileAdapter", XmlFileAdapters, SchemaVersion);
            InfoPathXml.AppendList(XmlDoc, element, XmlNamespace, WEB_SERVICE_ADAPTERS_ELEMENT_NAME, "WebServiceAdapter", WebServiceAdapters, SchemaVersion);
            InfoPathXml.AppendList(XmlDoc, element, XmlNamespace, DATA_OBJECTS_SHAREPOINT_LIST_ADAPTERS_ELEMENT_NAME, "SharePointListAdapter", DataObjectsSharePointListAdapters, SchemaVersion);
            InfoPathXml.AppendList(XmlDoc, element, XmlNamespace, DATA_ADAPTERS_ELEMENT_NAME, "DataAdapter", DataAdapters, SchemaVersion);
            InfoPathXml.AppendList(XmlDoc, element, XmlNamespace, SUBMIT_DATA_ADAPTERS_ELEMENT_NAME, "DataAdapter", SubmitDataAdapters, SchemaVersion);
            InfoPathXml.AppendList(XmlDoc, element, XmlNamespace, SHAREPOINT_LIST_ADAPTERS_ELEMENT_NAME, "SharePointListAdapter", SharePointListAdapters, SchemaVersion);
            InfoPathXml.AppendList(XmlDoc, element, XmlNamespace, URLS_ELEMENT_NAME, "InfoPathUrl", Urls, SchemaVersion);

            return element;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // The base class loads first, in the same order SaveToXML writes, so its fields are
            // set before the lists are read from the child containers.
            base.LoadXML(Element, LoadContents, EntityFactory);

            XmlFileAdapters = InfoPathXml.ReadList<XmlFileAdapter>(Element, XML_FILE_ADAPTERS_ELEMENT_NAME, EntityFactory);
            WebServiceAdapters = InfoPathXml.ReadList<WebServiceAdapter>(Element, WEB_SERVICE_ADAPTERS_ELEMENT_NAME, EntityFactory);
            DataObjectsSharePointListAdapters = InfoPathXml.ReadList<SharePointListAdapter>(Element, DATA_OBJECTS_SHAREPOINT_LIST_ADAPTERS_ELEMENT_NAME, EntityFactory);
            DataAdapters = InfoPathXml.ReadList<DataAdapter>(Element, DATA_ADAPTERS_ELEMENT_NAME, EntityFactory);
            // Each property is replaced outright by what ReadList returns; lists that were already
            // on the entity are not merged.
            SubmitDataAdapters = InfoPathXml.ReadList<DataAdapter>(Element, SUBMIT_DATA_ADAPTERS_ELEMENT_NAME, EntityFactory);
            SharePointListAdapters = InfoPathXml.ReadList<SharePointListAdapter>(Element, SHAREPOINT_LIST_ADAPTERS_ELEMENT_NAME, EntityFactory);
            // References, XmlDefinitionFile and NamespaceManager are left as they were, since
            // nothing in this method reads them back from the element.
            Urls = InfoPathXml.ReadList<InfoPathUrl>(Element, URLS_ELEMENT_NAME, EntityFactory);
        }
    }
}
