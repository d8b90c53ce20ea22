// Stand-in for the Connect product's ReplicationData (farm data and Connect licences); Connect itself is not installed here.
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Lorvevex.Replicator.Connect
{
    /// <summary>
    /// Describes the local farm as Connect sees it.
    /// </summary>
    public class ReplicationData
    {
        /// <summary>
        /// Returns a document (declaration, then the farm element) naming the local farm and its servers.
        /// </summary>
        public XmlDocument GetFarmData()
        {
            SPFarm farm = SPFarm.Local;
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement farmNode = document.CreateElement("Farm");
            farmNode.SetAttribute("ID", farm.Id.ToString());
            farmNode.SetAttribute("Name", farm.Name);
            farmNode.SetAttribute("BuildVersion", farm.BuildVersion.ToString());
            foreach (SPServer server in farm.Servers)
            {
                XmlElement serverNode = document.CreateElement("Server");
                serverNode.SetAttribute("Name", server.Name);
                serverNode.SetAttribute("Address", server.Address);
                farmNode.AppendChild(serverNode);
            }
            document.AppendChild(farmNode);
            return document;
        }

        /// <summary>
        /// Returns the Connect licences installed on this farm: none, as Connect is not installed.
        /// </summary>
        public string GetConnectLicenses()
        {
            return string.Empty;
        }
    }
}
