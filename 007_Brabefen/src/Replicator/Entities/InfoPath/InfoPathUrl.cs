/*
 * Records where a URL sits in a form definition and saves it as XML. The element name, attribute
 * name and found value become attributes of the entity's element, and the URL entity becomes a rep
 * child element. LoadXML reads the same names back, so both methods must change together.
 */
using System;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities.InfoPath
{
    /// <summary>
    /// A URL found in a form definition: the element and attribute that hold it, the value found
    /// there, and the URL as an entity that can be mapped to the target.
    /// </summary>
    [Serializable]
    public class InfoPathUrl : EntityBase
    {
        private const string FORM_URL_ELEMENT_NAME = "FormUrl";
        private const string ELEMENT_NAME_ATTRIBUTE_NAME = "ElementName";
        private const string ATTRIBUTE_NAME_ATTRIBUTE_NAME = "AttributeName";
        private const string ATTRIBUTE_VALUE_ATTRIBUTE_NAME = "AttributeValue";

        public SPUrlEntity FormUrl { get; set; }

        public string ElementName { get; set; }

        public string AttributeName { get; set; }

        public string AttributeValue { get; set; }

        public InfoPathUrl() { }

        public InfoPathUrl(SPUrlEntity FormUrl, string ElementName, string AttributeName, string AttributeValue)
        {
            this.FormUrl = FormUrl;
            this.ElementName = ElementName;
            this.AttributeName = AttributeName;
            this.AttributeValue = AttributeValue;
        }

        public override string ToString()
        {
            // Gives a path-like label; with ElementName "a", AttributeName "b" and AttributeValue
            // "c" it returns "a/@b=c".
            return string.Format("{0}/@{1}={2}", ElementName, AttributeName, AttributeValue);
        }

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            XmlElement element = base.SaveToXML(XmlDoc, XmlNamespace, InfoPathXml.QualifiedName(ElementName), SchemaVersion, SaveContents);
            // The parameter ElementName hides the property, so this. is needed to write the stored
            // name rather than the name of the element being created.
            XMLHelpers.SetAttribute<string>(XmlDoc, element, ELEMENT_NAME_ATTRIBUTE_NAME, this.ElementName, false);
            XMLHelpers.SetAttribute<string>(XmlDoc, element, ATTRIBUTE_NAME_ATTRIBUTE_NAME, AttributeName, false);
            XMLHelpers.SetAttribute<string>(XmlDoc, element, ATTRIBUTE_VALUE_ATTRIBUTE_NAME, AttributeValue, false);
            // A null FormUrl writes no child, and LoadXML then reads FormUrl back as null.
            InfoPathXml.AppendEntity(XmlDoc, element, XmlNamespace, FORM_URL_ELEMENT_NAME, FormUrl, SchemaVersion);
            return element;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);
            // No parameter of this method shares the name, so ElementName here is the property.
            ElementName = XMLHelpers.GetAttributeValue<string>(Element, ELEMENT_NAME_ATTRIBUTE_NAME, false);
            AttributeName = XMLHelpers.GetAttributeValue<string>(Element, ATTRIBUTE_NAME_ATTRIBUTE_NAME, false);
            AttributeValue = XMLHelpers.GetAttributeValue<string>(Element, ATTRIBUTE_VALUE_ATTRIBUTE_NAME, false);
            FormUrl = InfoPathXml.ReadEntity<SPUrlEntity>(Element, FORM_URL_ELEMENT_NAME, EntityFactory);
        }
    }
}
