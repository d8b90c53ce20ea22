/*
 * Drives replication of a replication map toward the Tornenor publish server. ExtractEntities
 * wraps the package's map as OldEntity. PrepareEntities rewrites incoming Lorvevex maps into local
 * ReplicationMap entities whose only location points at the Tornenor publish server. FindParent
 * resolves the container from that location, Lock records locks under the add, update and delete
 * event IDs, and Apply creates or updates the target. SetParentContext swaps in the replicator
 * connection, and the later steps that test or cast this.Connection depend on that swap.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Brabefen.Entities;
using Brabefen.Events.Interfaces.ReplicationMaps;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.ReplicationMaps;
using Brabefen.Replicator.EntityOperations;

using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;


namespace Brabefen.Replicator.EventControllers.Tornenor
{
    class ReplicationMapController : ReplicatorEventController
    {
        #region Constants

        public const string ENTITY_ELEMENT_NAME = "ReplicationMapEntity";

        #endregion

        #region Inner Enums and Classes
        /// <summary>
        /// Lock registers one lock under each of these three IDs for the same map id, so a single
        /// map event locks all three event kinds.
        /// </summary>
        public enum ReplicationMapEvents
        {
            ReplicationMapAdd = 900,
            ReplicationMapUpdate = 901,
            ReplicationMapDelete = 902
        }

        #endregion
        #region Overrides

        public override void PrepareEntities()
        {
            // The base prepares entities first. Only entities that are still of the Lorvevex map
            // type are converted; any others are left as they are.
            base.PrepareEntities();
            
            if ((this.ControllerEvent.OldEntity != null) && (this.ControllerEvent.OldEntity is Lorvevex.Replicator.ReplicationMaps.ReplicationMap))
            {
                Lorvevex.Replicator.ReplicationMaps.ReplicationMap v = (Lorvevex.Replicator.ReplicationMaps.ReplicationMap)this.ControllerEvent.OldEntity;
                this.ControllerEvent.OldEntity= this.prepareMapEntity(v);
            }

            if ((this.ControllerEvent.NewEntity != null) && (this.ControllerEvent.NewEntity is Lorvevex.Replicator.ReplicationMaps.ReplicationMap))
            {
                Lorvevex.Replicator.ReplicationMaps.ReplicationMap v = (Lorvevex.Replicator.ReplicationMaps.ReplicationMap)this.ControllerEvent.NewEntity;
                this.ControllerEvent.NewEntity = this.prepareMapEntity(v);
            }
        }

        /// <summary>
        /// Builds a local map from a source map and returns null for a null source. Each selected
        /// event is copied by group ID and event ID, and every location is replaced by a single
        /// enabled location on the Tornenor publish server.
        /// </summary>
        private ReplicationMap prepareMapEntity(Lorvevex.Replicator.ReplicationMaps.ReplicationMap SourceReplicationMap)
        {
            ReplicationMap map = null;

            if (SourceReplicationMap != null)
            {
                map = new ReplicationMap();
                // The new map is initialised from the source, and then its events and locations
                // are replaced below.
                map.SetReplicationMap(SourceReplicationMap);

                // Rebuild the selected events from the source map
                map.SelectedEvents.Clear();
                // Each event is rebuilt as a new local ReplicationMapEvent that carries only the
                // group ID and the event ID.
                foreach (Lorvevex.Replicator.ReplicationMaps.ReplicationMapEvent rmMap in SourceReplicationMap.SelectedEvents)
                {
                    ReplicationMapEvent newEvent = new ReplicationMapEvent();
                    newEvent.EventGroupID = rmMap.EventGroupID;
                    newEvent.EventID = rmMap.EventID;

                    map.SelectedEvents.Add(newEvent);
                }

                // Remove all existing locations
                map.Locations.Clear();

                // Now add the BrabefenCC output location but use a direction of FromMapping.  This will atempt replicate to the target wherever the User
                // decided to place it in the GUI

                Lorvevex.Replicator.TornenorPublishServer cps = null;
                // cps is set only when the queue item's publish server is a Tornenor publish
                // server. Its connection is then read as the cloud services connection, which
                // supplies the connection ID and the root URL.
                if ((this.CurrentQueueItem.PublishServer != null) && (this.CurrentQueueItem.PublishServer is Lorvevex.Replicator.TornenorPublishServer))
                    cps = (Lorvevex.Replicator.TornenorPublishServer)this.CurrentQueueItem.PublishServer;

                Brabefen.Replicator.Interfaces.CloudServices.ICloudServicesConnection ccConn = (Brabefen.Replicator.Interfaces.CloudServices.ICloudServicesConnection)cps.Connection;

                ReplicationMapLocation mapLoc = new ReplicationMapLocation();
                mapLoc.FarmId = Lorvevex.Replicator.TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID;
                mapLoc.ConnectionId = ccConn.SelectedTornenorConnectionId;
                mapLoc.Direction = Brabefen.Events.Interfaces.ReplicationMaps.Direction.FromMapping;
                string replaceUrl = ccConn.RootContainerUrl;
                // The destination root relative URL is appended only when it is set and is not
                // just "/". For example, root "/root/" with destination "/sites/a" gives
                // "/root/sites/a", while "/" leaves "/root/" with its trailing slash.
                if (!String.IsNullOrEmpty(this.ControllerEvent.ReplicationPackage.DestinationRootRelativeUrl) &&
                    !this.ControllerEvent.ReplicationPackage.DestinationRootRelativeUrl.Equals("/"))
                {
                    replaceUrl = replaceUrl.TrimEnd('/') + "/" + this.ControllerEvent?.ReplicationPackage.DestinationRootRelativeUrl.TrimStart('/');
                }
                // The combined URL serves as the repository ID that FindParent later resolves
                // through resolveMapContainer.
                mapLoc.RepositoryId = replaceUrl;
                mapLoc.Enabled = true;
                map.Locations.Add(mapLoc);
            }

            return map;
        }

        /// <summary>
        /// Only OldEntity is filled here, with a local map initialised from the package's map.
        /// NewEntity is not touched.
        /// </summary>
        public override void ExtractEntities()
        {
            ReplicationMap map = new ReplicationMap();
            map.SetReplicationMap(this.Event.ReplicationPackage.ReplicationMap);

            this.ControllerEvent.OldEntity = map;
        }

        public override void SetParentContext(IConnection Connection, IEntity ParentContainer)
        {
            // For the replication map, we want to use the underlying connection, but we need to make sure that the ReplicatorConnection's context
            //  is set to the passed in connection.
            this.Replicator.ReplicatorConnection.SetContext(Connection);

            // The replicator connection, not the given connection, goes to the base. Lock's cast
            // of this.Connection to the Replicator connection type and the Replicator branches in
            // FindParent and resolveMapContainer expect this.
            base.SetParentContext(this.Replicator.ReplicatorConnection, ParentContainer);
        }

        public override void FindParent()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationMapController::FindParent", "Start");

            IEntity parent = null;
            // The cast below needs OldEntity to be a ReplicationMap; any other type makes it
            // throw.
            if (this.ControllerEvent.OldEntity == null)
                ReplicatorException.ThrowException(ResourceText.GetString("MISSING_OLD_ENTITY"));

            ReplicationMap map = (ReplicationMap)ControllerEvent.OldEntity;

            if (map != null)
            {
                IEnumerable<ILocation> locations;
                //This case we get locations for which FarmId is Tornenor's Farm id
                locations = map.Locations.Where(location => (location.FarmId == Lorvevex.Replicator.TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID));
                // Only the first location on the Tornenor publish server is used. With no such
                // location, parent stays null and ParentEntity is left unchanged.
                ILocation location = locations.Count() > 0 ? locations.First() : null;
                if (location != null)
                {
                    // No repository ID then use the ParentEntity (or Publish Server entity) as the location
                    if (String.IsNullOrEmpty(location.RepositoryId))
                    {
                        // With an empty repository ID, a repository container is replaced by the
                        // entity found for the map's own RepositoryId. Any other container is used
                        // directly.
                        if (this.ParentContainer != null)
                        {
                            if (this.ParentContainer is IRepositoryEntity)
                                parent = resolveMapContainer(map.RepositoryId);
                            else
                                parent = this.ParentContainer;
                        }

                        // If still unresolved, the publish server entity of a SOM connection is
                        // used. For a replicator connection, the root container of its context
                        // connection is used instead.
                        if (parent == null)
                        {
                            if(this.Connection is Brabefen.Connections.SOM.Connection)
                                parent = (this.Connection as Brabefen.Connections.SOM.Connection).PublishServer.Entity;
                            else if(this.Connection is Brabefen.Connections.Replicator.Connection)
                            {
                                Brabefen.Connections.Replicator.Connection conn = (this.Connection as Brabefen.Connections.Replicator.Connection);
                                parent = conn.ContextConnection.RootContainerEntity;
                            }
                        }
                    }
                    else
                        parent = resolveMapContainer(location.RepositoryId);
                }
            }

            // By default we just use the ParentContainer.
            if (parent != null)
                this.ParentEntity = parent;
        }

        /// <summary>
        /// Looks an entity up by repository ID through the current connection. A SOM connection is
        /// queried directly and a replicator connection through its context connection. Any other
        /// connection type, or a missing context connection, returns null.
        /// </summary>
        private IEntity resolveMapContainer(string RepositoryId)
        {
            IEntity parent = null;

            if (this.Connection is Brabefen.Connections.SOM.Connection)
                parent = (this.Connection as Brabefen.Connections.SOM.Connection).FetchEntityByRepositoryId(RepositoryId, false);
            else if (this.Connection is Brabefen.Connections.Replicator.Connection)
            {
                Brabefen.Connections.Replicator.Connection conn = (this.Connection as Brabefen.Connections.Replicator.Connection);
                if (conn.ContextConnection != null)
                    parent = conn.ContextConnection.FetchEntityByRepositoryId(RepositoryId, false);
            }

            return parent;
        }

        public override void Lock(bool IgnoreEvent)
        {

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationMapController::Lock", "Start");

            Server Server = this.CurrentQueueItem.Server;
            ReplicationMap old_item = (ReplicationMap)this.ControllerEvent.OldEntity;

            // PrimaryId starts as the old map's id and is replaced by the target map's id when a
            // target exists.
            Guid PrimaryId = old_item.id;

            ReplicationMap new_item = (ReplicationMap)this.ControllerEvent.TargetEntity;
            if (new_item != null)
                PrimaryId = new_item.id;

            string LockPrefix = string.Empty;
            Guid SecondaryId = Guid.Empty;

            // Adaptive packages always lock with IgnoreEvent set, whatever the caller passed.
            if (this.Event.ReplicationPackage.Adaptive)
                IgnoreEvent = true;

            if (GeneralSettings.TraceVerbose)
            {
                GeneralSettings.TraceExecution("ReplicationMapController::Lock", "Adding lock for publishserver '" + Server.PublishServer.Name + "'");
                GeneralSettings.TraceExecution("ReplicationMapController::Lock", "Adding lock for server '" + Server.ServerID.ToString() + "'");
            }

            
            // The three calls differ only in the event ID. Each passes the context connection's id
            // as a string, which requires this.Connection to be the Replicator connection
            // installed by SetParentContext.
            this.Connection.Lock(Guid.Empty, SecondaryId, this.Event.EventID, (int)ReplicationMapController.ReplicationMapEvents.ReplicationMapAdd, LockPrefix, Server.ServerID, PrimaryId, ((Connections.Replicator.Connection)this.Connection).ContextConnection.Id.ToString(), IgnoreEvent, this.Event.ForceAdd, this.Event.OriginEventID, this.Event.OriginEventCaptureTime, this.Event.OriginWebApplicationName, this.Event.QueueSetName);
            this.Connection.Lock(Guid.Empty, SecondaryId, this.Event.EventID, (int)ReplicationMapController.ReplicationMapEvents.ReplicationMapUpdate, LockPrefix, Server.ServerID, PrimaryId, ((Connections.Replicator.Connection)this.Connection).ContextConnection.Id.ToString(), IgnoreEvent, this.Event.ForceAdd, this.Event.OriginEventID, this.Event.OriginEventCaptureTime, this.Event.OriginWebApplicationName, this.Event.QueueSetName);
            this.Connection.Lock(Guid.Empty, SecondaryId, this.Event.EventID, (int)ReplicationMapController.ReplicationMapEvents.ReplicationMapDelete, LockPrefix, Server.ServerID, PrimaryId, ((Connections.Replicator.Connection)this.Connection).ContextConnection.Id.ToString(), IgnoreEvent, this.Event.ForceAdd, this.Event.OriginEventID, this.Event.OriginEventCaptureTime, this.Event.OriginWebApplicationName, this.Event.QueueSetName);
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationMapController::Lock", "End");
        }

        /// <summary>
        /// Every conflict becomes an exception carrying the map-name-exists message, whatever
        /// status or description was passed.
        /// </summary>
        protected override void MarkConflict(string StatusMessage, ConflictResult ConflictResult, string ConflictDescription)
        {
            string MESSAGE_WITH_id = ResourceText.GetString("MAP_NAME_EXISTS");
            throw new ReplicatorException(MESSAGE_WITH_id, false);
        }

        public override void Apply(ReplicationQueueItem QueueItem)
        {
            // Needed to trap create events, when the entities reference each other, but the content has not been written yet
            this.ControllerEvent.OldEntity.ParentEntity = this.ParentEntity;

            // Apply creates the target when none exists and then always runs UpdateEntity on it.
            // The created flag tells UpdateEntity whether the target was made in this call.
            bool created = false;
            // Create
            if (this.ControllerEvent.TargetEntity == null)
            {
                // CreateEntity receives the parent resolved in FindParent, and the entity it
                // returns is updated straight away below.
                this.ControllerEvent.TargetEntity = this.EntityOperations.CreateEntity(this.ControllerEvent.OldEntity, this.ControllerEvent.NewEntity, this.ParentEntity);
                created = true;
            }

            // Update
            if (this.ControllerEvent.TargetEntity != null)
            {
                this.ControllerEvent.TargetEntity = this.EntityOperations.UpdateEntity(this.ControllerEvent.OldEntity, this.ControllerEvent.NewEntity, this.ControllerEvent.TargetEntity, created);

                // Cascading requires both a non-adaptive package and an event marked for cascade.
                if ((!this.Event.ReplicationPackage.Adaptive) && this.Event.CascadeEvent)
                    this.EntityOperations.CascadeEntity(this.Event.EventType, this.ControllerEvent.OldEntity, this.ControllerEvent.NewEntity, this.ControllerEvent.TargetEntity, this.Event.ForceAdd, this.Event.QueueSetName, this.Event.ReplicationPackage.Classification.InternalId);
            }
        }

        #endregion
    }
}
