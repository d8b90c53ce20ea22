/*
 * Defines whether a package status KPI is local or global, using the lowercase StringValue texts.
 * Also defines the KPI contract that pairs a package status with a direction and that scope.
 */
using Brabefen.KPI;
using Brabefen.Replicator.Interfaces;
using Brabefen.KPI.Contracts.Configuration;

namespace Brabefen.Replicator.KPI.Contracts
{
    public enum PackageStatusType{
        [Lorvevex.Replicator.Utilities.StringValue("local")]
        Local,
        [Lorvevex.Replicator.Utilities.StringValue("global")]
        Global        
    }   
    
    public interface IReplicationPackageKPI : IConfigurationKPI
    {
        PackageStatus ReplicationPackageStatus  { get; set; }
        ReplicationDirection ReplicationDirection { get; set; }
        PackageStatusType ReplicationPackageStatusType { get; set; }        
    }
}
