/*
 * Turns a list event's old and new list entities into a Hashtable of string keys and back again,
 * on top of the securable-object mapper, whose own Serialize and Deserialize run first. Serialize
 * always writes the old title when an old entity exists. It then writes either the full list
 * settings from the new entity or, when there is no new entity, only the title, list ID and root
 * folder of the old one. Deserialize reads the same keys into whichever entities the event already
 * holds and creates none itself. Content types and fields travel as ContextCollection objects, and
 * the omit list is attached on every call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Brabefen.Replicator.Entities;
using System.Collections;
using Microsoft.SharePoint;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM.FieldTypes;

namespace Brabefen.Replicator.EntityMappers
{   
    /// <summary>
    /// Defines how to serialize or deserialize an <see cref="ListEvent"/>
    /// </summary>
    internal class ListEntityMapper : SecurableObjectEntityMapper
    {
        #region CONSTANTS

        /// <summary>
        /// Hashtable keys shared by Serialize and Deserialize; each value is read back with the
        /// same type it was written with, so a key string or a stored type has to change on both
        /// sides together. All keys carry the "ListEvent+" prefix.
        /// </summary>
        private const string LIST_ID = "ListEvent+_listID";
        private const string INFOPATH_TEMPLATE = "ListEvent+_infoPathTemplate";
        private const string OLD_TITLE = "ListEvent+_oldTitle";
        private const string NEW_TITLE = "ListEvent+_newTitle";
        private const string DESCRIPTION = "ListEvent+_description";
        private const string CONTENT_APPROVAL = "ListEvent+_contentApproval";
        private const string DRAFT_VERSION_VISIBILITY = "ListEvent+_draftVersionVisibility";
        private const string ENABLE_ATTACHMENTS = "ListEvent+_enableAttachments";
        private const string ENABLE_VERSIONING = "ListEvent+_enableVersioning";
        private const string ENABLE_MINOR_VERSIONING = "ListEvent+_enableMinorVersioning";
        private const string MAJOR_VERSION_LIMIT = "ListEvent+_majorVersionLimit";
        private const string MAJOR_WITH_MINOR_VERSIONS_LIMIT = "ListEvent+_majorWithMinorVersionsLimit";
        private const string ALLOW_MULTIPLE_RESPONSES = "ListEvent+_allowMultipleResponses";
        private const string SHOW_USER = "ListEvent+_showUser";
        private const string DOC_TEMPLATE_TYPE = "ListEvent+_docTemplateType";
        private const string LIST_TEMPLATE_TYPE = "ListEvent+_listTemplateType";
        private const string ROOT_FOLDER_NAME = "ListEvent+_rootFolderName";
        private const string WEB_FILE_VIEW_LIST = "ListEvent+_webFileViewList";
        private const string WEB_FILE_FORM_LIST = "ListEvent+_webFileFormList";
        private const string LIST_WAS_IN_MAP = "ListEvent+_listWasInMap";
        private const string SOURCE_FAMILY_ID = "ListEvent+_sourceFamilyId";
        private const string VALIDATION_FORMULA = "ListEvent+_validationFormula";
        private const string VALIDATION_MESSAGE = "ListEvent+_validationMessage";
        private const string CONTENT_TYPES_ENABLED = "ListEvent+_contentTypesEnabled";
        private const string EVERYONE_CAN_VIEW = "ListEvent+_everyoneCanView";
        private const string FEATURE_TEMPLATE_ID = "ListEvent+_featureTemplateID";
        private const string FORCE_CHECKOUT = "ListEvent+_forceCheckout";
        private const string WRITE_SECURITY = "ListEvent+_writeSecurity";
        private const string FOLDER_CREATION = "ListEvent+_folderCreation";
        private const string HIDDEN_LIST = "ListEvent+_hiddenList";
        private const string ALLOW_DELETION = "ListEvent+_allowDeletion";
        private const string CONTENT_TYPE_ORDER = "ListEvent+_contentTypeOrder";
        private const string RESERVED_TIME_STAMP_FIELD = "ListEvent+_reservedTimeStampField";
        private const string ON_QUICK_LAUNCH = "ListEvent+_onQuickLaunch";
        private const string SEND_TO_LOCATION_NAME = "ListEvent+_sendToLocationName";
        private const string SEND_TO_LOCATION_URL = "ListEvent+_sendToLocationUrl";
        private const string DEFAULT_ITEM_OPEN_SET = "ListEvent+_defaultItemOpenSet";
        private const string DEFAULT_ITEM_OPEN = "ListEvent+_defaultItemOpen";
        private const string DEFAULT_ITEM_OPEN_USE_LIST_SETTING_SET = "ListEvent+_defaultItemOpenUseListSettingSet";
        private const string DEFAULT_ITEM_OPEN_USE_LIST_SETTING = "ListEvent+_defaultItemOpenUseListSetting";
        private const string RATING = "ListEvent+_rating";
        private const string NO_CRAWL = "ListEvent+_noCrawl";
        private const string EXCLUDE_FROM_OFFLINE_CLIENT = "ListEvent+_excludeFromOfflineClient";
        private const string IS_SITE_ASSETS_LIBRARY = "ListEvent+_isSiteAssetLibrary";
        private const string NAVIGATE_FOR_FORMS_PAGES = "ListEvent+_navigateForFormsPages";
        private const string DISABLE_GRID_EDITING = "ListEvent+_disableGridEditing";
        private const string ENABLE_KEYWORDS_FIELD = "ListEvent+_enableKeywordsField";
        private const string CONTENT_TYPE_COLLECTION = "ListEvent+_ContentTypeCollection";
        private const string FIELD_COLLECTION = "ListEvent+_fieldCollection";
        private const string OMIT_FIELDS = "ListEvent+_omitFields";
        #endregion

        #region METHODS

        /// <summary>
        /// Puts the data from the <see cref="ControllerEvent"/> into a hashtable to be serialized.
        /// </summary>
        /// <param name="Event">The event to be serialized.</param>
        /// <param name="Fields">The resulting hashtable</param>
        public override void Serialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, Hashtable Fields)
        {
            // The base mapper fills the same table first, and Deserialize also calls its base
            // first, so both sides handle the securable-object keys before the list keys.
            base.Serialize(Event, Fields);

            // A cast lets null through but throws InvalidCastException if the event holds an
            // entity of another type, so both entities must be ReplicatorListEntity or null.
            ReplicatorListEntity oldEntity = (ReplicatorListEntity)Event.OldEntity;
            ReplicatorListEntity newEntity = (ReplicatorListEntity)Event.NewEntity;

            if (oldEntity != null)
            {
                // Written whenever an old entity exists, whether or not a new one follows.
                Fields[OLD_TITLE] = oldEntity.Title;

                if (newEntity == null)  //A delete event may not have a new entity
                {
                    // With no new entity, both titles carry the old title; deleting a list titled
                    // "Docs" sends OLD_TITLE = "Docs" and NEW_TITLE = "Docs", so the receiving
                    // side still gets a new title to read.
                    Fields[NEW_TITLE] = oldEntity.Title;
                    Fields[LIST_ID] = oldEntity.EntityId;
                    Fields[ROOT_FOLDER_NAME] = oldEntity.RootFolderName;
                }
            }

            // When both entities exist, the assignments below overwrite LIST_ID and
            // ROOT_FOLDER_NAME with the new entity's values, so only the old title comes from the
            // old entity.
            if (newEntity != null)
            {
                // Everything from here down is written only when a new entity exists; a
                // delete-only event sends the titles, list ID, root folder and the omit list.
                Fields[LIST_ID] = newEntity.EntityId;

                // The template entity is wrapped in an InfoPathTemplate before it goes into the
                // table, and Deserialize unwraps it with GetInfoPathTemplateEntity. When the
                // entity has none, the key is still written, with a null value.
                Utilities.InfoPath.InfoPathTemplate infoPathTemplate = null;
                if (newEntity.InfoPathTemplate != null)
                {
                    infoPathTemplate = new Utilities.InfoPath.InfoPathTemplate(newEntity.InfoPathTemplate);
                }

                Fields[INFOPATH_TEMPLATE] = infoPathTemplate;
                Fields[NEW_TITLE] = newEntity.Title;
                Fields[DESCRIPTION] = newEntity.Description;
                Fields[CONTENT_APPROVAL] = newEntity.ContentApproval;
                Fields[DRAFT_VERSION_VISIBILITY] = newEntity.DraftVersionVisibility;
                Fields[ENABLE_ATTACHMENTS] = newEntity.EnableAttachments;
                Fields[ENABLE_VERSIONING] = newEntity.EnableVersioning;
                Fields[ENABLE_MINOR_VERSIONING] = newEntity.EnableMinorVersioning;
                Fields[MAJOR_VERSION_LIMIT] = newEntity.MajorVersionLimit;
                Fields[MAJOR_WITH_MINOR_VERSIONS_LIMIT] = newEntity.MajorWithMinorVersionsLimit;
                Fields[ALLOW_MULTIPLE_RESPONSES] = newEntity.AllowMultipleResponses;
                Fields[SHOW_USER] = newEntity.ShowUser;
                Fields[DOC_TEMPLATE_TYPE] = newEntity.DocumentTemplateType;
                // The entity keeps the template type as an int, but the table carries it as
                // SPListTemplateType, and Deserialize casts it back to int. For example, 101
                // becomes SPListTemplateType.DocumentLibrary. Enum.ToObject does not throw for an
                // int with no named member; it just yields an unnamed enum value.
                SPListTemplateType listTemplateType = (SPListTemplateType)Enum.ToObject(typeof(SPListTemplateType), newEntity.ListTemplateType);
                Fields[LIST_TEMPLATE_TYPE] = listTemplateType;
                Fields[ROOT_FOLDER_NAME] = newEntity.RootFolderName;
                Fields[WEB_FILE_VIEW_LIST] = newEntity.WebFileViewList;
                Fields[WEB_FILE_FORM_LIST] = newEntity.WebFileFormList;
                Fields[LIST_WAS_IN_MAP] = newEntity.ListWasInMap;
                Fields[SOURCE_FAMILY_ID] = newEntity.SourceFamilyId;
                Fields[CONTENT_TYPES_ENABLED] = newEntity.ContentTypesEnabled;
                Fields[EVERYONE_CAN_VIEW] = newEntity.EveryoneCanView;
                Fields[FEATURE_TEMPLATE_ID] = newEntity.FeatureTemplateId;
                Fields[FORCE_CHECKOUT] = newEntity.ForceCheckout;
                Fields[WRITE_SECURITY] = newEntity.WriteSecurity;
                Fields[FOLDER_CREATION] = newEntity.FolderCreation;
                Fields[HIDDEN_LIST] = newEntity.HiddenList;
                Fields[ALLOW_DELETION] = newEntity.AllowDeletion;
                Fields[CONTENT_TYPE_ORDER] = newEntity.ContentTypeOrder;
                Fields[RESERVED_TIME_STAMP_FIELD] = newEntity.ReservedTimeStampField;
                Fields[ON_QUICK_LAUNCH] = newEntity.OnQuickLaunch;
                Fields[SEND_TO_LOCATION_NAME] = newEntity.SendToLocationName;
                Fields[SEND_TO_LOCATION_URL] = newEntity.SendToLocationUrl;
                // A nullable value is split into a value and a flag (DEFAULT_ITEM_OPEN_SET,
                // written below). For a null DefaultItemOpen this writes -1 with the flag false,
                // and Deserialize then ignores the -1 and restores null. For 1 it writes 1 with
                // the flag true.
                Fields[DEFAULT_ITEM_OPEN] = newEntity.DefaultItemOpen.HasValue ? newEntity.DefaultItemOpen.Value : -1;
                // Same split for the nullable bool: null gives a flag of false and a value of
                // false, and true gives a flag of true and a value of true.
                Fields[DEFAULT_ITEM_OPEN_USE_LIST_SETTING_SET] = newEntity.DefaultItemOpenUseListSetting.HasValue;
                Fields[DEFAULT_ITEM_OPEN_USE_LIST_SETTING] = newEntity.DefaultItemOpenUseListSetting.HasValue ? newEntity.DefaultItemOpenUseListSetting.Value : false;
                Fields[NO_CRAWL] = newEntity.NoCrawl;
                Fields[EXCLUDE_FROM_OFFLINE_CLIENT] = newEntity.ExcludeFromOfflineClient;
                Fields[IS_SITE_ASSETS_LIBRARY] = newEntity.IsSiteAssetsLibrary;
                Fields[NAVIGATE_FOR_FORMS_PAGES] = newEntity.NavigateForFormsPages;
                Fields[DISABLE_GRID_EDITING] = newEntity.DisableGridEditing;
                Fields[VALIDATION_FORMULA] = newEntity.ValidationFormula;
                Fields[VALIDATION_MESSAGE] = newEntity.ValidationMessage;
                Fields[DEFAULT_ITEM_OPEN_SET] = newEntity.DefaultItemOpen.HasValue;
                Fields[RATING] = newEntity.Rating;
                Fields[ENABLE_KEYWORDS_FIELD] = newEntity.EnableKeywordsField;

                // A null ContentTypes gives an empty collection. Deserialize skips empty
                // collections, so the receiver's entity keeps whatever content types it already
                // had.
                Lorvevex.Replicator.Utilities.ContextCollection cContentTypeCollection = new Lorvevex.Replicator.Utilities.ContextCollection();
                if (newEntity.ContentTypes != null)
                {
                    foreach (IContentTypeEntity ct in newEntity.ContentTypes)
                    {
                        cContentTypeCollection.Add(ct);
                    }
                }
                Fields[CONTENT_TYPE_COLLECTION] = cContentTypeCollection;

                Lorvevex.Replicator.Utilities.ContextCollection cFieldCollection = new Lorvevex.Replicator.Utilities.ContextCollection();
                // Unlike ContentTypes, Fields is enumerated with no null check, so the new entity
                // must carry a non-null Fields collection when it is serialized.
                foreach (Brabefen.EntityOperations.SOM.FieldTypes.Field f in newEntity.Fields)
                {
                    cFieldCollection.Add(f);
                }
                Fields[FIELD_COLLECTION] = cFieldCollection;
            }
            // Written on every call, including delete-only events and events with neither entity.
            // Deserialize in this class does not read it back. The value is this instance's own
            // array object.
            Fields[OMIT_FIELDS] = this._omitFields;
        }

        /// <summary>
        /// Gets an <see cref="ControllerEvent"/> from the data in the hashtable generated by the <see cref="Serialize"/> method.
        /// </summary>
        /// <param name="Event">This parameter is usually passed by reference, in this case data will be put into this parameter.</param>
        /// <param name="Fields">The hashtable created in the <see cref="Serialize"/> method</param>
        /// <param name="DeserializedEntityType">Used by the <see cref="EventMapper.DeserializeEvent"/> method to be sure
        /// the entity is of the correct type.</param>
        public override void Deserialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            // Called first, as in Serialize, so the base mapper reads its keys before the list
            // keys are read.
            base.Deserialize(Event, Fields, DeserializedEntityType);

            // Only entities the event already holds are filled. A null here means that side is
            // skipped, even if the table has values for it.
            ReplicatorListEntity oldEntity = (ReplicatorListEntity)Event.OldEntity;
            ReplicatorListEntity newEntity = (ReplicatorListEntity)Event.NewEntity;

            if (oldEntity != null)
            {
                // Read from the key that Serialize writes whenever the sender had an old entity.
                oldEntity.Title = getField<string>(Fields, OLD_TITLE);
                // The old entity takes ROOT_FOLDER_NAME and LIST_ID, which Serialize writes from
                // the new entity, or from the old entity when the sender had no new entity.
                oldEntity.RootFolderName = getField<string>(Fields, ROOT_FOLDER_NAME);
                oldEntity.EntityId = getField<Guid>(Fields, LIST_ID);
            }

            if (newEntity != null)
            {
                // Comes from the new entity when the sender had one, or from the old entity when
                // it did not.
                newEntity.EntityId = getField<Guid>(Fields, LIST_ID);

                // The stored wrapper, or null when the sender's entity had no template, which
                // leaves the new entity's template null too.
                Utilities.InfoPath.InfoPathTemplate infoPathTemplate = getField<Utilities.InfoPath.InfoPathTemplate>(Fields, INFOPATH_TEMPLATE);

                newEntity.InfoPathTemplate = infoPathTemplate != null ? infoPathTemplate.GetInfoPathTemplateEntity() : null;

                newEntity.Title = getField<string>(Fields, NEW_TITLE);
                newEntity.Description = getField<string>(Fields, DESCRIPTION);
                newEntity.ContentApproval = getField<bool>(Fields, CONTENT_APPROVAL);
                newEntity.DraftVersionVisibility = getField<string>(Fields, DRAFT_VERSION_VISIBILITY);
                newEntity.EnableAttachments = getField<bool>(Fields, ENABLE_ATTACHMENTS);
                newEntity.EnableVersioning = getField<bool>(Fields, ENABLE_VERSIONING);
                newEntity.EnableMinorVersioning = getField<bool>(Fields, ENABLE_MINOR_VERSIONING);
                newEntity.MajorVersionLimit = getField<int>(Fields, MAJOR_VERSION_LIMIT);
                newEntity.MajorWithMinorVersionsLimit = getField<int>(Fields, MAJOR_WITH_MINOR_VERSIONS_LIMIT);
                newEntity.AllowMultipleResponses = getField<bool>(Fields, ALLOW_MULTIPLE_RESPONSES);
                newEntity.ShowUser = getField<bool>(Fields, SHOW_USER);
                newEntity.DocumentTemplateType = getField<string>(Fields, DOC_TEMPLATE_TYPE);
                // Reverses the conversion in Serialize: the stored SPListTemplateType is turned
                // back into the int the entity keeps, so 101 comes back as 101.
                newEntity.ListTemplateType = (int)getField<SPListTemplateType>(Fields, LIST_TEMPLATE_TYPE);
                newEntity.RootFolderName = getField<string>(Fields, ROOT_FOLDER_NAME);
                // String arrays are assigned as stored, with no copy made here.
                newEntity.WebFileViewList = getField<string[]>(Fields, WEB_FILE_VIEW_LIST);
                newEntity.WebFileFormList = getField<string[]>(Fields, WEB_FILE_FORM_LIST);
                newEntity.ListWasInMap = getField<bool>(Fields, LIST_WAS_IN_MAP);
                newEntity.SourceFamilyId = getField<Guid>(Fields, SOURCE_FAMILY_ID);
                newEntity.ContentTypesEnabled = getField<bool>(Fields, CONTENT_TYPES_ENABLED);
                newEntity.EveryoneCanView = getField<bool>(Fields, EVERYONE_CAN_VIEW);
                newEntity.FeatureTemplateId = getField<Guid>(Fields, FEATURE_TEMPLATE_ID);
                newEntity.ForceCheckout = getField<bool>(Fields, FORCE_CHECKOUT);
                newEntity.WriteSecurity = getField<int>(Fields, WRITE_SECURITY);
                newEntity.FolderCreation = getField<bool>(Fields, FOLDER_CREATION);
                newEntity.HiddenList = getField<bool>(Fields, HIDDEN_LIST);
                newEntity.AllowDeletion = getField<bool>(Fields, ALLOW_DELETION);
                newEntity.ContentTypeOrder = getField<string[]>(Fields, CONTENT_TYPE_ORDER);
                newEntity.ReservedTimeStampField = getField<string>(Fields, RESERVED_TIME_STAMP_FIELD);
                newEntity.OnQuickLaunch = getField<bool>(Fields, ON_QUICK_LAUNCH);
                newEntity.SendToLocationName = getField<string>(Fields, SEND_TO_LOCATION_NAME);
                newEntity.SendToLocationUrl = getField<string>(Fields, SEND_TO_LOCATION_URL);
                // The "set" flags written by Serialize decide whether the value is used, so an
                // originally missing value comes back as null.
                newEntity.DefaultItemOpen = getField<bool>(Fields, DEFAULT_ITEM_OPEN_SET) ? getField<int>(Fields, DEFAULT_ITEM_OPEN) : null;
                newEntity.DefaultItemOpenUseListSetting = getField<bool>(Fields, DEFAULT_ITEM_OPEN_USE_LIST_SETTING_SET) ? getField<bool>(Fields, DEFAULT_ITEM_OPEN_USE_LIST_SETTING) : null;
                newEntity.NoCrawl = getField<bool>(Fields, NO_CRAWL);
                newEntity.ExcludeFromOfflineClient = getField<bool>(Fields, EXCLUDE_FROM_OFFLINE_CLIENT);
                newEntity.IsSiteAssetsLibrary = getField<bool>(Fields, IS_SITE_ASSETS_LIBRARY);
                newEntity.NavigateForFormsPages = getField<bool>(Fields, NAVIGATE_FOR_FORMS_PAGES);
                newEntity.DisableGridEditing = getField<bool>(Fields, DISABLE_GRID_EDITING);
                newEntity.ValidationFormula = getField<string>(Fields, VALIDATION_FORMULA);
                newEntity.ValidationMessage = getField<string>(Fields, VALIDATION_MESSAGE);
                newEntity.Rating = getField<string>(Fields, RATING);
                newEntity.EnableKeywordsField = getField<bool>(Fields, ENABLE_KEYWORDS_FIELD);

                // The ContentTypes array is replaced only when the table holds a non-empty
                // collection. A missing or empty collection leaves the entity's current content
                // types in place.
                Lorvevex.Replicator.Utilities.ContextCollection ctCol = getField<Lorvevex.Replicator.Utilities.ContextCollection>(Fields, CONTENT_TYPE_COLLECTION);
                if (ctCol != null && ctCol.Count > 0)
                {
                    List<IContentTypeEntity> cContentTypes = new List<IContentTypeEntity>();
                    foreach (var ct in ctCol)
                    {
                        // Each element must be an IContentTypeEntity; any other element throws
                        // InvalidCastException.
                        var ict = (IContentTypeEntity)ct;
                        cContentTypes.Add(ict);
                    }

                    newEntity.ContentTypes = cContentTypes.ToArray();
                }

                // Same rule as for content types: a missing or empty collection leaves the
                // entity's Fields unchanged.
                Lorvevex.Replicator.Utilities.ContextCollection fCol = getField<Lorvevex.Replicator.Utilities.ContextCollection>(Fields, FIELD_COLLECTION);
                if (fCol != null && fCol.Count > 0)
                {
                    List<IMetadataEntity> fields = new List<IMetadataEntity>();
                    foreach (var field in fCol)
                    {
                        // A null element stays null after the cast and is still added to the list
                        // below, so the resulting array can hold null entries.
                        var f = (Brabefen.EntityOperations.SOM.FieldTypes.Field)field;
                        // When the value is a string, the same text is written back through the
                        // IMetadataEntity view of the field. Values of any other type are left as
                        // they came out of the table.
                        if (f != null && f.Value is string)
                        {
                            ((IMetadataEntity)f).Value = f.Value.ToString();
                        }
                        fields.Add(f);
                    }

                    newEntity.Fields = fields.ToArray();
                }
            }
        }
        /// <summary>
        /// Internal field names sent as the OMIT_FIELDS entry with every serialized event. The
        /// array is mutable and belongs to this instance, so any change to it affects every later
        /// Serialize on the same mapper.
        /// </summary>
        internal string[] _omitFields = {
                                        "LM_Enabled",
                                        "MetaInfo",
                                        "ImageSize",
                                        "ContentType",
                                        "Rep_Remote_Version",
                                        "ID",
                                        "Created",
                                        "Author",
                                        "Modified",
                                        "Editor",
                                        "_CopySource",
                                        "CheckoutUser",
                                        "_CheckinComment",
                                        "LinkFilenameNoMenu",
                                        "LinkFilename",
                                        "DocIcon",
                                        "FileSizeDisplay",
                                        "ItemChildCount",
                                        "FolderChildCount",
                                        "Edit",
                                        "_UIVersionString",
                                        "ParentVersionString",
                                        "ParentLeafName",
                                        "_ModerationStatus",
                                        "_ModerationComments"
                                        };    
    
        #endregion

        #region PROPERTIES

        #endregion
    }
}
