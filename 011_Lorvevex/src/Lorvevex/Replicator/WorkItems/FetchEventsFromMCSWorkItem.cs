/*
 * Pulls events from the cloud services connection and adds the ones each replication map
 * subscribes to. Each run resolves the connection and the Tornenor publish server, and
 * reinitialises the connection from that server's connection string when one is set. It then loads
 * every replication map family stored under the server in the config database. For each family it
 * fetches a capped batch of events and resolves the map that owns each event's parent repository.
 * An event is added through the same connection only when that map has an anchor location and
 * contains the event's group and type. A missing connection, server or family class id ends the
 * run with nothing added.
 */
using System;
using System.Collections.Generic;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.Events.Interfaces.ReplicationMaps;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Interfaces.CloudServices;
using Brabefen.Replicator.WorkItems;
using Lorvevex.Replicator.Utilities;
using ML = Brabefen.Replicator;

namespace Lorvevex.Replicator.WorkItems
{
    /// <summary>
    /// Background job that pulls events from the cloud service for each replication map family
    /// under the Tornenor publish server and queues the ones the matching map subscribes to.
    /// </summary>
    internal class FetchEventsFromMCSWorkItem : WorkItem
    {
        public FetchEventsFromMCSWorkItem()
            : base()
        {

        }

        public FetchEventsFromMCSWorkItem(WorkList ParentWorkList)
            : base(ParentWorkList)
        {

        }

        public override void Process()
        {
            base.Process();

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.ClearThreadContextId();
                GeneralSettings.TraceExecution("Fetch Events From MCS Work Item", "Start");
            }

            // The using block disposes the Replicator when the run ends, including when an
            // exception escapes.
            using (Replicator rep = new Replicator())
            {
                ICloudServicesConnection connection = rep.CloudServicesConnection;

                if(connection != null)
                {
                    TornenorPublishServer publisherServer = null;
                    // A ReplicatorException from the lookup is swallowed and leaves
                    // publisherServer null, so the rest of the run is skipped.
                    try
                    {
                        publisherServer = (TornenorPublishServer)rep.PublishServers.GetPublishServerByID(TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID);
                    }
                    catch(ML.ReplicatorException)
                    {
                    }

                    if(publisherServer != null)
                    {
                        // Without a connection string, the connection keeps whatever settings it
                        // already had.
                        if (!string.IsNullOrEmpty(publisherServer.ConnectionString))
                        {
                            connection.InitializeFromConnectionString(publisherServer.ConnectionString);
                        }

                        using (EntityRepository entityRepo = new EntityRepository(rep, rep.ReplicatorConnection.ReplicatorConfigDatabase))
                        {
                            // An empty Guid means no class id was found for the family type, so no
                            // families are looked up.
                            System.Guid reproductionMapFamilyClassId = entityRepo.GetClassId(typeof(Brabefen.Replicator.Entities.ReplicationMaps.ReplicationMapFamily).AssemblyQualifiedName);

                            if (reproductionMapFamilyClassId != System.Guid.Empty)
                            {
                                // Families are children of the Tornenor publish server, keyed by
                                // its id as a string. The foreach casts every returned entity to
                                // ReplicationMapFamily.
                                List<IEntity> RepMapFamiles = entityRepo.GetEntitiesByParentIdAndClassId(TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID.ToString(), reproductionMapFamilyClassId);
                                foreach (Brabefen.Replicator.Entities.ReplicationMaps.ReplicationMapFamily rmf in RepMapFamiles)
                                {
                                    // The fetch is capped at MaxEventCountToFetchFromMCS events
                                    // per family on each run.
                                    List<EventEntity> events = connection.FetchEvents(rmf.id, rep.Settings.GeneralSettings.MaxEventCountToFetchFromMCS);
                                    if(events != null && events.Count > 0)
                                    {
                                        foreach(EventEntity @event in events)
                                        {
                                            IConnection conn2 = (IConnection)connection;
                                            // The map is resolved separately for each event, from
                                            // the event's ParentRepositoryId within the current
                                            // family.
                                            Brabefen.Replicator.Entities.ReplicationMaps.ReplicationMap map = connection.FetchMapEntityByRepositoryId(@event.ParentRepositoryId, rmf.id, false);
                                            Lorvevex.Replicator.ReplicationMaps.ReplicationMap rmap = new Lorvevex.Replicator.ReplicationMaps.ReplicationMap(map);
                                            // The map's first location is the anchor. Events whose
                                            // map has no locations are passed over without being
                                            // added.
                                            ILocation anchorLocation = map.Locations != null && map.Locations.Count > 0 ? map.Locations[0] : null;

                                            if (anchorLocation != null)
                                            {
                                                rmap.AnchorRepositoryId = anchorLocation.RepositoryId;
                                                // ContainsEvent filters on group id and type id, so
                                                // only events the map subscribes to are added.
                                                if (rmap != null && rmap.ContainsEvent(@event.EventGroupId, @event.EventTypeId))
                                                {
                                                    // The family's classification internal id is passed
                                                    // as the last argument.
                                                    conn2.AddEvent(rmap, @event.OldEntity, @event.OldEntity, @event.EventGroupId, @event.EventTypeId, string.Empty, false, string.Empty, rmf.Classification.InternalId);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }                
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Fetch Events From MCS Work Item", "End");
                GeneralSettings.ClearThreadContextId();
            }
        }
    }
}
