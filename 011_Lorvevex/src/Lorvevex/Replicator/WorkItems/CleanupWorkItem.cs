/*
 * Runs periodic maintenance over the publish servers. For each enabled, valid server it refreshes
 * directory sizes, clears the dynamic cache, cleans up packages and then purges replicated events.
 * A new Replicator is created for each run and disposed at the end, and any error while disposing
 * is ignored. A failure on one server is logged and the loop moves on to the next server. A
 * failure outside that inner block, such as while enumerating the servers, is logged as a warning
 * and ends the loop.
 */
using System;

using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.WorkItems
{
    internal class CleanupWorkItem : WorkItem
    {
        #region Constructors (2) 

        /// <summary>
        /// Reads the window size from the replicator's general settings. The WorkList constructor
        /// does not set it, so CleanUpSize stays 0 there unless it is assigned later.
        /// </summary>
        public CleanupWorkItem()
        {
            this.CleanUpSize = this.Replicator.Settings.GeneralSettings.ClearWindowSize;
        }

        public CleanupWorkItem(WorkList ParentWorkList)
            : base(ParentWorkList) { }

        #endregion Constructors 

        #region Properties (1) 

        public int CleanUpSize { get; set; }
        #endregion Properties 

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
            try
            {
                foreach (PublishServer objPublishServer in objReplicator.PublishServers)
                {
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.PushThreadContextId(objPublishServer.ID.ToString());
                        GeneralSettings.TraceExecution("Publish Server", "Start", objPublishServer.Name);
                    }
 
                    if (objPublishServer.Enabled && objPublishServer.IsValid)
                    {
                        // Cleared before any cleanup step runs, so it is reset even when a later
                        // step throws.
                        objPublishServer.ManualStatusPageRefresh = false;
                        
                        try
                        {
                            objPublishServer.UpdateDirectorySizes();
                            objPublishServer.CleanupDynamicCache();
                            // Validity is checked again after the size update and cache cleanup.
                            // CleanUp and PurgeReplicatedEvents run only if the server is still
                            // valid at that point.
                            if (objPublishServer.IsValid)
                            {
                                // The cancelled-package threshold comes from the Replicator
                                // created in Process, not from the one the constructor read
                                // CleanUpSize from.
                                Int16 nCancelledPackageCount
                                    = objReplicator.Settings.GeneralSettings.CleanCancelledPackagesThreshold;
                                objPublishServer.CleanUp(nCancelledPackageCount, CleanUpSize);
                                objPublishServer.PurgeReplicatedEvents();
                            }
                        }
                        catch (Exception exception)
                        {
                            ReplicatorException.LogException(exception,
                                                             "Replication Service",
                                                             ResourceText.GetString(
                                                                 "ERR_PERFORMING_WEB_APP_CLEAN_UP"));
                        }
                        // Collection is forced after each enabled, valid server, whether or not
                        // its cleanup threw.
                        GC.Collect();
                    }

                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("Publish Server", "End", objPublishServer.Name);
                        GeneralSettings.PopThreadContextId();
                    }
                }
            }
            catch (Exception exception)
            {
                ReplicatorException.LogWarningException(exception);
            }

            try
            {
                // Errors while disposing are swallowed so the closing trace still runs.
                if (objReplicator != null)
                {
                    objReplicator.Dispose();
                    objReplicator = null;
                }
            }
            catch { }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Work Item", "End");
                GeneralSettings.ClearThreadContextId();
            }
        } 

        #endregion Methods 
    }
}
