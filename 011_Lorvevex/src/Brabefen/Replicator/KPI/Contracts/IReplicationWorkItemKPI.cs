/*
 * KPI contract that scopes a configuration KPI to one engine name and one replication direction.
 */
using Brabefen.KPI;
using Brabefen.Replicator.Interfaces;
using Brabefen.KPI.Contracts.Configuration;

namespace Brabefen.Replicator.KPI.Contracts
{
    public interface IReplicationWorkItemKPI : IConfigurationKPI
    {
        string EngineName { get; set; }
        ReplicationDirection Direction { get; set; }
    }
}
