/*
 * Maps a new discussion. It applies the list item add mapping and then marks both deserialized
 * entities as root posts.
 */
using System;
using Brabefen.Replicator;
using Lorvevex.Replicator.EventHandlers;
using System.Collections;
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.Utilities;
using Brabefen.Connections.SOM;

namespace Brabefen.Replicator.EntityMappers
{
    internal class DiscussionAddEntityMapper : ListItemAddEntityMapper
    {
        public override void Deserialize(ControllerEvent Event, Hashtable Fields, System.Type DeserializedEntityType)
        {
            base.Deserialize(Event, Fields, DeserializedEntityType);
            DiscussionBoardItemEntity oldEntity = (DiscussionBoardItemEntity)Event.OldEntity;
            DiscussionBoardItemEntity newEntity = (DiscussionBoardItemEntity)Event.NewEntity;

            // The root-post flag is not stored in Fields; it is set here from the mapper's own
            // event type, so every entity this mapper rebuilds is a root post. Null entities are
            // skipped.
            if (oldEntity != null) oldEntity.IsRootPost = true;
            if (newEntity != null) newEntity.IsRootPost = true;
        }

        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.DiscussionAddEvent";
            }
        }
    }
}
