/*
 * Holds the settings of one list view and converts them to and from an XML element. SaveToXML
 * starts from the element the base class returns and adds the identity attributes (Id, plus
 * FileName, DirName and ParentListTitle). Only when SaveContents is true does it also add every
 * other setting, as attributes or as child elements with the 'rep:' prefix. LoadXML reads the same
 * names back under its LoadContents flag. The nested User, AggregationCalendars and WebPartPage
 * entities write and read themselves through their own SaveToXML and LoadXML. A platform object
 * can be attached through PlatformEntity; it is left out of binary serialization and released by
 * Dispose.
 */
namespace Brabefen.Replicator.Entities.LookAndFeel
{
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.Linq;
	using System.Xml;
	using Microsoft.SharePoint;
	using Brabefen.Entities;
	
	using Brabefen.Replicator;
	
	/// <summary>
	/// Binary serialization stores the backing fields of the auto-properties with the object, but
	/// skips the platform object held in _platformEntity.
	/// </summary>
	[Serializable]
    public class ViewEntity : EntityBase, IPlatformEntity, IDisposable
    {
		#region Constants
		/// <summary>
		/// Default element name, used when SaveToXML receives a null or empty ElementName; it is
		/// then written as "rep:ViewEntity".
		/// </summary>
		public const string VIEW_ENTITY_NAME = "ViewEntity";

		/// <summary>
		/// Prefix added to every child element name on save and used again to find those children
		/// on load. LoadXML matches children by their qualified name, so a document that uses
		/// another prefix for these elements would have none of them found.
		/// </summary>
		private const string NAMESPACE_PREFIX = "rep";

		#region XML Element and Attribute Names
		private const string AGGREGATION_CALENDARS_ELEMENT_NAME = "AggregationCalendars";
		private const string USER_ELEMENT_NAME = "User";
		private const string WEB_PART_PAGE_ELEMENT_NAME = "WebPartPage";

		private const string VIEW_FILES_MAPPED_INTERNAL_NAMES_ELEMENT_NAME = "ViewFilesMappedInternalNames";
		private const string VIEW_FILES_MAPPED_INTERNAL_NAME_ELEMENT_NAME = "ViewFilesMappedInternalName";

		private const string VIEW_FILES_MAPPED_FIELD_TITLES_ELEMENT_NAME = "ViewFilesMappedFieldTitles";
		private const string VIEW_FILES_MAPPED_FIELD_TITLE_ELEMENT_NAME = "ViewFilesMappedFieldTitle";

		private const string VIEW_FIELDS_MAPPED_ELEMENT_NAME = "ViewFieldsMapped";
		private const string VIEW_FIELD_MAPPED_ELEMENT_NAME = "ViewFieldMapped";
		/// <summary>
		/// Attribute on each ViewFieldMapped element that holds the Hashtable key; the element's
		/// text holds the value.
		/// </summary>
		private const string VIEW_FIELD_NAME_ATTRIBUTE_NAME = "FieldName";

		private const string QUERY_ELEMENT_NAME = "Query";

		private const string VIEW_FIELDS_ELEMENT_NAME = "ViewFields";
		private const string VIEW_FIELD_ELEMENT_NAME = "ViewField";

		#region Attribute Names
		private const string FILE_NAME_ATTRIBUTE_NAME = "FileName";
		private const string DIR_NAME_ATTRIBUTE_NAME = "DirName";
		private const string PARENT_LIST_TITLE_ATTRIBUTE_NAME = "ParentListTitle";

		private const string IS_PERSONAL_VIEW_ATTRIBUTE_NAME = "IsPersonalView";

		private const string ID_ATTRIBUTE_NAME = "Id";

		private const string AGGREGATIONS_STATUS_ATTRIBUTE_NAME = "AggregationsStatus";
		private const string AGGREGATIONS_ATTRIBUTE_NAME = "Aggregations";

		private const string STYLE_ID_ATTRIBUTE_NAME = "StyleId";

		private const string DEFAULT_VIEW_ATTRIBUTE_NAME = "DefaultView";
		private const string DEFAULT_VIEW_FOR_CONTENT_TYPE_ATTRIBUTE_NAME = "DefaultViewForContentType";

		private const string EDITOR_MODIFIED_ATTRIBUTE_NAME = "EditorModified";

		private const string FORMATS_ATTRIBUTE_NAME = "Formats";

		/// <summary>
		/// These two constants sit among the attribute names, but SaveToXML and LoadXML use them as
		/// child element names.
		/// </summary>
		private const string GROUP_BY_FOOTER_ELEMENT_NAME = "GroupByFooter";
		private const string GROUP_BY_HEADER_ELEMENT_NAME = "GroupByHeader";

		private const string HIDDEN_ATTRIBUTE_NAME = "Hidden";

		private const string INCLUDE_ROOT_FOLDER_ATTRIBUTE_NAME = "IncludeRootFolder";

		private const string MOBILE_DEFAULT_VIEW_ATTRIBUTE_NAME = "MobileDefaultView";

		private const string MOBILE_VIEW_ATTRIBUTE_NAME = "MobileView";

		private const string CONTENT_TYPE_NAME_ATTRIBUTE_NAME = "ContentTypeName";
		private const string CONTENT_TYPE_ID_ATTRIBUTE_NAME = "ContentTypeId";

		private const string OPEN_APPLICATION_EXTENSION_ATTRIBUTE_NAME = "OpenApplicationExtension";

		private const string PAGED_ATTRIBUTE_NAME = "Paged";

		private const string ROW_LIMIT_ATTRIBUTE_NAME = "RowLimit";
		private const string ROW_LIMIT_EXCEEDED_ATTRIBUTE_NAME = "RowLimitExceeded";

		private const string TITLE_RESOURCE_ID_ATTRIBUTE_NAME = "TitleResourceId";

		private const string TOOLBAR_TYPE_ATTRIBUTE_NAME = "ToolbarType";
		private const string TOOLBAR_TEMPLATE_NAME_ATTRIBUTE_NAME = "ToolbarTemplateName";

		/// <summary>
		/// All five of these name child elements whose text holds the matching string property, not
		/// attributes.
		/// </summary>
		private const string VIEW_BODY_ELEMENT_NAME = "ViewBody";
		private const string VIEW_DATA_ELEMENT_NAME = "ViewData";
		private const string VIEW_EMPTY_ELEMENT_NAME = "ViewEmpty";
		private const string VIEW_HEADER_ELEMENT_NAME = "ViewHeader";
		private const string VIEW_FOOTER_ELEMENT_NAME = "ViewFooter";

		private const string VIEW_TYPE_ATTRIBUTE_NAME = "ViewType";

		private const string SCOPE_ATTRIBUTE_NAME = "Scope";

