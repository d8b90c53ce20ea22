/*
 * Replicates a delete. ExtractEntities needs EntityOperations, copies the event's source data and
 * loads the old entity, filling its ids unless the retrieval was partial, then rewrites the event
 * description from it. A missing old entity is marked as an outbound error, and later steps skip
 * the entity work. FindTargetEntity always demands a target, CheckForConflict never reports a
 * conflict, and Apply deletes the target, cascading when the event and its package allow it.
 */
using Brabefen.Replicator.Entities;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Connections;
using Brabefen.Replicator.SharePointEvents;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using System.Data;
using Microsoft.SharePoint;

namespace Brabefen.Replicator.EventControllers
{
    internal class ReplicatorDeleteEventController : ReplicatorEventController
    {
        public override void ExtractEntities()
        {
            if (EntityOperations == null)
            {
                // Every later step calls EntityOperations, so its absence is reported first, with
                // the event type in the message.
                ReplicatorException.ThrowException(ResourceText.GetString("MISSING_ENTITY_OPERATIONS", ControllerEvent.EventType.ToString()), false);
            }

            ControllerEvent.SourceData = Event.SharePointEvent.SourceData;

            bool partial = false;

            ControllerEvent.OldEntity = Event.SharePointEvent.RetrieveOldEntity(this, out partial);

            //Manage if we cant get the old entity.
            if (ControllerEvent.OldEntity == null)
            {
                // The second argument is true and the direction is Outbound. Execution continues
                // afterwards, so both following blocks test for null.
                ControllerEvent.MarkError(ResourceText.GetString("CONTROLLER_MISSING_NEEDED_ENTITIES", "Old"), true, ReplicationDirection.Outbound);
            }

            //Get the full old entity details.
            if (ControllerEvent.OldEntity != null && !partial)
            {
                // Only ids are filled and no content (None level). A partial retrieval skips the
                // fill entirely.
                EntityOperations.FillEntity(ControllerEvent.OldEntity, EntityFillLevel.Ids, ContentEntityFillLevel.None, string.Empty);
            }

            if (ControllerEvent.OldEntity != null)
            {
                // The description comes from the old entity, which is the only entity this
                // controller extracts.
                Event.overrideDescription(EntityOperations.GenerateEntityDescription(ControllerEvent.OldEntity));                
            }
        }

        public override void FindTargetEntity(bool ThrowExceptionIfMissing)
        {
            // The caller's flag is ignored: a delete always requires its target, so the base call
            // always receives true.
            base.FindTargetEntity(true);
        }

        public override ConflictResult CheckForConflict(ReplicationQueueItem QueueItem)
        {
            // Deletes are applied without conflict checks.
            return ConflictResult.Ok;
        }

        public override void Apply(ReplicationQueueItem QueueItem)
        {
            // if the target doesn't exist, we can't do anything
            if (ControllerEvent.TargetEntity == null)
            {
                ReplicatorException.ThrowException(ResourceText.GetString("CONTROLLER_MISSING_NEEDED_ENTITIES", "Target"), false);
            }
            // This guard also keeps DeleteEntity from running with a null target if the call above
            // returns.
            if (ControllerEvent.TargetEntity != null)
            {
                // Receives both the old entity and the target found on this side.
                EntityOperations.DeleteEntity(ControllerEvent.OldEntity, ControllerEvent.TargetEntity);

                //Cascade the entity
                if (Event.CascadeEvent && Event.ReplicationPackage != null && !Event.ReplicationPackage.Adaptive)
                {
                    // NewEntity is passed as-is, and the package's classification InternalId
                    // travels with the cascade.
                    EntityOperations.CascadeEntity(Event.EventType, ControllerEvent.OldEntity, ControllerEvent.NewEntity, ControllerEvent.TargetEntity, Event.ForceAdd, Event.QueueSetName, Event.ReplicationPackage.Classification.InternalId);                    
                }
            }
        }        
    }	
}
