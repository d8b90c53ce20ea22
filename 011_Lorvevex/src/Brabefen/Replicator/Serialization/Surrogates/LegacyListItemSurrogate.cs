/*
 * Serialization surrogate that writes list item entities as the stored ListItem shape, or as the
 * DocLibItem shape for items of type File. DocLibItem data carries most keys with a "ListItem+"
 * prefix, while _name and _metadata are never prefixed. Reading fills the object the formatter
 * passes in and, for each field, tries the prefixed key first and falls back to the bare key, so
 * either shape can be read. Optional fields fall back to defaults when neither key exists.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.Utilities;
using Brabefen.Entities;
using System.Data;


namespace Brabefen.Replicator.Serialization.Surrogates
{
    class LegacyListItemSurrogate : ISerializationSurrogate
    {
        #region Constants
        /// <summary>
        /// For example, for a file item _listTitle is stored as ListItem+_listTitle.
        /// </summary>
        private const string SUB_TYPE_PREFIX = "ListItem+";
        private const string LEGACY_DOC_LIB_ITEM_TYPE_NAME = "Lorvevex.Replicator.Utilities.DocLibItem";

        private const string ID = "_sourceListItemID";
        private const string LIST_TITLE = "_listTitle";
        private const string UNIQUE_ID = "_uniqueId";
        private const string REPLICATOR_ID = "_lorvevexReplicatorId";
        private const string CREATED_DATE = "_createdDate";
        private const string FOLDER_PATH = "_folderPath";
        private const string NAME = "_name";

        private const string USECOLUMNMATCHING = "_useColumnMatching";
        private const string MATCHFIELDS = "_matchFields";
        private const string METADATA = "_metadata";

        #endregion

        #region ISerializationSurrogate Members


        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            // The prefix is empty by default, so items that are not files use the bare keys.
            string subtype = string.Empty;

            info.FullTypeName = "Lorvevex.Replicator.Utilities.ListItem";
            info.AssemblyName = "Lorvevex.Replicator";
            ReplicatorListItemEntity item = (ReplicatorListItemEntity)obj;

            // A null object casts to null, and then only the type and assembly names are written.
            if (item != null)
            {
                if (item.Type == ListItemEntityType.File)
                {
                    // This replaces the ListItem type name set above, for file items only.
                    info.FullTypeName = LEGACY_DOC_LIB_ITEM_TYPE_NAME;
                    subtype = SUB_TYPE_PREFIX;
                }
                info.AddValue(subtype + ID, item.Id);
                info.AddValue(subtype + LIST_TITLE, item.ListName);
                info.AddValue(subtype + UNIQUE_ID, item.EntityId);
                info.AddValue(subtype + REPLICATOR_ID, item.ReplicatorId);
                info.AddValue(subtype + CREATED_DATE, item.Created);
                info.AddValue(subtype + FOLDER_PATH, item.FolderPath);
                // The name key never takes the prefix, in either shape.
                info.AddValue(NAME, item.EntityName);
                info.AddValue(subtype + USECOLUMNMATCHING, item.UseColumnMatching);
                info.AddValue(subtype + MATCHFIELDS, item.MatchFields);
                // The field values the item is created or updated with on the other side.
                info.AddValue(METADATA, item.Metadata);
            }
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // The item is filled in place and returned; when it is null, nothing is read and null
            // is returned.
            ReplicatorListItemEntity item = (ReplicatorListItemEntity)obj;

            //Populate the item
            if (item != null)
            {
                // Each required field reads the prefixed key first, then the bare key. Data from a
                // file item has ListItem+_sourceListItemID, so the first read succeeds. Data from
                // a plain item throws SerializationException there and is read from
                // _sourceListItemID instead. If neither key exists, the second read's exception
                // propagates.
                try
                {
                    item.Id = info.GetInt32(SUB_TYPE_PREFIX + ID);
                }
                catch (SerializationException)
                {
                    item.Id = info.GetInt32(ID);
                }

                try
                {
                    item.ListName = info.GetString(SUB_TYPE_PREFIX + LIST_TITLE);
                }
                catch (SerializationException)
                {
                    item.ListName = info.GetString(LIST_TITLE);
                }

                try
                {
                    item.EntityId = (Guid)info.GetValue(SUB_TYPE_PREFIX + UNIQUE_ID, typeof(Guid));
                }
                catch (SerializationException)
                {
                    item.EntityId = (Guid)info.GetValue(UNIQUE_ID, typeof(Guid));
                }

                try
                {
                    item.ReplicatorId = (Guid)info.GetValue(SUB_TYPE_PREFIX + REPLICATOR_ID, typeof(Guid));
                }
                catch (SerializationException)
                {
                    item.ReplicatorId = (Guid)info.GetValue(REPLICATOR_ID, typeof(Guid));
                }

                try
                {
                    item.Created = info.GetDateTime(SUB_TYPE_PREFIX + CREATED_DATE);
                }
                catch (SerializationException)
                {
                    item.Created = info.GetDateTime(CREATED_DATE);
                }

                try
                {
                    item.FolderPath = info.GetString(SUB_TYPE_PREFIX + FOLDER_PATH);
                }
                catch (SerializationException)
                {
                    item.FolderPath = info.GetString(FOLDER_PATH);
                }

                // The name has only one key; when it is missing, the name becomes an empty string
                // rather than failing.
                try
                {
                    item.EntityName = info.GetString(NAME);
                }
                catch (SerializationException)
                {
                    item.EntityName = string.Empty;
                }

                // Column matching is optional: prefixed key, then bare key, then false.
                try
                {
                    item.UseColumnMatching = info.GetBoolean(SUB_TYPE_PREFIX + USECOLUMNMATCHING);
                }
                catch (SerializationException)
                {
                    try
                    {
                        item.UseColumnMatching = info.GetBoolean(USECOLUMNMATCHING);
                    }
                    catch (SerializationException)
                    {
                        item.UseColumnMatching = false;
                    }
                }

                // Match fields follow the same order, ending with null.
                try
                {
                    item.MatchFields = (IMetadataEntity[])info.GetValue(SUB_TYPE_PREFIX + MATCHFIELDS, typeof(IMetadataEntity[]));
                }
                catch (SerializationException)
                {
                    try
                    {
                        item.MatchFields = (IMetadataEntity[])info.GetValue(MATCHFIELDS, typeof(IMetadataEntity[]));
                    }
                    catch (SerializationException)
                    {
                        item.MatchFields = null;
                    }
                }

                // Metadata is read only from its unprefixed key, and its absence leaves Metadata
                // null.
                try
                {
                    item.Metadata = (IMetadataEntity[])info.GetValue(METADATA, typeof(IMetadataEntity[]));
                }
                catch (SerializationException)
                {
                    item.Metadata = null;
                }
            }


            return item;
        }

        #endregion
    }
}
