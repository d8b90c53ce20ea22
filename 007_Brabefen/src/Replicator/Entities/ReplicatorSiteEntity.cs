/*
 * Models a site collection: URL, owners, administrators, activated feature ids, root web and
 * portal URL field. SaveToXML writes the URL attributes every time, adds owners, administrators,
 * features and portal attributes only when SaveContents is set, and always writes RootWeb and
 * PortalUrlField when they exist. LoadXML reads the same split under LoadContents and builds
 * nested users and webs through the entity factory by type name. The content flag used to load
 * must therefore match the one used to save, or required attributes are missing.
 */
using Brabefen.Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

namespace Brabefen.Replicator.Entities
{
	[DebuggerDisplay("Url = {this.Url}")]
	public class ReplicatorSiteEntity : EntityBase, IPlatformEntity, ISiteEntity, IEntity
	{
		public const string ENTITY_ELEMENT_NAME = "SiteEntity";

		private const string PORTAL_URL_FIELD_ELEMENT_NAME = "PortalUrlField";

		private SPUrlEntity _portalUrlField;

		[NonSerialized]
		private object _platformEntity;

		public bool HostHeaderUrl
		{
			get;
			set;
		}

		public SPUrlEntity PortalUrlField
		{
			get
			{
				return this._portalUrlField;
			}
			set
			{
				this._portalUrlField = value;
			}
		}

		/// <summary>
		/// An empty entity name falls back to the Url and is stored in the base, so later reads
		/// return the same value even if Url changes.
		/// </summary>
		public override string EntityName
		{
			get
			{
				if (string.IsNullOrEmpty(base.EntityName))
				{
					base.EntityName = base.Url;
				}
				return base.EntityName;
			}
			set
			{
				base.EntityName = value;
			}
		}

		public override LogicalContainerType LogicalContainerType
		{
			get
			{
				return LogicalContainerType.SiteCollection;
			}
		}

