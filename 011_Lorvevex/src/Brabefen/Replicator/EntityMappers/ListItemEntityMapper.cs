/*
 * Turns replicated list item events into a flat Hashtable of string-keyed values and rebuilds them
 * from one. PreSerialize must run before Serialize. It renames each attachment's stored content in
 * the event's BitBucket and rewrites the attachment keys that Serialize then writes out. Serialize
 * takes identity, folder and column-matching data from the old entity, and content, metadata and
 * attachment names from the new one. Deserialize reads the same keys back into the event's
 * existing old and new entities, then renames the BitBucket content again on the receiving side.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.Utilities;
using Microsoft.SharePoint;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class ListItemEntityMapper : SecurableObjectEntityMapper
    {
        #region Constants

        /// <summary>
        /// Each key is written by Serialize and read back by Deserialize through the same constant.
        /// The string itself is part of the serialized payload, so the writing side and the reading
        /// side must use identical values.
        /// </summary>
        private const String TITLE = "ListItemEvent+_title";
        private const String LIST_NAME = "ListItemEvent+_listName";
        private const String LIST_ID = "ListItemEvent+_listID";
        private const String LIST_SUPPORTS_ATTACHMENTS = "ListItemEvent+_listSupportsAttachments";
        private const String AUTHOR = "ListItemEvent+_author";
        /// <summary>
        /// Protected rather than private, so derived mappers can read or write these three entries
        /// directly.
        /// </summary>
        protected const String EDITOR = "ListItemEvent+_editor";
        private const String CREATED_DATE = "ListItemEvent+_createdDate";
        private const String MODIFIED_DATE = "ListItemEvent+_modifiedDate";
        private const String CONTENTTYPE_NAME = "ListItemEvent+_contentTypeName";
        private const String VERSION = "ListItemEvent+_itemVersion";
        private const String UNIQUE_ID = "ListItemEvent+_uniqueId";
        private const String REPLICATOR_ID = "ListItemEvent+_lorvevexReplicatorId";
        private const String FIELD_COLLECTION = "ListItemEvent+_fieldCollection";
        private const String FORCE_DELETE_PERMANENT = "ListItemEvent+_forceDeletePermanent";
        private const String IS_CURRENT = "ListItemEvent+_isCurrent";
        private const String IS_MAJOR_VERSION = "ListItemEvent+_isMajorVersion";
        private const String PREV_VERSION = "ListItemEvent+_itemPreviousVersion";
        private const String PUBLISH_COMMENT = "ListItemEvent+_itemPublishComment";
        private const String ATTACHMENT_COLLECTION = "ListItemEvent+_attachmentCollection";
        private const String MEETING_INSTANCE = "ListItemEvent+_meetingInstance";
        private const String MEETING_INSTANCE_ID = "ListItemEvent+_meetingWorkspaceUID";
        private const String MODERATION_COMMENT = "ListItemEvent+_moderationComment";
        private const String MODERATION_STATUS = "ListItemEvent+_moderationStatus";
        protected const String OLD_FOLDER_PATH = "ListItemEvent+_oldFolderPath";
        protected const String NEW_FOLDER_PATH = "ListItemEvent+_newFolderPath";
        private const String ONLY_CONTAINS_KEYS = "ListItemEvent+_onlyReplicatorKeys";
        private const String PROPERTY_BAG = "ListItemEvent+_PropertyBag";
        private const String SOURCE_ITEM_ID = "ListItemEvent+_sourceListItemID";
        private const String WORKFLOW_CREATED_DATE = "ListItemEvent+_workflowCreatedDate";
        private const String WORKFLOW_INITIATOR_USER = "ListItemEvent+_workflowInitiatorUser";

        /// <summary>
        /// Column-matching keys carry up to two match fields as name/value pairs. Deserialize reads
        /// back only the names and the matching flags, and takes the values from the received field
        /// collection.
        /// </summary>
        private const String USE_COLUMN_MATCHING = "ListItemEvent+_columnMatching";
        private const String MATCH1_FIELD_TITLE = "ListItemEvent+_match1Field";
        private const String MATCH1_FIELD_VALUE = "ListItemEvent+_match1";
        private const String MATCH2_FIELD_TITLE = "ListItemEvent+_match2Field";
        private const String MATCH2_FIELD_VALUE = "ListItemEvent+_match2";
        private const String MATCH_CREATED_DATE = "ListItemEvent+_matchCreatedTime";

        #endregion

        #region Public Methods

        /// <summary>
        /// Gives each attachment of the new entity a key made by joining event id, list id, item id
        /// and the attachment's position with no separator. It then moves the attachment's
        /// BitBucket entry to that key. Example: for item 7, the third attachment gets the event
        /// id, then the list id, then "72". Nothing happens when there is no new entity or no
        /// attachment array.
        /// </summary>
        public override void PreSerialize(ControllerEvent Event)
        {
            base.PreSerialize(Event);

            if (Event.NewEntity != null)
            {
                ReplicatorListItemEntity entity = (ReplicatorListItemEntity)Event.NewEntity;

                if (entity.Attachments != null)
                {
                    int i = 0;

                    foreach (IAttachmentEntity attachment in entity.Attachments)
                    {
                        String attachmentKey = String.Format("{0}{1}{2}{3}", Event.EventID, entity.ListId, entity.Id, i);
                        // The existing BitBucket key is the event id followed by the current
                        // attachment key. The content must therefore be renamed before
                        // attachment.Key is overwritten on the next line, or the old name could no
                        // longer be built.
                        Event.ReplicationPackage.BitBucket.UpdateKey(Event.EventID + attachment.Key, attachmentKey);
                        attachment.Key = attachmentKey;
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// Old-entity values are written first and new-entity values second. Later Hashtable
        /// assignments replace earlier ones, so when both entities exist the new entity's list name
        /// and modified date win. Either entity may be null, and a null entity writes nothing.
        /// </summary>
        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            base.Serialize(Event, Fields);

            ReplicatorListItemEntity OldEntity = (ReplicatorListItemEntity)Event.OldEntity;
            ReplicatorListItemEntity NewEntity = (ReplicatorListItemEntity)Event.NewEntity;

            if (OldEntity != null)
            {
                Fields[UNIQUE_ID] = OldEntity.EntityId;
                Fields[SOURCE_ITEM_ID] = OldEntity.Id;
                Fields[REPLICATOR_ID] = OldEntity.ReplicatorId;
                Fields[ONLY_CONTAINS_KEYS] = OldEntity.OnlyContainsKeys;

                // Folder paths are normalized to end in a slash. Null becomes an empty string, an
                // empty string stays empty, "Docs/Reports" becomes "Docs/Reports/", and "Docs/" is
                // left unchanged.
                string folderpath = OldEntity.FolderPath;
                if (folderpath != null)
                {
                    if (folderpath.Length > 0)
                    {
                        if (!folderpath.EndsWith("/"))
                        {
                            folderpath += "/";
                        }
                    }
                }
                else
                {
                    folderpath = string.Empty;
                }
                Fields[OLD_FOLDER_PATH] = folderpath;

                Fields[USE_COLUMN_MATCHING] = OldEntity.UseColumnMatching;
                Fields[MATCH_CREATED_DATE] = OldEntity.MatchCreatedTime;

                // Only the first two match fields are sent, and any after index 1 are dropped.
                // With exactly one match field, the MATCH2 keys are not written at all.
                if (OldEntity.MatchFields != null && OldEntity.MatchFields.Length > 0)
                {
                    Fields[MATCH1_FIELD_TITLE] = OldEntity.MatchFields[0].InternalName;
                    Fields[MATCH1_FIELD_VALUE] = OldEntity.MatchFields[0].Value;

                    if (OldEntity.MatchFields.Length > 1)
                    {
                        Fields[MATCH2_FIELD_TITLE] = OldEntity.MatchFields[1].InternalName;
                        Fields[MATCH2_FIELD_VALUE] = OldEntity.MatchFields[1].Value;
                    }
                }

                // The old entity supplies the list name only when there is no new entity;
                // otherwise the new entity's name, written below, is used.
                if (NewEntity == null)
                {
                    Fields[LIST_NAME] = OldEntity.ListName;
                }

                DateTime modDate = OldEntity.Modified;
                // A MinValue date is treated as unset and not written.
                if (OldEntity.Modified != DateTime.MinValue)
                {
                    Fields[MODIFIED_DATE] = OldEntity.Modified;
                }
            }

            if (NewEntity != null)
            {
                Fields[TITLE] = NewEntity.Title;
                Fields[LIST_NAME] = NewEntity.ListName;
                Fields[LIST_ID] = NewEntity.ListId;
                Fields[LIST_SUPPORTS_ATTACHMENTS] = NewEntity.ListSupportsAttachments;
                // These explicit casts require the author and editor to be ReplicatorUserEntity
                // instances or null; any other type throws InvalidCastException here.
                Fields[AUTHOR] = (ReplicatorUserEntity)NewEntity.AuthorEntity;
                Fields[EDITOR] = (ReplicatorUserEntity)NewEntity.EditorEntity;
                Fields[CREATED_DATE] = NewEntity.Created;
                Fields[MODIFIED_DATE] = NewEntity.Modified;
                Fields[CONTENTTYPE_NAME] = NewEntity.ContentTypeName;
                Fields[VERSION] = NewEntity.Version;

                Fields[FORCE_DELETE_PERMANENT] = NewEntity.ForceDeletePermanent;
                Fields[IS_CURRENT] = NewEntity.IsCurrent;
                Fields[IS_MAJOR_VERSION] = NewEntity.IsMajorVersion;
                Fields[PREV_VERSION] = NewEntity.PreviousVersion;
                // Moderation status is sent as the SharePoint enum and turned back into an Int16
                // by Deserialize.
                Fields[MODERATION_STATUS] = (SPModerationStatusType)NewEntity.ModerationStatus;

                if (NewEntity.MeetingInstance != null)
                {
                    // The meeting instance is sent as a placeholder item carrying only its
                    // unique id and replicator id.
                    ListItem tmpMeetingInstance = new ListItem();
                    tmpMeetingInstance.UniqueId = NewEntity.MeetingInstance.EntityId;
                    tmpMeetingInstance.ReplicatorId = NewEntity.MeetingInstance.ReplicatorId;
                    Fields[MEETING_INSTANCE] = tmpMeetingInstance;
                }

                Fields[MEETING_INSTANCE_ID] = NewEntity.MeetingInstanceId;
                Fields[MODERATION_COMMENT] = NewEntity.ModerationComment;

                string folderpath = NewEntity.FolderPath;
                if (folderpath != null)
                {
                    if (folderpath.Length > 0)
                    {
                        if (!folderpath.EndsWith("/"))
                        {
                            folderpath += "/";
                        }
                    }
                }
                else
                {
                    folderpath = string.Empty;
                }
                Fields[NEW_FOLDER_PATH] = folderpath;

                Fields[PROPERTY_BAG] = NewEntity.PropertyBag;

                Fields[WORKFLOW_CREATED_DATE] = NewEntity.WorkflowCreatedDate;
                Fields[WORKFLOW_INITIATOR_USER] = NewEntity.WorkflowInitiator;
                
                // An empty collection is still written when Metadata is null. The foreach casts
                // each element to Field, so a metadata entry of any other type would throw.
                ContextCollection fields = new ContextCollection();
                if (NewEntity.Metadata != null)
                {
                    foreach (Field f in NewEntity.Metadata)
                    {
                        fields.Add(f);
                    }
                }
                Fields[FIELD_COLLECTION] = fields;

                // Only attachment names and their BitBucket keys, as set by PreSerialize, are
                // sent, and only for items of type ListItem. Because the Hashtable is keyed by
                // EntityName, attachments with the same name overwrite each other and the last one
                // wins.
                Hashtable attachments = new Hashtable();
                if (NewEntity.Attachments != null && NewEntity.Type == ListItemEntityType.ListItem)
                {
                    int i = 0;

                    foreach (IAttachmentEntity attachment in NewEntity.Attachments)
                    {
                        attachments[attachment.EntityName] = attachment.Key;
                        i++;
                    }
                }
                Fields[ATTACHMENT_COLLECTION] = attachments;
            }
        }

        /// <summary>
        /// Requires Event.OldEntity and Event.NewEntity to already hold ReplicatorListItemEntity
        /// instances, which are filled in place from the keys Serialize wrote. Both entities get
        /// the same unique id, replicator id and list name. Both have Type forced to ListItem,
        /// whatever was sent.
        /// </summary>
        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            base.Deserialize(Event, Fields, DeserializedEntityType);

            ReplicatorListItemEntity OldEntity = (ReplicatorListItemEntity)Event.OldEntity;
            ReplicatorListItemEntity NewEntity = (ReplicatorListItemEntity)Event.NewEntity;
            
            OldEntity.EntityId = getField<Guid>(Fields, UNIQUE_ID);
            OldEntity.ReplicatorId = getField<Guid>(Fields, REPLICATOR_ID);
            OldEntity.Id = getField<Int32>(Fields, SOURCE_ITEM_ID);
            OldEntity.ListName = getField<String>(Fields, LIST_NAME);
            // The ?? fallback keeps FolderPath non-null, matching the empty string Serialize
            // writes for a missing path.
            OldEntity.FolderPath = getField<String>(Fields, OLD_FOLDER_PATH) ?? String.Empty;
            OldEntity.OnlyContainsKeys = getField<Boolean>(Fields, ONLY_CONTAINS_KEYS);
            OldEntity.Type = ListItemEntityType.ListItem;

            NewEntity.EntityId = getField<Guid>(Fields, UNIQUE_ID);
            NewEntity.Title = getField<String>(Fields, TITLE);
            NewEntity.ListName = getField<String>(Fields, LIST_NAME);
            NewEntity.ListId = getField<Guid>(Fields, LIST_ID);
            NewEntity.ListSupportsAttachments = getField<Boolean>(Fields, LIST_SUPPORTS_ATTACHMENTS);

            NewEntity.AuthorEntity = getField<ReplicatorUserEntity>(Fields, AUTHOR);
            NewEntity.EditorEntity = getField<ReplicatorUserEntity>(Fields, EDITOR);

            NewEntity.Created = getField<DateTime>(Fields, CREATED_DATE);
            NewEntity.Modified = getField<DateTime>(Fields, MODIFIED_DATE);
            NewEntity.ContentTypeName = getField<String>(Fields, CONTENTTYPE_NAME);
            NewEntity.Version = getField<String>(Fields, VERSION);
            NewEntity.ReplicatorId = getField<Guid>(Fields, REPLICATOR_ID);

            NewEntity.ForceDeletePermanent = getField<Boolean>(Fields, FORCE_DELETE_PERMANENT);
            NewEntity.IsCurrent = getField<bool>(Fields, IS_CURRENT);
            NewEntity.IsMajorVersion = getField<bool>(Fields, IS_MAJOR_VERSION);
            NewEntity.PreviousVersion = getField<String>(Fields, PREV_VERSION);

            NewEntity.Type = ListItemEntityType.ListItem;
            
            // A received placeholder is rebuilt into a meeting instance entity holding only the
            // two ids. A null result leaves MeetingInstance as it was.
            ListItem meetingListItem = getField<ListItem>(Fields, MEETING_INSTANCE);
            if (meetingListItem != null)
            {
                NewEntity.MeetingInstance = new ReplicatorListItemEntity();
                NewEntity.MeetingInstance.EntityId = meetingListItem.UniqueId;
                NewEntity.MeetingInstance.ReplicatorId = meetingListItem.ReplicatorId;
            }

            NewEntity.MeetingInstanceId = getField<string>(Fields, MEETING_INSTANCE_ID);
            NewEntity.ModerationComment = getField<String>(Fields, MODERATION_COMMENT);
            NewEntity.ModerationStatus = (Int16)getField<SPModerationStatusType>(Fields, MODERATION_STATUS);
            NewEntity.FolderPath = getField<String>(Fields, NEW_FOLDER_PATH) ?? String.Empty;

            NewEntity.PropertyBag = getField<ReplicatorPropertyBagEntity>(Fields, PROPERTY_BAG);

            NewEntity.WorkflowCreatedDate = getField<DateTime>(Fields, WORKFLOW_CREATED_DATE);
            NewEntity.WorkflowInitiator = getField<ReplicatorUserEntity>(Fields, WORKFLOW_INITIATOR_USER);

            // Column-matching settings are restored onto the old entity. Only the match field
            // names are read here; their values come from the field collection below.
            OldEntity.UseColumnMatching = getField<Boolean>(Fields, USE_COLUMN_MATCHING);
            OldEntity.MatchCreatedTime = getField<Boolean>(Fields, MATCH_CREATED_DATE);
            String matchField1 = getField<String>(Fields, MATCH1_FIELD_TITLE);
            String matchField2 = getField<String>(Fields, MATCH2_FIELD_TITLE);

            ContextCollection fields = getField<ContextCollection>(Fields, FIELD_COLLECTION);

            // With a null or empty field collection, NewEntity.Metadata and OldEntity.MatchFields
            // are left unchanged.
            if (fields != null && fields.Count > 0)
            {
                List<IMetadataEntity> mdEntities = new List<IMetadataEntity>();
                Dictionary<String, IMetadataEntity> matchFields = new Dictionary<string,IMetadataEntity>();

                foreach (Field f in fields)
                {
                    // A field whose name equals either match name is copied into a new
                    // MetadataEntity, with its value as a string and null turned into an empty
                    // string. The ContainsKey checks keep one entry per name, so two identical
                    // match names produce a single match field. Entries follow the order of the
                    // collection, not match1/match2 order.
                    if (!String.IsNullOrEmpty(matchField1) && f.Name == matchField1 && !matchFields.ContainsKey(f.Name))
                    {
                        MetadataEntity matchField = new MetadataEntity();
                        matchField.Title = f.Title;
                        matchField.InternalName = f.Name;
                        matchField.Value = f.Value != null ? f.Value.ToString() : String.Empty;

                        matchFields[f.Name] = matchField;
                    }

                    if (!String.IsNullOrEmpty(matchField2) && f.Name == matchField2 && !matchFields.ContainsKey(f.Name))
                    {
                        MetadataEntity matchField = new MetadataEntity();
                        matchField.Title = f.Title;
                        matchField.InternalName = f.Name;
                        matchField.Value = f.Value != null ? f.Value.ToString() : String.Empty;

                        matchFields[f.Name] = matchField;
                    }

                    if (f.Value is String)
                        ((IMetadataEntity)f).Value = f.Value.ToString();

                    mdEntities.Add(f);
                }

                OldEntity.MatchFields = matchFields.Values.ToArray();

                NewEntity.Metadata = mdEntities.ToArray();
            }

            // Each received attachment gets ordinal j and the key "item id followed by j", so item
            // 7's first entry becomes "70". Its content is renamed in the BitBucket from the
            // sender's key to event id plus that key. Ordinals follow Hashtable enumeration order,
            // which is not guaranteed to match the sender's attachment order.
            Hashtable attachments = getField<Hashtable>(Fields, ATTACHMENT_COLLECTION);

            if (attachments != null && attachments.Count > 0)
            {
                List<IAttachmentEntity> attList = new List<IAttachmentEntity>();

                int j = 0;
                foreach (DictionaryEntry att in attachments)
                {
                    IAttachmentEntity attachment = new AttachmentEntity { EntityName = (String)att.Key, Ordinal = j, Key = String.Format("{0}{1}", OldEntity.Id, j) };
                    Event.ReplicationPackage.BitBucket.UpdateKey(att.Value.ToString(), Event.EventID + attachment.Key);
                    attList.Add(attachment);
                    j++;
                }

                NewEntity.Attachments = attList.ToArray();
            }
        }
        #endregion
    }
}
