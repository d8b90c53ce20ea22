/*
 * Runs inbound replication for one queued item. It loads a Replicator, refreshes supported web
 * parts and stops early when no replicator events are loaded. Otherwise it finds the publish
 * server by WebAppId, reloads its map families and maps, picks the target server by ServerId and
 * calls ReplicateInbound for the item's map family. A publish server or server that cannot be
 * found ends the item without replicating. A numbered server with no transports is reported
 * through ReplicatorException.ThrowException. Past the early return, the using block disposes the
 * replicator on every path.
 */
using System;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.WorkItems
{
    internal class InboundWorkItem : WorkItem
    {
        #region Constructors (1) 

        public InboundWorkItem(WorkList ParentWorkList)
            : base(ParentWorkList) { }

        #endregion Constructors 

        #region Methods (1) 

        // Public Methods (1) 

        public override void Process()
        {
            base.Process();

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.ClearThreadContextId();
                GeneralSettings.TraceExecution("Work Item", "Start");
            }

            Lorvevex.Replicator.Replicator objReplicator = new Lorvevex.Replicator.Replicator();
            // Refreshed on every run, including runs that then stop for lack of events.
            objReplicator.SupportedWebParts.Refresh();

            // With no events loaded the item ends before the using block, so the replicator is
            // disposed on this path before returning.
            if (objReplicator.ReplicatorEventsList.Count == 0)
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Work Item", "No events loaded");
                }
                objReplicator.Dispose();
                return;
            }

            using (objReplicator)
            {
                PublishServer objPublishServer = null;
                // A ReplicatorException from the lookup is swallowed, which leaves
                // objPublishServer null so nothing more is done.
                try
                {
                    objPublishServer = objReplicator.PublishServers.GetPublishServerByID(this.WebAppId);
                }
                catch (Brabefen.Replicator.ReplicatorException)
                { ;  }

                if (objPublishServer != null)
                {
                    objPublishServer.AllReplicationMapFamilies.Refresh();
                    objPublishServer.AllReplicationMaps.Refresh();

                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.SetWAContext(objPublishServer.Name);
                        GeneralSettings.PushThreadContextId(objPublishServer.ID.ToString());
                        GeneralSettings.TraceExecution("Start Publish Server", objPublishServer.Name, objPublishServer.Enabled.ToString());
                    }

                    if (objPublishServer.Enabled && objPublishServer.IsValid)
                    {
                        // if ServerId == 0 then need to replicate to Adaptive Server 
                        Server objServer = null;
                        if (ServerId == 0)
                        {
                            // The adaptive-server path skips the transport refresh and check that
                            // numbered servers go through.
                            objServer = objPublishServer.Servers.AdaptiveServer;
                        }
                        else
                        {
                            try
                            {
                                objServer = objPublishServer.Servers[ServerId];
                            }
                            catch (System.Collections.Generic.KeyNotFoundException)
                            { /*server might not be there if web app was cleared after the package was queued */ }

                            if (objServer != null)
                            {
                                objServer.Transports.Refresh();

                                // A numbered server with no transports after the refresh is
                                // reported, with the CONNECTION_MISSING_TRANSPORT text naming the
                                // server, through ReplicatorException.ThrowException.
                                if (objServer.Transports.Count == 0)
                                {
                                    Brabefen.Replicator.ReplicatorException.ThrowException(ResourceText.GetString("CONNECTION_MISSING_TRANSPORT", objServer.Name), false);
                                }
                            }
                        }

                        // objServer stays null when the keyed lookup threw KeyNotFoundException,
                        // and then no replication runs.
                        if (objServer != null)
                        {
                            objServer.RunningEngine = this.Engine.Name;
                            // Passes the item itself, its map family, true and DateTime.MinValue.
                            // TransferWorkItem calls the same method with Guid.Empty and false
                            // instead.
                            objServer.ReplicateInbound(this, this.ReplicationMapFamilyId, true, DateTime.MinValue);
                        }

                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("End Publish Server", objPublishServer.Name, objPublishServer.Enabled.ToString());
                            GeneralSettings.PopThreadContextId();

                            GeneralSettings.SetWAContext(string.Empty);
                        }
                    }
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Work Item", "End");
                GeneralSettings.ClearThreadContextId();
            }
        }

        #endregion Methods 
    }
}
