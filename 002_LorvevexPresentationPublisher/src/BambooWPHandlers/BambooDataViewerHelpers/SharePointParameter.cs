/*
 * Carries a data viewer parameter configuration between sites. The configuration is an XML string
 * with a SharePointParameter root and a SharePointParametersForNested child. SharePointParameter
 * splits it into two SharePointParametersForNested objects: one for the top-level list, and one
 * for the nested list, whose parent is the top-level list. Each object's LoadData resolves the
 * node's site URL, list, view and column settings against the source and keeps them as names, URLs
 * and field entities. Its UpdateData resolves them again against the destination web and writes
 * the new names, IDs and internal names back into the node. GetSPParamList finds the list for a
 * node in both passes, and its cached site URL and list name tie LoadData to UpdateData.
 */
using System;
using System.Collections;
using System.Text;
using System.Xml;
using Lorvevex.PresentationPublisher.BambooHelpers;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.SharePointEntities;
using Microsoft.SharePoint;
using Lorvevex.Replicator.Utilities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;
using ppField = Lorvevex.Replicator.SharePointEntities.ppField;

namespace Lorvevex.PresentationPublisher.BambooWPHandlers.BambooDataViewerHelpers
{
    [Serializable]
    class SharePointParameter
    {
        /// <summary>
        /// Built from the SharePointParameter node itself and always given a null parent list, so
        /// its link column settings are not resolved.
        /// </summary>
        private SharePointParametersForNested _sharePointParameters;
        /// <summary>
        /// Built from the SharePointParametersForNested child node, with the top-level list as its
        /// parent list.
        /// </summary>
        private SharePointParametersForNested _sharePointParametersForNested;

        public SharePointParameter()
        {

        }

        public SharePointParametersForNested SharePointParameters
        {
            get { return _sharePointParameters; }
        }

        public SharePointParametersForNested SharePointParametersForNested
        {
            get { return _sharePointParametersForNested; }
        }

        public void LoadData(ReplicatorWebEntity Web, string SharePointParameter)
        {
            if (!string.IsNullOrEmpty(SharePointParameter))
            {
                XmlDocument xdoc = new XmlDocument();
                // Malformed XML makes LoadXml throw, and the exception reaches the caller.
                xdoc.LoadXml(SharePointParameter);

                if (xdoc != null)
                {
                    _sharePointParameters = new SharePointParametersForNested();

                    // This call comes before GetSPParamList because it sets the list name and site
                    // URL entity that GetSPParamList then uses in place of the node's own
                    // ListName, ListGuid and SiteUrl values.
                    _sharePointParameters.LoadData(Web,null,xdoc.SelectSingleNode("./SharePointParameter"));

                    ReplicatorListEntity parentList = null;

                    // The top-level list is found here so that the nested node's
                    // ParentColumnForNested can be resolved against it.
                    parentList = _sharePointParameters.GetSPParamList(Web, xdoc.SelectSingleNode("./SharePointParameter"));

                    _sharePointParametersForNested = new SharePointParametersForNested();

                    _sharePointParametersForNested.LoadData(Web, parentList, xdoc.SelectSingleNode("./SharePointParameter/SharePointParametersForNested"));
                }
            }
        }

