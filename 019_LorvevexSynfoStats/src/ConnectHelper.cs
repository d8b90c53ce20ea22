using System;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Connect;

namespace Lorvevex.SynfoStats
{
    /// <summary>
    /// Builds the Connect section of the diagnostic XML from replication farm data, statistics,
    /// licences and, when asked, replicated events.
    /// </summary>
    internal class ConnectHelper
    {
        #region properties declaration

        /// <summary>
        /// property used to determine whether to include Replicator Events or not
        /// </summary>
        bool _includeRepEvents;

        /// <summary>
        /// property used to return the number of days to retrieve events for
        /// </summary>
        int _numDays;

        #endregion

        #region properties impementation

        /// <summary>
        /// property used to determine whether to include Replicator Events or not
        /// </summary>
        public bool IncludeRepEvents
        {
            get { return _includeRepEvents; }
            set { _includeRepEvents = value; }
        }

        /// <summary>
        /// property used to return the number of days to retrieve events for
        /// </summary>
        public int NumberOfDays
        {
            get { return _numDays; }
            set { _numDays = value; }
        }

        #endregion

        #region Main Class(es) constructor

        /// <summary>
        /// Works solely with Connect
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="xmlSynfoStatsNode"></param>
        public void ProcessConnect(ref XmlDocument xmlDoc, ref XmlElement xmlSynfoStatsNode)
        {
            //Root element, container of all elements
            XmlElement xmlLorvevexNode = xmlDoc.CreateElement("Lorvevex");
            //Section element, first container part of xmlElement data
            XmlElement xmlConnectNode = xmlDoc.CreateElement("Connect");
            XmlElement xmlFarmInfoNode = xmlDoc.CreateElement("FarmInfo");
            XmlElement xmlStatsInfoNode = xmlDoc.CreateElement("StatsInfo");
            XmlElement xmlLicensesInfoNode = xmlDoc.CreateElement("LicensesInfo");

            //Get Connect Farm Info
            XmlElement connectFarmInfo = GetConnectFarmInfo();
            //Get Connect Stats Info
            XmlElement connectStatsInfo = GetConnectStatsInfo();
            //Get Connect License info
            XmlElement connectLicensesInfo = xmlDoc.CreateElement("Licenses");
            // The licence data is set as inner text, so any markup in the returned string is
            // escaped rather than added as child elements.
            connectLicensesInfo.InnerText = GetConnectLicensesInfo();

            // Elements returned by the helpers belong to other documents, so they must be imported
            // before they can be appended here.
            xmlFarmInfoNode.AppendChild(xmlDoc.ImportNode(connectFarmInfo, true));
            xmlStatsInfoNode.AppendChild(xmlDoc.ImportNode(connectStatsInfo, true));
            xmlLicensesInfoNode.AppendChild(connectLicensesInfo);

            xmlConnectNode.AppendChild(xmlFarmInfoNode);
            xmlConnectNode.AppendChild(xmlStatsInfoNode);
            xmlConnectNode.AppendChild(xmlLicensesInfoNode);

            //replicatedEvent node is optional
            if (_includeRepEvents)
            {
                XmlElement xmlReplicEvents = xmlDoc.CreateElement("ReplicatedEventsInfo");

                // Without a day count the range runs from midnight today up to now; for example,
                // NumberOfDays 3 starts it at midnight three days back.
                DateTime startDate = DateTime.Today;
                DateTime endDate = DateTime.Now;

                //number of days of events to look at, default 0 = just use today
                if (_numDays > 0)
                {
                    // Only positive counts widen the range; zero or negative values keep today
                    // only.
                    startDate = DateTime.Today.AddDays(_numDays * -1);
                }

                //Get the replicated events
                XmlElement repEvents = GetReplicatedEventsInfo(startDate.ToUniversalTime(), endDate.ToUniversalTime(), null);

                // The events element is created in its own document, so it is imported like the
                // farm and stats elements.
                xmlReplicEvents.AppendChild(xmlDoc.ImportNode(repEvents, true));
                xmlConnectNode.AppendChild(xmlReplicEvents);
            }

            //Wrap all Product Nodes in a Lorvevex element
            xmlLorvevexNode.AppendChild(xmlConnectNode);
            //finally add complete section to SynfoStats data for processing later
            xmlSynfoStatsNode.AppendChild(xmlLorvevexNode);
        }

        /// <summary>
        /// Get Connect Farm info [Applies only to Connect]
        /// </summary>
        /// <returns></returns>
        private XmlElement GetConnectFarmInfo()
        {
            // The second child of the returned document is taken; the first is assumed to be a
            // declaration or other non-data node, and a document with one child would throw here.
            XmlNode tempNode = null;
            ReplicationData rd = new ReplicationData();
            tempNode = rd.GetFarmData().ChildNodes[1];
            // The cast throws if that child is not an element.
            return (XmlElement)tempNode;
        }

        /// <summary>
        /// Get Connect Stats info [Applies only to Connect]
        /// </summary>
        /// <returns></returns>
        private XmlElement GetConnectStatsInfo()
        {
            XmlNode tempNode = null;
            ReplicationStats rs = new ReplicationStats();
            tempNode = rs.GetStats().ChildNodes[1];
            return (XmlElement)tempNode;
        }

        /// <summary>
        /// Get Connect Events
        /// </summary>
        /// <returns></returns>
        private XmlElement GetReplicatedEventsInfo(DateTime startDate, DateTime endDate, string eventDescription)
        {
            // A separate document owns the returned element, so callers must import it before
            // appending it to their own document.
            XmlDocument document = new XmlDocument();
            string rtCode = null;

            Lorvevex.Replicator.Replicator repMgr = new Lorvevex.Replicator.Replicator();

            XmlElement xmlNElement = document.CreateElement("ReplicationServers");

            foreach (PublishServer publishServer in repMgr.PublishServers)
            {
                XmlElement xmlNode = document.CreateElement("ReplicationServer");
                xmlNode.SetAttribute("ID", publishServer.ID.ToString());
                xmlNode.SetAttribute("Name", publishServer.Name.Trim());

                // Each publish server's report is added as text under its own element, so an empty
                // report still gives an element with only the ID and Name.
                rtCode = publishServer.RetrieveReplicatedEventsReport(startDate, endDate, eventDescription);

                xmlNode.InnerText += rtCode;
                xmlNElement.AppendChild(xmlNode);
            }
            return xmlNElement;
        }

        /// <summary>
        /// Get Product Licenses Connect version [Applies only to Connect]
        /// </summary>
        /// <returns></returns>
        private string GetConnectLicensesInfo()
        {
            string productLicenseValue = "";
            ReplicationData rd = new ReplicationData();
            productLicenseValue = rd.GetConnectLicenses();
            return productLicenseValue;
        }
        #endregion
    }
}
