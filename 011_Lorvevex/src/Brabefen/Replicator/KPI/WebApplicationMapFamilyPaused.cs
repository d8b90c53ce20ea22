/*
 * Per-server check that reports whether any replication map family on the publishing server is
 * paused. Evaluate sets Warning when at least one family is paused and Pass when none are. It sets
 * Fail when reading the families raises a ReplicatorException. It then builds a result carrying
 * the status and any detail text. The constructor loads the name and description from resources.
 */
using Brabefen.Replicator.Interfaces;
using System;

namespace Brabefen.Replicator.KPI
{
    [Serializable]
    public class WebApplicationMapFamilyPaused : ReplicatorKPIBase
    {
        public WebApplicationMapFamilyPaused()
        {
            _name = Lorvevex.Replicator.Utilities.ResourceText.GetString("REP_MAP_FAMILIES_PAUSED_KPI_NAME");
            _description = Lorvevex.Replicator.Utilities.ResourceText.GetString("REP_MAP_FAMILIES_PAUSED_KPI_DESC");
        }

        public override Brabefen.KPI.Resultant.IKPIResultant Evaluate(Predicate<Brabefen.KPI.IKPI> shouldEvaluate)
        {
            Brabefen.KPI.Resultant.IKPIResultant resultant = null;
            // When the predicate declines, nothing is evaluated and null is returned, so callers
            // must allow for a null result.
            if (shouldEvaluate(this))
            {
                string additionalInfo = string.Empty;

                try
                {
                    bool anyPaused = false;

                    // The loop stops at the first paused family. A server with no families ends as
                    // Pass.
                    foreach (IReplicationMapFamily mapFamily in PublishServer.AllReplicationMapFamilies)
                    {
                        if (mapFamily.IsPaused)
                        {
                            anyPaused = true;

                            break;
                        }
                    }

                    if (anyPaused)
                    {
                        _KPIStatus = Brabefen.KPI.KPIStatus.Warning;

                        additionalInfo = Lorvevex.Replicator.Utilities.ResourceText.GetString("REP_MAP_FAMILIES_PAUSED_KPI_WARNING", this.URL);
                    }
                    else
                    {
                        _KPIStatus = Brabefen.KPI.KPIStatus.Pass;
                    }
                }
                catch (ReplicatorException ex)
                {
                    // Only ReplicatorException is caught here, and its message goes into the
                    // detail text. Any other exception leaves Evaluate without a result.
                    _KPIStatus = Brabefen.KPI.KPIStatus.Fail;
                    additionalInfo = Lorvevex.Replicator.Utilities.ResourceText.GetString("REP_MAP_FAMILIES_PAUSED_KPI_STATUS_ERROR", this.URL, ex.Message);
                }

                // Runs after the status is set and before the result is built from Status.
                base.internalEvaluate();
                resultant = new Brabefen.KPI.Resultant.KPIResultantType1(this.Name, this.Id, this.Status, additionalInfo, this.EvaluationLocation, this.ResultExpiry);
            }

            return resultant;
        }

        public override string ToString()
        {
            return Lorvevex.Replicator.Utilities.ResourceText.GetString("REP_MAP_FAMILIES_PAUSED_KPI_OUTPUT", this.Name, this.URL, this.Status.ToString());
        }
    }
}
