using System;
using System.Xml;
using Brabefen.Entities;
namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// Just like a WorkflowAssociationEntity, except it also has a List Title
    /// </summary>
    [Serializable]
    public class ListWorkflowAssociationEntity : WorkflowAssociationEntity
    {

        #region Constants
        private const string LIST_WORKFLOW_ASSOCIATION_ENTITY_ELEMENT_NAME = "ListWorkflowAssociationEntity";
        private const string LIST_TITLE_ELEMENT_NAME = "ListTitle";
        #endregion

        #region Fields
// ReSharper disable InconsistentNaming

        private string _listTitle = string.Empty;
        #endregion
        /// <summary>
        /// Just like a WorkflowAssociationEntity, except also has a List Title
        /// </summary>
        public ListWorkflowAssociationEntity() : base() { }
        /// <summary>
        /// Gets and sets the title of the list that this workflow is associated with
        /// </summary>
        public String ListTitle
        {
            get { return _listTitle; }
            set { _listTitle = value; }
        }

        /// <summary>
        /// An empty ElementName falls back to "ListWorkflowAssociationEntity". ListTitle is
        /// appended after everything the base class writes.
        /// </summary>
        public override System.Xml.XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            string name = LIST_WORKFLOW_ASSOCIATION_ENTITY_ELEMENT_NAME;
            if (!string.IsNullOrEmpty(ElementName))
                name = ElementName;

            XmlElement newElement = base.SaveToXML(XmlDoc, XmlNamespace, name, SchemaVersion, SaveContents);
            ((XmlElement)newElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, LIST_TITLE_ELEMENT_NAME, XmlNamespace))).InnerText = ListTitle;

            return newElement;
        }

        public override void LoadXML(System.Xml.XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);
            // ListTitle is required. If the element is missing, the indexer returns null and
            // reading InnerText throws.
            ListTitle = Element[LIST_TITLE_ELEMENT_NAME].InnerText;
        }
    }
}
