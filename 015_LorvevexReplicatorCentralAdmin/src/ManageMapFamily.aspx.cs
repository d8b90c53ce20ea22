/*
 * Shows the replication maps of one map family in three views: a grid of pinned and recently used
 * maps, a grid of the family's valid maps with checkboxes for resetting, and a tree that starts at
 * the family's root map or at a map found by a URL search. On a first load, Page_Load binds both
 * grids and adds the tree's top node. Tree nodes carry an empty placeholder child, and
 * tvMaps_TreeNodeExpanded fills in the real children when a node is expanded. The MapFamily
 * property resolves and caches the family. Search, pinning and resetting all end in refreshPage,
 * which redirects back here so the first-load path runs again.
 */
#region Namespace Imports

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using Brabefen.Events.Interfaces.ReplicationMaps;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces.ReplicationMaps;
using Microsoft.SharePoint.Utilities;
using Brabefen.Entities;
using Lorvevex.Replicator.WebUICommon;

#endregion

namespace Lorvevex.Replicator.CentralAdmin
{
    /// <summary>
    /// Manage the replication maps of a map family
    /// </summary>
    public class ManageMapFamily : ReplicatorPage
    {
        #region Private Properties

        /// <summary>
        /// Holds the family resolved by MapFamily so that it is looked up once per request. A new
        /// page object serves each request, so on every postback the family is resolved again from
        /// ViewState.
        /// </summary>
        private ReplicationMapFamily _mapFamily;

        #endregion

        #region web page control properties

        /// <summary>
        /// Protected control fields that match the server controls in the page markup; the handlers
        /// below work on the grids, tree and search box through them.
        /// </summary>
        protected Microsoft.SharePoint.WebControls.ToolBar Toolbar1;
        protected Panel pnlFrequentMaps;
        protected Microsoft.SharePoint.WebControls.SPGridView gvFrequentMaps;
        protected Microsoft.SharePoint.WebControls.SPGridView gvCustomizedMaps;
        protected LinkButton lnkResetCustomizedMaps;
        protected Panel pnlTreeview;
        protected TextBox txtSearchMaps;
        protected Button btnSearchMaps;
        protected Button btnResetSearch;
        protected Label lblSearchError;
        protected TreeView tvMaps;
        /// <summary>
        /// Shows the reset confirmation. Page_Load later reads the answer from the posted form
        /// fields MessageBoxType and MsgBoxConfirmation, and parses the type name passed to confirm
        /// back into MessageBoxes.
        /// </summary>
        protected msgBox mbConfirm;

        #endregion

        #region Constants

        /// <summary>
        /// IDs of controls inside the grid templates, found per row with FindControl when reading
        /// checkboxes and the hidden repository ids.
        /// </summary>
        private const string CHKSELECTED = "chkSelected";
        private const string TXTANCHORREPOSITORYID = "txtAnchorRepositoryId";
        /// <summary>
        /// Used both as the query string key and as the ViewState key that MapFamily reads, so the
        /// family stays fixed across postbacks.
        /// </summary>
        private const string CONTAINERID = "RepositoryId";
        private const string SELECTSINGLEMAP = "SelectSingleMap";
        private const string SELECTEDMAPCONTAINERID = "SelectedMapContainerId";
        /// <summary>
        /// Query string key that carries the search text through the redirect in refreshPage to the
        /// next first-load Page_Load.
        /// </summary>
        private const string SEARCHMAP = "SearchMap";
        /// <summary>
        /// Caps only the unpinned recent maps; pinned maps are all listed. Example: with 3 pinned
        /// and 20 unpinned entries, up to 3 + 15 = 18 rows appear, and fewer if some maps can't be
        /// fetched.
        /// </summary>
        private const int MAX_RECENT_MAP_LIST_COUNT = 15;

        

        private string _selectedMapContainerID = String.Empty;

        #region Enumerations

        /// <summary>
        /// Parsed by name from the posted form. Invalid is the fallback when parsing fails, so no
        /// confirmed action runs.
        /// </summary>
        private enum MessageBoxes
        {
            Invalid = -1,
            ConfirmReset = 0,
        }

        private enum SortExpressions
        {
            Name,
            Enabled,
            ParentMapName,
        }

        #endregion

        #endregion

        #region Overrides

        /// <summary>
        /// Runs the base initialization before the designer hook InitializeComponent.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this.InitializeComponent();
        }

        /// <summary>
        /// Reruns Page_Load directly on a context change, but only outside a postback, so the grids
        /// and tree are rebuilt through the first-load path. On postbacks, Page_Load's own branch
        /// only handles the confirmation answer.
        /// </summary>
        public override void OnContextChange(object sender, EventArgs e)
        {
            base.OnContextChange(sender, e);
            if (!IsPostBack)
            {
                Page_Load(sender, e);
            }
        }

