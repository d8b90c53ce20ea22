/*
 * Carries a publishing image column value as its string form and rebuilds an ImageFieldValue from
 * that string on each read of Value. For schema templating, it offers a URL-type field template
 * with Format="Image". UpdateXMLSchema rewrites the current XMLSchema by giving it a new ID and
 * copying StaticName, Name and DisplayName from a source schema, then stores the result in
 * _xmlSchema.
 */
using System;
using Microsoft.SharePoint.Publishing.Fields;
using Microsoft.SharePoint;
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;
using Microsoft.SharePoint.Administration;
using System.Xml;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.EntityOperations.SOM.FieldTypes
{
    [Serializable]
    public class ImageField
        : Field
    {
        internal ImageField() : base() { }

        internal ImageField(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema)
            : base(Connection, Web, SPField, ItemVersion, CaptureSchema)
        {
            if (ItemVersion != null)
            {
                // The "as" cast means that a value of any other type, or null, leaves the field's
                // value unset.
                ImageFieldValue myValue = ItemVersion[SPField.InternalName] as ImageFieldValue;
                if (myValue != null)
                {
                    SetValue(myValue.ToString());
                }
            }
        }

        public static implicit operator ImageFieldValue(ImageField Field) { return (ImageFieldValue)Field.Value; }
        public override object Value
        {
            get
            {
                // Every read constructs a new ImageFieldValue from the stored string, so changes
                // made to a returned object are not kept.
                return new ImageFieldValue((string)base.Value);
            }
        }

        #region CWA & SSP support
        public override string XMLSchemaTemplate()
        {
            // The blank ID, StaticName, Name and DisplayName attributes are placeholders that
            // UpdateXMLSchema fills in.
            return @"<Field Type=""URL"" DisplayName="""" Required=""FALSE"" EnforceUniqueValues=""FALSE"" Indexed=""FALSE"" Format=""Image"" ID="""" SourceID=""{c0e1800d-6087-4604-81ac-10e4110540b5}"" StaticName="""" Name="""" RowOrdinal=""0"" RowOrdinal2=""0""/>";
        }

        public override void UpdateXMLSchema(string sourceXMLSchema)
        {
            XmlDocument sourceSchemaDoc = new XmlDocument();
            sourceSchemaDoc.LoadXml(sourceXMLSchema);

            XmlDocument xDoc = new XmlDocument();
            // Both the current schema and the source schema must have a root element with the
            // attributes read here (the current one also needs ID); a missing attribute leads to a
            // NullReferenceException. Each call assigns a new ID.
            xDoc.LoadXml(this.XMLSchema);
            ((XmlAttribute)xDoc.DocumentElement.Attributes.GetNamedItem("ID")).InnerText = Guid.NewGuid().ToString();
            XmlAttribute attribStaticName = (XmlAttribute)xDoc.DocumentElement.Attributes.GetNamedItem("StaticName");
            string sourceStaticName = ((XmlAttribute)sourceSchemaDoc.DocumentElement.Attributes.GetNamedItem("StaticName")).InnerText;
            attribStaticName.InnerText = sourceStaticName;
            XmlAttribute attribName = (XmlAttribute)xDoc.DocumentElement.Attributes.GetNamedItem("Name");
            string sourceName = ((XmlAttribute)sourceSchemaDoc.DocumentElement.Attributes.GetNamedItem("Name")).InnerText;
            attribName.InnerText = sourceName;

            XmlAttribute attribDispName = (XmlAttribute)xDoc.DocumentElement.Attributes.GetNamedItem("DisplayName");
            // DisplayName is set from the source DisplayName attribute.
            string sourceDispName = ((XmlAttribute)sourceSchemaDoc.DocumentElement.Attributes.GetNamedItem("DisplayName")).InnerText;
            attribDispName.InnerText = sourceDispName;
            // Only the four attributes are changed; every other attribute of the current schema is
            // kept.
            _xmlSchema = xDoc.OuterXml;
        }
        #endregion
    }
}
