/*
 * Packs a recycle bin restore event into a Hashtable of prefixed keys and rebuilds it on the
 * receiving side. Serialize reads the recycle bin item type from the event's source data. It then
 * branches on the sub-event type to write fields from a list item, list or web entity held in
 * OldEntity. Deserialize works the other way round: it derives the sub-event type from the stored
 * item type and creates an empty entity of the matching kind as OldEntity. It then hands off to
 * the matching helper, which must read each value under the same key its serialize counterpart
 * wrote.
 */
using System;
using System.Collections;

using Lorvevex.Replicator.EventHandlers;

using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;

using Microsoft.SharePoint;

namespace Brabefen.Replicator.EntityMappers
{
    internal class RecycleBinItemEntityMapper : EntityMapperBase
    {
        #region Members
        /// <summary>
        /// Most keys carry the RecycleBinEvent+ prefix, but ROOT_FOLDER_NAME and OLD_LIST_TITLE use
        /// ListEvent+; each literal must stay identical on both sides of the exchange.
        /// </summary>
        protected const String ITEM_TYPE = "RecycleBinEvent+_itemType";
        protected const String ITEM_ID = "RecycleBinEvent+_itemId";
        protected const String ITEM_PATH = "RecycleBinEvent+_itemPath";
        protected const String ITEM_NAME = "RecycleBinEvent+_itemName";
        protected const String PARENT_LIST_ID = "RecycleBinEvent+_parentListId";
        protected const String PARENT_LIST_ITEM_ID = "RecycleBinEvent+_parentListItemId";
        protected const String TITLE = "RecycleBinEvent+_title";
        protected const String FOLDER_PATH = "RecycleBinEvent+_folderPath";
        protected const String ROOT_FOLDER_NAME = "ListEvent+_rootFolderName";
        protected const String ITEM_CREATED_DATE = "RecycleBinEvent+_itemCreatedDate";
        protected const String ITEM_UNIQUE_ID = "RecycleBinEvent+_itemUniqueId";
        protected const String REPLICATOR_KEY = "RecycleBinEvent+_replicatorKey";
        protected const String SRC_LIST_ID = "RecycleBinEvent+_srcListId";
        protected const String OLD_LIST_TITLE = "ListEvent+_oldTitle";
        protected const String COLUMN_MATCHING = "RecycleBinEvent+_columnMatching";
        protected const String MATCH1_FIELD_TITLE = "RecycleBinEvent+_match1";
        protected const String MATCH1_FIELD_VALUE = "RecycleBinEvent+_match1Field";
        protected const String MATCH2_FIELD_TITLE = "RecycleBinEvent+_match2";
        protected const String MATCH2_FIELD_VALUE = "RecycleBinEvent+_match2Field";
        protected const String MATCH_CREATED_DATE = "RecycleBinEvent+_matchCreatedDate";
        #endregion

        /// <summary>
        /// These values are cast to SPRecycleBinItemType for comparison, so each number must equal
        /// the value of the SharePoint member with the same meaning; File, ListItem and Folder all
        /// lead to the list item path.
        /// </summary>
        protected enum RecycleBinItemType
        {
            File = 1,
            ListItem = 3,
            List = 4,
            Folder = 5,
            Web = 10
        }

        #region Methods
        #region Public

        public override void Serialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, Hashtable Fields)
        {
            
            // Only the part before the first colon is used; for SourceData "3:x", values[0] is
            // "3", which is stored as the ListItem item type.
            String[] values = Event.SharePointEvent.SourceData.Split(new char[] { ':' });
            Fields[ITEM_TYPE] = (SPRecycleBinItemType)Convert.ToInt32(values[0]);
            // A sub-event type other than 0, 1 or 2 writes only ITEM_TYPE. Deserialize does not
            // read this value back; it recomputes it from ITEM_TYPE.
            switch (Event.SubEventType)
            {
                case 0: // ListItemEvent
                    this.serializeListItemSubType(Event, Fields);
                    break;
                case 1: // ListEvent
                    this.serializeListSubType(Event, Fields);
                    break;
                case 2: // WebEvent
                    this.serializeWebSubType(Event, Fields);
                    break;
            }
            
        }

