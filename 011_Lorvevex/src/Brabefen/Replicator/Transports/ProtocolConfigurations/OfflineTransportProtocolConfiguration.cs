/*
 * Configuration for the offline transport, with no settings of its own; both constructors only
 * defer to the base class, and OfflineTransport ignores the configuration passed to it.
 */
using System;

using Brabefen.Replicator.Transports.ProtocolConfigurations;

namespace Brabefen.Replicator.Transports.ProtocolConfigurations
{
    [Serializable]
    public class OfflineTransportProtocolConfiguration : TransportProtocolConfiguration
    {

        public OfflineTransportProtocolConfiguration()
        {
        }
        public OfflineTransportProtocolConfiguration(string ProtocolConfigurationString)
            : base(ProtocolConfigurationString)
        {

        }


    }
}
