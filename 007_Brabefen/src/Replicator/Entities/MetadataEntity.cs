using System;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// Entity that represents a piece of metadata
    /// </summary>
    [Serializable]
    public class MetadataEntity : EntityBase, IMetadataEntity
    {
        #region Constants

        /// <summary>
        /// When no name has been set, the first read copies Title into the base EntityName. Later
        /// changes to Title therefore no longer affect EntityName.
        /// </summary>
        public override string EntityName 
        {
            get
            {
                if (string.IsNullOrEmpty(base.EntityName))
                    base.EntityName = Title;

                return base.EntityName;
            }
            set
            {
                base.EntityName = value;
            }
        }

        #endregion

        /// <summary>
        /// The title of the metadata entity
        /// </summary>
        public virtual String Title { get; set; }
        /// <summary>
        /// The internal name of the metadata entity
        /// </summary>
        public virtual String InternalName { get; set; }
        /// <summary>
        /// The group name of the metadata entity
        /// </summary>
        public virtual String GroupName { get; set; }
        /// <summary>
        /// The read only state of the metadata enitity
        /// </summary>
        public virtual bool ReadOnly { get; set; }
        /// <summary>
        /// The type of the metadata entity
        /// </summary>
        public virtual int MetadataType { get; set; }
        /// <summary>
        /// The field value of the metadata entity.
        /// </summary>
        public virtual object Value { get; set; }

        /// <summary>
        /// Saves the metadata entity to the XML document
        /// </summary>
        /// <param name="XmlDoc">XML document to save the metadata entity to</param>
        /// <param name="XmlNamespace">XML namespace to save the metadata entity to</param>
        /// <param name="ElementName">The name of the element that the entity is being saved to</param>
        /// <param name="SchemaVersion">The schema version to save the entity as</param>
        /// <param name="SaveContents">True if actual contents of entity should be saved, false otherwise</param>
        /// <returns>The XmlElement containing the saved data</returns>
        public override System.Xml.XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // An empty ElementName falls back to "Metadata".
            string name = "Metadata";
            if (!string.IsNullOrEmpty(ElementName))
                name = ElementName;
            XmlElement newElement = base.SaveToXML(XmlDoc, XmlNamespace, name, SchemaVersion, SaveContents);
            XmlAttribute a = XmlDoc.CreateAttribute("Title");
            a.Value = Title;
            newElement.Attributes.Append(a);

            a = XmlDoc.CreateAttribute("InternalName");
            a.Value = InternalName;
            newElement.Attributes.Append(a);

            a = XmlDoc.CreateAttribute("GroupName");
            a.Value = GroupName;
            newElement.Attributes.Append(a);

            a = XmlDoc.CreateAttribute("ReadOnly");
            a.Value = XmlConvert.ToString(ReadOnly);
            newElement.Attributes.Append(a);

            a = XmlDoc.CreateAttribute("MetadataType");
            a.Value = XmlConvert.ToString(MetadataType);
            newElement.Attributes.Append(a);

            // The non-short-circuit & still evaluates both sides, which has no side effects here.
            // Value is only written when it is non-null and SaveContents is true.
            if ((Value != null) & SaveContents)
            {
                // For schema 3 and above the value goes into a child Value element. Older schemas
                // store it as the element's own text, and LoadXML only reads the child element
                // form.
                if (SchemaVersion > 2)
                {
                    var valueElement = XMLHelpers.CreateElement(XmlDoc, "Value", "urn:Brabefen-Entities/1");
                    // Value is written with ToString and read back as a string, so its original
                    // type is not preserved.
                    valueElement.InnerText = Value.ToString();
                    newElement.AppendChild(valueElement);
                }
                else
                {
                    newElement.InnerText = Value.ToString();
                }
            }

            return newElement;
        }

        /// <summary>
        /// Loads the entity from an XML element
        /// </summary>
        /// <param name="Element">The element the entity is loaded from</param>
        /// <param name="LoadContents">True if the contents of the entity should be loaded, false otherwise</param>
        /// <param name="EntityFactory">The IEntityFactory to create the entity type from</param>
        public override void LoadXML(System.Xml.XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);
            Title = Element.GetAttribute("Title");
            InternalName = Element.GetAttribute("InternalName");
            GroupName = Element.GetAttribute("GroupName");
            // ReadOnly and MetadataType must both be present. GetAttribute returns an empty string
            // for a missing attribute, and parsing an empty string throws.
            ReadOnly = Boolean.Parse(Element.GetAttribute("ReadOnly"));
            MetadataType = Int32.Parse(Element.GetAttribute("MetadataType"));
            if (LoadContents && Element["Value"] != null)
                Value = Element["Value"].InnerText;
        }

    }
}