        private void serializeListItemSubType(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, Hashtable Fields)
        {
            // All values come from OldEntity; when it is null, nothing beyond ITEM_TYPE is
            // written.
            ReplicatorListItemEntity ownedItem = (ReplicatorListItemEntity)Event.OldEntity;
            if (ownedItem != null)
            {
                Fields[ITEM_ID] = ownedItem.Id;
                Fields[ITEM_NAME] = ownedItem.EntityName;

                // A web at the root URL "/" adds no prefix. For a web at "/sites/a" the prefix
                // is "sites/a/", so the list root folder "Docs" gives "sites/a/Docs".
                String relativeUrlPath = ownedItem.ParentList.GetSPList().ParentWeb.ServerRelativeUrl.Equals("/") ? string.Empty : ownedItem.ParentList.GetSPList().ParentWeb.ServerRelativeUrl.TrimStart(new char[] { '/' }) + "/";
                relativeUrlPath = relativeUrlPath + ownedItem.ParentList.GetSPList().RootFolder.Url;
                // The folder path is joined with exactly one slash: "sites/a/Docs" plus "/Sub"
                // gives "sites/a/Docs/Sub", and an empty folder path leaves just the list root.
                if (!String.IsNullOrEmpty(ownedItem.FolderPath))
                    relativeUrlPath = relativeUrlPath.TrimEnd(new char[] { '/' }) + "/" + ownedItem.FolderPath.TrimStart(new char[] { '/' });
                Fields[ITEM_PATH] = relativeUrlPath;

                // The unjoined folder path is stored as well; deserialization restores FolderPath
                // from this key and falls back to ITEM_PATH only for files.
                Fields[FOLDER_PATH] = ownedItem.FolderPath;
                Fields[PARENT_LIST_ID] = ownedItem.ParentListId;
                Fields[PARENT_LIST_ITEM_ID] = ownedItem.ParentListItemId;
                Fields[TITLE] = ownedItem.Title;
                Fields[ITEM_CREATED_DATE] = ownedItem.Created;
                Fields[ITEM_UNIQUE_ID] = ownedItem.EntityId;
                // The key holds ReplicatorId and Id joined by a semicolon; the reader takes only
                // the part before the semicolon, as the replicator id.
                Fields[REPLICATOR_KEY] = ownedItem.ReplicatorId + ";" + ownedItem.Id;

                Fields[SRC_LIST_ID] = ownedItem.ListId;
                Fields[OLD_LIST_TITLE] = ownedItem.ListName;
                Fields[COLUMN_MATCHING] = ownedItem.UseColumnMatching;

                //The match1/2 fields are optional.  If they don't have anything, the Serializer
                //will blow up on the setting action
                if (ownedItem.MatchFields != null && ownedItem.MatchFields.Length > 0)
                {
                    // At most two match fields are written; entries past the second are not
                    // carried.
                    Fields[MATCH1_FIELD_TITLE] = ownedItem.MatchFields[0].InternalName;
                    Fields[MATCH1_FIELD_VALUE] = ownedItem.MatchFields[0].Value;

                    if (ownedItem.MatchFields.Length > 1)
                    {
                        Fields[MATCH2_FIELD_TITLE] = ownedItem.MatchFields[1].InternalName;
                        Fields[MATCH2_FIELD_VALUE] = ownedItem.MatchFields[1].Value;
                    }
                }

                // Written in every case, even when no match fields exist; the reader takes it as a
                // bool.
                Fields[MATCH_CREATED_DATE] = ownedItem.MatchCreatedTime;;
            }
        }

        private void serializeListSubType(ControllerEvent Event, Hashtable Fields)
        {
            ReplicatorListEntity ownedItem = (ReplicatorListEntity)Event.OldEntity;
            if (ownedItem != null)
            {
                Fields[ITEM_NAME] = ownedItem.EntityName;
                Fields[SRC_LIST_ID] = ownedItem.EntityId;
                Fields[OLD_LIST_TITLE] = ownedItem.Title;
                // The root folder name goes under two keys; deserializeListSubType restores it
                // from ITEM_PATH.
                Fields[ROOT_FOLDER_NAME] = ownedItem.RootFolderName;
                Fields[ITEM_PATH] = ownedItem.RootFolderName;
            }
        }

