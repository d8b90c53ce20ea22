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
	/// Serializable, but the parent view and the platform object are NonSerialized, so both come
	/// back null after deserialization and must be set again.
	/// </summary>
	[Serializable]
	public class WebPartPageEntity : EntityBase, IPlatformEntity
	{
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

		[NonSerialized]
		private ViewEntity _parentView;

		[NonSerialized]
		private object _platformEntity;

		public ReplicatorWebEntity ParentWeb
		{
			get
			{
				// The parent entity must be a ReplicatorWebEntity, or this cast throws.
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

		public int WebPartScope { get; set; }

		/// <summary>
		/// The <see cref="WebPartScope"/> a page's web parts are read in: a page's shared parts.
		/// </summary>
		public static class PresentationType
		{
			public const int Page = (int)System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared;
		}

		public bool CheckOutPage { get; set; }

		public bool ClearPage { get; set; }

		public bool IsPageView { get; set; }

		public FileEntity FileEntity { get; set; }

		public ArrayList WebPartListOrdered { get; set; }

		public WebPartConnectionsEntity WebPartConnections { get; set; }

		public WebPartPageEntity()
		{
		}

		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			string elementName = "WebPartPageEntity";
			if (!string.IsNullOrEmpty(ElementName))
			{
				elementName = ElementName;
			}
			// A name that has no colon gets the "rep" prefix, so "WebPartPageEntity" becomes
			// "rep:WebPartPageEntity". A name that already carries a prefix is used as it is.
			if (elementName.IndexOf(':') == -1)
			{
				string[] str = new string[3];
				str[0] = "rep";
				str[1] = ":";
				string strArrays = elementName;
				str[2] = strArrays;
				elementName = string.Concat(str);
			}
			XmlElement element = base.SaveToXML(XmlDoc, XmlNamespace, elementName, SchemaVersion, SaveContents);
			// A null string is skipped rather than written as an empty attribute. On load, the
			// missing attribute leaves the property as it already was.
			if (this.FileName != null)
			{
				XmlAttribute xmlAttribute = XmlDoc.CreateAttribute("FileName");
				xmlAttribute.Value = this.FileName;
				element.Attributes.Append(xmlAttribute);
			}
			if (this.DirName != null)
			{
				XmlAttribute xmlAttribute1 = XmlDoc.CreateAttribute("DirName");
				xmlAttribute1.Value = this.DirName;
				element.Attributes.Append(xmlAttribute1);
			}
			if (this.WebRelativeUrl != null)
			{
				XmlAttribute xmlAttribute2 = XmlDoc.CreateAttribute("WebRelativeUrl");
				xmlAttribute2.Value = this.WebRelativeUrl;
				element.Attributes.Append(xmlAttribute2);
			}
			// Location attributes are written on every save. Page options and child elements are
			// written only when contents are saved, and LoadXML reads them only when LoadContents
			// is set.
			if (SaveContents)
			{
				// FileLevel, the flags and WebPartScope are always written when contents are
				// saved. A default value such as 0 or false therefore round-trips explicitly and
				// is not taken as missing.
				XmlAttribute xmlAttribute3 = XmlDoc.CreateAttribute("FileLevel");
				xmlAttribute3.Value = XmlConvert.ToString(this.FileLevel);
				element.Attributes.Append(xmlAttribute3);
				XmlAttribute xmlAttribute4 = XmlDoc.CreateAttribute("ProcessUnsupportedWebParts");
				xmlAttribute4.Value = XmlConvert.ToString(this.ProcessUnSupportedWebParts);
				element.Attributes.Append(xmlAttribute4);
				if (this.WarningMessages != null)
				{
					XmlAttribute xmlAttribute5 = XmlDoc.CreateAttribute("WarningMessages");
					xmlAttribute5.Value = this.WarningMessages;
					element.Attributes.Append(xmlAttribute5);
				}
				XmlAttribute xmlAttribute6 = XmlDoc.CreateAttribute("IsWikiPage");
				xmlAttribute6.Value = XmlConvert.ToString(this.IsWikiPage);
				element.Attributes.Append(xmlAttribute6);
				XmlAttribute xmlAttribute7 = XmlDoc.CreateAttribute("WebPartScope");
				xmlAttribute7.Value = XmlConvert.ToString(this.WebPartScope);
				element.Attributes.Append(xmlAttribute7);
				XmlAttribute xmlAttribute8 = XmlDoc.CreateAttribute("CheckOutPage");
				xmlAttribute8.Value = XmlConvert.ToString(this.CheckOutPage);
				element.Attributes.Append(xmlAttribute8);
				XmlAttribute xmlAttribute9 = XmlDoc.CreateAttribute("ClearPage");
				xmlAttribute9.Value = XmlConvert.ToString(this.ClearPage);
				element.Attributes.Append(xmlAttribute9);
				XmlAttribute xmlAttribute10 = XmlDoc.CreateAttribute("IsPageView");
				xmlAttribute10.Value = XmlConvert.ToString(this.IsPageView);
				element.Attributes.Append(xmlAttribute10);
				if (this.User != null)
				{
					string[] xmlNamespace = new string[3];
					xmlNamespace[0] = "rep";
					xmlNamespace[1] = ":";
					string strArrays1 = "User";
					xmlNamespace[2] = strArrays1;
					string str1 = string.Concat(xmlNamespace);
					// The user is always written with SaveContents set to false, whatever this
					// call was given, so only the part of the user that the entity writes without
					// contents is kept.
					XmlElement xmlElement = this.User.SaveToXML(XmlDoc, XmlNamespace, str1, SchemaVersion, false);
					element.AppendChild(xmlElement);
				}
				if (this.FileEntity != null)
				{
					XmlElement xmlElement1 = this.FileEntity.SaveToXML(XmlDoc, XmlNamespace, "FileEntity", SchemaVersion, SaveContents);
					element.AppendChild(xmlElement1);
				}
				if (this.WebPartListOrdered != null)
				{
					string[] strArrays = new string[3];
					strArrays[0] = "rep";
					strArrays[1] = ":";
					string strArrays2 = "WebPartListOrdered";
					strArrays[2] = strArrays2;
					string str2 = string.Concat(strArrays);
					XmlElement xmlElement2 = XMLHelpers.CreateElement(XmlDoc, str2, XmlNamespace);
					// Every item must be a WebPartEntity. The foreach cast throws on anything else
					// in the list.
					foreach (WebPartEntity webPartEntity in this.WebPartListOrdered)
					{
						XmlElement xmlElement3 = webPartEntity.SaveToXML(XmlDoc, XmlNamespace, "WebPart", SchemaVersion, SaveContents);
						xmlElement2.AppendChild(xmlElement3);
					}
					element.AppendChild(xmlElement2);
				}
				if (this.WebPartConnections != null)
				{
					XmlElement xmlElement4 = this.WebPartConnections.SaveToXML(XmlDoc, XmlNamespace, "WebPartConnections", SchemaVersion, SaveContents);
					element.AppendChild(xmlElement4);
				}
			}
			return element;
		}

		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			// The base class reads its own part of the element first. The attributes of this class
			// are then applied over it.
			base.LoadXML(Element, LoadContents, EntityFactory);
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
					// XmlConvert throws on a malformed number or boolean, so a bad attribute stops
					// the load. Properties read before it keep their new values.
					this.FileLevel = XmlConvert.ToInt32(Element.Attributes["FileLevel"].Value);
				}
				if (Element.Attributes["ProcessUnsupportedWebParts"] != null)
				{
					this.ProcessUnSupportedWebParts = XmlConvert.ToBoolean(Element.Attributes["ProcessUnsupportedWebParts"].Value);
				}
				if (Element.Attributes["WarningMessages"] != null)
				{
					string value = Element.Attributes["WarningMessages"].Value;
					// A value that is empty or only whitespace is stored as an empty string, so a
					// blank attribute never leaves spaces in WarningMessages. Any other value is
					// kept as written, untrimmed.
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
				string str = string.Format("{0}:{1}", "rep", "User");
				if (Element[str] != null)
				{
					// An existing child entity is reused and loaded over. A new one is created
					// through the factory only when none is set yet.
					if (this.User == null)
					{
						this.User = (IUserEntity)EntityFactory.CreateEntity("UserEntity");
					}
					this.User.LoadXML(Element[str], LoadContents, EntityFactory);
				}
				string str1 = string.Format("{0}:{1}", "rep", "FileEntity");
				if (Element[str1] != null)
				{
					if (this.FileEntity == null)
					{
						this.FileEntity = (FileEntity)EntityFactory.CreateEntity("FileEntity");
					}
					this.FileEntity.LoadXML(Element[str1], LoadContents, EntityFactory);
				}
				string str2 = string.Format("{0}:{1}", "rep", "WebPartListOrdered");
				if (Element[str2] != null)
				{
					// The list is created only when the element exists, so a page saved without
					// web parts keeps a null list rather than an empty one.
					if (this.WebPartListOrdered == null)
					{
						this.WebPartListOrdered = new ArrayList();
					}
					// Each child element becomes a new WebPartEntity, added in document order, so
					// the saved page order is restored. Entries are appended to any list already
					// present rather than replacing it.
					foreach (XmlElement childNode in Element[str2].ChildNodes)
					{
						IEntity entity = EntityFactory.CreateEntity("WebPartEntity");
						entity.LoadXML(childNode, LoadContents, EntityFactory);
						this.WebPartListOrdered.Add(entity);
					}
				}
				string str3 = string.Format("{0}:{1}", "rep", "WebPartConnections");
				if (Element[str3] != null)
				{
					if (this.WebPartConnections == null)
					{
						this.WebPartConnections = (WebPartConnectionsEntity)EntityFactory.CreateEntity("WebPartConnectionsEntity");
					}
					this.WebPartConnections.LoadXML(Element[str3], LoadContents, EntityFactory);
				}
			}
		}

		/// <summary>
		/// Holds the live platform object for this page. It is never written to XML and is not
		/// serialized.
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
