/*
 * Reads BITS transfer options from the attributes of a <BITS> element; any attribute absent from
 * the XML keeps its initializer default (retry delay 300, retry timeout 600, package size
 * 1,000,000,000).
 */
using System.Xml.Serialization;
using Brabefen.Connections;

namespace Lorvevex.Replicator.Utilities
{
    [XmlRoot("BITS")]
    public class BITSSettings
    {
        [XmlAttribute(DataType = "boolean", AttributeName = "OptimizeForAdaptiveNetworks")]
        public bool OptimizeForAdaptiveNetworks;

        [XmlAttribute(DataType = "int", AttributeName = "RetryDelay")]
        public int RetryDelay = 300;

        [XmlAttribute(DataType = "int", AttributeName = "RetryTimeOut")]
        public int RetryTimeOut = 600;

        [XmlAttribute(DataType = "long", AttributeName = "MaxPackageSize")]
        public long MaxPackageSize = 1000000000L;
    }
}