        private void serializeWebSubType(ControllerEvent Event, Hashtable Fields)
        {
            ReplicatorWebEntity ownedItem = (ReplicatorWebEntity)Event.OldEntity;
            if (ownedItem != null)
            {
                // The title goes under both ITEM_NAME and TITLE; deserializeWebSubType restores
                // Title from ITEM_NAME.
                Fields[ITEM_NAME] = ownedItem.Title;
                Fields[TITLE] = ownedItem.Title;
                Fields[ITEM_PATH] = ownedItem.ParentRelativeUrl;
            }
        }

        // Deserialize
        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            // Create the entity
            IEntity ownedItem = null;
            SPRecycleBinItemType itemType = this.getField<SPRecycleBinItemType>(Fields, ITEM_TYPE);
            // The entity kind follows the item type, not a stored sub-event: 1, 3 and 5 give a
            // list item with sub-event 0, 4 gives a list with 1, and 10 gives a web with 2.
            if (itemType == (SPRecycleBinItemType)RecycleBinItemType.ListItem || itemType == (SPRecycleBinItemType)RecycleBinItemType.File || itemType == (SPRecycleBinItemType)RecycleBinItemType.Folder)
            {
                Event.SubEventType = 0;
                ownedItem = new ReplicatorListItemEntity();
            }
            else if (itemType == (SPRecycleBinItemType)RecycleBinItemType.List)
            {
                Event.SubEventType = 1;
                ownedItem = new ReplicatorListEntity();
            }
            else if (itemType == (SPRecycleBinItemType)RecycleBinItemType.Web)
            {
                Event.SubEventType = 2;
                ownedItem = new ReplicatorWebEntity();
            }
            // For any other item type, OldEntity is set to null and no helper runs, so the event
            // carries no entity.
            Event.OldEntity = ownedItem;

