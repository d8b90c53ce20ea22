using System;
using System.Linq;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{
    /// <summary>   A metadata link entity used to persist the source metadata value links information to later 
    ///             be matched with the corresponding new links in a different destination metadata field.</summary>
    /// <seealso cref="IMetadataLinkEntity" />
    /// <seealso cref="EntityBase" />
    [Serializable]
    public class MetadataLinkEntity : EntityBase, IMetadataLinkEntity
    {
        /// <summary>   Gets or sets the title of the link, supports SharePoint fields tokens.</summary>
        public string Title { get; set; }
        
        /// <summary>   Gets or sets the display name of the link, supports SharePoint fields tokens.</summary>
        public string DisplayName { get; set; }
        
        /// <summary>   Gets or sets a value indicating whether the link is to be set as required.</summary>
        public bool Required { get; set; }
        
        /// <summary>   Gets or sets a value indicating whether the link should be hidden.</summary>
        public bool Hidden { get; set; }
        
        /// <summary>   Gets or sets a value indicating whether the link should be added as a link customization.</summary>
        public string Customization { get; set; }
        
        /// <summary>   Gets or sets a value indicating whether the link should be set as read only.</summary>
        public bool ReadOnly { get; set; }

        /// <summary>   Gets or sets the entire SharePoint XML of the link</summary>
        public string Xml { get; set; }

        /// <summary>   Gets or sets the title of the field pertaining to the link.</summary>
        public string FieldTitle { get; set; }

        /// <summary>   Gets or sets the internal name of the field pertaining to the link.</summary>
        public string FieldInternalName { get; set; }

        /// <summary>   Saves the current metadata link entity to an XmlElement.</summary>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // An empty ElementName falls back to "MetadataLink".
            string name = "MetadataLink";
            if (!string.IsNullOrEmpty(ElementName))
                name = ElementName;
            
            XmlElement newElement = base.SaveToXML(XmlDoc, XmlNamespace, name, SchemaVersion, SaveContents);
            // This adds a literal xmlns attribute naming the entities namespace onto the
            // already-built element. It does not change the namespace the element itself was
            // created in.
            newElement.SetAttribute("xmlns", "urn:Brabefen-Entities/1");

            var titleAttribute = XmlDoc.CreateAttribute("Title");
            titleAttribute.Value = Title;
            newElement.Attributes.Append(titleAttribute);

            var displayNameAttribute = XmlDoc.CreateAttribute("DisplayName");
            displayNameAttribute.Value = DisplayName;
            newElement.Attributes.Append(displayNameAttribute);

            var requiredAttribute = XmlDoc.CreateAttribute("Required");
            requiredAttribute.Value = XmlConvert.ToString(Required);
            newElement.Attributes.Append(requiredAttribute);

            var hiddenAttribute = XmlDoc.CreateAttribute("Hidden");
            hiddenAttribute.Value = XmlConvert.ToString(Hidden);
            newElement.Attributes.Append(hiddenAttribute);

            var customizationAttribute = XmlDoc.CreateAttribute("Customization");
            customizationAttribute.Value = Customization;
            newElement.Attributes.Append(customizationAttribute);

            var readonlyAttribute = XmlDoc.CreateAttribute("ReadOnly");
            readonlyAttribute.Value = XmlConvert.ToString(ReadOnly);
            newElement.Attributes.Append(readonlyAttribute);

            var fieldTitleAttribute = XmlDoc.CreateAttribute("FieldTitle");
            fieldTitleAttribute.Value = FieldTitle;
            newElement.Attributes.Append(fieldTitleAttribute);

            var fieldInternalNameAttribute = XmlDoc.CreateAttribute("FieldInternalName");
            fieldInternalNameAttribute.Value = FieldInternalName;
            newElement.Attributes.Append(fieldInternalNameAttribute);

            // The Xml child element is only written when Xml is non-null. An empty string still
            // produces an empty element.
            if (Xml != null)
            {
                var xmlElement = XMLHelpers.CreateElement(XmlDoc, "Xml", "urn:Brabefen-Entities/1");
                xmlElement.InnerText = Xml;
                newElement.AppendChild(xmlElement);
            }
            return newElement;
        }

        /// <summary>   Loads the XmlElement into the current entity.</summary>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);
            Title = Element.GetAttribute("Title");
            DisplayName = Element.GetAttribute("DisplayName");
            // Required, Hidden and ReadOnly must be present. A missing attribute becomes an empty
            // string and Boolean.Parse throws on it.
            Required = Boolean.Parse(Element.GetAttribute("Required"));
            Hidden = Boolean.Parse(Element.GetAttribute("Hidden"));
            Customization = Element.GetAttribute("Customization");
            ReadOnly = Boolean.Parse(Element.GetAttribute("ReadOnly"));
            FieldTitle = Element.GetAttribute("FieldTitle");
            FieldInternalName = Element.GetAttribute("FieldInternalName");
            // When the Xml element is absent, the Xml property keeps its current value instead of
            // being cleared.
            if (Element["Xml"] != null)
            {
                XmlElement xmlElement = Element["Xml"];
                Xml = xmlElement.InnerText;
            }
        }
    }
}
