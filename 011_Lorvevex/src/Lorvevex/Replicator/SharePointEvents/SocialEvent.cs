using System;
using System.Data;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// Social data event: comments, ratings and tags of an item (7000s), a set of them (7010s), or
    /// a user's followed content (7100) changed.
    /// </summary>
    public class SocialEvent : WebEvent
    {
        /// <summary>
        /// The values are the stored event codes that EventFactory routes to SocialEvent.
        /// </summary>
        public new enum Events
        {
            SocialDataAdd = 7000,
            SocialDataUpdate = 7001,
            SocialDataDelete = 7002,
            SocialDataSetAdd = 7010,
            SocialDataSetUpdate = 7011,
            SocialDataSetDelete = 7012,
            SocialFollowAdd = 7100
        }

        public SocialEvent() { }

        public SocialEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        protected override IEntity createEntity()
        {
            switch (this.EventTypeId)
            {
                case (int)Events.SocialDataSetAdd:
                case (int)Events.SocialDataSetUpdate:
                case (int)Events.SocialDataSetDelete:
                    return new SocialDataSetEntity();
                case (int)Events.SocialFollowAdd:
                    return new SocialUserProfileEntity();
                default:
                    return new SocialDataEntity();
            }
        }
    }
}
