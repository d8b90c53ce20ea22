/*
 * Holds one permission assignment, pairing a member entity with the names of the permission levels
 * granted to it, and round-trips that pair through XML. SaveToXML writes the base element, then
 * the member as its first child, then a PermissionLevels container with one PermissionLevel
 * element per name. LoadXML reads them back by position, so the member must stay the first child
 * element. The platform object lives in a non-serialized field.
 */
using Brabefen.Entities;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Brabefen.Replicator.Entities
{
	[Serializable]
	public class ReplicatorPermissionEntity : EntityBase, IPermissionEntity, IEntity, IPlatformEntity
	{
		public const string ENTITY_ELEMENT_NAME = "PermissionEntity";

		[NonSerialized]
		private object _platformEntity;

		public IEntity Member
		{
			get;
			set;
		}

		public string[] PermissionNames
		{
			get;
			set;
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

		public ReplicatorPermissionEntity()
		{
		}

		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			string elementName = "PermissionEntity";
			if (!string.IsNullOrEmpty(ElementName))
			{
				elementName = ElementName;
			}
			// Only this namespace gets the "rep" prefix; for example, a null ElementName with this
			// namespace gives "rep:PermissionEntity".
			if (XmlNamespace == "urn:Brabefen-Replicator/1")
			{
				elementName = string.Format("{0}:{1}", "rep", elementName);
			}
			XmlElement xmlElements = base.SaveToXML(XmlDoc, XmlNamespace, elementName, SchemaVersion, SaveContents);
			// Member must be set before saving, and it is written without its contents.
			xmlElements.AppendChild(this.Member.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", string.Empty, SchemaVersion, false));
			XmlElement xmlElements1 = XMLHelpers.CreateElement(XmlDoc, "PermissionLevels", "urn:Brabefen-Entities/1");
			xmlElements.AppendChild(xmlElements1);
			// A null PermissionNames still leaves an empty PermissionLevels element in the output.
			if (this.PermissionNames != null)
			{
				string[] permissionNames = this.PermissionNames;
				for (int i = 0; i < permissionNames.Length; i++)
				{
					string str = permissionNames[i];
					XmlElement xmlElements2 = XMLHelpers.CreateElement(XmlDoc, "PermissionLevel", "urn:Brabefen-Entities/1");
					xmlElements1.AppendChild(xmlElements2);
					xmlElements2.Attributes.Append(XmlDoc.CreateAttribute("EntityName")).Value = str;
				}
			}
			return xmlElements;
		}

		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML(Element, LoadContents, EntityFactory);
			// The first child's element name picks the entity type through the factory, and that
			// member is loaded without contents and with no factory.
			this.Member = EntityFactory.CreateEntity(Element.FirstChild.Name);
			this.Member.LoadXML((XmlElement)Element.FirstChild, false, null);
			List<string> strs = null;
			// Without a PermissionLevels child, PermissionNames keeps its earlier value, and each
			// PermissionLevel child must carry an EntityName attribute.
			if (Element["PermissionLevels"] != null)
			{
				strs = new List<string>();
				foreach (XmlElement childNode in Element["PermissionLevels"].ChildNodes)
				{
					strs.Add(childNode.Attributes["EntityName"].Value);
				}
			}
			if (strs != null)
			{
				this.PermissionNames = strs.ToArray();
			}
		}
	}
}
