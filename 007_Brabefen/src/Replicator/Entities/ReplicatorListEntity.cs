/*
 * Represents one list as a replicator entity that holds its definition, its settings, and its
 * child fields, content types, permissions, root folder, property bag and an optional form
 * template, and converts all of it to and from XML. SaveToXML always writes the title and root
 * folder name. It writes everything else only when contents are requested, and LoadXML reads the
 * same layout back. Both methods call the base class first, so the base data shares the list
 * element. LoadXML builds each child through the supplied entity factory and then hands the
 * child's element to that child's own LoadXML. A live platform object can be attached through
 * PlatformEntity and is released by Dispose; that object and the cached lock string are left out
 * of runtime serialization.
 */
using Brabefen.Replicator.Entities.InfoPath;

namespace Brabefen.Replicator.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using Brabefen.Entities;

    /// <summary>
    /// Exposes every list setting as a plain settable property. The runtime serializer can copy the
    /// object, and the hand-written XML methods below can write each setting as an element or
    /// attribute. After runtime deserialization the two non-serialized fields start empty: the lock
    /// string is rebuilt on its next read, and the platform object has to be attached again by the
    /// caller.
    /// </summary>
    [Serializable]
    public class ReplicatorListEntity : EntityBase, IDisposable, IPlatformEntity, IListEntity, IEntity
    {
        #region Properties

        /// <summary>
        /// Title is the fallback source for EntityName and LockString. It is written and read
        /// whatever the contents flag says, and only when it is non-empty.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// This GUID is written as an element on every save with contents, even when it equals
        /// Guid.Empty. On load, a missing element leaves the current value unchanged.
        /// </summary>
        public Guid FeatureTemplateId { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The template type is always written as an integer element under contents, even when it
        /// is zero. The string elements around it are skipped when they are null or empty.
        /// </summary>
        public int ListTemplateType { get; set; }

        public string DocumentTemplateType { get; set; }

        public string RootFolderName { get; set; }

        /// <summary>
        /// On save, null entries in this array are skipped. On load, the whole array is replaced by
        /// a new one built from the FieldDictionary children in document order, so a present but
        /// empty dictionary yields an empty array, not null.
        /// </summary>
        public IMetadataEntity[] Fields { get; set; }

        /// <summary>
        /// The content types are saved under the namespace the caller passes in, not the fixed
        /// entities URN that the fields and permissions use. On load, a ContentTypeDictionary
        /// element replaces the whole array.
        /// </summary>
        public IContentTypeEntity[] ContentTypes { get; set; }

        public bool HasUniquePermissions { get; set; }

        /// <summary>
        /// Each permission is saved without its contents (false is passed to its SaveToXML). Unlike
        /// Fields, the save loop does not skip null entries.
        /// </summary>
        public IPermissionEntity[] Permissions { get; set; }

        /// <summary>
        /// The root folder is saved as an element named RootFolder, without its contents. On load
        /// it is created through the factory under the name FolderEntity.
        /// </summary>
        public IFolderEntity RootFolder { get; set; }

        /// <summary>
        /// The property bag is written only when it exists and holds at least one item property. A
        /// bag with zero items produces no element, so loading that XML keeps whatever bag the
        /// entity already had.
        /// </summary>
        public IPropertyBagEntity PropertyBag { get; set; }

        /// <summary>
        /// The getter fills the name from Title the first time it finds the base name empty. It
        /// writes through the setter, so later changes to Title no longer reach EntityName.
        /// </summary>
        public override string EntityName
        {
            get
            {
                // Example: with an empty base name and Title "Docs", the first read stores and
                // returns "Docs". With Title still null, null is stored, and the check runs again
                // on every read until Title is set.
                if (string.IsNullOrEmpty(base.EntityName))
                    this.EntityName = this.Title;

                return base.EntityName;
            }
            set
            {
                base.EntityName = value;
            }
        }

        /// <summary>
        /// A list always reports itself as a List container, whatever it holds.
        /// </summary>
        public override LogicalContainerType LogicalContainerType { get { return LogicalContainerType.List; } }

        public override bool IsContainer { get { return true; } }

	    /// <summary>
	    /// The form template is saved and loaded only with contents, as a child element. On load an
	    /// existing instance is reused, and a new one is created only when this property is null.
	    /// </summary>
	    public InfoPathTemplate InfoPathTemplate { get; set; }

	    #endregion

        #region Additional SPList specific properties

        /// <summary>
        /// Every property in this region is stored as an attribute on the list element, and only
        /// when contents are saved. Booleans and integers go through XmlConvert, so they come out
        /// as "true"/"false" and invariant digits; strings are written as they are.
        /// </summary>
        public bool ContentApproval { get; set; }

        public string DraftVersionVisibility { get; set; }

        public bool EnableAttachments { get; set; }

        public bool AllowMultipleResponses { get; set; }

        public bool ShowUser { get; set; }

        /// <summary>
        /// This array is stored as one attribute with its entries joined by '|', for example ["a",
        /// "b"] becomes "a|b". On load the value is split on '|' again, so an entry that itself
        /// contains '|' comes back as two entries. An empty array is written as "", which loads
        /// back as one empty string.
        /// </summary>
        public string[] WebFileViewList { get; set; }

        public string[] WebFileFormList { get; set; }
        
        public bool ContentTypesEnabled { get; set; }

        /// <summary>
        /// This array uses the same '|' joining and splitting as WebFileViewList, and the same
        /// conditions apply for it to survive a round trip.
        /// </summary>
        public string[] ContentTypeOrder { get; set; }

        public bool EveryoneCanView { get; set; }

        public bool ForceCheckout { get; set; }
        
        /// <summary>
        /// This integer is stored as it is, and load uses XmlConvert.ToInt32, so an attribute that
        /// is not a number throws a FormatException.
        /// </summary>
        public int WriteSecurity { get; set; }

        public bool FolderCreation { get; set; }

        public bool HiddenList { get; set; }

        public bool AllowDeletion { get; set; }

        public string ReservedTimeStampField { get; set; }

        public bool OnQuickLaunch { get; set; }

        public string SendToLocationName { get; set; }

        public string SendToLocationUrl { get; set; }

        /// <summary>
        /// This nullable is written only when it has a value. A list saved with null therefore
        /// loads with the property left as it was before loading (null on a fresh entity).
        /// </summary>
        public int? DefaultItemOpen { get; set; }

        public bool NoCrawl { get; set; }

        public string Rating { get; set; }

        /// <summary>
        /// This nullable follows the same rule as DefaultItemOpen: the attribute is omitted when
        /// there is no value, so the value is null again after a fresh load.
        /// </summary>
        public bool? DefaultItemOpenUseListSetting { get; set; }
        
        public bool ExcludeFromOfflineClient { get; set; }

        public bool IsSiteAssetsLibrary { get; set; }

        public bool NavigateForFormsPages { get; set; }
        
        public bool DisableGridEditing { get; set; }
        
        public string ValidationFormula { get; set; }
        
        public string ValidationMessage { get; set; }

        public bool EnableKeywordsField { get; set; }

        public bool EnableVersioning { get; set; }

        public bool EnableMinorVersioning { get; set; }

        public int MajorVersionLimit { get; set; }

        public int MajorWithMinorVersionsLimit { get; set; }

        public bool EnableAssignToEmail { get; set; }

        public string EmailAlias { get; set; }

        public int EmailUseSecurity { get; set; }

        public int EmailSaveAttachments { get; set; }

        public string EmailAttachmentFolders { get; set; }

        public int EmailOverwrite { get; set; }

        public int EmailSaveMeetings { get; set; }

        public int EmailSaveOriginal { get; set; }

        public string DocumentTemplateURL { get; set; }

        public string TemplateFileName { get; set; }

        public bool EnableMetadataPromotion { get; set; }

        public bool ListWasInMap { get; set; }

        /// <summary>
        /// This GUID is always written under contents, so Guid.Empty appears in the XML as the
        /// all-zero GUID string. On load, XmlConvert.ToGuid throws a FormatException if the text is
        /// not a valid GUID.
        /// </summary>
        public Guid SourceFamilyId { get; set; }

        public string OriginPlatformVersion { get; set; }

        #endregion

        /// <summary>
        /// The parent is cast directly. A parent of another type throws InvalidCastException, and a
        /// null parent gives null.
        /// </summary>
        public ReplicatorWebEntity ParentWeb { get { return (ReplicatorWebEntity)this.ParentEntity; } }

        public Guid LockGuid { get { return Guid.NewGuid(); } }

        /// <summary>
        /// The lock string is excluded from runtime serialization, so a deserialized copy
        /// recomputes it from Title on its first read.
        /// </summary>
        [NonSerialized]
        private string _lockString;

        /// <summary>
        /// The lock string is cached from Title on first use. Changing Title afterwards does not
        /// change the returned value while the cache is non-empty.
        /// </summary>
        public string LockString
        {
            get
            {
                if (string.IsNullOrEmpty(_lockString))
                {
                    // A null Title is replaced by the empty string before caching, so this getter
                    // has the side effect of setting Title. With an empty Title the cache stays
                    // empty, and the check runs again on every read until Title has text.
                    if (this.Title == null) this.Title = string.Empty;
                    _lockString = this.Title;
                }
                return _lockString;
            }
        }

        public ReplicatorListEntity()
            : base() { }

        /// <summary>
        /// This is the element name used when SaveToXML is called with a null or empty name. Like
        /// any name without a colon, it is written as "rep:ListEntity".
        /// </summary>
        public const string ENTITY_ELEMENT_NAME = "ListEntity";

        public const int DocLibSubEventId = 1;

        #region Serialization

        /// <summary>
        /// SaveToXML and LoadXML share these attribute names. Renaming one changes the stored
        /// format, and XML written earlier would then leave the matching property at its current
        /// value on load.
        /// </summary>
        private const string CONTENT_APPROVAL_ATTRIBUTE_NAME = "ContentApproval";

        private const string DRAFT_VERSION_VISIBILITY_ATTRIBUTE_NAME = "DraftVersionVisibility";

        private const string ENABLE_ATTACHMENTS_ATTRIBUTE_NAME = "EnableAttachments";

        private const string ALLOW_MULTIPLE_RESPONSES_ATTRIBUTE_NAME = "AllowMultipleResponses";

        private const string SHOW_USER_ATTRIBUTE_NAME = "ShowUser";

        private const string WEB_FILE_VIEW_LIST_ATTRIBUTE_NAME = "WebFileViewList";

        private const string WEB_FILE_FORM_LIST_ATTRIBUTE_NAME = "WebFileFormList";

        private const string CONTENT_TYPES_ENABLED_ATTRIBUTE_NAME = "ContentTypesEnabled";

        private const string CONTENT_TYPE_ORDER_ATTRIBUTE_NAME = "ContentTypeOrder";

        private const string EVERYONE_CAN_VIEW_ATTRIBUTE_NAME = "EveryoneCanView";

        private const string FORCE_CHECKOUT_ATTRIBUTE_NAME = "ForceCheckout";

        private const string WRITE_SECURITY_ATTRIBUTE_NAME = "WriteSecurity";

        private const string FOLDER_CREATION_ATTRIBUTE_NAME = "FolderCreation";

        private const string HIDDEN_LIST_ATTRIBUTE_NAME = "HiddenList";

        private const string ALLOW_DELETION_ATTRIBUTE_NAME = "AllowDeletion";

        private const string RESERVED_TIME_STAMP_FIELD_ATTRIBUTE_NAME = "ReservedTimeStampField";

        private const string ON_QUICK_LAUNCH_ATTRIBUTE_NAME = "OnQuickLaunch";

        private const string SEND_TO_LOCATION_NAME_ATTRIBUTE_NAME = "SendToLocationName";

        private const string SEND_TO_LOCATION_URL_ATTRIBUTE_NAME = "SendToLocationUrl";

        private const string DEFAULT_ITEM_OPEN_ATTRIBUTE_NAME = "DefaultItemOpen";

        private const string NO_CRAWL_ATTRIBUTE_NAME = "NoCrawl";

        private const string RATING_ATTRIBUTE_NAME = "Rating";

        private const string DEFAULT_ITEM_OPEN_USE_LIST_SETTING_ATTRIBUTE_NAME = "DefaultItemOpenUseListSetting";
        
        private const string EXCLUDE_FROM_OFFLINE_CLIENT_ATTRIBUTE_NAME = "ExcludeFromOfflineClient";

        private const string IS_SITE_ASSETS_LIBRARY_ATTRIBUTE_NAME = "IsSiteAssetsLibrary";

        private const string NAVIGATE_FOR_FORMS_PAGES_ATTRIBUTE_NAME = "NavigateForFormsPages";
        
        private const string DISABLE_GRID_EDITING_ATTRIBUTE_NAME = "DisableGridEditing";
        
        private const string VALIDATION_FORMULA_ATTRIBUTE_NAME = "ValidationFormula";
        
        private const string VALIDATION_MESSAGE_ATTRIBUTE_NAME = "ValidationMessage";

        private const string ENABLE_KEYWORDS_FIELD_ATTRIBUTE_NAME = "EnableKeywordsField";

        private const string ENABLE_VERSIONING_ATTRIBUTE_NAME = "EnableVersioning";

        private const string ENABLE_MINOR_VERSIONING_ATTRIBUTE_NAME = "EnableMinorVersioning";

        private const string MAJOR_VERSION_LIMIT_ATTRIBUTE_NAME = "MajorVersionLimit";

        private const string MAJOR_WITH_MINOR_VERSIONS_LIMIT_ATTRIBUTE_NAME = "MajorWithMinorVersionsLimit";

        private const string ENABLE_ASSIGN_TO_EMAIL_ATTRIBUTE_NAME = "EnableAssignToEmail";

        private const string EMAIL_ALIAS_ATTRIBUTE_NAME = "EmailAlias";

        private const string EMAIL_USE_SECURITY_ATTRIBUTE_NAME = "EmailUseSecurity";

        private const string EMAIL_SAVE_ATTACHMENTS_ATTRIBUTE_NAME = "EmailSaveAttachments";

        private const string EMAIL_ATTACHMENT_FOLDERS_ATTRIBUTE_NAME = "EmailAttachmentFolders";

        private const string EMAIL_OVERWRITE_ATTRIBUTE_NAME = "EmailOverwrite";

        private const string EMAIL_SAVE_MEETINGS_ATTRIBUTE_NAME = "EmailSaveMeetings";

        private const string EMAIL_SAVE_ORIGINAL_ATTRIBUTE_NAME = "EmailSaveOriginal";

        private const string DOCUMENT_TEMPLATE_URL_ATTRIBUTE_NAME = "DocumentTemplateURL";

        private const string TEMPLATE_FILE_NAME_ATTRIBUTE_NAME = "TemplateFileName";

        private const string ENABLE_METADATA_PROMOTION_ATTRIBUTE_NAME = "EnableMetadataPromotion";

        private const string LIST_WAS_IN_MAP_ATTRIBUTE_NAME = "ListWasInMap";

        private const string SOURCE_FAMILY_ID_ATTRIBUTE_NAME = "SourceFamilyId";

        private const string ORIGIN_PLATFORM_VERSION_ATTRIBUTE_NAME = "OriginPlatformVersion";

        /// <summary>
        /// This name is passed bare to the template's SaveToXML. LoadXML looks the template up
        /// under the "rep:"-prefixed form of the same name.
        /// </summary>
        private const string INFOPATH_TEMPLATE_ELEMENT_NAME = "InfoPathTemplate";

        /// <summary>
        /// The values are distinct powers of two, so they combine with bitwise OR and are tested
        /// with AND. For example Fields | ContentTypes is 32 + 64 = 96, and (96 &amp; Fields) != 0
        /// is true while (96 &amp; Views) is 0.
        /// </summary>
        [Flags]
        public enum ListEntityFillLevel
        {
            None = 0,

            Full = 1,

            Permissions = 2,

            Metadata = 4,

            Views = 8,

            Forms = 16,

            Fields = 32,

            ContentTypes = 64,

            DocumentTemplates = 128,

            ChildrenIds = 256,

            ChildrenFull = 512,

            PropertyBag = 1024
        }

        /// <summary>
        /// Builds the list element on top of the base class element and returns it without
        /// attaching it to the document, so the caller has to append it. With SaveContents false
        /// the result carries only the base data, the title and the root folder name.
        /// </summary>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // Picks the element name. A null or empty argument falls back to "ListEntity". A name
            // without a colon gets the "rep" prefix, so "ListEntity" and "MyList" become
            // "rep:ListEntity" and "rep:MyList", while "x:MyList" is kept as given.
            string strElementName = ENTITY_ELEMENT_NAME;
            if (!string.IsNullOrEmpty(ElementName))
                strElementName = ElementName;
            if (strElementName.IndexOf(':') == -1)
                strElementName = string.Format("{0}:{1}", "rep", strElementName);

            // The base class creates the element and fills its own data first. Every element and
            // attribute added below is appended after that.
            XmlElement List = base.SaveToXML(XmlDoc, XmlNamespace, strElementName, SchemaVersion, SaveContents);

			// These two identity values are written even when contents are not saved, so a shallow
			// save still identifies the list by title and root folder name.
			if (!string.IsNullOrEmpty(this.Title))
			    List.AppendChild(XMLHelpers.CreateElement(XmlDoc, "Title", "urn:Brabefen-Entities/1")).InnerText = this.Title;
		    if (!string.IsNullOrEmpty(this.RootFolderName))
			    List.AppendChild(XMLHelpers.CreateElement(XmlDoc, "RootFolderName", "urn:Brabefen-Entities/1")).InnerText = this.RootFolderName;

            // Everything from here on is written only for a full save. LoadXML reads it back only
            // when its own contents flag is true.
            if (SaveContents)
			{
			    List.AppendChild(XMLHelpers.CreateElement(XmlDoc, "FeatureTemplateId", "urn:Brabefen-Entities/1")).InnerText = XmlConvert.ToString(this.FeatureTemplateId);
				if (!string.IsNullOrEmpty(this.Description))
					List.AppendChild(XMLHelpers.CreateElement(XmlDoc, "Description", "urn:Brabefen-Entities/1")).InnerText = this.Description;
			    List.AppendChild(XMLHelpers.CreateElement(XmlDoc, "ListTemplateType", "urn:Brabefen-Entities/1")).InnerText = XmlConvert.ToString(this.ListTemplateType);
			    if (!string.IsNullOrEmpty(this.DocumentTemplateType))
				    List.AppendChild(XMLHelpers.CreateElement(XmlDoc, "DocumentTemplateType", "urn:Brabefen-Entities/1")).InnerText = this.DocumentTemplateType;

                // With a non-null array, the FieldDictionary element is written even when every
                // entry is null. It then loads back as an empty array.
                if (Fields != null)
				{
                    XmlElement FieldDictionary = XMLHelpers.CreateElement(XmlDoc, "FieldDictionary", "urn:Brabefen-Entities/1");
                    List.AppendChild(FieldDictionary);
                    // Each field gets an empty element name, so the field picks its own default
                    // name. It is saved with its contents.
                    foreach (IMetadataEntity Field in Fields)
                        if (Field != null)
                            FieldDictionary.AppendChild(Field.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", string.Empty, SchemaVersion, true));
				}

			    // This flag is written on every save with contents. The permission list after it
			    // is written only when the array is not null.
			    List.AppendChild(XMLHelpers.CreateElement(XmlDoc, "HasUniquePermissions", "urn:Brabefen-Entities/1")).InnerText = XmlConvert.ToString(this.HasUniquePermissions);

			    if (this.Permissions != null)
				{
                    XmlElement Permissions = XMLHelpers.CreateElement(XmlDoc, "Permissions", "urn:Brabefen-Entities/1");
                    List.AppendChild(Permissions);
                    foreach (IPermissionEntity EntityPermission in this.Permissions)
                        Permissions.AppendChild(EntityPermission.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", string.Empty, SchemaVersion, false));
                }

                // The dictionary and each content type use the caller's XmlNamespace, and each
                // content type is saved with its contents.
                if (ContentTypes != null)
                {
                    XmlElement ContentTypeDictionary = XMLHelpers.CreateElement(XmlDoc, "ContentTypeDictionary", XmlNamespace);
                    List.AppendChild(ContentTypeDictionary);
                    foreach (IContentTypeEntity ContentType in this.ContentTypes)
                        ContentTypeDictionary.AppendChild(ContentType.SaveToXML(XmlDoc, XmlNamespace, string.Empty, SchemaVersion, true));
                }

                // The root folder is saved without its contents and is renamed to RootFolder.
                // LoadXML finds it under that name.
                if (RootFolder != null)
                    List.AppendChild(RootFolder.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", "RootFolder", SchemaVersion, false));

                // The three checks guard the chained access: a bag with no item collection, or an
                // empty one, writes nothing instead of an empty element.
                if (this.PropertyBag != null && this.PropertyBag.ItemProperties != null && this.PropertyBag.ItemProperties.Count > 0)
                {
                    List.AppendChild(this.PropertyBag.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", "PropertyBag", SchemaVersion, SaveContents));
                }

				// From here on the settings become attributes on the list element. String
				// properties are assigned directly, while arrays and nullables are written only
				// when they are present.
				List.Attributes.Append(XmlDoc.CreateAttribute(CONTENT_APPROVAL_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.ContentApproval);
				List.Attributes.Append(XmlDoc.CreateAttribute(DRAFT_VERSION_VISIBILITY_ATTRIBUTE_NAME)).Value = this.DraftVersionVisibility;
				List.Attributes.Append(XmlDoc.CreateAttribute(ENABLE_ATTACHMENTS_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.EnableAttachments);
				List.Attributes.Append(XmlDoc.CreateAttribute(ALLOW_MULTIPLE_RESPONSES_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.AllowMultipleResponses);
				List.Attributes.Append(XmlDoc.CreateAttribute(SHOW_USER_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.ShowUser);
				// Joining with '|' packs the array into one attribute, and LoadXML reverses it
				// with Split('|').
				if (this.WebFileViewList != null)
					List.Attributes.Append(XmlDoc.CreateAttribute(WEB_FILE_VIEW_LIST_ATTRIBUTE_NAME)).Value = String.Join("|",this.WebFileViewList);
				if (this.WebFileFormList != null)
					List.Attributes.Append(XmlDoc.CreateAttribute(WEB_FILE_FORM_LIST_ATTRIBUTE_NAME)).Value = String.Join("|", this.WebFileFormList);
                List.Attributes.Append(XmlDoc.CreateAttribute(CONTENT_TYPES_ENABLED_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.ContentTypesEnabled);
                if (this.ContentTypeOrder != null)
                    List.Attributes.Append(XmlDoc.CreateAttribute(CONTENT_TYPE_ORDER_ATTRIBUTE_NAME)).Value = string.Join("|", this.ContentTypeOrder);

                List.Attributes.Append(XmlDoc.CreateAttribute(EVERYONE_CAN_VIEW_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.EveryoneCanView);
                List.Attributes.Append(XmlDoc.CreateAttribute(FORCE_CHECKOUT_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.ForceCheckout);
                List.Attributes.Append(XmlDoc.CreateAttribute(WRITE_SECURITY_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.WriteSecurity);
                List.Attributes.Append(XmlDoc.CreateAttribute(FOLDER_CREATION_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.FolderCreation);
                List.Attributes.Append(XmlDoc.CreateAttribute(HIDDEN_LIST_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.HiddenList);
                List.Attributes.Append(XmlDoc.CreateAttribute(ALLOW_DELETION_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.AllowDeletion);
                List.Attributes.Append(XmlDoc.CreateAttribute(RESERVED_TIME_STAMP_FIELD_ATTRIBUTE_NAME)).Value = this.ReservedTimeStampField;
                List.Attributes.Append(XmlDoc.CreateAttribute(ON_QUICK_LAUNCH_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.OnQuickLaunch);
                List.Attributes.Append(XmlDoc.CreateAttribute(SEND_TO_LOCATION_NAME_ATTRIBUTE_NAME)).Value = this.SendToLocationName;
                List.Attributes.Append(XmlDoc.CreateAttribute(SEND_TO_LOCATION_URL_ATTRIBUTE_NAME)).Value = this.SendToLocationUrl;

                // DefaultItemOpen and DefaultItemOpenUseListSetting are written only when they
                // have a value, so after a fresh load an absent attribute leaves them null.
                if (DefaultItemOpen.HasValue)
                    List.Attributes.Append(XmlDoc.CreateAttribute(DEFAULT_ITEM_OPEN_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.DefaultItemOpen.Value);

                List.Attributes.Append(XmlDoc.CreateAttribute(NO_CRAWL_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.NoCrawl);

                List.Attributes.Append(XmlDoc.CreateAttribute(RATING_ATTRIBUTE_NAME)).Value = this.Rating;
                
                if (DefaultItemOpenUseListSetting.HasValue)
                    List.Attributes.Append(XmlDoc.CreateAttribute(DEFAULT_ITEM_OPEN_USE_LIST_SETTING_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.DefaultItemOpenUseListSetting.Value);

                List.Attributes.Append(XmlDoc.CreateAttribute(EXCLUDE_FROM_OFFLINE_CLIENT_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.ExcludeFromOfflineClient);
                List.Attributes.Append(XmlDoc.CreateAttribute(IS_SITE_ASSETS_LIBRARY_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.IsSiteAssetsLibrary);
                List.Attributes.Append(XmlDoc.CreateAttribute(NAVIGATE_FOR_FORMS_PAGES_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.NavigateForFormsPages);
                List.Attributes.Append(XmlDoc.CreateAttribute(DISABLE_GRID_EDITING_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.DisableGridEditing);
                List.Attributes.Append(XmlDoc.CreateAttribute(VALIDATION_FORMULA_ATTRIBUTE_NAME)).Value = this.ValidationFormula;
                List.Attributes.Append(XmlDoc.CreateAttribute(VALIDATION_MESSAGE_ATTRIBUTE_NAME)).Value = this.ValidationMessage;
                List.Attributes.Append(XmlDoc.CreateAttribute(ENABLE_KEYWORDS_FIELD_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.EnableKeywordsField);
                List.Attributes.Append(XmlDoc.CreateAttribute(ENABLE_VERSIONING_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.EnableVersioning);
                List.Attributes.Append(XmlDoc.CreateAttribute(ENABLE_MINOR_VERSIONING_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.EnableMinorVersioning);
                List.Attributes.Append(XmlDoc.CreateAttribute(MAJOR_VERSION_LIMIT_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.MajorVersionLimit);
                List.Attributes.Append(XmlDoc.CreateAttribute(MAJOR_WITH_MINOR_VERSIONS_LIMIT_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.MajorWithMinorVersionsLimit);
                List.Attributes.Append(XmlDoc.CreateAttribute(ENABLE_ASSIGN_TO_EMAIL_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.EnableAssignToEmail);
                List.Attributes.Append(XmlDoc.CreateAttribute(EMAIL_ALIAS_ATTRIBUTE_NAME)).Value = this.EmailAlias;
                List.Attributes.Append(XmlDoc.CreateAttribute(EMAIL_USE_SECURITY_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.EmailUseSecurity);
                List.Attributes.Append(XmlDoc.CreateAttribute(EMAIL_SAVE_ATTACHMENTS_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.EmailSaveAttachments);
                List.Attributes.Append(XmlDoc.CreateAttribute(EMAIL_ATTACHMENT_FOLDERS_ATTRIBUTE_NAME)).Value = this.EmailAttachmentFolders;
                List.Attributes.Append(XmlDoc.CreateAttribute(EMAIL_OVERWRITE_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.EmailOverwrite);
                List.Attributes.Append(XmlDoc.CreateAttribute(EMAIL_SAVE_MEETINGS_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.EmailSaveMeetings);
                List.Attributes.Append(XmlDoc.CreateAttribute(EMAIL_SAVE_ORIGINAL_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.EmailSaveOriginal);
                List.Attributes.Append(XmlDoc.CreateAttribute(DOCUMENT_TEMPLATE_URL_ATTRIBUTE_NAME)).Value = this.DocumentTemplateURL;
                List.Attributes.Append(XmlDoc.CreateAttribute(TEMPLATE_FILE_NAME_ATTRIBUTE_NAME)).Value = this.TemplateFileName;
                List.Attributes.Append(XmlDoc.CreateAttribute(ENABLE_METADATA_PROMOTION_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(this.EnableMetadataPromotion);
                // ListWasInMap, SourceFamilyId and OriginPlatformVersion are written like the
                // other settings, so they survive a save and reload together with the list.
                List.Attributes.Append(XmlDoc.CreateAttribute(LIST_WAS_IN_MAP_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(ListWasInMap);
                List.Attributes.Append(XmlDoc.CreateAttribute(SOURCE_FAMILY_ID_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(SourceFamilyId);
                List.Attributes.Append(XmlDoc.CreateAttribute(ORIGIN_PLATFORM_VERSION_ATTRIBUTE_NAME)).Value = OriginPlatformVersion;

                // The form template is saved with its contents under the caller's namespace, as
                // the last child of the list element.
                if (InfoPathTemplate != null)
                    List.AppendChild(InfoPathTemplate.SaveToXML(XmlDoc, XmlNamespace, INFOPATH_TEMPLATE_ELEMENT_NAME, SchemaVersion, true));
			}

            // The caller receives the detached element and decides where to place it in the
            // document.
            return List;
        }

        /// <summary>
        /// Reads the layout that SaveToXML writes, in the same order. Apart from Description, an
        /// element or attribute that is missing leaves the current property value in place, so
        /// loading into a reused entity can keep old settings.
        /// </summary>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // The base class reads its own data from the same element before the list-specific
            // parts are read.
            base.LoadXML(Element, LoadContents, EntityFactory);

            // Title and RootFolderName are read whatever the contents flag says, matching the save
            // side.
            if (Element["Title"] != null)
                this.Title = Element["Title"].InnerText;

            if (Element["RootFolderName"] != null)
                this.RootFolderName = Element["RootFolderName"].InnerText;

            // Everything below is read only for a full load. With the flag false, the children and
            // settings keep their current values.
            if (LoadContents)
            {
                if (Element["FeatureTemplateId"] != null)
                    this.FeatureTemplateId = XmlConvert.ToGuid(Element["FeatureTemplateId"].InnerText);

                // Description is cleared first, so a missing element yields the empty string, not
                // the previous value or null.
                this.Description = string.Empty;
                if (Element["Description"] != null)
                    this.Description = Element["Description"].InnerText;

                if (Element["ListTemplateType"] != null)
                    this.ListTemplateType = XmlConvert.ToInt32(Element["ListTemplateType"].InnerText);

                if (Element["DocumentTemplateType"] != null)
                    this.DocumentTemplateType = Element["DocumentTemplateType"].InnerText;

                // The dictionary's children are assumed to be elements only: the foreach casts
                // every child node to XmlElement, so a comment or text node there throws
                // InvalidCastException.
                if (Element["FieldDictionary"] != null)
                {
                    XmlElement FieldDictionary = Element["FieldDictionary"];
                    List<IMetadataEntity> Fields = new List<IMetadataEntity>();
                    foreach (XmlElement element in FieldDictionary)
                    {
                        // Fields are created from the child's LocalName, which has no prefix, so
                        // "rep:FieldEntity" asks the factory for "FieldEntity". Each field is then
                        // loaded with the same contents flag and factory.
                        IMetadataEntity Field = (IMetadataEntity)EntityFactory.CreateEntity(element.LocalName);
                        Field.LoadXML(element, LoadContents, EntityFactory);
                        Fields.Add(Field);
                    }
                    this.Fields = Fields.ToArray();
                }

                if (Element["ContentTypeDictionary"] != null)
                {
                    XmlElement ContentTypeDictionary = Element["ContentTypeDictionary"];
                    List<IContentTypeEntity> ContentTypes = new List<IContentTypeEntity>();
                    foreach (XmlElement element in ContentTypeDictionary)
                    {
                        // Content types, like permissions below, are created from the child's full
                        // Name, prefix included, so the factory key must match the prefixed
                        // element name exactly.
                        IContentTypeEntity ContentType = (IContentTypeEntity)EntityFactory.CreateEntity(element.Name);
                        ContentType.LoadXML(element, LoadContents, EntityFactory);
                        ContentTypes.Add(ContentType);
                    }

                    this.ContentTypes = ContentTypes.ToArray();
                }

                if (Element["HasUniquePermissions"] != null)
                    this.HasUniquePermissions = XmlConvert.ToBoolean(Element["HasUniquePermissions"].InnerText);

                // Each permission element goes to the factory under its full name and is loaded
                // with the current contents flag. The array is replaced as a whole.
                if (Element["Permissions"] != null)
                {
                    XmlElement Permissions = Element["Permissions"];
                    List<IPermissionEntity> EntityPermissions = new List<IPermissionEntity>();
                    foreach (XmlElement element in Permissions)
                    {
                        IPermissionEntity EntityPermission = (IPermissionEntity)EntityFactory.CreateEntity(element.Name);
                        EntityPermission.LoadXML(element, LoadContents, EntityFactory);
                        EntityPermissions.Add(EntityPermission);
                    }

                    this.Permissions = EntityPermissions.ToArray();
                }

                // The root folder is looked up by its saved name, RootFolder. A matching but null
                // element is skipped without error.
                if (XMLHelpers.ElementExists(Element, "RootFolder"))
                {
                    XmlElement rootFolderElement = XMLHelpers.GetElement(Element, "RootFolder");
                    if (rootFolderElement != null)
                    {
                        // The folder is created under the factory key FolderEntity, loaded as a
                        // list item, and then stored as a folder. Both casts throw if the factory
                        // returns another type.
                        IListItemEntity rootFolder = (IListItemEntity)EntityFactory.CreateEntity("FolderEntity");
                        rootFolder.LoadXML(rootFolderElement, LoadContents, EntityFactory);
                        this.RootFolder = (IFolderEntity)rootFolder;
                    }
                }

                // An existing property bag is reused and loaded over; one is created through the
                // factory only when none is set.
                if (Element["PropertyBag"] != null)
                {
                    if (this.PropertyBag == null)
                        this.PropertyBag = (IPropertyBagEntity)EntityFactory.CreateEntity("PropertyBagEntity");
                    this.PropertyBag.LoadXML(Element["PropertyBag"], LoadContents, EntityFactory);
                }

				// Each attribute is read only when present, so a missing one keeps the property's
				// current value. Boolean parsing accepts "true", "false", "1" and "0", and any
				// other text throws a FormatException.
				if (Element.Attributes[CONTENT_APPROVAL_ATTRIBUTE_NAME] != null)
					this.ContentApproval = XmlConvert.ToBoolean(Element.Attributes[CONTENT_APPROVAL_ATTRIBUTE_NAME].Value);
				if (Element.Attributes[DRAFT_VERSION_VISIBILITY_ATTRIBUTE_NAME] != null)
					this.DraftVersionVisibility = Element.Attributes[DRAFT_VERSION_VISIBILITY_ATTRIBUTE_NAME].Value;
				if (Element.Attributes[ENABLE_ATTACHMENTS_ATTRIBUTE_NAME] != null)
					this.EnableAttachments = XmlConvert.ToBoolean(Element.Attributes[ENABLE_ATTACHMENTS_ATTRIBUTE_NAME].Value);
				if (Element.Attributes[ALLOW_MULTIPLE_RESPONSES_ATTRIBUTE_NAME] != null)
					this.AllowMultipleResponses = XmlConvert.ToBoolean(Element.Attributes[ALLOW_MULTIPLE_RESPONSES_ATTRIBUTE_NAME].Value);
				if (Element.Attributes[SHOW_USER_ATTRIBUTE_NAME] != null)
					this.ShowUser = XmlConvert.ToBoolean(Element.Attributes[SHOW_USER_ATTRIBUTE_NAME].Value);
				// Split('|') returns one entry per separator plus one, so "a|b" gives ["a", "b"]
				// and "" gives [""].
				if (Element.Attributes[WEB_FILE_VIEW_LIST_ATTRIBUTE_NAME] != null)
					this.WebFileViewList = Element.Attributes[WEB_FILE_VIEW_LIST_ATTRIBUTE_NAME].Value.Split('|');
				if (Element.Attributes[WEB_FILE_FORM_LIST_ATTRIBUTE_NAME] != null)
					this.WebFileFormList = Element.Attributes[WEB_FILE_FORM_LIST_ATTRIBUTE_NAME].Value.Split('|');
                if (Element.Attributes[CONTENT_TYPES_ENABLED_ATTRIBUTE_NAME] != null)
                    this.ContentTypesEnabled = XmlConvert.ToBoolean(Element.Attributes[CONTENT_TYPES_ENABLED_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[CONTENT_TYPE_ORDER_ATTRIBUTE_NAME] != null)
                    this.ContentTypeOrder = Element.Attributes[CONTENT_TYPE_ORDER_ATTRIBUTE_NAME].Value.Split('|');
                if (Element.Attributes[EVERYONE_CAN_VIEW_ATTRIBUTE_NAME] != null)
                    this.EveryoneCanView = XmlConvert.ToBoolean(Element.Attributes[EVERYONE_CAN_VIEW_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[FORCE_CHECKOUT_ATTRIBUTE_NAME] != null)
                    this.ForceCheckout = XmlConvert.ToBoolean(Element.Attributes[FORCE_CHECKOUT_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[WRITE_SECURITY_ATTRIBUTE_NAME] != null)
                    this.WriteSecurity = XmlConvert.ToInt32(Element.Attributes[WRITE_SECURITY_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[FOLDER_CREATION_ATTRIBUTE_NAME] != null)
                    this.FolderCreation = XmlConvert.ToBoolean(Element.Attributes[FOLDER_CREATION_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[HIDDEN_LIST_ATTRIBUTE_NAME] != null)
                    this.HiddenList = XmlConvert.ToBoolean(Element.Attributes[HIDDEN_LIST_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[ALLOW_DELETION_ATTRIBUTE_NAME] != null)
                    this.AllowDeletion = XmlConvert.ToBoolean(Element.Attributes[ALLOW_DELETION_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[RESERVED_TIME_STAMP_FIELD_ATTRIBUTE_NAME] != null)
                    this.ReservedTimeStampField = Element.Attributes[RESERVED_TIME_STAMP_FIELD_ATTRIBUTE_NAME].Value;
                if (Element.Attributes[ON_QUICK_LAUNCH_ATTRIBUTE_NAME] != null)
                    this.OnQuickLaunch = XmlConvert.ToBoolean(Element.Attributes[ON_QUICK_LAUNCH_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[SEND_TO_LOCATION_NAME_ATTRIBUTE_NAME] != null)
                    this.SendToLocationName = Element.Attributes[SEND_TO_LOCATION_NAME_ATTRIBUTE_NAME].Value;
                if (Element.Attributes[SEND_TO_LOCATION_URL_ATTRIBUTE_NAME] != null)
                    this.SendToLocationUrl = Element.Attributes[SEND_TO_LOCATION_URL_ATTRIBUTE_NAME].Value;
                // A present attribute sets the nullable to its parsed value. An absent one leaves
                // it as it was.
                if (Element.Attributes[DEFAULT_ITEM_OPEN_ATTRIBUTE_NAME] != null)
                    this.DefaultItemOpen = XmlConvert.ToInt32(Element.Attributes[DEFAULT_ITEM_OPEN_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[NO_CRAWL_ATTRIBUTE_NAME] != null)
                    this.NoCrawl = XmlConvert.ToBoolean(Element.Attributes[NO_CRAWL_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[RATING_ATTRIBUTE_NAME] != null)
                    this.Rating = Element.Attributes[RATING_ATTRIBUTE_NAME].Value;
                if (Element.Attributes[DEFAULT_ITEM_OPEN_USE_LIST_SETTING_ATTRIBUTE_NAME] != null)
                    this.DefaultItemOpenUseListSetting = XmlConvert.ToBoolean(Element.Attributes[DEFAULT_ITEM_OPEN_USE_LIST_SETTING_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[EXCLUDE_FROM_OFFLINE_CLIENT_ATTRIBUTE_NAME] != null)
                    this.ExcludeFromOfflineClient = XmlConvert.ToBoolean(Element.Attributes[EXCLUDE_FROM_OFFLINE_CLIENT_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[IS_SITE_ASSETS_LIBRARY_ATTRIBUTE_NAME] != null)
                    this.IsSiteAssetsLibrary = XmlConvert.ToBoolean(Element.Attributes[IS_SITE_ASSETS_LIBRARY_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[NAVIGATE_FOR_FORMS_PAGES_ATTRIBUTE_NAME] != null)
                    this.NavigateForFormsPages = XmlConvert.ToBoolean(Element.Attributes[NAVIGATE_FOR_FORMS_PAGES_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[DISABLE_GRID_EDITING_ATTRIBUTE_NAME] != null)
                    this.DisableGridEditing = XmlConvert.ToBoolean(Element.Attributes[DISABLE_GRID_EDITING_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[VALIDATION_FORMULA_ATTRIBUTE_NAME] != null)
                    this.ValidationFormula = Element.Attributes[VALIDATION_FORMULA_ATTRIBUTE_NAME].Value;
                if (Element.Attributes[VALIDATION_MESSAGE_ATTRIBUTE_NAME] != null)
                    this.ValidationMessage = Element.Attributes[VALIDATION_MESSAGE_ATTRIBUTE_NAME].Value;
                if (Element.Attributes[ENABLE_KEYWORDS_FIELD_ATTRIBUTE_NAME] != null)
                    this.EnableKeywordsField = XmlConvert.ToBoolean(Element.Attributes[ENABLE_KEYWORDS_FIELD_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[ENABLE_VERSIONING_ATTRIBUTE_NAME] != null)
                    this.EnableVersioning = XmlConvert.ToBoolean(Element.Attributes[ENABLE_VERSIONING_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[ENABLE_MINOR_VERSIONING_ATTRIBUTE_NAME] != null)
                    this.EnableMinorVersioning = XmlConvert.ToBoolean(Element.Attributes[ENABLE_MINOR_VERSIONING_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[MAJOR_VERSION_LIMIT_ATTRIBUTE_NAME] != null)
                    this.MajorVersionLimit = XmlConvert.ToInt32(Element.Attributes[MAJOR_VERSION_LIMIT_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[MAJOR_WITH_MINOR_VERSIONS_LIMIT_ATTRIBUTE_NAME] != null)
                    this.MajorWithMinorVersionsLimit = XmlConvert.ToInt32(Element.Attributes[MAJOR_WITH_MINOR_VERSIONS_LIMIT_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[ENABLE_ASSIGN_TO_EMAIL_ATTRIBUTE_NAME] != null)
                    this.EnableAssignToEmail = XmlConvert.ToBoolean(Element.Attributes[ENABLE_ASSIGN_TO_EMAIL_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[EMAIL_ALIAS_ATTRIBUTE_NAME] != null)
                    this.EmailAlias = Element.Attributes[EMAIL_ALIAS_ATTRIBUTE_NAME].Value;
                if (Element.Attributes[EMAIL_USE_SECURITY_ATTRIBUTE_NAME] != null)
                    this.EmailUseSecurity = XmlConvert.ToInt32(Element.Attributes[EMAIL_USE_SECURITY_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[EMAIL_SAVE_ATTACHMENTS_ATTRIBUTE_NAME] != null)
                    this.EmailSaveAttachments = XmlConvert.ToInt32(Element.Attributes[EMAIL_SAVE_ATTACHMENTS_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[EMAIL_ATTACHMENT_FOLDERS_ATTRIBUTE_NAME] != null)
                    this.EmailAttachmentFolders = Element.Attributes[EMAIL_ATTACHMENT_FOLDERS_ATTRIBUTE_NAME].Value;
                if (Element.Attributes[EMAIL_OVERWRITE_ATTRIBUTE_NAME] != null)
                    this.EmailOverwrite = XmlConvert.ToInt32(Element.Attributes[EMAIL_OVERWRITE_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[EMAIL_SAVE_MEETINGS_ATTRIBUTE_NAME] != null)
                    this.EmailSaveMeetings = XmlConvert.ToInt32(Element.Attributes[EMAIL_SAVE_MEETINGS_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[EMAIL_SAVE_ORIGINAL_ATTRIBUTE_NAME] != null)
                    this.EmailSaveOriginal = XmlConvert.ToInt32(Element.Attributes[EMAIL_SAVE_ORIGINAL_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[DOCUMENT_TEMPLATE_URL_ATTRIBUTE_NAME] != null)
                    this.DocumentTemplateURL = Element.Attributes[DOCUMENT_TEMPLATE_URL_ATTRIBUTE_NAME].Value;
                if (Element.Attributes[TEMPLATE_FILE_NAME_ATTRIBUTE_NAME] != null)
                    this.TemplateFileName = Element.Attributes[TEMPLATE_FILE_NAME_ATTRIBUTE_NAME].Value;
                if (Element.Attributes[ENABLE_METADATA_PROMOTION_ATTRIBUTE_NAME] != null)
                    this.EnableMetadataPromotion = XmlConvert.ToBoolean(Element.Attributes[ENABLE_METADATA_PROMOTION_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[LIST_WAS_IN_MAP_ATTRIBUTE_NAME] != null)
                    this.ListWasInMap = XmlConvert.ToBoolean(Element.Attributes[LIST_WAS_IN_MAP_ATTRIBUTE_NAME].Value);
                // A malformed GUID throws a FormatException here and stops the rest of the load.
                if (Element.Attributes[SOURCE_FAMILY_ID_ATTRIBUTE_NAME] != null)
                    this.SourceFamilyId = XmlConvert.ToGuid(Element.Attributes[SOURCE_FAMILY_ID_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[ORIGIN_PLATFORM_VERSION_ATTRIBUTE_NAME] != null)
                    this.OriginPlatformVersion = Element.Attributes[ORIGIN_PLATFORM_VERSION_ATTRIBUTE_NAME].Value;

                // The template is looked up by its "rep"-prefixed qualified name. A template
                // element without that prefix is not found and leaves InfoPathTemplate unchanged.
                string strInfoPathTemplateElementName = string.Format("{0}:{1}", "rep", INFOPATH_TEMPLATE_ELEMENT_NAME);
                if (Element[strInfoPathTemplateElementName] != null)
                {
                    // An existing template object is loaded over. Otherwise the factory builds one
                    // under the bare element name, and the cast throws if it returns another type.
                    if (InfoPathTemplate == null)
                        InfoPathTemplate = (InfoPathTemplate)EntityFactory.CreateEntity(INFOPATH_TEMPLATE_ELEMENT_NAME);

                    // The template is always loaded with its contents, independent of the flag
                    // passed in, which matches the save side.
                    InfoPathTemplate.LoadXML(Element[strInfoPathTemplateElementName], true, EntityFactory);
                }
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases the attached platform object when it implements IDisposable. Calling Dispose
        /// again is harmless because the field has been cleared.
        /// </summary>
        public void Dispose()
        {
            if (_platformEntity is IDisposable)
            {
                ((IDisposable)_platformEntity).Dispose();
                // The field is cleared only after a disposal. A non-disposable platform object
                // stays attached after Dispose.
                _platformEntity = null;
            }
        }

        #endregion

        /// <summary>
        /// The attached platform object is not part of runtime serialization. After deserialization
        /// it is null until PlatformEntity is set again.
        /// </summary>
        [NonSerialized]
        private object _platformEntity;

        #region IPlatformEntity Members

        /// <summary>
        /// The setter replaces the reference without disposing the previous object, so the caller
        /// has to dispose that object before swapping it out.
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
