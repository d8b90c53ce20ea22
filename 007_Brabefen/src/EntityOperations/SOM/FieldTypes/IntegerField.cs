using System;
using System.Xml;
using Brabefen.Connections;
using Microsoft.SharePoint;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.EntityOperations.SOM.FieldTypes
{
    [Serializable]
    public class IntegerField
        : Field
    {
        internal IntegerField() : base() { }

        internal IntegerField(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema)
            : base(Connection, Web, SPField, ItemVersion, CaptureSchema)
        {
            // With an item, a null stored value is set explicitly as null; with no item, the value
            // stays untouched.
            if (ItemVersion != null)
            {
                if (ItemVersion[SPField.InternalName] != null)
                {
                    // Convert.ToInt32 rounds fractional numbers and throws OverflowException
                    // outside the Int32 range, for example 3000000000.
                    SetValue(Convert.ToInt32(ItemVersion[SPField.InternalName]));
                }
                else
                {
                    SetValue(null);
                }
            }
        }

        public static implicit operator int(IntegerField Field) { return (int)Field.Value; }

        /// <summary>
        /// This compares only when Value is boxed as a double or an int and obj parses as a double;
        /// in every other case it returns -1.
        /// </summary>
        public override int CompareTo(object obj)
        {
            int intReturn = -1;

            bool boolOut = false;
            double toCompare1 = double.MinValue;
            double toCompare2 = double.MinValue;

            if (Value != null)
                if (Value is System.Double || Value is System.Int32)
                {
                    toCompare1 = Convert.ToDouble(Value);
                    if (obj != null)
                        boolOut = double.TryParse(obj.ToString(), out toCompare2);
                }

            if (boolOut == true)
                intReturn = toCompare1.CompareTo(toCompare2);

            return intReturn;
        }

        /// <summary>
        /// Writes the value in XmlConvert invariant form, for example -42 becomes "-42". Schema
        /// version 3 and above nests it in a Value child element.
        /// </summary>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // Create the element and save the base information
            XmlElement XmlElement = base.SaveToXML(XmlDoc, XmlNamespace, "IntegerMetadata", SchemaVersion, SaveContents);
            
            // Save the specific data
            if ((null != _value) && (SaveContents))
            {
                if (SchemaVersion > 2)
                {
                    XmlElement inElement = null;
                    if (XmlElement["Value"] == null)
                    {
                        inElement = XmlDoc.CreateElement("Value", "urn:Brabefen-Entities/1");
                        XmlElement.AppendChild(inElement);
                    }
                    else
                        inElement = XmlElement["Value"];

                    inElement.InnerText = XmlConvert.ToString((int)_value);
                }
                else
                    XmlElement.InnerText = XmlConvert.ToString((int)_value);
            }

            // Return the element
            return XmlElement;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // Contents are loaded here only, from the Value child, or from the element text when
            // the element holds only text (schema version 2 and below).
            base.LoadXML(Element, false, EntityFactory);

            // Load the specific data
            if ((LoadContents) &&
                (false == String.IsNullOrEmpty(Element.InnerText)))
            {
                if (null != Element["Value"])
                    _value = XmlConvert.ToInt32(Element["Value"].InnerText);
                else if (Element.FirstChild is XmlText)
                    _value = XmlConvert.ToInt32(Element.InnerText);
            }
        }
    }
}