		private const string PARENT_WEB_URL_ATTRIBUTE_NAME = "ParentWebUrl";
		private const string PARENT_LIST_ID_ATTRIBUTE_NAME = "ParentListId";
		private const string SERVER_RELATIVE_URL_ATTRIBUTE_NAME = "ServerRelativeUrl";
		private const string VIEW_PAGE_ATTRIBUTE_NAME = "ViewPage";

		private const string BASE_VIEW_ID_ATTRIBUTE_NAME = "BaseViewId";

		/// <summary>
		/// Both name child elements; their XML content is stored as escaped text rather than as
		/// nested markup.
		/// </summary>
		private const string LIST_VIEW_XML_ELEMENT_NAME = "ListViewXml";
		private const string SCHEMA_XML_ELEMENT_NAME = "SchemaXml";

		private const string THREADED_ATTRIBUTE_NAME = "Threaded";
		private const string IS_DISC_THREADED_ATTRIBUTE_NAME = "IsDiscThreaded";
		private const string IS_DISC_FLAT_ATTRIBUTE_NAME = "IsDiscFlat";

		private const string USER_ID_ATTRIBUTE_NAME = "UserId";
		private const string USER_LOGIN_NAME_ATTRIBUTE_NAME = "UserLoginName";

		private const string ZONE_ID_ATTRIBUTE_NAME = "ZoneId";
		private const string FLAGS_ATTRIBUTE_NAME = "Flags";
		private const string ZONE_INDEX_ATTRIBUTE_NAME = "ZoneIndex";

		private const string SOURCE_SHAREPOINT_VERSION_ATTRIBUTE_NAME = "SourceSharePointVersion";

		/// <summary>
		/// ViewFileContents is a child element, while ViewFileStatus is an attribute on the view
		/// element itself.
		/// </summary>
		private const string VIEW_FILE_CONTENTS_ELEMENT_NAME = "ViewFileContents";
		private const string VIEW_FILE_STATUS_ATTRIBUTE_NAME = "ViewFileStatus";
		#endregion
		#endregion
		#endregion
		#region Declarations
		/// <summary>
		/// Excluded from binary serialization, so a deserialized copy has PlatformEntity null until
		/// it is set again.
		/// </summary>
		[NonSerialized]
		private object _platformEntity;
		#endregion
		#region Properties
		#region Public Properties
		#region XML-Deserialized Properties
		/// <summary>
		/// Handled even when contents are skipped. It is omitted from the XML when null, and
		/// LoadXML then leaves it unchanged.
		/// </summary>
		public string FileName
		{
			get; set;
		}
		public string DirName
		{
			get; set;
		}

		/// <summary>
		/// Written as an attribute with no null check, unlike FileName and DirName, which are
		/// skipped when null.
		/// </summary>
		public string ParentListTitle
		{
			get; set;
		}

		public bool IsPersonalView
		{
			get; set;
		}

		/// <summary>
		/// Saved as a "rep:User" child with its contents flag forced to false, and read back the
		/// same way. LoadXML creates a ReplicatorUserEntity only when none is set.
		/// </summary>
		public IUserEntity User
		{
			get; set;
		}

		/// <summary>
		/// Written unconditionally in XmlConvert's Guid form. A malformed Id attribute makes
		/// LoadXML throw a FormatException from XmlConvert.ToGuid.
		/// </summary>
		public Guid Id
		{
			get; set;
		}

		public string AggregationsStatus
		{
			get; set;
		}
		/// <summary>
		/// Saved with the caller's SaveContents flag. On load a new AggregationCalendarsEntity is
		/// created only when none is set; otherwise the existing one is loaded into.
		/// </summary>
		public AggregationCalendarsEntity AggregationCalendars
		{
			get; set;
		}
		public string Aggregations
		{
			get; set;
		}

		public string StyleId
		{
			get; set;
		}

		/// <summary>
		/// Boolean settings are written by XmlConvert as "true" or "false". On load
		/// XmlConvert.ToBoolean also accepts "1" and "0" and throws FormatException for any other
		/// text.
		/// </summary>
		public bool DefaultView
		{
			get; set;
		}
		public bool DefaultViewForContentType
		{
			get; set;
		}

		public bool EditorModified
		{
			get; set;
		}

		public string Formats
		{
			get; set;
		}

		public string GroupByFooter
		{
			get; set;
		}
		public string GroupByHeader
		{
			get; set;
		}

		public bool Hidden
		{
			get; set;
		}

		public bool IncludeRootFolder
		{
			get; set;
		}

		public bool MobileDefaultView
		{
			get; set;
		}

		public bool MobileView
		{
			get; set;
		}

		public string ContentTypeName
		{
			get; set;
		}
		public string ContentTypeId
		{
			get; set;
		}

		public string OpenApplicationExtension
		{
			get; set;
		}

		public bool Paged
		{
			get; set;
		}

		public string Query
		{
			get; set;
		}

		/// <summary>
		/// Unsigned. On load XmlConvert.ToUInt32 throws for negative text such as "-1" and for
		/// values above 4294967295.
		/// </summary>
		public uint RowLimit
		{
			get; set;
		}
		public string RowLimitExceeded
		{
			get; set;
		}

		public string TitleResourceId
		{
			get; set;
		}

		public string ToolbarType
		{
			get; set;
		}
		public string ToolbarTemplateName
		{
			get; set;
		}

		/// <summary>
		/// Every item must be a string. SaveToXML enumerates the list with a string loop variable,
		/// so a non-string item throws InvalidCastException. LoadXML appends to an existing list
		/// instead of replacing it.
		/// </summary>
		public ArrayList ViewFilesMappedInternalName
		{
			get; set;
		}

		/// <summary>
		/// Same rules as ViewFilesMappedInternalName: string items only, written in list order, and
		/// appended to on load.
		/// </summary>
		public ArrayList ViewFilesMappedFieldTitles
		{
			get; set;
		}

		/// <summary>
		/// Keys become FieldName attributes and values become element text through ToString, so
		/// after a round trip every value is a string. For example, key "Title" with value 5 loads
		/// back as "5".
		/// </summary>
		public Hashtable ViewFieldsMapped
		{
			get; set;
		}

		public string ViewBody
		{
			get; set;
		}
		public string ViewData
		{
			get; set;
		}
		public string ViewEmpty
		{
			get; set;
		}
		public string ViewHeader
		{
			get; set;
		}
		public string ViewFooter
		{
			get; set;
		}

		/// <summary>
		/// Each string becomes one "rep:ViewField" element in collection order. LoadXML adds to an
		/// existing collection rather than clearing it.
		/// </summary>
		public StringCollection ViewFields
		{
			get; set;
		}

		public int ViewType
		{
			get; set;
		}

		public int Scope
		{
			get; set;
		}

		public string ParentWebUrl
		{
			get; set;
		}
		public Guid ParentListId
		{
			get; set;
		}
		public string ServerRelativeUrl
		{
			get; set;
		}
		public string ViewPage
		{
			get; set;
		}

