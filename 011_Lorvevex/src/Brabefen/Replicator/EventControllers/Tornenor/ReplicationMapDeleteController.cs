/*
 * Handles the delete event for a single replication map sent to the Tornenor target. The map is
 * reduced to its id and FamilyId, either from a source-library map already in OldEntity or from
 * the event's item guid and source data. Conflict checks are skipped, and the target must be found
 * before Apply deletes it. Apply may then cascade the delete.
 */
using Brabefen.Replicator.Data;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;

using System;

namespace Brabefen.Replicator.EventControllers.Tornenor
{
    internal class ReplicationMapDeleteController : ReplicationMapController
    {
        #region Methods

        public override void PrepareEntities()
        {
            // A source-library map in OldEntity is swapped for a minimal target entity; any other
            // object, or null, is left as it is.
            if (ControllerEvent.OldEntity != null && ControllerEvent.OldEntity is Lorvevex.Replicator.ReplicationMaps.ReplicationMap)
            {
                Lorvevex.Replicator.ReplicationMaps.ReplicationMap SourceReplicationMap = (Lorvevex.Replicator.ReplicationMaps.ReplicationMap)ControllerEvent.OldEntity;
                ControllerEvent.OldEntity = prepareMapEntity(SourceReplicationMap);
            }
        }

        /// <summary>
        /// Returns null for a null source; otherwise only id and FamilyId are carried over, and all
        /// other map data is dropped.
        /// </summary>
        private Entities.ReplicationMaps.ReplicationMap prepareMapEntity(Lorvevex.Replicator.ReplicationMaps.ReplicationMap SourceReplicationMap)
        {
            Entities.ReplicationMaps.ReplicationMap ReplicationMap = null;

            if (SourceReplicationMap != null)
            {
                ReplicationMap = new Entities.ReplicationMaps.ReplicationMap();
                ReplicationMap.id = SourceReplicationMap.ID;
                ReplicationMap.FamilyId = SourceReplicationMap.FamilyId;
            }         

            return ReplicationMap;
        }

        public override void ExtractEntities()
        {
            Entities.ReplicationMaps.ReplicationMap ReplicationMap = new Entities.ReplicationMaps.ReplicationMap();

            // SourceData must contain at least one ':'. For "X:Y", guids[1] is "Y" and becomes the
            // FamilyId. With no ':' the index throws IndexOutOfRangeException, and a non-Guid part
            // throws FormatException.
            string[] guids = base.Event.SharePointEvent.SourceData.Split(':');

            ReplicationMap.id = base.Event.SharePointEvent.ItemGuid;
            ReplicationMap.FamilyId = new Guid(guids[1]);

            ControllerEvent.OldEntity = ReplicationMap;

            if (ReplicationMap == null)
            {
                base.Event.MarkSystemSkipped(ResourceText.GetString("UNABLE_TO_DETERMINE_MAP_TYPE"), true);
            }
        }

        public override Connections.ConflictResult CheckForConflict(Lorvevex.Replicator.ReplicationQueueItem QueueItem)
        {
            // Every queue item gets Skip, whatever it holds, so map deletes never go through
            // conflict resolution.
            return Connections.ConflictResult.Skip;
        }

        public override void FindParent()
        {
            // The base parent search runs first, and the lock point is set to null afterwards.
            base.FindParent();
            SetLockPoint(null);
        }

        public override void FindTargetEntity(bool ThrowExceptionIfMissing)
        {
            // The caller's flag is ignored; the lookup is always asked to throw when the target is
            // missing.
            base.FindTargetEntity(true);
        }

        public override void Apply(Lorvevex.Replicator.ReplicationQueueItem QueueItem)
        {
            if (ControllerEvent.TargetEntity == null)
            {
                ReplicatorException.ThrowException(ResourceText.GetString("CONTROLLER_MISSING_NEEDED_ENTITIES",
                                                                          "Target"),
                                                   false);
            }

            if (ControllerEvent.TargetEntity != null)
            {
                EntityOperations.DeleteEntity(ControllerEvent.OldEntity, ControllerEvent.TargetEntity);
                // The cascade runs only for cascade events in non-adaptive packages, and only
                // after the delete has been issued.
                if (Event.CascadeEvent && !Event.ReplicationPackage.Adaptive)
                {
                    EntityOperations.CascadeEntity(Event.EventType,
                                                   ControllerEvent.OldEntity,
                                                   ControllerEvent.NewEntity,
                                                   ControllerEvent.TargetEntity,
                                                   Event.ForceAdd,
                                                   Event.QueueSetName,
                                                   Event.ReplicationPackage.Classification.InternalId);
                }
            }
        }

        #endregion
    }
}
