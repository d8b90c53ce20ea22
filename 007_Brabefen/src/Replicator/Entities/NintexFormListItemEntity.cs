using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brabefen.Entities;


namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// List Item Entity for Nintex form list Items. This Entity extends the
    /// ReplicatorListItemEntity allowing us to have a Form List Name and Content Type
    /// on the Entity.
    /// </summary>
    public class NintexFormListItemEntity : ReplicatorListItemEntity
    {
        /// <summary>
        /// The entity event id.
        /// </summary>
        public const int EntityEventId = 20;
        /// <summary>
        /// The ENTITY_ELEMENT_NAME
        /// </summary>
        public const string ENTITY_ELEMENT_NAME = "NintexFormListItemEntity";
        
        /// <summary>
        /// The FormListName
        /// </summary>
        public const string FORM_LIST_NAME = "FormListName";
        
        /// <summary>
        /// Migration FormContent Data
        /// </summary>
        public const string FORM_CONTENTTYPE = "FormContentType";


        /// <summary>
        /// Gets or Sets the name of the list the Nintex form is associated with.
        /// </summary>
        public string FormListName { get; set; }

        /// <summary>
        /// Gets or Sets the list item content type.
        /// </summary>
        public string FormListContentType { get; set; }

        /// <summary>
        /// Returns the Entity as an XML Element so it can be used to send between workers as
        /// payload for the migration
        /// </summary>
        /// <param name="XmlDoc">Document to add for the SaveXML action</param>
        /// <param name="XmlNamespace">The XML Namespace</param>
        /// <param name="ElementName">ElementName to be associated with the Entity</param>
        /// <param name="SchemaVersion">Schema Version for the save</param>
        /// <param name="SaveContents">
        /// Boolean value that indicates whether the contents should be saved or not
        /// </param>
        /// <returns>The XmlElement payload</returns>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            XmlElement Element = base.SaveToXML(XmlDoc, XmlNamespace, String.IsNullOrEmpty(ElementName) ? ENTITY_ELEMENT_NAME : ElementName, SchemaVersion, SaveContents);
            if (SaveContents)
            {
                // The two attributes are written only when SaveContents is true, and they are
                // created without a namespace.
                Element.Attributes.Append(XmlDoc.CreateAttribute(FORM_LIST_NAME)).Value = FormListName;
                Element.Attributes.Append(XmlDoc.CreateAttribute(FORM_CONTENTTYPE)).Value = FormListContentType;
            }
            return Element;
        }

        /// <summary>
        /// Loads the XMLElement payload into the Entity
        /// </summary>
        /// <param name="Element">XmlElement containing the Payload</param>
        /// <param name="LoadContents">Boolean indicating whether or not the contents should be
        /// loaded.</param>
        /// <param name="EntityFactory">EntityFactory responsible for project the entities being
        /// loaded</param>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);
            // They are read only when LoadContents is true. A missing attribute keeps the current
            // value, which is null on a new entity.
            if (LoadContents)
            {
                if (Element.Attributes[FORM_LIST_NAME] != null)
                {
                    FormListName = Element.Attributes[FORM_LIST_NAME].Value;
                }

                if (Element.Attributes[FORM_CONTENTTYPE] != null)
                {
                    FormListContentType = Element.Attributes[FORM_CONTENTTYPE].Value;
                }
            }
        }
    }
}
