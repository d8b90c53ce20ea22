/*
 * Watches free disk space on every enabled, valid publish server by building a set of DiskSpaceKPI
 * children. Each server gets two children, one for its package data path and one for its dynamic
 * cache path. Both are checked at volume scope and use this KPI's thresholds and the server's
 * remote credentials. Evaluation is left to DynamicKPIBase. An Unknown outcome gets an error text
 * put in front of its additional information.
 */
using System;

using Microsoft.SharePoint;

using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Brabefen.KPI.Contracts.Comparator;
using Brabefen.KPI.Contracts.Configuration;
using Brabefen.KPI.Resultant;
using Brabefen.KPI;
using Brabefen.KPI.Utilities;
using ExportSettingsAttribute = Brabefen.KPI.Utilities.ExportSettingsAttribute;

namespace Brabefen.Replicator.KPI
{
    [Serializable()]
    public class WebApplicationsPackageDiskSpaceKPI : DynamicKPIBase, INumericalRangeKPI

    {
        #region Instance Variables

        /// <summary>
        /// The defaults span the whole Int32 range; both thresholds are copied into each child when
        /// the set is generated.
        /// </summary>
        private int _minimumThreshold = Int32.MinValue;
        private int _maximumThreshold = Int32.MaxValue;
        #endregion

        #region Constructors

        public WebApplicationsPackageDiskSpaceKPI()
            : base()
        {
            this._name = ResourceText.GetString("WEB_APPS_PACKAGE_DISK_SPACE_KPI_NAME");
            this._description = ResourceText.GetString("WEB_APPS_PACKAGE_DISK_SPACE_KPI_DESC");
        }

        #endregion

        #region Override Methods

        public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate, bool forceEvaluate)
        {
            // The base return value is ignored; the outcome is read back from KPIResults, which
            // the base evaluation fills.
            base.Evaluate(shouldEvaluate, forceEvaluate);
            if (this.KPIResults.Status == KPIStatus.Unknown)
            {
                // The package-path error text goes first, then a newline, then whatever additional
                // information the base evaluation already set.
                this.KPIResults.AdditionalInfo = ResourceText.GetString("REPLICATOR_KPI_SET_WEB_APP_PACKAGE_DISK_PATH_STATUS_ERROR") + Environment.NewLine + KPIResults.AdditionalInfo;
            }

            return this.KPIResults;
        }

        public override void Resolve()
        {
        }

        #endregion

        #region Methods

        internal override void generateKPISet()
        {
            // Every call replaces the previous set, so children reflect server settings and
            // thresholds as of this call.
            _kpiSet = new KPISet();
            _kpiSet.Enabled = true;
            _kpiSet.Name = ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REPLICATOR_SERVERS_PACKAGE_DISK_SPACE_NAME");
            // Fixed at 60 for this set, whatever the settings of this KPI.
            _kpiSet.EvaluationSchedule = 60;
            _kpiSet.OwnerId = this.OwnerId;
            _kpiSet.ContainerId = this.ContainerId;

            // The Replicator is disposed once all servers have been turned into children.
            using (Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator())
            {
                foreach (PublishServer pServer in replicator.PublishServers)
                {
                    // Disabled or invalid servers add no children, so the set can end up empty.
                    if (pServer.Enabled && pServer.IsValid)
                    {
                        // Falls back to the server Name when Url is null or empty, e.g. a server
                        // with Url "" is shown by its Name.
                        string name = !String.IsNullOrEmpty(pServer.Url) ? pServer.Url : pServer.Name;
                        // The child is created by assembly and type name. The casts below throw if
                        // the created object lacks any of the three configuration interfaces.
                        IKPI pds = KPIFactory.CreateKPI("Brabefen.KPI.Common", "Brabefen.KPI.Common.DiskSpaceKPI", true,
                                                    ResourceText.GetString("REPLICATOR_KPI_STATUS_REPLICATOR_HEALTH_PACKAGE_DISK_SPACE_DATA_PATH_NAME"), false, name, pServer.ID, this.ResultantType);
                        ((IFileSystemConfigurationKPI)pds).FileSystemPath = pServer.PackageDataPath;
                        ((IFileSystemConfigurationKPI)pds).PathScope = FileSystemScope.Volume;
                        ((INumericalRangeKPI)pds).MinimumThreshold = this.MinimumThreshold;
                        ((INumericalRangeKPI)pds).MaximumThreshold = this.MaximumThreshold;
                        ((IUserConfigurationKPI)pds).UserName = pServer.RemoteUserName;
                        ((IUserConfigurationKPI)pds).Password = pServer.GetRemotePassword();

                        _kpiSet.Add(pds);

                        // The second child differs from the first only in its display name and in
                        // checking CachePathDynamic instead of PackageDataPath.
                        IKPI pdc = KPIFactory.CreateKPI("Brabefen.KPI.Common", "Brabefen.KPI.Common.DiskSpaceKPI", true,
                                                    ResourceText.GetString("REPLICATOR_KPI_STATUS_REPLICATOR_HEALTH_PACKAGE_DISK_SPACE_DC_CACHE_NAME"), false, name, pServer.ID, this.ResultantType);
                        ((IFileSystemConfigurationKPI)pdc).FileSystemPath = pServer.CachePathDynamic;
                        ((IFileSystemConfigurationKPI)pdc).PathScope = FileSystemScope.Volume;
                        ((INumericalRangeKPI)pdc).MinimumThreshold = this.MinimumThreshold;
                        ((INumericalRangeKPI)pdc).MaximumThreshold = this.MaximumThreshold;
                        ((IUserConfigurationKPI)pdc).UserName = pServer.RemoteUserName;
                        ((IUserConfigurationKPI)pdc).Password = pServer.GetRemotePassword();

                        _kpiSet.Add(pdc);
                    }
                }
            }
        }

        #endregion
        /// <summary>
        /// Shown when the set passes as a whole.
        /// </summary>
        internal override string kpiStatusPassMessage
        {
            get
            {
                return ResourceText.GetString("REPLICATOR_KPI_SET_PACKAGE_DISK_SPACE_STATUS_PASS");
            }
        }

        /// <summary>
        /// Exported with the KPI settings; it reaches children only through generateKPISet.
        /// </summary>
        [ExportSettings()]
        public int MinimumThreshold
        {
            get { return this._minimumThreshold; }
            set { this._minimumThreshold = value; }
        }

        [ExportSettings()]
        public int MaximumThreshold
        {
            get { return this._maximumThreshold; }
            set { this._maximumThreshold = value; }
        }
    }
}
