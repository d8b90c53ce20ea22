/*
 * Maps folder events to Hashtable fields on top of ListItemEntityMapper. It records the old parent
 * path and leaf name, the new full folder path and the content type order. Serialize normalizes
 * both folder paths to '/' separators. Deserialize marks the entities as folders, and when the old
 * name is missing it recovers that name and the old parent path from the new folder path.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Lorvevex.Replicator.EventHandlers;
using Brabefen.Replicator.Entities;

namespace Brabefen.Replicator.EntityMappers
{
    internal class FolderEntityMapper : ListItemEntityMapper
    {
        private const string OLD_PARENT_FOLDER_NAME = "_oldDirName";
        private const string OLD_NAME = "_oldLeafName";
        /// <summary>
        /// Protected so that the document set update mapper can write the leaf name this class
        /// reads back.
        /// </summary>
        protected const string NEW_NAME = "_newLeafName";
        private const string CONTENT_TYPE_ORDER = "_contentTypeOrder";

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            base.Serialize(Event, Fields);

            ReplicatorListItemEntity oldEntity = (ReplicatorListItemEntity)Event.OldEntity;
            ReplicatorListItemEntity newEntity = (ReplicatorListItemEntity)Event.NewEntity;

            if (oldEntity != null)
            {
                // A non-empty parent path gets one trailing '/', so "Docs/Sub" becomes
                // "Docs/Sub/", while an empty path stays empty.
                string folderPath = oldEntity.FolderPath.Length > 0 && !oldEntity.FolderPath.EndsWith("/")
                    ? oldEntity.FolderPath + "/"
                    : oldEntity.FolderPath;

                Fields[OLD_PARENT_FOLDER_NAME] = folderPath;
                Fields[OLD_NAME] = oldEntity.EntityName;

                // With no new entity, the new folder path takes the old full path, so the field is
                // still filled.
                if (newEntity == null)
                    Fields[NEW_FOLDER_PATH] = Path.Combine(folderPath, oldEntity.EntityName);
            }

            if (newEntity != null)
            {
                if (Fields.ContainsKey(NEW_FOLDER_PATH))
                    Fields.Remove(NEW_FOLDER_PATH);

                // Path.Combine may join with a backslash, so "Docs" and "A" give "Docs\A" on
                // Windows; the replace at the end turns this into "Docs/A".
                Fields[NEW_FOLDER_PATH] = Path.Combine(newEntity.FolderPath, newEntity.EntityName);

                if (Fields.ContainsKey(CONTENT_TYPE_ORDER))
                    Fields.Remove(CONTENT_TYPE_ORDER);

                // The order is copied into a List, or stored as null when absent.
                Fields[CONTENT_TYPE_ORDER] = newEntity.ContentTypeOrder != null ? System.Linq.Enumerable.ToList(newEntity.ContentTypeOrder) : null;

            }

            if (Fields[OLD_FOLDER_PATH] != null)
                Fields[OLD_FOLDER_PATH] = ((string)Fields[OLD_FOLDER_PATH]).Replace('\\', '/');

            if (Fields[NEW_FOLDER_PATH] != null)
                Fields[NEW_FOLDER_PATH] = ((string)Fields[NEW_FOLDER_PATH]).Replace('\\', '/');
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            base.Deserialize(Event, Fields, DeserializedEntityType);

            ReplicatorListItemEntity oldEntity = (ReplicatorListItemEntity)Event.OldEntity;
            ReplicatorListItemEntity newEntity = (ReplicatorListItemEntity)Event.NewEntity;

            if (oldEntity != null)
            {
                oldEntity.Type = Brabefen.Entities.ListItemEntityType.Folder;
                oldEntity.EntityName = getField<string>(Fields, OLD_NAME);
                
                if(String.IsNullOrEmpty(oldEntity.EntityName))
                {
                    // Example: "Docs/Sub/A/" trims to "Docs/Sub/A" and gives the name "A", plus
                    // the parent "Docs/Sub" only if the old path is empty. A path with no '/'
                    // becomes the whole name, and a missing field gives an empty name.
                    string strFolderPath = (this.getField<string>(Fields, FolderEntityMapper.NEW_FOLDER_PATH)??"").TrimEnd('/');
                    if(strFolderPath.Contains('/'))
                    {
                        if(String.IsNullOrEmpty(oldEntity.FolderPath))
                            oldEntity.FolderPath = strFolderPath.Substring(0, strFolderPath.LastIndexOf('/'));
                        oldEntity.EntityName = strFolderPath.Substring(strFolderPath.LastIndexOf('/') + 1);
                    }
                    else
                    {
                        oldEntity.EntityName = strFolderPath;
                    }
                }
            }

            if (newEntity != null)
            {
                newEntity.Type = Brabefen.Entities.ListItemEntityType.Folder;
                newEntity.EntityName = getField<string>(Fields, NEW_NAME);
                IList<string> lstOrder = this.getField<List<string>>(Fields, CONTENT_TYPE_ORDER);
                newEntity.ContentTypeOrder = lstOrder != null ? lstOrder.ToArray() : null;

            }
        }
    }
}
