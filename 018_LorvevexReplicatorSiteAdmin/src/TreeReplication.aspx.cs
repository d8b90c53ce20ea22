/*
 * Shows the replication maps of the current site's entity as a tree that fills in as nodes are
 * expanded, and shows the selected map's state, rule count and links in a one-row grid. Each tree
 * node stores "familyId+anchorRepositoryId" in its Value, and retrieveMap parses that back to
 * fetch the map from PublishServer.Connection. Resetting a map takes two requests. The grid's
 * reset command stores "repositoryId#familyId" in txtSelectedMapId and opens the mbConfirm dialog.
 * On the next postback, Page_Load reads the dialog's form fields and calls resetMap when the
 * answer is OK.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Events.Interfaces;
using Brabefen.Entities;
using Brabefen.Replicator.Interfaces.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.WebUICommon;
using Lorvevex.Replicator.CentralAdmin;

namespace Lorvevex.Replicator.SiteAdmin
{
    public class ReplicationMaps : ReplicatorPage
    {
        /// <summary>
        /// Carries the "repositoryId#familyId" of the map awaiting reset from the reset click to
        /// the postback that confirms it.
        /// </summary>
        protected TextBox txtSelectedMapId;
        protected TreeView tvMaps;
        protected Microsoft.SharePoint.WebControls.SPGridView rptrServers;
        protected msgBox mbConfirm;

        #region methods

        protected override void Page_Load(object sender, EventArgs e)
        {
            base.Page_Load(sender, e);

            if (Page.IsPostBack)
            {
                MessageBoxes eMessageBox = MessageBoxes.Invalid;
                msgBox.Results eResult = msgBox.Results.Cancel;
             
                try 
                {
                    // Both values come from posted form fields and are parsed by enum member name.
                    // If either is missing or unknown, the empty catch keeps its default (Invalid
                    // or Cancel), so no reset runs.
                    eMessageBox = (MessageBoxes) Enum.Parse(typeof(MessageBoxes), Request.Form["MessageBoxType"]); 
                    eResult = (msgBox.Results) Enum.Parse(typeof(msgBox.Results), Request.Form["MsgBoxConfirmation"]); 
                } 
                catch { }

                if (eMessageBox == MessageBoxes.ConfirmReset && eResult == msgBox.Results.OK)
                {
                    resetMap();
                }
            }
        }

        protected override void configureResources()
        {
            base.configureResources();

            // Indices 1 to 7 must match the grid's column order; this method does not set column
            // 0's header.
            this.rptrServers.Columns[1].HeaderText = GetString("MAPNAME");
            this.rptrServers.Columns[2].HeaderText = GetString("PARENT_MAP");
            this.rptrServers.Columns[3].HeaderText = GetString("MNGFAM_MAP_FAM_COL");
            this.rptrServers.Columns[4].HeaderText = GetString("ENABLED");            
            this.rptrServers.Columns[5].HeaderText = GetString("INHERITING");            
            this.rptrServers.Columns[6].HeaderText = GetString("RULES");            
            this.rptrServers.Columns[7].HeaderText = GetString("ACTIONS");            
        }

        protected override void loadPage()
        {
            base.loadPage();
            // Only the first request builds the root level of the tree; deeper levels are filled
            // when a node is expanded.
            if (!IsPostBack)
            {
                bindMapFamily();
                DataBind();
            }
        }

        private void bindMapFamily()
        {            
            IList<IReplicationMap> aRepMaps = this.PublishServer.Connection.FetchMapsByEntityContainer(this.RepWeb.Entity);
            // Copies into an array because fillTree takes a non-generic ICollection, which
            // IList<T> does not implement; the cast requires every fetched map to be a
            // ReplicationMap.
            ReplicationMap[] aoMaps = new ReplicationMap[aRepMaps.Count];

            for (int iRepMap = 0; iRepMap < aRepMaps.Count; iRepMap++)
            {
                aoMaps[iRepMap] = (ReplicationMap)aRepMaps[iRepMap];
            }

            fillTree(aoMaps, this.tvMaps.Nodes);
        }

        /// <summary>
        /// Builds the rows the grid shows after a reset: each top-level map whose family exists and
        /// is not Hidden, followed by the non-Item maps from its GetReplicationMaps(false). For
        /// example, 2 visible maps with 3 such maps each yield 8 rows.
        /// </summary>
        private List<ReplicationMap> getRepMapsNotHidden()
        {
            List<ReplicationMap> oMaps = new List<ReplicationMap>();

            foreach (ReplicationMap oRepMap in this.PublishServer.Connection.FetchMapsByEntityContainer(this.RepWeb.Entity))
            {
                if (oRepMap.FamilyExists && !((ReplicationMapFamily)oRepMap.Family).Hidden)
                {
                    oMaps.Add(oRepMap);

                    foreach (ReplicationMap oChildRepMap in oRepMap.GetReplicationMaps(false))
                    {
                        if (oChildRepMap.LogicalContainerType != LogicalContainerType.Item) { oMaps.Add(oChildRepMap); }
                    }
                }
            }

            return oMaps;
        }

        protected void tvMaps_OnSelectedNodeChanged(object sender, EventArgs e)
        {
            TreeView tvMaps = (TreeView)sender;
            ReplicationMap oSelectedMap = retrieveMap(tvMaps.SelectedNode);
            loadMapDetails(oSelectedMap);
        }

        /// <summary>
        /// Load Map data into the control.
        /// </summary>
        /// <param name="Map">Map to bind data to</param>
        protected void loadMapDetails(ReplicationMap Map)
        {
            // Wraps the single map in an array so the grid renders exactly one row, which
            // rptrServers_RowDataBound fills.
            rptrServers.DataSource = new ReplicationMap[] { Map };
            rptrServers.DataBind();
        }

        protected void tvMaps_TreeNodeExpanded(object sender, TreeNodeEventArgs e)
        {
            // Clearing first drops the blank placeholder added by fillTree or fillTreeSortedMaps,
            // and any children from an earlier expansion, so nodes are not duplicated.
            e.Node.ChildNodes.Clear();

            ReplicationMap oMap = retrieveMap(e.Node);
            if (oMap != null)
            {
                // Web maps list only their Custom child maps, in GetSortedReplicationMaps order;
                // other maps list everything GetReplicationMaps(true) returns.
                if (oMap is WebReplicationMap) { fillTreeSortedMaps(oMap as WebReplicationMap, e.Node); }
                else { fillTree(oMap.GetReplicationMaps(true), e.Node.ChildNodes); }
            }
            else
            {
                // A node whose Value has no '+', like the blank placeholder, yields no map, so its
                // parent's map decides. Only a WebReplicationMap parent fills it; otherwise it
                // stays empty.
                if (e.Node.Parent != null) 
                {
                    oMap = retrieveMap(e.Node.Parent);

                    if (oMap is WebReplicationMap) { fillTreeSortedMaps(oMap as WebReplicationMap, e.Node); }
                }
            }
        }

        private void fillTreeSortedMaps(WebReplicationMap Map, TreeNode Node)
        {
            IReplicationMap[] aoRepMaps = Map.GetSortedReplicationMaps();
            List<IReplicationMap> aoActiveRepMaps = new List<IReplicationMap>();

            // Keeps only Custom maps; the foreach cast requires every sorted map to be a
            // ReplicationMap.
            foreach (ReplicationMap oRepMap in aoRepMaps)
            {
                if (oRepMap.Type == ReplicationMap.ReplicationMapType.Custom) { aoActiveRepMaps.Add(oRepMap); }
            }
                        
            foreach (ReplicationMap oRepMap in aoActiveRepMaps)
            {
                TreeNode oNode = new TreeNode();
                oNode.Text = oRepMap.Name;
                // Uses the same Value format as fillTree, so retrieveMap can read nodes from
                // either method.
                oNode.Value = string.Format("{0}+{1}", oRepMap.FamilyId, oRepMap.AnchorRepositoryId);
                oNode.Target = "_blank";
                oNode.PopulateOnDemand = true;
                oNode.Expanded = false;
                Node.ChildNodes.Add(oNode);

                // The blank child gives the node an expand control before its real children are
                // fetched.
                TreeNode oLoadingNode = new TreeNode();
                oLoadingNode.Text = "";
                oLoadingNode.PopulateOnDemand = true;
                oLoadingNode.Expanded = false;
                oNode.ChildNodes.Add(oLoadingNode);
            }
        }

        /// <summary>
        /// Fills the passed nodes collection with a node create for each map in the passed Maps collection
        /// </summary>
        /// <param name="Maps">Maps to back the nodes with</param>
        /// <param name="Nodes">Nodes collection to fill with the new nodes</param>
        private void fillTree(System.Collections.ICollection Maps, TreeNodeCollection Nodes)
        {
            foreach (ReplicationMap Map in Maps)
            {
                TreeNode oNode = new TreeNode();
                oNode.Text = Map.Name;
                // Value is "familyId+anchorRepositoryId". A GUID's string form has no '+', so
                // retrieveMap can split at the first one and the repository id keeps any later
                // '+'.
                oNode.Value = string.Format("{0}+{1}", Map.FamilyId, Map.AnchorRepositoryId);
                oNode.Target = "_blank";
                oNode.PopulateOnDemand = true;
                oNode.Expanded = false;
                Nodes.Add(oNode);

                TreeNode oLoadingNode = new TreeNode();
                oLoadingNode.Text = "";
                oLoadingNode.PopulateOnDemand = true;
                oLoadingNode.Expanded = false;
                oNode.ChildNodes.Add(oLoadingNode);
            }
        }

        /// <summary>
        /// Gets the appropriate repmap for the passed TreeNode
        /// </summary>
        /// <param name="Node">Node to get data for</param>
        /// <returns>repMap associated with the node. Null if no map is found.</returns>
        private ReplicationMap retrieveMap(TreeNode Node)
        {
            ReplicationMap oRepMap = null;

            // Example: "<guid>+abc" splits into the family GUID before the first '+' and "abc"
            // after it. A Value without '+' returns null, and a prefix that is not a GUID makes
            // new Guid throw FormatException.
            if (Node.Value.Contains("+"))
            {
                Guid guidFamilyId = new Guid(Node.Value.Substring(0, Node.Value.IndexOf("+")));
                string sAnchorRepositoryId = Node.Value.Substring(Node.Value.IndexOf("+") + 1);
                oRepMap = (ReplicationMap)this.PublishServer.Connection.FetchMapByRepositoryId(sAnchorRepositoryId, guidFamilyId, false);
            }

            return oRepMap;
        }

        #region Map Gridview methods
        protected void rptrServers_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            // Header, footer and other non-data rows carry no map and are skipped.
            if (e.Row.RowType == DataControlRowType.DataRow) 
            {
                ReplicationMap oRepMap = (ReplicationMap)e.Row.DataItem;
                Image oImage = (Image)e.Row.FindControl("imgState");
                string sUrl = string.Empty;
                string sTooltip = string.Empty;
                getMapImage(oRepMap, out sUrl, out sTooltip);
                oImage.ImageUrl = sUrl;
                oImage.ToolTip = sTooltip;

                LinkButton lnkParent = (LinkButton)e.Row.FindControl("btnParentReplicationMap");
                LinkButton lnkRules = (LinkButton)e.Row.FindControl("btnRules");
                LinkButton lnkQueue = (LinkButton)e.Row.FindControl("btnQueue");
                LinkButton lnkReset = (LinkButton)e.Row.FindControl("btnReset");
                LinkButton lnkRuleCount = (LinkButton)e.Row.FindControl("btnRuleCount");

                // Example: a map with 2 own rules, under a parent whose inheritance map has 3,
                // shows a count of 5.
                int iRuleCount = oRepMap.Rules.Count;                
                // The rules link starts enabled only when the family runs rules. The queue link
                // starts disabled and is enabled below only for an enabled family.
                lnkRules.Enabled = ((ReplicationMapFamily)oRepMap.Family).RunRules;
                lnkQueue.Enabled = false;

                if (oRepMap.ParentReplicationMap != null)
                {
                    // When the inheritance map is not of type Parent, both the rules and
                    // rule-count links are disabled, so neither gets a click script below.
                    if (oRepMap.InheritanceReplicationMap.Type != ReplicationMap.ReplicationMapType.Parent) 
                    { 
                        lnkRules.Enabled = false;                         
                        lnkRuleCount.Enabled = false;
                    }
                    iRuleCount = iRuleCount + oRepMap.InheritanceReplicationMap.Rules.Count;                    

                    // The Ticks suffix is taken at binding and gives the window a name unlike
                    // those from earlier renderings, so the click does not reuse a window opened
                    // from a previous page load.
                    lnkParent.OnClientClick = string.Format("javascript:(window.open('{0}', '{1}', 'toolbar=no,resizable=yes,status=yes'  ))", string.Concat(oRepMap.ParentReplicationMap.ConfigureURL, "&PDT=CloseDialog"), "Parent"+DateTime.Now.Ticks);
                    lnkParent.Text = oRepMap.ParentReplicationMap.Name;
                }

                lnkRuleCount.Text = iRuleCount.ToString();

                if (!((ReplicationMapFamily)oRepMap.Family).RunRules)
                {
                    lnkRules.ToolTip = ResourceText.GetString("RULES_FOR_THIS_MAP_EDITTABLE_AT_CREATION_WA_ONLY");
                }

                if (lnkRules.Enabled)
                {
                    lnkRules.OnClientClick = string.Format("javascript:(window.open('{0}', '{1}', 'toolbar=no,resizable=yes,status=yes'  ))", string.Concat(oRepMap.ConfigureRulesURL, "&PDT=CloseDialog"), "Rules"+DateTime.Now.Ticks);
                }

                if (lnkRuleCount.Enabled)
                {
                    lnkRuleCount.OnClientClick = string.Format("javascript:(window.open('{0}', '{1}', 'toolbar=no,resizable=yes,status=yes'  ))", string.Concat(oRepMap.ConfigureRulesURL, "&PDT=CloseDialog"), "Rules"+DateTime.Now.Ticks);
                }

                if (oRepMap.Family.Enabled)
                {
                    lnkQueue.Enabled = true;
                    lnkQueue.OnClientClick = string.Format("javascript:(window.open('{0}', '{1}', 'toolbar=no,resizable=yes,status=yes'  ))", string.Concat(oRepMap.QueueMapURL, "&PDT=CloseDialog"), "Queue"+DateTime.Now.Ticks);
                }

                // Reset is offered only for customized maps; its argument "repositoryId#familyId"
                // is what resetMap later splits on '#'.
                lnkReset.Enabled = oRepMap.HasMapBeenCustomized;
                lnkReset.CommandArgument = oRepMap.AnchorRepositoryId.ToString() + "#" + oRepMap.FamilyId;
            }
        }

        /// <summary>
        /// Helper function for rptrServers_RowDataBound.
        /// </summary>
        /// <param name="Map">Replication map to get the image for</param>
        /// <param name="ImageUrl">Image url to fill</param>
        /// <param name="Tooltip">Tooltip to fill</param>
        private static void getMapImage(ReplicationMap Map, out string ImageUrl, out string Tooltip)
        {
            // Enabled means both the map and its family are enabled. Green means not customized,
            // yellow means customized and inheriting or root, and blue means customized with
            // neither; disabled maps use the Disabled variants. Example: a customized, inheriting
            // map in a disabled family gets LorvevexYellowDisabled.gif.
            Tooltip = string.Empty;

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
        /// Resets the map in the textbox
        /// </summary>
        private void resetMap()
        {
            // An empty textbox skips the reset but still rebinds. Example: "abc#<guid>" gives
            // repository "abc" and that family GUID.
            if (!string.IsNullOrEmpty(txtSelectedMapId.Text))
            {
                string[] asIds = txtSelectedMapId.Text.Split('#');
                string sRepositoryId = asIds[0];
                Guid guidFamilyId = new Guid(asIds[1]);
                ReplicationMap map = (ReplicationMap)this.PublishServer.Connection.FetchMapByRepositoryId(sRepositoryId, guidFamilyId, false);
                map.ResetMap(true, false);
            }

            // Rebinds the grid with every non-hidden map rather than just the selected one; the
            // page-level DataBind then also rebinds the page's other controls.
            rptrServers.DataSource = getRepMapsNotHidden();
            DataBind();
        }

        #endregion

        #region events
        protected void rptrServers_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            // The click only stores the map ids and opens the confirmation; the reset itself
            // happens in Page_Load on the postback that carries the OK answer.
            if (e.CommandName == "btnReset") 
            {
                txtSelectedMapId.Text = e.CommandArgument as string;
                // The type is passed as the enum member name, and Page_Load parses the
                // MessageBoxType form field by that same name.
                mbConfirm.confirm(ResourceText.GetString("CONFIRM_MAP_RESET"), MessageBoxes.ConfirmReset.ToString());
            }
        }

        private enum MessageBoxes
        {
            /// <summary>
            /// Invalid is the value Page_Load keeps when the posted type cannot be parsed.
            /// </summary>
            Invalid = -1,
            ConfirmReset = 0
        }

        #endregion

        #endregion
    }
}
