/*
 * Handles the delete event for a replication map family, reducing the family to its id. That id
 * comes either from a source family already in OldEntity or from the event's source data parsed as
 * a Guid. Lock keys on OldEntity's id and the context connection's id. Apply deletes the target
 * and can cascade the delete, while unlocking is inherited from the family controller.
 */
using Brabefen.Connections;
using Brabefen.Replicator.Data;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Utilities;

using System;
using System.Runtime.Serialization;

namespace Brabefen.Replicator.EventControllers.Tornenor
{
    internal class ReplicationMapFamilyDeleteController : ReplicationMapFamilyController
    {
        #region Methods

        public override void PrepareEntities()
        {
            if (ControllerEvent.OldEntity != null && ControllerEvent.OldEntity is Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily)
            {
                Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily SourceReplicationMapFamily = (Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily)ControllerEvent.OldEntity;
                ControllerEvent.OldEntity = prepareMapFamilyEntity(SourceReplicationMapFamily);
            }
        }

        /// <summary>
        /// Only the id is copied; the selected events, locations and publish server of the source
        /// are not carried over.
        /// </summary>
        private Entities.ReplicationMaps.ReplicationMapFamily prepareMapFamilyEntity(Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily SourceReplicationMapFamily)
        {
            Entities.ReplicationMaps.ReplicationMapFamily ReplicationMapFamily = null;

            if (SourceReplicationMapFamily != null)
            {
                ReplicationMapFamily = new Entities.ReplicationMaps.ReplicationMapFamily();
                ReplicationMapFamily.id = SourceReplicationMapFamily.Id;
            }

            return ReplicationMapFamily;
        }

        public override void ExtractEntities()
        {
            // The entity is created without running any constructor, so all of its fields hold
            // default values except the id set below.
            Entities.ReplicationMaps.ReplicationMapFamily ReplicationMap = (Entities.ReplicationMaps.ReplicationMapFamily)
                                                                               FormatterServices.GetSafeUninitializedObject(typeof(Entities.ReplicationMaps.ReplicationMapFamily));

            // SourceData must be a Guid string; any other text throws FormatException, and null
            // throws ArgumentNullException.
            ReplicationMap.id = new Guid(Event.SharePointEvent.SourceData);

            ControllerEvent.OldEntity = ReplicationMap;
        }

        public override void FindTargetEntity(bool ThrowExceptionIfMissing)
        {
            // The caller's flag is ignored; a missing target always raises an exception.
            base.FindTargetEntity(true);
        }

        /// <summary>
        /// Creates a lock for this replication map family in the lock database.
        /// </summary>
        public override void Lock(bool IgnoreEvent)
        {
            Lorvevex.Replicator.Server server = CurrentQueueItem.Server;
            Entities.ReplicationMaps.ReplicationMapFamily ReplicationMap = (Entities.ReplicationMaps.ReplicationMapFamily)ControllerEvent.OldEntity;
            Guid SiteCollGuid = Guid.Empty;
            // Unlike the family controller, the web application argument is three empty Guids
            // joined with ';' rather than an empty string.
            string webAppId = string.Format("{0};{1};{2}", Guid.Empty, Guid.Empty, Guid.Empty);

            if (Event.ReplicationPackage.Adaptive)
            {
                IgnoreEvent = true;
            }

            // Connection must be a replicator connection or the cast throws InvalidCastException.
            // The lock records its context connection's id, not the id of the replicator
            // connection itself.
            Connection.Lock(Guid.Empty, SiteCollGuid, Event.EventID, Event.EventType, webAppId, server.ServerID, ReplicationMap.id, ((Connections.Replicator.Connection)Connection).ContextConnection.Id.ToString(),
                            IgnoreEvent, Event.ForceAdd, Event.OriginEventID, Event.OriginEventCaptureTime, Event.OriginWebApplicationName, Event.QueueSetName);
        }

        public override void Apply(Lorvevex.Replicator.ReplicationQueueItem QueueItem)
        {
            if (ControllerEvent.TargetEntity == null)
            {
                ReplicatorException.ThrowException(ResourceText.GetString("CONTROLLER_MISSING_NEEDED_ENTITIES", "Target"), false);
            }

            if (ControllerEvent.TargetEntity != null)
            {
                EntityOperations.DeleteEntity(ControllerEvent.OldEntity, ControllerEvent.TargetEntity);
                // The cascade runs only for cascade events in non-adaptive packages, and only
                // after the target has been deleted.
                if (Event.CascadeEvent && !Event.ReplicationPackage.Adaptive)
                {
                    EntityOperations.CascadeEntity(Event.EventType, ControllerEvent.OldEntity, ControllerEvent.NewEntity, ControllerEvent.TargetEntity, Event.ForceAdd, Event.QueueSetName,
                                                   Event.ReplicationPackage.Classification.InternalId);
                }
            }
        }

        #endregion
    }
}
