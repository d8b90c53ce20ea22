/*
 * Describes one permission level as its description, order, 64-bit permission mask and inherited
 * flag, and stores them as attributes on a single XML element. The Users, Groups and Id properties
 * are neither written by SaveToXML nor read by LoadXML. LoadXML mirrors SaveToXML attribute by
 * attribute.
 */
using Brabefen.Entities;
using System;
using System.Xml;

namespace Brabefen.Replicator.Entities
{
	[Serializable]
	public class ReplicatorPermissionLevelEntity : EntityBase, IPlatformEntity, IPermissionLevelEntity, IEntity
	{
		[NonSerialized]
		private object _platformEntity;

		public ReplicatorUserEntity[] Users
		{
			get;
			set;
		}

		public ReplicatorGroupEntity[] Groups
		{
			get;
			set;
		}

		public string Description
		{
			get;
			set;
		}

		public int Order
		{
			get;
			set;
		}

		public ulong Permissions
		{
			get;
			set;
		}

		public int Id
		{
			get;
			set;
		}

		public bool Inherited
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

		public ReplicatorPermissionLevelEntity()
		{
		}

		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			string elementName = "PermissionLevelEntity";
			if (!string.IsNullOrEmpty(ElementName))
			{
				elementName = ElementName;
			}
			// The "rep" prefix depends on the namespace the caller passes, but the element below
			// is always created in the Replicator namespace.
			if (XmlNamespace == "urn:Brabefen-Replicator/1")
			{
				elementName = string.Format("{0}:{1}", "rep", elementName);
			}
			XmlElement xmlElements = base.SaveToXML(XmlDoc, "urn:Brabefen-Replicator/1", elementName, SchemaVersion, SaveContents);
			xmlElements.Attributes.Append(XmlDoc.CreateAttribute("Description")).Value = this.Description;
			// XmlConvert writes culture-independent text; for example, Order 3 becomes "3" and
			// Inherited true becomes "true".
			xmlElements.Attributes.Append(XmlDoc.CreateAttribute("Order")).Value = XmlConvert.ToString(this.Order);
			xmlElements.Attributes.Append(XmlDoc.CreateAttribute("Permissions")).Value = XmlConvert.ToString(this.Permissions);
			xmlElements.Attributes.Append(XmlDoc.CreateAttribute("Inherited")).Value = XmlConvert.ToString(this.Inherited);
			return xmlElements;
		}

		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML(Element, LoadContents, EntityFactory);
			this.Description = Element.GetAttribute("Description");
			// GetAttribute returns an empty string for a missing attribute, and XmlConvert throws
			// FormatException on that, so Order, Permissions and Inherited must all be present.
			this.Order = XmlConvert.ToInt32(Element.GetAttribute("Order"));
			this.Permissions = XmlConvert.ToUInt64(Element.GetAttribute("Permissions"));
			this.Inherited = XmlConvert.ToBoolean(Element.GetAttribute("Inherited"));
		}
	}
}
