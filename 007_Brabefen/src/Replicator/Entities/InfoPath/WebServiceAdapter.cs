/*
 * Writes the two URL entities of a web service data connection into an entity's XML and reads them
 * back. After the base class's own content, the WSDL URL goes under a WsdlURL child and the
 * service URL under a ServiceURL child. LoadXML reads them back by the same names.
 */
using System;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities.InfoPath
{
    /// <summary>
    /// A web service data connection of a form (xsf:webServiceAdapter): the URL of its WSDL and
    /// of the service that it calls.
    /// </summary>
    [Serializable]
    public class WebServiceAdapter : EntityBase
    {
        /// <summary>
        /// These two names tie saving to loading. Changing either one here breaks reading XML that
        /// was saved with the old name.
        /// </summary>
        private const string WSDL_URL_ELEMENT_NAME = "WsdlURL";
        private const string SERVICE_URL_ELEMENT_NAME = "ServiceURL";

        public SPUrlEntity WsdlURL { get; set; }

        public SPUrlEntity ServiceURL { get; set; }

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // The base writes its part first, under the qualified name. WsdlURL is appended next
            // and ServiceURL last, so in the saved XML the WSDL child always comes before the
            // service child.
            XmlElement element = base.SaveToXML(XmlDoc, XmlNamespace, InfoPathXml.QualifiedName(ElementName), SchemaVersion, SaveContents);
            InfoPathXml.AppendEntity(XmlDoc, element, XmlNamespace, WSDL_URL_ELEMENT_NAME, WsdlURL, SchemaVersion);
            InfoPathXml.AppendEntity(XmlDoc, element, XmlNamespace, SERVICE_URL_ELEMENT_NAME, ServiceURL, SchemaVersion);
            return element;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);
            // Each URL is looked up by its own child name, not by position. The order the children
            // were written in therefore does not matter on load.
            WsdlURL = InfoPathXml.ReadEntity<SPUrlEntity>(Element, WSDL_URL_ELEMENT_NAME, EntityFactory);
            ServiceURL = InfoPathXml.ReadEntity<SPUrlEntity>(Element, SERVICE_URL_ELEMENT_NAME, EntityFactory);
        }
    }
}
