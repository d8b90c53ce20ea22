/*
 * Pings the work item of each busy worker thread in a given pool, skipping threads flagged to run
 * indefinitely, with optional start and end tracing.
 */
using System.Collections.Generic;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.WorkItems
{
    internal class ProcessPingsWorkItem : WorkItem
    {
        /// <summary>
        /// Worker threads whose items Process pings; only the constructor that takes the list
        /// assigns this field.
        /// </summary>
        private List<WorkerThread> _threadPool;

        #region Constructors (2) 

        public ProcessPingsWorkItem(WorkList ParentWorkList)
            : base(ParentWorkList) { }

        public ProcessPingsWorkItem(List<WorkerThread> ThreadPool)
        {
            this._threadPool = ThreadPool;
        }
        #endregion Constructors 

        public override void Process()
        {
            base.Process();

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.ClearThreadContextId();
                GeneralSettings.TraceExecution("Work Item", "Start");
            }

            // Available threads are passed over as well, so only threads that currently hold a
            // work item are pinged.
            foreach (WorkerThread objWorkerThread in _threadPool)
            {
                // skip thread if it is running infinitely
                if (objWorkerThread.IsAvailable == false && !objWorkerThread.runInfinite)  
                    objWorkerThread.PingWorkItem();
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Work Item", "End");
                GeneralSettings.ClearThreadContextId();
            }
        }
    }
}
