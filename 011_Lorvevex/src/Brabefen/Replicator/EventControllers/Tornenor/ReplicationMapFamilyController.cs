/*
 * Converts source-library replication map families into target entities for the Tornenor publish
 * server, finds the container they belong under, locks the event, and applies it. ExtractEntities
 * builds one entity from the package's family and stores it as both OldEntity and NewEntity.
 * PrepareEntities converts any source family still in those slots. FindParent reads the root map's
 * first Tornenor location to set ParentEntity, and Apply copies ParentEntity onto NewEntity, so
 * FindParent must run before Apply. Lock keys on NewEntity's id, and Unlock releases locks by
 * event id in both the package store and the connection.
 */
using Brabefen.Connections;
using Brabefen.Connections.Replicator;
using Brabefen.Connections.SOM;
using Brabefen.Entities;
using Brabefen.Replicator.Data;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EntityOperations;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Interfaces.CloudServices;
using Brabefen.Replicator.Utilities;

using Lorvevex.Replicator;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.Replicator.EventControllers.Tornenor
{
    /// <summary>
    /// Controller for replication map families sent to a Tornenor publish server. It rebuilds the
    /// source family as a target entity with the selected events and one target location, and it
    /// resolves the parent container.
    /// </summary>
    internal class ReplicationMapFamilyController : ReplicatorEventController
    {
        #region Constants

        /// <summary>
        /// Constant declaring ENTITY_ELEMENT_NAME as 'ReplicationMapFamilyEntity' for preparation
        /// </summary>
        public const string ENTITY_ELEMENT_NAME = "ReplicationMapFamilyEntity";

        #endregion Constants

        #region Public Enumerations

        /// <summary>
        /// Constant enum declaring replication map family event names for handling
        /// </summary>
        public enum ReplicationMapFamilyEvents
        {
            /// <summary>
            /// Add event for Replication Map Family entities
            /// </summary>
            MapFamilyAdd = 910,
            /// <summary>
            /// Update event for Replication Map Family entities
            /// </summary>
            MapFamilyUpdate = 911,
            /// <summary>
            /// Delete event for Replication Map Family entities
            /// </summary>
            MapFamilyDelete = 912
        }

        #endregion Public Enumerations

        #region Public Methods

        /// <summary>
        /// Transforms properties of both old and new entities to be compatible if from different versions of Lorvevex or
        /// different server types.
        /// </summary>
        public override void PrepareEntities()
        {
            // The base preparation runs before the family conversions below.
            base.PrepareEntities();
            Lorvevex.Replicator.TornenorPublishServer cps = null;

            if (this.CurrentQueueItem.PublishServer != null && this.CurrentQueueItem.PublishServer is Lorvevex.Replicator.TornenorPublishServer)
            {
                cps = (Lorvevex.Replicator.TornenorPublishServer)this.CurrentQueueItem.PublishServer;
            }

            // OldEntity and NewEntity are converted separately. A slot that holds anything other
            // than a source family, including null, is left unchanged.
            if (ControllerEvent.OldEntity != null && ControllerEvent.OldEntity is Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily)
            {
                Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily SourceReplicationMapFamily = (Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily)ControllerEvent.OldEntity;
                ControllerEvent.OldEntity = prepareMapFamilyEntity(SourceReplicationMapFamily);
            }

            if (ControllerEvent.NewEntity != null && ControllerEvent.NewEntity is Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily)
            {
                Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily SourceReplicationMapFamily = (Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily)ControllerEvent.NewEntity;
                ControllerEvent.NewEntity = prepareMapFamilyEntity(SourceReplicationMapFamily);
            }
        }

        /// <summary>
        /// Returns null for a null source. Otherwise it builds the target family and rewrites its
        /// root map to hold the source's selected events and exactly one Tornenor location.
        /// </summary>
        private Brabefen.Replicator.Entities.ReplicationMaps.ReplicationMapFamily prepareMapFamilyEntity(Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily SourceReplicationMapFamily)
        {
            Brabefen.Replicator.Entities.ReplicationMaps.ReplicationMapFamily ReplicationMap = null;

            if (SourceReplicationMapFamily != null)
            {
                ReplicationMap = new Brabefen.Replicator.Entities.ReplicationMaps.ReplicationMapFamily();
                Lorvevex.Replicator.TornenorPublishServer cps = null;

                if (this.CurrentQueueItem.PublishServer != null && this.CurrentQueueItem.PublishServer is Lorvevex.Replicator.TornenorPublishServer)
                {
                    cps = (Lorvevex.Replicator.TornenorPublishServer)this.CurrentQueueItem.PublishServer;
                }

                // The source family is given the queue item's publish server only when it has
                // none, so an existing server assignment is kept. This changes the source object
                // itself before it is handed to SetReplicationMapFamily.
                if (cps != null && SourceReplicationMapFamily.PublishServer == null)
                {
                    SourceReplicationMapFamily.PublishServer = cps;
                }

                ReplicationMap.SetReplicationMapFamily(SourceReplicationMapFamily);
                // This cast assumes SetReplicationMapFamily leaves a target-library ReplicationMap
                // as the root map; any other type throws InvalidCastException.
                Entities.ReplicationMaps.ReplicationMap ReplicationRootMap = (Entities.ReplicationMaps.ReplicationMap)ReplicationMap.RootReplicationMap;
                // The selected events are cleared and then rebuilt from the source root map. Only
                // EventGroupID and EventID are copied per event, so the target ends with one event
                // for each source event.
                ReplicationRootMap.SelectedEvents.Clear();
                Lorvevex.Replicator.ReplicationMaps.ReplicationMap sourceReplicationRootMap = (Lorvevex.Replicator.ReplicationMaps.ReplicationMap)SourceReplicationMapFamily.RootReplicationMap;

                foreach (Lorvevex.Replicator.ReplicationMaps.ReplicationMapEvent se in sourceReplicationRootMap.SelectedEvents)
                {
                    Entities.ReplicationMaps.ReplicationMapEvent SelectedEvent = new Entities.ReplicationMaps.ReplicationMapEvent();
                    SelectedEvent.EventGroupID = se.EventGroupID;
                    SelectedEvent.EventID = se.EventID;
                    ReplicationRootMap.SelectedEvents.Add(SelectedEvent);
                }

                // Clearing first means the root map ends with only the single location added
                // below, whatever locations the source had.
                ReplicationRootMap.Locations.Clear();
                // This cast needs the queue item's publish server to be a TornenorPublishServer
                // whose connection implements ICloudServicesConnection.
                ICloudServicesConnection conn = (ICloudServicesConnection)cps.Connection;
                Entities.ReplicationMaps.ReplicationMapLocation Location = new Entities.ReplicationMaps.ReplicationMapLocation();
                // The Tornenor farm id is what FindParent filters on to pick this location.
                Location.FarmId = Lorvevex.Replicator.TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID;
                Location.ConnectionId = conn.SelectedTornenorConnectionId;
                // The repository id starts as the connection's root container URL and has the
                // package's destination path added when that path is set. For root "a/b/" and
                // destination "/c" it becomes "a/b/c". An empty destination or "/" keeps the root
                // URL unchanged.
                string repositoryId = conn.RootContainerUrl;
                if (!string.IsNullOrEmpty(ControllerEvent.ReplicationPackage.DestinationRootRelativeUrl) && !ControllerEvent.ReplicationPackage.DestinationRootRelativeUrl.Equals("/"))
                {
                    repositoryId = repositoryId.TrimEnd('/') + "/" + ControllerEvent?.ReplicationPackage.DestinationRootRelativeUrl.TrimStart('/');
                }
                // The location is stored as an enabled target-farm migration.
                Location.Direction = Brabefen.Events.Interfaces.ReplicationMaps.Direction.TargetFarmMigration;
                Location.RepositoryId = repositoryId;
                Location.Enabled = true;
                ReplicationRootMap.Locations.Add(Location);
            }

            return ReplicationMap;
        }

        /// <summary>
        /// Sets the context of the replicator connection to the given connection, then calls the base SetParentContext
        /// </summary>
        public override void SetParentContext(IConnection Connection, IEntity ParentContainer)
        {
            // The base receives the replicator connection, now pointed at the given connection,
            // not the connection that was passed in.
            Replicator.ReplicatorConnection.SetContext(Connection);
            base.SetParentContext(Replicator.ReplicatorConnection, ParentContainer);
        }

        /// <summary>
        /// Builds the OldValue and NewValue entities from the replication map family of the package
        /// </summary>
        public override void ExtractEntities()
        {
            // The same instance goes into both slots, so a change made through either is seen in
            // both. A null package family leaves both slots null.
            Brabefen.Replicator.Entities.ReplicationMaps.ReplicationMapFamily ReplicationMap = prepareMapFamilyEntity(this.Event.ReplicationPackage.ReplicationMapFamily);
            ControllerEvent.OldEntity = ReplicationMap;
            ControllerEvent.NewEntity = ReplicationMap;
        }

        /// <summary>
        /// Finds the parent entity from the Tornenor location of the root replication map
        /// </summary>
        public override void FindParent()
        {
            Entities.ReplicationMaps.ReplicationMap ReplicationMap = null;

            // A missing OldEntity is reported before any cast or lookup is tried.
            if (ControllerEvent.OldEntity == null)
            {
                ReplicatorException.ThrowException(ResourceText.GetString("MISSING_OLD_ENTITY"), false);
            }

            IEntity Parent = null;

            // OldEntity must be a target-library family by now; a source family that was not
            // prepared fails this cast.
            ReplicationMap = (Entities.ReplicationMaps.ReplicationMap)((Entities.ReplicationMaps.ReplicationMapFamily)ControllerEvent.OldEntity).RootReplicationMap;

            if (ReplicationMap != null)
            {
                // Only the first location with the Tornenor farm id is used; all other locations
                // are ignored.
                var tornenorLocations = ReplicationMap.Locations.Where(location => location.FarmId == Lorvevex.Replicator.TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID);
                var tornenorLocation = tornenorLocations.Count() > 0 ? tornenorLocations.First() : null;

                if (tornenorLocation != null)
                {
                    // When the Tornenor location has no repository id, the parent comes from
                    // ParentContainer. A repository container is resolved again through the root
                    // map's own RepositoryId, and any other container is used directly.
                    if (string.IsNullOrEmpty(tornenorLocation.RepositoryId))
                    {
                        if (ParentContainer != null)
                        {
                            if (ParentContainer is IRepositoryEntity)
                            {
                                Parent = resolveMapContainer(ReplicationMap.RepositoryId);
                            }
                            else
                            {
                                Parent = ParentContainer;
                            }
                        }

                        // If nothing was found, it falls back by connection type. A SOM connection
                        // gives its publish server's entity, and a replicator connection gives its
                        // context connection's root container. Any other connection type leaves
                        // Parent null.
                        if (Parent == null)
                        {
                            if (Connection is Brabefen.Connections.SOM.Connection)
                            {
                                Parent = ((Brabefen.Connections.SOM.Connection)Connection).PublishServer.Entity;
                            }
                            else if (Connection is Connections.Replicator.Connection)
                            {
                                Connections.Replicator.Connection replicatorConnection = (Connections.Replicator.Connection)Connection;
                                Parent = replicatorConnection.ContextConnection.RootContainerEntity;
                            }
                        }
                    }
                    else
                    {
                        // A location built by prepareMapFamilyEntity carries the root container
                        // URL here. So this branch is taken whenever that URL was non-empty.
                        Parent = resolveMapContainer(tornenorLocation.RepositoryId);
                    }
                }
            }

            // ParentEntity is only overwritten when a parent was found; otherwise it keeps its
            // earlier value.
            if (Parent != null)
            {
                ParentEntity = Parent;
            }
        }

        private IEntity resolveMapContainer(string Url, ReplicationMap.ReplicationMapType MapType)
        {
            return resolveMapContainer(Connection, Url, MapType);
        }

        /// <summary>
        /// Maps the replication map type to a logical container type and looks the URL up starting
        /// from ParentContainer. A replicator connection is used only when its context connection
        /// is a SOM connection; in every other case null is returned.
        /// </summary>
        private IEntity resolveMapContainer(Connections.IConnection Connection, string Url, ReplicationMap.ReplicationMapType MapType)
        {
            IEntity Container = null;
            // The value -1 lies outside the types listed below. It is passed on unchanged when
            // MapType matches none of the cases.
            LogicalContainerType ContainerType = (LogicalContainerType)(-1);

            switch (MapType)
            {
                case ReplicationMap.ReplicationMapType.WebApplication:
                    ContainerType = LogicalContainerType.WebApplication;
                    break;
                case ReplicationMap.ReplicationMapType.SiteCollection:
                    ContainerType = LogicalContainerType.SiteCollection;
                    break;
                case ReplicationMap.ReplicationMapType.WebSite:
                    ContainerType = LogicalContainerType.WebSite;
                    break;
                case ReplicationMap.ReplicationMapType.List:
                    ContainerType = LogicalContainerType.List;
                    break;
                case ReplicationMap.ReplicationMapType.Folder:
                    ContainerType = LogicalContainerType.Folder;
                    break;
            }

            if (Connection is Brabefen.Connections.SOM.Connection)
            {
                Container = ((Brabefen.Connections.SOM.Connection)Connection).FetchEntityByURL(ParentContainer, Url, ContainerType, false);
            }
            else if (Connection is Connections.Replicator.Connection)
            {
                Connections.Replicator.Connection replicatorConnection = (Connections.Replicator.Connection)Connection;

                if (replicatorConnection.ContextConnection is Brabefen.Connections.SOM.Connection)
                {
                    Container = ((Brabefen.Connections.SOM.Connection)replicatorConnection.ContextConnection).FetchEntityByURL(ParentContainer, Url, ContainerType, false);
                }
            }

            return Container;
        }

        /// <summary>
        /// Looks the container up by repository id. A SOM connection is queried directly, and a
        /// replicator connection goes through its context connection. A null context or any other
        /// connection type gives null.
        /// </summary>
        private IEntity resolveMapContainer(String RepositoryId)
        {
            IEntity Container = null;

            if (Connection is Brabefen.Connections.SOM.Connection)
            {
                Container = ((Brabefen.Connections.SOM.Connection)Connection).FetchEntityByRepositoryId(RepositoryId, false);
            }
            else if (Connection is Connections.Replicator.Connection)
            {
                Connections.Replicator.Connection replicatorConnection = (Connections.Replicator.Connection)Connection;

                if (replicatorConnection.ContextConnection != null)
                {
                    Container = replicatorConnection.ContextConnection.FetchEntityByRepositoryId(RepositoryId, false);
                }
            }

            return Container;
        }

        /// <summary>
        /// Creates a lock for this replication map in the lock database.
        /// </summary>
        public override void Lock(bool IgnoreEvent)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicationMapFamilyController::Lock", "Start");
            }

            Server server = CurrentQueueItem.Server;
            // The lock is keyed on NewEntity's id, so ExtractEntities or PrepareEntities must have
            // filled NewEntity with a target family.
            Entities.ReplicationMaps.ReplicationMapFamily ReplicationMap = (Entities.ReplicationMaps.ReplicationMapFamily)ControllerEvent.NewEntity;
            string WebApp = String.Empty;
            Guid SiteCollGuid = Guid.Empty;

            // Adaptive packages always lock with IgnoreEvent set, overriding the caller's value.
            if (Event.ReplicationPackage.Adaptive)
            {
                IgnoreEvent = true;
            }

            if (GeneralSettings.TraceVerbose)
            {
                GeneralSettings.TraceExecution("ReplicationMapFamilyController::Lock", "Adding lock for publishserver '" + server.PublishServer.Name + "'");
                GeneralSettings.TraceExecution("ReplicationMapFamilyController::Lock", "Adding lock for server '" + server.ServerID.ToString() + "'");
            }

            // Family locks carry an empty Guid for the first argument and for the site collection,
            // plus an empty web application string, since a family belongs to neither.
            Connection.Lock(Guid.Empty, SiteCollGuid, Event.EventID, Event.EventType, WebApp, server.ServerID, ReplicationMap.id, Connection.Id.ToString(), IgnoreEvent, Event.ForceAdd, Event.OriginEventID, Event.OriginEventCaptureTime, Event.OriginWebApplicationName, Event.QueueSetName);

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicationMapFamilyController::Lock", "End");
            }
        }

        /// <summary>
        /// Removes all locks that we have on this.
        /// </summary>
        public override void Unlock()
        {
            // The package store's item lock is removed first, and the DAL is disposed at the end
            // of the using block. The connection's lock for the same event id is released after
            // that.
            using (ReplicationPackagesDAL EventDAL = new ReplicationPackagesDAL(Replicator.ReplicatorConnection.ReplicatorConfigDatabase, Replicator.Impersonator))
            {
                EventDAL.RemoveItemLock(Event.EventID);
            }

            Connection.Unlock(Event.EventID);
        }

        /// <summary>
        /// Sets the parent of the new entity and applies the event.
        /// </summary>
        /// <param name="QueueItem">Current ReplicationQueueItem being processed</param>
        public override void Apply(Lorvevex.Replicator.ReplicationQueueItem QueueItem)
        {
            // NewEntity must be non-null here or this throws NullReferenceException. Its parent is
            // whatever FindParent last stored.
            ControllerEvent.NewEntity.ParentEntity = ParentEntity;
            base.Apply(QueueItem);
        }

        #endregion Public Methods
    }
}
