using System;
using System.Data;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;
using Brabefen.Replicator.Entities.LookAndFeel;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// The web parts of a web part page changed; the page is the entity.
    /// </summary>
    public class WebPartEvent : WebEvent
    {
        /// <summary>
        /// The value is the stored event code that EventFactory routes to WebPartEvent.
        /// </summary>
        public new enum Events
        {
            WebPartPageUpdate = 9030
        }

        public WebPartEvent() { }

        public WebPartEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        protected override IEntity createEntity()
        {
            return new WebPartPageEntity();
        }
    }
}
