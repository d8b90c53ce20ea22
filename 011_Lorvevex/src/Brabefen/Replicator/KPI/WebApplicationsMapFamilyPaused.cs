/*
 * Groups one map-family pause check per SPPublishServer into an enabled, named set with schedule
 * 60. generateKPISet walks the configured publishing servers and filters out those that are not
 * enabled or not valid. For each remaining server it creates a WebApplicationMapFamilyPaused check
 * scoped to that server's web application URL.
 */
using Lorvevex.Replicator;
using Brabefen.KPI;
using System;

namespace Brabefen.Replicator.KPI
{
    [Serializable]
    public class WebApplicationsMapFamilyPaused : DynamicKPIBase
    {
        public WebApplicationsMapFamilyPaused()
        {
            _name = Lorvevex.Replicator.Utilities.ResourceText.GetString("WEB_APPS_REP_MAP_FAMILIES_PAUSED_KPI_NAME");
            _description = Lorvevex.Replicator.Utilities.ResourceText.GetString("WEB_APPS_REP_MAP_FAMILIES_PAUSED_KPI_DESC");
        }

        public override void Resolve()
        {
        }

        /// <summary>
        /// Replaces any previous set. Servers that fail the test below add nothing, so the set is
        /// empty when none qualify.
        /// </summary>
        internal override void generateKPISet()
        {
            _kpiSet = new KPISet();
            _kpiSet.Enabled = true;
            _kpiSet.Name = Lorvevex.Replicator.Utilities.ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_MAP_FAMILIES_PAUSED_NAME");
            _kpiSet.EvaluationSchedule = 60;
            _kpiSet.OwnerId = this.OwnerId;
            _kpiSet.ContainerId = this.ContainerId;

            using (Lorvevex.Replicator.Replicator repl = new Lorvevex.Replicator.Replicator())
            {
                foreach (PublishServer srv in repl.PublishServers)
                {
                    if (srv.Enabled && srv.IsValid && srv is SPPublishServer)
                    {
                        string kpiName = Lorvevex.Replicator.Utilities.ResourceText.GetString("REPLICATOR_KPI_STATUS_REP_MAP_FAMILIES_PAUSED_NAME", srv.Url);
                        // The child is created by assembly and type name and named from the server
                        // URL. The created check must implement ISPContextKPI, or the casts below
                        // throw.
                        IKPI kpi = Lorvevex.Replicator.KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.WebApplicationMapFamilyPaused", true, kpiName, false, srv.ID.ToString(), srv.ID);
                        ((Brabefen.KPI.Contracts.Configuration.ISPContextKPI)kpi).Scope = Brabefen.KPI.Contracts.Configuration.SPScope.WebApplication;
                        ((Brabefen.KPI.Contracts.Configuration.ISPContextKPI)kpi).URL = srv.Url;
                        _kpiSet.Add(kpi);
                    }
                }
            }
        }

        internal override string kpiStatusPassMessage
        {
            get
            {
                return Lorvevex.Replicator.Utilities.ResourceText.GetString("REPLICATOR_KPI_SET_REP_MAP_FAMILIES_PAUSED_STATUS_PASS");
            }
        }
    }
}
