/*
 * Reads and writes a Field as a single element. Its attributes hold the field's identity, title,
 * internal and group names and two flags, and the field value is the element's text when contents
 * are included. LoadContents and SaveContents decide whether that value text is carried.
 */
using System.Xml;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM.FieldTypes;

namespace Brabefen.Replicator.XmlSerialization.XmlMinimal
{
    public class FieldEntityXmlMinimalSurrogate : IEntityXmlSerilizationSurrogate
    {
        #region loadXML
        public object loadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            Field field = new Field();

            // EntityId and ReadOnly must be present and valid. ContainsMultipleValues must exist,
            // since its Value is read directly.
            field.EntityId = XmlConvert.ToGuid(Element.GetAttribute("EntityId"));

            field.Title = Element.GetAttribute("Title");
            field.InternalName = Element.GetAttribute("InternalName");
            field.GroupName = Element.GetAttribute("GroupName");
            field.ReadOnly = bool.Parse(Element.GetAttribute("ReadOnly"));
            field.ContainsMultipleValues = XmlConvert.ToBoolean(Element.Attributes["ContainsMultipleValues"].Value);
            
            if (LoadContents)
            {
                // The text is read whenever contents are requested. A field saved with a null
                // value or without contents therefore loads as an empty string, not null.
                field.Value = Element.InnerText;
            }
            
            return field;
        }
        #endregion
        
        #region saveToXml
        public XmlElement saveToXml(IEntity entity, XmlDocument XmlDoc, string XmlNamespace, string ElementName, bool SaveContents)
        {
            Field field = (Field)entity;
            string elementName = "Metadata";
            
            // With no ElementName the element is named Metadata. loadXML does not check the name,
            // so any name reads back.
            if (!string.IsNullOrEmpty(ElementName))
            {
                elementName = ElementName;
            }
            
            XmlElement element = XmlSerializationHelpers.CreateElement(XmlDoc, elementName, XmlNamespace);

            XmlAttribute a = element.Attributes.Append(XmlDoc.CreateAttribute("Title"));
            a.Value = field.Title;

            a = element.Attributes.Append(XmlDoc.CreateAttribute("EntityId"));
            a.Value = XmlConvert.ToString(field.EntityId);

            a = element.Attributes.Append(XmlDoc.CreateAttribute("InternalName"));
            a.Value = field.InternalName;

            a = element.Attributes.Append(XmlDoc.CreateAttribute("GroupName"));
            a.Value = field.GroupName;
            
            a = element.Attributes.Append(XmlDoc.CreateAttribute("ReadOnly"));
            a.Value = XmlConvert.ToString(field.ReadOnly);
            
            element.Attributes.Append(XmlDoc.CreateAttribute("ContainsMultipleValues")).Value = XmlConvert.ToString(field.ContainsMultipleValues);

            // The value is written through ToString, so a non-string value comes back from loadXML
            // as its text form.
            if (field.Value != null && SaveContents)
            {
                element.InnerText = field.Value.ToString();
            }

            return element;
        }
        #endregion
    }
}