		public int BaseViewId
		{
			get; set;
		}

		public string ListViewXml
		{
			get; set;
		}
		/// <summary>
		/// Stored as element text, so its markup is escaped on save and restored unchanged through
		/// InnerText on load. The isCalendar, isGAANT and isGrid checks scan it and need it to be
		/// non-null.
		/// </summary>
		public string SchemaXml
		{
			get; set;
		}

		public bool Threaded
		{
			get; set;
		}
		public bool IsDiscThreaded
		{
			get; set;
		}
		public bool IsDiscFlat
		{
			get; set;
		}

		/// <summary>
		/// Separate from the User entity; written on every full save, even when User is null.
		/// </summary>
		public int UserId
		{
			get; set;
		}
		public string UserLoginName
		{
			get; set;
		}

		public string ZoneId
		{
			get; set;
		}
		public int Flags
		{
			get; set;
		}
		public int ZoneIndex
		{
			get; set;
		}

		/// <summary>
		/// Written on a full save when set, by calling ToString on it.
		/// </summary>
		public Version SourceSharePointVersion
		{
			get; set;
		}

		public string ViewFileContents
		{
			get; set;
		}
		/// <summary>
		/// Written as the enum member name. LoadXML parses it with case-sensitive Enum.Parse, so
		/// numeric text also parses, but an unknown name throws ArgumentException.
		/// </summary>
		public SPCustomizedPageStatus ViewFileStatus
		{
			get; set;
		}

		/// <summary>
		/// Saved with the caller's SaveContents flag. On load it is created through the entity
		/// factory under the name "WebPartPageEntity", and only when not already set.
		/// </summary>
		public WebPartPageEntity WebPartPage
		{
			get; set;
		}
		#endregion

		/// <summary>
		/// Casts whatever the base class holds as the parent entity. It returns null when there is
		/// no parent and throws InvalidCastException when the parent is another entity type.
		/// </summary>
		public ReplicatorListEntity ParentList
		{
			get
			{
				return (ReplicatorListEntity)this.ParentEntity;
			}
		}

		#region Convenience properties
		/// <summary>
		/// Upper-cases SchemaXml and looks for the substring TYPE="CALENDAR", so Type="Calendar"
		/// matches in any letter case, but single quotes or spaces around the equals sign do not.
		/// As a plain substring test, it also matches any attribute whose name ends in Type, such
		/// as BaseType="Calendar". Throws NullReferenceException when SchemaXml is null.
		/// </summary>
		public bool isCalendar 
		{
			get 
			{
				bool retBool = false;
				if (SchemaXml.ToUpper().Contains("TYPE=\"CALENDAR\""))
				{
					retBool = true;
				}

				return retBool;
			}
		}

		/// <summary>
		/// Same upper-cased substring test as isCalendar, here for TYPE="GANTT". For example,
		/// Type="Gantt" matches, while Type='Gantt' does not.
		/// </summary>
		public bool isGAANT
		{
			get
			{
				bool retBool=false;
				if (SchemaXml.ToUpper().Contains("TYPE=\"GANTT\""))
				{
					retBool= true;
				}
				return retBool;


			}
		}



		/// <summary>
		/// Same upper-cased substring test as isCalendar, here for TYPE="GRID", with the same null
		/// and quoting rules.
		/// </summary>
		public bool isGrid
		{
			get
			{
				bool retBool = false;
				if (SchemaXml.ToUpper().Contains("TYPE=\"GRID\""))
				{
					retBool = true;
				}

				return retBool;
			}
		}


		

		#endregion
		#endregion
		#endregion
        #region Construction
        /// <summary>
        /// Leaves every property at its default: null references, false, zero and an empty Guid. A
        /// full save therefore writes the value-type attributes, but only those reference-typed
        /// settings that have been set.
        /// </summary>
        public ViewEntity()
		{
			
		}
		#endregion
		#region Functions
		#region Public Instance Methods
		/// <summary>
		/// Save this instance to a new <see cref="System.Xml.XmlElement"/>.
		/// </summary>
		/// <param name="XmlDoc">The <see cref="System.Xml.XmlDocument"/> to create the element in.</param>
		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			#region Variable Declarations
			// A name from the caller wins over the default, and any name without a colon gets the
			// "rep" prefix. For example, null gives "rep:ViewEntity", "View" gives "rep:View", and
			// "x:View" is kept as is.
			string elementName = VIEW_ENTITY_NAME;
			XmlElement elmView;
			#region Attributes
			XmlAttribute
				attIsPersonalView;
			#endregion
			#endregion

			#region Get the element name to use
			if (!String.IsNullOrEmpty(ElementName))
			{
				elementName = ElementName;
			}

			if (elementName.IndexOf(':') == -1)
			{
				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, elementName);
			}
			#endregion

			// The base class creates the element and writes its own data first. Everything below
			// is added to the element it returns, so this call must come before any attribute is
			// appended.
			elmView = base.SaveToXML(XmlDoc, XmlNamespace, elementName, SchemaVersion, SaveContents);

			#region Save the data
			#region Attributes
			// Id, FileName, DirName and ParentListTitle are handled outside the SaveContents
			// check, so a header-only save still lets LoadXML restore them.
			elmView.Attributes.Append(XmlDoc.CreateAttribute(ID_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.Id);
			if (this.FileName != null)
			{
				elmView.Attributes.Append(XmlDoc.CreateAttribute(FILE_NAME_ATTRIBUTE_NAME)).Value = this.FileName;
			}
			if (this.DirName != null)
			{
				elmView.Attributes.Append(XmlDoc.CreateAttribute(DIR_NAME_ATTRIBUTE_NAME)).Value = this.DirName;
			}
			// Append returns the attribute it added, so the chained Value assignment sets the
			// attribute that is already on the element.
			elmView.Attributes.Append(XmlDoc.CreateAttribute(PARENT_LIST_TITLE_ATTRIBUTE_NAME)).Value = this.ParentListTitle;
			#endregion
			#region Child Entities, Strings, etc.
			// Everything from here on is written only for a full save. LoadXML reads it only when
			// LoadContents is true, so both flags must be true for these settings to round-trip.
			if (SaveContents)
			{
				attIsPersonalView = XmlDoc.CreateAttribute(IS_PERSONAL_VIEW_ATTRIBUTE_NAME);
				attIsPersonalView.Value = XmlConvert.ToString(this.IsPersonalView);
				elmView.Attributes.Append(attIsPersonalView);

				if (this.User != null)
				{
					XmlElement elmUser;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, USER_ELEMENT_NAME);

					// The user is saved without its contents, matching the false flag LoadXML
					// passes when reading it back.
					elmUser = this.User.SaveToXML(XmlDoc, XmlNamespace, childElementName, SchemaVersion, false);
					elmView.AppendChild(elmUser);
				}

				#region Attributes
				elmView.Attributes.Append(XmlDoc.CreateAttribute(AGGREGATIONS_STATUS_ATTRIBUTE_NAME)).Value = this.AggregationsStatus;
				if (this.AggregationCalendars != null)
				{
					XmlElement elmAggregationCalendars;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, AGGREGATION_CALENDARS_ELEMENT_NAME);

					// The calendars receive SaveContents, which is true inside this block.
					elmAggregationCalendars = this.AggregationCalendars.SaveToXML(XmlDoc, XmlNamespace, childElementName, SchemaVersion, SaveContents);
					elmView.AppendChild(elmAggregationCalendars);
				}
				elmView.Attributes.Append(XmlDoc.CreateAttribute(AGGREGATIONS_ATTRIBUTE_NAME)).Value = this.Aggregations;

