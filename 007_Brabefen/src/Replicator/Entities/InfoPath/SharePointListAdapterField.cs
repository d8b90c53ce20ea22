/*
 * Writes a single ppField into an entity's XML and reads it back from it. SaveToXML first lets the
 * base class write its own content, then nests the field under a child element named PPField.
 * LoadXML reads the base content and then the field from that same child element.
 */
using System;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities.InfoPath
{
    /// <summary>
    /// A list field that a SharePoint list data connection of a form uses.
    /// </summary>
    [Serializable]
    public class SharePointListAdapterField : EntityBase
    {
        /// <summary>
        /// SaveToXML and LoadXML both use this child name. Renaming it changes the XML format, so
        /// elements saved under the old name would no longer be found.
        /// </summary>
        private const string FIELD_ELEMENT_NAME = "PPField";

        public ppField Field { get; set; }

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // The element name passes through InfoPathXml.QualifiedName before the base writes to
            // it. The field is appended only after the base content is in place.
            XmlElement element = base.SaveToXML(XmlDoc, XmlNamespace, InfoPathXml.QualifiedName(ElementName), SchemaVersion, SaveContents);
            InfoPathXml.AppendEntity(XmlDoc, element, XmlNamespace, FIELD_ELEMENT_NAME, Field, SchemaVersion);
            return element;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);
            Field = InfoPathXml.ReadEntity<ppField>(Element, FIELD_ELEMENT_NAME, EntityFactory);
        }
    }
}