        /// <summary>
        /// Re-parses the given configuration, updates it through the objects built by LoadData and
        /// replaces the string with the updated XML. A null or empty string is left untouched, and
        /// an object that LoadData never created leaves its node unchanged.
        /// </summary>
        public void UpdateData(ReplicatorWebEntity Web, ref string sharePointConfiguration)
        {
            if (!string.IsNullOrEmpty(sharePointConfiguration))
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml(sharePointConfiguration);

                if (xdoc != null)
                {
                    if (_sharePointParameters != null)
                    {
                        _sharePointParameters.UpdateData(Web, null, xdoc.SelectSingleNode("./SharePointParameter"));
                    }

                    ReplicatorListEntity parentList = null;

                    if (_sharePointParameters != null)
                    {
                        // Looked up after the top-level UpdateData, using that object's list name
                        // and site URL entity, so it finds the destination copy of the top-level
                        // list; with no top-level object it stays null and the link columns are
                        // not rewritten.
                        parentList = _sharePointParameters.GetSPParamList(Web, xdoc.SelectSingleNode("./SharePointParameter"));
                    }

                    if (_sharePointParametersForNested != null)
                    {
                        _sharePointParametersForNested.UpdateData(Web, parentList, xdoc.SelectSingleNode("./SharePointParameter/SharePointParametersForNested"));
                    }
                }

                sharePointConfiguration = xdoc.OuterXml;
            }
        }
    }

    /// <summary>
    /// Holds the list-bound part of one node: site URL, list, optional view, five field collections
    /// and, for a nested list, the parent and child link columns. Nothing beyond the site URL is
    /// kept when the node's list is not found, and nothing at all when the node has no SiteUrl.
    /// </summary>
    [Serializable]
    class SharePointParametersForNested
    {
        private string _listName = string.Empty;
        private string _viewName = string.Empty;
        private string _viewUrl = string.Empty;
        /// <summary>
        /// The five collections come from PackageNodes in LoadData and go back to
        /// ResolvePackageNodes in UpdateData; each pair must use the same node path and the same
        /// display-name and internal-name child names in both places.
        /// </summary>
        private ArrayList _customBaseFields = new ArrayList();
        private ArrayList _allCustomBaseFields = new ArrayList();
        private ArrayList _filters = new ArrayList();
        private ArrayList _groups = new ArrayList();
        private ArrayList _sorts = new ArrayList();
        /// <summary>
        /// Set by LoadData from the node's SiteUrl and replaced by GetSPParamList after a lookup
        /// that uses the node's list values; UpdateData does nothing while it is null.
        /// </summary>
        private SPUrlEntity _ppUrlFieldSiteUrl = null;
        private ppField _ppFieldParentColumnForNested;
        private ppField _ppFieldChildColumnForNested;

        public SPUrlEntity ppUrlFieldSiteUrl
        {
            get { return _ppUrlFieldSiteUrl; }
        }

        public ArrayList CustomBaseFields
        {
            get { return _customBaseFields; }
        }

        public ArrayList AllCustomBaseFields
        {
            get { return _allCustomBaseFields; }
        }

        public ArrayList Filters
        {
            get { return _filters; }
        }

        public ArrayList Groups
        {
            get { return _groups; }
        }

        public ArrayList Sorts
        {
            get { return _sorts; }
        }

        public string ListName
        {
            get { return _listName; }
        }

        public string ViewName
        {
            get { return _viewName; }
        }

        public string ViewUrl
        {
            get { return _viewUrl; }
        }

        public ppField ppFieldParentColumnForNested
        {
            get { return _ppFieldParentColumnForNested; }
        }

        public ppField ppFieldChildColumnForNested
        {
            get { return _ppFieldChildColumnForNested; }
        }

        /// <summary>
        /// Takes the site URL from the cached URL entity, re-targeted to Web, or else from the
        /// node's SiteUrl. When a list name is already known it looks the list up by that name with
        /// Guid.Empty; otherwise it needs both ListName and ListGuid from the node and returns null
        /// if either is blank.
        /// </summary>
        public ReplicatorListEntity GetSPParamList(ReplicatorWebEntity Web, XmlNode NodeSettings)
        {
            ReplicatorListEntity list = null;
            string srcSiteUrl = string.Empty;

            if (_ppUrlFieldSiteUrl == null)
            {
                srcSiteUrl = BambooViewColumnHelper.GetNodeValue(NodeSettings, "SiteUrl");
            }
            else
            {
                _ppUrlFieldSiteUrl.SetContext(Web);
                srcSiteUrl = _ppUrlFieldSiteUrl.ContextUrl;
            }

            string listName = string.Empty;
            string listGuid = string.Empty;

            if(!string.IsNullOrEmpty(_listName))
            {
                list = BambooViewColumnHelper.GetList(Web, srcSiteUrl, _listName, Guid.Empty);
            }
            else
            {
                listName = BambooViewColumnHelper.GetNodeValue(NodeSettings, "ListName");
                listGuid = BambooViewColumnHelper.GetNodeValue(NodeSettings, "ListGuid");

                if (!string.IsNullOrEmpty(listName) && !string.IsNullOrEmpty(listGuid))
                {
                    // Any failure in the lookup, or in parsing ListGuid, becomes a
                    // ReplicatorException naming the list and the web URL.
                    try
                    {
                        list = BambooViewColumnHelper.GetList(Web, srcSiteUrl, listName, new Guid(listGuid));
                    }
                    catch
                    {
                        throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST", listName, Web.Url));
                    }

                    // Caches the site URL for later calls and for UpdateData; this runs whenever
                    // GetList returns without throwing, even if it returns null.
                    _ppUrlFieldSiteUrl = new SPUrlEntity();
                    _ppUrlFieldSiteUrl.SetContext(Web, srcSiteUrl);
                }
            }

            return list;
        }

        public void LoadData(ReplicatorWebEntity Web, ReplicatorListEntity spParentList, XmlNode NodeSettings)
        {
            if (NodeSettings != null)
            {
                string siteUrl = BambooViewColumnHelper.GetNodeValue(NodeSettings, "SiteUrl");

                if (!string.IsNullOrEmpty(siteUrl))
                {
                    _ppUrlFieldSiteUrl = new SPUrlEntity();
                    _ppUrlFieldSiteUrl.SetContext(Web, siteUrl);

                    ReplicatorListEntity originalList = null;

                    // On a fresh object _listName is still empty, so this lookup goes through the
                    // node's ListName and ListGuid.
                    originalList = GetSPParamList(Web, NodeSettings);

                    if (originalList != null)
                    {
                        _listName = originalList.Title;
                        // The node's ViewName is kept when ViewGuid is blank or names no view, and
                        // in that case ViewUrl stays empty.
                        _viewName = BambooViewColumnHelper.GetNodeValue(NodeSettings, "ViewName");

                        string viewGuid = BambooViewColumnHelper.GetNodeValue(NodeSettings, "ViewGuid");
                        if (!string.IsNullOrEmpty(_viewName) && !string.IsNullOrEmpty(viewGuid))
                        {
                            SPView sp_view = null;
                            try
                            {
                                sp_view = originalList.GetViews()[new Guid(viewGuid)];
                            }
                            catch (ArgumentException)
                            {
                            }

                            if (sp_view != null)
                            {
                                _viewName = sp_view.Title;
                                _viewUrl = sp_view.Url;
                            }
                        }

                        _customBaseFields = BambooViewColumnHelper.PackageNodes(originalList, NodeSettings, "CustomBaseFields/CustomBaseField", "DisplayName", "InternalName");
                        _allCustomBaseFields = BambooViewColumnHelper.PackageNodes(originalList, NodeSettings, "AllCustomBaseFields/CustomBaseField", "DisplayName", "InternalName");
                        _filters = BambooViewColumnHelper.PackageNodes(originalList, NodeSettings, "Filters/Filter", "ColumnDisName", "ColumnName");
                        _groups = BambooViewColumnHelper.PackageNodes(originalList, NodeSettings, "Groups/Group", "DisplayName", "InternalName");
                        _sorts = BambooViewColumnHelper.PackageNodes(originalList, NodeSettings, "Sorts/Sort", "DisplayName", "InternalName");

                        // Link columns are resolved only for the nested list: the parent column
                        // against the parent list and the child column against this list.
                        if (spParentList != null)
                        {
                            _ppFieldParentColumnForNested = BambooViewColumnHelper.GetFieldInfo(spParentList, NodeSettings, "", "ParentColumnForNested");
                            _ppFieldChildColumnForNested = BambooViewColumnHelper.GetFieldInfo(originalList, NodeSettings, "", "ChildColumnForNested");
                        }
                    }
                }
            }
        }

        public void UpdateData(ReplicatorWebEntity Web, ReplicatorListEntity spParentList, XmlNode NodeSettings)
        {
            // Requires a LoadData call that found a SiteUrl. SiteUrl is rewritten here even when
            // the list lookup below finds nothing.
            if (NodeSettings != null && _ppUrlFieldSiteUrl != null)
            {
                _ppUrlFieldSiteUrl.SetContext(Web);
                BambooViewColumnHelper.SetNodeValue(NodeSettings, "SiteUrl", _ppUrlFieldSiteUrl.ContextUrl);

                // A non-empty list name means LoadData found the source list, and GetSPParamList
                // then looks it up by that title on the site the URL entity points to.
                if (!string.IsNullOrEmpty(_listName))
                {
                    ReplicatorListEntity list = null;

                    list = GetSPParamList(Web, NodeSettings);

                    if (list != null)
                    {
                        BambooViewColumnHelper.SetNodeValue(NodeSettings, "ListName", list.Title);
                        BambooViewColumnHelper.SetNodeValue(NodeSettings, "ListGuid", list.EntityId.ToString());

                        // ViewName and ViewGuid are rewritten only when the view URL kept from the
                        // source matches a destination view; otherwise the node keeps its source
                        // values.
                        if (!string.IsNullOrEmpty(_viewName))
                        {
                            SPView sp_view = list.FindExistingView(_viewUrl);

                            if (sp_view != null)
                            {
                                BambooViewColumnHelper.SetNodeValue(NodeSettings, "ViewName", sp_view.Title);
                                BambooViewColumnHelper.SetNodeValue(NodeSettings, "ViewGuid", sp_view.ID.ToString());
                            }
                        }

                        // An empty collection leaves its nodes in NodeSettings as they came in.
                        if (_customBaseFields != null && _customBaseFields.Count > 0)
                        {
                            BambooViewColumnHelper.ResolvePackageNodes(_customBaseFields, list, NodeSettings, "CustomBaseFields/CustomBaseField", "DisplayName", "InternalName");
                        }

                        if (_allCustomBaseFields != null && _allCustomBaseFields.Count > 0)
                        {
                            BambooViewColumnHelper.ResolvePackageNodes(_allCustomBaseFields, list, NodeSettings, "AllCustomBaseFields/CustomBaseField", "DisplayName", "InternalName");
                        }

                        if (_filters != null && _filters.Count > 0)
                        {
                            BambooViewColumnHelper.ResolvePackageNodes(_filters, list, NodeSettings, "Filters/Filter", "ColumnDisName", "ColumnName");
                        }

                        if (_groups != null && _groups.Count > 0)
                        {
                            BambooViewColumnHelper.ResolvePackageNodes(_groups, list, NodeSettings, "Groups/Group", "DisplayName", "InternalName");
                        }

                        if (_sorts != null && _sorts.Count > 0)
                        {
                            BambooViewColumnHelper.ResolvePackageNodes(_sorts, list, NodeSettings, "Sorts/Sort", "DisplayName", "InternalName");
                        }

                        if (spParentList != null)
                        {
                            if (_ppFieldParentColumnForNested != null)
                            {
                                // Each stored field is re-targeted with SetContext before its
                                // InternalName is read, so the name written is the one resolved
                                // against that list.
                                _ppFieldParentColumnForNested.SetContext(spParentList);
                                BambooViewColumnHelper.SetNodeValue(NodeSettings, "ParentColumnForNested", _ppFieldParentColumnForNested.InternalName);
                            }

                            if (_ppFieldChildColumnForNested != null)
                            {
                                _ppFieldChildColumnForNested.SetContext(list);
                                BambooViewColumnHelper.SetNodeValue(NodeSettings, "ChildColumnForNested", _ppFieldChildColumnForNested.InternalName);
                            }
                        }
                    }
                }
            }
        }
    }
}
