/*
 * Describes a site column by its internal name plus an optional nested metadata entity. The nested
 * entity is wrapped in a "rep:Field" element on save and rebuilt from that wrapper's first child
 * on load, with the factory choosing its type by local name.
 */
using Brabefen.Entities;
using System;
using System.Xml;

namespace Brabefen.Replicator.Entities
{
	public class SiteColumnEntity : EntityBase, IPlatformEntity
	{
		public const String ENTITY_ELEMENT_NAME = "SiteColumnEntity";

		internal const String INTERNAL_NAME_ATTRIBUTE_NAME = "InternalName";

		internal const String FIELD_XML_ELEMENT_NAME = "FieldXML";

		internal const String FIELD_ELEMENT_NAME = "Field";

		/// <summary>
		/// Excluded from binary serialization and never written to or read from XML.
		/// </summary>
		[NonSerialized]
		private Object _platformEntity;

		public string InternalName
		{
			get;
			set;
		}

		public IMetadataEntity Field
		{
			get;
			set;
		}

		public SiteColumnEntity()
		{
		}

		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			string str = "SiteColumnEntity";
			if (!string.IsNullOrEmpty(ElementName))
			{
				str = ElementName;
			}
			XmlElement xmlElement = base.SaveToXML(XmlDoc, XmlNamespace, str, SchemaVersion, SaveContents);
			// Written on every save, whatever the value of SaveContents.
			xmlElement.Attributes.Append(XmlDoc.CreateAttribute("InternalName")).Value = this.InternalName;
			if (this.Field != null)
			{
				// The wrapper always uses the "rep" prefix in the replicator namespace, whatever
				// XmlNamespace the caller passed. The nested field is saved with an empty element
				// name.
				XmlElement xmlElement1 = XMLHelpers.CreateElement(XmlDoc, "rep", "Field", "urn:Brabefen-Replicator/1");
				xmlElement1.AppendChild(this.Field.SaveToXML(XmlDoc, "urn:Brabefen-Replicator/1", string.Empty, SchemaVersion, SaveContents));
				xmlElement.AppendChild(xmlElement1);
			}
			return xmlElement;
		}

		public override void LoadXML(XmlElement Element, Boolean LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML(Element, LoadContents, EntityFactory);
			// Read only when the attribute is present, so a missing attribute keeps the previous
			// InternalName.
			if (Element.Attributes["InternalName"] != null)
			{
				this.InternalName = Element.Attributes["InternalName"].Value;
			}
			// The lookup passes "rep" as its third argument. Only the wrapper's first child is
			// taken, and a wrapper with no children leaves Field as it was.
			if (XMLHelpers.ElementExists(Element, "Field", "rep"))
			{
				XmlElement element = (XmlElement)XMLHelpers.GetElement(Element, "Field", "rep").FirstChild;
				if (element != null)
				{
					this.Field = (IMetadataEntity)EntityFactory.CreateEntity(element.LocalName);
					this.Field.LoadXML(element, LoadContents, EntityFactory);
				}
			}
		}

		public object PlatformEntity
		{
			get
			{
				return this._platformEntity;
			}
			set
			{
				this._platformEntity = value;
			}
		}
	}
}
