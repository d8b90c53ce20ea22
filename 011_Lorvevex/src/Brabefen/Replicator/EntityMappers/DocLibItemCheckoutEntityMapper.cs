/*
 * Maps document check-out events. It adds the new entity's check-out user to the document library
 * item mapping and sets the event's sub-event type on deserialization.
 */
using System.Collections;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class DocLibItemCheckoutEntityMapper : DocLibItemEntityMapper
    {
        #region Static Fields
        private const string CHECKOUT_USER = @"_checkOutUser";
        #endregion

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            base.Serialize(Event, Fields);

            ReplicatorListItemEntity newEntity = (ReplicatorListItemEntity)Event.NewEntity;

            if (newEntity != null)
            {
                Fields[CHECKOUT_USER] = (ReplicatorUserEntity)newEntity.CheckOutUser;
                // The check-out user also stands in as editor when the base mapper recorded none.
                if (Fields[EDITOR] == null)
                    Fields[EDITOR] = (ReplicatorUserEntity)newEntity.CheckOutUser;
            }
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, System.Type DeserializedEntityType)
        {
            base.Deserialize(Event, Fields, DeserializedEntityType);

            ReplicatorListItemEntity newEntity = (ReplicatorListItemEntity)Event.NewEntity;

            // Only the new entity gets the check-out user back.
            if (newEntity != null)
                newEntity.CheckOutUser = getField<ReplicatorUserEntity>(Fields, CHECKOUT_USER);

            // Checkout events are given the VersionCheckin sub-event type too, the same value the
            // check-in mapper forces.
            if (Event.SubEventType != (int)DocumentLibraryEvent.DocumentLibrarySubEventType.VersionCheckin)
                Event.SubEventType = (int)DocumentLibraryEvent.DocumentLibrarySubEventType.VersionCheckin;
        }

        public override string EventTypeName
        {
            get
            {
                return @"Lorvevex.Replicator.EventHandlers.DocLibItemCheckoutEvent";
            }
        }
    }
}
