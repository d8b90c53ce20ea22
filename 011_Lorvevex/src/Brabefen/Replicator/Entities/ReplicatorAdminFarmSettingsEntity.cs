using Brabefen.Entities;
using System;
using System.Linq;
using System.Xml;

namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// Entity to hold farm settings info.
    /// </summary>
    [Serializable]
    public class ReplicatorAdminFarmSettingsEntity : EntityBase
    {
        internal const string REPLICATOR_ADMIN_FARM_SETTINGS_ENTITY_NAME = "AdministrativeFarmSettingsEntity";
        /// <summary>
        /// Name for element containing admin farm name.
        /// </summary>
        internal const string ADMIN_FARM_NAME_ELEMENT_NAME = "AdminFarmName";
        /// <summary>
        /// Name for element containing admin farm id.
        /// </summary>
        internal const string ADMIN_FARM_ID_ELEMENT_NAME = "AdminFarmID";
        /// <summary>
        /// Name for element containing web app proxy id.
        /// </summary>
        internal const string FARM_SETTINGS_WEBAPP_PROXY_ID_ELEMENT_NAME = "FarmSettingsWebAppProxyID";

        /// <summary>
        /// Constructor.
        /// </summary>
        public ReplicatorAdminFarmSettingsEntity()
        {
        }

        /// <summary>
        /// Name of admin farm.
        /// </summary>
        public string AdminFarmName
        {
            get;
            set;
        }

        /// <summary>
        /// Guid of admin farm.
        /// </summary>
        public Guid AdminFarmID
        {
            get;
            set;
        }

        /// <summary>
        /// Guid of web app proxy.
        /// </summary>
        public Guid FarmSettingsWebAppProxyId
        {
            get;
            set;
        }

        /// <summary>
        /// Saves entity to xml element.
        /// </summary>
        /// <param name="XmlDoc">Document.</param>
        /// <param name="XmlNamespace">Namespace.</param>
        /// <param name="SchemaVersion">Schema version.</param>
        /// <param name="SaveContents">If ccontents should be saved.</param>
        /// <returns></returns>
        public override XmlElement SaveToXML(XmlDocument XmlDoc,
                                             string XmlNamespace,
                                             string ElementName,
                                             short SchemaVersion,
                                             bool SaveContents)
        {
            // The root and every child element are written in the replicator V1 namespace with the
            // replicator prefix; the XmlNamespace argument is not used.
            string elementPrefix = Brabefen.Replicator.Constants.Xml.ReplicatorNamespacePrefix;

            // An empty or null ElementName falls back to the default root name, so loaders must
            // expect either name.
            string elementName = REPLICATOR_ADMIN_FARM_SETTINGS_ENTITY_NAME;
            if (!string.IsNullOrEmpty(ElementName))
            {
                elementName = ElementName;
            }

            XmlElement xmlDataElement = base.SaveToXML(XmlDoc, Constants.Xml.ReplicatorV1Namespace, string.Format("{0}:{1}", elementPrefix, elementName), SchemaVersion, SaveContents);

            XmlElement nameElem = xmlDataElement.AppendChild(XmlDoc.CreateElement(elementPrefix, ADMIN_FARM_NAME_ELEMENT_NAME, Constants.Xml.ReplicatorV1Namespace)) as XmlElement;
            // A null AdminFarmName produces an empty element rather than omitting it, so LoadXML
            // always finds the child.
            nameElem.InnerText = AdminFarmName;

            XmlElement maxDepthElem = xmlDataElement.AppendChild(XmlDoc.CreateElement(elementPrefix, ADMIN_FARM_ID_ELEMENT_NAME, Constants.Xml.ReplicatorV1Namespace)) as XmlElement;
            // Guids go through XmlConvert so LoadXML can read them back with XmlConvert.ToGuid;
            // Guid.Empty is written as an all-zero value, not skipped.
            maxDepthElem.InnerText = XmlConvert.ToString(AdminFarmID);

            XmlElement madMountLevelElem = xmlDataElement.AppendChild(XmlDoc.CreateElement(elementPrefix, FARM_SETTINGS_WEBAPP_PROXY_ID_ELEMENT_NAME, Constants.Xml.ReplicatorV1Namespace)) as XmlElement;
            madMountLevelElem.InnerText = XmlConvert.ToString(FarmSettingsWebAppProxyId);

            return xmlDataElement;
        }

        /// <summary>
        /// Loads entity from xml element.
        /// </summary>
        /// <param name="Element"></param>
        /// <param name="LoadContents"></param>
        /// <param name="EntityFactory"></param>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);

            // All three children are required here: a missing element makes the indexer return
            // null and the load throws.
            string name = Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, ADMIN_FARM_NAME_ELEMENT_NAME)].InnerText;
            // Whitespace-only names are stored as an empty string; any other name keeps its
            // surrounding whitespace.
            AdminFarmName = !string.IsNullOrEmpty(name.Trim()) ? name : String.Empty;

            // A malformed or empty guid text throws FormatException rather than defaulting to
            // Guid.Empty.
            AdminFarmID = XmlConvert.ToGuid(Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, ADMIN_FARM_ID_ELEMENT_NAME)].InnerText);

            FarmSettingsWebAppProxyId = XmlConvert.ToGuid(Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, FARM_SETTINGS_WEBAPP_PROXY_ID_ELEMENT_NAME)].InnerText);
        }
    }
}
