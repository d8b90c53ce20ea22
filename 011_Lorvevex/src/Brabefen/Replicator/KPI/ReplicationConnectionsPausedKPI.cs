/*
 * Builds a KPI set with one ReplicationConnectionPausedKPI child for each connection of every
 * enabled, valid SPPublishServer, optionally limited to the connection named in ConnectionName.
 * Each child receives a resource-formatted name that contains the connection name, plus the
 * connection name and the publish server's URL. ReplicationDirection and PackageProcessingSettings
 * are exported settings but are not passed to the children. The information URL points at the
 * connection management page of the local central administration site.
 */
using System;
using System.Text;
using Brabefen.KPI;
using Brabefen.KPI.Contracts.Configuration;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator.KPI.Contracts;
using Brabefen.Replicator.Interfaces;

namespace Brabefen.Replicator.KPI
{
    [Serializable]
    public class ReplicationConnectionsPausedKPI : DynamicKPIBase, IKPI, IReplicationConnectionKPI, IConfigurationKPI
    {
        #region Constructors
        public ReplicationConnectionsPausedKPI()
        {
            _name = ResourceText.GetString("REPLICATION_CONNECTIONS_PAUSED_KPI_NAME");
            _description = ResourceText.GetString("REPLICATION_CONNECTIONS_PAUSED_KPI_DESC");
        }
        #endregion

        #region Properties

        private string _connectionName = String.Empty;
        [Brabefen.KPI.Utilities.ExportSettings]
        public string ConnectionName
        {
            get { return _connectionName; }
            set { _connectionName = value; }
        }

        /// <summary>
        /// Defaults to Both. generateKPISet does not read this value, so it does not change which
        /// children are built.
        /// </summary>
        private ReplicationDirection _replicationDirection = ReplicationDirection.Both;
        [Brabefen.KPI.Utilities.ExportSettings]
        public ReplicationDirection ReplicationDirection
        {
            get { return _replicationDirection; }
            set { _replicationDirection = value; }
        }

        private ConnectionPackageProcessingSettings _packageProcessingSettings;
        [Brabefen.KPI.Utilities.ExportSettings]
        public ConnectionPackageProcessingSettings PackageProcessingSettings
        {
            get { return _packageProcessingSettings; }
            set { _packageProcessingSettings = value; }
        }
        #endregion

        #region Methods

        public override void Resolve()
        {
        }

        #endregion

        /// <summary>
        /// Each call rebuilds _kpiSet from scratch, using the publish servers visible at that
        /// moment.
        /// </summary>
        internal override void generateKPISet()
        {
            _kpiSet = new KPISet();
            _kpiSet.Enabled = true;
            _kpiSet.Name = ResourceText.GetString("REPLICATOR_KPI_SET_REPLICATION_CONNECTIONS_PAUSED_ETA_NAME");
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
                            // An empty ConnectionName includes every connection. A non-empty one
                            // must match conn.Name exactly, case included.
                            if (String.IsNullOrEmpty(ConnectionName) || conn.Name.Equals(ConnectionName))
                            {
                                // The child's display name comes from a resource string formatted
                                // with the connection name, so each child is labelled per
                                // connection.
                                string kpiName = ResourceText.GetString("REPLICATOR_KPI_REPLICATOR_HEALTH_CONNECTION_PAUSED_NAME",
                                              new object[] { conn.Name });

                                // The arguments are the assembly, the child type name, a true
                                // flag, the display name, a false flag, the connection's ServerID
                                // as a string and the publish server ID. The child must implement
                                // IReplicationConnectionKPI and ISPContextKPI for the casts below.
                                var kpi = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicationConnectionPausedKPI",
                                    true, kpiName, false, conn.ServerID.ToString(),
                                    pub.ID);

                                (kpi as IReplicationConnectionKPI).ConnectionName = conn.Name;
                                (kpi as ISPContextKPI).URL = pub.Url;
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
                return ResourceText.GetString("REPLICATOR_KPI_SET_REPLICATION_CONNECTIONS_PAUSED_STATUS_PASS");
            }
        }

        internal override string standardInformationUrl
        {
            get
            {
                // The result depends on the farm where this runs: the Default-zone address of the
                // local central administration application, followed by the manage-connections
                // page path.
                return Microsoft.SharePoint.Administration.SPAdministrationWebApplication.Local.GetResponseUri(Microsoft.SharePoint.Administration.SPUrlZone.Default) + "_admin/Lorvevex/Replicator/ManageConnections.aspx";
            }
        }
    }
}
