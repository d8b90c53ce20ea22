using System;
using System.Data;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// An alert of a web was added, changed or deleted.
    /// </summary>
    public class WebAlertEvent : WebEvent
    {
        /// <summary>
        /// The values are the stored event codes that EventFactory routes to WebAlertEvent.
        /// </summary>
        public new enum Events
        {
            AlertAdd = 4300,
            AlertUpdate = 4301,
            AlertDelete = 4302
        }

        public WebAlertEvent() { }

        public WebAlertEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        protected override IEntity createEntity()
        {
            return new AlertEntity();
        }
    }
}
