using System;
using System.Data;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// The activated features of a web or site collection changed; the event carries the whole feature set.
    /// </summary>
    public class FeatureUpdateEvent : WebEvent
    {
        /// <summary>
        /// The value is the stored event code that EventFactory routes to FeatureUpdateEvent.
        /// </summary>
        public new enum Events
        {
            FeatureUpdate = 4400
        }

        public FeatureUpdateEvent() { }

        public FeatureUpdateEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        protected override IEntity createEntity()
        {
            return new FeaturesEntity();
        }
    }
}
