/*
 * Holds a set of package filters and passes them to the replication packages data layer, both when
 * the base collection reloads its rows and when a caller asks for the error count under the same
 * filters. Both paths cast the parent object to PublishServer, so a parent of any other type
 * throws InvalidCastException, and the server's ID is always the first argument to the query.
 * Callers set the public filter properties before the rows are read or the count is taken, and the
 * constructor supplies the starting values.
 */
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities.Databases;
using System;
namespace Lorvevex.Replicator
{
    public class FilteredReplicationPackageCollection : ReplicationPackageCollection
    {
        /// <summary>
        /// Fixes the three base flags as false, true, false and gives each filter a starting value:
        /// Guid.Empty for ReplicationGroup and ReplicationMapFamily, -1 for Server, -100 for
        /// PackageState, null for every nullable filter and both strings, and 0 for RowCount.
        /// DebugLevel is not assigned, so it keeps the int default of 0.
        /// </summary>
        internal FilteredReplicationPackageCollection(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, System.Guid VirtualServerID) : base(Replicator, Database, ParentObject, VirtualServerID, false, true, false)
        {
            this.ReplicationGroup = System.Guid.Empty;
            this.Server = -1;
            this.PackageState = -100;
            this.ReplicationMapFamily = System.Guid.Empty;
            this.Direction = null;
            this.Classification = null;
            this.ClassificationQueueID = null;
            this.LocalStatus = null;
            this.RemoteStatus = null;
            this.ReplicationMapName = null;
            this.QueueSetName = null;
            this.ModifiedCollection = null;
            this.WebID = null;
            this.SequenceKey = null;
            this.RowCount = 0;
        }

        public int PackageState { get; set; }

        public Guid ReplicationGroup { get; set; }

        public int Server { get; set; }

        public Guid ReplicationMapFamily { get; set; }

        public int? Direction { get; set; }

        public Guid? Classification { get; set; }

        public int? ClassificationQueueID { get; set; }

        public int? LocalStatus { get; set; }

        public int? RemoteStatus { get; set; }

        public DateTime? ModifiedCollection { get; set; }

        public string ReplicationMapName { get; set; }

        public Guid? WebID { get; set; }

        public string QueueSetName { get; set; }

        public Guid? SequenceKey { get; set; }

        public int DebugLevel { get; set; }

        public int RowCount { get; set; }

        /// <summary>
        /// Fills collectionDataSet from the data layer. The DAL is created for each call and the
        /// using block disposes it when the query returns or throws.
        /// </summary>
        protected override void retrieveRowsFromDB()
        {
            ReplicationPackagesDAL db = new ReplicationPackagesDAL(this.Replicator, this.ReplicatorDatabase);
            using (db)
            {
                PublishServer ps = (PublishServer)this._ParentObject;

                // A set ModifiedCollection is converted to UTC before the query: a Local value is
                // shifted by the machine's offset, an Unspecified one is treated as local, and a
                // Utc one passes unchanged. When it is null, the null is passed on as is.
                if (this.ModifiedCollection.HasValue)
                    this.collectionDataSet = db.GetFilteredReplicationPackages(ps.ID, this.WebID, this.ReplicationGroup, this.Server, this.ReplicationMapFamily, this.PackageState, this.ModifiedCollection.Value.ToUniversalTime(), this.Direction, this.Classification, this.ClassificationQueueID, this.LocalStatus, this.RemoteStatus, this.QueueSetName, this.ReplicationMapName, this.SequenceKey, this.DebugLevel, this.RowCount);
                else
                    this.collectionDataSet = db.GetFilteredReplicationPackages(ps.ID, this.WebID, this.ReplicationGroup, this.Server, this.ReplicationMapFamily, this.PackageState, this.ModifiedCollection, this.Direction, this.Classification, this.ClassificationQueueID, this.LocalStatus, this.RemoteStatus, this.QueueSetName, this.ReplicationMapName, this.SequenceKey, this.DebugLevel, this.RowCount);
            }
        }

        /// <summary>
        /// Uses the same filters and UTC handling as retrieveRowsFromDB but leaves out DebugLevel
        /// and RowCount, so changing those two affects which rows are fetched and not the count.
        /// </summary>
        public int GetFilteredPackageErrorCount()
        {
            ReplicationPackagesDAL db = new ReplicationPackagesDAL(this.Replicator, this.ReplicatorDatabase);
            using (db)
            {
                PublishServer ps = (PublishServer)this._ParentObject;

                if (this.ModifiedCollection.HasValue)
                    return db.GetFilteredPackagesErrorCount(ps.ID, this.WebID, this.ReplicationGroup, this.Server, this.ReplicationMapFamily, this.PackageState, this.ModifiedCollection.Value.ToUniversalTime(), this.Direction, this.Classification, this.ClassificationQueueID, this.LocalStatus, this.RemoteStatus, this.QueueSetName, this.ReplicationMapName, this.SequenceKey);
                else
                    return db.GetFilteredPackagesErrorCount(ps.ID, this.WebID, this.ReplicationGroup, this.Server, this.ReplicationMapFamily, this.PackageState, this.ModifiedCollection, this.Direction, this.Classification, this.ClassificationQueueID, this.LocalStatus, this.RemoteStatus, this.QueueSetName, this.ReplicationMapName, this.SequenceKey);
            }
        }
    }
}
