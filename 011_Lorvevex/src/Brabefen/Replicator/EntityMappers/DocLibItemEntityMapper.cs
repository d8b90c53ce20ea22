/*
 * Maps document library item events to and from a flat Hashtable of named fields for replication,
 * adding file details on top of the list item mapping in ListItemEntityMapper. PreSerialize runs
 * before serialization and renames the bit bucket entry holding the file content to the bare event
 * ID. Deserialize later rebuilds a single attachment whose key is that same event ID, so the two
 * methods must stay in step. Serialize writes file names, comments, version flags, the document ID
 * and the first attachment's size. Deserialize reads these back onto the old and new entities that
 * the base call produces, and marks both entities as files.
 */
#region Namespaces
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Brabefen.Entities;
using Brabefen.Licensing;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

#endregion

namespace Brabefen.Replicator.EntityMappers
{
    #region DocLibItemEntityMapper

    /// <summary>
    /// A concrete connector object for the DocLibItemEvent Event Mapper
    /// </summary>
    internal class DocLibItemEntityMapper : ListItemEntityMapper
    {
        #region Constants

        /// <summary>
        /// Hashtable keys shared by Serialize and Deserialize; changing any string stops
        /// Deserialize from finding fields written under the old key.
        /// </summary>
        private const string NEW_FILE_NAME = "DocLibItemEvent+_newName";
        private const string OLD_FILE_NAME = "DocLibItemEvent+_oldName";
        private const string FILE_SIZE = "DocLibItemEvent+_fileSize";
        private const string CHECKIN_COMMENT = "DocLibItemEvent+_checkInComment";
        private const string PUBLISH_COMMENT = "DocLibItemEvent+_itemPublishComment";
        private const string DOCUMENT_ID_VALUE = "DocLibItemEvent+_documentIdValue";
        private const string DOCUMENT_GHOSTED = "DocLibItemEvent+_ghosted";
        private const string LAST_VERSION_MAJOR = "DocLibItemEvent+_lastVersionMajor";
        private const string PREVIOUS_VERSION_MODIFIED_DATE = "DocLibItemEvent+_previousVersionModifiedDate";
        private const string FILE_IDENTICAL_PREVIOUS_VERSION = "DocLibItemEvent+_fileIdenticalToPreviousVersion";
        /// <summary>
        /// Metadata title whose value Serialize copies into the document ID field.
        /// </summary>
        public const string DOC_ID_VALUE = "Document ID Value"; 
        #endregion

        #region PreSerialize Method
        /// <summary>
        /// Utilize the bitbucket to rekey so the file can be delayed loaded properly.
        /// </summary>
        /// <param name="Event">ControllerEvent</param>
        public override void PreSerialize(ControllerEvent Event)
        {
            // Only an event with a new entity has file content to rekey, and that entity is
            // expected to carry at least one attachment, because index 0 is read.
            if (Event.NewEntity != null)
            {
                ReplicatorListItemEntity doclibItem = (ReplicatorListItemEntity)Event.NewEntity;
                // Example: event ID 42 and attachment key "abc" move the entry stored as "42abc"
                // to "42", which is the key Deserialize gives the rebuilt attachment.
                Event.ReplicationPackage.BitBucket.UpdateKey(string.Format("{0}{1}", Event.EventID, doclibItem.Attachments[0].Key), Event.EventID.ToString());

            }
        }  
        #endregion

        #region Serialize Method
        /// <summary>
        /// Method to Serialize the EventData to fields in DocLibItemEntityMapper.
        /// </summary>
        /// <param name="Event">ControllerEvent</param>
        /// <param name="Fields">Hashtable</param>
        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            // Base list item fields go in first, and the file fields below are added to the same
            // table.
            base.Serialize(Event, Fields);
            ReplicatorListItemEntity oldDocLibItem = (ReplicatorListItemEntity)Event.OldEntity;
            ReplicatorListItemEntity newDocLibItem = (ReplicatorListItemEntity)Event.NewEntity;

            // When only the old entity exists, the new file name falls back to the old name, so
            // that field is still filled.
            if (oldDocLibItem != null)
            {
                Fields[OLD_FILE_NAME] = oldDocLibItem.EntityName;
                if (newDocLibItem == null)
                    Fields[NEW_FILE_NAME] = oldDocLibItem.EntityName;
            }