        /// <summary>
        /// Has two paths. A first load binds the grids and seeds the tree, using the SEARCHMAP text
        /// if there is any. A postback only checks for a confirmed reset.
        /// </summary>
        protected override void Page_Load(object sender, EventArgs e)
        {
            base.Page_Load(sender, e);
			
			if (!Page.IsPostBack)
			{
				// Nothing is bound unless there is a publish server and the selector has a current
				// item; otherwise the grids and tree stay empty.
				if (PublishServer != null && Selector?.CurrentItem != null)
				{
                    // Reading MapFamily here may redirect to the families list if the family can't
                    // be resolved. A family with no owner object raises a ReplicatorException
                    // whose message includes the family's name.
                    if (MapFamily.MapFamilyOwner == null)
                        throw new ReplicatorException(
                            ResourceText.GetString("SHAREPOINT_OBJ_FOR_MF_DNE",
                                new object[] {MapFamily.Name}), false, true);
					
					// The customized grid gets only repository ids; gvCustomizedMaps_DataBindings
					// fetches each map again to render its row.
					gvCustomizedMaps.DataSource = getCustomizedMapsDataTable();
                    gvCustomizedMaps.DataBind();

                    // Pinned maps come first, then the most recently modified. IsPinned is an
                    // untyped column, so it holds the text "True" or "False", and a descending
                    // text sort puts "True" first.
                    DataView dv = new DataView(getFrequentMapsDataTable());
				    dv.Sort = "IsPinned DESC, Modified DESC";

                    gvFrequentMaps.DataSource = dv.ToTable();
                    gvFrequentMaps.DataBind();

				    // The family's root map is the default tree root and the reference point for
				    // search. Its owner URL is shown as the search box placeholder.
				    ReplicationMap anchor = (ReplicationMap)MapFamily.RootReplicationMap;

				    txtSearchMaps.Attributes["placeholder"] = anchor.MapOwner.Url;

				    string urlSearch = string.Empty;
				    // Reading the request is wrapped so that any exception leaves the search text
				    // empty, which falls through to the plain tree rooted at the anchor.
				    try
				    {
				        urlSearch = Request[SEARCHMAP];
				    }
				    catch { }

				    if (!string.IsNullOrEmpty(urlSearch))
				    {
				        txtSearchMaps.Text = urlSearch;

				        ReplicationMap mapFound = null;
				        // A search text equal to the root's own URL (ignoring case, via
				        // lowercasing) selects the root directly, with no lookup through the
				        // connection.
				        if (anchor.MapOwner.Url.ToLower().Equals(urlSearch.ToLower()))
				        {
				            mapFound = anchor;
				        }
				        else
				        {
				            List<LogicalContainerType> typesToProcess = null;

				            // Picks which container types to look up, based on the root's type. A
				            // farm root searches web applications down to lists. A web application
				            // or site collection root searches site collections down to lists. A
				            // web site or list root searches lists only. The types are tried in
				            // the listed order.
				            switch (anchor.LogicalContainerType)
				            {
				                case LogicalContainerType.Farm:
				                    typesToProcess = new List<LogicalContainerType>()
				                    {
				                        LogicalContainerType.WebApplication,
				                        LogicalContainerType.SiteCollection,
				                        LogicalContainerType.WebSite,
				                        LogicalContainerType.List
				                    };
				                    break;
				                case LogicalContainerType.WebApplication:
				                case LogicalContainerType.SiteCollection:
				                    typesToProcess = new List<LogicalContainerType>()
				                    {
				                        LogicalContainerType.SiteCollection,
				                        LogicalContainerType.WebSite,
				                        LogicalContainerType.List
				                    };
				                    break;
				                case LogicalContainerType.WebSite:
				                case LogicalContainerType.List:
				                    typesToProcess = new List<LogicalContainerType>()
				                    {
				                        LogicalContainerType.List
				                    };
				                    break;
				            }

				            // For each type, the entity at the URL is fetched. It is accepted only
				            // if its own URL equals the search text, ignoring case, and then its
				            // map in this family is fetched. The loop stops at the first map
				            // found. Example: with a site collection root, if the SiteCollection
				            // lookup gives null or an entity with another URL, the WebSite lookup
				            // is tried next.
				            foreach (LogicalContainerType type in typesToProcess)
				            {
				                IEntity entity = PublishServer.Connection.FetchEntityByURL(null, urlSearch, type, false);

				                if (entity != null && entity.Url.Equals(urlSearch, StringComparison.InvariantCultureIgnoreCase))
				                {
				                    mapFound = PublishServer.Connection.FetchMapByEntityContainer(entity, MapFamily.Id, false) as ReplicationMap;
				                }

				                if (mapFound != null)
				                {
				                    break;
				                }
				            }

				        }

				        // A found map becomes the single top node of the tree. Otherwise the tree
				        // is hidden and a message containing the HTML-encoded search text is
				        // shown.
				        if (mapFound != null)
				        {
				            fillTree(mapFound, tvMaps.Nodes);
				        }
				        else
				        {
				            lblSearchError.Visible = true;
				            lblSearchError.Text = ResourceText.GetString("MNGMAPS_SEARCH_NO_MAP_FOUND", new object[] { HttpUtility.HtmlEncode(urlSearch) });
                            tvMaps.Visible = false;
				        }
                    }
				    else
				    {
				        // With no search text, the tree starts at the family's root map.
				        fillTree(anchor, tvMaps.Nodes);
				    }
				}
			}
			else
			{
				// The defaults Invalid and Cancel mean that missing or unparsable form values
				// leave the reset unrun, since the parse exceptions are swallowed.
				MessageBoxes msg = MessageBoxes.Invalid;
				msgBox.Results result = msgBox.Results.Cancel;

				try
				{
					msg = (MessageBoxes)Enum.Parse(typeof(MessageBoxes), Request.Form["MessageBoxType"]);
					result = (msgBox.Results)Enum.Parse(typeof(msgBox.Results), Request.Form["MsgBoxConfirmation"]);
				}
				catch
				{
				}

				// Only an OK answer to the reset confirmation runs resetMap, which reads the
				// posted checkbox states of the customized grid's rows.
				if (msg == MessageBoxes.ConfirmReset && result == msgBox.Results.OK)
				{
					resetMap();
				}
			}
		}

        #endregion

        #region Web Form Designer generated code
        private void InitializeComponent()
        {

        }
        #endregion

        /// <summary>
        /// Sets the localized captions after the base class has configured its own resources.
        /// </summary>
        protected override void configureResources()
        {
            base.configureResources();
            btnSearchMaps.Text = GetString("MNGMAPS_SEARCH_BTN");
            btnResetSearch.Text = GetString("MNGMAPS_RESET_BTN");
            lnkResetCustomizedMaps.Text = GetString("RESET_MAPS");
        }

