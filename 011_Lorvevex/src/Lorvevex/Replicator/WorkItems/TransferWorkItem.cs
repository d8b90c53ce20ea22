/*
 * Moves packages on each enabled, valid publish server that passes the engine's disk-space check.
 * It then runs inbound replication for every numbered server on it that is not paused. One
 * Replicator serves the whole run, and the using block disposes it. No exceptions are caught here,
 * so a failure on any server stops the remaining ones and reaches the caller.
 */
using System;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.WorkItems
{
    internal class TransferWorkItem : WorkItem
    {
        #region Constructors (2) 

        public TransferWorkItem() { }
        public TransferWorkItem(WorkList ParentWorkList)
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
            using (objReplicator)
            {
                foreach (PublishServer objPublishServer in objReplicator.PublishServers)
                {
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.SetWAContext(objPublishServer.Name);
                        GeneralSettings.PushThreadContextId(objPublishServer.ID.ToString());
                        GeneralSettings.TraceExecution("Start Publish Server", objPublishServer.Name, objPublishServer.Enabled.ToString());
                    }

                    // Because the conditions are evaluated left to right with short-circuiting,
                    // the disk-space check runs only for enabled, valid servers.
                    if (objPublishServer.Enabled
                        && objPublishServer.IsValid
                        && ReplicationEngine.checkDiskSpaceForAPublishserver(objReplicator, objPublishServer, false))
                    {
                        // The packages made in the content databases move on to the configuration database (MovePackagesInterval).
                        objPublishServer.MovePackages();

                        foreach (Server objServer in objPublishServer.Servers)
                        {
                            // do not transfer to adaptive servers - they are only exports
                            if (objServer.ServerID == 0)
                                continue;

                            //if the server is paused then do no do any work for it
                            if (objServer.IsPaused)
                                continue;

                            // The engine name comes from ReplicationEngine.CurrentEngine rather
                            // than from this item. ReplicateInbound gets Guid.Empty as the map
                            // family and false, unlike the per-item call in InboundWorkItem.
                            objServer.RunningEngine = ReplicationEngine.CurrentEngine.Name;
                            objServer.ReplicateInbound(this, Guid.Empty, false, DateTime.MinValue);
                        }
                    }

                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("End Publish Server", objPublishServer.Name, objPublishServer.Enabled.ToString());
                        GeneralSettings.PopThreadContextId();
                        GeneralSettings.SetWAContext(string.Empty);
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
