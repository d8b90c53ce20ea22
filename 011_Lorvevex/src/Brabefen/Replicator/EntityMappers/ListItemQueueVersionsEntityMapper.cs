/*
 * Sends a list item version-queue event as the whole old entity object plus its list name, under
 * two keys without the ListItemEvent+ prefix. Neither Serialize nor Deserialize calls base, so the
 * parent's field-by-field mapping is bypassed; PreSerialize is still inherited unchanged.
 */
using System;
using System.Collections;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class ListItemQueueVersionsEntityMapper : ListItemEntityMapper
    {
        #region Constants

        private const String LIST_ITEM = "_listItem";
        private const String LIST_TITLE = "_listName";

        #endregion

        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.ListItemQueueVersionsEvent"; }
        }

        #region Public Methods

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            ReplicatorListItemEntity OldEntity = (ReplicatorListItemEntity)Event.OldEntity;

            Fields[LIST_ITEM] = OldEntity;
            Fields[LIST_TITLE] = OldEntity.ListName;
        }

        /// <summary>
        /// Replaces Event.OldEntity with the received entity and leaves NewEntity untouched. The
        /// LIST_ITEM entry must hold an entity, since ListName is assigned on it directly.
        /// </summary>
        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            ReplicatorListItemEntity OldEntity = getField<ReplicatorListItemEntity>(Fields, LIST_ITEM);
            OldEntity.ListName = getField<String>(Fields, LIST_TITLE);
            Event.OldEntity = OldEntity;
        }
        #endregion
    }
}
