/*
 * Applies pending connection updates to every enabled, valid publish server, using the general
 * setting that says whether to run them multithreaded. An error from one server is logged and the
 * loop continues. Errors outside that block, such as while enumerating servers, end the loop and
 * are logged under the same ProcessConnectionUpdates label. The using block disposes the
 * replicator afterwards.
 */
using System;
using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.WorkItems
{
    internal class UpdatePackageConnectionsWorkItem : WorkItem
    {
        #region Constructors (2) 

        public UpdatePackageConnectionsWorkItem() { }

        public UpdatePackageConnectionsWorkItem(WorkList ParentWorkList)
            : base(ParentWorkList) { }

        #endregion Constructors 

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
                try
                {
                    foreach (PublishServer objPublishServer in objReplicator.PublishServers)
                    {
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.SetWAContext(objPublishServer.Name);
                            GeneralSettings.PushThreadContextId(objPublishServer.ID.ToString());
                            GeneralSettings.TraceExecution("Start Publish Server", objPublishServer.Name, objPublishServer.Enabled.ToString());
                        }

                        if (objPublishServer.Enabled)
                        {
                            if (objPublishServer.IsValid == false)
                                continue;

                            try
                            {
                                // The multithreaded flag is read from objReplicator's general
                                // settings for each server in turn.
                                objPublishServer.processConnectionUpdates(objReplicator.Settings.GeneralSettings.RunConnectionUpdatesMultithreaded);
                            }
                            catch (Exception exception)
                            {
                                ReplicatorException.LogException(exception, "ProcessConnectionUpdates");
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
                catch (Exception exception)
                {
                    // Reached only by errors outside the per-server try, and ends the loop for the
                    // remaining servers.
                    ReplicatorException.LogException(exception, "ProcessConnectionUpdates");
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Work Item", "End");
                GeneralSettings.ClearThreadContextId();
            }
        }
    }
}
