/*
 * Checks one replication connection's queue. It reports Fail when any item that is not Completed
 * has retried more than MaximumThreshold times, Pass otherwise, and Warning when the replicator
 * throws a ReplicatorException. ConnectionName, ReplicationDirection, URL and MaximumThreshold are
 * expected to be set before Evaluate runs, as ReplicationConnectionsQueueItemKPI does when it
 * builds these children. Evaluate sets _KPIStatus, calls base.internalEvaluate, and wraps the
 * status and message in a KPIResultantType1.
 */
using System;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator.KPI.Contracts;
using Brabefen.Replicator.Interfaces;
using Brabefen.KPI;
using Brabefen.KPI.Contracts.Comparator;
using Brabefen.KPI.Contracts.Configuration;
using Brabefen.KPI.Resultant;

namespace Brabefen.Replicator.KPI
{
    public class ReplicationConnectionQueueItemKPI : ReplicatorKPIBase, IKPI, IReplicationConnectionKPI, IConfigurationKPI, INumericalRangeKPI
    {
        #region Constructors
        public ReplicationConnectionQueueItemKPI()
        {
            _name = ResourceText.GetString("REP_CONNECTION_QUEUE_ITEM_KPI_NAME");
            _description = ResourceText.GetString("REP_CONNECTION_QUEUE_ITEM_KPI_DESC");
        }
        #endregion

        #region Properties
        /// <summary>
        /// Evaluate never reads MinimumThreshold; only the upper bound takes part in the check.
        /// </summary>
        private int _minimumThreshold = int.MinValue;
        [Brabefen.KPI.Utilities.ExportSettings]
        public int MinimumThreshold
        {
            get { return _minimumThreshold; }
            set { _minimumThreshold = value; }
        }

        /// <summary>
        /// The default of int.MaxValue means no RetryCount can exceed it, so an instance without a
        /// configured threshold passes the retry test.
        /// </summary>
        private int _maximumThreshold = int.MaxValue;
        [Brabefen.KPI.Utilities.ExportSettings]
        public int MaximumThreshold
        {
            get { return _maximumThreshold; }
            set { _maximumThreshold = value; }
        }

        private string _connectionName = String.Empty;
        [Brabefen.KPI.Utilities.ExportSettings]
        public string ConnectionName
        {
            get { return _connectionName; }
            set { _connectionName = value; }
        }

        /// <summary>
        /// Both disables the direction filter in Evaluate, so items of every direction are checked.
        /// </summary>
        private ReplicationDirection _replicationDirection = ReplicationDirection.Both;
        [Brabefen.KPI.Utilities.ExportSettings]
        public ReplicationDirection ReplicationDirection
        {
            get { return _replicationDirection; }
            set { _replicationDirection = value; }
        }

        public ConnectionPackageProcessingSettings PackageProcessingSettings { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Returns null when shouldEvaluate declines this KPI; nothing is looked up and the status
        /// is left unchanged.
        /// </summary>
        public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
        {
            IKPIResultant result = null;
            if (shouldEvaluate(this))
            {
                // Stays empty on the Pass path, so a passing result carries no message.
                String message = String.Empty;

                try
                {
                    Server server = PublishServer.Servers.GetServerByName(ConnectionName);
                    ReplicationQueue conQueue = server.ReplicationQueue;

                    bool queueHasItemWithMaxRetry = false;
                    foreach (ReplicationQueueItem conItem in conQueue)
                    {
                        // Example: with ReplicationDirection set to Both every item is checked,
                        // but with a single direction, items of the other direction are skipped.
                        if (ReplicationDirection == ReplicationDirection.Both || conItem.ReplicationDirection == ReplicationDirection)
                        {
                            // The comparison is strict. With a threshold of 3, a Pending item with
                            // RetryCount 4 fails the KPI, while RetryCount 3 does not; Completed
                            // items never count.
                            if (conItem.Status != ReplicationQueueItemStatus.Completed && conItem.RetryCount > MaximumThreshold)
                            {
                                queueHasItemWithMaxRetry = true;
                                // One offending item is enough to decide Fail, so the scan stops
                                // early.
                                break;
                            }
                        }
                    }
                    if (queueHasItemWithMaxRetry)
                    {
                        _KPIStatus = KPIStatus.Fail;
                        // The format arguments are the lowercased direction, the connection name,
                        // the URL and the threshold, in that order.
                        message = ResourceText.GetString("REP_CONNECTION_QUEUE_ITEM_KPI_STATUS_ERROR",
                            new object[] { ReplicationDirection.ToString().ToLower(), ConnectionName, this.URL, MaximumThreshold });
                    }
                    else
                    {
                        _KPIStatus = KPIStatus.Pass;
                    }
                }
                catch (ReplicatorException rEx)
                {
                    _KPIStatus = KPIStatus.Warning;
                    message = ResourceText.GetString("REP_CONNECTION_QUEUE_ITEM_KPI_STATUS_WARNING_EXCEPTION", rEx.Message);
                }

                // Each branch above has assigned _KPIStatus by this point, and base.Status is read
                // only after this call when the resultant is built.
                base.internalEvaluate();
                result = new KPIResultantType1(base.Name, base.Id, base.Status, message, base.EvaluationLocation, base.ResultExpiry);
            }

            return result;
        }
        public override void Resolve() { }
        /// <summary>
        /// The output lists name, URL, connection, direction and status, in that order.
        /// </summary>
        public override string ToString()
        {
            return ResourceText.GetString("REP_CONNECTION_QUEUE_ITEM_KPI_OUTPUT", new object[] {
                                                        Name, URL, ConnectionName, ReplicationDirection, Status});
        }
        #endregion
    }
}
