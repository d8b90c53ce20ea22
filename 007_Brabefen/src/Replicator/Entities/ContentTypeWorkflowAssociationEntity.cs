/*
 * Extends a workflow association entity with a content type name and the content type's parent
 * list, and carries both through XML. SaveToXML lets the base write the element, then appends one
 * child element for each value. LoadXML runs the base load and then reads both children back by
 * name. Both methods use the same element-name constants, so renaming a constant on one side only
 * would stop a saved element from loading back.
 */
using System;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{
    [Serializable]
    public class ContentTypeWorkflowAssociationEntity : WorkflowAssociationEntity
    {
        const string CONTENT_TYPE_WORKFLOW_ASSOCIATION_ENTITY_ELEMENT_NAME = "ContentTypeWorkflowAssociationEntity";
        const string CONTENT_TYPE_NAME_ELEMENT_NAME = "ContentTypeName";
        const string CONTENT_TYPE_PARENT_LIST_ELEMENT_NAME = "ContentTypeParentList";

        #region Private Fields

        /// <summary>
        /// Starts as an empty string, whereas the parent list field starts null until it is set.
        /// </summary>
        private string _contentTypeName = string.Empty;
        private string _contentTypeParentList;

        #endregion

        public ContentTypeWorkflowAssociationEntity() { }

        public string ContentTypeName
        {
            get
            {
                return this._contentTypeName;
            }
            set
            {
                this._contentTypeName = value;
            }
        }
    
        public string ContentTypeParentList
        {
            get
            {
                return this._contentTypeParentList;
            }
            set
            {
                this._contentTypeParentList = value;
            }
        }
        #region Serialization 
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {

            // A null or empty ElementName from the caller falls back to this type's own element
            // name.
            string strElementName = CONTENT_TYPE_WORKFLOW_ASSOCIATION_ENTITY_ELEMENT_NAME;
            if (!string.IsNullOrEmpty(ElementName))
            {
                strElementName = ElementName;
            }

            XmlElement XmlContentTypeWorkflowAssociationEntity = base.SaveToXML(XmlDoc, XmlNamespace, strElementName, SchemaVersion, SaveContents);

            // Both children are appended on every save, even when their values are unset, so a
            // saved element always holds them.
            XmlElement XmlContentTypeName = XMLHelpers.CreateElement(XmlDoc, CONTENT_TYPE_NAME_ELEMENT_NAME, XmlNamespace);
            XmlContentTypeName.InnerText = ContentTypeName;
            XmlContentTypeWorkflowAssociationEntity.AppendChild(XmlContentTypeName);


            XmlElement XmlContentTypeParentList = XMLHelpers.CreateElement(XmlDoc, CONTENT_TYPE_PARENT_LIST_ELEMENT_NAME, XmlNamespace);
            XmlContentTypeParentList.InnerText = ContentTypeParentList;
            XmlContentTypeWorkflowAssociationEntity.AppendChild(XmlContentTypeParentList);


            return XmlContentTypeWorkflowAssociationEntity;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);

           // Each child is read with no null check, so the element must contain both; without one,
           // the indexer yields null and reading InnerText throws a NullReferenceException.
           ContentTypeName = Element[CONTENT_TYPE_NAME_ELEMENT_NAME].InnerText;
           ContentTypeParentList = Element[CONTENT_TYPE_PARENT_LIST_ELEMENT_NAME].InnerText;
        }
        #endregion

    }
}
