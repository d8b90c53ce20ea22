/*
 * Runs outbound replication for one queued item and records in WorkPerformed whether any work was
 * done. Process loads a Replicator, refreshes supported web parts and returns early when no events
 * are loaded. Otherwise it looks up the publish server by WebAppId, swallowing a
 * ReplicatorException so that an unknown server ends the item without replicating.
 * procesessPublishServer then reloads map families and maps, finds the server by ServerId, checks
 * its transports and calls ReplicateOutbound. The using block disposes the replicator after the
 * lookup and processing.
 */
using System;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.WorkItems
{
    internal class OutboundWorkItem : WorkItem
    {
        #region Constructors (1) 

        public OutboundWorkItem(WorkList ParentWorkList)
            : base(ParentWorkList) { }

        #endregion Constructors 

        #region Methods (3) 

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
            objReplicator.SupportedWebParts.Refresh();

            // Returning before the using block requires disposing the replicator on this path.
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
                try
                {
                    objPublishServer = objReplicator.PublishServers.GetPublishServerByID(this.WebAppId);
                }
                catch (Brabefen.Replicator.ReplicatorException)
                {; }
                // The helper runs inside the using block, so the publish server is still backed by
                // a live replicator.
                if (objPublishServer != null)
                    procesessPublishServer(objPublishServer);
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Work Item", "End");
                GeneralSettings.ClearThreadContextId();
            }
        }

        // Private Methods (2) 

        private void procesessPublishServer(PublishServer publishServer)
        {
            // Brackets the whole method with web-application and thread-context tracing when
            // tracing is on.
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.SetWAContext(publishServer.Name);
                GeneralSettings.PushThreadContextId(publishServer.ID.ToString());
                GeneralSettings.TraceExecution("Start Publish Server", publishServer.Name, publishServer.Enabled.ToString());
            }

            // WorkPerformed is assigned only inside this branch, so a disabled or invalid publish
            // server leaves it unchanged.
            if (publishServer.Enabled && publishServer.IsValid)
            {
                publishServer.AllReplicationMapFamilies.Refresh();
                publishServer.AllReplicationMaps.Refresh();

                Server objServer = null;
                try
                {
                    objServer = publishServer.Servers[this.ServerId];
                }
                catch (System.Collections.Generic.KeyNotFoundException)
                { /*server might not be there if web app was cleared after the package was queued */ }

                // Starts as true, so a server missing from the collection still counts as work
                // performed. ReplicateOutbound overwrites it through its out parameter.
                bool bWorkPerformed = true;
                if (objServer != null)
                {
                    objServer.RunningEngine = this.Engine.Name;
                    objServer.Transports.Refresh();
                    // Zero transports after the refresh is reported, with
                    // CONNECTION_MISSING_TRANSPORT naming the server, through
                    // ReplicatorException.ThrowException.
                    if (objServer.Transports.Count == 0)
                    {
                        Brabefen.Replicator.ReplicatorException.ThrowException(ResourceText.GetString("CONNECTION_MISSING_TRANSPORT", objServer.Name), false);
                    }
                    objServer.ReplicateOutbound(this, this.ReplicationMapFamilyId, DateTime.MinValue, out bWorkPerformed);
                }
                this.WorkPerformed = bWorkPerformed;
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("End Publish Server", publishServer.Name, publishServer.Enabled.ToString());
                GeneralSettings.PopThreadContextId();

                GeneralSettings.SetWAContext(string.Empty);
            }
        }

        private void processServer(Server server, DateTime QueueItemCreatedDateThreshold)
        {
        }

        #endregion Methods 
    }
}
