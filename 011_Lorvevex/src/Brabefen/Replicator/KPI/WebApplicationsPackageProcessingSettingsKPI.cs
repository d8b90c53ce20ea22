/*
 * Builds a KPI set that checks one package processing setting across web applications. The set
 * holds one WebApplicationPackageProcessingSettingsKPI for each enabled, valid publish server that
 * is an SPPublishServer. Each child gets that server's URL and this KPI's
 * PackageProcessingSettings. This class has no Evaluate override, so evaluation and result
 * collection come from DynamicKPIBase. Its pass message names the checked setting.
 */
using System;
using System.Text;
using Lorvevex.Replicator;
using Brabefen.KPI;
using Brabefen.KPI.Contracts.Configuration;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Utilities;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator.KPI.Contracts;
using Microsoft.SharePoint;
using ExportSettingsAttribute = Brabefen.KPI.Utilities.ExportSettingsAttribute;

namespace Brabefen.Replicator.KPI
{
    [Serializable()]
    public class WebApplicationsPackageProcessingSettingsKPI : DynamicKPIBase, IWebApplicationProcessingKPI, IConfigurationKPI
    {
        #region Constant Variables
        #endregion

        #region Constructors

        public WebApplicationsPackageProcessingSettingsKPI()
            : base()
        {
            this._name = ResourceText.GetString("WEB_APPS_PACKAGE_PROCESSING_SETTINGS_KPI_NAME");
            this._description = ResourceText.GetString("WEB_APPS_PACKAGE_PROCESSING_SETTINGS_KPI_DESC");
        }

        #endregion

        #region Instance Variables

        /// <summary>
        /// Copied into each child when the set is generated; changing it later does not reach
        /// existing children.
        /// </summary>
        private WebApplicationPackageProcessingSettings _packageProcessingSettings;
        #endregion

        #region Properties

        [ExportSettings()]
        public WebApplicationPackageProcessingSettings PackageProcessingSettings
        {
            get { return _packageProcessingSettings; }
            set
            {
                _packageProcessingSettings = value;
            }
        }

        #endregion

        #region Override Methods

        public override void Resolve()
        {
        }

        #endregion

        #region Methods

        internal override void generateKPISet()
        {
            _kpiSet = new KPISet();
            _kpiSet.Enabled = true;

            // Unlike the disk space set, no EvaluationSchedule is assigned here.
            _kpiSet.Name = ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_CONFIGURATION_PROCESSING_PAUSED_WA_NAME");
            _kpiSet.OwnerId = this.OwnerId;
            _kpiSet.ContainerId = this.ContainerId;

            using (Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator())
            {
                foreach (PublishServer pServer in replicator.PublishServers)
                {
                    if (pServer.Enabled && pServer.IsValid)
                    {
                        // Publish servers of any other type are skipped, so they are never
                        // checked.
                        if (pServer is SPPublishServer)
                        {

                            // The child's display name is the server URL and its string identifier
                            // is the server ID; no resultant type is passed here.
                            IKPI pps = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.WebApplicationPackageProcessingSettingsKPI", true,
                                                    pServer.Url, false, pServer.ID.ToString(), pServer.ID);

                            ((ISPContextKPI)pps).URL = pServer.Url;
                            ((IWebApplicationProcessingKPI)pps).PackageProcessingSettings = this.PackageProcessingSettings;

                            // Added only after URL and setting are set, so every child in the set
                            // is fully configured.
                            _kpiSet.Add(pps);
                        }
                    }
                }
            }
        }

        #endregion
        /// <summary>
        /// Includes the display value of the checked setting, so the pass text says which
        /// processing setting was found enabled.
        /// </summary>
        internal override string kpiStatusPassMessage
        {
            get
            {
                return ResourceText.GetString("REPLICATOR_KPI_SET_PROCESSING_PAUSED_WA_STATUS_PASS", StringEnum.GetStringValue(this.PackageProcessingSettings));
            }
        }
    }
}
