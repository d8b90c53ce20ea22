/*
 * Builds a KPI set with one package-processing-settings child KPI for each connection of every
 * enabled, valid SPPublishServer. When ConnectionName is set, only connections with that exact
 * name are included. Each child receives the connection name, this object's
 * PackageProcessingSettings and the publish server's URL. The Replicator is disposed once
 * enumeration ends. The pass message names the settings through StringEnum.
 */
using System;
using System.Text;
using Brabefen.KPI;
using Brabefen.KPI.Contracts.Configuration;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator.KPI.Contracts;

namespace Brabefen.Replicator.KPI
{
    [Serializable]
    public class ReplicationConnectionsPackageProcessingSettingsKPI : DynamicKPIBase, IKPI, IReplicationConnectionKPI, IConfigurationKPI
    {
        #region Constructors
        public ReplicationConnectionsPackageProcessingSettingsKPI()
        {
            _name = ResourceText.GetString("REP_CONNECTIONS_PACKAGE_PROCESSING_SETTINGS_KPI_NAME");
            _description = ResourceText.GetString("REP_CONNECTIONS_PACKAGE_PROCESSING_SETTINGS_KPI_DESC");
        }
        #endregion
        private ConnectionPackageProcessingSettings _packageProcessingSettings;

        #region Methods

        public override void Resolve()
        {
        }

        #endregion
        private string _connectionName = String.Empty;
        [Brabefen.KPI.Utilities.ExportSettings]
        public string ConnectionName
        {
            get { return _connectionName; }
            set { _connectionName = value; }
        }
        /// <summary>
        /// This property is neither exported nor copied to the children.
        /// </summary>
        public Brabefen.Replicator.Interfaces.ReplicationDirection ReplicationDirection { get; set; }
        [Brabefen.KPI.Utilities.ExportSettings]
        public ConnectionPackageProcessingSettings PackageProcessingSettings
        {
            get { return _packageProcessingSettings; }
            set { _packageProcessingSettings = value; }
        }

        /// <summary>
        /// Each call replaces _kpiSet with a fresh set, so earlier children are dropped rather than
        /// merged.
        /// </summary>
        internal override void generateKPISet()
        {
            _kpiSet = new KPISet();
            _kpiSet.Enabled = true;
            _kpiSet.Name = ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_CONFIGURATION_CONNECTION_PPS_PAUSED_NAME");
            _kpiSet.EvaluationSchedule = 60;
            _kpiSet.OwnerId = OwnerId;
            _kpiSet.ContainerId = ContainerId;

            using (Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator())
            {
                foreach (PublishServer pub in replicator.PublishServers)
                {
                    if (pub.Enabled && pub.IsValid && pub is SPPublishServer)
                    {
                        foreach (Server conn in pub.Servers)
                        {
                            // An empty or null ConnectionName matches every connection. Otherwise
                            // string.Equals compares ordinally and case-sensitively, so "Conn1"
                            // does not match "conn1". The created child must implement
                            // IReplicationConnectionKPI and ISPContextKPI, because the as-casts
                            // below are dereferenced directly.
                            if (String.IsNullOrEmpty(ConnectionName) || conn.Name.Equals(ConnectionName))
                            {
                                // As in the sibling sets, the child name passed here is the
                                // matched connection's own name.
                                var kpi = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicationConnectionPackageProcessingSettingsKPI", true,
                                    conn.Name, false, conn.ServerID.ToString(),
                                    pub.ID, ResultantType);

                                (kpi as IReplicationConnectionKPI).ConnectionName = conn.Name;
                                (kpi as IReplicationConnectionKPI).PackageProcessingSettings = this.PackageProcessingSettings;
                                (kpi as ISPContextKPI).URL = pub.Url;
                                // Unlike the sibling sets, CreateKPI here also receives
                                // ResultantType, so the children follow this set's resultant type.
                                _kpiSet.Add(kpi);
                            }
                        }
                    }
                }
            }
        }

        internal override string kpiStatusPassMessage
        {
            get
            {
                // The settings enum is turned into its string value by StringEnum, so the pass
                // text shows the configured processing state.
                return ResourceText.GetString("REPLICATOR_KPI_SET_PROCESSING_PAUSED_CONN_STATUS_PASS", new object[] { StringEnum.GetStringValue(this.PackageProcessingSettings) });
            }
        }
    }
}
