/*
 * Static helpers that read and rewrite column references kept in XML web part settings so that
 * they match the fields of a SharePoint list. A separate lookup resolves a list from a web, an
 * optional web URL and a list id or name. The XPath getters and setters underlie the rest.
 * SetColumnInformation and SetColumnInformationMultiNode read an internal name and a display name,
 * ask ppField.FindField for the matching field, and write that field's current internal name and
 * title back into the same nodes. PackageNodes collects ppField objects from matched settings
 * nodes, and ResolvePackageNodes takes such a list and writes each field into the node at the same
 * index. Instances of the class hold one column's id, names, color and width.
 */
using System;
using System.Collections;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Bamboo.WebParts;
using Lorvevex.Replicator.SharePointEntities;
using Lorvevex.Replicator.Utilities;
using Lorvevex.PresentationPublisher;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.EventHandlers;
using ppField = Lorvevex.Replicator.SharePointEntities.ppField;


namespace Lorvevex.PresentationPublisher.BambooHelpers
{
    /// <summary>
    /// Marked serializable, so its private fields make up its serialized form; renaming or retyping
    /// them changes that form.
    /// </summary>
    [Serializable]
    internal class BambooViewColumnHelper
    {
        private Int32 _width;
        private string _displayName = string.Empty;
        private string _internalName = string.Empty;
        private string _ID = string.Empty;
        private string _hexColor = string.Empty;


        /// <summary>
        /// Values are assigned through the properties without checks, so a null name passed here
        /// replaces the empty-string default with null.
        /// </summary>
        public BambooViewColumnHelper(string id, string internalName, string displayName, string hexColor, Int32 width)
        {
            this.ID = id;
            this.DisplayName = displayName;
            this.InternalName = internalName;
            this.HexColor = hexColor;
            this.Width = width;
        }

        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }

        public string InternalName
        {
            get { return _internalName; }
            set { _internalName = value; }
        }

        public string ID
        {
            get { return _ID; }
            set { _ID = value; }
        }

        public string HexColor
        {
            get { return _hexColor; }
            set { _hexColor = value; }
        }

        public Int32 Width
        {
            get { return _width; }
            set { _width = value; }
        }


        /// <summary>
        /// Reads the inner text of the node found by the path.
        /// </summary>
        /// <param name="spSettings">Xml document to read from</param>
        /// <param name="XPath">Path to node</param>
        /// <returns>InnerText of node</returns>
        internal static string GetNodeValue(XmlDocument spSettings, string XPath)
        {
            // Returns an empty string both when the document is null and when no node matches, so
            // callers cannot tell a missing node from an empty one.
            string sReturnValue = string.Empty;
            if (spSettings != null)
            {
                XmlNode NodeValue = spSettings.SelectSingleNode(XPath);

                if (NodeValue != null)
                {
                    sReturnValue = NodeValue.InnerText;
                }
            }


            return sReturnValue;

        }

        /// <summary>
        /// Works like the document overload, but a null or empty XPath also returns an empty string
        /// without calling SelectSingleNode; a relative path is evaluated from the given node.
        /// </summary>
        internal static string GetNodeValue(XmlNode spSettings, string XPath)
        {
            string sReturnValue = string.Empty;
            if (spSettings != null && !string.IsNullOrEmpty(XPath))
            {
                XmlNode NodeValue = spSettings.SelectSingleNode(XPath);

                if (NodeValue != null)
                {
                    sReturnValue = NodeValue.InnerText;
                }
            }


            return sReturnValue;

        }
        /// <summary>
        /// Does nothing when the document is null or no node matches, and never creates nodes;
        /// setting InnerText replaces any child nodes with a single text node.
        /// </summary>
        internal static void SetNodeValue(XmlDocument spSettings, string XPath, string NodeValue)
        {
            if (spSettings != null)
            {
                XmlNode Node = spSettings.SelectSingleNode(XPath);

                if (Node != null)
                {
                    Node.InnerText = NodeValue;
                }
            }

        }
        /// <summary>
        /// Relative paths are evaluated from the given node, which lets callers update one column
        /// element among several siblings.
        /// </summary>
        internal static void SetNodeValue(XmlNode spSettings, string XPath, string NodeValue)
        {
            if (spSettings != null)
            {
                XmlNode Node = spSettings.SelectSingleNode(XPath);

                if (Node != null)
                {
                    Node.InnerText = NodeValue;
                }
            }

        }

