using System;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// The cancelled and soft deleted packages of a publish server, which the clean-up removes.
    /// </summary>
    public class CancelledPackageCollection : ReplicationPackageCollection
    {
        internal CancelledPackageCollection(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, Guid VirtualServerID)
            : base(Replicator, Database, ParentObject, VirtualServerID, false, false, false)
        {
        }

        /// <summary>
        /// The parent object must be a PublishServer.
        /// </summary>
        protected override void retrieveRowsFromDB()
        {
            ReplicationPackagesDAL dal = new ReplicationPackagesDAL(this.Replicator, this.ReplicatorDatabase);
            using (dal)
            {
                this.collectionDataSet = dal.GetCancelledReplicationPackages(((PublishServer)this._ParentObject).ID);
            }
        }

        /// <summary>
        /// Deletes the packages whose connections allow the purge, at most Threshold of them in one
        /// pass. Force deletes every listed package without that check or limit. A package that
        /// fails to delete is left for the next pass.
        /// </summary>
        public void ClearCancelledPackages(bool Force, short Threshold)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("CancelledPackageCollection::ClearCancelledPackages", "Start", Threshold.ToString());
            }

            int cleared = 0;
            foreach (ReplicationPackage package in this)
            {
                if (!Force && cleared >= Threshold)
                {
                    break;
                }
                try
                {
                    if (Force || package.isPurgeOK())
                    {
                        package.Delete(false);
                        cleared++;
                    }
                }
                catch (Exception ex)
                {
                    Brabefen.Replicator.ReplicatorException.LogException(ex, "CancelledPackageCollection::ClearCancelledPackages", package.PackageID.ToString());
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("CancelledPackageCollection::ClearCancelledPackages", "End", cleared.ToString());
            }
        }
    }
}
