using System;
using System.Collections.Generic;
using System.Xml;
using Brabefen.Entities;


namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// A set of social data entities (comments, tags or ratings) of a list
    /// </summary>
    /// <remarks class="Didactic">
    /// <para>Entity Element Local Name: <c>SocialDataSetEntity</c>.</para>
    /// </remarks>
    [Serializable]
    public class SocialDataSetEntity : EntityBase
    {
        /// <summary>
        /// The Xml Element Name of this entity
        /// </summary>
        public const string ENTITY_ELEMENT_NAME = "SocialDataSetEntity";

        /// <summary>
        /// Xml element name representing socialData elements
        /// </summary>
        private const string SOCIAL_DATA_ENTITIES = "SocialDataEntities";//NONLOC

        /// <summary>
        /// Xml element name representing ORIGIN_LIST_NAME
        /// </summary>
        private const string ORIGIN_LIST_NAME = "OriginListName";//NONLOC

        /// <summary>
        /// Xml element name representing LIST_TEMPLATE_TYPE
        /// </summary>
        private const string LIST_TEMPLATE_TYPE = "ListTemplateType";//NONLOC

        /// <summary>
        /// Construtor: Default
        /// </summary>
        public SocialDataSetEntity()
            : base() { }

        /// <summary>
        /// Array of socialData element
        /// </summary>
        public SocialDataEntity[] SocialDataEntities { get; set; }

        /// <summary>
        /// The name of the originating list that the socialData entities came from
        /// </summary>
        public string OriginListName { get; set; }

        /// <summary>
        /// The type of list template that this socialdata set came from
        /// </summary>
        public int ListTemplateType { get; set; }

        #region Methods
        /// <summary>
        /// Serializes variable values to Xml element.
        /// </summary>
        /// <param name="XmlDoc">Xml Document being read.</param>
        /// <param name="XmlNamespace">Namespace URI for this element.</param>
        /// <param name="ElementName">The name of this element.</param>
        /// <param name="SchemaVersion">Schema version being written.</param>      
        /// <returns>Element, null if serialization fails</returns>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // Falls back to the default name and namespace when empty arguments are passed.
            string entityElement = ENTITY_ELEMENT_NAME;//NONLOC
            string nsURI = "urn:Brabefen-Replicator/1";//NONLOC
            if (!string.IsNullOrEmpty(ElementName))
            {
                entityElement = ElementName;
            }
            if (!string.IsNullOrEmpty(XmlNamespace))
            {
                nsURI = XmlNamespace;
            }
            // The "rep" prefix is added only for the default namespace, as in SocialDataEntity.
            if (nsURI == "urn:Brabefen-Replicator/1")//NONLOC
            {
                entityElement = string.Format("{0}:{1}", "rep", entityElement);//NONLOC
            }
            XmlElement nodeEntityRoot = base.SaveToXML(XmlDoc, nsURI, entityElement, SchemaVersion, SaveContents); //eo Define specific element            
            //Fill in attributes
            nodeEntityRoot.Attributes.Append(XmlDoc.CreateAttribute(SocialDataSetEntity.ORIGIN_LIST_NAME)).Value = this.OriginListName;
            // ListTemplateType is always written; 0 is its default when never set.
            nodeEntityRoot.Attributes.Append(XmlDoc.CreateAttribute(SocialDataSetEntity.LIST_TEMPLATE_TYPE)).Value = XmlConvert.ToString(this.ListTemplateType);
            ////Fill in nodes
            if (SocialDataEntities != null && SocialDataEntities.Length > 0)
            {
                XmlElement entitiesElement = XMLHelpers.CreateElement(XmlDoc, SOCIAL_DATA_ENTITIES, nsURI);
                nodeEntityRoot.AppendChild(entitiesElement);
                // Null entries are skipped, so a loaded array can be shorter than the saved one.
                foreach (SocialDataEntity socialDataEntity in SocialDataEntities)
                {
                    if (socialDataEntity != null)
                    {
                        // Each entity is saved under its own default element name with full
                        // contents.
                        entitiesElement.AppendChild(socialDataEntity.SaveToXML(XmlDoc, nsURI, string.Empty, SchemaVersion, true));
                    }
                }
            }
            return nodeEntityRoot;
        } //eo SaveToXML

        /// <summary>
        /// Loads from Xml element
        /// </summary>
        /// <param name="Element">The rep:EntityElementName element.</param>   
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);
            //Load attributes

            if (Element.Attributes[SocialDataSetEntity.ORIGIN_LIST_NAME] != null)
            {
                OriginListName = Element.Attributes[SocialDataSetEntity.ORIGIN_LIST_NAME].Value;
            }

            // A missing attribute leaves ListTemplateType unchanged; a non-numeric value makes
            // XmlConvert throw.
            if (Element.Attributes[SocialDataSetEntity.LIST_TEMPLATE_TYPE] != null)
            {
                ListTemplateType = XmlConvert.ToInt32(Element.Attributes[SocialDataSetEntity.LIST_TEMPLATE_TYPE].Value);
            }

            //Load nodes
            if (Element[SOCIAL_DATA_ENTITIES] != null)
            {
                XmlElement nodeSocialDataEntities = Element[SOCIAL_DATA_ENTITIES];
                List<SocialDataEntity> socialDataEntities = new List<SocialDataEntity>();
                // Every child must be an element; any other node type makes the cast throw.
                foreach (XmlElement nodeSocialDataEntity in nodeSocialDataEntities)
                {
                    SocialDataEntity socialDataEntity = new SocialDataEntity();
                    socialDataEntity.LoadXML(nodeSocialDataEntity, LoadContents, EntityFactory);
                    socialDataEntities.Add(socialDataEntity);
                }
                SocialDataEntities = socialDataEntities.ToArray();
            }
        }//eo LoadXML
        #endregion
    } //eo SocialDataSetEntity
}
