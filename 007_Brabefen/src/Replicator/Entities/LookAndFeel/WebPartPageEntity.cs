/*
 * Describes one web part page to be replicated and converts it to and from XML. SaveToXML always
 * writes the page's location attributes. Only when contents are requested does it also write the
 * option flags and the user, file, ordered web parts and connections as child elements. LoadXML
 * reads the same names back with the same split between the two groups. Nested entities save and
 * load themselves, and on load any that are missing are created through the supplied entity
 * factory. The parent view and platform object exist only in memory: they are marked
 * non-serialized and never written to XML.
 */
using System;
using System.Collections;
using System.Xml;
using Brabefen;
using Brabefen.Entities;
using Brabefen.EntityOperations;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;

namespace Brabefen.Replicator.Entities.LookAndFeel
{
	/// <summary>
	/// [Serializable] allows binary serialization of the entity; fields marked [NonSerialized]
	/// below come back null after such a round trip.
	/// </summary>
	[Serializable]
	public class WebPartPageEntity : EntityBase, IPlatformEntity
	{
		/// <summary>
		/// Matches the default element name SaveToXML uses when no name is passed.
		/// </summary>
		public const string ENTITY_ELEMENT_NAME = "WebPartPageEntity";

		private const string WEB_RELATIVE_URL_ATTRIBUTE_NAME = "WebRelativeUrl";

		private const string FILE_LEVEL_ATTRIBUTE_NAME = "FileLevel";

		private const string FILE_NAME_ATTRIBUTE_NAME = "FileName";

		private const string DIR_NAME_ATTRIBUTE_NAME = "DirName";

		private const string PROCESS_UNSUPPORTED_WEB_PARTS_ATTRIBUTE_NAME = "ProcessUnsupportedWebParts";

		private const string WARNING_MESSAGES_ATTRIBUTE_NAME = "WarningMessages";

		private const string IS_WIKI_PAGE_ATTRIBUTE_NAME = "IsWikiPage";

		private const string WEB_PART_SCOPE_ATTRIBUTE_NAME = "WebPartScope";

		private const string CHECK_OUT_PAGE_ATTRIBUTE_NAME = "CheckOutPage";

		private const string CLEAR_PAGE_ATTRIBUTE_NAME = "ClearPage";

		private const string IS_PAGE_VIEW_ATTRIBUTE_NAME = "IsPageView";

		private const string USER_ELEMENT_NAME = "User";

		private const string FILE_ENTITY_ELEMENT_NAME = "FileEntity";

		private const string WEB_PART_LIST_ORDERED_ELEMENT_NAME = "WebPartListOrdered";

		private const string WEB_PART_ELEMENT_NAME = "WebPart";

		private const string WEB_PART_CONNECTIONS_ELEMENT_NAME = "WebPartConnections";

		/// <summary>
		/// Set by callers and never restored by LoadXML; it is also kept out of serialization.
		/// </summary>
		[NonSerialized]
		private ViewEntity _parentView;

		[NonSerialized]
		private object _platformEntity;

		public ReplicatorWebEntity ParentWeb
		{
			get
			{
				// Casts the base ParentEntity, so it throws InvalidCastException if the parent is
				// another entity type and returns null when no parent is set.
				return (ReplicatorWebEntity)base.ParentEntity;
			}
		}

		public ViewEntity ParentView
		{
			get
			{
				return this._parentView;
			}
			set
			{
				this._parentView = value;
			}
		}

		public string WebRelativeUrl { get; set; }

		public int FileLevel { get; set; }

		public string FileName { get; set; }

		public string DirName { get; set; }

		public bool ProcessUnSupportedWebParts { get; set; }

		public IUserEntity User { get; set; }

		public string WarningMessages { get; set; }

		public bool IsWikiPage { get; set; }

		/// <summary>
		/// Stored and written as a plain integer; PresentationType.Page supplies the shared-scope
		/// value.
		/// </summary>
		public int WebPartScope { get; set; }

