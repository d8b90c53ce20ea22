using System;
using System.Data;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// A user of a web was added, changed or removed.
    /// </summary>
    public class WebUserEvent : WebEvent
    {
        /// <summary>
        /// The values are the stored event codes that EventFactory routes to WebUserEvent.
        /// </summary>
        public new enum Events
        {
            WebUserAdd = 300,
            WebUserUpdate = 301,
            WebUserDelete = 302
        }

        public WebUserEvent() { }

        public WebUserEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        protected override IEntity createEntity()
        {
            return new ReplicatorUserEntity();
        }
    }
}