        #region Map Tree Methods

        /// <summary>
        /// Returns the map family for the container id read from the querystring
        /// or the view state.
        /// </summary>
        /// <value>The map family managed by this page.</value>
        protected ReplicationMapFamily MapFamily
        {
            // Lazy lookup. On first access, the container id comes from ViewState if it is already
            // stored there. Otherwise it comes from the request and is saved to ViewState, so
            // later postbacks keep the same family even without the query string value. Any
            // exception during the lookup is swallowed. A null result redirects to
            // ManageMapFamilies.aspx, so callers that continue see a resolved family.
            get
            {
                if (_mapFamily == null)
                {
                    try
                    {
                        string containerId = string.Empty;
                        if (this.ViewState[CONTAINERID] == null)
                        {
                            containerId = Request[CONTAINERID];
                            // Saving the id here means every later postback resolves the same
                            // family from ViewState instead of the request.
                            this.ViewState[CONTAINERID] = containerId;
                        }
                        else
                        {
                            containerId = ((string)this.ViewState[CONTAINERID]);
                        }

                        _mapFamily = PublishServer.AllReplicationMapFamilies.GetMapFamilyByContainerId(containerId);
                    }
                    catch { }

                    // Reached both when no family matches the id and when the lookup threw an
                    // exception.
                    if (_mapFamily == null)
                        SPUtility.Redirect("/_admin/Lorvevex/Replicator/ManageMapFamilies.aspx", SPRedirectFlags.DoNotEncodeUrl, this.Context);
                }

                return _mapFamily;
            }
        }

        /// <summary>
        /// Adds the nodes.
        /// </summary>
        /// <param name="Map">The map.</param>
        /// <param name="Nodes">The nodes.</param>
        private void fillTree(ReplicationMap Map, TreeNodeCollection Nodes)
        {
            // Adds one node for a single map. Its text is HTML: a link that toggles a dropdown
            // div, whose id is built from the map name, holding three links that open the
            // settings, queue and rules pages in new windows. The node's Value holds the anchor
            // repository id, which retrieveMap uses to fetch the map again when the node is
            // expanded.
            TreeNode newNode = new TreeNode();

            TreeNode tempNode;
            // The map name is JavaScript- and attribute-encoded inside onclick and HTML-encoded as
            // visible text. The settings window name uses the map ID without hyphens, so reopening
            // a map's settings reuses its window. The queue and rules window names use the current
            // tick count, so each click opens a new window.
            newNode.Text = "<a href=\"#\" onclick=\"toggleDropdown('" + jsStringInAttribute("dropdownMapLinks" + Map.Name) + "')\">" + HttpUtility.HtmlEncode(Map.Name) + "</a>" +
                           "<div id=\"" + HttpUtility.HtmlAttributeEncode("dropdownMapLinks" + Map.Name) + "\" class=\"dropdown-content\">" +
                           "<a href=\"#\" onclick=\"" +
                           string.Format("javascript:(window.open('{0}&PDT=CloseDialog', 'Settings{1}', 'toolbar=no,resizable=yes,status=yes' ))",
                                              jsStringInAttribute(Map.ConfigureURL), Map.ID.ToString().Replace("-", "")) + "\"> " + ResourceText.GetString("MNGMAPS_CONFIGURE_MAP") + "</a>" +
                           "<a href=\"#\" onclick=\"" +
                           string.Format("javascript:(window.open('{0}', 'Queue{1}', 'toolbar=no,resizable=yes,status=yes'  ))",
                                              jsStringInAttribute(string.Format("VSMapSettingsTools.aspx?FamilyId={0}&ContainerId={1}&PDT=CloseDialog", Map.FamilyId, Map.AnchorRepositoryId)), DateTime.Now.Ticks) + "\"> " + ResourceText.GetString("MNGMAPS_QUEUE_MAP") + "</a>" +
                           "<a href=\"#\" onclick=\"" +
                           string.Format("javascript:(window.open('{0}', 'Rules{1}', 'toolbar=no,resizable=yes,status=yes'  ))",
                                              jsStringInAttribute(string.Format("ManageRules.aspx?FamilyId={0}&ContainerId={1}&PDT=CloseDialog", Map.FamilyId, Map.AnchorRepositoryId)), DateTime.Now.Ticks) + "\"> " + ResourceText.GetString("MNGMAPS_RULES") + "</a></div>";
            newNode.Value = Map.AnchorRepositoryId;
            newNode.Target = "_blank";
            // The empty placeholder child added below gives the node something to expand.
            // tvMaps_TreeNodeExpanded clears the children before adding the real ones, so the
            // placeholder disappears.
            newNode.PopulateOnDemand = true;
            newNode.Expanded = false;
            // With SelectAction None, clicking the node text does nothing; all interaction goes
            // through the embedded dropdown links.
            newNode.SelectAction = TreeNodeSelectAction.None;
            Nodes.Add(newNode);

            tempNode = new TreeNode();
            tempNode.Text = "";
            tempNode.PopulateOnDemand = true;
            tempNode.Expanded = false;
            newNode.ChildNodes.Add(tempNode);
        }

