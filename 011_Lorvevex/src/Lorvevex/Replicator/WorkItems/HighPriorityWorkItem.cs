/*
 * Replicates one high-priority package to a single server of the publish server named by WebAppId.
 * The using block disposes the Replicator even when a step throws. Nothing is caught here, so a
 * failed lookup or replication reaches the caller.
 */
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.WorkItems
{
    internal class HighPriorityWorkItem : WorkItem
    {
        #region Constructors (1) 

        public HighPriorityWorkItem(WorkList ParentWorkList)
            : base(ParentWorkList) { }
        #endregion Constructors 

        #region Methods (1) 

        // Public Methods (1) 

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
                PublishServer objPublishServer = objReplicator.PublishServers.GetPublishServerByID(this.WebAppId);

                if (objPublishServer.Enabled && objPublishServer.IsValid)
                {
                    // Families and maps are reloaded first, and replication runs only when both
                    // are non-empty afterwards.
                    objPublishServer.AllReplicationMapFamilies.Refresh();
                    objPublishServer.AllReplicationMaps.Refresh();

                    if (objPublishServer.AllReplicationMapFamilies.Count > 0
                        && objPublishServer.AllReplicationMaps.Count > 0)
                    {
                        Server objServer = objPublishServer.Servers[this.ServerId];
                        // Marks the server as run by this item's engine before replicating the
                        // package identified by PackageSequenceKey within ReplicationMapFamilyId.
                        objServer.RunningEngine = this.Engine.Name;
                        objServer.ReplicateHighPriority(this, this.PackageSequenceKey, this.ReplicationMapFamilyId);
                    }
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Work Item", "End");
                GeneralSettings.ClearThreadContextId();
            }
        } 

        #endregion Methods 
    }
}