        /// <summary>
        /// Refreshes one column reference in place: the names are read from the document, matched
        /// to a field of chartList, and replaced with that field's current internal name and title.
        /// </summary>
        internal static void SetColumnInformation(XmlDocument spSettings, ReplicatorListEntity chartList, string InternalNameXPath, string DisplayNameXPath)
        {
            string sInternalName = string.Empty;
            string sDisplayName = string.Empty;

            sInternalName = BambooViewColumnHelper.GetNodeValue(spSettings, InternalNameXPath);
            // The display-name path is optional; when it is empty, FindField receives an empty
            // display name and no display node is written.
            if (!string.IsNullOrEmpty(DisplayNameXPath))
            {
                sDisplayName = BambooViewColumnHelper.GetNodeValue(spSettings, DisplayNameXPath);
            }

            // An empty internal name leaves the document untouched.
            if (!string.IsNullOrEmpty(sInternalName))
            {
                SPField field = null;

                // Any exception from the lookup or the writes is swallowed, so a column that
                // cannot be resolved keeps its old values.
                try
                {

                    field = new ppField().FindField(chartList, sInternalName, sDisplayName);

                    if (field != null)
                    {
                        BambooViewColumnHelper.SetNodeValue(spSettings, InternalNameXPath, field.InternalName);
                        if (!string.IsNullOrEmpty(DisplayNameXPath))
                        {
                            BambooViewColumnHelper.SetNodeValue(spSettings, DisplayNameXPath, field.Title);
                        }

                    }

                }
                catch { }

            }



            return;
        }
        /// <summary>
        /// Multi-column form of SetColumnInformation: every node matched by XMultiNodePath is one
        /// column, and its name children are found with paths relative to it.
        /// </summary>
        internal static void SetColumnInformationMultiNode(XmlDocument spSettings, ReplicatorListEntity chartList, string XMultiNodePath, string XPathInternalName, string XPathDisplayName)
        {
            string sInternalName = string.Empty;

            if (spSettings != null)
            {
                XmlNodeList colNodes = null;

                // An invalid XPath is swallowed here and leaves colNodes null, so nothing is
                // changed.
                try
                {
                    colNodes = spSettings.SelectNodes(XMultiNodePath);
                }
                catch { }

                if (colNodes != null && colNodes.Count > 0)
                {
                    foreach (XmlNode columnNode in colNodes)
                    {
                        XmlNode InternalName = columnNode.SelectSingleNode(XPathInternalName);
                        XmlNode DisplayName = columnNode.SelectSingleNode(XPathDisplayName);
                        SPField field = null;

                        // Any exception while resolving one column, including one raised by a
                        // missing name child, leaves that column unchanged, and the loop moves on
                        // to the next.
                        try
                        {
                            field = new ppField().FindField(chartList, InternalName.InnerText, DisplayName.InnerText);

                            if (field != null)
                            {
                                // Writes into the column node and not the document root, so each
                                // matched column updates only its own children.
                                BambooViewColumnHelper.SetNodeValue(columnNode, XPathInternalName, (field).InternalName);
                                BambooViewColumnHelper.SetNodeValue(columnNode, XPathDisplayName, field.Title);
                            }

                        }
                        catch { }



                    }

                }
            }

        }


        /// <summary>
        /// The field is matched by internal name alone; the result is null when that name is empty
        /// or the list has no such field.
        /// </summary>
        internal static ppField GetFieldInfo(ReplicatorListEntity List, XmlNode NodeSettings, string XpathDisplayName, string XpathInternalDisplayName)
        {
            ppField field = null;

            string sDisplayName = BambooViewColumnHelper.GetNodeValue(NodeSettings, XpathDisplayName);
            string sInternalName = BambooViewColumnHelper.GetNodeValue(NodeSettings, XpathInternalDisplayName);

            if (!string.IsNullOrEmpty(sInternalName))
            {
                SPField spField = List.GetFields().GetFieldByInternalName(sInternalName);

                if (spField != null)
                {
                    field = new ppField(List, spField);
                }

            }
            return field;
        }

