/*
 * Builds a KPI set with one ReplicationConnectionQueueItemKPI child for each connection of every
 * enabled, valid SPPublishServer, optionally limited to ConnectionName. Each child receives the
 * connection name, this set's ReplicationDirection, the publish server URL and MaximumThreshold,
 * so each child runs its own queue retry check. Example: with ConnectionName empty, direction Both
 * and MaximumThreshold 5, one server with connections A and B yields two children. Each child
 * fails when a non-Completed item in its queue has retried 6 or more times. The set and child
 * names change when a single direction is chosen.
 */
using System;
using System.Text;
using Brabefen.KPI;
using Brabefen.KPI.Contracts.Comparator;
using Brabefen.KPI.Contracts.Configuration;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator.KPI.Contracts;
using Microsoft.SharePoint;
using Brabefen.Replicator.Interfaces;

namespace Brabefen.Replicator.KPI
{
    [Serializable]
    public class ReplicationConnectionsQueueItemKPI : DynamicKPIBase, IKPI, IReplicationConnectionKPI, IConfigurationKPI, INumericalRangeKPI
    {
        #region Constructors
        public ReplicationConnectionsQueueItemKPI()
        {
            _name = ResourceText.GetString("REP_CONNECTIONS_QUEUE_ITEM_KPI_NAME");
            _description = ResourceText.GetString("REP_CONNECTIONS_QUEUE_ITEM_KPI_DESC");
        }
        #endregion
        private string _connectionName = String.Empty;
        [Brabefen.KPI.Utilities.ExportSettings]
        public string ConnectionName
        {
            get { return _connectionName; }
            set { _connectionName = value; }
        }
        private ReplicationDirection _replicationDirection = ReplicationDirection.Both;
        [Brabefen.KPI.Utilities.ExportSettings]
        public ReplicationDirection ReplicationDirection
        {
            get { return _replicationDirection; }
            set { _replicationDirection = value; }
        }
        /// <summary>
        /// PackageProcessingSettings is not copied to the children and plays no part in building
        /// the set.
        /// </summary>
        public ConnectionPackageProcessingSettings PackageProcessingSettings { get; set; }
        /// <summary>
        /// MinimumThreshold is not passed to the children; only MaximumThreshold is.
        /// </summary>
        private int _minimumThreshold = int.MinValue;
        [Brabefen.KPI.Utilities.ExportSettings]
        public int MinimumThreshold
        {
            get { return _minimumThreshold; }
            set { _minimumThreshold = value; }
        }

        /// <summary>
        /// This value is copied to every child. Left at int.MaxValue, no child can fail on retry
        /// count.
        /// </summary>
        private int _maximumThreshold = int.MaxValue;
        [Brabefen.KPI.Utilities.ExportSettings]
        public int MaximumThreshold
        {
            get { return _maximumThreshold; }
            set { _maximumThreshold = value; }
        }

        #region Methods
        /// <summary>
        /// Each call replaces _kpiSet, so children from an earlier build are discarded.
        /// </summary>
        internal override void generateKPISet()
        {
            _kpiSet = new KPISet();
            _kpiSet.Enabled = true;

            // Both uses the plain set name. A single direction uses the variant whose format takes
            // the direction.
            _kpiSet.Name = ReplicationDirection == ReplicationDirection.Both ? ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_LOCAL_PACKAGE_STATUS_PACKAGE_RETRY_COUNT_NAME")
                : ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_LOCAL_PACKAGE_STATUS_PACKAGE_RETRY_COUNT_NAME_W_DIRECTION", new object[] { ReplicationDirection });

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
                            // An empty ConnectionName includes every connection; otherwise the
                            // match is exact and case-sensitive.
                            if (String.IsNullOrEmpty(ConnectionName) || conn.Name.Equals(ConnectionName))
                            {
                                string kpiName;
                                // For Both, the child name is formatted with the connection name
                                // alone. Otherwise it receives the direction first and then the
                                // connection name, matching the argument order of the W_DIRECTION
                                // resource.
                                if (ReplicationDirection == ReplicationDirection.Both)
                                {
                                    kpiName = ResourceText.GetString("REPLICATOR_KPI_STATUS_LOCAL_PACKAGE_STATUS_PACKAGE_RETRY_COUNT_NAME",
                                                  new object[] { conn.Name });
                                }
                                else
                                {
                                    kpiName = ResourceText.GetString("REPLICATOR_KPI_STATUS_LOCAL_PACKAGE_STATUS_PACKAGE_RETRY_COUNT_NAME_W_DIRECTION",
                                        new object[] { ReplicationDirection.ToString(), conn.Name });
                                }

                                // The child must implement IReplicationConnectionKPI,
                                // ISPContextKPI and INumericalRangeKPI, because each as-cast below
                                // is dereferenced without a check.
                                var kpi = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicationConnectionQueueItemKPI",
                                    true, kpiName, false, conn.ServerID.ToString(),
                                    pub.ID);

                                (kpi as IReplicationConnectionKPI).ConnectionName = conn.Name;
                                (kpi as IReplicationConnectionKPI).ReplicationDirection = this.ReplicationDirection;
                                (kpi as ISPContextKPI).URL = pub.Url;
                                (kpi as INumericalRangeKPI).MaximumThreshold = MaximumThreshold;

                                // The direction copied above is what limits the child's queue scan
                                // to items of that direction.
                                _kpiSet.Add(kpi);
                            }
                        }
                    }
                }
            }
        }

        public override void Resolve()
        {
        }

        internal override string kpiStatusPassMessage
        {
            get
            {
                // The direction's enum name is put into the pass text, so a set built for Both
                // reports "Both".
                return ResourceText.GetString("REPLICATOR_KPI_SET_CONNECTIONS_QUEUE_ITEM_STATUS_PASS", new object[] { this.ReplicationDirection.ToString() });
            }
        }
        #endregion
    }
}
