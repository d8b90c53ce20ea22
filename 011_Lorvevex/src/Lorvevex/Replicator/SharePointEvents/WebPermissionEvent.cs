using System;
using System.Data;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// A permission (role assignment) of a user or group on a web was added, changed or removed.
    /// </summary>
    public class WebPermissionEvent : WebEvent
    {
        /// <summary>
        /// The values are the stored event codes that EventFactory routes to WebPermissionEvent.
        /// </summary>
        public new enum Events
        {
            WebPermissionAdd = 600,
            WebPermissionUpdate = 601,
            WebPermissionDelete = 602
        }

        /// <summary>
        /// Kind of member a permission is given to; its name is stored with the event.
        /// </summary>
        public enum MemberType
        {
            User,
            Group
        }

        public WebPermissionEvent() { }

        public WebPermissionEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        protected override IEntity createEntity()
        {
            return new ReplicatorPermissionEntity();
        }
    }
}
