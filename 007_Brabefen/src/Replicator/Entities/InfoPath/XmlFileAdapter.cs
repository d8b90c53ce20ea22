/*
 * Writes the file URL of an XML file data connection into an entity's XML and reads it back. The
 * base class writes its own content first, and the URL follows in a FileURL child element. LoadXML
 * reads the base content and then that child.
 */
using System;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities.InfoPath
{
    /// <summary>
    /// An XML file data connection of a form (xsf:xmlFileAdapter) and the URL of its file.
    /// </summary>
    [Serializable]
    public class XmlFileAdapter : EntityBase
    {
        /// <summary>
        /// SaveToXML and LoadXML share this name. Renaming it makes XML saved under the old name
        /// unreadable for FileURL.
        /// </summary>
        private const string FILE_URL_ELEMENT_NAME = "FileURL";

        public SPUrlEntity FileURL { get; set; }

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // The base content is written first, under a name qualified by
            // InfoPathXml.QualifiedName. FileURL is appended after it.
            XmlElement element = base.SaveToXML(XmlDoc, XmlNamespace, InfoPathXml.QualifiedName(ElementName), SchemaVersion, SaveContents);
            InfoPathXml.AppendEntity(XmlDoc, element, XmlNamespace, FILE_URL_ELEMENT_NAME, FileURL, SchemaVersion);
            return element;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);
            FileURL = InfoPathXml.ReadEntity<SPUrlEntity>(Element, FILE_URL_ELEMENT_NAME, EntityFactory);
        }
    }
}