        /// <summary>
        /// Adds the nodes.
        /// </summary>
        private void fillTree(ICollection Maps, TreeNodeCollection Nodes)
        {
            // Builds the same node markup and placeholder child as the single-map overload for
            // each item, and casts every item to ReplicationMap.
            foreach (ReplicationMap map in Maps)
            {
                TreeNode newNode = new TreeNode();

                newNode.Text = "<a href=\"#\" onclick=\"toggleDropdown('" + jsStringInAttribute("dropdownMapLinks" + map.Name) + "')\">" + HttpUtility.HtmlEncode(map.Name) + "</a>" +
                               "<div id=\"" + HttpUtility.HtmlAttributeEncode("dropdownMapLinks" + map.Name) + "\" class=\"dropdown-content\">" +
                               "<a href=\"#\" onclick=\"" +
                               string.Format("javascript:(window.open('{0}&PDT=CloseDialog', 'Settings{1}', 'toolbar=no,resizable=yes,status=yes' ))",
                                                  jsStringInAttribute(map.ConfigureURL), map.ID.ToString().Replace("-", "")) + "\"> " + ResourceText.GetString("MNGMAPS_CONFIGURE_MAP") + "</a>" +
                               "<a href=\"#\" onclick=\"" +
                               string.Format("javascript:(window.open('{0}', 'Queue{1}', 'toolbar=no,resizable=yes,status=yes'  ))",
                                                  jsStringInAttribute(string.Format("VSMapSettingsTools.aspx?FamilyId={0}&ContainerId={1}&PDT=CloseDialog", map.FamilyId, map.AnchorRepositoryId)), DateTime.Now.Ticks) + "\"> " + ResourceText.GetString("MNGMAPS_QUEUE_MAP") + "</a>" +
                               "<a href=\"#\" onclick=\"" +
                               string.Format("javascript:(window.open('{0}', 'Rules{1}', 'toolbar=no,resizable=yes,status=yes'  ))",
                                                  jsStringInAttribute(string.Format("ManageRules.aspx?FamilyId={0}&ContainerId={1}&PDT=CloseDialog", map.FamilyId, map.AnchorRepositoryId)), DateTime.Now.Ticks) + "\"> " + ResourceText.GetString("MNGMAPS_RULES") + "</a></div>";
                newNode.Value = map.AnchorRepositoryId;
                newNode.Target = "_blank";
                newNode.PopulateOnDemand = true;
                newNode.Expanded = false;
                newNode.SelectAction = TreeNodeSelectAction.None;
                Nodes.Add(newNode);

                TreeNode tempNode = new TreeNode();
                tempNode.Text = "";
                tempNode.PopulateOnDemand = true;
                tempNode.Expanded = false;
                newNode.ChildNodes.Add(tempNode);
            }
        }

        /// <summary>
        /// Adds the nodes.
        /// </summary>
        /// <param name="Map">The map.</param>
        /// <param name="Node">The node.</param>
        private void fillTreeSortedMaps(WebReplicationMap Map, TreeNode Node)
        {
            // Splits the web map's sorted child maps into list maps and web site maps, keeping
            // their sort order. It then fills the grouping node according to which title it shows.
            // Maps of any other type are not shown here.
            Brabefen.Events.Interfaces.IReplicationMap[] sortedMaps = Map.GetSortedReplicationMaps();

            List<Brabefen.Events.Interfaces.IReplicationMap> listMaps = new List<Brabefen.Events.Interfaces.IReplicationMap>();
            List<Brabefen.Events.Interfaces.IReplicationMap> webMaps = new List<Brabefen.Events.Interfaces.IReplicationMap>();

            foreach (ReplicationMap map in sortedMaps)
            {
                if (map.Type == ReplicationMap.ReplicationMapType.List)
                {
                    listMaps.Add(map);
                }

                if (map.Type == ReplicationMap.ReplicationMapType.WebSite)
                {
                    webMaps.Add(map);
                }
            }

            // The grouping node is recognized by its text, compared with the same resource strings
            // that tvMaps_TreeNodeExpanded uses for the titles, so both places must keep using the
            // same keys.
            if (Node.Text.Equals(ResourceText.GetString("MNGMAP_LISTS_GROUPING_TITLE")))
            {
                foreach (ReplicationMap map in listMaps)
                {
                    TreeNode newNode = new TreeNode();

                    newNode.Text = "<a href=\"#\" onclick=\"toggleDropdown('" + jsStringInAttribute("dropdownMapLinks" + map.Name) + "')\">" + HttpUtility.HtmlEncode(map.Name) + "</a>" +
                                   "<div id=\"" + HttpUtility.HtmlAttributeEncode("dropdownMapLinks" + map.Name) + "\" class=\"dropdown-content\">" +
                                   "<a href=\"#\" onclick=\"" +
                                   string.Format("javascript:(window.open('{0}&PDT=CloseDialog', 'Settings{1}', 'toolbar=no,resizable=yes,status=yes' ))",
                                                      jsStringInAttribute(map.ConfigureURL), map.ID.ToString().Replace("-", "")) + "\"> " + ResourceText.GetString("MNGMAPS_CONFIGURE_MAP") + "</a>" +
                                   "<a href=\"#\" onclick=\"" +
                                   string.Format("javascript:(window.open('{0}', 'Queue{1}', 'toolbar=no,resizable=yes,status=yes'  ))",
                                                      jsStringInAttribute(string.Format("VSMapSettingsTools.aspx?FamilyId={0}&ContainerId={1}&PDT=CloseDialog", map.FamilyId, map.AnchorRepositoryId)), DateTime.Now.Ticks) + "\"> " + ResourceText.GetString("MNGMAPS_QUEUE_MAP") + "</a>" +
                                   "<a href=\"#\" onclick=\"" +
                                   string.Format("javascript:(window.open('{0}', 'Rules{1}', 'toolbar=no,resizable=yes,status=yes'  ))",
                                                      jsStringInAttribute(string.Format("ManageRules.aspx?FamilyId={0}&ContainerId={1}&PDT=CloseDialog", map.FamilyId, map.AnchorRepositoryId)), DateTime.Now.Ticks) + "\"> " + ResourceText.GetString("MNGMAPS_RULES") + "</a></div>";
                    newNode.Value = map.AnchorRepositoryId;
                    newNode.Target = "_blank";
                    newNode.PopulateOnDemand = true;
                    newNode.Expanded = false;
                    newNode.SelectAction = TreeNodeSelectAction.None;
                    // Children go under the grouping node, not the web map's node, and each gets
                    // its own placeholder so it can be expanded in turn.
                    Node.ChildNodes.Add(newNode);

                    TreeNode tempNode = new TreeNode();
                    tempNode.Text = "";
                    tempNode.PopulateOnDemand = true;
                    tempNode.Expanded = false;
                    newNode.ChildNodes.Add(tempNode);
                }
            }
            else if (Node.Text.Equals(ResourceText.GetString("MNGMAP_WEBS_GROUPING_TITLE")))
            {
                foreach (ReplicationMap map in webMaps)
                {
                    TreeNode newNode = new TreeNode();

                    newNode.Text = "<a href=\"#\" onclick=\"toggleDropdown('" + jsStringInAttribute("dropdownMapLinks" + map.Name) + "')\">" + HttpUtility.HtmlEncode(map.Name) + "</a>" +
                                   "<div id=\"" + HttpUtility.HtmlAttributeEncode("dropdownMapLinks" + map.Name) + "\" class=\"dropdown-content\">" +
                                   "<a href=\"#\" onclick=\"" +
                                   string.Format("javascript:(window.open('{0}&PDT=CloseDialog', 'Settings{1}', 'toolbar=no,resizable=yes,status=yes' ))",
                                                      jsStringInAttribute(map.ConfigureURL), map.ID.ToString().Replace("-", "")) + "\"> " + ResourceText.GetString("MNGMAPS_CONFIGURE_MAP") + "</a>" +
                                   "<a href=\"#\" onclick=\"" +
                                   string.Format("javascript:(window.open('{0}', 'Queue{1}', 'toolbar=no,resizable=yes,status=yes'  ))",
                                                      jsStringInAttribute(string.Format("VSMapSettingsTools.aspx?FamilyId={0}&ContainerId={1}&PDT=CloseDialog", map.FamilyId, map.AnchorRepositoryId)), DateTime.Now.Ticks) + "\"> " + ResourceText.GetString("MNGMAPS_QUEUE_MAP") + "</a>" +
                                   "<a href=\"#\" onclick=\"" +
                                   string.Format("javascript:(window.open('{0}', 'Rules{1}', 'toolbar=no,resizable=yes,status=yes'  ))",
                                                      jsStringInAttribute(string.Format("ManageRules.aspx?FamilyId={0}&ContainerId={1}&PDT=CloseDialog", map.FamilyId, map.AnchorRepositoryId)), DateTime.Now.Ticks) + "\"> " + ResourceText.GetString("MNGMAPS_RULES") + "</a></div>";
                    newNode.Value = map.AnchorRepositoryId;
                    newNode.Target = "_blank";
                    newNode.PopulateOnDemand = true;
                    newNode.Expanded = false;
                    newNode.SelectAction = TreeNodeSelectAction.None;
                    Node.ChildNodes.Add(newNode);

                    TreeNode tempNode = new TreeNode();
                    tempNode.Text = "";
                    tempNode.PopulateOnDemand = true;
                    tempNode.Expanded = false;
                    newNode.ChildNodes.Add(tempNode);
                }
            }
        }

