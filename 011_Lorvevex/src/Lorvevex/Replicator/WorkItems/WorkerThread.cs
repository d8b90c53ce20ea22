using System;
using System.Threading;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.WorkItems
{
    /// <summary>
    /// A thread of the replication engine. A pool thread runs one work list item at a time, handed
    /// to it with <see cref="Start"/>, and completes the item on the work list when it is done, or
    /// marks it failed when it throws. A scheduled thread (<see cref="runInfinite"/>) runs one job
    /// of the engine over and over, pausing its interval between runs, until the engine stops.
    /// </summary>
    public class WorkerThread
    {
        private readonly WaitHandle _stopEvent;
        private readonly AutoResetEvent _workReady = new AutoResetEvent(false);
        private readonly bool _runInfinite;
        private readonly int _interval;
        private readonly Thread _thread;
        private WorkItem _workItem;

        /// <summary>
        /// A pool thread; it ends once StopEvent is set and its current item is done.
        /// </summary>
        public WorkerThread(WaitHandle StopEvent)
        {
            this._stopEvent = StopEvent;
            this._thread = new Thread(this.runPool);
            this._thread.IsBackground = true;
            this._thread.Start();
        }

        /// <summary>
        /// A scheduled thread running the job every Interval milliseconds until StopEvent is set.
        /// </summary>
        public WorkerThread(WaitHandle StopEvent, WorkItem ScheduledJob, int Interval)
        {
            this._stopEvent = StopEvent;
            this._runInfinite = true;
            this._workItem = ScheduledJob;
            this._interval = Interval;
            this._thread = new Thread(this.runScheduled);
            this._thread.IsBackground = true;
            this._thread.Start();
        }

        /// <summary>
        /// True for a thread that repeats one scheduled job instead of taking work list items.
        /// </summary>
        public bool runInfinite
        {
            get { return this._runInfinite; }
        }

        /// <summary>
        /// True when the pool thread has no work item.
        /// </summary>
        public bool IsAvailable
        {
            get { return !this._runInfinite && this._workItem == null; }
        }

        /// <summary>
        /// The work item the thread is running, if any.
        /// </summary>
        public WorkItem WorkItem
        {
            get { return this._workItem; }
        }

        /// <summary>
        /// Hands an accepted work list item to the available pool thread.
        /// </summary>
        public void Start(WorkItem WorkItem)
        {
            if (!this.IsAvailable)
            {
                throw new InvalidOperationException("The worker thread is busy.");
            }
            this._workItem = WorkItem;
            this._workReady.Set();
        }

        /// <summary>
        /// Tells the work list that the thread's work item is still running.
        /// </summary>
        public void PingWorkItem()
        {
            WorkItem workItem = this._workItem;
            if (workItem != null && workItem.ParentWorkList != null)
            {
                try
                {
                    workItem.ParentWorkList.Ping(workItem);
                }
                catch (Exception ex)
                {
                    Brabefen.Replicator.ReplicatorException.LogException(ex, "Worker Thread", "Ping work item " + workItem.Id);
                }
            }
        }

        /// <summary>
        /// Waits up to Timeout milliseconds for the thread to end; true when it has.
        /// </summary>
        public bool Join(int Timeout)
        {
            return this._thread.Join(Timeout);
        }

        private void runPool()
        {
            WaitHandle[] handles = new WaitHandle[] { this._workReady, this._stopEvent };
            while (WaitHandle.WaitAny(handles) == 0)
            {
                WorkItem workItem = this._workItem;
                bool failed = false;
                try
                {
                    workItem.Process();
                }
                catch (Exception ex)
                {
                    failed = true;
                    Brabefen.Replicator.ReplicatorException.LogException(ex, "Worker Thread", workItem.GetType().Name + " " + workItem.Id);
                }
                try
                {
                    workItem.ParentWorkList.Complete(workItem, failed);
                }
                catch (Exception ex)
                {
                    Brabefen.Replicator.ReplicatorException.LogException(ex, "Worker Thread", "Complete work item " + workItem.Id);
                }
                finally
                {
                    GeneralSettings.ClearThreadContextId();
                    this._workItem = null;
                }
            }
        }

        private void runScheduled()
        {
            do
            {
                try
                {
                    this._workItem.Process();
                }
                catch (Exception ex)
                {
                    Brabefen.Replicator.ReplicatorException.LogException(ex, "Worker Thread", this._workItem.GetType().Name);
                }
                finally
                {
                    GeneralSettings.ClearThreadContextId();
                }
            }
            while (!this._stopEvent.WaitOne(this._interval));
        }
    }
}
