/*
 * Asks each publish server's connection to look for changes made since each replication map
 * family's last recorded event row. It also purges stale item locks on every server. The change
 * scan runs only when the softlock license feature is not enabled and the server is enabled and
 * valid.
 */
using Brabefen.Replicator.WorkItems;
using Lorvevex.Replicator.Utilities;
using System;

namespace Lorvevex.Replicator.WorkItems
{
    internal class LookForChangesWorkItem : WorkItem
    {
        public LookForChangesWorkItem()
            : base()
        {

        }

        public LookForChangesWorkItem(WorkList ParentWorkList)
            : base(ParentWorkList)
        {

        }

        public override void Process()
        {
            base.Process();

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.ClearThreadContextId();
                GeneralSettings.TraceExecution("Look For Changes Work Item", "Start");
            }

            using (Replicator rep = new Replicator())
            {
                foreach (Lorvevex.Replicator.PublishServer pSrv in rep.PublishServers)
                {
                    if (!rep.License.IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.SoftlockFeature))
                    {
                        foreach (Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily rmf in pSrv.AllReplicationMapFamilies)
                        {
                            // The old mark is read before UpdateLastEventRowAdded advances it, so
                            // the scan starts from the previous mark. The mark advances even when
                            // the server is disabled or invalid, and the next run starts from the
                            // new mark.
                            System.DateTime lastEventRowCheck = rmf.LastEventRowAdded;
                            rmf.UpdateLastEventRowAdded();

                            if (pSrv.Enabled && pSrv.IsValid)
                            {
                                pSrv.Connection.LookForChanges(rmf.MapFamilyOwner, rmf.Id, lastEventRowCheck);
                            }
                        }
                    }

                    // Lock purging runs for every server, whatever its state and whatever the
                    // license allows.
                    pSrv.purgeStaleItemLocks();
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Look For Changes Work Item", "End");
                GeneralSettings.ClearThreadContextId();
            }
        }
    }
}
