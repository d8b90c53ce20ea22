using System;
using System.Collections.Generic;
using Lorvevex.Common;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator.WorkItems
{
    /// <summary>
    /// An engine's share of the farm's work, kept in the WorkItems table of the config database:
    /// the engine retrieves the items it may run, accepts each before running it, pings it while it
    /// runs and completes it when done. A finished item is deleted from the list; a failed one is
    /// completed but kept, so the failure stays on record.
    /// </summary>
    public class WorkList
    {
        private readonly ReplicationEngine _engine;

        public WorkList(ReplicationEngine Engine)
        {
            this._engine = Engine;
        }

        public ReplicationEngine Engine
        {
            get { return this._engine; }
        }

        /// <summary>
        /// Retrieves up to MaxJobCount work items for the engine and builds each as the work item
        /// class of its type. Rows of another type are left out: the engine runs its other jobs on
        /// its own schedule.
        /// </summary>
        public List<WorkItem> Retrieve(int MaxJobCount)
        {
            List<WorkItem> workItems = new List<WorkItem>();
            WorkItemsDS workItemsDS;
            using (WorkListDAL dal = this.createDAL())
            {
                workItemsDS = dal.RetrieveWorkList(this._engine.Name, MaxJobCount,
                    TimeSpan.FromMilliseconds(this._engine.Replicator.Settings.ServiceSettings.WorkItemPingTolerance),
                    this.minReplicationInterval());
            }
            foreach (WorkItemsDS.WorkItemsRow row in workItemsDS.WorkItems)
            {
                WorkItem workItem = Enum.IsDefined(typeof(WorkItemType), row.WorkItemType) ? this.create((WorkItemType)Enum.Parse(typeof(WorkItemType), row.WorkItemType)) : null;
                if (workItem != null)
                {
                    workItem.loadRow(row);
                    workItems.Add(workItem);
                }
            }
            return workItems;
        }

        /// <summary>
        /// Takes the work item for this engine; it must be accepted before it runs.
        /// </summary>
        public DateTime Accept(WorkItem WorkItem)
        {
            DateTime acceptedTime;
            using (WorkListDAL dal = this.createDAL())
            {
                dal.AcceptWorkItem(WorkItem, out acceptedTime);
            }
            return acceptedTime;
        }

        /// <summary>
        /// Tells the work list that the running work item is still alive.
        /// </summary>
        public DateTime Ping(WorkItem WorkItem)
        {
            DateTime updatedTime;
            using (WorkListDAL dal = this.createDAL())
            {
                dal.UpdateWorkItem(WorkItem, out updatedTime);
            }
            return updatedTime;
        }

        internal void UpdateActiveItem(WorkItem WorkItem, Guid ActiveItemId, string Description)
        {
            using (WorkListDAL dal = this.createDAL())
            {
                dal.UpdateWorkItemActiveItemId(WorkItem, ActiveItemId, Description);
            }
        }

        /// <summary>
        /// Completes the work item: a finished one is deleted from the list, a failed one is kept.
        /// </summary>
        public DateTime Complete(WorkItem WorkItem, bool Failed)
        {
            DateTime completedTime;
            using (WorkListDAL dal = this.createDAL())
            {
                dal.CompleteWorkItem(WorkItem, !Failed, out completedTime);
            }
            return completedTime;
        }

        private WorkListDAL createDAL()
        {
            return new WorkListDAL(this._engine.Replicator, this._engine.Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
        }

        /// <summary>
        /// The shortest interval, in milliseconds, between two runs of a map family's replication:
        /// none when the licence allows an unrestricted interval, else the basic edition's.
        /// </summary>
        private double minReplicationInterval()
        {
            if (this._engine.Replicator.License.IsEnabledFeature(LicenseFeatureType.UnrestrictedReplicationInterval))
            {
                return 0;
            }
            return TimeSpan.FromSeconds(ReplicationMap.BASICEDITIONINTERVAL).TotalMilliseconds;
        }

        private WorkItem create(WorkItemType Type)
        {
            switch (Type)
            {
                case WorkItemType.Outbound:
                    return new OutboundWorkItem(this);
                case WorkItemType.Inbound:
                    return new InboundWorkItem(this);
                case WorkItemType.HighPriority:
                    return new HighPriorityWorkItem(this);
                default:
                    return null;
            }
        }
    }
}
