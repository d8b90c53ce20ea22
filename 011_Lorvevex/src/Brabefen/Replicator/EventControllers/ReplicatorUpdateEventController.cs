using SharePoint = Microsoft.SharePoint;
using Alerts = Microsoft.SharePoint.Portal.Alerts;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Data;
using Brabefen.Replicator.Data;
using Brabefen.Connections.SOM;

namespace Brabefen.Replicator.EventControllers
{
    /// <summary>
    /// This controller handles events that are generic updates.  It will forward them onto any sites that need
    /// them.
    /// </summary>
    internal class ReplicatorUpdateEventController : ReplicatorEventController
    {
        /// <summary>
        /// The target must exist for an update, so the caller's flag is ignored and a missing
        /// target always throws.
        /// </summary>
        public override void FindTargetEntity(bool ThrowExceptionIfMissing)
        {
            base.FindTargetEntity(true);
        }

        /// <summary>
        /// This method should apply the effects of the event to the found target.  All required info
        /// should be in the object since the call to this is synchronous.  Note that the
        /// ReplicationController object will be shared across event applications, so if any data is
        /// needed to be remembered between applications, it should be stored as a member of the
        /// EventController subclass.
        /// </summary>
        public override void Apply(Lorvevex.Replicator.ReplicationQueueItem QueueItem)
        {
            // ThrowException with false is expected to throw here; the following check guards the
            // update in case it returns instead.
            if (this.ControllerEvent.TargetEntity == null)
            {
                ReplicatorException.ThrowException(Lorvevex.Replicator.Utilities.ResourceText.GetString("CONTROLLER_MISSING_NEEDED_ENTITIES", new object[] { "Target" }), false);
            }
             
            if (this.ControllerEvent.TargetEntity != null)
            {
                //do the update
                this.ControllerEvent.TargetEntity = this.EntityOperations.UpdateEntity(
                                                            this.ControllerEvent.OldEntity,
                                                            this.ControllerEvent.NewEntity,
                                                            this.ControllerEvent.TargetEntity, false);

                // Cascading to child entities is only done for non-adaptive packages and when the
                // event asks for it.
                if (this.Event.CascadeEvent && !this.Event.ReplicationPackage.Adaptive)
                {
                    this.EntityOperations.CascadeEntity(this.Event.EventType,
                                                 this.ControllerEvent.OldEntity,
                                                 this.ControllerEvent.NewEntity,
                                                 this.ControllerEvent.TargetEntity,
                                                 this.Event.ForceAdd,
                                                 this.Event.QueueSetName,
                                                 this.Event.ReplicationPackage.Classification.InternalId);
                }
            }            
        }
    }
}
