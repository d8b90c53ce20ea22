/*
 * Defines the package processing stages that a connection KPI can target, each with a display
 * string given through StringValue. Also defines the KPI contract that ties a connection name and
 * a replication direction to one of those stages.
 */
using Brabefen.KPI;
using Brabefen.KPI.Contracts;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.Utilities;
using Brabefen.KPI.Contracts.Configuration;


namespace Brabefen.Replicator.KPI.Contracts
{
    public enum ConnectionPackageProcessingSettings
    {
        [StringValue("Event Capture")]
        EventCapture,
        [StringValue("Inbound Processing")]
        InboundProcessing,
        /// <summary>
        /// The member name OutboundPackaging differs from its display text, so code that matches on
        /// the string sees "Outbound Processing".
        /// </summary>
        [StringValue("Outbound Processing")]
        OutboundPackaging
    }

    public interface IReplicationConnectionKPI : IConfigurationKPI
    {
       
        string ConnectionName { get; set; } 
        ReplicationDirection ReplicationDirection { get; set; }
        ConnectionPackageProcessingSettings PackageProcessingSettings { get; set; }

    }
 
}
