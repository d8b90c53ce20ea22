/*
 * A KPI set collection that overrides row loading to fill the inherited _dsKPISets with the admin
 * farm status KPI sets, fetched through a KPISetsDAL.
 */
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities.Databases;

namespace Brabefen.Replicator.KPI
{
    public class AdminFarmStatusReplicatorKPISetCollection : ReplicatorKPISetCollection
    {
        internal AdminFarmStatusReplicatorKPISetCollection(Lorvevex.Replicator.Replicator Replicator, ReplicatorDatabase Database, Lorvevex.Replicator.BaseObject ParentObject)
            : base(Replicator, Database, ParentObject)
        {
        }

        internal AdminFarmStatusReplicatorKPISetCollection() { }

        protected override void retrieveRowsFromDB()
        {
            KPISetsDAL oAdapter = new KPISetsDAL(this.Replicator, ReplicatorDatabase);
            // The using block disposes the adapter right after its single fetch, so it is not kept
            // open.
            using (oAdapter)
            {
                _dsKPISets = oAdapter.GetAdminFarmStatusKPISets();
            }
        }
    }
}
