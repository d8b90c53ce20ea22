using System;
using System.Data;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// A permission level (role definition) of a web was added, changed or deleted.
    /// </summary>
    public class WebRoleEvent : WebEvent
    {
        /// <summary>
        /// The values are the stored event codes that EventFactory routes to WebRoleEvent.
        /// </summary>
        public new enum Events
        {
            WebPermissionLevelAdd = 400,
            WebPermissionLevelUpdate = 401,
            WebPermissionLevelDelete = 402
        }

        public WebRoleEvent() { }

        public WebRoleEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        protected override IEntity createEntity()
        {
            return new ReplicatorPermissionLevelEntity();
        }
    }
}
