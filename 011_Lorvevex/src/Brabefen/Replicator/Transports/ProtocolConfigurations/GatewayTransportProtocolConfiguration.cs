/*
 * Configuration for the gateway transport, with no settings of its own; both constructors only
 * hand off to the base class.
 */
using System;

using Brabefen.Replicator.Transports.ProtocolConfigurations;

namespace Brabefen.Replicator.Transports.ProtocolConfigurations
{
    [Serializable]
    public class GatewayTransportProtocolConfiguration : TransportProtocolConfiguration
    {

        public GatewayTransportProtocolConfiguration()
        {
        }
        public GatewayTransportProtocolConfiguration(string ProtocolConfigurationString)
            : base(ProtocolConfigurationString)
        {

        }
    }
}
