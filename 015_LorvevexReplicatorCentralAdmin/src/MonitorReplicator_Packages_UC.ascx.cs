using Lorvevex.Replicator.WebUICommon;

namespace Lorvevex.Replicator.CentralAdmin
{
    /// <summary>
    /// Packages tab of the Monitor Replicator page; its grid is declared and bound in its markup.
    /// </summary>
    public class MonitorReplicator_Packages_UC : ReplicatorUserControl
    {
        public MonitorReplicator_Packages_UC() : base(WebType.CentralAdmin)
        {
        }
    }
}
