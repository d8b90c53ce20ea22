using System;
using System.Data;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// A SharePoint group of a site collection was added, changed or deleted.
    /// </summary>
    public class WebGroupEvent : WebEvent
    {
        /// <summary>
        /// The values are the stored event codes that EventFactory routes to WebGroupEvent.
        /// </summary>
        public new enum Events
        {
            GroupAdd = 500,
            GroupUpdate = 501,
            GroupDelete = 502
        }

        public WebGroupEvent() { }

        public WebGroupEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        protected override IEntity createEntity()
        {
            return new ReplicatorGroupEntity();
        }
    }
}
