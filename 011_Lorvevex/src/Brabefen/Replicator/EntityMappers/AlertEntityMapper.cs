/*
 * Converts alert events to and from a flat Hashtable keyed by the string constants below, so an
 * alert change can be carried as named fields and rebuilt later. Serialize reads the old and new
 * AlertEntity from the event. Deserialize always builds two fresh AlertEntity objects and puts
 * them back on the event. The Add, Update and Delete alert mappers inherit both methods and differ
 * only in EventTypeName.
 */
using System.Collections;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;
using System;

namespace Brabefen.Replicator.EntityMappers
{
    internal class AlertEntityMapper : EntityMapperBase
    {
        #region Static fields
        protected const string WEB_ALERT = @"AlertEvent+_alert";
        /// <summary>
        /// Each constant is a key in Fields. Serialize and Deserialize must use the same key for a
        /// value, or that value does not survive the round trip.
        /// </summary>
        private const string LIST_ITEM_ID = @"_ListItemId";
        private const string ALERT_TITLE = @"_AlertTitle";
        private const string ALERT_TYPE = @"_AlertType";
        private const string FILTER = @"_Filter";
        private const string PROPERTIES_KEY = @"_propertiesKey";
        private const string USER_LOGIN = @"_UserLogin";
        private const string STATUS = @"_Status";
        private const string ALERT_ITEM = @"_alertItem";
        private const string ALERT_GUID = @"_AlertGuid";
        private const string LIST_TITLE = @"_ListTitle";
        private const string OLD_NAME = @"_OldName";
        private const string OPERATION = @"_Operation";
        private const string EVENT_TYPE = @"_EventType";
        private const string LOCK_STRING = @"_LockString";
        private const string ALERT_TIME = @"_AlertTime";
        private const string MOVE_ALERT = @"_MoveAlert";
        private const string VIEW_NAME = @"_ViewName";
        private const string LOCK_GUID = @"_LockGuid";
        private const string ALERT_FREQ = @"_AlertFreq";
        private const string USER = @"_user";
        #endregion

        

        public override string EventTypeName
        {
            // This mapper has no event type of its own; the Add, Update and Delete alert
            // subclasses supply one.
            get { throw new NotImplementedException(); }
        }

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            AlertEntity oldEntity = (AlertEntity)Event.OldEntity;
            AlertEntity newEntity = (AlertEntity)Event.NewEntity;

            // From the old entity, only the name, user and lock string are kept.
            if (oldEntity != null)
            {
                Fields[OLD_NAME] = oldEntity.EntityName;
                Fields[USER] = oldEntity.User;
                Fields[LOCK_STRING] = oldEntity.LockString;
            }

            if (newEntity != null)
            {
                Fields[LIST_ITEM_ID] = newEntity.ListItemId;
                Fields[ALERT_TITLE] = newEntity.EntityName;
                Fields[ALERT_TYPE] = newEntity.AlertType;
                Fields[FILTER] = newEntity.Filter;
                Fields[PROPERTIES_KEY] = newEntity.PropertiesKey;
                Fields[USER_LOGIN] = newEntity.UserLogin;
                Fields[STATUS] = newEntity.Status;
                Fields[ALERT_GUID] = newEntity.AlertGuid;
                Fields[LIST_TITLE] = newEntity.ListTitle;
                Fields[EVENT_TYPE] = newEntity.EventType;
                // USER and LOCK_STRING may already hold the old entity's values from above; when
                // both entities exist, the new entity's values overwrite them.
                Fields[LOCK_STRING] = newEntity.LockString;
                Fields[ALERT_TIME] = newEntity.AlertTime;
                Fields[VIEW_NAME] = newEntity.ViewName;
                Fields[MOVE_ALERT] = newEntity.MoveAlert;
                Fields[ALERT_FREQ] = newEntity.AlertFreq;
                Fields[USER] = newEntity.User;
                Fields[ALERT_ITEM] = newEntity.Item;
            }
        }

        /// <summary>
        /// DeserializedEntityType is not consulted. Both entities are always plain AlertEntity
        /// objects, and both are assigned to the event even when Fields holds only an old-entity
        /// record.
        /// </summary>
        public override void Deserialize(ControllerEvent Event, Hashtable Fields, System.Type DeserializedEntityType)
        {
            AlertEntity oldEntity = new AlertEntity();
            AlertEntity newEntity = new AlertEntity();

            // Only the name is restored on the old entity. The user and lock string that Serialize
            // wrote from an old-only event are read back below into the new entity instead.
            oldEntity.EntityName = getField<string>(Fields, OLD_NAME);

            newEntity.ListItemId = getField<int>(Fields, LIST_ITEM_ID);
            newEntity.EntityName = getField<string>(Fields, ALERT_TITLE);
            newEntity.AlertType = getField<int>(Fields, ALERT_TYPE);
            newEntity.Filter = getField<string>(Fields, FILTER);
            newEntity.PropertiesKey = getField<Hashtable>(Fields, PROPERTIES_KEY);
            newEntity.UserLogin = getField<string>(Fields, USER_LOGIN);
            newEntity.Status = getField<int>(Fields, STATUS);
            newEntity.AlertGuid = getField<System.Guid>(Fields, ALERT_GUID);
            newEntity.ListTitle = getField<string>(Fields, LIST_TITLE);
            newEntity.EventType = getField<int>(Fields, EVENT_TYPE);
            newEntity.LockString = getField<string>(Fields, LOCK_STRING);
            newEntity.AlertTime = getField<DateTime>(Fields, ALERT_TIME);
            newEntity.ViewName = getField<string>(Fields, VIEW_NAME);
            newEntity.MoveAlert = getField<bool>(Fields, MOVE_ALERT);
            newEntity.AlertFreq = getField<int>(Fields, ALERT_FREQ);
            newEntity.User = getField<ReplicatorUserEntity>(Fields, USER);
            newEntity.Item = getField<ReplicatorListItemEntity>(Fields, ALERT_ITEM);

            Event.OldEntity = oldEntity;
            Event.NewEntity = newEntity;
        }

    }
}
