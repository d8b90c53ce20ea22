/*
 * Carries a Guid column value. The constructor parses the item's string value into a Guid, and
 * SaveToXML writes it under a "GuidMetadata" element whatever ElementName is passed. For schema
 * versions above 2, the text goes in a Value child in the urn:Brabefen-Entities/1 namespace; for
 * older versions, it goes in the element's own text. LoadXML reads back either layout.
 */
using System;
using System.Xml;
using Brabefen.Connections;
using Microsoft.SharePoint;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;

namespace Brabefen.EntityOperations.SOM.FieldTypes
{
	[Serializable]
	public class GuidField : Field
	{
		internal GuidField() : base() {}
		internal GuidField(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema) : base(Connection, Web, SPField, ItemVersion, CaptureSchema)
		{
			// A null version, null value or empty string leaves the value unset; a non-empty
			// string that is not a Guid makes the Guid constructor throw a FormatException.
			if(null != ItemVersion && !string.IsNullOrEmpty((string)ItemVersion[SPField.InternalName]))
				SetValue(new Guid((string)ItemVersion[SPField.InternalName]));
		}

		public static implicit operator Guid(GuidField Field) { return (Guid)Field.Value; }
		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			// Create the element and save the base information
			XmlElement XmlElement = base.SaveToXML(XmlDoc, XmlNamespace, "GuidMetadata", SchemaVersion, SaveContents);
			
			// Save the specific data
			if((null != _value) && (SaveContents))
			{
				// For example, with version 3 the Guid is written to a Value child, which is
				// reused if the base call already created one; with version 2, it becomes the
				// element's own text.
				if(SchemaVersion > 2)
				{
					XmlElement inElement = null;
					if(XmlElement["Value"] == null)
					{
						inElement = XmlDoc.CreateElement("Value", "urn:Brabefen-Entities/1");
						XmlElement.AppendChild(inElement);
					}
					else
						inElement = XmlElement["Value"];
					
                    inElement.InnerText = XmlConvert.ToString((Guid)_value);
				}
				else
                    XmlElement.InnerText = XmlConvert.ToString((Guid)_value);
			}

			// Return the element
			return XmlElement;
		}

		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			// The base is told not to load contents so that only this method sets _value.
			base.LoadXML (Element, false, EntityFactory);

			// Load the specific data
			if((LoadContents) && 
				(false == String.IsNullOrEmpty(Element.InnerText)))
			{
				// The older layout is read only when the element's single child is a text node.
				if(null != Element["Value"])
					_value = XmlConvert.ToGuid(Element["Value"].InnerText);
				else if((1 == Element.ChildNodes.Count) && (XmlNodeType.Text == Element.FirstChild.NodeType))
					_value = XmlConvert.ToGuid(Element.InnerText);
			}
		}
	}
}
