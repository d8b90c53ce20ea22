/*
 * Form library item that adds an optional RelinkForm flag to the base list item XML, writing it
 * after the base data and reading it back after the base data.
 */
using System;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{
    [Serializable]
    public class FormLibraryItemEntity : ReplicatorListItemEntity
    {
        #region Instance Variables

        public const int EntityAddSubEventId = 10;

        public const int EntityUpdateSubEventId = 11;

        public const string ENTITY_ELEMENT_NAME = "FormLibraryItemEntity";

        public const string RELINK_FORM_ELEMENT_NAME = "RelinkForm";

        #endregion

        #region Public Properties

        /// <summary>
        /// Marks the need to relink the infopath form to the new library.
        /// </summary>
        public Boolean? RelinkForm { get; set; }

        #endregion

        #region Inherited Members

        public override System.Xml.XmlElement SaveToXML(System.Xml.XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, Boolean SaveContents)
        {
            XmlElement OutEl = base.SaveToXML(XmlDoc, XmlNamespace, String.IsNullOrEmpty(ElementName) ? ENTITY_ELEMENT_NAME : ElementName, SchemaVersion, SaveContents);

            if (SaveContents)
            {
                // A null RelinkForm writes no element, so all three states (null, true and false)
                // come back intact when the XML is loaded into a new object.
                if (this.RelinkForm.HasValue)
                {
                    OutEl.AppendChild(XMLHelpers.CreateElement(XmlDoc, XML_PREFIX, RELINK_FORM_ELEMENT_NAME, XML_NAMESPACE)).InnerText = XmlConvert.ToString(this.RelinkForm.Value);
                }
            }

            return OutEl;
        }

        public override void LoadXML(XmlElement Element, Boolean LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);

            if (LoadContents)
            {
                // If the element is absent, RelinkForm keeps its current value;
                // XmlConvert.ToBoolean accepts true, false, 1 or 0 and throws FormatException on
                // anything else.
                if (XMLHelpers.ElementExists(Element, RELINK_FORM_ELEMENT_NAME, XML_PREFIX))
                    this.RelinkForm = XmlConvert.ToBoolean(XMLHelpers.GetElement(Element, RELINK_FORM_ELEMENT_NAME, XML_PREFIX).InnerText);
            }
        }

        #endregion
    }
}
