/*
 * Extends the list item surrogate for form library items by adding an optional RelinkForm child
 * element after the base list item content. saveToXml forces the element name to
 * FormLibraryItemEntity, the name the controller event loader uses to pick this surrogate. loadXML
 * lets the base class build the item before reading RelinkForm back.
 */
using System.Xml;
using Brabefen.Replicator.Entities;

namespace Brabefen.Replicator.XmlSerialization.XmlMinimal
{
    internal class FormLibraryItemEntityXmlMinimalSurrogate : ReplicatorListItemEntityXmlMinimalSurrogate
    {
        public FormLibraryItemEntityXmlMinimalSurrogate()
            : base()
        {
        }

        #region saveToXml
        public override XmlElement saveToXml(Brabefen.Entities.IEntity entity, XmlDocument XmlDoc, string XmlNamespace, string ElementName, bool SaveContents)
        {
            // Any caller-supplied name is overridden, so the element always matches what
            // ControllerEventXmlMinimalSurrogate looks for.
            ElementName = "FormLibraryItemEntity";
            
            // create base listitem element
            XmlElement element = base.saveToXml(entity, XmlDoc, XmlNamespace, ElementName, SaveContents);
            FormLibraryItemEntity pli = (FormLibraryItemEntity)entity;

            // create additional elements
            if (pli.RelinkForm.HasValue)
            {
                // A null RelinkForm writes no element, and loadXML then leaves the property unset,
                // so null round trips as null.
                XmlElement ele = (XmlElement)element.AppendChild(XmlSerializationHelpers.CreateElement(XmlDoc, "RelinkForm", XmlNamespace));
                ele.InnerText = XmlConvert.ToString(pli.RelinkForm.Value);
            }

            return element;
        }
        #endregion

        #region loadXML
        public override object loadXML(XmlElement Element, bool LoadContents, Brabefen.Entities.IEntityFactory EntityFactory)
        {
            ReplicatorListItemEntity item = (ReplicatorListItemEntity)base.loadXML(Element, LoadContents, EntityFactory);
            // The cast requires the base loader to have produced a FormLibraryItemEntity;
            // otherwise it throws InvalidCastException.
            FormLibraryItemEntity pli = (FormLibraryItemEntity)item;

            if (Element["RelinkForm"] != null)
            {
                pli.RelinkForm = XmlConvert.ToBoolean(Element["RelinkForm"].InnerText);
            }

            return pli;
        }
        #endregion
    }
}
