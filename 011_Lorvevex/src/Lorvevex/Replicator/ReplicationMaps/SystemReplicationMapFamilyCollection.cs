/*
 * Loads the system-type replication map families of one publish server into the inherited
 * collection's data set, reading them through a data-access object that is disposed after the
 * query.
 */
namespace Lorvevex.Replicator.ReplicationMaps
{
    using Brabefen.Licensing;
    using Brabefen.Replicator;
    using Brabefen.Replicator.Interfaces;
    using Lorvevex.Replicator.Data;
    using Lorvevex.Replicator.Utilities.Databases;
    using MEW = Brabefen.Replicator;

    internal class SystemReplicationMapFamilyCollection : ReplicationMapFamiliesCollection
    {
        internal SystemReplicationMapFamilyCollection(Replicator Replicator, PublishServer PublishServer, Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase Database, BaseObject ParentObject)
            : base(Replicator, PublishServer, Database, ParentObject)
        {

        }

        protected override void retrieveRowsFromDB()
        {
            Lorvevex.Replicator.Data.ReplicationMapFamiliesDAL dal = new Lorvevex.Replicator.Data.ReplicationMapFamiliesDAL(Replicator, this.ReplicatorDatabase);
            // Disposes the data-access object even if the query throws; collectionDataSet then
            // keeps its earlier value.
            using (dal)
            {
                // Filters by this publish server's ID and the System family type.
                this.collectionDataSet = dal.GetAllReplicationMapFamilies(PublishServer.ID, MapFamilyType.System);
            }
        }
    }
}
