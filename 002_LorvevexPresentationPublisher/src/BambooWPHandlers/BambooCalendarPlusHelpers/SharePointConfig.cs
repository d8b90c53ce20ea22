/*
 * Turns a SharePointConfig XML string into an object graph and later writes that graph's values
 * back into such a string. LoadData parses the XML, resolves the list by GUID to capture its
 * title, then builds a root SPConfig, a HolidayConfig, one SPConfig per SharePointConfigColl entry
 * and a GanttViewConfig. UpdateData reparses a string, resolves the list again by the stored
 * title, has each loaded sub-config write into its matching node, and hands the changed XML back
 * through the ref parameter. UpdateData relies on the title and sub-objects LoadData stored, so
 * LoadData is called first on the same instance.
 */
using System;
using System.Xml;
using Brabefen.EntityOperations.SOM;
using System.Collections;
using Lorvevex.PresentationPublisher.BambooHelpers;
using Brabefen.Replicator.Entities;
namespace Lorvevex.PresentationPublisher.BambooWPHandlers.BambooCalendarPlusHelpers
{

    [Serializable]
    internal class SharePointConfig
    {
        #region Member Variables

        private string _dataSourceType = string.Empty;
        private string _listName = string.Empty;
        private HolidayConfig _holidayConfig;
        /// <summary>
        /// Holds one SPConfig per SharePointConfigColl/SPConfig node, in document order, so that
        /// UpdateData can pair entries with nodes by index.
        /// </summary>
        private ArrayList _sharePointConfigColl = new ArrayList();
        private SPConfig _spConfig;
        private GanttViewConfig _ganttViewConfig;
        #endregion

        #region Constructors

        public SharePointConfig()
        {
        }

        #endregion

        #region Properties

        public string DataSourceType
        {
            get { return _dataSourceType; }
        }

        public string ListName
        {
            get { return _listName; }
        }

        public HolidayConfig HolidayConfig
        {
            get { return _holidayConfig; }
        }

        public ArrayList SharePointConfigColl
        {
            get { return _sharePointConfigColl; }
        }

        public SPConfig SPConfig
        {
            get { return _spConfig; }
        }

        public GanttViewConfig GanttViewConfig
        {
            get{ return _ganttViewConfig; }
        }

        #endregion

        /// <summary>
        /// Does nothing for a null or empty string; otherwise every field below is rebuilt from the
        /// parsed XML.
        /// </summary>
        public void LoadData(ReplicatorWebEntity Web, string sharePointConfiguration)
        {
            if (!String.IsNullOrEmpty(sharePointConfiguration))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(sharePointConfiguration);
                if (xmlDoc != null)
                {
                    // The paths start at the document root, so the XML's top element must be
                    // SharePointConfig for any value to be found.
                    _dataSourceType = BambooViewColumnHelper.GetNodeValue(xmlDoc, "./SharePointConfig/DataSourceType");
                    string listName = BambooViewColumnHelper.GetNodeValue(xmlDoc, "./SharePointConfig/ListName");
                    string listGuid = BambooViewColumnHelper.GetNodeValue(xmlDoc, "./SharePointConfig/ListGuid");

                    ReplicatorListEntity List = null;
                    // The list name is only checked for presence; the stored title comes from the
                    // list resolved by GUID. A malformed GUID makes the Guid constructor throw a
                    // FormatException.
                    if (!String.IsNullOrEmpty(listName) && !String.IsNullOrEmpty(listGuid))
                    {
                        List = new ReplicatorListEntity();
                        List.SetSPList(Web, Web.GetSPWeb().Lists[new Guid(listGuid)]);
                        _listName = List.Title;
                    }

                    _spConfig = new SPConfig();
                    // The root SPConfig reads the SharePointConfig element itself, not a child
                    // node.
                    _spConfig.LoadData(Web,xmlDoc.SelectSingleNode("./SharePointConfig"));

                    _holidayConfig = new HolidayConfig();
                    _holidayConfig.LoadData(Web,xmlDoc.SelectSingleNode("./SharePointConfig/HolidayConfig"));

                    XmlNodeList sharePointConfigCollNodes = xmlDoc.SelectNodes("./SharePointConfig/SharePointConfigColl/SPConfig");
                    // Replaced rather than appended to, so calling LoadData twice does not
                    // duplicate entries.
                    _sharePointConfigColl = new ArrayList();
                    foreach (XmlNode sharePointConfigCollNode in sharePointConfigCollNodes)
                    {
                        SPConfig spConfig = new SPConfig();
                        spConfig.LoadData(Web, sharePointConfigCollNode);
                        _sharePointConfigColl.Add(spConfig);
                    }

                    _ganttViewConfig = new GanttViewConfig();
                    // List is still null here when the name or GUID was missing, and
                    // GanttViewConfig receives that null.
                    _ganttViewConfig.LoadData(List, Web, xmlDoc.SelectSingleNode("./SharePointConfig/GanttViewConfig"));
                }
            }
        }

        /// <summary>
        /// On a null or empty string nothing is parsed and the caller's string is left unchanged.
        /// </summary>
        public void UpdateData(ReplicatorWebEntity Web, ref string sharePointConfiguration)
        {
            if (!String.IsNullOrEmpty(sharePointConfiguration))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(sharePointConfiguration);
                if (xmlDoc != null)
                {
                    ReplicatorListEntity List = null;
                    if (!String.IsNullOrEmpty(ListName))
                    {
                        List = new ReplicatorListEntity();
                        // The list is looked up by the title LoadData stored, not by GUID, so an
                        // empty title leaves List null.
                        List.SetSPList(Web, Web.GetSPWeb().Lists[ListName]);
                    }
                    if(this.SPConfig != null)
                    {
                        this.SPConfig.UpdateData(Web,xmlDoc.SelectSingleNode("./SharePointConfig"));
                    }
                    if (this.HolidayConfig != null)
                    {
                        this.HolidayConfig.UpdateData(List,Web, xmlDoc.SelectSingleNode("./SharePointConfig/HolidayConfig"));
                    }
                    XmlNodeList sharePointConfigCollNodes = xmlDoc.SelectNodes("./SharePointConfig/SharePointConfigColl/SPConfig");
                    if (SharePointConfigColl != null)
                    {
                        // Pairing is positional: entry i updates node i. For example, two loaded
                        // entries and two nodes give entry 0 to node 0 and entry 1 to node 1.
                        for (int i = 0; i < sharePointConfigCollNodes.Count; i++)
                        {
                            XmlNode sharePointConfigCollNode = sharePointConfigCollNodes[i];
                            if (SharePointConfigColl[i] != null)
                            {
                                SPConfig spConfig = (SPConfig)SharePointConfigColl[i];
                                if (spConfig != null)
                                {
                                    spConfig.UpdateData(Web, sharePointConfigCollNode);
                                }
                            }
                        }
                    }
                    // Unlike HolidayConfig, which is given List even when it is null, the Gantt
                    // update is skipped entirely without a resolved list.
                    if(this.GanttViewConfig != null && List != null)
                    {
                        this.GanttViewConfig.UpdateData(List,Web, xmlDoc.SelectSingleNode("./SharePointConfig/GanttViewConfig"));
                    }
                }
                // Serialized after all updates so the caller receives the modified XML.
                sharePointConfiguration = xmlDoc.OuterXml;
            }
        }
    }
}
