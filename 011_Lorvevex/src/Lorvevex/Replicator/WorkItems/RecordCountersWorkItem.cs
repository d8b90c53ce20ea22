/*
 * Records hourly and daily performance counter snapshots for every server of each enabled, valid
 * publish server. A Replicator is created first. If construction fails, the error is logged and
 * the run goes on with a null replicator. The server loop then throws, and that error is logged
 * too. A failed snapshot for one server is swallowed so the other servers still get theirs. The
 * replicator is disposed at the end, and any error while disposing is ignored.
 */
using System;
using Lorvevex.Replicator.PerformanceCounters;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.WorkItems
{
    internal class RecordCountersWorkItem : WorkItem
    {
        #region Constructors (2) 

        public RecordCountersWorkItem() { }
        public RecordCountersWorkItem(WorkList ParentWorkList)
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

            // Both start times are locals reset to DateTime.MinValue on each call. The elapsed
            // spans computed below are therefore far beyond one hour and one day, so both snapshot
            // flags end up true on every run.
            var HourlyStart = DateTime.MinValue;
            var DailyStart = DateTime.MinValue;
            Lorvevex.Replicator.Replicator objReplicator = null;

            try
            {
                objReplicator = new Lorvevex.Replicator.Replicator();
            }
            catch (Exception exception)
            {
                ReplicatorException.LogErrorException(exception);
            }

            try
            {
                var takeHourlySnapshot      = false;
                var takeDailySnapshot       = false;
                // Set to true and never changed, so the elapsed-time block below always runs.
                var canTakeTimebasedSnaps   = true;
                
                if (canTakeTimebasedSnaps)
                {
                    // Elapsed time is measured in UTC against the start values set above.
                    var dtLastHourlySnap        = DateTime.UtcNow - HourlyStart;
                    var dtLastDailySnap         = DateTime.UtcNow - DailyStart;

                    // Higher res counters
                    if (dtLastHourlySnap    >= new TimeSpan(1, 0, 0)) takeHourlySnapshot = true;
                    if (dtLastDailySnap     >= new TimeSpan(1, 0, 0, 0)) takeDailySnapshot = true;
                }

                if (takeHourlySnapshot || takeDailySnapshot)
                {
                    foreach (PublishServer publishServer in objReplicator.PublishServers)
                    {
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.PushThreadContextId(publishServer.ID.ToString());
                            GeneralSettings.TraceExecution("Start Publish Server", publishServer.Name, publishServer.Enabled.ToString());
                        }

                        if (publishServer.Enabled && publishServer.IsValid)
                        {
                            foreach (Server server in publishServer.Servers)
                            {
                                // A failed hourly snapshot is ignored and does not stop the daily
                                // snapshot for the same server.
                                if (takeHourlySnapshot)
                                {
                                    try
                                    {
                                        // Each snapshot is keyed by the server's ServerID and the
                                        // publish server's ID, and is taken through that publish
                                        // server's Replicator.
                                        HourlyStart = PerformanceCounter.CreatePerformanceCounterSnapshot(publishServer.Replicator, server.ServerID, publishServer.ID, PerformanceCounterTypes.Hourly);
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (takeDailySnapshot)
                                {
                                    try
                                    {
                                        DailyStart = PerformanceCounter.CreatePerformanceCounterSnapshot(publishServer.Replicator, server.ServerID, publishServer.ID, PerformanceCounterTypes.Daily);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }

                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("End Publish Server", publishServer.Name, publishServer.Enabled.ToString());
                            GeneralSettings.PopThreadContextId();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                ReplicatorException.LogErrorException(exception);
            }

            try
            {
                // objReplicator is null here when construction failed above, and the dispose is
                // skipped.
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
