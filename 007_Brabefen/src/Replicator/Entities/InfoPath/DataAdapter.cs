/*
 * Carries one folder data connection of a form between farms as XML: the name goes into an
 * attribute of the entity's element, and the folder URL goes into a child element in the rep
 * namespace, written and read back under the same constant names.
 */
using System;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities.InfoPath
{
    /// <summary>
    /// A SharePoint library data connection of a form (xsf:davAdapter): its name and the folder
    /// that it reads from or submits to.
    /// </summary>
    [Serializable]
    public class DataAdapter : EntityBase
    {
        private const string NAME_ATTRIBUTE_NAME = "Name";
        private const string FOLDER_URL_ELEMENT_NAME = "FolderURL";

        public string Name { get; set; }

        public SPUrlEntity FolderURL { get; set; }

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // The element name gets the rep prefix unless it already has one, so the caller may
            // pass a plain or a qualified name.
            XmlElement element = base.SaveToXML(XmlDoc, XmlNamespace, InfoPathXml.QualifiedName(ElementName), SchemaVersion, SaveContents);
            XMLHelpers.SetAttribute<string>(XmlDoc, element, NAME_ATTRIBUTE_NAME, Name, false);
            InfoPathXml.AppendEntity(XmlDoc, element, XmlNamespace, FOLDER_URL_ELEMENT_NAME, FolderURL, SchemaVersion);
            return element;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);
            Name = XMLHelpers.GetAttributeValue<string>(Element, NAME_ATTRIBUTE_NAME, false);
            // A missing FolderURL child leaves FolderURL null.
            FolderURL = InfoPathXml.ReadEntity<SPUrlEntity>(Element, FOLDER_URL_ELEMENT_NAME, EntityFactory);
        }
    }
}
