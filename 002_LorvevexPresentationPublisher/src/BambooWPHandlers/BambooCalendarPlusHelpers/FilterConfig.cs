/*
 * Carries the view references in a filter settings XML node from a source list to a destination
 * list, using view URLs to match them. LoadData runs against the source list. It turns the GUID
 * under View/Guid into that view's URL and title, and turns each GUID under ViewsSelected/View
 * into a URL kept in ViewsSelected. UpdateData runs later against the destination list and
 * settings node: it finds the view with each stored URL and writes that view's ID over the GUID.
 * The two passes share only the three stored values, and UpdateData pairs ViewsSelected entries
 * with nodes by position, so both passes must see the nodes in the same order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Lorvevex.PresentationPublisher.BambooHelpers;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Brabefen.EntityOperations.SOM;
using System.Xml;

namespace Lorvevex.PresentationPublisher.BambooWPHandlers.BambooCalendarPlusHelpers
{
    [Serializable]
    class FilterConfig
    {
        /// <summary>
        /// Stays empty when View/Guid is missing, blank, equal to Guid.Empty or names no view in
        /// the list; UpdateData then leaves View/Guid as it is.
        /// </summary>
        private string _viewUrl = string.Empty;
        private string _viewTitle = string.Empty;
        /// <summary>
        /// Null until LoadData runs with a settings node; after that it holds one string per
        /// ViewsSelected/View node whose GUID is non-blank and not Guid.Empty, in node order.
        /// </summary>
        private ArrayList _viewsSelected;

        public FilterConfig()
        {
        }

        public string ViewUrl
        {
            get { return _viewUrl; }
        }
        public string ViewTitle
        {
            get { return _viewTitle; }
        }
        public ArrayList ViewsSelected
        {
            get { return _viewsSelected; }
        }

        public void LoadData(ReplicatorListEntity List, ReplicatorWebEntity Web, XmlNode NodeSettings)
        {
            if (NodeSettings != null)
            {
                string tmpGuid = string.Empty;
                Guid viewGuid = Guid.Empty;

                // A non-empty value that is not in GUID format makes the Guid constructor throw
                // FormatException, which this method does not catch.
                tmpGuid = BambooViewColumnHelper.GetNodeValue(NodeSettings, "View/Guid");

                if (!string.IsNullOrEmpty(tmpGuid))
                {
                    viewGuid = new Guid(tmpGuid);

                    if (viewGuid != Guid.Empty)
                    {
                        SPView webView = null;
                        try
                        {
                            // The ArgumentException catch covers a GUID with no matching view in
                            // this list, leaving webView null and the URL and title empty.
                            webView = List.GetViews()[viewGuid];
                        }
                        catch (ArgumentException)
                        {
                        }

                        if (webView != null)
                        {
                            _viewUrl = webView.Url;
                            _viewTitle = webView.Title;
                        }
                    }
                }

                // A view not found at the source is recorded as an empty URL, so this list stays
                // aligned with the ViewsSelected nodes that have a non-empty GUID.
                _viewsSelected = new ArrayList();

                XmlNodeList xnlViewsSelected = NodeSettings.SelectNodes("ViewsSelected/View");

                if (xnlViewsSelected != null && xnlViewsSelected.Count > 0)
                {
                    foreach (XmlNode viewNode in xnlViewsSelected)
                    {
                        string viewsSelectedGuid = BambooViewColumnHelper.GetNodeValue(viewNode, "Guid");

                        if (!string.IsNullOrEmpty(viewsSelectedGuid))
                        {
                            // Nodes with a blank GUID or one equal to Guid.Empty add nothing here,
                            // and UpdateData skips them the same way, which keeps the positions
                            // matched. Example: nodes A (found), B (blank) and C (not found) give
                            // ["urlA", ""], and UpdateData pairs A with index 0 and C with index
                            // 1.
                            Guid ViewSelectGuid = new Guid(viewsSelectedGuid);

                            if (ViewSelectGuid != Guid.Empty)
                            {
                                SPView webView = null;
                                try
                                {
                                    webView = List.GetViews()[ViewSelectGuid];
                                }
                                catch (ArgumentException)
                                {
                                }

                                if (webView != null)
                                {
                                    ViewsSelected.Add(webView.Url);
                                }
                                else
                                {
                                    ViewsSelected.Add(string.Empty);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites GUIDs in NodeSettings in place and needs LoadData to have run first, since
        /// ViewUrl and ViewsSelected are filled only there; a URL that FindExistingView does not
        /// match leaves its node's GUID unchanged.
        /// </summary>
        public void UpdateData(ReplicatorListEntity List, ReplicatorWebEntity Web, XmlNode NodeSettings)
        {
            if (NodeSettings != null)
            {
                if (!string.IsNullOrEmpty(ViewUrl))
                {
                    SPView webView = List.FindExistingView(ViewUrl);

                    if (webView != null)
                    {
                        BambooViewColumnHelper.SetNodeValue(NodeSettings, "View/Guid", webView.ID.ToString());
                    }
                }

                XmlNodeList xnlViewsSelected = NodeSettings.SelectNodes("ViewsSelected/View");

                // With no stored entries, for example when LoadData found no ViewsSelected nodes,
                // every ViewsSelected node is left as it came in.
                if (ViewsSelected != null && ViewsSelected.Count > 0 && xnlViewsSelected != null && xnlViewsSelected.Count > 0)
                {
                    int viewIndex = 0;

                    foreach (XmlNode viewNode in xnlViewsSelected)
                    {
                        string tmpGuid = BambooViewColumnHelper.GetNodeValue(viewNode, "Guid");

                        if (!string.IsNullOrEmpty(tmpGuid))
                        {
                            Guid viewGuid = new Guid(tmpGuid);

                            if (viewGuid != Guid.Empty)
                            {
                                // A source view not found during LoadData has an empty URL
                                // here, and its node keeps its source GUID.
                                string categoryValue = ViewsSelected[viewIndex].ToString();

                                if (!string.IsNullOrEmpty(categoryValue))
                                {
                                    SPView webView = List.FindExistingView(categoryValue);

                                    if (webView != null)
                                    {
                                        BambooViewColumnHelper.SetNodeValue(viewNode, "Guid", webView.ID.ToString());
                                    }
                                }

                                // The index moves only for nodes that LoadData also counted, so
                                // nodes with blank GUIDs do not shift the pairing.
                                viewIndex++;
                            }
                        }
                    }
                }
            }
        }
    }
}
