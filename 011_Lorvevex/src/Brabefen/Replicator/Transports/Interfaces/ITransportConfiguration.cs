/*
 * Settings contract for one transport. It holds identifiers that tie it to a publish server, a
 * server and a remote virtual server, along with its mode, speed and priority values, its protocol
 * settings, and import from an XML node.
 */
using System;
using System.Xml;
using System.Collections;
using Lorvevex.Replicator;

namespace Brabefen.Replicator.Transports.Interfaces
{
    public interface ITransportConfiguration
    {
        Guid TransportID { get; }

        Guid PublishServerID { get; set; }

        int ServerID { get; set; }

        Guid RemoteVirtualServerID { get; set; }

        TransportMode TransportMode { get; }

        int ActualSpeed { get; set; }

        int ExpectedSpeed { get; set; }

        int Speed { get; }

        int Priority { get; set; }

        ITransportProtocolConfiguration ProtocolConfiguration { get; }

        void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings);

    }
}
