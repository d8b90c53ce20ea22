/*
 * Extends the list item surrogate for page library items with an optional IsWiki child element
 * holding a boolean. saveToXml forces the element name to PageLibraryItemEntity so the controller
 * event loader selects this surrogate. loadXML builds the item through the base class before
 * reading IsWiki.
 */
using System.Xml;

namespace Brabefen.Replicator.XmlSerialization.XmlMinimal
{
    internal class PageLibraryItemEntityXmlMinimalSurrogate : ReplicatorListItemEntityXmlMinimalSurrogate
    {
        public PageLibraryItemEntityXmlMinimalSurrogate() : base()
        {
        }

        #region saveToXml
        public override XmlElement saveToXml(Brabefen.Entities.IEntity entity, XmlDocument XmlDoc, string XmlNamespace, string ElementName, bool SaveContents)
        {
            // Overrides any caller-supplied name, so the output always matches the name
            // ControllerEventXmlMinimalSurrogate dispatches on.
            ElementName = "PageLibraryItemEntity";
            
            // create base listitem element
            XmlElement element = base.saveToXml(entity, XmlDoc, XmlNamespace, ElementName, SaveContents);
            Replicator.Entities.PageLibraryItemEntity pli = (Replicator.Entities.PageLibraryItemEntity)entity;

            // create additional elements
            if (pli.IsWiki.HasValue)
            {
                // The element is written only when IsWiki has a value. A missing element leaves
                // IsWiki unset on load, so null round trips as null.
                XmlElement ele = (XmlElement)element.AppendChild(XmlSerializationHelpers.CreateElement(XmlDoc, "IsWiki", XmlNamespace));
                ele.InnerText = XmlConvert.ToString(pli.IsWiki.Value);
            }

            return element;
        }
        #endregion

        #region loadXML
        public override object loadXML(XmlElement Element, bool LoadContents, Brabefen.Entities.IEntityFactory EntityFactory)
        {
            Replicator.Entities.ReplicatorListItemEntity item = (Replicator.Entities.ReplicatorListItemEntity)base.loadXML(Element, LoadContents, EntityFactory);
            // The base loader must have produced a PageLibraryItemEntity, or this cast throws.
            Replicator.Entities.PageLibraryItemEntity pli = (Replicator.Entities.PageLibraryItemEntity)item;
            
            if (Element["IsWiki"] != null)
            {
                pli.IsWiki = XmlConvert.ToBoolean(Element["IsWiki"].InnerText);
            }

            return pli;
        }
        #endregion
    }
}
