/*
 * Describes a web site as an entity that can be written to and read back from XML. SaveToXML
 * writes the identifying URLs and title as attributes on every call. It adds content attributes
 * and nested entity elements only when SaveContents is true, and adds "rep:"-prefixed
 * look-and-feel child elements only when SchemaVersion is also above 2. LoadXML first lets the
 * base class read its part, then reads the same names back. It builds nested users, groups, lists
 * and property bags through the supplied IEntityFactory, and reuses some existing child objects
 * instead of replacing them. The three URL setters normalise their slashes, so values that go
 * through them stay in one form in memory and in the XML.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using Brabefen.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;

namespace Brabefen.Replicator.Entities
{
	[DebuggerDisplay("Url = {this.Url}")]
	public class ReplicatorWebEntity : EntityBase, IPlatformEntity, Brabefen.Entities.IWebEntity, Brabefen.Entities.IEntity
	{
		/// <summary>
		/// SaveToXML compares SchemaVersion against the literal 2 rather than this constant; schema
		/// versions 2 and below get no look-and-feel elements.
		/// </summary>
		protected const Int16 XML_MINIMAL_VERSION = 2;

		/// <summary>
		/// Matches the default element name SaveToXML uses when the caller passes no ElementName.
		/// </summary>
		public const String ENTITY_ELEMENT_NAME = "WebEntity";

		/// <summary>
		/// These names match, without their "rep" prefix, the look-and-feel child elements that
		/// SaveToXML writes and LoadXML reads.
		/// </summary>
		internal const String SITE_LOGO_URL_ELEMENT_NAME = "SiteLogoUrl";

		internal const String SITE_LOGO_DESCRIPTION_ELEMENT_NAME = "SiteLogoDescription";

		internal const String SITE_MASTER_PAGE_ELEMENTS_NAME = "SiteMasterPage";

		internal const String DEFAULT_PAGE_URL_ELEMENT_NAME = "DefaultPageUrl";

		internal const String TREE_VIEW_ENABLE = "TreeViewEnabled";

		internal const String QUICK_LAUNCH_ENABLED = "QuickLaunchEnabled";

		internal const String SITE_THEME_ELEMENT_NAME = "SiteTheme";

		internal const String SITE_NAVIGATION_ELEMENT_NAME = "SiteNavigation";

		internal const String APP_PRODUCT_ID_ELEMENT_NAME = "AppProductID";

		internal const String APP_SOURCE_ELEMENT_NAME = "AppSource";

		/// <summary>
		/// Excluded from binary serialization, and neither SaveToXML nor LoadXML touches it, so it
		/// is lost on any round trip.
		/// </summary>
		[NonSerialized]
		private Object _platformEntity;

		private String _serverRelativeUrl;

		private String _parentRelativeUrl;

		private String _siteRelativeUrl;

		public Object PlatformEntity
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

		/// <summary>
		/// On the first read with an empty base name, the current Title is copied into the base and
		/// stored there. After that, later Title changes no longer show here. Example: Title "Team"
		/// gives EntityName "Team", and then setting Title to "Docs" still leaves EntityName as
		/// "Team".
		/// </summary>
		public override string EntityName
		{
			get
			{
				if (string.IsNullOrEmpty(base.EntityName))
				{
					base.EntityName = this.Title;
				}
				return base.EntityName;
			}
			set
			{
				base.EntityName = value;
			}
		}

		/// <summary>
		/// Always reports WebSite, whatever the entity's contents.
		/// </summary>
		public override Brabefen.Entities.LogicalContainerType LogicalContainerType
		{
			get
			{
				return Brabefen.Entities.LogicalContainerType.WebSite;
			}
		}

		/// <summary>
		/// Always true, so the entity is always treated as a container of other entities.
		/// </summary>
		public override bool IsContainer
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// The setter ensures exactly one leading slash is present when none is given, for example
		/// "sites/a" becomes "/sites/a". An empty string becomes "/", and null stays null.
		/// </summary>
		public string ServerRelativeUrl
		{
			get
			{
				return this._serverRelativeUrl;
			}
			set
			{
				this._serverRelativeUrl = value;
				if (this._serverRelativeUrl != null && !this._serverRelativeUrl.StartsWith("/"))
				{
					this._serverRelativeUrl = string.Concat("/", this._serverRelativeUrl);
				}
			}
		}

		/// <summary>
		/// The setter removes one leading slash, for example "/a/b" becomes "a/b". Only the first
		/// slash goes, so "//a" becomes "/a", and null stays null.
		/// </summary>
		public string ParentRelativeUrl
		{
			get
			{
				return this._parentRelativeUrl;
			}
			set
			{
				this._parentRelativeUrl = value;
				if (this._parentRelativeUrl != null && this._parentRelativeUrl.StartsWith("/"))
				{
					this._parentRelativeUrl = this._parentRelativeUrl.Substring(1);
				}
			}
		}

		/// <summary>
		/// Normalised the same way as ParentRelativeUrl: one leading slash is removed and null is
		/// kept.
		/// </summary>
		public string SiteRelativeUrl
		{
			get
			{
				return this._siteRelativeUrl;
			}
			set
			{
				this._siteRelativeUrl = value;
				if (this._siteRelativeUrl != null && this._siteRelativeUrl.StartsWith("/"))
				{
					this._siteRelativeUrl = this._siteRelativeUrl.Substring(1);
				}
			}
		}

		public string Template
		{
			get;
			set;
		}

		public string SiteTemplateFileName
		{
			get;
			set;
		}

		public uint SiteTemplateFileNameLCID
		{
			get;
			set;
		}

		public string Description
		{
			get;
			set;
		}

		public uint? LCID
		{
			get;
			set;
		}

		public uint? Language
		{
			get;
			set;
		}

		public string Title
		{
			get;
			set;
		}

		public string Theme
		{
			get;
			set;
		}

		public bool? UIVersionConfigurationEnabled
		{
			get;
			set;
		}

		public Guid[] Features
		{
			get;
			set;
		}

		public int? UIVersion
		{
			get;
			set;
		}

		public bool? HasUniquePermissions
		{
			get;
			set;
		}

		/// <summary>
		/// Written to and read from the XML attribute "HasPermissionLevels", not under this
		/// property's own name.
		/// </summary>
		public bool? HasUniguePermissionLevels
		{
			get;
			set;
		}

		/// <summary>
		/// Saved with millisecond precision and no time-zone designator. When LoadXML reads such a
		/// value back with RoundtripKind, it has DateTimeKind.Unspecified.
		/// </summary>
		public DateTime ModifiedTime
		{
			get;
			set;
		}

		public bool? InheritNavigation
		{
			get;
			set;
		}

		public IGroupEntity[] AssociatedGroups
		{
			get;
			set;
		}

		public bool? AllowAddOfMissingAssociatedGroups
		{
			get;
			set;
		}

		public IUserEntity ContentAuthor
		{
			get;
			set;
		}

		public IUserEntity ContentEditor
		{
			get;
			set;
		}

		public DateTime ContentModifiedTime
		{
			get;
			set;
		}

		public IListEntity[] Lists
		{
			get;
			set;
		}

		public IPropertyBagEntity PropertyBag
		{
			get;
			set;
		}

		public SPUrlEntity SiteLogoUrl
		{
			get;
			set;
		}

		public string SiteLogoDescription
		{
			get;
			set;
		}

		public string DefaultPageUrl
		{
			get;
			set;
		}

		public SiteMasterPageEntity SiteMasterPage
		{
			get;
			set;
		}

		public Boolean TreeViewEnabled
		{
			get;
			set;
		}

		public Boolean QuickLaunchEnabled
		{
			get;
			set;
		}

		public SiteThemeEntity SiteTheme
		{
			get;
			set;
		}

		public SiteNavigationEntity SiteNavigation
		{
			get;
			set;
		}

		public ReplicatorSiteEntity ParentSite
		{
			get;
			set;
		}

		/// <summary>
		/// Guid.Empty counts as "not set", and SaveToXML leaves out the AppProductID element in
		/// that case.
		/// </summary>
		public Guid AppProductID
		{
			get;
			set;
		}

		/// <summary>
		/// -1 counts as "not set" and is left out by SaveToXML. The default is 0, so a new entity
		/// still writes an AppSource element of 0.
		/// </summary>
		public int AppSource
		{
			get;
			set;
		}

		public ReplicatorWebEntity()
		{
		}

		/// <summary>
		/// The base class creates the element first, and this override then adds attributes and
		/// child elements to it. Attributes and children added earlier are never removed, so
		/// callers get one element that grows with SaveContents and SchemaVersion.
		/// </summary>
		public override XmlElement SaveToXML(XmlDocument XmlDoc, String XmlNamespace, String ElementName, Int16 SchemaVersion, Boolean SaveContents)
		{
			String str = "WebEntity";
			if (!string.IsNullOrEmpty(ElementName))
			{
				str = ElementName;
			}
			// Only for the replicator namespace does the element get a qualified "rep:" name, for
			// example a null ElementName there gives "rep:WebEntity". For any other namespace the
			// name stays unprefixed.
			if (XmlNamespace == "urn:Brabefen-Replicator/1")
			{
				str = string.Format("{0}:{1}", "rep", str);
			}
			XmlElement xmlElement = base.SaveToXML(XmlDoc, XmlNamespace, str, SchemaVersion, SaveContents);
			// Writes an xmlns attribute naming the entities namespace onto the element that the
			// base class returned.
			xmlElement.SetAttribute("xmlns", "urn:Brabefen-Entities/1");
			// These four attributes are written on every call, even with SaveContents false, so a
			// reference-only save still carries the URLs and title.
			xmlElement.Attributes.Append(XmlDoc.CreateAttribute("ServerRelativeUrl")).Value = this.ServerRelativeUrl;
			xmlElement.Attributes.Append(XmlDoc.CreateAttribute("ParentRelativeUrl")).Value = this.ParentRelativeUrl;
			xmlElement.Attributes.Append(XmlDoc.CreateAttribute("SiteRelativeUrl")).Value = this.SiteRelativeUrl;
			xmlElement.Attributes.Append(XmlDoc.CreateAttribute("Title")).Value = this.Title;
			// Inside this block, nullable values are written only when they have a value, so
			// LoadXML can tell "absent" from false or zero. String and non-nullable values are
			// always written.
			if (SaveContents)
			{
				if (this.AllowAddOfMissingAssociatedGroups.HasValue)
				{
					xmlElement.Attributes.Append(XmlDoc.CreateAttribute("AllowAddOfMissingAssociatedGroups")).Value = XmlConvert.ToString(this.AllowAddOfMissingAssociatedGroups.Value);
				}
				if (this.InheritNavigation.HasValue)
				{
					xmlElement.Attributes.Append(XmlDoc.CreateAttribute("InheritNavigation")).Value = XmlConvert.ToString(this.InheritNavigation.Value);
				}
				// Always written here, even when ModifiedTime is the default DateTime.
				xmlElement.Attributes.Append(XmlDoc.CreateAttribute("ModifiedTime")).Value = XmlConvert.ToString(this.ModifiedTime, "yyyy-MM-ddTHH:mm:ss.fff");
				if (this.HasUniquePermissions.HasValue)
				{
					xmlElement.Attributes.Append(XmlDoc.CreateAttribute("HasUniquePermissions")).Value = XmlConvert.ToString(this.HasUniquePermissions.Value);
				}
				if (this.HasUniguePermissionLevels.HasValue)
				{
					xmlElement.Attributes.Append(XmlDoc.CreateAttribute("HasPermissionLevels")).Value = XmlConvert.ToString(this.HasUniguePermissionLevels.Value);
				}
				xmlElement.Attributes.Append(XmlDoc.CreateAttribute("SiteTemplateFileName")).Value = this.SiteTemplateFileName;
				xmlElement.Attributes.Append(XmlDoc.CreateAttribute("SiteTemplateFileNameLCID")).Value = XmlConvert.ToString(this.SiteTemplateFileNameLCID);
				xmlElement.Attributes.Append(XmlDoc.CreateAttribute("Template")).Value = this.Template;
				xmlElement.Attributes.Append(XmlDoc.CreateAttribute("Description")).Value = this.Description;
				xmlElement.Attributes.Append(XmlDoc.CreateAttribute("ContentModifiedTime")).Value = XmlConvert.ToString(this.ContentModifiedTime, "yyyy-MM-ddTHH:mm:ss.fff");
				// Nested users are saved with SaveContents false under fixed element names in the
				// entities namespace. LoadXML looks them up by those same names.
				if (this.ContentAuthor != null)
				{
					XmlElement contentAuthorElement = this.ContentAuthor.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", "ContentAuthor", SchemaVersion, false);
					xmlElement.AppendChild(contentAuthorElement);
				}
				if (this.ContentEditor != null)
				{
					XmlElement contentEditorElement = this.ContentEditor.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", "ContentEditor", SchemaVersion, false);
					xmlElement.AppendChild(contentEditorElement);
				}
				if (this.LCID.HasValue)
				{
					xmlElement.Attributes.Append(XmlDoc.CreateAttribute("LCID")).Value = XmlConvert.ToString(this.LCID.Value);
				}
				if (this.Language.HasValue)
				{
					xmlElement.Attributes.Append(XmlDoc.CreateAttribute("Language")).Value = XmlConvert.ToString(this.Language.Value);
				}
				xmlElement.Attributes.Append(XmlDoc.CreateAttribute("Theme")).Value = this.Theme;
				if (this.UIVersionConfigurationEnabled.HasValue)
				{
					xmlElement.Attributes.Append(XmlDoc.CreateAttribute("UIVersionConfigurationEnabled")).Value = XmlConvert.ToString(this.UIVersionConfigurationEnabled.Value);
				}
				if (this.UIVersion.HasValue)
				{
					xmlElement.Attributes.Append(XmlDoc.CreateAttribute("UIVersion")).Value = XmlConvert.ToString(this.UIVersion.Value);
				}
				// Each GUID becomes one Feature element that carries a FeatureId attribute. An
				// empty array still writes an empty Features element, and LoadXML then leaves
				// Features as it was.
				if (this.Features != null)
				{
					XmlElement featuresElement = XMLHelpers.CreateElement(XmlDoc, "Features", "urn:Brabefen-Entities/1");
					xmlElement.AppendChild(featuresElement);
					Guid[] features = this.Features;
					for (int i = 0; i < features.Length; i++)
					{
						Guid guid = features[i];
						XmlElement featureElement = XMLHelpers.CreateElement(XmlDoc, "Feature", "urn:Brabefen-Entities/1");
						featuresElement.AppendChild(featureElement);
						featureElement.Attributes.Append(XmlDoc.CreateAttribute("FeatureId")).Value = XmlConvert.ToString(guid);
					}
				}
				// Every group is saved under the element name "Group" with SaveContents false.
				// LoadXML rebuilds each one by asking the factory for the name "IGroupEntity".
				if (this.AssociatedGroups != null)
				{
					XmlElement associatedGroupsElement = XMLHelpers.CreateElement(XmlDoc, "AssociatedGroups", "urn:Brabefen-Entities/1");
					xmlElement.AppendChild(associatedGroupsElement);
					IGroupEntity[] associatedGroups = this.AssociatedGroups;
					for (int j = 0; j < associatedGroups.Length; j++)
					{
						XmlElement groupElement = associatedGroups[j].SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", "Group", SchemaVersion, false);
						associatedGroupsElement.AppendChild(groupElement);
					}
				}
				// Each list is saved as "ListEntity". LoadXML asks the factory for each child's
				// local name, so the factory must know "ListEntity".
				if (this.Lists != null)
				{
					XmlElement listsElement = XMLHelpers.CreateElement(XmlDoc, "Lists", "urn:Brabefen-Entities/1");
					xmlElement.AppendChild(listsElement);
					IListEntity[] lists = this.Lists;
					for (int k = 0; k < lists.Length; k++)
					{
						IListEntity listEntity = lists[k];
						listsElement.AppendChild(listEntity.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", "ListEntity", SchemaVersion, false));
					}
				}
				// A property bag with no item properties is not written at all, so it cannot be
				// told apart from a missing one after loading.
				if (this.PropertyBag != null && this.PropertyBag.ItemProperties != null && this.PropertyBag.ItemProperties.Count > 0)
				{
					// Unlike the other nested entities, the property bag receives the caller's
					// SaveContents value, which is true inside this block.
					xmlElement.AppendChild(this.PropertyBag.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", "PropertyBag", SchemaVersion, SaveContents));
				}
			}
			// Example: a save with SchemaVersion 2 and SaveContents true writes everything above
			// but none of the elements below. The child elements below are named in the caller's
			// XmlNamespace with a fixed "rep" prefix.
			if (SaveContents && SchemaVersion > 2)
			{
				if (this.SiteLogoUrl != null)
				{
					XmlElement siteLogoUrlElement = this.SiteLogoUrl.SaveToXML(XmlDoc, XmlNamespace, string.Format("{0}:{1}", "rep", "SiteLogoUrl"), SchemaVersion, SaveContents);
					xmlElement.AppendChild(siteLogoUrlElement);
				}
				if (this.SiteLogoDescription != null)
				{
					xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, string.Format("{0}:{1}", "rep", "SiteLogoDescription"), XmlNamespace)).InnerText = this.SiteLogoDescription;
				}
				if (this.SiteMasterPage != null)
				{
					XmlElement siteMasterPageElement = this.SiteMasterPage.SaveToXML(XmlDoc, XmlNamespace, string.Format("{0}:{1}", "rep", "SiteMasterPage"), SchemaVersion, SaveContents);
					xmlElement.AppendChild(siteMasterPageElement);
				}
				if (this.DefaultPageUrl != null)
				{
					xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, string.Format("{0}:{1}", "rep", "DefaultPageUrl"), XmlNamespace)).InnerText = this.DefaultPageUrl;
				}
				if (this.SiteTheme != null)
				{
					XmlElement siteThemeElement = this.SiteTheme.SaveToXML(XmlDoc, XmlNamespace, string.Format("{0}:{1}", "rep", "SiteTheme"), SchemaVersion, SaveContents);
					xmlElement.AppendChild(siteThemeElement);
				}
				// Both flags are plain booleans, so they are written on every save that reaches
				// this block, as XmlConvert's "true" or "false".
				xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, string.Format("{0}:{1}", "rep", "TreeViewEnabled"), XmlNamespace)).InnerText = XmlConvert.ToString(this.TreeViewEnabled);
				xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, string.Format("{0}:{1}", "rep", "QuickLaunchEnabled"), XmlNamespace)).InnerText = XmlConvert.ToString(this.QuickLaunchEnabled);
				if (this.SiteNavigation != null)
				{
					xmlElement.AppendChild(this.SiteNavigation.SaveToXML(XmlDoc, XmlNamespace, string.Format("{0}:{1}", "rep", "SiteNavigation"), SchemaVersion, SaveContents));
				}
				// AppProductID and AppSource are skipped when they hold their "not set" values of
				// Guid.Empty and -1.
				if (this.AppProductID != Guid.Empty)
				{
					xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, string.Format("{0}:{1}", "rep", "AppProductID"), XmlNamespace)).InnerText = XmlConvert.ToString(this.AppProductID);
				}
				if (this.AppSource != -1)
				{
					xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, string.Format("{0}:{1}", "rep", "AppSource"), XmlNamespace)).InnerText = XmlConvert.ToString(this.AppSource);
				}
			}
			return xmlElement;
		}

		/// <summary>
		/// Reads back what SaveToXML writes. The base class reads first, then the URL attributes
		/// and Title, then content only when LoadContents is true.
		/// </summary>
		public override void LoadXML(XmlElement Element, Boolean LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML(Element, LoadContents, EntityFactory);
			// GetAttribute returns an empty string when the attribute is missing, and the setter
			// would turn that into "/". The check keeps the previous value instead.
			if (!string.IsNullOrEmpty(Element.GetAttribute("ServerRelativeUrl")))
			{
				this.ServerRelativeUrl = Element.GetAttribute("ServerRelativeUrl");
			}
			// These setters are called without a check, so a missing attribute sets the value to
			// an empty string rather than null.
			this.ParentRelativeUrl = Element.GetAttribute("ParentRelativeUrl");
			this.SiteRelativeUrl = Element.GetAttribute("SiteRelativeUrl");
			this.Title = Element.GetAttribute("Title");
			if (LoadContents)
			{
				// Optional attributes are read only when present, so missing ones keep whatever
				// value the entity already had. XmlConvert.ToBoolean accepts "true", "false", "1"
				// or "0" and throws FormatException for anything else.
				if (Element.Attributes["AllowAddOfMissingAssociatedGroups"] != null)
				{
					this.AllowAddOfMissingAssociatedGroups = new Boolean?(XmlConvert.ToBoolean(Element.GetAttribute("AllowAddOfMissingAssociatedGroups")));
				}
				if (Element.Attributes["InheritNavigation"] != null)
				{
					this.InheritNavigation = new Boolean?(XmlConvert.ToBoolean(Element.GetAttribute("InheritNavigation")));
				}
				if (Element.Attributes["ModifiedTime"] != null)
				{
					this.ModifiedTime = XmlConvert.ToDateTime(Element.GetAttribute("ModifiedTime"), XmlDateTimeSerializationMode.RoundtripKind);
				}
				if (Element.Attributes["HasUniquePermissions"] != null)
				{
					this.HasUniquePermissions = new Boolean?(XmlConvert.ToBoolean(Element.GetAttribute("HasUniquePermissions")));
				}
				if (Element.Attributes["HasPermissionLevels"] != null)
				{
					this.HasUniguePermissionLevels = new Boolean?(XmlConvert.ToBoolean(Element.GetAttribute("HasPermissionLevels")));
				}
				// Set unconditionally, so a missing attribute becomes an empty string.
				this.SiteTemplateFileName = Element.GetAttribute("SiteTemplateFileName");
				if (Element.Attributes["SiteTemplateFileNameLCID"] != null)
				{
					this.SiteTemplateFileNameLCID = XmlConvert.ToUInt32(Element.GetAttribute("SiteTemplateFileNameLCID"));
				}
				this.Template = Element.GetAttribute("Template");
				this.Description = Element.GetAttribute("Description");
				if (Element.Attributes["LCID"] != null)
				{
					this.LCID = new uint?(XmlConvert.ToUInt32(Element.GetAttribute("LCID")));
				}
				if (Element.Attributes["Language"] != null)
				{
					this.Language = new uint?(XmlConvert.ToUInt32(Element.GetAttribute("Language")));
				}
				this.Theme = Element.GetAttribute("Theme");
				if (Element.Attributes["UIVersionConfigurationEnabled"] != null)
				{
					this.UIVersionConfigurationEnabled = new bool?(XmlConvert.ToBoolean(Element.GetAttribute("UIVersionConfigurationEnabled")));
				}
				if (Element.Attributes["UIVersion"] != null)
				{
					this.UIVersion = new int?(XmlConvert.ToInt32(Element.GetAttribute("UIVersion")));
				}
				if (Element.Attributes["ContentModifiedTime"] != null)
				{
					this.ContentModifiedTime = XmlConvert.ToDateTime(Element.GetAttribute("ContentModifiedTime"), XmlDateTimeSerializationMode.RoundtripKind);
				}
				// The author and editor elements are looked up in the entities namespace under the
				// names SaveToXML gives them. Each is built as a "UserEntity" from the factory and
				// loaded without contents.
				XmlElement contentAuthorElement = XMLHelpers.GetElement(Element, "ContentAuthor", "urn:Brabefen-Entities/1");
				if (contentAuthorElement != null)
				{
					this.ContentAuthor = (IUserEntity)EntityFactory.CreateEntity("UserEntity");
					this.ContentAuthor.LoadXML(contentAuthorElement, false, EntityFactory);
				}
				XmlElement contentEditorElement = XMLHelpers.GetElement(Element, "ContentEditor", "urn:Brabefen-Entities/1");
				if (contentEditorElement != null)
				{
					this.ContentEditor = (IUserEntity)EntityFactory.CreateEntity("UserEntity");
					this.ContentEditor.LoadXML(contentEditorElement, false, EntityFactory);
				}
				XmlElement featuresElement = XMLHelpers.GetElement(Element, "Features", "urn:Brabefen-Entities/1");
				if (featuresElement != null)
				{
					List<Guid> guids = new List<Guid>();
					foreach (XmlElement childNode in featuresElement)
					{
						Guid guid = XmlConvert.ToGuid(childNode.GetAttribute("FeatureId"));
						guids.Add(guid);
					}
					// The array is replaced only when at least one feature was read. An empty
					// Features element leaves the earlier value in place.
					if (guids.Count > 0)
					{
						this.Features = guids.ToArray();
					}
				}
				// Looked up by name alone, unlike the Features lookup above, which also passes a
				// namespace.
				XmlElement associatedGroupsElement = XMLHelpers.GetElement(Element, "AssociatedGroups");
				if (associatedGroupsElement != null)
				{
					List<IGroupEntity> groupEntities = new List<IGroupEntity>();
					foreach (XmlElement groupElement in associatedGroupsElement)
					{
						IGroupEntity groupEntity = (IGroupEntity)EntityFactory.CreateEntity(typeof(IGroupEntity).Name);
						groupEntity.LoadXML(groupElement, false, EntityFactory);
						groupEntities.Add(groupEntity);
					}
					if (groupEntities.Count > 0)
					{
						this.AssociatedGroups = groupEntities.ToArray();
					}
				}
				if (XMLHelpers.ElementExists(Element, "Lists"))
				{
					XmlElement listsElement = XMLHelpers.GetElement(Element, "Lists");
					if (listsElement != null)
					{
						List<IListEntity> listEntities = new List<IListEntity>();
						foreach (XmlElement listElement in listsElement)
						{
							// The factory decides the concrete list type from the child element's
							// local name. The lists load with this call's LoadContents, which is
							// true here, although SaveToXML saved them with false.
							IListEntity listEntity = (IListEntity)EntityFactory.CreateEntity(listElement.LocalName);
							listEntity.LoadXML(listElement, LoadContents, EntityFactory);
							listEntities.Add(listEntity);
						}
						if (listEntities.Count > 0)
						{
							this.Lists = listEntities.ToArray();
						}
					}
				}
				// The indexer matches a child by its qualified name "PropertyBag". An existing bag
				// is reused and loaded over, not replaced.
				if (Element["PropertyBag"] != null)
				{
					if (this.PropertyBag == null)
					{
						this.PropertyBag = (IPropertyBagEntity)EntityFactory.CreateEntity("PropertyBagEntity");
					}
					this.PropertyBag.LoadXML(Element["PropertyBag"], LoadContents, EntityFactory);
				}
			}
			// No SchemaVersion check is made here. Any look-and-feel elements that are present are
			// read, and the indexer matches their names only with the exact "rep" prefix.
			if (LoadContents)
			{
				String siteLogoUrlName = string.Format("{0}:{1}", "rep", "SiteLogoUrl");
				if (Element[siteLogoUrlName] != null)
				{
					XmlElement siteLogoUrlElement = Element[siteLogoUrlName];
					// SiteLogoUrl, SiteTheme and SiteNavigation reuse an existing object when
					// there is one. SiteMasterPage below is always replaced with a new one.
					if (this.SiteLogoUrl == null)
					{
						this.SiteLogoUrl = new SPUrlEntity();
					}
					this.SiteLogoUrl.LoadXML(siteLogoUrlElement, LoadContents, EntityFactory);
				}
				String siteLogoDescriptionName = string.Format("{0}:{1}", "rep", "SiteLogoDescription");
				if (Element[siteLogoDescriptionName] != null)
				{
					this.SiteLogoDescription = Element[siteLogoDescriptionName].InnerText;
				}
				String siteMasterPageName = string.Format("{0}:{1}", "rep", "SiteMasterPage");
				if (Element[siteMasterPageName] != null)
				{
					XmlElement siteMasterPageElement = Element[siteMasterPageName];
					this.SiteMasterPage = new SiteMasterPageEntity();
					this.SiteMasterPage.LoadXML(siteMasterPageElement, LoadContents, EntityFactory);
				}
				String treeViewEnabledName = string.Format("{0}:{1}", "rep", "TreeViewEnabled");
				if (Element[treeViewEnabledName] != null)
				{
					// Convert.ToBoolean accepts "true" or "false" in any case, which covers what
					// SaveToXML writes, but it throws on "1" or "0".
					this.TreeViewEnabled = Convert.ToBoolean(Element[treeViewEnabledName].InnerText);
				}
				String quickLaunchEnabledName = string.Format("{0}:{1}", "rep", "QuickLaunchEnabled");
				if (Element[quickLaunchEnabledName] != null)
				{
					this.QuickLaunchEnabled = Convert.ToBoolean(Element[quickLaunchEnabledName].InnerText);
				}
				String defaultPageUrlName = string.Format("{0}:{1}", "rep", "DefaultPageUrl");
				if (Element[defaultPageUrlName] != null)
				{
					this.DefaultPageUrl = Element[defaultPageUrlName].InnerText;
				}
				String siteThemeName = string.Format("{0}:{1}", "rep", "SiteTheme");
				if (Element[siteThemeName] != null)
				{
					XmlElement siteThemeElement = Element[siteThemeName];
					if (this.SiteTheme == null)
					{
						this.SiteTheme = new SiteThemeEntity();
					}
					this.SiteTheme.LoadXML(siteThemeElement, LoadContents, EntityFactory);
				}
				String siteNavigationName = string.Format("{0}:{1}", "rep", "SiteNavigation");
				if (Element[siteNavigationName] != null)
				{
					XmlElement siteNavigationElement = Element[siteNavigationName];
					if (this.SiteNavigation == null)
					{
						this.SiteNavigation = new SiteNavigationEntity();
					}
					this.SiteNavigation.LoadXML(siteNavigationElement, LoadContents, EntityFactory);
				}
				String appProductIdName = string.Format("{0}:{1}", "rep", "AppProductID");
				if (Element[appProductIdName] != null)
				{
					// XmlConvert.ToGuid and ToInt32 throw FormatException on text they cannot
					// parse, leaving the remaining elements unread.
					this.AppProductID = XmlConvert.ToGuid(Element[appProductIdName].InnerText);
				}
				String appSourceName = string.Format("{0}:{1}", "rep", "AppSource");
				if (Element[appSourceName] != null)
				{
					this.AppSource = XmlConvert.ToInt32(Element[appSourceName].InnerText);
				}
			}
		}
	}
}