		public override bool IsContainer
		{
			get
			{
				return true;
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

		public IUserEntity Owner
		{
			get;
			set;
		}

		public IUserEntity SecondaryOwner
		{
			get;
			set;
		}

		public int CompatibilityLevel
		{
			get;
			set;
		}

		public string PortalUrl
		{
			get;
			set;
		}

		public string PortalName
		{
			get;
			set;
		}

		public bool UIVersionConfigurationEnabled
		{
			get;
			set;
		}

		public bool UrlTargetsSite
		{
			get;
			set;
		}

		public IUserEntity[] Administrators
		{
			get;
			set;
		}

		public Guid[] Features
		{
			get;
			set;
		}

		public IWebEntity RootWeb
		{
			get;
			set;
		}

		public bool IsWebApplicationAppCatalog
		{
			get;
			set;
		}

		public ReplicatorSiteEntity()
		{
		}

		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			string str = "SiteEntity";
			if (!string.IsNullOrEmpty(ElementName))
			{
				str = ElementName;
			}
			if (XmlNamespace == "urn:Brabefen-Replicator/1")
			{
				str = string.Format("{0}:{1}", "rep", str);
			}
			XmlElement xmlElements = base.SaveToXML(XmlDoc, XmlNamespace, str, SchemaVersion, SaveContents);
			// Writes an xmlns attribute holding the Entities namespace on the produced element.
			xmlElements.SetAttribute("xmlns", "urn:Brabefen-Entities/1");
			xmlElements.Attributes.Append(XmlDoc.CreateAttribute("Url")).Value = base.Url;
			xmlElements.Attributes.Append(XmlDoc.CreateAttribute("HostHeaderUrl")).Value = XmlConvert.ToString(this.HostHeaderUrl);
			if (SaveContents)
			{
				if (this.Owner != null)
				{
					// The owner is saved with its contents, but the secondary owner is not, and
					// LoadXML reads both without contents.
					XmlElement ownerElement = this.Owner.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", "Owner", SchemaVersion, true);
					xmlElements.AppendChild(ownerElement);
				}
				if (this.SecondaryOwner != null)
				{
					XmlElement secondaryOwnerElement = this.SecondaryOwner.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", "SecondaryOwner", SchemaVersion, false);
					xmlElements.AppendChild(secondaryOwnerElement);
				}
				// CompatibilityLevel and UIVersionConfigurationEnabled are written only with
				// contents. LoadXML parses them under LoadContents and would throw FormatException
				// if they were absent.
				xmlElements.Attributes.Append(XmlDoc.CreateAttribute("CompatibilityLevel")).Value = XmlConvert.ToString(this.CompatibilityLevel);
				xmlElements.Attributes.Append(XmlDoc.CreateAttribute("PortalUrl")).Value = this.PortalUrl;
				xmlElements.Attributes.Append(XmlDoc.CreateAttribute("PortalName")).Value = this.PortalName;
				xmlElements.Attributes.Append(XmlDoc.CreateAttribute("UIVersionConfigurationEnabled")).Value = XmlConvert.ToString(this.UIVersionConfigurationEnabled);
				if (this.Administrators != null)
				{
					XmlElement administratorsElement = XMLHelpers.CreateElement(XmlDoc, "Administrators", "urn:Brabefen-Entities/1");
					xmlElements.AppendChild(administratorsElement);
					IUserEntity[] administrators = this.Administrators;
					for (int i = 0; i < administrators.Length; i++)
					{
						// Each administrator is written under its own default element name. On
						// load every child of Administrators is created as a "UserEntity",
						// whatever its name.
						XmlElement administratorElement = administrators[i].SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", string.Empty, SchemaVersion, false);
						administratorsElement.AppendChild(administratorElement);
					}
				}
				if (this.Features != null)
				{
					XmlElement featuresElement = XMLHelpers.CreateElement(XmlDoc, "Features", "urn:Brabefen-Entities/1");
					xmlElements.AppendChild(featuresElement);
					Guid[] features = this.Features;
					for (int j = 0; j < features.Length; j++)
					{
						Guid guid = features[j];
						XmlElement featureElement = XMLHelpers.CreateElement(XmlDoc, "Feature", "urn:Brabefen-Entities/1");
						featuresElement.AppendChild(featureElement);
						// Each feature id becomes a Feature element with the Guid in a FeatureId
						// attribute.
						featureElement.Attributes.Append(XmlDoc.CreateAttribute("FeatureId")).Value = XmlConvert.ToString(guid);
					}
				}
			}
			if (this.RootWeb != null)
			{
				// The root web takes the caller's namespace and content flag. LoadXML accepts it
				// under both "RootWeb" and "rep:RootWeb".
				XmlElement rootWebElement = this.RootWeb.SaveToXML(XmlDoc, XmlNamespace, "RootWeb", SchemaVersion, SaveContents);
				xmlElements.AppendChild(rootWebElement);
			}
			if (this.PortalUrlField != null)
			{
				xmlElements.AppendChild(this.PortalUrlField.SaveToXML(XmlDoc, XmlNamespace, "PortalUrlField", SchemaVersion, true));
			}
			// Written on every save; LoadXML checks for the attribute first, so elements without
			// it leave the flag false.
			xmlElements.Attributes.Append(XmlDoc.CreateAttribute("IsWebApplicationAppCatalog")).Value = XmlConvert.ToString(this.IsWebApplicationAppCatalog);
			return xmlElements;
		}

		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML(Element, LoadContents, EntityFactory);
			// Url and HostHeaderUrl are read whatever LoadContents is, and HostHeaderUrl must be
			// present for XmlConvert.ToBoolean to succeed.
			base.Url = Element.GetAttribute("Url");
			this.HostHeaderUrl = XmlConvert.ToBoolean(Element.GetAttribute("HostHeaderUrl"));
			if (LoadContents)
			{
				if (Element["Owner"] != null)
				{
					this.Owner = (IUserEntity)EntityFactory.CreateEntity("UserEntity");
					this.Owner.LoadXML(Element["Owner"], false, EntityFactory);
				}
				if (Element["SecondaryOwner"] != null)
				{
					this.SecondaryOwner = (IUserEntity)EntityFactory.CreateEntity("UserEntity");
					this.SecondaryOwner.LoadXML(Element["SecondaryOwner"], false, EntityFactory);
				}
				this.CompatibilityLevel = XmlConvert.ToInt32(Element.GetAttribute("CompatibilityLevel"));
				this.PortalUrl = Element.GetAttribute("PortalUrl");
				this.PortalName = Element.GetAttribute("PortalName");
				this.UIVersionConfigurationEnabled = XmlConvert.ToBoolean(Element.GetAttribute("UIVersionConfigurationEnabled"));
				if (Element["Administrators"] != null)
				{
					List<IUserEntity> userEntities = new List<IUserEntity>();
					// Each administrator is loaded with LoadContents, which is true here, even
					// though it was saved without contents.
					foreach (XmlElement childNode in Element["Administrators"])
					{
						IUserEntity platformEntity = (IUserEntity)EntityFactory.CreateEntity("UserEntity");
						platformEntity.LoadXML(childNode, LoadContents, EntityFactory);
						userEntities.Add(platformEntity);
					}
					// An empty Administrators container leaves the property null rather than an
					// empty array, and Features below behaves the same way.
					if (userEntities.Count > 0)
					{
						this.Administrators = userEntities.ToArray();
					}
				}
				if (Element["Features"] != null)
				{
					List<Guid> guids = new List<Guid>();
					foreach (XmlElement feature in Element["Features"])
					{
						Guid guid = XmlConvert.ToGuid(feature.GetAttribute("FeatureId"));
						guids.Add(guid);
					}
					if (guids.Count > 0)
					{
						this.Features = guids.ToArray();
					}
				}
			}
			// When both plain and prefixed root web elements exist, the prefixed one is loaded
			// second and replaces the first.
			if (Element["RootWeb"] != null)
			{
				this.RootWeb = (IWebEntity)EntityFactory.CreateEntity("WebEntity");
				this.RootWeb.LoadXML(Element["RootWeb"], LoadContents, EntityFactory);
			}
			string rootWebName = string.Format("{0}:{1}", "rep", "RootWeb");
			if (Element[rootWebName] != null)
			{
				this.RootWeb = (IWebEntity)EntityFactory.CreateEntity("WebEntity");
				this.RootWeb.LoadXML(Element[rootWebName], LoadContents, EntityFactory);
			}
			string portalUrlFieldName = string.Format("{0}:{1}", "rep", "PortalUrlField");
			// The portal URL field is looked up only under the prefixed name "rep:PortalUrlField"
			// and is always loaded with contents.
			if (Element[portalUrlFieldName] != null)
			{
				this.PortalUrlField = new SPUrlEntity();
				this.PortalUrlField.LoadXML(Element[portalUrlFieldName], true, EntityFactory);
			}
			if (Element.Attributes["IsWebApplicationAppCatalog"] != null)
			{
				this.IsWebApplicationAppCatalog = XmlConvert.ToBoolean(Element.GetAttribute("IsWebApplicationAppCatalog"));
			}
		}
	}
}
