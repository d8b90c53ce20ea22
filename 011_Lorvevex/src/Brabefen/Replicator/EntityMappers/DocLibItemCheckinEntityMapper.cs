/*
 * Maps document check-in events on top of the document library item mapping. Serialize records the
 * old entity's version, whether it is a major version, its check-in comment, whether an
 * undo-checkout hint was set and a fallback editor, plus the new entity's created and modified
 * dates. Deserialize restores these values and forces the sub-event type to VersionCheckin.
 */
using System;
using System.Collections;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class DocLibItemCheckinEntityMapper : DocLibItemEntityMapper
    {
        #region Static Fields
        private const string VERSION_LABEL = @"_versionLabel";
        private const string MAJOR_CHECKIN = @"_majorCheckIn";
        private const string CHECKIN_COMMENT = @"_checkInComment";
        private const string UNDO_CHECKOUT = @"_undoCheckout";
        private const string CREATED_DATE = @"ListItemEvent+_createdDate";
        private const string MODIFIED_DATE = @"ListItemEvent+_modifiedDate";
        #endregion

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            base.Serialize(Event, Fields);

            ReplicatorListItemEntity oldEntity = (ReplicatorListItemEntity)Event.OldEntity;
            ReplicatorListItemEntity newEntity = (ReplicatorListItemEntity)Event.NewEntity;

            if (oldEntity != null)
            {
                Fields[VERSION_LABEL] = oldEntity.Version;
                // A version counts as major when its label ends in ".0": "3.0" gives true and
                // "3.1" gives false. Deserialize does not read this flag back.
                Fields[MAJOR_CHECKIN] = oldEntity.Version.EndsWith(".0");
                if (Fields.Contains(CHECKIN_COMMENT))
                    Fields.Remove(CHECKIN_COMMENT);
                Fields[CHECKIN_COMMENT] = oldEntity.CheckInComment;
                // Only the presence of the hint is recorded, as a bool; Deserialize turns a true
                // value back into a hint set to true.
                Fields[UNDO_CHECKOUT] = Event.ControllerHints.Contains(@"UndoCheckoutHint");
                // EDITOR is filled only if the base mapper left it empty, so an editor the base
                // recorded wins over the old entity's.
                if (Fields[EDITOR] == null)
                    Fields[EDITOR] = (ReplicatorUserEntity)oldEntity.EditorEntity;
            }

            if (newEntity != null)
            {
                Fields[CREATED_DATE] = newEntity.Created;
                Fields[MODIFIED_DATE] = newEntity.Modified;
            }
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, System.Type DeserializedEntityType)
        {
            base.Deserialize(Event, Fields, DeserializedEntityType);

            ReplicatorListItemEntity oldEntity = (ReplicatorListItemEntity)Event.OldEntity;
            ReplicatorListItemEntity newEntity = (ReplicatorListItemEntity)Event.NewEntity;

            if (oldEntity != null)
            {
                oldEntity.Version = getField<string>(Fields, VERSION_LABEL);
                oldEntity.CheckInComment = getField<string>(Fields, CHECKIN_COMMENT);
                bool undoCheckout = getField<bool>(Fields, UNDO_CHECKOUT);
                // A false flag adds nothing, so any hints already on the event are left as they
                // are.
                if(undoCheckout)
                    Event.ControllerHints[@"UndoCheckoutHint"] = true;
                // Likewise, the stored editor is used only when the base left the old entity
                // without one.
                if (oldEntity.EditorEntity == null)
                    oldEntity.EditorEntity = getField<ReplicatorUserEntity>(Fields, EDITOR);
            }

            if (newEntity != null)
            {
                newEntity.Created = getField<DateTime>(Fields, CREATED_DATE);
                newEntity.Modified = getField<DateTime>(Fields, MODIFIED_DATE);
            }
            // The check and the assignment together always leave SubEventType as VersionCheckin,
            // whatever value was deserialized.
            if (Event.SubEventType != (int)DocumentLibraryEvent.DocumentLibrarySubEventType.VersionCheckin)
                Event.SubEventType = (int)DocumentLibraryEvent.DocumentLibrarySubEventType.VersionCheckin;
        }

        public override string EventTypeName
        {
            get
            {
                return @"Lorvevex.Replicator.EventHandlers.DocLibItemCheckinEvent";
            }
        }
    }
}
