/*
 * Maps replies within a discussion. It applies the list item add mapping, marks the entities as
 * non-root posts, and carries the parent discussion entity in Fields.
 */
using System.Collections;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class DiscussionListItemEntityMapper : ListItemAddEntityMapper
    {
        #region Static Fields
        private const string PARENT_DISCUSSION_BOARD_ENTITY = "ParentDiscussionBoardEntity";
        #endregion

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, System.Type DeserializedEntityType)
        {
            base.Deserialize(Event, Fields, DeserializedEntityType);
            DiscussionBoardItemEntity oldEntity = (DiscussionBoardItemEntity)Event.OldEntity;
            DiscussionBoardItemEntity newEntity = (DiscussionBoardItemEntity)Event.NewEntity;

            // The flag is not serialized; this mapper always sets it to false.
            if (oldEntity != null) oldEntity.IsRootPost = false;
            if (newEntity != null)
            {
                newEntity.IsRootPost = false;
                // Unlike the other keys, this one is read back with the Hashtable indexer, so a
                // missing key yields null and therefore a null parent.
                newEntity.ParentDiscussionBoardEntity = (DiscussionBoardItemEntity)Fields[PARENT_DISCUSSION_BOARD_ENTITY];
            }
        }

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            base.Serialize(Event, Fields);

            DiscussionBoardItemEntity newEntity = (DiscussionBoardItemEntity)Event.NewEntity;

            if (newEntity != null)
            {
                // The parent is stored as the entity object itself, under one key.
                Fields[PARENT_DISCUSSION_BOARD_ENTITY] = newEntity.ParentDiscussionBoardEntity;
            }
        }

        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.DiscussionListItemAddEvent";
            }
        }

    }
}
