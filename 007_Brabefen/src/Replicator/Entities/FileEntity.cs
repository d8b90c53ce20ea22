/*
 * Wraps a file as an XML element that carries only a FileLevel attribute. Neither SaveToXML nor
 * LoadXML calls the base, so no inherited list item data is written to or read from XML.
 */
using System;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// A ReplicatorListItemEntity wrapping for File objects.
    /// </summary>
    [Serializable]
    public class FileEntity : ReplicatorListItemEntity
    {
        private const string ENTITY_ELEMENT_NAME = "FileEntity";
        private const string FILE_LEVEL_ATTRIBUTE_NAME = "FileLevel";

        public FileEntity() {}

        public Int32 FileLevel { get; set; }

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            string strElemName = ENTITY_ELEMENT_NAME;
            if (!String.IsNullOrEmpty(ElementName))
                strElemName = ElementName;

            // A name without a colon gets XML_PREFIX added, so FileEntity becomes
            // prefix:FileEntity; a name that already has a colon is used as it is.
            if (strElemName.IndexOf(':') == -1)
                strElemName = String.Format("{0}:{1}", XML_PREFIX, strElemName);

            XmlElement outEl = XMLHelpers.CreateElement(XmlDoc, strElemName, XmlNamespace);

            if (SaveContents)
            {
                // The attribute has no namespace, and XmlConvert writes the integer in invariant
                // form, so 3 becomes "3".
                outEl.Attributes.Append(XmlDoc.CreateAttribute(FILE_LEVEL_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.FileLevel);
            }

            return outEl;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            if (LoadContents)
            {
                // A missing attribute leaves FileLevel unchanged, and non-integer text makes
                // XmlConvert.ToInt32 throw FormatException.
                if (Element.Attributes[FILE_LEVEL_ATTRIBUTE_NAME] != null)
                    this.FileLevel = XmlConvert.ToInt32(Element.Attributes[FILE_LEVEL_ATTRIBUTE_NAME].Value);
            }
        }
    }
}
