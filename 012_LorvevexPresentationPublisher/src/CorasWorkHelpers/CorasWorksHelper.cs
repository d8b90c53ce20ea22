/*
 * Captures site and list references kept as XML in a web part's ListNames property and rewrites
 * them for a destination web. CorasWorksListNames reads ListNames and SiteURL by reflection and
 * builds one CorasWorksListName per /AllSitesLists/SiteList node from that node's GUID and Display
 * texts. At the destination, UpdatedWebPartListNamesField calls SetContext on every entry. That
 * call resolves the site title, and the list ID by list title. The method then overwrites the XML
 * nodes by position and sets both properties on the part.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;

namespace Lorvevex.PresentationPublisher.CorasWorkHelpers
{
    /// <summary>
    /// One site and list reference from a SiteList node. The constructor parses it against the
    /// source site collection, SetContext rebinds it to a destination web, and GUIDValue and
    /// DisplayValue write it back as XML text.
    /// </summary>
    [Serializable]
    class CorasWorksListName
    {
        /// <summary>
        /// True when the first GUID field has no '(', meaning the setting was read as
        /// SiteUrl|ListGuid|Schema; GUIDValue writes that same order back.
        /// </summary>
        private bool _UseAlternateOrderingOfSchema = false;
        /// <summary>
        /// True when the site address held no "HTTP"; SetContext then does not prefix the
        /// destination root URL.
        /// </summary>
        private bool _RelativeURL = false;

        private string _Schema = string.Empty;

        public string Schema
        {
            get { return _Schema; }
        }
        
        private string _SiteUrl = string.Empty;
        public string SiteUrl
        {
            get { return _SiteUrl; }
        }
        
        private Guid _ListGuid = Guid.Empty;
        public Guid ListGuid
        {
            get { return _ListGuid; }
        }

        private string _SiteTitle = string.Empty;
        public string SiteTitle
        {
            get { return _SiteTitle; }
        }
        
        private string _ListTitle = string.Empty;
        public string ListTitle
        {
            get { return _ListTitle; }
        }

        /// <summary>
        /// The GUID setting needs at least three pipe-separated parts and the display setting at
        /// least two. Fewer parts, or an ID part that is not a GUID, throws out of the constructor
        /// before the try block.
        /// </summary>
        internal CorasWorksListName(Microsoft.SharePoint.SPWeb web, string listGUIDSettings, string listDisplaySettings)
        {
            string[] split = listGUIDSettings.Split('|');
            string[] splitDisplay = listDisplaySettings.Split('|');
            
            // A '(' in the first field marks it as the schema, so the order is
            // Schema|SiteUrl|ListGuid.
            if (split[0].ToUpper().IndexOf("(") >= 0)
            {
                _UseAlternateOrderingOfSchema = false;
                _Schema = split[0].ToString();
                _SiteUrl = split[1].ToString();
                _ListGuid = new Guid(split[2].ToString());
            }
            else
            {
                _UseAlternateOrderingOfSchema = true;
                _SiteUrl = split[0].ToString();
                _ListGuid = new Guid(split[1].ToString());
                _Schema = split[2].ToString();

            }
            // Titles are trimmed, so "Team Site | Tasks" gives "Team Site" and "Tasks"; SetContext
            // finds the list by this list title.
            _SiteTitle = splitDisplay[0].ToString();
            _ListTitle = splitDisplay[1].ToString();
            _SiteTitle = _SiteTitle.TrimEnd();
            _SiteTitle = _SiteTitle.TrimStart();
            _ListTitle = _ListTitle.TrimEnd();
            _ListTitle = _ListTitle.TrimStart();

            try
            {
                if (!_SiteUrl.EndsWith("/") && _SiteUrl.Length > 0)
                {
                    _SiteUrl += "/";
                }
                // If either Uri constructor throws, the empty catch keeps _SiteUrl with its added
                // slash and leaves _RelativeURL false.
                Uri siteUri = new Uri(_SiteUrl);
                string rootUrl = web.Site.RootWeb.Url;
                if (!rootUrl.EndsWith("/") && rootUrl.Length > 0)
                {
                    rootUrl += "/";
                }
                Uri rootUri = new Uri(rootUrl);
                // The test looks for "HTTP" anywhere in the address, ignoring case. Addresses that
                // match become relative to the root, with trailing slashes removed, and are later
                // prefixed at the target. Any other address is kept as it is.
                if(_SiteUrl.ToUpper().IndexOf("HTTP") < 0)
                {
                _RelativeURL = true;
                }
                else
                {
                    _SiteUrl = rootUri.MakeRelativeUri(siteUri).ToString();
                    while (_SiteUrl.EndsWith("/"))
                    {
                        _SiteUrl = _SiteUrl.Substring(0, _SiteUrl.Length - 1);
                    }
                    _RelativeURL = false;
                }
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Rebuilds the setting in the order it was read, writing the Guid in its default
        /// hyphenated form.
        /// </summary>
        public string GUIDValue
        {
            get
            {
                if (_UseAlternateOrderingOfSchema)
                {
                    return _SiteUrl + "|" + this.ListGuid + "|" + _Schema;
                }
                else
                {
                    return _Schema + "|" + _SiteUrl + "|" + this.ListGuid;
                }
            }
        }

        public string DisplayValue
        {
            get
            {
                return (_SiteTitle + " | " + _ListTitle);
            }
        }

        public void SetContext(Microsoft.SharePoint.SPWeb destWeb)
        {
            try
            {
                using (Microsoft.SharePoint.SPWeb copyOfWeb = destWeb.Site.OpenWeb(_SiteUrl))
                {
                    _SiteTitle = copyOfWeb.Title;
                    try
                    {
                        _ListGuid = copyOfWeb.Lists[_ListTitle].ID;
                        if (!_RelativeURL)
                        {
                            _SiteUrl = destWeb.Site.RootWeb.Url + "/" + _SiteUrl;

                        }
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            catch
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Keeps entries in XML node order, which UpdatedWebPartListNamesField relies on to pair them
    /// with nodes.
    /// </summary>
    [Serializable]
    class CorasWorksListNames
    {
        private List<CorasWorksListName> _listNames = new List<CorasWorksListName>();

        internal List<CorasWorksListName> ListNames
        {
            get { return _listNames; }
        }

        private string _siteURL = string.Empty;

        /// <summary>
        /// A null part leaves the list empty, and reflection failures are ignored. Malformed
        /// ListNames XML, or a node without GUID or Display, throws out of the constructor.
        /// </summary>
        internal CorasWorksListNames(Microsoft.SharePoint.SPWeb spWeb, System.Web.UI.WebControls.WebParts.WebPart CorusWorksWebPart)
        {
            if (CorusWorksWebPart != null)
            {
                object siteURL = new object();
                string listNames = string.Empty;
                try
                {
                    siteURL = CorusWorksWebPart.GetType().GetProperty("SiteURL").GetValue(CorusWorksWebPart, new object[] { });
                    _siteURL = siteURL.ToString();
                }
                catch { }
                try 
                { 
                    listNames = CorusWorksWebPart.GetType().GetProperty("ListNames").GetValue(CorusWorksWebPart, new object[] { }).ToString(); 
                }
                catch { }
                if (!string.IsNullOrEmpty(listNames))
                {
                    XmlDocument xd = new XmlDocument();
                    xd.LoadXml(listNames);
                    XmlNodeList nodeList = xd.SelectNodes("/AllSitesLists/SiteList");
                    if (nodeList != null)
                    {
                        foreach (XmlNode node in nodeList)
                        {
                            string guid = node.SelectSingleNode("GUID").InnerText.ToString();
                            string display = node.SelectSingleNode("Display").InnerText.ToString();
                            CorasWorksListName cwUpdater = new CorasWorksListName(spWeb, guid, display);
                            _listNames.Add(cwUpdater);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebinds each stored entry in place and returns a new list of the same objects in the
        /// same order. A failing SetContext throws and leaves earlier entries already changed.
        /// </summary>
        internal List<CorasWorksListName> GetUpdatedListNames(Microsoft.SharePoint.SPWeb spWeb)
        {
            List<CorasWorksListName> clistNames = new List<CorasWorksListName>();
            foreach (CorasWorksListName node in _listNames)
            {
                node.SetContext(spWeb);
                clistNames.Add(node);
            }
            return clistNames;
        }

        /// <summary>
        /// Rereads ListNames from the given part and overwrites GUID and Display by index. The XML
        /// must hold no more SiteList nodes than were captured, or indexing the rebound list
        /// throws. An empty ListNames leaves the part unchanged.
        /// </summary>
        internal void UpdatedWebPartListNamesField(Microsoft.SharePoint.SPWeb spDestWeb, System.Web.UI.WebControls.WebParts.WebPart CorusWorksWebPart)
        {
            string listNames = string.Empty;
            try
            {
                listNames = CorusWorksWebPart.GetType().GetProperty("ListNames").GetValue(CorusWorksWebPart, new object[] { }).ToString();
            }
            catch { }
            if (!string.IsNullOrEmpty(listNames))
            {
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(listNames);
                XmlNodeList nodeList = xd.SelectNodes("/AllSitesLists/SiteList");
                if (nodeList != null)
                {
                    List<CorasWorksListName> clistNames = this.GetUpdatedListNames(spDestWeb);
                    for (int i = 0; i < nodeList.Count; i++)
                    {
                        XmlNode node = nodeList[i];
                        XmlNode guid = node.SelectSingleNode("GUID");
                        XmlNode display = node.SelectSingleNode("Display");
                        guid.InnerText = clistNames[i].GUIDValue;
                        display.InnerText = clistNames[i].DisplayValue;
                    }
                    object listnamesObj = xd.InnerXml.ToString();
                    CorusWorksWebPart.GetType().GetProperty("ListNames").SetValue(CorusWorksWebPart, listnamesObj, null);

                    // SiteURL becomes the destination site collection URL.
                    object siteURL = spDestWeb.Site.Url;
                    CorusWorksWebPart.GetType().GetProperty("SiteURL").SetValue(CorusWorksWebPart, siteURL, null);
                }

            }
        }
    }
}