            if (newDocLibItem != null)
            {
                Fields[NEW_FILE_NAME] = newDocLibItem.EntityName;
                Fields[CHECKIN_COMMENT] = newDocLibItem.CheckInComment;
                Fields[PUBLISH_COMMENT] = newDocLibItem.CheckInComment;
                Fields[DOCUMENT_GHOSTED] = newDocLibItem.Customized;
                Fields[LAST_VERSION_MAJOR] = newDocLibItem.LastVersionMajor;
                Fields[PREVIOUS_VERSION_MODIFIED_DATE] = newDocLibItem.LastVersionModifiedDate;
                Fields[FILE_IDENTICAL_PREVIOUS_VERSION] = newDocLibItem.FileIdenticalToPreviousVersion;

                // The first metadata entry titled "Document ID Value" wins; if no entry matches,
                // the document ID field is not written at all.
                if (newDocLibItem.Metadata != null && newDocLibItem.Metadata.Length > 0)
                {
                    string strDocId = string.Empty;
                    foreach (IMetadataEntity item in newDocLibItem.Metadata)
                    {
                        if (item.Title == DOC_ID_VALUE)
                        {
                            Fields[DOCUMENT_ID_VALUE] = item.Value;
                            break;
                        }
                    }
                }

                // Only the first attachment's size is kept; when there are no attachments, the
                // size field is left absent.
                if (newDocLibItem.Attachments.Length > 0)
                {
                    Fields[FILE_SIZE] = newDocLibItem.Attachments[0].FileSize;
                }
            }
        }
        #endregion

        #region Deserialize Method
        /// <summary>
        /// Method to deserialize the EventData to corresponding EntityObjects.
        /// </summary>
        /// <param name="Event">ControllerEvent</param>
        /// <param name="Fields">Hashtable</param>
        /// <param name="DeserializedEntityType">Type</param>
        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            // The base call builds the old and new entities from the fields, and both are expected
            // to be non-null here.
            base.Deserialize(Event, Fields, DeserializedEntityType);

            ReplicatorListItemEntity oldDocLibItem = (ReplicatorListItemEntity)Event.OldEntity;
            ReplicatorListItemEntity newDocLibItem = (ReplicatorListItemEntity)Event.NewEntity;

            oldDocLibItem.EntityName = getField<string>(Fields, OLD_FILE_NAME);
            oldDocLibItem.Type = ListItemEntityType.File;

            newDocLibItem.EntityName = getField<string>(Fields, NEW_FILE_NAME);
            newDocLibItem.CheckInComment = getField<string>(Fields, CHECKIN_COMMENT);
            newDocLibItem.Customized = getField<bool>(Fields, DOCUMENT_GHOSTED);
            newDocLibItem.LastVersionMajor = getField<bool>(Fields, LAST_VERSION_MAJOR);
            newDocLibItem.LastVersionModifiedDate = getField<DateTime>(Fields, PREVIOUS_VERSION_MODIFIED_DATE);
            newDocLibItem.FileIdenticalToPreviousVersion = getField<bool>(Fields, FILE_IDENTICAL_PREVIOUS_VERSION);
            newDocLibItem.Type = ListItemEntityType.File;

            // A missing size field reads as 0, which still passes the test, so an attachment with
            // size 0 is built; only a stored negative size skips this step.
            long nFileSize = getField<long>(Fields, FILE_SIZE);
            if (nFileSize > -1)
            {
                List<IAttachmentEntity> lstAttachments = new List<IAttachmentEntity>();
                // The single rebuilt attachment takes the file's name and ordinal 0, and it
                // replaces any attachments that the base call set.
                IAttachmentEntity attachment = new AttachmentEntity();
                attachment.EntityName = newDocLibItem.EntityName;
                attachment.Ordinal = 0;
                attachment.Key = Event.EventID.ToString();
                attachment.FileSize = nFileSize;
                lstAttachments.Add(attachment);
                newDocLibItem.Attachments = lstAttachments.ToArray();
            }
        }
        #endregion
    }
    #endregion
}
