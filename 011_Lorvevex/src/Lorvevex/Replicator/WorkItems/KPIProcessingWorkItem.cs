using System;
using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.WorkItems
{
    /// <summary>
    /// The KPI processing job: evaluates the local farm's KPI sets of the engine (each set when its
    /// own schedule is due), saves their results and runs their alert triggers.
    /// </summary>
    internal class KPIProcessingWorkItem : WorkItem
    {
        public KPIProcessingWorkItem() { }

        public override void Process()
        {
            base.Process();

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.ClearThreadContextId();
                GeneralSettings.TraceExecution("Work Item", "Start");
            }

            Lorvevex.Replicator.Replicator objReplicator = new Lorvevex.Replicator.Replicator();
            using (objReplicator)
            {
                try
                {
                    objReplicator.LocalFarmKPISets.Evaluate(this.Engine.Name);
                }
                catch (Exception exception)
                {
                    ReplicatorException.LogErrorException(exception);
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Work Item", "End");
                GeneralSettings.ClearThreadContextId();
            }
        }
    }
}