        /// <summary>
        /// Gets the image.
        /// </summary>
        /// <param name="Map">The map.</param>
        /// <param name="ImageUrl">The image url.</param>
        /// <param name="Tooltip">The tooltip.</param>
        private static void getMapImage(ReplicationMap Map, out string ImageUrl, out string Tooltip)
        {
            // Picks the icon and tooltip from three checks. A map counts as enabled only when both
            // the map and its family are enabled. An uncustomized map is green. A customized map
            // that inherits parent settings or is the root is yellow. Any other customized map is
            // blue. Disabled maps use the matching Disabled image. Example: a customized root map
            // in a disabled family gets LorvevexYellowDisabled.gif.
            Tooltip = String.Empty;

            if (Map.Enabled && Map.Family.Enabled)
            {
                if (Map.HasMapBeenCustomized)
                {
                    if (Map.InheritParentSettings || Map.IsRootMap)
                    {
                        ImageUrl = "images/LorvevexYellow.gif";
                        Tooltip = ResourceText.GetString("ENABLED_WITH_CUSTOMIZATION");
                    }
                    else
                    {
                        ImageUrl = "images/LorvevexBlue.gif";
                        Tooltip = ResourceText.GetString("ENABLED_WITHOUT_INHERITANCE");
                    }
                }
                else
                {
                    ImageUrl = "images/LorvevexGreen.gif";
                    Tooltip = ResourceText.GetString("ENABLED");
                }
            }
            else
            {
                if (Map.HasMapBeenCustomized)
                {
                    if (Map.InheritParentSettings || Map.IsRootMap)
                    {
                        ImageUrl = "images/LorvevexYellowDisabled.gif";
                        Tooltip = ResourceText.GetString("DISABLED_WITH_CUSTOMIZATION");
                    }
                    else
                    {
                        ImageUrl = "images/LorvevexBlueDisabled.gif";
                        Tooltip = ResourceText.GetString("DISABLED_WITHOUT_INHERITANCE");
                    }
                }
                else
                {
                    ImageUrl = "images/LorvevexGreenDisabled.gif";
                    Tooltip = ResourceText.GetString("DISABLED");
                }
            }
        }

