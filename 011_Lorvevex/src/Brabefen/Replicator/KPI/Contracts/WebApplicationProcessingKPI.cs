/*
 * Processing stages that a web application KPI can target, each with display text. Unlike the
 * connection variant, inbound and outbound processing form one combined stage here.
 */
using Brabefen.KPI;
using Brabefen.KPI.Contracts;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.Utilities;
using Brabefen.KPI.Contracts.Configuration;

namespace Brabefen.Replicator.KPI.Contracts
{
    public enum WebApplicationPackageProcessingSettings
    {
        [StringValue("Event Capture")]
        EventCapture,
        [StringValue("Inbound and Outbound Processing")]
        InboundOutboundPackageProcessing
    }

    public interface IWebApplicationProcessingKPI : IConfigurationKPI
    {
        WebApplicationPackageProcessingSettings PackageProcessingSettings { get; set; }
    }
 
}