		/// <summary>
		/// The <see cref="WebPartScope"/> a page's web parts are read in: a page's shared parts.
		/// </summary>
		public static class PresentationType
		{
			/// <summary>
			/// Takes the numeric value of the System.Web shared personalization scope, so
			/// WebPartScope and its XML attribute hold that enum's integer.
			/// </summary>
			public const int Page = (int)System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared;
		}

		public bool CheckOutPage { get; set; }

		public bool ClearPage { get; set; }

		public bool IsPageView { get; set; }

		public FileEntity FileEntity { get; set; }

		/// <summary>
		/// Holds web part entities in page order; SaveToXML casts each item to WebPartEntity, so an
		/// item of another type fails there.
		/// </summary>
		public ArrayList WebPartListOrdered { get; set; }

		public WebPartConnectionsEntity WebPartConnections { get; set; }

		public WebPartPageEntity()
		{
		}

		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			// Falls back to the entity element name when the given name is null or empty.
			string elementName = "WebPartPageEntity";
			if (!string.IsNullOrEmpty(ElementName))
			{
				elementName = ElementName;
			}
			// A name without a colon gets the "rep:" prefix, so "Page" becomes "rep:Page", while
			// "x:Page" is kept as given.
			if (elementName.IndexOf(':') == -1)
			{
				string[] nameParts = new string[3];
				nameParts[0] = "rep";
				nameParts[1] = ":";
				nameParts[2] = elementName;
				elementName = string.Concat(nameParts);
			}
			// The base class creates the element, and the attributes and children below are added
			// to it.
			XmlElement element = base.SaveToXML(XmlDoc, XmlNamespace, elementName, SchemaVersion, SaveContents);
			// Location attributes are written whatever SaveContents is, so a header-only save
			// still identifies the page; null values are omitted rather than written as empty
			// attributes.
			if (this.FileName != null)
			{
				XmlAttribute fileNameAttribute = XmlDoc.CreateAttribute("FileName");
				fileNameAttribute.Value = this.FileName;
				element.Attributes.Append(fileNameAttribute);
			}
			if (this.DirName != null)
			{
				XmlAttribute dirNameAttribute = XmlDoc.CreateAttribute("DirName");
				dirNameAttribute.Value = this.DirName;
				element.Attributes.Append(dirNameAttribute);
			}
			if (this.WebRelativeUrl != null)
			{
				XmlAttribute webRelativeUrlAttribute = XmlDoc.CreateAttribute("WebRelativeUrl");
				webRelativeUrlAttribute.Value = this.WebRelativeUrl;
				element.Attributes.Append(webRelativeUrlAttribute);
			}
			// Everything else is written only with contents; XmlConvert writes the booleans as
			// "true" or "false".
			if (SaveContents)
			{
				XmlAttribute fileLevelAttribute = XmlDoc.CreateAttribute("FileLevel");
				fileLevelAttribute.Value = XmlConvert.ToString(this.FileLevel);
				element.Attributes.Append(fileLevelAttribute);
				XmlAttribute processUnsupportedWebPartsAttribute = XmlDoc.CreateAttribute("ProcessUnsupportedWebParts");
				processUnsupportedWebPartsAttribute.Value = XmlConvert.ToString(this.ProcessUnSupportedWebParts);
				element.Attributes.Append(processUnsupportedWebPartsAttribute);
				if (this.WarningMessages != null)
				{
					XmlAttribute warningMessagesAttribute = XmlDoc.CreateAttribute("WarningMessages");
					warningMessagesAttribute.Value = this.WarningMessages;
					element.Attributes.Append(warningMessagesAttribute);
				}
				XmlAttribute isWikiPageAttribute = XmlDoc.CreateAttribute("IsWikiPage");
				isWikiPageAttribute.Value = XmlConvert.ToString(this.IsWikiPage);
				element.Attributes.Append(isWikiPageAttribute);
				XmlAttribute webPartScopeAttribute = XmlDoc.CreateAttribute("WebPartScope");
				webPartScopeAttribute.Value = XmlConvert.ToString(this.WebPartScope);
				element.Attributes.Append(webPartScopeAttribute);
				XmlAttribute checkOutPageAttribute = XmlDoc.CreateAttribute("CheckOutPage");
				checkOutPageAttribute.Value = XmlConvert.ToString(this.CheckOutPage);
				element.Attributes.Append(checkOutPageAttribute);
				XmlAttribute clearPageAttribute = XmlDoc.CreateAttribute("ClearPage");
				clearPageAttribute.Value = XmlConvert.ToString(this.ClearPage);
				element.Attributes.Append(clearPageAttribute);
				XmlAttribute isPageViewAttribute = XmlDoc.CreateAttribute("IsPageView");
				isPageViewAttribute.Value = XmlConvert.ToString(this.IsPageView);
				element.Attributes.Append(isPageViewAttribute);
				if (this.User != null)
				{
					string[] userNameParts = new string[3];
					userNameParts[0] = "rep";
					userNameParts[1] = ":";
					userNameParts[2] = "User";
					string userElementName = string.Concat(userNameParts);
					// The user is always saved without its own contents, whatever SaveContents is.
					XmlElement userElement = this.User.SaveToXML(XmlDoc, XmlNamespace, userElementName, SchemaVersion, false);
					element.AppendChild(userElement);
				}
				if (this.FileEntity != null)
				{
					XmlElement fileEntityElement = this.FileEntity.SaveToXML(XmlDoc, XmlNamespace, "FileEntity", SchemaVersion, SaveContents);
					element.AppendChild(fileEntityElement);
				}
				if (this.WebPartListOrdered != null)
				{
					string[] webPartListOrderedNameParts = new string[3];
					webPartListOrderedNameParts[0] = "rep";
					webPartListOrderedNameParts[1] = ":";
					webPartListOrderedNameParts[2] = "WebPartListOrdered";
					string webPartListOrderedElementName = string.Concat(webPartListOrderedNameParts);
					XmlElement webPartListOrderedElement = XMLHelpers.CreateElement(XmlDoc, webPartListOrderedElementName, XmlNamespace);
					// Items are written in list order, which is the order in which LoadXML appends
					// them back.
					foreach (WebPartEntity webPartEntity in this.WebPartListOrdered)
					{
						XmlElement webPartElement = webPartEntity.SaveToXML(XmlDoc, XmlNamespace, "WebPart", SchemaVersion, SaveContents);
						webPartListOrderedElement.AppendChild(webPartElement);
					}
					element.AppendChild(webPartListOrderedElement);
				}
				if (this.WebPartConnections != null)
				{
					XmlElement webPartConnectionsElement = this.WebPartConnections.SaveToXML(XmlDoc, XmlNamespace, "WebPartConnections", SchemaVersion, SaveContents);
					element.AppendChild(webPartConnectionsElement);
				}
			}
			return element;
		}

		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			// Base state is loaded first, then this entity's own attributes.
			base.LoadXML(Element, LoadContents, EntityFactory);
			// An absent attribute leaves the current property value untouched, so loading into an
			// existing instance overwrites only what the XML carries.
			if (Element.Attributes["FileName"] != null)
			{
				this.FileName = Element.Attributes["FileName"].Value;
			}
			if (Element.Attributes["DirName"] != null)
			{
				this.DirName = Element.Attributes["DirName"].Value;
			}
			if (Element.Attributes["WebRelativeUrl"] != null)
			{
				this.WebRelativeUrl = Element.Attributes["WebRelativeUrl"].Value;
			}
			if (LoadContents)
			{
				if (Element.Attributes["FileLevel"] != null)
				{
					// XmlConvert throws FormatException on a value that is not a valid integer;
					// the boolean reads below likewise accept only true, false, 1 or 0.
					this.FileLevel = XmlConvert.ToInt32(Element.Attributes["FileLevel"].Value);
				}
				if (Element.Attributes["ProcessUnsupportedWebParts"] != null)
				{
					this.ProcessUnSupportedWebParts = XmlConvert.ToBoolean(Element.Attributes["ProcessUnsupportedWebParts"].Value);
				}
				if (Element.Attributes["WarningMessages"] != null)
				{
					string value = Element.Attributes["WarningMessages"].Value;
					// A whitespace-only message becomes an empty string, and any other value is
					// kept untrimmed. For example "  " gives "" while " x " stays " x ".
					this.WarningMessages = (!string.IsNullOrEmpty(value.Trim()) ? value : string.Empty);
				}
				if (Element.Attributes["IsWikiPage"] != null)
				{
					this.IsWikiPage = XmlConvert.ToBoolean(Element.Attributes["IsWikiPage"].Value);
				}
				if (Element.Attributes["WebPartScope"] != null)
				{
					this.WebPartScope = XmlConvert.ToInt32(Element.Attributes["WebPartScope"].Value);
				}
				if (Element.Attributes["CheckOutPage"] != null)
				{
					this.CheckOutPage = XmlConvert.ToBoolean(Element.Attributes["CheckOutPage"].Value);
				}
				if (Element.Attributes["ClearPage"] != null)
				{
					this.ClearPage = XmlConvert.ToBoolean(Element.Attributes["ClearPage"].Value);
				}
				if (Element.Attributes["IsPageView"] != null)
				{
					this.IsPageView = XmlConvert.ToBoolean(Element.Attributes["IsPageView"].Value);
				}
				// Child elements are looked up by their prefixed name through the XmlElement
				// indexer, which returns the first matching child or null.
				string userElementName = string.Format("{0}:{1}", "rep", "User");
				if (Element[userElementName] != null)
				{
					// An existing user object is reused and loaded into; the factory is asked for
					// a new one only when none is set.
					if (this.User == null)
					{
						this.User = (IUserEntity)EntityFactory.CreateEntity("UserEntity");
					}
					this.User.LoadXML(Element[userElementName], LoadContents, EntityFactory);
				}
				string fileEntityElementName = string.Format("{0}:{1}", "rep", "FileEntity");
				if (Element[fileEntityElementName] != null)
				{
					if (this.FileEntity == null)
					{
						this.FileEntity = (FileEntity)EntityFactory.CreateEntity("FileEntity");
					}
					this.FileEntity.LoadXML(Element[fileEntityElementName], LoadContents, EntityFactory);
				}
				string webPartListOrderedElementName = string.Format("{0}:{1}", "rep", "WebPartListOrdered");
				if (Element[webPartListOrderedElementName] != null)
				{
					// Loaded web parts are appended, so items already in the list stay ahead of
					// them, and loading twice into one instance doubles the list.
					if (this.WebPartListOrdered == null)
					{
						this.WebPartListOrdered = new ArrayList();
					}
					// The foreach casts each child node to XmlElement, so the container must hold
					// only element nodes; a text or comment node would raise InvalidCastException.
					foreach (XmlElement childNode in Element[webPartListOrderedElementName].ChildNodes)
					{
						IEntity entity = EntityFactory.CreateEntity("WebPartEntity");
						entity.LoadXML(childNode, LoadContents, EntityFactory);
						this.WebPartListOrdered.Add(entity);
					}
				}
				string webPartConnectionsElementName = string.Format("{0}:{1}", "rep", "WebPartConnections");
				if (Element[webPartConnectionsElementName] != null)
				{
					// As with the user and file, an existing connections entity is reused rather
					// than replaced.
					if (this.WebPartConnections == null)
					{
						this.WebPartConnections = (WebPartConnectionsEntity)EntityFactory.CreateEntity("WebPartConnectionsEntity");
					}
					this.WebPartConnections.LoadXML(Element[webPartConnectionsElementName], LoadContents, EntityFactory);
				}
			}
		}

		/// <summary>
		/// Holds the live platform-side object as an untyped object that callers must cast. It is
		/// not written to XML and does not survive serialization.
		/// </summary>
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