        /// <summary>
        /// Adds a node to the map tree when the map is expanded
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">Represents the node being expanded.</param>
        protected void tvMaps_TreeNodeExpanded(object sender, TreeNodeEventArgs e)
        {
            // Clearing first removes the placeholder and any earlier children, so expanding again
            // does not duplicate nodes.
            e.Node.ChildNodes.Clear();

            // Looks the node's Value up as a repository id. If no map is found, the else branch
            // fetches the parent node's map instead and, when that is a web map, fills this node
            // as a lists or webs grouping.
            ReplicationMap map = retrieveMap(e.Node);
            if (map != null)
            {
                // Web maps get two grouping nodes, lists and webs, instead of direct child maps;
                // fillTreeSortedMaps fills a grouping when it is expanded.
                if (map is WebReplicationMap)
                {
                    TreeNode newNode1 = new TreeNode();
                    newNode1.Text = ResourceText.GetString("MNGMAP_LISTS_GROUPING_TITLE");
                    newNode1.Target = "_blank";
                    newNode1.PopulateOnDemand = true;
                    newNode1.Expanded = false;
                    newNode1.SelectAction = TreeNodeSelectAction.None;
                    e.Node.ChildNodes.Add(newNode1);

                    TreeNode tempNode = new TreeNode();
                    tempNode.Text = "";
                    tempNode.PopulateOnDemand = true;
                    tempNode.Expanded = false;
                    newNode1.ChildNodes.Add(tempNode);

                    TreeNode newNode2 = new TreeNode();
                    newNode2.Text = ResourceText.GetString("MNGMAP_WEBS_GROUPING_TITLE");
                    newNode2.Target = "_blank";
                    newNode2.PopulateOnDemand = true;
                    newNode2.Expanded = false;
                    newNode2.SelectAction = TreeNodeSelectAction.None;
                    e.Node.ChildNodes.Add(newNode2);
                }
                else
                {
                    // Any other map shows its child maps directly, one node each with a
                    // placeholder.
                    fillTree(map.GetReplicationMaps(true), e.Node.ChildNodes);
                }
            }
            else
            {
                if (e.Node.Parent != null)
                {
                    map = retrieveMap(e.Node.Parent);
                    if (map is WebReplicationMap)
                    {
                        fillTreeSortedMaps(map as WebReplicationMap, e.Node);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the mapobject that this node represents
        /// </summary>
        /// <param name="Node">The node.</param>
        /// <returns></returns>
        private ReplicationMap retrieveMap(TreeNode Node)
        {
            // Uses the node's Value, which fillTree and fillTreeSortedMaps set to the anchor
            // repository id.
            return retrieveMap(Node.Value);
        }

        private DataTable getFrequentMapsDataTable()
        {
            // Lists all pinned recent maps, newest first, followed by at most
            // MAX_RECENT_MAP_LIST_COUNT unpinned ones. Each key is checked by fetching its map,
            // and keys whose map isn't found in this family are left out. Only ids and recent-use
            // data are stored; gvFrequentMaps_DataBindings fetches each map again to render it.
            DataTable registeredMaps = new DataTable();

            registeredMaps.Columns.Add("AnchorRepositoryId");
            registeredMaps.Columns.Add("IsPinned");
            registeredMaps.Columns.Add("TickCount");
            // Only Modified is typed as a date; the other columns default to text, which is what
            // the IsPinned sort in Page_Load relies on.
            registeredMaps.Columns.Add("Modified", typeof(DateTime));

            IEnumerable<KeyValuePair<string, RecentReplicationMapInfo>> maps =
                MapFamily.RecentMapCollection.RecentReplicationMaps.Where(
                    recentMapInfo => recentMapInfo.Value.IsPinned).OrderByDescending(
                        mapInfo => mapInfo.Value.Modified);

            foreach (KeyValuePair<string, RecentReplicationMapInfo> pair in maps)
            {
                var registeredMap = PublishServer.Connection.FetchMapByRepositoryId(pair.Key, MapFamily.Id, false) as ReplicationMap;
                if (registeredMap != null)
                {
                    DataRow dr = registeredMaps.NewRow();

                    dr["AnchorRepositoryId"] = pair.Key;
                    dr["IsPinned"] = pair.Value.IsPinned;
                    dr["TickCount"] = pair.Value.TickCount;
                    dr["Modified"] = pair.Value.Modified;

                    registeredMaps.Rows.Add(dr);
                }
            }

            // Take runs after sorting but before the existence check below. The 15 most recently
            // modified unpinned entries are chosen first, so any that fail to fetch leave fewer
            // than 15 rows.
            var unpinnedRecentMaps =
                MapFamily.RecentMapCollection.RecentReplicationMaps.Where(
                    recentMapInfo => !recentMapInfo.Value.IsPinned).OrderByDescending(
                        mapInfo => mapInfo.Value.Modified).Take(MAX_RECENT_MAP_LIST_COUNT);

            foreach (KeyValuePair<string, RecentReplicationMapInfo> pair in unpinnedRecentMaps)
            {
                var registeredMap = PublishServer.Connection.FetchMapByRepositoryId(pair.Key, MapFamily.Id, false) as ReplicationMap;
                if (registeredMap != null)
                {
                    DataRow dr = registeredMaps.NewRow();

                    dr["AnchorRepositoryId"] = pair.Key;
                    dr["IsPinned"] = pair.Value.IsPinned;
                    dr["TickCount"] = pair.Value.TickCount;
                    dr["Modified"] = pair.Value.Modified;

                    registeredMaps.Rows.Add(dr);
                }
            }

            return registeredMaps;
        }

        private DataTable getCustomizedMapsDataTable()
        {
            // Adds one row per map in the family's full collection that passes IsValid; that is
            // the only filter applied. Only the anchor repository id is stored, and the row
            // binding resolves the map from it.
            DataTable registeredMaps = new DataTable();

            registeredMaps.Columns.Add("AnchorRepositoryId");

            foreach (ReplicationMap map in MapFamily.AllReplicationMaps.Cast<ReplicationMap>().Where(map => map.IsValid))
            {
                DataRow dr = registeredMaps.NewRow();
                
                dr["AnchorRepositoryId"] = map.AnchorRepositoryId;
                registeredMaps.Rows.Add(dr);
            }

            return registeredMaps; 
        }

        private ReplicationMap retrieveMap(string containerId)
        {
            // Looks the map up within this family only; the as cast gives null when the result is
            // missing or isn't a ReplicationMap.
            return PublishServer.Connection.FetchMapByRepositoryId(containerId, MapFamily.Id, false) as ReplicationMap;
        }

        private static string jsStringInAttribute(string value)
        {
            // Encodes in two layers. JavaScript-string escaping keeps the value inside its quoted
            // literal, then attribute encoding lets it sit in a double-quoted HTML attribute. The
            // browser removes the attribute encoding before running the script. Example: A"B
            // becomes A\"B, then A\&quot;B in the markup, which the script reads as A"B.
            return HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(value));
        }

        #endregion
        
        #region Frequently Used Maps

        protected void gvFrequentMaps_DataBindings(object sender, GridViewRowEventArgs e)
        {
            // Handles data rows only. It reads the hidden id text box, fetches the map again, sets
            // the pin button to show the unpin image for pinned maps and the pin image otherwise,
            // and replaces cell 1's controls with the same dropdown markup as the tree. The
            // dropdownFrequentMapLinks prefix keeps the div ids apart from the tree's dropdowns
            // for the same map.
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                string anchorRepositoryId = ((TextBox)e.Row.FindControl(TXTANCHORREPOSITORYID)).Text;
                var map = PublishServer.Connection.FetchMapByRepositoryId(anchorRepositoryId, MapFamily.Id, false) as ReplicationMap;

                ImageButton btn = (ImageButton) e.Row.FindControl("imgBtnPinMap");
                // Indexes the recent-map collection by the same id the row was built from in
                // getFrequentMapsDataTable.
                RecentReplicationMapInfo pair =
                    MapFamily.RecentMapCollection.RecentReplicationMaps[anchorRepositoryId];
                btn.ImageUrl = pair.IsPinned ? "Images/BrabefenUnpin.png" : "Images/BrabefenPin.png";
                btn.CommandArgument = anchorRepositoryId;

                e.Row.Cells[1].Controls.Clear();
                e.Row.Cells[1].Text = "<a href=\"#\" onclick=\"toggleDropdown('" + jsStringInAttribute("dropdownFrequentMapLinks" + map.Name) + "')\">" + HttpUtility.HtmlEncode(map.Name) + "</a>" +
                               "<div id=\"" + HttpUtility.HtmlAttributeEncode("dropdownFrequentMapLinks" + map.Name) + "\" class=\"dropdown-content\">" +
                               "<a href=\"#\" onclick=\"" +
                               string.Format("javascript:(window.open('{0}&PDT=CloseDialog', 'Settings{1}', 'toolbar=no,resizable=yes,status=yes' ))",
                                                  jsStringInAttribute(map.ConfigureURL), map.ID.ToString().Replace("-", "")) + "\"> " + ResourceText.GetString("MNGMAPS_CONFIGURE_MAP") + "</a>" +
                               "<a href=\"#\" onclick=\"" +
                               string.Format("javascript:(window.open('{0}', 'Queue{1}', 'toolbar=no,resizable=yes,status=yes'  ))",
                                                  jsStringInAttribute(string.Format("VSMapSettingsTools.aspx?FamilyId={0}&ContainerId={1}&PDT=CloseDialog", map.FamilyId, map.AnchorRepositoryId)), DateTime.Now.Ticks) + "\"> " + ResourceText.GetString("MNGMAPS_QUEUE_MAP") + "</a>" +
                               "<a href=\"#\" onclick=\"" +
                               string.Format("javascript:(window.open('{0}', 'Rules{1}', 'toolbar=no,resizable=yes,status=yes'  ))",
                                                  jsStringInAttribute(string.Format("ManageRules.aspx?FamilyId={0}&ContainerId={1}&PDT=CloseDialog", map.FamilyId, map.AnchorRepositoryId)), DateTime.Now.Ticks) + "\"> " + ResourceText.GetString("MNGMAPS_RULES") + "</a></div>";
            }
        }

        /// <summary>
        /// PinMap toggles the state: the new setting is the opposite of the stored IsPinned value.
        /// It is saved through UpdateMostRecentMap, and the redirect rebuilds the grid in the new
        /// order.
        /// </summary>
        protected void gvFrequentMaps_RowCommand(Object source, GridViewCommandEventArgs e)
        {
            if (e.CommandName.Equals("PinMap"))
            {
                string anchorRepositoryId = e.CommandArgument.ToString();
                var map = PublishServer.Connection.FetchMapByRepositoryId(anchorRepositoryId, MapFamily.Id, false) as ReplicationMap;
                bool hasPinnedSetting = !MapFamily.RecentMapCollection.RecentReplicationMaps[anchorRepositoryId].IsPinned;

                MapFamily.UpdateMostRecentMap(map, hasPinnedSetting);

                refreshPage();
            }
        }
        #endregion

        #region Customized Maps
        /// <summary>
        /// Renders the same dropdown as the frequent-maps grid for each row. The
        /// dropdownCustomizedMapLinks prefix keeps its ids distinct from the other grid and the
        /// tree.
        /// </summary>
        protected void gvCustomizedMaps_DataBindings(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                string anchorRepositoryId = ((TextBox)e.Row.FindControl(TXTANCHORREPOSITORYID)).Text;
                var map = PublishServer.Connection.FetchMapByRepositoryId(anchorRepositoryId, MapFamily.Id, false) as ReplicationMap;
                
                e.Row.Cells[1].Controls.Clear();
                e.Row.Cells[1].Text = "<a href=\"#\" onclick=\"toggleDropdown('" + jsStringInAttribute("dropdownCustomizedMapLinks" + map.Name) + "')\">" + HttpUtility.HtmlEncode(map.Name) + "</a>" +
                               "<div id=\"" + HttpUtility.HtmlAttributeEncode("dropdownCustomizedMapLinks" + map.Name) + "\" class=\"dropdown-content\">" +
                               "<a href=\"#\" onclick=\"" +
                               string.Format("javascript:(window.open('{0}&PDT=CloseDialog', 'Settings{1}', 'toolbar=no,resizable=yes,status=yes' ))",
                                                  jsStringInAttribute(map.ConfigureURL), map.ID.ToString().Replace("-", "")) + "\"> " + ResourceText.GetString("MNGMAPS_CONFIGURE_MAP") + "</a>" +
                               "<a href=\"#\" onclick=\"" +
                               string.Format("javascript:(window.open('{0}', 'Queue{1}', 'toolbar=no,resizable=yes,status=yes'  ))",
                                                  jsStringInAttribute(string.Format("VSMapSettingsTools.aspx?FamilyId={0}&ContainerId={1}&PDT=CloseDialog", map.FamilyId, map.AnchorRepositoryId)), DateTime.Now.Ticks) + "\"> " + ResourceText.GetString("MNGMAPS_QUEUE_MAP") + "</a>" +
                               "<a href=\"#\" onclick=\"" +
                               string.Format("javascript:(window.open('{0}', 'Rules{1}', 'toolbar=no,resizable=yes,status=yes'  ))",
                                                  jsStringInAttribute(string.Format("ManageRules.aspx?FamilyId={0}&ContainerId={1}&PDT=CloseDialog", map.FamilyId, map.AnchorRepositoryId)), DateTime.Now.Ticks) + "\"> " + ResourceText.GetString("MNGMAPS_RULES") + "</a></div>";
            }

        }

        /// <summary>
        /// Search happens by redirecting with the box text in SEARCHMAP; Page_Load's first-load
        /// path then does the lookup.
        /// </summary>
        protected void btnSearchMaps_OnClick(object sender, EventArgs e)
        {
            refreshPage();
        }

        /// <summary>
        /// Clearing the box first sends an empty SEARCHMAP value, which Page_Load treats as no
        /// search, so the tree starts from the root map again.
        /// </summary>
        protected void btnResetSearch_OnClick(object sender, EventArgs e)
        {
            txtSearchMaps.Text = string.Empty;
            refreshPage();
        }

        /// <summary>
        /// Counts the checked rows. With none, it shows an alert and stops. Otherwise it opens the
        /// confirmation, and its OK answer arrives in a later postback, where Page_Load calls
        /// resetMap.
        /// </summary>
        protected void lnkResetCustomizedMaps_Click(object sender, EventArgs e)
        {
            int selectedItems = 0;
            foreach (object o in gvCustomizedMaps.Rows)
            {
                GridViewRow gvr = (GridViewRow)o;

                if (((CheckBox)gvr.Cells[0].FindControl(CHKSELECTED)).Checked)
                    selectedItems++;
            }

            if (selectedItems == 0)
            {
                generateAlert(GetString("RESET_CST_MAPS_ERROR_NO_SELECTIONS"));
                return;
            }

            mbConfirm.confirm(GetString("CONFIRM_SELECTED_CUSTOMIZED_MAPS_RESET"), MessageBoxes.ConfirmReset.ToString());
        }

        /// <summary>
        /// Resets each checked row that has a non-empty id, looking the map up in the family's
        /// collection and skipping ids with no map. It then redirects so both grids and the tree
        /// reflect the reset.
        /// </summary>
        private void resetMap()
        {
            foreach (GridViewRow gvr in gvCustomizedMaps.Rows)
            {
                var chkSelected = ((CheckBox)gvr.Cells[0].FindControl(CHKSELECTED));
                var txtAnchorRepositoryId = ((TextBox)gvr.Cells[0].FindControl(TXTANCHORREPOSITORYID));

                if (chkSelected.Checked && !string.IsNullOrEmpty(txtAnchorRepositoryId.Text))
                {
                    var replicationMap = MapFamily.AllReplicationMaps.GetMapByRepositoryId(txtAnchorRepositoryId.Text);
                    if (replicationMap != null)
                        replicationMap.ResetMap(true, false);
                }
            }

            refreshPage();
        }

        private void refreshPage()
        {
            // Rebuilds the current path with its existing query parameters, minus any old
            // SEARCHMAP value, so the family id carries through the redirect.
            string url = Request.Url.AbsolutePath;
            var queryParams = HttpUtility.ParseQueryString(HttpContext.Current.Request.QueryString.ToString());
            queryParams.Remove(SEARCHMAP);
            string queryString = queryParams.ToString();

            if (queryString.Length > 0)
            {
                queryString += "&";
            }
            
            // The SEARCHMAP pair is always appended, even with an empty value, so the redirect URL
            // always has a query string. Example: RepositoryId=abc with box text site a gives
            // RepositoryId=abc&SearchMap=site+a.
            queryString += string.Format("{0}={1}", SEARCHMAP, HttpUtility.UrlEncode(txtSearchMaps.Text));

            if (queryString.Length > 0)
            {
                url += string.Format("?{0}", queryString);
            }

            // The browser then makes a fresh request, so Page_Load runs its first-load branch and
            // rebinds the grids and tree.
            SPUtility.Redirect(url, SPRedirectFlags.DoNotEncodeUrl, this.Context);
        }

        #endregion
    }
}
