/*
 * Converts a web part's placement, settings and two property bags into an XML element and rebuilds
 * them from one, so a page's web parts can be replicated. SaveToXML writes the scalar properties
 * as attributes on the element the base class creates, then calls saveWebPartPropertyBag for each
 * non-null bag. LoadXML reads them back and calls loadWebPartPropertyBag to refill the hashtables.
 * Each bag entry records its key, its value's type name and its assembly name, so the loader can
 * find the type with Assembly.Load. Values are written as nested entity XML, as plain text, or as
 * Base64 BinaryFormatter bytes, and the loader picks the matching path from the type it finds.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.WebPartPages;
using Brabefen.Entities;
using System.Runtime.Serialization.Formatters.Binary;
using Lorvevex.Replicator.Utilities;
using Brabefen;
using Brabefen.Replicator.Entities;

namespace Brabefen.Replicator.Entities.LookAndFeel
{
	/// <summary>
	/// Represents a Web Part on a wiki page
	/// </summary>
	[Serializable]
	public class WebPartEntity : EntityBase, IPlatformEntity
	{
		#region Constant identifiers for XML

		#region WebPartEntity

		/// <summary>
		/// Default element name for SaveToXML when the caller passes none. A "rep:" prefix is added
		/// to it later.
		/// </summary>
		private const string ENTITY_ELEMENT_NAME = "WebPartEntity";

		/// <summary>
		/// Attribute names used by both SaveToXML and LoadXML. Renaming one stops previously saved
		/// XML from loading into that property.
		/// </summary>
		private const string REQUIRES_HTTP_CONTEXT_ATTRIBUTE_NAME = "RequiresHTTPContext";
		private const string WEB_RELATIVE_URL_ATTRIBUTE_NAME = "WebRelativeUrl";
		private const string ID_ATTRIBUTE_NAME = "Id";
		private const string LIST_NAME_ATTRIBUTE_NAME = "ListName";
		private const string LIST_ID_PROPERTY_NAME_ATTRIBUTE_NAME = "ListIdPropertyName";
		private const string LIST_ID_PROPERTY_IS_GUID_ATTRIBUTE_NAME = "ListIdPropertyIsGuid";
		private const string WEB_PART_TYPE_STRING_ATTRIBUTE_NAME = "WebPartTypeString";
		private const string ZONE_ID_ATTRIBUTE_NAME = "ZoneId";
		private const string ZONE_INDEX_ATTRIBUTE_NAME = "ZoneIndex";
		private const string IS_CLOSED_ATTRIBUTE_NAME = "IsClosed";
		private const string ORIGIN_PLATFORM_VERSION_ATTRIBUTE_NAME = "OriginPlatformVersion";

		/// <summary>
		/// Child element names for the two bags. LoadXML finds them under the "rep:" prefix,
		/// because that is the prefix saveWebPartPropertyBag gives them.
		/// </summary>
		private const string WEB_PART_PROPERTY_BAG_ELEMENT_NAME = "WebPartPropertyBag";
		private const string CUSTOM_WEB_PART_PROPERTY_BAG_ELEMENT_NAME = "CustomWebPartPropertyBag";

		#endregion

		#region WebPartPropertyBagEntry

		/// <summary>
		/// Entry element names. IEntity values get the first name and all other values the second.
		/// The loader ignores which name was used and decides from the type it finds.
		/// </summary>
		private const string WEB_PART_PROPERTY_ELEMENT_NAME = "WebPartPropertyEntry";
		private const string IENTITY_WEB_PART_PROPERTY_ELEMENT_NAME = "IEntityWebPartPropertyEntry";
        /// <summary>
        /// Attributes on every bag entry. loadWebPartPropertyBag reads all three without a null
        /// check, so an entry that lacks any of them throws a NullReferenceException.
        /// </summary>
        private const string PROPERTY_NAME = "PropertyName";
        private const string PROPERTY_TYPE_NAME = "PropertyTypeName";
        private const string PROPERTY_ASSEMBLY_NAME = "PropertyAssemblyName";
		private const string BASE_VIEW_ID_ATTRIBUTE_NAME = "BaseViewId";
		private const string VIEW_TEXT_ATTRIBUTE_NAME = "ViewText";
		private const string FLAGS_ATTRIBUTE_NAME = "Flags";

		#endregion

		#endregion

		#region Members

		/// <summary>
		/// Marked NonSerialized so runtime serialization of this entity skips the cached platform
		/// object. SaveToXML does not write it either.
		/// </summary>
		[NonSerialized]
		private object _platformEntity;

		#endregion

		#region Constructors

		/// <summary>
		/// Leaves every property at its default, and both bags stay null until they are assigned or
		/// LoadXML finds a bag element.
		/// </summary>
		public WebPartEntity()
		{
		}

		#endregion

		#region Properties

		/// <summary>
		/// Indicates whether this WebPart requires an HTTP context
		/// </summary>
		public bool RequiresHTTPContext { get; set; }

		/// <summary>
		/// The URL of this WebPart page, relative to the web application
		/// </summary>
		public string WebRelativeUrl { get; set; }

		/// <summary>
		/// The ID of the webpart
		/// </summary>
		public Guid Id { get; set; }

		/// <summary>
		/// The name of the List in which this WebPart is stored
		/// </summary>
		public string ListName { get; set; }

		/// <summary>
		/// The name of the property used to store the List ID
		/// </summary>
		public string ListIdPropertyName { get; set; }

		/// <summary>
		/// Indicates whether the List ID property value is a guid
		/// </summary>
		public bool ListIdPropertyIsGuid { get; set; }

		/// <summary>
		/// The property bag of this Web Part
		/// </summary>
		public Hashtable WebPartPropertyBag { get; set; }

		/// <summary>
		/// The custom property bag of this Web Part
		/// </summary>
        public Hashtable CustomWebPartPropertyBag { get; set; }

		/// <summary>
		/// The type string for this WebPart class
		/// </summary>
		public string WebPartTypeString { get; set; }

		/// <summary>
		/// The ID of the zone in which this WebPart is displayed
		/// </summary>
		public string ZoneId { get; set; }

		/// <summary>
		/// The index of this WebPart within its zone
		/// </summary>
		public int ZoneIndex { get; set; }

		/// <summary>
		/// Indicates whether this WebPart is closed
		/// </summary>
		public bool IsClosed { get; set; }

		/// <summary>
		/// BaseViewId and Flags are always written, as 0 when unset. ViewText is written only when
		/// it is not null.
		/// </summary>
		public int BaseViewId { get; set; }

		public string ViewText { get; set; }

		public int Flags { get; set; }

		/// <summary>
		/// Written only when non-empty, unlike the other strings, which are skipped only when null.
		/// </summary>
		public string OriginPlatformVersion { get; set; }

		#endregion

		#region IPlatformEntity

		/// <summary>
		/// A place for the source connection to cache the object that this entity represents, 
		/// so that it doesn't have to go back to the database
		/// </summary>
		public object PlatformEntity
		{
			get
			{
				return _platformEntity;
			}
			set
			{
				_platformEntity = value;
			}
		}
		#endregion

		#region IEntity

		/// <summary>
		/// Element name resolution: a null or empty ElementName gives "WebPartEntity", which
		/// becomes "rep:WebPartEntity". A caller's "x:Part" is used unchanged.
		/// </summary>
		public override System.Xml.XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			string strElementName = WebPartEntity.ENTITY_ELEMENT_NAME;
			if (!string.IsNullOrEmpty(ElementName))
				strElementName = ElementName;

			// Adds the "rep:" prefix only when the name has no colon, so a caller-supplied prefix
			// wins.
			if (strElementName.IndexOf(':') == -1)
				strElementName = String.Format("{0}:{1}", "rep", strElementName);

			// Id is written even when SaveContents is false, so an element without contents still
			// identifies the web part.
			XmlElement srcEntityElement = base.SaveToXML(XmlDoc, XmlNamespace, strElementName, SchemaVersion, SaveContents);
			srcEntityElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.ID_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(Id);

			// Everything below is written only with SaveContents, and LoadXML reads it only with
			// LoadContents.
			if (SaveContents)
			{
				srcEntityElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.REQUIRES_HTTP_CONTEXT_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(RequiresHTTPContext);
				// A null string gets no attribute, so on load that property keeps its current
				// value. An empty string is still written.
				if (this.WebRelativeUrl != null)
					srcEntityElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.WEB_RELATIVE_URL_ATTRIBUTE_NAME)).Value = this.WebRelativeUrl;
				if (this.ListName != null)
					srcEntityElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.LIST_NAME_ATTRIBUTE_NAME)).Value = this.ListName;
				if (this.ListIdPropertyName != null)
					srcEntityElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.LIST_ID_PROPERTY_NAME_ATTRIBUTE_NAME)).Value = this.ListIdPropertyName;
				// Booleans and integers are always written, in XmlConvert's culture-invariant
				// form, for example "true" or "3".
				srcEntityElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.LIST_ID_PROPERTY_IS_GUID_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(ListIdPropertyIsGuid);
				if (this.WebPartTypeString != null)
					srcEntityElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.WEB_PART_TYPE_STRING_ATTRIBUTE_NAME)).Value = this.WebPartTypeString;
				if (this.ZoneId != null)
					srcEntityElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.ZONE_ID_ATTRIBUTE_NAME)).Value = this.ZoneId;
				srcEntityElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.ZONE_INDEX_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(ZoneIndex);
				srcEntityElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.IS_CLOSED_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(IsClosed);

				if (!string.IsNullOrEmpty(this.OriginPlatformVersion))
					srcEntityElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.ORIGIN_PLATFORM_VERSION_ATTRIBUTE_NAME)).Value = this.OriginPlatformVersion;

				srcEntityElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.BASE_VIEW_ID_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(BaseViewId);
				if (ViewText != null)
					srcEntityElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.VIEW_TEXT_ATTRIBUTE_NAME)).Value = this.ViewText;
				srcEntityElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.FLAGS_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(Flags);

				// A bag that is not null but empty still produces an empty element, so on load it
				// comes back as an empty Hashtable rather than null.
				if (this.WebPartPropertyBag != null)
				{
					XmlElement srcWebPartPropertyBagElement = saveWebPartPropertyBag(WebPartPropertyBag, XmlDoc, WebPartEntity.WEB_PART_PROPERTY_BAG_ELEMENT_NAME, XmlNamespace, SchemaVersion, SaveContents);
					srcEntityElement.AppendChild(srcWebPartPropertyBagElement);
				}

                if (this.CustomWebPartPropertyBag != null)
                {
                    XmlElement srcCustomWebPartPropertyBagElement = saveWebPartPropertyBag(CustomWebPartPropertyBag, XmlDoc, WebPartEntity.CUSTOM_WEB_PART_PROPERTY_BAG_ELEMENT_NAME, XmlNamespace, SchemaVersion, SaveContents);
                    srcEntityElement.AppendChild(srcCustomWebPartPropertyBagElement);
                }
			}

			return srcEntityElement;
		}

		/// <summary>
		/// Builds one bag element with a child entry for each non-null value. It is the inverse of
		/// loadWebPartPropertyBag, so the choice of text, binary or entity form must stay in step
		/// with that method.
		/// </summary>
		private XmlElement saveWebPartPropertyBag(Hashtable WebPartPropertyBag, XmlDocument XmlDoc, string ElementName, string XmlNamespace, short SchemaVersion, bool SaveContents)
		{
			if (ElementName.IndexOf(':') == -1)
				ElementName = String.Format("{0}:{1}", "rep", ElementName);

			XmlElement srcWebPartPropertyBagElement = XMLHelpers.CreateElement(XmlDoc, ElementName, XmlNamespace);

			// Hashtable enumeration order is not defined, so the order of entries in the XML can
			// differ between saves of the same bag.
			foreach (DictionaryEntry deWebPartProperty in WebPartPropertyBag)
			{
				object wpProperty = deWebPartProperty.Value;
				// A null value produces no entry, so after a reload that key is absent instead of
				// mapped to null.
				if (wpProperty != null)
				{
					string PROPERTY_ELEMENT_NAME = (wpProperty is IEntity) ? IENTITY_WEB_PART_PROPERTY_ELEMENT_NAME : WEB_PART_PROPERTY_ELEMENT_NAME;
					PROPERTY_ELEMENT_NAME = String.Format("{0}:{1}", "rep", PROPERTY_ELEMENT_NAME);
					XmlElement propertyEntryElement = XMLHelpers.CreateElement(XmlDoc, PROPERTY_ELEMENT_NAME, XmlNamespace);
					// The key is saved through ToString, and the loader adds it back as a string,
					// so non-string keys return as strings.
					propertyEntryElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.PROPERTY_NAME)).Value = deWebPartProperty.Key.ToString();

					string WebPartAssemblyQualifiedName, WebPartFullName;
					// Assembly.FullName includes version, culture and public key token, which the
					// replacements below may strip.
					WebPartAssemblyQualifiedName = wpProperty.GetType().Assembly.FullName;
					WebPartFullName = wpProperty.GetType().FullName;
					// This one type name is written as a different type with a bare assembly name.
					// loadWebPartPropertyBag maps that name once more on the way in.
					if (WebPartFullName == "Lorvevex.PresentationPublisher.Utilities.FieldTypes.ppTargetToField")
					{
						WebPartFullName = "Lorvevex.Replicator.Utilities.FieldTypes.TargetToField";
						WebPartAssemblyQualifiedName = "Lorvevex.Replicator";
					}
					else
					{
						WebPartAssemblyQualifiedName = wpProperty.GetType().Assembly.FullName;
						// Reduces the full display names of these two assemblies to their simple
						// names, so Assembly.Load on the loading side does not depend on a
						// version. The pattern needs the exact culture and token shown, and any
						// other assembly keeps its full name.
						WebPartAssemblyQualifiedName = Regex.Replace(WebPartAssemblyQualifiedName, "Brabefen.Connections.SOM, Version=\\d{1,}.\\d{1,}.\\d{1,}.\\d{1,}, Culture=neutral, PublicKeyToken=76aecb11a2e3448c",
																						"Brabefen.Connections.SOM", RegexOptions.IgnoreCase);
						WebPartAssemblyQualifiedName = Regex.Replace(WebPartAssemblyQualifiedName, "Lorvevex.Replicator, Version=\\d{1,}.\\d{1,}.\\d{1,}.\\d{1,}, Culture=neutral, PublicKeyToken=76aecb11a2e3448c",
																						"Lorvevex.Replicator", RegexOptions.IgnoreCase);
					}
					// These two attributes are all the loader uses to find the value's type.
					propertyEntryElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.PROPERTY_TYPE_NAME)).Value = WebPartFullName;
                    propertyEntryElement.Attributes.Append(XmlDoc.CreateAttribute(WebPartEntity.PROPERTY_ASSEMBLY_NAME)).Value = WebPartAssemblyQualifiedName;

					if (wpProperty is IEntity)
					{
						// Nested entities are saved with an empty element name so they use their
						// own default name. Their element becomes the entry's first child, which
						// is the node the loader reads.
						XmlElement entityElement = ((IEntity)deWebPartProperty.Value).SaveToXML(XmlDoc, XmlNamespace, string.Empty, SchemaVersion, SaveContents);
						propertyEntryElement.AppendChild(entityElement);
						srcWebPartPropertyBagElement.AppendChild(propertyEntryElement);
					}
					else
					{
						//serialize this into Base64 of the byte array, but first ENSURE it's not a primitive type
						var typeUpper = wpProperty.GetType().FullName.ToUpper();
						// The text path covers primitives, enums, strings and Guid. Guid needs its
						// own test because it is a value type but not primitive.
						if (((wpProperty is ValueType) && (wpProperty.GetType().IsPrimitive || wpProperty.GetType().IsEnum)) ||
							wpProperty is String || wpProperty is Guid)
						{
							// Types without a case, such as enums, strings, double and char, fall
							// to ToString. An enum becomes its member name, for example "Right",
							// which Enum.Parse reads back on load.
							switch (typeUpper)
							{
								case "SYSTEM.BOOLEAN":
									var booleanValueType = (bool)wpProperty;
									propertyEntryElement.InnerText = XmlConvert.ToString(booleanValueType);
									break;
								case "SYSTEM.DATETIME":
									var dataValueType = (DateTime)wpProperty;
									propertyEntryElement.InnerText = XmlConvert.ToString(dataValueType, "yyyy-MM-ddTHH:mm:ss.fff");
									break;
								case "SYSTEM.GUID":
									// Guid is rebuilt from its string and written by XmlConvert in
									// hyphenated "D" form, which XmlConvert.ToGuid accepts on
									// load.
									var guidValueType = new Guid(wpProperty.ToString());
									propertyEntryElement.InnerText = XmlConvert.ToString(guidValueType);
									break;
								case "SYSTEM.INT16":
									var int16ValueType = (Int16)wpProperty;
									propertyEntryElement.InnerText = XmlConvert.ToString(int16ValueType);
									break;
								case "SYSTEM.INT32":
									var int32ValueType = (Int32)wpProperty;
									propertyEntryElement.InnerText = XmlConvert.ToString(int32ValueType);
									break;
								case "SYSTEM.INT64":
									var int64ValueType = (Int64)wpProperty;
									propertyEntryElement.InnerText = XmlConvert.ToString(int64ValueType);
									break;
								case "SYSTEM.UINT16":
									var uint16ValueType = (UInt16)wpProperty;
									propertyEntryElement.InnerText = XmlConvert.ToString(uint16ValueType);
									break;
								case "SYSTEM.UINT32":
									var uint32ValueType = (UInt32)wpProperty;
									propertyEntryElement.InnerText = XmlConvert.ToString(uint32ValueType);
									break;
								case "SYSTEM.UINT64":
									var uint64ValueType = (UInt64)wpProperty;
									propertyEntryElement.InnerText = XmlConvert.ToString(uint64ValueType);
									break;
								default:
									propertyEntryElement.InnerText = wpProperty.ToString();
									break;
							}
						}
						else
						{
							// Any other value is binary-serialized and stored as Base64 text. If
							// its type is not marked serializable, Serialize throws and the
							// exception leaves SaveToXML.
							MemoryStream memoryStream = new MemoryStream();

							BinaryFormatter bf = new BinaryFormatter();
							bf.Serialize(memoryStream, wpProperty);

							byte[] WebPartStream = memoryStream.ToArray();
							propertyEntryElement.InnerText = Convert.ToBase64String(WebPartStream);
						}
						srcWebPartPropertyBagElement.AppendChild(propertyEntryElement);
					}
				}
			}

			// Returned even when it has no entries, for the caller to append.
			return srcWebPartPropertyBagElement;
		}

		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			// The base class reads its part first. Id is then read whatever LoadContents is,
			// matching SaveToXML.
			base.LoadXML(Element, LoadContents, EntityFactory);

			if (Element.Attributes[WebPartEntity.ID_ATTRIBUTE_NAME] != null)
				Id = XmlConvert.ToGuid(Element.Attributes[WebPartEntity.ID_ATTRIBUTE_NAME].Value);

			// Each attribute is assigned only when present, so missing ones leave the current
			// values. Malformed boolean or integer text makes XmlConvert throw a FormatException.
			if (LoadContents)
			{
				if (Element.Attributes[WebPartEntity.REQUIRES_HTTP_CONTEXT_ATTRIBUTE_NAME] != null)
					RequiresHTTPContext = XmlConvert.ToBoolean(Element.Attributes[WebPartEntity.REQUIRES_HTTP_CONTEXT_ATTRIBUTE_NAME].Value);
				if (Element.Attributes[WebPartEntity.WEB_RELATIVE_URL_ATTRIBUTE_NAME] != null)
					this.WebRelativeUrl = Element.Attributes[WebPartEntity.WEB_RELATIVE_URL_ATTRIBUTE_NAME].Value;
				if (Element.Attributes[WebPartEntity.LIST_NAME_ATTRIBUTE_NAME] != null)
					this.ListName = Element.Attributes[WebPartEntity.LIST_NAME_ATTRIBUTE_NAME].Value;
				if (Element.Attributes[WebPartEntity.LIST_ID_PROPERTY_NAME_ATTRIBUTE_NAME] != null)
					this.ListIdPropertyName = Element.Attributes[WebPartEntity.LIST_ID_PROPERTY_NAME_ATTRIBUTE_NAME].Value;
				if (Element.Attributes[WebPartEntity.LIST_ID_PROPERTY_IS_GUID_ATTRIBUTE_NAME] != null)
					ListIdPropertyIsGuid = XmlConvert.ToBoolean(Element.Attributes[WebPartEntity.LIST_ID_PROPERTY_IS_GUID_ATTRIBUTE_NAME].Value);
				if (Element.Attributes[WebPartEntity.WEB_PART_TYPE_STRING_ATTRIBUTE_NAME] != null)
					this.WebPartTypeString = Element.Attributes[WebPartEntity.WEB_PART_TYPE_STRING_ATTRIBUTE_NAME].Value;
				if (Element.Attributes[WebPartEntity.ZONE_ID_ATTRIBUTE_NAME] != null)
					this.ZoneId = Element.Attributes[WebPartEntity.ZONE_ID_ATTRIBUTE_NAME].Value;
				if (Element.Attributes[WebPartEntity.ZONE_INDEX_ATTRIBUTE_NAME] != null)
					ZoneIndex = XmlConvert.ToInt32(Element.Attributes[WebPartEntity.ZONE_INDEX_ATTRIBUTE_NAME].Value);
				if (Element.Attributes[WebPartEntity.IS_CLOSED_ATTRIBUTE_NAME] != null)
					IsClosed = XmlConvert.ToBoolean(Element.Attributes[WebPartEntity.IS_CLOSED_ATTRIBUTE_NAME].Value);

				if (Element.Attributes[WebPartEntity.ORIGIN_PLATFORM_VERSION_ATTRIBUTE_NAME] != null)
					this.OriginPlatformVersion = Element.Attributes[WebPartEntity.ORIGIN_PLATFORM_VERSION_ATTRIBUTE_NAME].Value;

				if (Element.Attributes[WebPartEntity.BASE_VIEW_ID_ATTRIBUTE_NAME] != null)
					BaseViewId = XmlConvert.ToInt32(Element.Attributes[WebPartEntity.BASE_VIEW_ID_ATTRIBUTE_NAME].Value);
				if (Element.Attributes[WebPartEntity.VIEW_TEXT_ATTRIBUTE_NAME] != null)
					this.ViewText = Element.Attributes[WebPartEntity.VIEW_TEXT_ATTRIBUTE_NAME].Value;
				if (Element.Attributes[WebPartEntity.FLAGS_ATTRIBUTE_NAME] != null)
					Flags = XmlConvert.ToInt32(Element.Attributes[WebPartEntity.FLAGS_ATTRIBUTE_NAME].Value);

				// The XmlElement indexer matches by qualified name, so the bag is found only under
				// the "rep:" prefix that the save side writes.
				string WEB_PART_PROPERTY_ELEMENT_NAME = String.Format("{0}:{1}", "rep", WebPartEntity.WEB_PART_PROPERTY_BAG_ELEMENT_NAME);
				if (Element[WEB_PART_PROPERTY_ELEMENT_NAME] != null)
				{
					// An existing bag is reused and entries are added into it. Loading a key that
					// is already in it makes Hashtable.Add throw.
					if (this.WebPartPropertyBag == null)
					{
						this.WebPartPropertyBag = new Hashtable();
					}

					XmlElement srcWebPartPropertyBagElement = Element[WEB_PART_PROPERTY_ELEMENT_NAME];
					loadWebPartPropertyBag(this.WebPartPropertyBag, srcWebPartPropertyBagElement, LoadContents, EntityFactory);
				}

                // The custom bag follows the same rules as the main bag, in its own element.
                string CUSTOM_WEB_PART_PROPERTY_ELEMENT_NAME = String.Format("{0}:{1}", "rep", WebPartEntity.CUSTOM_WEB_PART_PROPERTY_BAG_ELEMENT_NAME);
                if (Element[CUSTOM_WEB_PART_PROPERTY_ELEMENT_NAME] != null)
                {
                    if (this.CustomWebPartPropertyBag == null)
                    {
                        this.CustomWebPartPropertyBag = new Hashtable();
                    }

                    XmlElement srcCustomWebPartPropertyBagElement = Element[CUSTOM_WEB_PART_PROPERTY_ELEMENT_NAME];
                    loadWebPartPropertyBag(this.CustomWebPartPropertyBag, srcCustomWebPartPropertyBagElement, LoadContents, EntityFactory);
                }
            }
		}

		/// <summary>
		/// Rebuilds bag entries from child elements. It resolves each entry's type, then chooses
		/// the entity, text or Base64 path the same way saveWebPartPropertyBag did, and adds the
		/// result under the saved key.
		/// </summary>
		private void loadWebPartPropertyBag(Hashtable WebPartPropertyBag, XmlElement WebPartPropertyBagElement, bool LoadContents, IEntityFactory EntityFactory)
		{
			// Every child node must be an element. A text or comment node between entries makes
			// the foreach cast throw.
			foreach (XmlElement WebPartPropertyElement in WebPartPropertyBagElement.ChildNodes)
			{
				string strPropertyName = WebPartPropertyElement.Attributes[WebPartEntity.PROPERTY_NAME].Value;
				string WebPartFullName = WebPartPropertyElement.Attributes[WebPartEntity.PROPERTY_TYPE_NAME].Value;
				string WebPartAssemblyQualifiedName = WebPartPropertyElement.Attributes[WebPartEntity.PROPERTY_ASSEMBLY_NAME].Value;

				// The same version stripping is applied on load, so XML written with full assembly
				// names still loads by simple name.
				WebPartAssemblyQualifiedName = Regex.Replace(WebPartAssemblyQualifiedName, "Brabefen.Connections.SOM, Version=\\d{1,}.\\d{1,}.\\d{1,}.\\d{1,}, Culture=neutral, PublicKeyToken=76aecb11a2e3448c",
																						"Brabefen.Connections.SOM", RegexOptions.IgnoreCase);
				WebPartAssemblyQualifiedName = Regex.Replace(WebPartAssemblyQualifiedName, "Lorvevex.Replicator, Version=\\d{1,}.\\d{1,}.\\d{1,}.\\d{1,}, Culture=neutral, PublicKeyToken=76aecb11a2e3448c",
																					"Lorvevex.Replicator", RegexOptions.IgnoreCase);

				// Example of the mapping: a value saved as
				// Lorvevex.Replicator.Utilities.FieldTypes.TargetToField is loaded as
				// Brabefen.EntityOperations.SOM.FieldTypes.TargetToField from
				// Brabefen.Connections.SOM.
				if (WebPartFullName == "Lorvevex.Replicator.Utilities.FieldTypes.TargetToField")
				{
					WebPartFullName = "Brabefen.EntityOperations.SOM.FieldTypes.TargetToField";
					WebPartAssemblyQualifiedName = "Brabefen.Connections.SOM";
				}
				// Tries the recorded assembly first. If the type is not found, it tries
				// Brabefen.Connections.SOM with the same type name. Load failures of the three
				// caught kinds are ignored, and GetType returns null for a missing type.
				Type WebPartType = null;
				if (!string.IsNullOrEmpty(WebPartFullName) && !string.IsNullOrEmpty(WebPartAssemblyQualifiedName))
				{
					try
					{
						WebPartType = Assembly.Load(WebPartAssemblyQualifiedName).GetType(WebPartFullName);
					}
					catch (TypeLoadException)
					{ }
					catch (System.IO.FileNotFoundException)
					{ }
					catch (BadImageFormatException)
					{ }

					if (WebPartType == null)
					{
						try
						{
							WebPartType = Assembly.Load("Brabefen.Connections.SOM").GetType(WebPartFullName);
						}
						catch (TypeLoadException)
						{ }
						catch (System.IO.FileNotFoundException)
						{ }
						catch (BadImageFormatException)
						{ }
					}
				}
				// If no type was found, the value stays null and the key is still added with null.
				object webPartProperty = default(object);
				if (WebPartType != null)
				{
					var interfaces = WebPartType.GetInterfaces();
					// IEntity values must have a constructor without parameters. Passing true for
					// nonPublic also allows a private one. A missing constructor throws an
					// exception that is not caught here.
					if (interfaces.Any(t => t == typeof(IEntity)))
					{
                        try
                        {
                            webPartProperty = (IEntity)Activator.CreateInstance(WebPartType, true);
                        }
                        catch (System.TypeLoadException) { }
                        if (webPartProperty != null)
						{
							// The nested entity is read from the entry's first child, which is
							// where saveWebPartPropertyBag appended it.
							if (WebPartPropertyElement.FirstChild != null)
							{
								((IEntity)webPartProperty).LoadXML(WebPartPropertyElement.FirstChild as XmlElement, LoadContents, EntityFactory);
							}
						}
					}
					else
					{
						// The type test matches the text test on the save side, so every value
						// written as text is read as text.
						var typeUpper = WebPartType.FullName.ToUpper();
						if ((WebPartType.IsValueType && (WebPartType.IsPrimitive || WebPartType.IsEnum))
							|| typeUpper.Equals("SYSTEM.STRING")
							|| typeUpper.Equals("SYSTEM.GUID"))
						{
							if (WebPartType.IsEnum)
							{
								// Enum.Parse accepts the member name that ToString wrote,
								// including comma-separated flag combinations. An unknown name
								// throws.
								webPartProperty = Enum.Parse(WebPartType, WebPartPropertyElement.InnerText);
								Convert.ChangeType(webPartProperty, WebPartType);
							}
							else
							{
								// Strings fall to the default case and keep the element's text as
								// is. Double, single, byte, sbyte and char are parsed with
								// Convert, which uses the current culture.
								switch (WebPartType.FullName.ToUpper())
								{
									case "SYSTEM.BOOLEAN":
										webPartProperty = XmlConvert.ToBoolean(WebPartPropertyElement.InnerText);
										break;
									case "SYSTEM.DATETIME":
										webPartProperty = XmlConvert.ToDateTime(WebPartPropertyElement.InnerText);
										break;
									case "SYSTEM.GUID":
										webPartProperty = XmlConvert.ToGuid(WebPartPropertyElement.InnerText);
										break;
									case "SYSTEM.INT16":
										webPartProperty = XmlConvert.ToInt16(WebPartPropertyElement.InnerText);
										break;
									case "SYSTEM.INT32":
										webPartProperty = XmlConvert.ToInt32(WebPartPropertyElement.InnerText);
										break;
									case "SYSTEM.INT64":
										webPartProperty = XmlConvert.ToInt64(WebPartPropertyElement.InnerText);
										break;
									case "SYSTEM.UINT16":
										webPartProperty = XmlConvert.ToUInt16(WebPartPropertyElement.InnerText);
										break;
									case "SYSTEM.UINT32":
										webPartProperty = XmlConvert.ToUInt32(WebPartPropertyElement.InnerText);
										break;
									case "SYSTEM.UINT64":
										webPartProperty = XmlConvert.ToUInt64(WebPartPropertyElement.InnerText);
										break;
									case "SYSTEM.DOUBLE":
										webPartProperty = Convert.ToDouble(WebPartPropertyElement.InnerText);
										break;
									case "SYSTEM.SINGLE":
										webPartProperty = Convert.ToSingle(WebPartPropertyElement.InnerText);
										break;
									case "SYSTEM.BYTE":
										webPartProperty = Convert.ToByte(WebPartPropertyElement.InnerText);
										break;
									case "SYSTEM.SBYTE":
										webPartProperty = Convert.ToSByte(WebPartPropertyElement.InnerText);
										break;
									case "SYSTEM.CHAR":
										webPartProperty = Convert.ToChar(WebPartPropertyElement.InnerText);
										break;
									default:
										webPartProperty = WebPartPropertyElement.InnerText;
										break;
								}
							}
						}
						else
						{
                            // The Base64 decode is outside the try block, so malformed text throws
                            // a FormatException and stops the whole load.
                            byte[] byteArray = Convert.FromBase64String(WebPartPropertyElement.InnerText);

                            MemoryStream memoryStream = new MemoryStream();

                            memoryStream.Write(byteArray, 0, byteArray.Length);
                            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);

                            // A deserialization failure leaves the value null. It is traced only
                            // when GeneralSettings.TraceInfo is on.
                            try
                            {
                                BinaryFormatter bf = new BinaryFormatter();
                                webPartProperty = bf.Deserialize(memoryStream);
                            }
                            catch (Exception e)
                            {
                                if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("WebPartEntity::loadWebPartPropertyBag", "Error deserializing property " + strPropertyName, e.ToString());
                            }
                        }
					}
				}
				// Hashtable.Add throws if the same property name appears twice in one bag element
				// or is already in the bag being refilled.
				WebPartPropertyBag.Add(strPropertyName, webPartProperty);
			}
		}
		#endregion
	}
}