            if (ownedItem != null)
            {
                switch (Event.SubEventType)
                {
                    case 0: // ListItemEvent
                        this.deserializeListItemSubType(Event, Fields);
                        break;
                    case 1: // ListEvent
                        this.deserializeListSubType(Event, Fields);
                        break;
                    case 2: // WebEvent
                        this.deserializeWebSubType(Event, Fields);
                        break;
                }
            }
        }

        private void deserializeListItemSubType(ControllerEvent Event, Hashtable Fields)
        {
            // Get the entity
            ReplicatorListItemEntity ownedItem = (ReplicatorListItemEntity)Event.OldEntity;
            
            // Do the basic stuff
            if (ownedItem != null)
            {
                // The list item id, parent list and parent item come back under the keys
                // serializeListItemSubType wrote; the folder path may be null when none was
                // stored.
                ownedItem.Id = this.getField<int>(Fields, ITEM_ID);
                ownedItem.ParentListId = this.getField<Guid>(Fields, PARENT_LIST_ID);
                ownedItem.ParentListItemId = this.getField<int>(Fields, PARENT_LIST_ITEM_ID);
                ownedItem.EntityName = this.getField<String>(Fields, ITEM_NAME);
                ownedItem.Title = this.getField<String>(Fields, TITLE);
                ownedItem.FolderPath = this.getField<String>(Fields, FOLDER_PATH);

                SPRecycleBinItemType itemType = this.getField<SPRecycleBinItemType>(Fields, ITEM_TYPE);
                // Only Folder, File and ListItem reach here, since Deserialize selects this helper
                // just for those three item types.
                if (itemType == (SPRecycleBinItemType)RecycleBinItemType.Folder)
                {
                    ownedItem.Type = ListItemEntityType.Folder;
                }
                else if (itemType == (SPRecycleBinItemType)RecycleBinItemType.File)
                {
                    ownedItem.Type = ListItemEntityType.File;
                    if (ownedItem.FolderPath == null)
                    {
                        //If doing a log file copy which will get placed into a document library we don't really need the directory path
                        //but we have to set the path (which will be populated on the deserialize event), otherwise recycle bin event are created
                        //won't find a match and the recyclebin restore event will fail.
                        ownedItem.FolderPath = this.getField<String>(Fields, ITEM_PATH);
                    }
                }
                else if (itemType == (SPRecycleBinItemType)RecycleBinItemType.ListItem)
                {
                    ownedItem.Type = ListItemEntityType.ListItem;
                }

                //Set remaining entity props
                ownedItem.Created = this.getField<DateTime>(Fields, ITEM_CREATED_DATE);
                ownedItem.EntityId = this.getField<Guid>(Fields, ITEM_UNIQUE_ID);

                String repIdCombined = this.getField<String>(Fields, REPLICATOR_KEY);
                // Without a replicator key, ReplicatorId keeps the new entity's default; the part
                // after the semicolon is ignored because Id comes from ITEM_ID.
                if (!String.IsNullOrEmpty(repIdCombined))
                {
                    String[] parts = repIdCombined.Split(new char[]{';'});
                    Guid repId = new Guid(parts[0]);
                    ownedItem.ReplicatorId = repId;
                }

                // ListId and ListName come from the source list id and list title keys, which the
                // list subtype also uses for the list's own id and title.
                ownedItem.ListId = this.getField<Guid>(Fields, SRC_LIST_ID);
                ownedItem.ListName = this.getField<String>(Fields, OLD_LIST_TITLE);
                ownedItem.UseColumnMatching = this.getField<Boolean>(Fields, COLUMN_MATCHING);

                // Use column matching fields are optional
                System.Collections.Generic.List<IMetadataEntity> matching = new System.Collections.Generic.List<IMetadataEntity>();
                // Each match field is rebuilt only when its title is non-empty, so a missing first
                // field still lets a second one become the only entry.
                String matchTitle = this.getField<String>(Fields, MATCH1_FIELD_TITLE);
                if (!String.IsNullOrEmpty(matchTitle))
                {
                    IMetadataEntity matchField1 = new MetadataEntity();
                    matchField1.InternalName = matchTitle;
                    matchField1.Value = this.getField<String>(Fields, MATCH1_FIELD_VALUE);
                    matching.Add(matchField1);
                }

                matchTitle = this.getField<String>(Fields, MATCH2_FIELD_TITLE);
                if (!String.IsNullOrEmpty(matchTitle))
                {
                    IMetadataEntity matchField2 = new MetadataEntity();
                    matchField2.InternalName = matchTitle;
                    matchField2.Value = this.getField<String>(Fields, MATCH2_FIELD_VALUE);
                    matching.Add(matchField2);
                }
                // When neither title is present, MatchFields stays at the new entity's default
                // instead of becoming an empty array.
                if (matching.Count > 0)
                    ownedItem.MatchFields = matching.ToArray();

                // MatchCreatedTime is restored as a bool whether or not any match fields were
                // present.
                ownedItem.MatchCreatedTime = this.getField<bool>(Fields, MATCH_CREATED_DATE);
            }
        }

        private void deserializeListSubType(ControllerEvent Event, Hashtable Fields)
        {
            ReplicatorListEntity ownedItem = (ReplicatorListEntity)Event.OldEntity;
            if (ownedItem != null)
            {
                ownedItem.EntityName = this.getField<String>(Fields, ITEM_NAME);
                ownedItem.EntityId = this.getField<Guid>(Fields, SRC_LIST_ID);
                // The root folder name is read from ITEM_PATH, which serializeListSubType filled
                // with the same value as ROOT_FOLDER_NAME.
                ownedItem.RootFolderName = this.getField<String>(Fields, ITEM_PATH);
            }
        }

        private void deserializeWebSubType(ControllerEvent Event, Hashtable Fields)
        {
            ReplicatorWebEntity ownedItem = (ReplicatorWebEntity)Event.OldEntity;
            if (ownedItem != null)
            {
                ownedItem.Title = this.getField<String>(Fields, ITEM_NAME);
                // ITEM_PATH holds the web's parent relative URL written by serializeWebSubType.
                ownedItem.ParentRelativeUrl = this.getField<String>(Fields, ITEM_PATH);
            }
        }
        #endregion
        #endregion

        #region Properties
        #region EventTypeName
        public override string EventTypeName
		{
            get { return "Lorvevex.Replicator.EventHandlers.RecycleBinRestoreEvent"; }
		}
        #endregion
        #endregion
    }
}
