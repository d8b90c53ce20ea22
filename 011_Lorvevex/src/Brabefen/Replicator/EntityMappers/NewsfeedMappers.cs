/*
 * Maps newsfeed item events to and from a flat Hashtable of named fields. NewsfeedEntityMapper
 * extends the list item add mapper. Its Serialize lets the base write its fields, then adds five
 * newsfeed fields taken from the event's new entity. Its Deserialize reads those fields back after
 * the base has run. The add and update mappers reuse this logic under their own event type names.
 * The delete mapper derives from the list item delete mapper instead, so it carries none of these
 * newsfeed fields.
 */
using System;
using System.Collections;

using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class NewsfeedAddEntityMapper : NewsfeedEntityMapper
    {
        #region Methods
        #endregion

        #region Properties
        #region EventTypeName
        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.NewsfeedItemAddEvent"; }
        }
        #endregion
        #endregion
    }

    internal class NewsfeedDeleteEntityMapper : ListItemDeleteEntityMapper
    {
        #region Methods
        #endregion

        #region Properties
        #region EventTypeName
        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.NewsfeedItemDeleteEvent"; }
        }
        #endregion
        #endregion
    }

    internal class NewsfeedEntityMapper : ListItemAddEntityMapper
    {
        // Members
        private const String MICROBLOGTYPE = "_microBlogType";
        /// <summary>
        /// Serialize and Deserialize share these key strings, so renaming one breaks reading fields
        /// written under the old name.
        /// </summary>
        private const String PARENTPOSTLISTID = "_parentPostListID";
        private const String AUTHOR = "_author";
        private const String CONTENT = "_content";
        private const String PEOPLELIST = "_peopleList";

        #region Methods

        #region Protected
        // Serialize
        public override void Serialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, Hashtable Fields)
        {
            // Add the base fields
            base.Serialize(Event, Fields);

            // The cast assumes NewEntity is a NewsfeedItemEntity; only the new entity's values are
            // written, nothing from OldEntity.
            NewsfeedItemEntity ownedItem = (NewsfeedItemEntity)Event.NewEntity;
            Fields[MICROBLOGTYPE] = ownedItem.MicroBlogType;
            Fields[PARENTPOSTLISTID] = ownedItem.ParentPostItemListID;
            Fields[AUTHOR] = ownedItem.PostAuthor;
            Fields[CONTENT] = ownedItem.Content;
            Fields[PEOPLELIST] = ownedItem.PeopleList;
        }

        // Deserialize
        public override void Deserialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            // Do the base work
            base.Deserialize(Event, Fields, DeserializedEntityType);

            // Get items
            NewsfeedItemEntity oldItem = (NewsfeedItemEntity)Event.OldEntity;
            // The old entity gets only the microblog type and parent list id, while the new entity
            // also receives author, content and people list, all from the keys Serialize wrote.
            NewsfeedItemEntity newItem = (NewsfeedItemEntity)Event.NewEntity;

            // Do the members
            oldItem.MicroBlogType = this.getField<Int32>(Fields, MICROBLOGTYPE);
            oldItem.ParentPostItemListID = this.getField<Guid>(Fields, PARENTPOSTLISTID);

            // Do the members
            newItem.MicroBlogType = this.getField<Int32>(Fields, MICROBLOGTYPE);
            newItem.ParentPostItemListID = this.getField<Guid>(Fields, PARENTPOSTLISTID);
            newItem.PostAuthor = this.getField<ReplicatorUserEntity>(Fields, AUTHOR);
            newItem.Content = this.getField<String>(Fields, CONTENT);
            newItem.PeopleList = this.getField<String>(Fields, PEOPLELIST);
        }
        #endregion
        #endregion
    }

    internal class NewsfeedUpdateEntityMapper : NewsfeedEntityMapper
    {
        #region Methods
        #endregion

        #region Properties
        #region EventTypeName
        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.NewsfeedItemUpdateEvent"; }
        }
        #endregion
        #endregion
    }
}
