using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Brabefen.Diagnostics;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.KPI;
using Brabefen.Replicator.Utilities;
using Brabefen.Replicator.WorkItems;
using Lorvevex.Common;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.WorkItems;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// A replication engine: the replicator service of one machine, registered by name in the
    /// config database. <see cref="Process"/> starts the engine, then until shutdown takes work
    /// items from its work list and runs them on a pool of worker threads, while its scheduled jobs
    /// (engine ping, work item pings, transfers, counters, KPI processing and, on the utility
    /// engine, the farm-wide jobs) run on threads of their own.
    /// </summary>
    public class ReplicationEngine : DatabaseBaseObject
    {
        /// <summary>
        /// The state of an engine as stored with its registration. Running is an engine
        /// registered to run; Started one whose service is processing; Stopped one whose service
        /// has ended processing.
        /// </summary>
        public enum EngineState
        {
            Stopped = 0,
            Running = 1,
            Started = 2
        }

        /// <summary>
        /// The state of the farm as the engines record it in the config database.
        /// </summary>
        public enum FarmState
        {
            Ready = 0
        }

        #region Fields

        private static readonly object _currentEngineLock = new object();
        private static ReplicationEngine _currentEngine;

        private string _name = string.Empty;
        private EngineState _state = EngineState.Running;
        private bool _utilityEngine;
        private WorkItemsCollection _workItems;
        private TransportJobCollection _transportJobs;
        private TransferingQueueItems _transferingQueueItems;

        #endregion Fields

        #region Constructors

        private ReplicationEngine(Replicator Replicator, string EngineName)
        {
            this.Replicator = Replicator;
            this._name = EngineName;
        }

        private ReplicationEngine(ReplicationEngineCollection ParentCollection, ReplicationEnginesDS.ReplicationEnginesRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
            if (Row != null)
            {
                this._name = Row.EngineName;
                this._state = (EngineState)Row.EngineState;
                this._utilityEngine = !Row.IsUtilityEngineNull() && Row.UtilityEngine;
            }
        }

        internal static ReplicationEngine Create(Replicator Replicator, string EngineName)
        {
            return new ReplicationEngine(Replicator, EngineName);
        }

        internal static ReplicationEngine Create(Replicator Replicator, ReplicationEngineCollection ParentCollection, ReplicationEnginesDS.ReplicationEnginesRow Row, bool bNewDSRow)
        {
            ReplicationEngine engine = new ReplicationEngine(ParentCollection, Row, bNewDSRow);
            engine.Replicator = Replicator;
            return engine;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The engine of this machine, registered in the config database on first use when it is
        /// not yet. Throws when the config database cannot be reached.
        /// </summary>
        public static ReplicationEngine CurrentEngine
        {
            get
            {
                lock (_currentEngineLock)
                {
                    if (_currentEngine == null)
                    {
                        Replicator replicator = new Replicator();
                        string engineName = Environment.MachineName;
                        ReplicationEngine engine = replicator.ReplicationEngines[engineName];
                        if (engine == null)
                        {
                            replicator.ReplicationEngines.RegisterEngine(engineName, pingTolerance(replicator), EngineState.Running);
                            engine = replicator.ReplicationEngines[engineName];
                        }
                        _currentEngine = engine;
                    }
                    return _currentEngine;
                }
            }
        }

        public string Name
        {
            get { return this._name; }
        }

        public EngineState State
        {
            get { return this._state; }
        }

        /// <summary>
        /// True for the engine the config database chose to run the farm-wide jobs.
        /// </summary>
        public bool UtilityEngine
        {
            get { return this._utilityEngine; }
        }

        /// <summary>
        /// The work items the engine has taken from the work list.
        /// </summary>
        public WorkItemsCollection WorkItems
        {
            get
            {
                if (this._workItems == null)
                {
                    this._workItems = new WorkItemsCollection(this, this.configDatabase, this);
                }
                return this._workItems;
            }
        }

        /// <summary>
        /// The transfers (transport jobs) of the engine.
        /// </summary>
        public TransportJobCollection TransportJobs
        {
            get
            {
                if (this._transportJobs == null)
                {
                    this._transportJobs = new TransportJobCollection(this.Replicator, this.configDatabase, this);
                }
                return this._transportJobs;
            }
        }

        /// <summary>
        /// The queue items the engine is transferring.
        /// </summary>
        internal TransferingQueueItems TransferingQueueItems
        {
            get
            {
                if (this._transferingQueueItems == null)
                {
                    this._transferingQueueItems = new TransferingQueueItems(this.Replicator, this.configDatabase, this, this._name);
                }
                return this._transferingQueueItems;
            }
        }

        private ReplicatorDatabase configDatabase
        {
            get { return this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Creates or upgrades the config database, then each web application's replicator
        /// databases, running the upgrade step due for the version installed before.
        /// </summary>
        /// <param name="Replicator">The replicator whose databases are upgraded.</param>
        /// <param name="Engine">The engine upgrading, or null outside the service.</param>
        /// <param name="UpgradeHooks">Whether to extend the content databases with the hooks.</param>
        /// <param name="ForceUpgradeHooks">Whether to extend them even when already extended.</param>
        public static void UpgradeDatabases(Replicator Replicator, ReplicationEngine Engine, bool UpgradeHooks, bool ForceUpgradeHooks)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicationEngine::UpgradeDatabases", "Start", Engine == null ? string.Empty : Engine.Name);
            }

            ReplicatorDatabaseConfig configDatabase = Replicator.ReplicatorConnection.ReplicatorConfigDatabase;
            Version preUpgradeVersion = configDatabase.DatabaseExists ? configDatabase.Version : null;
            IUpgradeHelper upgradeHelper = UpgradeHelperFactory.GetUpgradeHelper(preUpgradeVersion);

            if (upgradeHelper != null)
            {
                upgradeHelper.PreDatabaseUpgrade();
            }

            configDatabase.CreateDatabase(Replicator.SharePointConfigDatabase, false);
            foreach (PublishServer publishServer in Replicator.PublishServers)
            {
                publishServer.UpgradeDatabases(UpgradeHooks, ForceUpgradeHooks);
            }

            if (upgradeHelper != null)
            {
                upgradeHelper.PostDatabaseUpgrade();
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicationEngine::UpgradeDatabases", "End");
            }
        }

        /// <summary>
        /// Runs the engine until ShutdownEvent is set: starts it (waiting while the farm allows no
        /// further engine), then takes work list items for its free pool threads and runs its
        /// scheduled jobs. On shutdown the running items are finished and the engine is recorded
        /// as stopped.
        /// </summary>
        /// <param name="ShutdownEvent">Set when the service stops.</param>
        /// <param name="ClearWorkItems">Whether the work items left by the engine's last run are
        /// cleared when it starts.</param>
        public void Process(WaitHandle ShutdownEvent, bool ClearWorkItems)
        {
            GeneralSettings generalSettings = this.Replicator.Settings.GeneralSettings;

            while (!this.start(ClearWorkItems))
            {
                if (ShutdownEvent.WaitOne(generalSettings.EngineStatusCheckInterval))
                {
                    return;
                }
            }

            ReplicatorTelemetry.StartEngine();
            this.createStockKPISets();
            ManualResetEvent stopEvent = new ManualResetEvent(false);
            List<WorkerThread> threadPool = new List<WorkerThread>();
            List<WorkerThread> scheduledThreads = new List<WorkerThread>();
            try
            {
                for (int i = 0; i < this.threadCount(); i++)
                {
                    threadPool.Add(new WorkerThread(stopEvent));
                }
                this.startScheduledJobs(stopEvent, threadPool, scheduledThreads);

                WorkList workList = new WorkList(this);
                while (!ShutdownEvent.WaitOne(generalSettings.SchedulerThreadSleepTime))
                {
                    this.dispatch(workList, threadPool);
                }
            }
            finally
            {
                stopEvent.Set();
                foreach (WorkerThread thread in threadPool)
                {
                    thread.Join(generalSettings.ServerMaxProcessingTime);
                }
                foreach (WorkerThread thread in scheduledThreads)
                {
                    thread.Join(generalSettings.ServerMaxProcessingTime);
                }
                this.updateState(EngineState.Stopped);
                ReplicatorTelemetry.StopEngine();
            }
        }

        /// <summary>
        /// Records in the config database that the engine is alive.
        /// </summary>
        internal void pingEngine()
        {
            using (WorkListDAL dal = new WorkListDAL(this.Replicator, this.configDatabase))
            {
                dal.PingEngine(this._name);
            }
        }

        /// <summary>
        /// True when the drive of the web application's package folder has at least the configured
        /// minimum of free space (MinimumDiskSystemDiskSpace, in MB), or when its free space cannot
        /// be read.
        /// </summary>
        /// <param name="LogWhenShort">Whether a shortage is logged as a warning.</param>
        internal static bool checkDiskSpaceForAPublishserver(Replicator Replicator, PublishServer PublishServer, bool LogWhenShort)
        {
            long freeMegabytes;
            try
            {
                DriveInfo drive = new DriveInfo(Path.GetFullPath(PublishServer.PackageDataPath));
                freeMegabytes = drive.AvailableFreeSpace / (1024 * 1024);
            }
            catch (Exception)
            {
                return true;
            }

            bool enough = freeMegabytes >= Replicator.Settings.GeneralSettings.MinimumDiskSystemDiskSpace;
            if (!enough && LogWhenShort)
            {
                Brabefen.Replicator.ReplicatorException.LogException("Replication Engine",
                    string.Format("Only {0} MB free for the packages of {1}.", freeMegabytes, PublishServer.Name),
                    Brabefen.Replicator.ReplicatorException.Level.Warning, false);
            }
            return enough;
        }

        private static TimeSpan pingTolerance(Replicator Replicator)
        {
            return TimeSpan.FromMilliseconds(Replicator.Settings.GeneralSettings.EnginePingTolerance);
        }

        /// <summary>
        /// Makes the engine's stock KPI sets it has none of: the farm's status set on the utility
        /// engine (the set Replicator.LocalFarmStatusKPISet finds) and the history set.
        /// </summary>
        private void createStockKPISets()
        {
            try
            {
                using (Replicator replicator = new Replicator())
                {
                    List<string> owners = new List<ReplicatorKPISet>(replicator.AllKPISets.GetKPISetByEngineName(this._name)).ConvertAll(set => set.OwnerId);
                    if (this._utilityEngine && !owners.Contains(KPIConstants.KPI_SET_REPLICATOR_STATUS_ID.ToString()))
                    {
                        replicator.createStockStatusKPIs(this._name);
                    }
                    if (!owners.Contains(KPIConstants.KPI_SET_REPLICATOR_HISTORY_ID.ToString()))
                    {
                        replicator.createStockHistoryKPIs(this._name);
                    }
                    replicator.AllKPISets.update(true, false, false);
                }
            }
            catch (Exception ex)
            {
                Brabefen.Replicator.ReplicatorException.LogException(ex, "Replication Engine", "Create stock KPI sets");
            }
        }

        /// <summary>
        /// Asks the config database to start the engine; false when the farm already runs as many
        /// engines as the licence allows.
        /// </summary>
        private bool start(bool ClearWorkItems)
        {
            int engineMax = this.Replicator.License.IsEnabledFeature(LicenseFeatureType.AllowMultiEngineSupport) ? int.MaxValue : 1;
            bool utilityEngine;
            bool started;
            using (WorkListDAL dal = new WorkListDAL(this.Replicator, this.configDatabase))
            {
                started = dal.StartReplicationEngine(this._name, pingTolerance(this.Replicator), engineMax, out utilityEngine,
                    Replicator.ReplicatorVersion.ToString(), (int)EngineState.Started, ClearWorkItems);
            }
            if (started)
            {
                this._state = EngineState.Started;
                this._utilityEngine = utilityEngine;
            }
            return started;
        }

        private void updateState(EngineState State)
        {
            try
            {
                using (WorkListDAL dal = new WorkListDAL(this.Replicator, this.configDatabase))
                {
                    dal.UpdateReplicationEngineState(this._name, (int)State);
                }
                this._state = State;
            }
            catch (Exception ex)
            {
                Brabefen.Replicator.ReplicatorException.LogException(ex, "Replication Engine");
            }
        }

        /// <summary>
        /// The number of pool threads: the configured MaxThreadCount, held to the licence's
        /// thread count unless the licence allows unrestricted processing threads.
        /// </summary>
        private int threadCount()
        {
            ReplicatorLicense license = this.Replicator.License;
            int count = this.Replicator.Settings.ServiceSettings.MaxThreadCount;
            if (!license.IsEnabledFeature(LicenseFeatureType.UnrestrictedProcessingThreads))
            {
                count = Math.Min(count, license.NumberOfAvailableThreads);
            }
            return Math.Max(count, 1);
        }

        /// <summary>
        /// Takes as many work list items as there are free pool threads (at most WorkListRequestSize
        /// at a time), accepts each and hands it to a free thread. An item another engine accepted
        /// first is skipped.
        /// </summary>
        private void dispatch(WorkList WorkList, List<WorkerThread> ThreadPool)
        {
            List<WorkerThread> available = ThreadPool.FindAll(delegate(WorkerThread thread) { return thread.IsAvailable; });
            if (available.Count == 0)
            {
                return;
            }

            List<WorkItem> workItems;
            try
            {
                workItems = WorkList.Retrieve(Math.Min(available.Count, this.Replicator.Settings.ServiceSettings.WorkListRequestSize));
            }
            catch (Exception ex)
            {
                Brabefen.Replicator.ReplicatorException.LogException(ex, "Replication Engine", "Retrieve work list");
                return;
            }

            int next = 0;
            foreach (WorkItem workItem in workItems)
            {
                if (next == available.Count)
                {
                    break;
                }
                try
                {
                    WorkList.Accept(workItem);
                }
                catch (Exception ex)
                {
                    Brabefen.Replicator.ReplicatorException.LogException(ex, "Replication Engine", "Accept work item " + workItem.Id);
                    continue;
                }
                available[next++].Start(workItem);
            }
        }

        /// <summary>
        /// Starts the scheduled jobs, each on its own thread: on every engine the engine ping, the
        /// work item pings, transfers, performance counters and KPI processing; on the utility
        /// engine also event matching, change polling, cloud event fetching, package connection
        /// updates, clean-up and the KPI push.
        /// </summary>
        private void startScheduledJobs(WaitHandle StopEvent, List<WorkerThread> ThreadPool, List<WorkerThread> ScheduledThreads)
        {
            GeneralSettings generalSettings = this.Replicator.Settings.GeneralSettings;
            ServiceSettings serviceSettings = this.Replicator.Settings.ServiceSettings;

            this.schedule(StopEvent, ScheduledThreads, new EnginePingWorkItem(), generalSettings.EnginePingTolerance / 2);
            this.schedule(StopEvent, ScheduledThreads, new ProcessPingsWorkItem(ThreadPool), serviceSettings.WorkItemPingTolerance / 2);
            this.schedule(StopEvent, ScheduledThreads, new TransferWorkItem(), generalSettings.MovePackagesInterval);
            this.schedule(StopEvent, ScheduledThreads, new RecordCountersWorkItem(), serviceSettings.PerformanceCounterInterval);
            this.schedule(StopEvent, ScheduledThreads, new KPIProcessingWorkItem(), generalSettings.KPIProcessingJobInterval);

            if (this._utilityEngine)
            {
                this.schedule(StopEvent, ScheduledThreads, MatchEventsWorkItem.Create(), generalSettings.MatchEventInterval);
                this.schedule(StopEvent, ScheduledThreads, new LookForChangesWorkItem(), generalSettings.LookForChangesInterval);
                this.schedule(StopEvent, ScheduledThreads, new FetchEventsFromMCSWorkItem(), generalSettings.FetchEventsFromMCSInterval);
                this.schedule(StopEvent, ScheduledThreads, new UpdatePackageConnectionsWorkItem(), generalSettings.PackageConnectionUpdateInterval);
                this.schedule(StopEvent, ScheduledThreads, new CleanupWorkItem(), generalSettings.CleanOrphanDiskPackages);
                this.schedule(StopEvent, ScheduledThreads, new KPIPushToMonitorWorkItem(), generalSettings.KPIPushToMonitorInterval);
            }
        }

        private void schedule(WaitHandle StopEvent, List<WorkerThread> ScheduledThreads, WorkItem Job, int Interval)
        {
            if (Job != null)
            {
                Job.Engine = this;
                ScheduledThreads.Add(new WorkerThread(StopEvent, Job, Interval));
            }
        }

        #endregion Methods
    }
}
