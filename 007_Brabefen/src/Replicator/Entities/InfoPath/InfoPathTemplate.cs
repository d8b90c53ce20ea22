using System;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities.InfoPath
{
    /// <summary>
    /// An InfoPath form template as replicated with its list or content type: the packed
    /// template file (.xsn cabinet) and the data connections read from its form definition.
    /// </summary>
    [Serializable]
    public class InfoPathTemplate : EntityBase
    {
        private const string FILE_BYTES_ELEMENT_NAME = "FileBytes";
        private const string FORM_DEFINITION_FILE_ELEMENT_NAME = "FormDefinitionFile";
        private const string IS_TEMPLATE_BROWSER_ACTIVATED_ATTRIBUTE_NAME = "IsTemplateBrowserActivated";

        /// <summary>
        /// The packed template file.
        /// </summary>
        public byte[] FileBytes { get; set; }

        /// <summary>
        /// The form definition (manifest.xsf) of the template and its data connections.
        /// </summary>
        public FormDefinitionFile FormDefinitionFile { get; set; }

        /// <summary>
        /// Whether the template can be filled in a browser; null while unknown.
        /// </summary>
        public bool? IsTemplateBrowserActivated { get; set; }

        public InfoPathTemplate() { }

        public InfoPathTemplate(byte[] FileBytes)
        {
            this.FileBytes = FileBytes;
        }

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            XmlElement element = base.SaveToXML(XmlDoc, XmlNamespace, InfoPathXml.QualifiedName(ElementName), SchemaVersion, SaveContents);

            if (IsTemplateBrowserActivated.HasValue)
                XMLHelpers.SetAttribute<bool>(XmlDoc, element, IS_TEMPLATE_BROWSER_ACTIVATED_ATTRIBUTE_NAME, IsTemplateBrowserActivated.Value, true);
            if (FileBytes != null)
                InfoPathXml.AppendText(XmlDoc, element, XmlNamespace, FILE_BYTES_ELEMENT_NAME, Convert.ToBase64String(FileBytes));
            InfoPathXml.AppendEntity(XmlDoc, element, XmlNamespace, FORM_DEFINITION_FILE_ELEMENT_NAME, FormDefinitionFile, SchemaVersion);

            return element;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);

            string browserActivated = XMLHelpers.GetAttributeValue<string>(Element, IS_TEMPLATE_BROWSER_ACTIVATED_ATTRIBUTE_NAME, false);
            IsTemplateBrowserActivated = string.IsNullOrEmpty(browserActivated) ? null : bool.Parse(browserActivated);

            string fileBytes = InfoPathXml.ReadText(Element, FILE_BYTES_ELEMENT_NAME);
            FileBytes = fileBytes == null ? null : Convert.FromBase64String(fileBytes);

            FormDefinitionFile = InfoPathXml.ReadEntity<FormDefinitionFile>(Element, FORM_DEFINITION_FILE_ELEMENT_NAME, EntityFactory);
        }
    }
}
