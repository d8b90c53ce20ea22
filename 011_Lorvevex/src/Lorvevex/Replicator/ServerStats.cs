using System;
using Lorvevex.Replicator.Utilities.Databases;
using System.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.PerformanceCounters;
using Lorvevex.Replicator.Data;
using Brabefen.Replicator;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Statistics for one server, read from the stats dataset plus per-hour throughput rates
    /// derived from the current and hourly performance counters at construction time.
    /// </summary>
    public class ServerStats : DatabaseBaseObject
    {
        private ServerStatsDS _dsServerStats;
        private DataRow _rowStats;
        private int _ServerID = 0;
        private long _TotalEventsProcessedInboundHR = 0;
        private long _TotalPackageSizeProcessedInboundHR = 0;
        private long _TotalPackagesProcessedInboundHR = 0;
        private long _TotalTransferredSizeProcessedInboundHR = 0;
        private long _TotalEventsProcessedOutboundHR = 0;
        private long _TotalPackageSizeProcessedOutboundHR = 0;
        private long _TotalPackagesProcessedOutboundHR = 0;
        private long _TotalTransferredSizeProcessedOutboundHR = 0;

        private PerformanceCounter _PerfCurrent = null;
        private PerformanceCounter _PerfHourly = null;
        private PerformanceCounter _PerfDaily = null;
        private PerformanceCounter _PerfCustom = null;

        private Guid _VirtualServerID = Guid.Empty;

        public ServerStats(BaseObject ParentObject, DatabaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
            using (ServerStatsDAL dal = new ServerStatsDAL(ParentCollection.Replicator, ParentCollection.ReplicatorDatabase))
            {
                Server s = (Server)ParentObject;

                this._ServerID = s.ServerID;
                this._VirtualServerID = s.PublishServerID;

                // The stats dataset is loaded before the counters so that a failure in the counter
                // block below still leaves a row to read at the end of the constructor.
                this._dsServerStats = dal.GetServerStats(s.PublishServerID, s.ServerID);

                // APOLLO use this to get the latest performance stats from
                // the performance counter database table and calculate the
                // hourly stats
                try
                {
                    this._PerfCurrent = new PerformanceCounter(this._ServerID, this._VirtualServerID, PerformanceCounterTypes.Current);
                    this._PerfHourly = new PerformanceCounter(this._ServerID, this._VirtualServerID, PerformanceCounterTypes.Hourly);
                    this._PerfDaily = new PerformanceCounter(this._ServerID, this._VirtualServerID, PerformanceCounterTypes.Daily);
                    this._PerfCustom = new PerformanceCounter(this._ServerID, this._VirtualServerID, PerformanceCounterTypes.Custom);

                    // Runs only after all four counters are built; if any constructor throws, the
                    // per-hour fields stay at zero and the counter properties may return null.
                    this.calcPerformanceCounterStats();
                }
                catch
                {
                    // do nothing if this is an older DB and we don't have the performance functions to execute
                }
            }
            // Assumes the stats query returns at least one row; an empty result throws here, after
            // the data access object has already been disposed.
            this._rowStats = this._dsServerStats.Tables[0].Rows[0];
        }

        #region Properties
        internal ServerStatsDS.ServerStatsRow Row
        {
            get { return (ServerStatsDS.ServerStatsRow)this._rowStats; }
        }

        public string Name
        {
            get { return Row.Name; }
        }
        public Guid VirtualServerID
        {
            get { return Row.VirtualServerID; }
        }
        /// <summary>
        /// Current server counts, as opposed to the totals below, come straight from the stats row.
        /// </summary>
        public int InBoundCurrentServerCount
        {
            get { return Row.InBoundCurrentServerCount; }
        }

        public int OutBoundCurrentServerCount
        {
            get { return Row.OutBoundCurrentServerCount; }
        }
        public int InBoundServerCount
        {
            get { return Row.InBoundServerCount; }
        }

        public int OutBoundServerCount
        {
            get { return Row.OutBoundServerCount; }
        }
        public bool EnableOutbound
        {
            get { return Row.EnableOutbound; }
        }
        public bool EnableInbound
        {
            get { return Row.EnableInbound; }
        }
        /// <summary>
        /// Returns the same column as LastPackageProcessingTime.
        /// </summary>
        public DateTime LastProcessTime
        {
            get { return Row.LastPackageProcessingTime; }
        }
        public DateTime LastPackageProcessingTime
        {
            get { return Row.LastPackageProcessingTime; }
        }

        public int OutBoundDepth
        {
            get { return Row.OutBoundDepth; }
        }
        /// <summary>
        /// Reports the larger of the stored inbound depth and the longest BITS time remaining on
        /// any item this server is transferring on the first utility engine. For example, a stored
        /// depth of 3 and an item with 40 remaining gives 40.
        /// </summary>
        public int InBoundDepth
        {
            get
            {
                int i = Row.InBoundDepth;

                ReplicationEngine re = null;
                foreach (ReplicationEngine r in this.Replicator.ReplicationEngines)
                {
                    // Only the first engine flagged as a utility engine is consulted; if none
                    // exists, the stored depth is returned unchanged.
                    if (r.UtilityEngine == true)
                    {
                        re = r;
                        break;
                    }
                }
                if (re != null)
                {
                    foreach (ReplicationQueueItem rqi in re.TransferingQueueItems)
                    {
                        if (rqi.ServerID == this._ServerID && rqi.BITSTimeRemaining > i)
                            i = rqi.BITSTimeRemaining;
                    }
                }

                return i;
            }
        }

        /// <summary>
        /// Averages are read as stored; nothing is recalculated here.
        /// </summary>
        public float OutBoundAverageProcessingTime
        {
            get { return Row.OutBoundAverageProcessingTime; }
        }
        public float InBoundAverageProcessingTime
        {
            get { return Row.InBoundAverageProcessingTime; }
        }

        /// <summary>
        /// Both size properties return fixed strings, not values from the row.
        /// </summary>
        public string OutBoundSize
        {
            get { return "1.1mb"; }
        }
        public string InBoundSize
        {
            get { return "121mb"; }
        }

        public int ConflictCount
        {
            get { return Row.ConflictCount; }
        }

        #endregion




        #region performance counter properties
        /// <summary>
        /// Each rate is the growth of a counter since the hourly snapshot, scaled to one hour. If
        /// any read fails, the remaining fields keep their earlier values, zero by default.
        /// </summary>
        private void calcPerformanceCounterStats()
        {
            try
            {
                this._TotalPackagesProcessedInboundHR = CalcStatPerHour(this.PerformanceCounterCurrent.TotalPackagesProcessedInbound - this.PerformanceCounterHourly.TotalPackagesProcessedInbound);
                this._TotalEventsProcessedInboundHR = CalcStatPerHour(this.PerformanceCounterCurrent.TotalItemsProcessedInbound - this.PerformanceCounterHourly.TotalItemsProcessedInbound);
                this._TotalPackageSizeProcessedInboundHR = CalcStatPerHour(this.PerformanceCounterCurrent.TotalPackageSizeProcessedInbound - this.PerformanceCounterHourly.TotalPackageSizeProcessedInbound);
                this._TotalTransferredSizeProcessedInboundHR = CalcStatPerHour(this.PerformanceCounterCurrent.TotalTransferredSizeProcessedInbound - this.PerformanceCounterHourly.TotalTransferredSizeProcessedInbound);

                this._TotalPackagesProcessedOutboundHR = CalcStatPerHour(this.PerformanceCounterCurrent.TotalPackagesProcessedOutbound - this.PerformanceCounterHourly.TotalPackagesProcessedOutbound);
                this._TotalEventsProcessedOutboundHR = CalcStatPerHour(this.PerformanceCounterCurrent.TotalItemsProcessedOutbound - this.PerformanceCounterHourly.TotalItemsProcessedOutbound);
                this._TotalPackageSizeProcessedOutboundHR = CalcStatPerHour(this.PerformanceCounterCurrent.TotalPackageSizeProcessedOutbound - this.PerformanceCounterHourly.TotalPackageSizeProcessedOutbound);
                this._TotalTransferredSizeProcessedOutboundHR = CalcStatPerHour(this.PerformanceCounterCurrent.TotalTransferredSizeProcessedOutbound - this.PerformanceCounterHourly.TotalTransferredSizeProcessedOutbound);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Get statistics for average number of packages transfered inbound per hour.
        /// </summary>
        public long TotalPackagesInboundHR
        {
            get { return this._TotalPackagesProcessedInboundHR; }
        }

        /// <summary>
        /// Get statistics for average number of events transfered inbound per hour.
        /// </summary>
        public long TotalEventsInboundHR
        {
            get { return this._TotalEventsProcessedInboundHR; }
        }

        /// <summary>
        /// Get statistics for total approximate package size transfered inbound per hour.
        /// </summary>
        public long TotalPackagesSizeInboundHR
        {
            get { return this._TotalPackageSizeProcessedInboundHR; }
        }

        /// <summary>
        /// Total amount of transfered data for all packages inbound.
        /// </summary>
        public Double LifeTimeTotalTransferredSizeProcessedInboundAsMB
        {
            // Converts bytes to MB using 1048576 bytes per MB; 2097152 bytes gives 2.0. This
            // throws if the current counter was never created.
            get { return this.PerformanceCounterCurrent.TotalTransferredSizeProcessedInbound / 1048576.0; }
        }

        /// <summary>
        /// Get statistics for total amount of data transfered inbound per hour.
        /// </summary>
        public long TotalTransferredSizeProcessedInboundHR
        {
            get { return this._TotalTransferredSizeProcessedInboundHR; }
        }


        /// <summary>
        /// Get statistics for average number of packages transfered outbound per hour.
        /// </summary>
        public long TotalPackagesOutboundHR
        {
            get { return this._TotalPackagesProcessedOutboundHR; }
        }

        /// <summary>
        /// Get statistics for average number of events transfered outbound per hour; 
        /// </summary>
        public long TotalEventsOutboundHR
        {
            get { return this._TotalEventsProcessedOutboundHR; }
        }

        /// <summary>
        /// Get statistics for approximate total package size transfered outbound per hour.
        /// </summary>
        public long TotalPackagesSizeOutboundHR
        {
            get { return this._TotalPackageSizeProcessedOutboundHR; }
        }

        /// <summary>
        /// Total lifetime amount of data transfered for all packages outbound, as MB.
        /// </summary>
        public Double LifeTimeTotalTransferredSizeProcessedOutboundAsMB
        {
            get { return this.PerformanceCounterCurrent.TotalTransferredSizeProcessedOutbound / 1048576.0; }
        }

        /// <summary>
        /// Get statistics for approximate total transferred data outbound per hour.
        /// </summary>
        public long TotalTransferredSizeProcessedOutboundHR
        {
            get { return this._TotalTransferredSizeProcessedOutboundHR; }
        }

        /// <summary>
        /// Get the current Performance Counter object that's available on the server object.
        /// </summary>
        public PerformanceCounter PerformanceCounterCurrent
        {
            get { return this._PerfCurrent; }
        }

        /// <summary>
        /// Get the hourly Performance Counter object that's available on the server object.
        /// </summary>
        public PerformanceCounter PerformanceCounterHourly
        {
            get { return this._PerfHourly; }
        }

        /// <summary>
        /// Get the daily Performance Counter object that's available on the server object.
        /// </summary>
        public PerformanceCounter PerformanceCounterDaily
        {
            get { return this._PerfDaily; }
        }

        /// <summary>
        /// Get the custom Performance Counter object that's available on the server object.
        /// </summary>
        public PerformanceCounter PerformanceCounterCustom
        {
            get { return this._PerfCustom; }
        }

        /// <summary>
        /// Ratio of one hour to the time elapsed since the hourly snapshot was written. Thirty
        /// minutes gives 2.0 and two hours gives 0.5. Any exception yields 0, so every rate comes
        /// out as 0.
        /// </summary>
        private double currentTimeMultiplier()
        {
            double timeMult = 0;

            try
            {
                TimeSpan diff = DateTime.UtcNow.Subtract(this.PerformanceCounterHourly.LastModifiedDate);
                // A snapshot stamped at the current instant makes the elapsed time zero, and
                // double division then gives infinity rather than throwing. A future stamp gives a
                // negative multiplier.
                timeMult = ((double)TimeSpan.TicksPerHour) / diff.Ticks;
            }
            catch
            {
            }

            return timeMult;
        }

        /// <summary>
        /// Calculates a Point-In-Time statistic and scales it to a Per Hour statistic.
        /// </summary>
        /// <param name="currentStat">The latest collected performance counter stat.</param>
        /// <returns>Scaled performance stat based upon hours since Hourly Performance Counter statistics were last collected.</returns>
        private long CalcStatPerHour(long currentStat)
        {
            long resultStat = 0;

            try
            {
                // Casting infinity or NaN to long does not throw in unchecked code, so a zero
                // elapsed time passes through this try block without being caught.
                resultStat = (long)(currentStat * this.currentTimeMultiplier());
            }
            catch
            {
            }

            return resultStat;
        }
        #endregion



    }
}
