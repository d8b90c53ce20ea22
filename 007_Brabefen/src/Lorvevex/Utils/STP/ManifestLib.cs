/*
 * Reads a manifest XML file and returns the lists declared under /Web/UserLists/List as
 * STPListDetails objects. GetLists can drop lists marked RootWebOnly and converts each list's
 * attributes into typed values. STPListDetails is an immutable holder whose read-only properties
 * are filled by its constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.XPath;


namespace Lorvevex.Utils.STP
{
    class ManifestLib
    {
        public const string LISTS_XPATH = "/Web/UserLists/List";
        /// <summary>
        /// Opens the file read-only and walks every matching List element in document order. When
        /// IncludeRootWebLists is false, an element with RootWebOnly "true" in any case is skipped.
        /// A missing or empty RootWebOnly attribute keeps the list, and a value that is not a
        /// boolean throws FormatException. Name must parse as a Guid, and BaseType and
        /// ServerTemplate as integers, so a list missing any of these throws instead of being
        /// skipped.
        /// </summary>
        public static List<STPListDetails> GetLists(string manifestPath, bool IncludeRootWebLists)
        {
            using (FileStream fsManifest = new FileStream(manifestPath, FileMode.Open, FileAccess.Read))
            {
                XPathDocument xpDoc = new XPathDocument(fsManifest);
                XPathNavigator xpMapNav = xpDoc.CreateNavigator();

                XPathNodeIterator xpiLists = xpMapNav.Select(LISTS_XPATH);

                List<STPListDetails> lists = new List<STPListDetails>();

                while (xpiLists.MoveNext())
                {
                    bool IncludeList = true;

                    if (!IncludeRootWebLists)
                    {
                        //remove lists that are defined as root weblists
                        string rootWebOnlyVal = xpiLists.Current.GetAttribute("RootWebOnly", string.Empty);
                        if (!string.IsNullOrEmpty(rootWebOnlyVal) && Convert.ToBoolean(rootWebOnlyVal))
                            IncludeList = false;
                    }

                    if (IncludeList)
                    {
                        // Arguments follow the constructor's order: id, title, description, url,
                        // then BaseType before ServerTemplate.
                        STPListDetails list = new STPListDetails(new Guid(xpiLists.Current.GetAttribute("Name", string.Empty)), xpiLists.Current.GetAttribute("Title", string.Empty), xpiLists.Current.GetAttribute("Description", string.Empty), xpiLists.Current.GetAttribute("Url", string.Empty), Convert.ToInt32(xpiLists.Current.GetAttribute("BaseType", string.Empty)), Convert.ToInt32(xpiLists.Current.GetAttribute("ServerTemplate", string.Empty)));
                        lists.Add(list);
                    }

                }

                return lists;
            }
        }
    }


    /// <summary>
    /// The field defaults are always replaced by the only constructor, so each property returns
    /// exactly what GetLists read.
    /// </summary>
    class STPListDetails
    {
        #region "Variables"
        private Guid _listId = Guid.Empty;
        private string _listTitle = string.Empty;
        private string _listUrl = string.Empty;
        private int _serverTemplate = -1;
        private int _baseType = -1;
        private string _listDescription = string.Empty;
        #endregion

        #region "Class Methods/Functions"
        public STPListDetails(Guid ListId, string ListTitle, string ListDescription, string ListUrl, int BaseType, int ServerTemplate)
        {
            _listDescription = ListDescription;
            _listTitle = ListTitle;
            _listUrl = ListUrl;
            _listId = ListId;
            _serverTemplate = ServerTemplate;
            _baseType = BaseType;
        }
        #endregion

        #region "Descriptive Methods/Functions"
        public Guid ListId
        {
            get
            {
                return _listId;
            }
        }

        public string ListTitle
        {
            get
            {
                return _listTitle;
            }
        }

        public string ListUrl
        {
            get
            {
                return _listUrl;
            }
        }

        public int ServerTemplate
        {
            get
            {
                return _serverTemplate;
            }
        }

        public int BaseType
        {
            get
            {
                return _baseType;
            }
        }

        public string ListDescription
        {
            get
            {
                return _listDescription;
            }
        }
        #endregion
    }
}
