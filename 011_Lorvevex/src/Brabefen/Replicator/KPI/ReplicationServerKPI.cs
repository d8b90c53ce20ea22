/*
 * Checks that the replication engines known to a new Replicator are running. It counts engines in
 * the Started state and reports Pass when all are started, Warning when only some are and Fail
 * when none are. The result carries a link to the Working section of the replicator monitor page,
 * plus this KPI's Recommendation.
 */
using System;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Brabefen.KPI;
using Brabefen.KPI.Resultant;

namespace Brabefen.Replicator.KPI
{
    [Serializable]
    public class ReplicationServerKPI : KPIBase, IKPI
    {
        #region Constructors
        public ReplicationServerKPI()
        {
            _name = ResourceText.GetString("REPLICATION_SERVER_KPI_NAME");
            _description = ResourceText.GetString("REPLICATION_SERVER_KPI_DESC");
        }

        #endregion

        #region Methods
        /// <summary>
        /// Returns null when shouldEvaluate declines; otherwise the replicator is read again on
        /// every call.
        /// </summary>
        public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
        {
            IKPIResultant result = null;
            if (shouldEvaluate(this))
            {
                Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
                string message = string.Empty;

                // Evaluate
                int numRunning = 0;
                // Only the Started state counts as running; every other engine state counts
                // against the total.
                foreach (ReplicationEngine engine in replicator.ReplicationEngines)
                {
                    if (engine.State == ReplicationEngine.EngineState.Started)
                        numRunning++;
                }

                // This test comes first, so with zero engines numRunning 0 equals Count 0 and the
                // result is Pass. Example: 2 of 3 started gives Warning, and 0 of 3 gives Fail.
                if (numRunning == replicator.ReplicationEngines.Count)
                {
                    _KPIStatus = KPIStatus.Pass;
                    message = ResourceText.GetString("REPLICATION_SERVER_KPI_STATUS_PASS");
                }
                else if (numRunning > 0)
                {
                    _KPIStatus = KPIStatus.Warning;
                    message = ResourceText.GetString("REPLICATION_SERVER_KPI_STATUS_WARNING");
                }
                else if (numRunning == 0)
                {
                    _KPIStatus = KPIStatus.Fail;
                    message = ResourceText.GetString("REPLICATION_SERVER_KPI_STATUS_ERROR");
                }

                base.internalEvaluate();
                // The query string opens the monitor page at its Working section.
                string informationSource = Lorvevex.Replicator.Replicator.MonitorReplicatorSPAdminUrl + "?Section=Working";
                result = new KPIResultantType1(base.Name, base.Id, base.Status, message, base.EvaluationLocation, base.ResultExpiry, informationSource);
                result.Recommendation = this.Recommendation;
            }

            return result;
        }
        public override void Resolve() { }
        public override string ToString()
        {
            // The output includes the local machine name, so results from different servers can be
            // told apart.
            return ResourceText.GetString("REPLICATION_SERVER_KPI_OUTPUT", new object[] { Name, System.Environment.MachineName, Status.ToString() });
        }

        #endregion
    }
}
