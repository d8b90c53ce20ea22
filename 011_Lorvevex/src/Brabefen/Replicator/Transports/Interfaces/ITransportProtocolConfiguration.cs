/*
 * Protocol-level settings for a transport, covering priority, verbosity and retry limit. Settings
 * are written to an XML element under a versioned namespace and imported from a node, and a
 * separate field validation step is provided.
 */
using System.Collections;
using System.Xml;
using Lorvevex.Replicator;

namespace Brabefen.Replicator.Transports.Interfaces
{
    public interface ITransportProtocolConfiguration
    {
        string ProtocolConfigurationString { get; }
        TransportPriority TransportPriority { get; set; }     
        VerbosityLevel VerbosityLevel { get; set;}
        int MaxRetryCount { get; set; }

        XmlElement CreateTransportProtocolConfigurationElement(XmlDocument XmlDocument, string VersionNameSpace);

        void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings);

        void ValidateFields();        
    }
}
