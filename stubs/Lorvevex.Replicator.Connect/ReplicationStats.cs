// Stand-in for the Connect product's ReplicationStats; Connect itself is not installed here.
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Lorvevex.Replicator.Connect
{
    /// <summary>
    /// Counts what the local farm holds.
    /// </summary>
    public class ReplicationStats
    {
        /// <summary>
        /// Returns a document (declaration, then the stats element) with the farm's server, solution and feature counts.
        /// </summary>
        public XmlDocument GetStats()
        {
            SPFarm farm = SPFarm.Local;
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement statsNode = document.CreateElement("Stats");
            statsNode.SetAttribute("Servers", farm.Servers.Count.ToString());
            statsNode.SetAttribute("Solutions", farm.Solutions.Count.ToString());
            statsNode.SetAttribute("FeatureDefinitions", farm.FeatureDefinitions.Count.ToString());
            document.AppendChild(statsNode);
            return document;
        }
    }
}
