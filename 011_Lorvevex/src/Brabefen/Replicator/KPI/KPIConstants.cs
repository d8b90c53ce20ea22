using System;

namespace Brabefen.Replicator.KPI
{
    /// <summary>
    /// The owner ids of the replicator's two stock KPI sets: the status set and the history set.
    /// The sets are stored and looked up by these ids (as strings), and the stock settings
    /// manifest names its sets by them.
    /// </summary>
    public static class KPIConstants
    {
        public static readonly Guid KPI_SET_REPLICATOR_STATUS_ID = new Guid("f37456b1-c424-4f2e-8693-56aed4d9f27c");
        public static readonly Guid KPI_SET_REPLICATOR_HISTORY_ID = new Guid("10bae111-865b-4101-80d7-7ed727638feb");
    }
}
