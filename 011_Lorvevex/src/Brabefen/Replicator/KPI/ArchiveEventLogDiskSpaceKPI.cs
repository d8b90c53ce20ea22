/*
 * Builds and evaluates a group of disk-space checks on the archive event log folder of each
 * publishing server. generateKPISet creates one DiskSpaceKPI per enabled, valid server. Each check
 * points at the folder named in that server's archive logging XML and takes this object's
 * thresholds and the server's remote credentials. Evaluate runs the set through the base class
 * and, on failure, puts a resource message ahead of the detail text. The thresholds must be set
 * before generateKPISet runs, because they are copied onto each child at that moment.
 */
using Lorvevex.Replicator;
using Brabefen.KPI;
using Brabefen.KPI.Contracts.Comparator;
using Brabefen.KPI.Utilities;
using System;
using System.Xml;

namespace Brabefen.Replicator.KPI
{
    [Serializable]
    public class ArchiveEventLogDiskSpaceKPI : DynamicKPIBase, Brabefen.KPI.Contracts.Comparator.INumericalRangeKPI
    {
        #region Fields

        /// <summary>
        /// The defaults span the whole int range, which is the widest pair of limits a child check
        /// can receive. The two exported properties below read and write these values.
        /// </summary>
        private int _minimumThreshold = int.MinValue;
        private int _maximumThreshold = int.MaxValue;

        #endregion Fields

        #region Constructors

        public ArchiveEventLogDiskSpaceKPI() : base() { }

        #endregion Constructors

        #region Methods

        public override Brabefen.KPI.Resultant.IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate, bool forceEvaluate)
        {
            base.Evaluate(shouldEvaluate, forceEvaluate);

            // Only a Fail result gets the extra line. The resource text and a newline go in front
            // of whatever detail the base evaluation left, so that earlier text is kept.
            if (this.KPIResults.Status == Brabefen.KPI.KPIStatus.Fail)
            {
                this.KPIResults.AdditionalInfo = Lorvevex.Replicator.Utilities.ResourceText.GetString("REPLICATOR_KPI_SET_WEB_APP_PACKAGE_DISK_PATH_STATUS_ERROR") + System.Environment.NewLine + this.KPIResults.AdditionalInfo;
            }

            return KPIResults;
        }

        public override void Resolve()
        {
        }

        #endregion Methods

        #region Properties

        [ExportSettings]
        public int MinimumThreshold
        {
            get { return _minimumThreshold; }
            set { _minimumThreshold = value; }
        }

        [ExportSettings]
        public int MaximumThreshold
        {
            get { return _maximumThreshold; }
            set { _maximumThreshold = value; }
        }


        /// <summary>
        /// Replaces _kpiSet on every call, so children from an earlier call are dropped. This set
        /// starts disabled with schedule 60, whereas the map-family set is created enabled.
        /// </summary>
        internal override void generateKPISet()
        {
            _kpiSet = new KPISet();
            _kpiSet.Enabled = false;
            _kpiSet.EvaluationSchedule = 60;
            _kpiSet.OwnerId = this.OwnerId;
            _kpiSet.ContainerId = this.ContainerId;

            // The Replicator is disposed when this block ends, so the server list is only walked
            // inside it.
            using (Lorvevex.Replicator.Replicator repl = new Lorvevex.Replicator.Replicator())
            {
                foreach (PublishServer srv in repl.PublishServers)
                {
                    // A disabled or invalid server gets no child check.
                    if (srv.Enabled && srv.IsValid)
                    {
                        string kpiName = Lorvevex.Replicator.Utilities.ResourceText.GetString("REPLICATOR_KPI_STATUS_REPLICATOR_HEALTH_EVENT_LOG_DISK_SPACE_DATA_PATH_NAME");
                        IKPI kpi = Lorvevex.Replicator.KPIFactory.CreateKPI("Brabefen.KPI.Common", "Brabefen.KPI.Common.DiskSpaceKPI", true, kpiName, false, srv.Url, srv.ID, this.ResultantType);

                        XmlDocument arhiveEventLogConfiguration = new XmlDocument();

                        try
                        {
                            // The folder comes from the EventLogArchiveFolder attribute of the
                            // first node of the server's logging XML. A parse error, a first node
                            // without attributes, or a missing attribute throws here. The empty
                            // catch then skips this server without adding a check.
                            arhiveEventLogConfiguration.LoadXml(srv.ArchiveEventLogConfiguration.ArchiveEventLoggingConfigurationString);
                            string defaultArchiveEventLoggingDataRoot = arhiveEventLogConfiguration.FirstChild.Attributes["EventLogArchiveFolder"].Value;

                            ((Brabefen.KPI.Contracts.Configuration.IFileSystemConfigurationKPI)kpi).FileSystemPath = defaultArchiveEventLoggingDataRoot;
                            ((Brabefen.KPI.Contracts.Configuration.IFileSystemConfigurationKPI)kpi).PathScope = Brabefen.KPI.Contracts.Configuration.FileSystemScope.Folder;

                            ((Brabefen.KPI.Contracts.Comparator.INumericalRangeKPI)kpi).MinimumThreshold = MinimumThreshold;
                            ((Brabefen.KPI.Contracts.Comparator.INumericalRangeKPI)kpi).MaximumThreshold = MaximumThreshold;
                            ((Brabefen.KPI.Contracts.Configuration.IUserConfigurationKPI)kpi).UserName = srv.RemoteUserName;
                            ((Brabefen.KPI.Contracts.Configuration.IUserConfigurationKPI)kpi).Password = srv.GetRemotePassword();
                            // Reached only when every setting above succeeded, so the set never
                            // holds a half-configured child.
                            _kpiSet.Add(kpi);

                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Text the set reports when it passes.
        /// </summary>
        internal override string kpiStatusPassMessage
        {
            get
            {
                return Lorvevex.Replicator.Utilities.ResourceText.GetString("REPLICATOR_KPI_SET_EVENT_LOG_DISK_SPACE_STATUS_PASS");
            }
        }

        #endregion Properties
    }
}