				if (this.StyleId != null)
				{
					elmView.Attributes.Append(XmlDoc.CreateAttribute(STYLE_ID_ATTRIBUTE_NAME)).Value = this.StyleId;
				}

				elmView.Attributes.Append(XmlDoc.CreateAttribute(DEFAULT_VIEW_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(DefaultView);
				elmView.Attributes.Append(XmlDoc.CreateAttribute(DEFAULT_VIEW_FOR_CONTENT_TYPE_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(DefaultViewForContentType);
				elmView.Attributes.Append(XmlDoc.CreateAttribute(EDITOR_MODIFIED_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.EditorModified);

				if (this.Formats != null)
				{
					elmView.Attributes.Append(XmlDoc.CreateAttribute(FORMATS_ATTRIBUTE_NAME)).Value = this.Formats;
				}

				// Text blocks are written as element InnerText rather than attributes, so any
				// markup inside them is escaped and survives unchanged. A null property writes no
				// element, and LoadXML then leaves the property as it was.
				if (this.GroupByFooter != null)
				{
					XmlElement elmGroupByFooter;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, GROUP_BY_FOOTER_ELEMENT_NAME);

					elmGroupByFooter = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);
					elmGroupByFooter.InnerText = this.GroupByFooter;
					elmView.AppendChild(elmGroupByFooter);
				}
				if (this.GroupByHeader != null)
				{
					XmlElement elmGroupByHeader;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, GROUP_BY_HEADER_ELEMENT_NAME);

					elmGroupByHeader = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);
					elmGroupByHeader.InnerText = this.GroupByHeader;
					elmView.AppendChild(elmGroupByHeader);
				}

				elmView.Attributes.Append(XmlDoc.CreateAttribute(HIDDEN_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.Hidden);
				elmView.Attributes.Append(XmlDoc.CreateAttribute(INCLUDE_ROOT_FOLDER_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.IncludeRootFolder);
				elmView.Attributes.Append(XmlDoc.CreateAttribute(MOBILE_DEFAULT_VIEW_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.MobileDefaultView);
				elmView.Attributes.Append(XmlDoc.CreateAttribute(MOBILE_VIEW_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.MobileView);

				if (this.ContentTypeName != null)
				{
					elmView.Attributes.Append(XmlDoc.CreateAttribute(CONTENT_TYPE_NAME_ATTRIBUTE_NAME)).Value = this.ContentTypeName;
				}
				if (this.ContentTypeId != null)
				{
					elmView.Attributes.Append(XmlDoc.CreateAttribute(CONTENT_TYPE_ID_ATTRIBUTE_NAME)).Value = this.ContentTypeId;
				}

				if (this.OpenApplicationExtension != null)
				{
					elmView.Attributes.Append(XmlDoc.CreateAttribute(OPEN_APPLICATION_EXTENSION_ATTRIBUTE_NAME)).Value = this.OpenApplicationExtension;
				}

				elmView.Attributes.Append(XmlDoc.CreateAttribute(PAGED_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(Paged);

				// RowLimit is a uint, so XmlConvert writes only decimal digits, with no sign.
				elmView.Attributes.Append(XmlDoc.CreateAttribute(ROW_LIMIT_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.RowLimit);
				if (this.RowLimitExceeded != null)
				{
					elmView.Attributes.Append(XmlDoc.CreateAttribute(ROW_LIMIT_EXCEEDED_ATTRIBUTE_NAME)).Value = this.RowLimitExceeded;
				}

				if (this.TitleResourceId != null)
				{
					elmView.Attributes.Append(XmlDoc.CreateAttribute(TITLE_RESOURCE_ID_ATTRIBUTE_NAME)).Value = this.TitleResourceId;
				}

				if (this.ToolbarType != null)
				{
					elmView.Attributes.Append(XmlDoc.CreateAttribute(TOOLBAR_TYPE_ATTRIBUTE_NAME)).Value = this.ToolbarType;
				}
				if (this.ToolbarTemplateName != null)
				{
					elmView.Attributes.Append(XmlDoc.CreateAttribute(TOOLBAR_TEMPLATE_NAME_ATTRIBUTE_NAME)).Value = this.ToolbarTemplateName;
				}
				#endregion
				#region Child Entities, Strings, etc.
				// An empty list still writes an empty container element, which LoadXML turns into
				// an empty but non-null list; a null list writes nothing.
				if (this.ViewFilesMappedInternalName != null)
				{
					XmlElement elmViewFilesMappedInternalNames;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FILES_MAPPED_INTERNAL_NAMES_ELEMENT_NAME);

					elmViewFilesMappedInternalNames = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);

					// Each item is cast to string by the loop and becomes one child element. List
					// order is kept, and LoadXML appends the items in the same order.
					foreach (string viewFilesMappedInternalName in this.ViewFilesMappedInternalName)
					{
						XmlElement elmViewFilesMappedInternalName;

						childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FILES_MAPPED_INTERNAL_NAME_ELEMENT_NAME);

						elmViewFilesMappedInternalName = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);
						elmViewFilesMappedInternalName.InnerText = viewFilesMappedInternalName;

						elmViewFilesMappedInternalNames.AppendChild(elmViewFilesMappedInternalName);
					}

					elmView.AppendChild(elmViewFilesMappedInternalNames);
				}

				if (this.ViewFilesMappedFieldTitles != null)
				{
					XmlElement elmViewFilesMappedFieldTitles;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FILES_MAPPED_FIELD_TITLES_ELEMENT_NAME);

					elmViewFilesMappedFieldTitles = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);

					foreach (string viewFilesMappedFieldTitle in this.ViewFilesMappedFieldTitles)
					{
						XmlElement elmViewFilesMappedFieldTitle;

						childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FILES_MAPPED_FIELD_TITLE_ELEMENT_NAME);

						elmViewFilesMappedFieldTitle = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);
						elmViewFilesMappedFieldTitle.InnerText = viewFilesMappedFieldTitle;

						elmViewFilesMappedFieldTitles.AppendChild(elmViewFilesMappedFieldTitle);
					}

					elmView.AppendChild(elmViewFilesMappedFieldTitles);
				}