        /// <summary>
        /// Resolves a list by first choosing a web. An empty WebSiteUrl keeps Web, a URL beginning
        /// with http is resolved as a full URL, and any other value is opened relative to Web's
        /// site collection.
        /// </summary>
        public static ReplicatorListEntity GetList(ReplicatorWebEntity Web, string WebSiteUrl, string ListName, Guid ListId)
        {
            ReplicatorListEntity returnValue = null;
            ReplicatorWebEntity destWeb = Web;
            ReplicatorSiteEntity parentSite = destWeb.ParentSite;

            if (!string.IsNullOrEmpty(WebSiteUrl))
            {
                if (WebSiteUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    destWeb = Lorvevex.Replicator.PresentationPublisherHelpers.GetWebByFullUrl(Web, WebSiteUrl);
                }
                else
                {
                    // A leading dot stands for the current web, e.g. "./docs" with
                    // ServerRelativeUrl "/sites/a" becomes "/sites/a/docs".
                    if (WebSiteUrl.StartsWith(@".")) {
                        WebSiteUrl = WebSiteUrl.Replace(".", Web.ServerRelativeUrl);
                    }

                    // The opened SPWeb is disposed when the using block ends, so the entity is
                    // bound to a separate SPWeb object that AllWebs returns for the same ID.
                    using (SPWeb webDest = Web.GetSPWeb().Site.OpenWeb(WebSiteUrl))
                    {
                        destWeb = new ReplicatorWebEntity();
                        destWeb.SetSPWeb(parentSite, parentSite.GetSPSite().AllWebs[webDest.ID]);
                    }
                }
            }

            if (destWeb != null)
            {
                try
                {
                    // A non-empty ListId takes precedence over ListName; when both are empty, or
                    // destWeb is null, the method returns null without error.
                    if (ListId != Guid.Empty)
                    {
                        returnValue = new ReplicatorListEntity();
                        returnValue.SetSPList(destWeb, destWeb.GetSPWeb().Lists[ListId]);
                    }
                    else if (!string.IsNullOrEmpty(ListName))
                    {
                        returnValue = new ReplicatorListEntity();
                        returnValue.SetSPList(destWeb, destWeb.GetSPWeb().Lists[ListName]);
                    }
                }
                catch
                {
                    throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST", ListName, destWeb.Url));
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Collects the list fields referenced by the nodes found under the settings.
        /// </summary>
        /// <returns>Fields found</returns>
        public static ArrayList PackageNodes(ReplicatorListEntity List, XmlNode NodeSettings, string XPathToNodes, string XPathDisplayName, string XPathInternalName)
        {
            // Nodes whose field cannot be found are dropped, so positions in the result line up
            // with the nodes only when every node resolved.
            ArrayList ListFields = new ArrayList();

            XmlNodeList FieldListing = NodeSettings.SelectNodes(XPathToNodes);

            if (FieldListing != null && FieldListing.Count > 0)
            {
                foreach (XmlNode FieldDisplaySettings in FieldListing)
                {
                    ppField field = GetFieldInfo(List, FieldDisplaySettings, XPathInternalName, XPathInternalName);

                    if (field != null)
                    {
                        ListFields.Add(field);
                    }

                }

            }

            return ListFields;

        }

        /// <summary>
        /// Pairs Columns[i] with the i-th matched node by position, binds each field to List with
        /// SetContext, and then writes that field's title and internal name into the node.
        /// </summary>
        public static void ResolvePackageNodes(ArrayList Columns, ReplicatorListEntity List, XmlNode NodeSettings, string XPathToNodes, string XPathDisplayName, string XPathInternalName)
        {
            XmlNodeList FieldListing = NodeSettings.SelectNodes(XPathToNodes);

            // Nothing is written when Columns is null or empty, or when the XPath matches no
            // nodes.
            if (Columns != null && Columns.Count > 0)
            {
                if (FieldListing != null && FieldListing.Count > 0)
                {
                    for (int i = 0; i < Columns.Count; i++)
                    {
                        XmlNode Node = FieldListing[i];

                        if (Columns[i] != null)
                        {
                            ppField field = (ppField)Columns[i];

                            if (field != null)
                            {
                                if (field != null)
                                {
                                    field.SetContext(List);

                                    SetNodeValue(Node, XPathDisplayName, field.Title);
                                    SetNodeValue(Node, XPathInternalName, field.InternalName);
                                }
                            }

                        }



                    }

                }

            }
        }


    }
}
