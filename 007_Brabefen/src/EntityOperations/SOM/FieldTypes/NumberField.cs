namespace Brabefen.EntityOperations.SOM.FieldTypes
{
    using Brabefen.Connections;
    using Brabefen.Entities;
    using Brabefen.Replicator.Entities;
    using Microsoft.SharePoint;
    using System;
    using System.Xml;
    using System.Text; using System.Collections; using System.Collections.Generic; using System.Linq;

    [Serializable]
    public class NumberField : Field
    {
        internal NumberField()
        {
        }

        internal NumberField(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema) : base(Connection, Web, SPField, ItemVersion, CaptureSchema)
        {
            if ((ItemVersion != null) && (ItemVersion[SPField.InternalName] != null))
            {
                base.SetValue(Convert.ToDouble(ItemVersion[SPField.InternalName]));
            }
        }

        /// <summary>
        /// Returns -1 unless this field holds a double and obj's text parses as one; only then is
        /// the real ordering used. With a value of 3.5: "10" gives -1, "2" gives 1, "3.5" gives 0,
        /// and null or "abc" give -1.
        /// </summary>
        public override int CompareTo(object obj)
        {
            int result = -1;
            bool parsed = false;
            double currentValue = double.MinValue;
            double valueInput = double.MinValue;
            if ((this.Value != null) && (this.Value is double))
            {
                currentValue = (double)this.Value;
                if (obj != null)
                {
                    // double.TryParse uses the current culture, so decimal separators follow the
                    // running thread's settings.
                    parsed = double.TryParse(obj.ToString(), out valueInput);
                }
            }
            if (parsed)
            {
                result = currentValue.CompareTo(valueInput);
            }
            return result;
        }

        public static implicit operator double(NumberField Field)
        {
            return (double)Field.Value;
        }

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // The base call is given "NumberMetadata" in place of ElementName. The number is added
            // below only when a value exists and SaveContents is set.
            XmlElement element = base.SaveToXML(XmlDoc, XmlNamespace, "NumberMetadata", SchemaVersion, SaveContents);
            if ((_value != null) & SaveContents)
            {
                // Schema versions above 2 put the number in a "Value" child. Older versions put it
                // in the element's own text.
                if (SchemaVersion > 2)
                {
                    XmlElement valueElement = null;
                    if (element["Value"] == null)
                    {
                        valueElement = XmlDoc.CreateElement("Value", "urn:Brabefen-Entities/1");
                        element.AppendChild(valueElement);
                    }
                    else
                    {
                        valueElement = element["Value"];
                    }
                    // XmlConvert writes culture-invariant text, so 1.5 becomes "1.5" in any
                    // locale.
                    valueElement.InnerText = XmlConvert.ToString((double)_value);
                }
                else
                {
                    element.InnerText = XmlConvert.ToString((double)_value);
                }
            }
            return element;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // Passing false stops the base from loading contents, so the value is read here in one
            // of the two saved forms.
            base.LoadXML(Element, false, EntityFactory);

            // This is the newer form: <NumberMetadata><Value>2.5</Value></NumberMetadata> yields
            // 2.5.
            if ((LoadContents && !string.IsNullOrEmpty(Element.InnerText)) && (Element["Value"] != null))
            {
                this._value = XmlConvert.ToDouble(Element["Value"].InnerText);
            }
            else if (LoadContents && (Element.ChildNodes.Count == 1) && (Element.FirstChild.NodeType == XmlNodeType.Text))
            {
                // This is the older form, where the element holds only a text node such as "2.5".
                // Any other shape leaves the value unchanged.
                this._value = XmlConvert.ToDouble(Element.InnerText);
            }
        }
    }
}