				if (this.ViewFieldsMapped != null)
				{
					XmlElement elmViewFieldsMapped;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FIELDS_MAPPED_ELEMENT_NAME);

					elmViewFieldsMapped = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);

					// Hashtable enumeration order is not defined, so element order can differ
					// between saves; LoadXML does not depend on it. Both key and value go through
					// ToString, so a null value throws here.
					foreach (DictionaryEntry viewFieldMappedKeyValuePair in this.ViewFieldsMapped)
					{
						XmlElement elmViewFieldMapped;
						XmlAttribute attViewFieldName;

						childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FIELD_MAPPED_ELEMENT_NAME);

						elmViewFieldMapped = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);

						attViewFieldName = XmlDoc.CreateAttribute(VIEW_FIELD_NAME_ATTRIBUTE_NAME);
						attViewFieldName.Value = viewFieldMappedKeyValuePair.Key.ToString();
						elmViewFieldMapped.Attributes.Append(attViewFieldName);

						elmViewFieldMapped.InnerText = viewFieldMappedKeyValuePair.Value.ToString();

						elmViewFieldsMapped.AppendChild(elmViewFieldMapped);
					}

					elmView.AppendChild(elmViewFieldsMapped);
				}

				if (this.Query != null)
				{
					XmlElement elmQuery;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, QUERY_ELEMENT_NAME);

					elmQuery = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);
					elmQuery.InnerText = this.Query;
					elmView.AppendChild(elmQuery);
				}

				if (this.ViewBody != null)
				{
					XmlElement elmViewBody;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_BODY_ELEMENT_NAME);

					elmViewBody = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);
					elmViewBody.InnerText = this.ViewBody;
					elmView.AppendChild(elmViewBody);
				}

				if (this.ViewData != null)
				{
					XmlElement elmViewData;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_DATA_ELEMENT_NAME);

					elmViewData = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);
					elmViewData.InnerText = this.ViewData;
					elmView.AppendChild(elmViewData);
				}

				if (this.ViewEmpty != null)
				{
					XmlElement elmViewEmpty;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_EMPTY_ELEMENT_NAME);

					elmViewEmpty = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);
					elmViewEmpty.InnerText = this.ViewEmpty;
					elmView.AppendChild(elmViewEmpty);
				}

				if (this.ViewHeader != null)
				{
					XmlElement elmViewHeader;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_HEADER_ELEMENT_NAME);

					elmViewHeader = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);
					elmViewHeader.InnerText = this.ViewHeader;
					elmView.AppendChild(elmViewHeader);
				}

				if (this.ViewFooter != null)
				{
					XmlElement elmViewFooter;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FOOTER_ELEMENT_NAME);

					elmViewFooter = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);
					elmViewFooter.InnerText = this.ViewFooter;
					elmView.AppendChild(elmViewFooter);
				}

				if (this.ViewFields != null)
				{
					XmlNode elmViewFields;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FIELDS_ELEMENT_NAME);

					elmViewFields = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);

					foreach (string viewField in this.ViewFields)
					{
						XmlNode elmViewField;

						childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FIELD_ELEMENT_NAME);

						elmViewField = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);
						elmViewField.InnerText = viewField;

						elmViewFields.AppendChild(elmViewField);
					}

					elmView.AppendChild(elmViewFields);
				}
				#endregion

				#region Attributes
				// ViewType, Scope and BaseViewId are ints that XmlConvert writes in invariant
				// decimal form, so negative values round-trip too.
				elmView.Attributes.Append(XmlDoc.CreateAttribute(VIEW_TYPE_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(ViewType);

				elmView.Attributes.Append(XmlDoc.CreateAttribute(SCOPE_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(Scope);

				if (this.ParentWebUrl != null)
				{
					elmView.Attributes.Append(XmlDoc.CreateAttribute(PARENT_WEB_URL_ATTRIBUTE_NAME)).Value = this.ParentWebUrl;
				}
				// Written even when unset, as a Guid value type, and read back with
				// XmlConvert.ToGuid.
				elmView.Attributes.Append(XmlDoc.CreateAttribute(PARENT_LIST_ID_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.ParentListId);
				if (this.ServerRelativeUrl != null)
				{
					elmView.Attributes.Append(XmlDoc.CreateAttribute(SERVER_RELATIVE_URL_ATTRIBUTE_NAME)).Value = this.ServerRelativeUrl;
				}
				if (this.ViewPage != null)
				{
					elmView.Attributes.Append(XmlDoc.CreateAttribute(VIEW_PAGE_ATTRIBUTE_NAME)).Value = this.ViewPage;
				}

				elmView.Attributes.Append(XmlDoc.CreateAttribute(BASE_VIEW_ID_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(BaseViewId);
				#endregion
				#region Child Entities, Strings, etc.
				if (this.ListViewXml != null)
				{
					XmlElement elmListViewXml;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, LIST_VIEW_XML_ELEMENT_NAME);

					elmListViewXml = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);
					elmListViewXml.InnerText = this.ListViewXml;
					elmView.AppendChild(elmListViewXml);
				}
				if (this.SchemaXml != null)
				{
					XmlElement elmSchemaXml;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, SCHEMA_XML_ELEMENT_NAME);

					elmSchemaXml = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);
					elmSchemaXml.InnerText = this.SchemaXml;
					elmView.AppendChild(elmSchemaXml);
				}
				#endregion

				elmView.Attributes.Append(XmlDoc.CreateAttribute(THREADED_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.Threaded);
				elmView.Attributes.Append(XmlDoc.CreateAttribute(IS_DISC_THREADED_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(IsDiscThreaded);
				elmView.Attributes.Append(XmlDoc.CreateAttribute(IS_DISC_FLAT_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(IsDiscFlat);

				elmView.Attributes.Append(XmlDoc.CreateAttribute(USER_ID_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(UserId);
				if (this.UserLoginName != null)
				{
					elmView.Attributes.Append(XmlDoc.CreateAttribute(USER_LOGIN_NAME_ATTRIBUTE_NAME)).Value = this.UserLoginName;
				}

				if (this.ZoneId != null)
				{
					elmView.Attributes.Append(XmlDoc.CreateAttribute(ZONE_ID_ATTRIBUTE_NAME)).Value = this.ZoneId;
				}
				elmView.Attributes.Append(XmlDoc.CreateAttribute(FLAGS_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(Flags);
				elmView.Attributes.Append(XmlDoc.CreateAttribute(ZONE_INDEX_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(ZoneIndex);

				// LoadXML rebuilds this with the Version string constructor, which parses the same
				// dotted form that ToString produces.
				if (this.SourceSharePointVersion != null)
				{
					elmView.Attributes.Append(XmlDoc.CreateAttribute(SOURCE_SHAREPOINT_VERSION_ATTRIBUTE_NAME)).Value = this.SourceSharePointVersion.ToString();
				}

				#region Child Entities, Strings, etc.
				if (this.ViewFileContents != null)
				{
					XmlElement elmViewFileContents;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FILE_CONTENTS_ELEMENT_NAME);

					elmViewFileContents = XMLHelpers.CreateElement(XmlDoc, childElementName, XmlNamespace);
					elmViewFileContents.InnerText = this.ViewFileContents;
					elmView.AppendChild(elmViewFileContents);
				}
				#endregion
				#region Attributes
				// ViewFileStatus is a value type, so every full save writes it, as the member name
				// given by ToString.
				elmView.Attributes.Append(XmlDoc.CreateAttribute(VIEW_FILE_STATUS_ATTRIBUTE_NAME)).Value = this.ViewFileStatus.ToString();
				#endregion
				#region Child Entities, Strings, etc.
				if (this.WebPartPage != null)
				{
					XmlElement elmWebPartPage;
					string childElementName;

					childElementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, WEB_PART_PAGE_ELEMENT_NAME);

					// The web part page gets the caller's SaveContents flag, unlike User, which is
					// saved without contents.
					elmWebPartPage = WebPartPage.SaveToXML(XmlDoc, XmlNamespace, childElementName, SchemaVersion, SaveContents);
					elmView.AppendChild(elmWebPartPage);
				}
				#endregion
			}
			#endregion
			#endregion

			#region Return
			return elmView;
			#endregion
		}

		/// <summary>
		/// Load this instance from the given <see cref="System.Xml.XmlElement"/>.
		/// </summary>
		/// <param name="Element">The <see cref="System.Xml.XmlElement"/> to load data from.</param>
		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			#region Variable Declarations
			#region Attributes
			// One variable per attribute read below; each is null when its attribute is absent
			// from the element.
			XmlAttribute
				attID,
				attFileName,
				attDirName,
				attParentListTitle,
				attIsPersonalView,
				attAggregationsStatus,
				attAggregations,
				attStyleId,
				attDefaultView,
				attDefaultViewForContentType,
				attEditorModified,
				attFormats,
				attHidden,
				attIncludeRootFolder,
				attMobileDefaultView,
				attMobileView,
				attContentTypeName,
				attContentTypeId,
				attOpenApplicationExtension,
				attPaged,
				attRowLimit,
				attRowLimitExceeded,
				attTitleResourceId,
				attToolbarType,
				attToolbarTemplateName,
				attViewType,
				attScope,
				attParentWebUrl,
				attParentListId,
				attServerRelativeUrl,
				attViewPage,
				attBaseViewId,
				attThreaded,
				attIsDiscThreaded,
				attIsDiscFlat,
				attUserId,
				attUserLoginName,
				attZoneId,
				attFlags,
				attZoneIndex,
				attSourceSharePointVersion,
				attViewFileStatus;
			#endregion
			#endregion

			// The base class loads its own part first. Nothing here resets properties, so any
			// value absent from the XML keeps whatever the instance already held.
			base.LoadXML(Element, LoadContents, EntityFactory);

			#region Load the data
			#region Attributes
			// A missing attribute leaves the property untouched, while a present but malformed one
			// throws FormatException from XmlConvert.
			attID = Element.Attributes[ID_ATTRIBUTE_NAME];
			
			if (attID != null)
			{
				this.Id = XmlConvert.ToGuid(attID.Value);
			}
			attFileName = Element.Attributes[FILE_NAME_ATTRIBUTE_NAME];
			if (attFileName != null)
			{
				this.FileName = attFileName.Value;
			}
			attDirName = Element.Attributes[DIR_NAME_ATTRIBUTE_NAME];
			if (attDirName != null)
			{
				this.DirName = attDirName.Value;
			}
			attParentListTitle = Element.Attributes[PARENT_LIST_TITLE_ATTRIBUTE_NAME];
			if (attParentListTitle != null)
			{
				this.ParentListTitle = attParentListTitle.Value;
			}
			#endregion
			#region Child Entities, Strings, etc.
			// Everything below is read only for a full load, mirroring the SaveContents block in
			// SaveToXML.
			if (LoadContents)
			{
				#region Attributes
				attIsPersonalView = Element.Attributes[IS_PERSONAL_VIEW_ATTRIBUTE_NAME];
				if (attIsPersonalView != null)
				{
					this.IsPersonalView = XmlConvert.ToBoolean(attIsPersonalView.Value);
				}

				attAggregationsStatus = Element.Attributes[AGGREGATIONS_STATUS_ATTRIBUTE_NAME];
				if (attAggregationsStatus != null)
				{
					this.AggregationsStatus = attAggregationsStatus.Value;
				}
				

				attAggregations = Element.Attributes[AGGREGATIONS_ATTRIBUTE_NAME];
				if (attAggregations != null)
				{
					this.Aggregations = attAggregations.Value;
				}

				attStyleId = Element.Attributes[STYLE_ID_ATTRIBUTE_NAME];
				if (attStyleId != null)
				{
					this.StyleId = attStyleId.Value;
				}

				attDefaultView = Element.Attributes[DEFAULT_VIEW_ATTRIBUTE_NAME];
				if(attDefaultView != null)
				{
					this.DefaultView = XmlConvert.ToBoolean(attDefaultView.Value);
				}
				attDefaultViewForContentType = Element.Attributes[DEFAULT_VIEW_FOR_CONTENT_TYPE_ATTRIBUTE_NAME];
				if(attDefaultViewForContentType != null)
				{
					this.DefaultViewForContentType = XmlConvert.ToBoolean(attDefaultViewForContentType.Value);
				}
				attEditorModified = Element.Attributes[EDITOR_MODIFIED_ATTRIBUTE_NAME];
				if(attEditorModified != null)
				{
					this.EditorModified = XmlConvert.ToBoolean(attEditorModified.Value);
				}
				attFormats = Element.Attributes[FORMATS_ATTRIBUTE_NAME];
				if (attFormats != null)
				{
					this.Formats = attFormats.Value;
				}

				// Child lookups use the XmlElement indexer, which matches the first direct child
				// by qualified name, so the prefix must be exactly "rep". For example, an element
				// named "rep:Query" is found, but the same element written as "r:Query" is not.
				string elementName;

				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, GROUP_BY_FOOTER_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					this.GroupByFooter = Element[elementName].InnerText;
				}
				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, GROUP_BY_HEADER_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					this.GroupByHeader = Element[elementName].InnerText;
				}

				attHidden = Element.Attributes[HIDDEN_ATTRIBUTE_NAME];
				if (attHidden != null)
				{
					this.Hidden = XmlConvert.ToBoolean(attHidden.Value);
				}
				attIncludeRootFolder = Element.Attributes[INCLUDE_ROOT_FOLDER_ATTRIBUTE_NAME];
				if (attIncludeRootFolder != null)
				{
					this.IncludeRootFolder = XmlConvert.ToBoolean(attIncludeRootFolder.Value);
				}
				attMobileDefaultView = Element.Attributes[MOBILE_DEFAULT_VIEW_ATTRIBUTE_NAME];
				if (attMobileDefaultView != null)
				{
					this.MobileDefaultView = XmlConvert.ToBoolean(attMobileDefaultView.Value);
				}
				attMobileView = Element.Attributes[MOBILE_VIEW_ATTRIBUTE_NAME];
				if (attMobileView != null)
				{
					this.MobileView = XmlConvert.ToBoolean(attMobileView.Value);
				}

				attContentTypeName = Element.Attributes[CONTENT_TYPE_NAME_ATTRIBUTE_NAME];
				if (attContentTypeName != null)
				{
					ContentTypeName = attContentTypeName.Value;
				}
				attContentTypeId = Element.Attributes[CONTENT_TYPE_ID_ATTRIBUTE_NAME];
				if (attContentTypeId != null)
				{
					ContentTypeId = attContentTypeId.Value;
				}


				attOpenApplicationExtension = Element.Attributes[OPEN_APPLICATION_EXTENSION_ATTRIBUTE_NAME];
				if (attOpenApplicationExtension != null)
				{
					OpenApplicationExtension = Element.Attributes[OPEN_APPLICATION_EXTENSION_ATTRIBUTE_NAME].Value;
				}

				attPaged = Element.Attributes[PAGED_ATTRIBUTE_NAME];
				if (attPaged != null)
				{
					this.Paged = XmlConvert.ToBoolean(attPaged.Value);
				}

				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, QUERY_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					this.Query = Element[elementName].InnerText;
				}

				attRowLimit = Element.Attributes[ROW_LIMIT_ATTRIBUTE_NAME];
				if (attRowLimit != null)
				{
					// XmlConvert.ToUInt32 throws OverflowException for negative or too-large text
					// and FormatException for non-numeric text.
					this.RowLimit = XmlConvert.ToUInt32(attRowLimit.Value);
				}
				attRowLimitExceeded = Element.Attributes[ROW_LIMIT_EXCEEDED_ATTRIBUTE_NAME];
				if (attRowLimitExceeded != null)
				{
					RowLimitExceeded = attRowLimitExceeded.Value;
				}

				attTitleResourceId = Element.Attributes[TITLE_RESOURCE_ID_ATTRIBUTE_NAME];
				if (attTitleResourceId != null)
				{
					TitleResourceId = attTitleResourceId.Value;
				}

				attToolbarType = Element.Attributes[TOOLBAR_TYPE_ATTRIBUTE_NAME];
				if (attToolbarType != null)
				{
					ToolbarType = attToolbarType.Value;
				}
				attToolbarTemplateName = Element.Attributes[TOOLBAR_TEMPLATE_NAME_ATTRIBUTE_NAME];
				if (attToolbarTemplateName != null)
				{
					ToolbarTemplateName = attToolbarTemplateName.Value;
				}

				attViewType = Element.Attributes[VIEW_TYPE_ATTRIBUTE_NAME];
				if (attViewType != null)
				{
					this.ViewType = XmlConvert.ToInt32(attViewType.Value);
				}

				attScope = Element.Attributes[SCOPE_ATTRIBUTE_NAME];
				if (attScope != null)
				{
					this.Scope = XmlConvert.ToInt32(attScope.Value);
				}

				attParentWebUrl = Element.Attributes[PARENT_WEB_URL_ATTRIBUTE_NAME];
				if (attParentWebUrl != null)
				{
					ParentWebUrl = Element.Attributes[PARENT_WEB_URL_ATTRIBUTE_NAME].Value;
				}
				attParentListId = Element.Attributes[PARENT_LIST_ID_ATTRIBUTE_NAME];
				if (attParentListId != null)
				{
					this.ParentListId = XmlConvert.ToGuid(attParentListId.Value);
				}
				attServerRelativeUrl = Element.Attributes[SERVER_RELATIVE_URL_ATTRIBUTE_NAME];
				if (attServerRelativeUrl != null)
				{
					ServerRelativeUrl = attServerRelativeUrl.Value;
				}
				attViewPage = Element.Attributes[VIEW_PAGE_ATTRIBUTE_NAME];
				if (attViewPage != null)
				{
					ViewPage = attViewPage.Value;
				}

				attBaseViewId = Element.Attributes[BASE_VIEW_ID_ATTRIBUTE_NAME];
				if (attBaseViewId != null)
				{
					BaseViewId = XmlConvert.ToInt32(attBaseViewId.Value);
				}

				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, LIST_VIEW_XML_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					this.ListViewXml = Element[elementName].InnerText;
				}
				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, SCHEMA_XML_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					this.SchemaXml = Element[elementName].InnerText;
				}

				attThreaded = Element.Attributes[THREADED_ATTRIBUTE_NAME];
				if (attThreaded != null)
				{
					this.Threaded = XmlConvert.ToBoolean(attThreaded.Value);
				}
				attIsDiscThreaded = Element.Attributes[IS_DISC_THREADED_ATTRIBUTE_NAME];
				if (attIsDiscThreaded != null)
				{
					this.IsDiscThreaded = XmlConvert.ToBoolean(attIsDiscThreaded.Value);
				}
				attIsDiscFlat = Element.Attributes[IS_DISC_FLAT_ATTRIBUTE_NAME];
				if (attIsDiscFlat != null)
				{
					this.IsDiscFlat = XmlConvert.ToBoolean(attIsDiscFlat.Value);
				}

				attUserId = Element.Attributes[USER_ID_ATTRIBUTE_NAME];
				if (attUserId != null)
				{
					this.UserId = XmlConvert.ToInt32(attUserId.Value);
				}
				attUserLoginName = Element.Attributes[USER_LOGIN_NAME_ATTRIBUTE_NAME];
				if (attUserLoginName != null)
				{
					UserLoginName = attUserLoginName.Value;
				}
				attZoneId = Element.Attributes[ZONE_ID_ATTRIBUTE_NAME];
				if (attZoneId != null)
				{
					ZoneId = attZoneId.Value;
				}
				attFlags = Element.Attributes[FLAGS_ATTRIBUTE_NAME];
				if (attFlags != null)
				{
					this.Flags = XmlConvert.ToInt32(attFlags.Value);
				}
				attZoneIndex = Element.Attributes[ZONE_INDEX_ATTRIBUTE_NAME];
				if (attZoneIndex != null)
				{
					this.ZoneIndex = XmlConvert.ToInt32(attZoneIndex.Value);
				}

				attSourceSharePointVersion = Element.Attributes[SOURCE_SHAREPOINT_VERSION_ATTRIBUTE_NAME];
				if (attSourceSharePointVersion != null)
				{
					// The Version constructor needs two to four dot-separated numbers and throws
					// on anything else, such as a single number with no dot.
					this.SourceSharePointVersion = new Version(attSourceSharePointVersion.Value);
				}
				#endregion
				#region Child Entities, Strings, etc.
				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FILE_CONTENTS_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					this.ViewFileContents = Element[elementName].InnerText;
				}
				#endregion
				#region Attributes
				attViewFileStatus = Element.Attributes[VIEW_FILE_STATUS_ATTRIBUTE_NAME];
				if (attViewFileStatus != null)
				{
					// Accepts the member name written by SaveToXML, matched case-sensitively, or a
					// numeric string.
					this.ViewFileStatus = (SPCustomizedPageStatus)Enum.Parse(typeof(SPCustomizedPageStatus), attViewFileStatus.Value);
				}
				#endregion
				#region Child Entities, Strings, etc.
				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, WEB_PART_PAGE_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					// An existing WebPartPage is loaded into in place. Only when none is set is
					// one created through the factory by name, and the result is cast to
					// WebPartPageEntity, so the factory must return that type for this name.
					if (this.WebPartPage == null)
					{
						this.WebPartPage = (WebPartPageEntity)EntityFactory.CreateEntity("WebPartPageEntity");
					}

					this.WebPartPage.LoadXML(Element[elementName], LoadContents, EntityFactory);
				}


				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, AGGREGATION_CALENDARS_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					// Unlike WebPartPage, the calendars and user entities are constructed directly
					// rather than through the factory.
					if (AggregationCalendars == null)
					{
						this.AggregationCalendars = new AggregationCalendarsEntity();
					}

					AggregationCalendars.LoadXML(Element[elementName], LoadContents, EntityFactory);
				}
				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, USER_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					if (this.User == null)
					{
						this.User = new ReplicatorUserEntity();
					}

					// Loaded with contents off, matching how SaveToXML wrote the user.
					this.User.LoadXML(Element[elementName], false, EntityFactory);
				}


				#region Load ViewFilesMapped(InternalName|FieldTitle)
				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FILES_MAPPED_INTERNAL_NAMES_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					#region Create ArrayList for ViewFilesMappedInternalNames
					// An existing list is kept and appended to, so loading the same element twice
					// into one instance doubles every entry.
					if (this.ViewFilesMappedInternalName == null)
					{
						this.ViewFilesMappedInternalName = new ArrayList();
					}
					#endregion

					#region Iterate and load ViewFilesMappedInternalNames
					// The foreach casts every child node to XmlElement, so each child must be an
					// element. A comment or text node inside the container throws
					// InvalidCastException.
					foreach (XmlElement elmViewFilesMappedInternalName in Element[elementName].ChildNodes)
					{
						string viewFilesMappedInternalName;

						viewFilesMappedInternalName = elmViewFilesMappedInternalName.InnerText;
						this.ViewFilesMappedInternalName.Add(viewFilesMappedInternalName);
					}
					#endregion
				}

				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FILES_MAPPED_FIELD_TITLES_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					#region Create ArrayList for ViewFilesMappedFieldTitles
					if (this.ViewFilesMappedFieldTitles == null)
					{
						this.ViewFilesMappedFieldTitles = new ArrayList();
					}
					#endregion

					#region Iterate and load ViewFilesMappedFieldTitles
					foreach (XmlElement elmViewFilesMappedFieldTitle in Element[elementName].ChildNodes)
					{
						string viewFilesMappedFieldTitle;

						viewFilesMappedFieldTitle = elmViewFilesMappedFieldTitle.InnerText;
						this.ViewFilesMappedFieldTitles.Add(viewFilesMappedFieldTitle);
					}
					#endregion
				}
				#endregion
				#region Load ViewFieldsMapped
				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FIELDS_MAPPED_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					#region Create Hashtable for ViewFieldsMapped
					if (this.ViewFieldsMapped == null)
					{
						this.ViewFieldsMapped = new Hashtable();
					}
					#endregion

					#region Iterate and load ViewFieldsMapped
					foreach (XmlElement elmViewFieldMapped in Element[elementName].ChildNodes)
					{
						string viewFieldName, viewFieldMapped;

						// Each entry must carry a FieldName attribute; without it the attribute
						// lookup returns null and reading Value throws NullReferenceException.
						viewFieldName = elmViewFieldMapped.Attributes[VIEW_FIELD_NAME_ATTRIBUTE_NAME].Value;
						viewFieldMapped = elmViewFieldMapped.InnerText;

						// Hashtable.Add throws ArgumentException when the key already exists,
						// including a key left over from an earlier load into the same instance.
						this.ViewFieldsMapped.Add(viewFieldName, viewFieldMapped);
					}
					#endregion
				}
				#endregion

				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_BODY_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					this.ViewBody = Element[elementName].InnerText;
				}
				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_DATA_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					this.ViewData = Element[elementName].InnerText;
				}
				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_EMPTY_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					this.ViewEmpty = Element[elementName].InnerText;
				}
				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_HEADER_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					this.ViewHeader = Element[elementName].InnerText;
				}
				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FOOTER_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					this.ViewFooter = Element[elementName].InnerText;
				}
				#region Load ViewFields
				elementName = String.Format("{0}:{1}", NAMESPACE_PREFIX, VIEW_FIELDS_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
					#region Create StringCollection for viewFields
					// As with the mapped lists, an existing collection is appended to rather than
					// replaced.
					if (this.ViewFields == null)
					{
						this.ViewFields = new StringCollection();
					}
					#endregion

					#region Iterate and load viewFields
					// Every child node must be an element, because the loop casts each one to
					// XmlElement.
					foreach (XmlElement elmViewField in Element[elementName].ChildNodes)
					{
						string viewField;

						viewField = elmViewField.InnerText;
						this.ViewFields.Add(viewField);
					}
					#endregion
				}
				#endregion
				#endregion
			}
			#endregion
			#endregion
		}
		#endregion
		#endregion


		#region IDisposable Members

		/// <summary>
		/// Disposes and drops the platform object only when it implements IDisposable; a
		/// non-disposable object stays referenced. A second call finds nothing to dispose, and none
		/// of the entity's own settings are touched.
		/// </summary>
		public void Dispose()
		{
			if (_platformEntity is IDisposable)
			{
				(_platformEntity as IDisposable).Dispose();
				_platformEntity = null;
			}
		}

		#endregion

		#region IPlatformEntity Members

		/// <summary>
		/// Plain get and set over the non-serialized field. The setter does not dispose an object
		/// it replaces, so Dispose must be called first if that object needs releasing.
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

	}
}
