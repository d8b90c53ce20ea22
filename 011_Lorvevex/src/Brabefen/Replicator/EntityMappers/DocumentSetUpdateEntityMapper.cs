/*
 * Serializes document set updates the same way as additions, then splits the combined new folder
 * path into a parent path and a leaf name, which the folder mapping reads back as separate fields.
 */
using System;
using Lorvevex.Replicator.EventHandlers;
using Brabefen.Replicator.Entities;
using System.Collections;

namespace Brabefen.Replicator.EntityMappers
{
    internal class DocumentSetUpdateEntityMapper : DocumentSetAddEntityMapper
    {
        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            base.Serialize(Event, Fields);
            ReplicatorListItemEntity newDocSetEntity = (ReplicatorListItemEntity)Event.NewEntity;
            string strNewFolderPath = getField<string>(Fields, NEW_FOLDER_PATH);

            string strFolderPath = string.Empty;
            string strNewFolderName = strNewFolderPath;
            // Example: "Docs/Sets/Q1" gives the parent "Docs/Sets" and the name "Q1", while a path
            // without '/' gives an empty parent and uses the whole path as the name. The base
            // folder mapping has already turned backslashes into '/'.
            if (strNewFolderPath.LastIndexOf('/') != -1)
            {
                strFolderPath = strNewFolderPath.Substring(0, strNewFolderPath.LastIndexOf('/'));
                strNewFolderName = strNewFolderPath.Substring(strNewFolderPath.LastIndexOf('/') + 1);
            }

            if (Fields.ContainsKey(NEW_FOLDER_PATH))
                Fields.Remove(NEW_FOLDER_PATH);

            if (Fields.ContainsKey(NEW_NAME))
                Fields.Remove(NEW_NAME);

            Fields[NEW_FOLDER_PATH] = strFolderPath;
            Fields[NEW_NAME] = strNewFolderName;
        }

        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.DocSetUpdateEvent";
            }
        }
    }
}
