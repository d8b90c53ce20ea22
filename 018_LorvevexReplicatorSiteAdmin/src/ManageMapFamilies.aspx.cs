/*
 * Lists the replication map families that belong to the current web in a grid, and lets the user
 * delete the selected families or mark them for manual replication. A toolbar click only opens a
 * confirmation box tagged with a MessageBoxes name. The confirmed action runs on the next
 * postback, when loadPage reads the box's type and result from the posted form. bindMapFamilies
 * fills nonEditableMapFamilies before DataBind, and the RowDataBound handler reads that list to
 * lock rows that may not be edited here.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Web.UI.WebControls;

using Lorvevex.Replicator.WebUICommon;
using Lorvevex.Replicator.CentralAdmin;

using Brabefen;
using Brabefen.Utilities;

using Lorvevex.Common;
using Lorvevex.Replicator;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Rules;
using Lorvevex.Replicator.Rules.Actions;
using Lorvevex.Replicator.Rules.Conditions;
using Lorvevex.Replicator.Utilities;

using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Portal.WebControls;
using Microsoft.SharePoint.WebControls;
using Brabefen.Replicator.Interfaces.ReplicationMaps;

namespace Lorvevex.Replicator.SiteAdmin
{
    public class ManageMapFamilies : ReplicatorPage
    {        
        private const string CHKSELECTED = "chkSelected";
        private const string TXTID = "txtId";
        /// <summary>
        /// Holds families shown on the root web only because they are anchored at the site's
        /// repository. It is filled by bindMapFamilies and checked per row in
        /// gvMapFamilies_DataBindings, so it is only meaningful during the same request's data
        /// binding.
        /// </summary>
        private ArrayList nonEditableMapFamilies = new ArrayList();
        /// <summary>
        /// Tags passed to mbConfirm.confirm and posted back as MessageBoxType; Invalid is the
        /// fallback when nothing parseable arrives.
        /// </summary>
        private enum MessageBoxes
        {
            Invalid = -1,
            ReplicateNow,
            ConfirmReset,
            MapDelete
        }

        protected ToolBar Toolbar;
        protected ToolBarButton btnAddFamily;
        protected ToolBarButton btnDeleteMapFamilies;
        protected ToolBarButton btnReplicateNow;
        protected SPGridView gvMapFamilies;
        protected msgBox mbConfirm;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            gvMapFamilies.RowDataBound += new GridViewRowEventHandler(gvMapFamilies_DataBindings);
        }

        #region Page methods

        /// <summary>
        /// On the first request the grid is only bound. On postback it is not rebound here; only a
        /// confirmed delete rebinds it.
        /// </summary>
        protected override void loadPage()
        {
            MessageBoxes id = MessageBoxes.Invalid;
            msgBox.Results result = msgBox.Results.Cancel;

            if (!this.Page.IsPostBack)
            {
                bindMapFamilies();
                return;
            }

            try
            {
                // If either form field is missing or names no enum member, Enum.Parse throws and
                // the empty catch swallows it. id then stays Invalid, or result stays Cancel, and
                // the switch below does nothing.
                id = (MessageBoxes)Enum.Parse(typeof(MessageBoxes), Request.Form["MessageBoxType"]);
                result = (msgBox.Results)Enum.Parse(typeof(msgBox.Results), Request.Form["MsgBoxConfirmation"]);
            }
            catch { }

            switch (id)
            {
                case MessageBoxes.MapDelete:
                    if (result == msgBox.Results.OK)
                        deleteMapFamilies();
                    break;
                case MessageBoxes.ReplicateNow:
                    if (result == msgBox.Results.OK)
                        replicateNow();
                    break;
                default:
                    break;
            }
        }
                
        /// <summary>
        /// Keeps families that are not Hidden and either belong to this web or, on the site's root
        /// web only, are anchored at the site's repository. The second group is also recorded as
        /// non-editable. A family whose WebId matches stays editable even if it is also anchored
        /// there, because the first test wins.
        /// </summary>
        protected void bindMapFamilies()
        {
            List<ReplicationMapFamily> mapFamilies = new List<ReplicationMapFamily>();
            foreach (ReplicationMapFamily mf in PublishServer.AllReplicationMapFamilies)
            {
                if (!mf.Hidden)
                {
                    if (mf.WebId == RepWeb.ID)
                    {
                        mapFamilies.Add(mf);
                    }
                    else if (SPWeb.IsRootWeb && mf.AnchorRepositoryId == RepSite.Entity.RepositoryId)
                    {
                        mapFamilies.Add(mf);
                        nonEditableMapFamilies.Add(mf);
                    }
                }
            }
            // nonEditableMapFamilies must be complete before DataBind, since binding raises
            // RowDataBound for each row.
            gvMapFamilies.DataSource = mapFamilies;
            gvMapFamilies.DataBind();
        }
        #endregion

        #region Methods

        protected override void configureResources()
        {
            base.configureResources();

            btnAddFamily.Text = GetString("MNGFAM_ADD_MAP_FAM_LINK");
            btnDeleteMapFamilies.Text = GetString("MNGFAM_REMOVE_MAP_FAM_LINK");
            btnReplicateNow.Text = GetString("REPLICATE_NOW");

            // Columns are addressed by position, so these indexes must stay in step with the
            // grid's column order.
            this.gvMapFamilies.Columns[0].HeaderText = string.Empty;
            this.gvMapFamilies.Columns[1].HeaderText = string.Empty;
            this.gvMapFamilies.Columns[2].HeaderText = GetString("MNGFAM_MAP_FAM_COL");
            this.gvMapFamilies.Columns[3].HeaderText = GetString("MNGFAM_SCOPE_COL");
            this.gvMapFamilies.Columns[4].HeaderText = GetString("MNGFAM_ROOT_URL_COL");
            this.gvMapFamilies.Columns[5].HeaderText = GetString("MNGFAM_STATUS_COL");
            this.gvMapFamilies.Columns[6].HeaderText = GetString("MNGFAM_SCHEDULE_COL");
            this.gvMapFamilies.Columns[7].HeaderText = GetString("MNGFAM_REP_GRP_COL");

            //parallel replication is not available in every license
            if ( !Replicator.License.IsEnabledFeature(LicenseFeatureType.Parallel))
            {
                // Without the Parallel license feature column 8 is hidden, but its header is still
                // set below.
                this.gvMapFamilies.Columns[8].Visible = false;
            }
            this.gvMapFamilies.Columns[8].HeaderText = GetString("MNGFAM_REP_MODE_COL");
            this.gvMapFamilies.Columns[9].HeaderText = GetString("MNGFAM_REP_MODIFIEDDATE");
        }

        protected void btnDeleteFamilies_Click(object sender, EventArgs e)
        {
            mbConfirm.confirm(GetString("CONFIRM_MAP_DELETE"), MessageBoxes.MapDelete.ToString());
        }

        private void deleteMapFamilies()
        {
            //find the controls in the grid view
            foreach (GridViewRow row in gvMapFamilies.Rows)
            {
                // Cell 0 holds both the selection checkbox and a text box carrying the family's
                // container id.
                CheckBox chk = (CheckBox)row.Cells[0].FindControl(CHKSELECTED);

                // Rows of non-editable families had their checkbox hidden at bind time, so they
                // cannot be selected for deletion.
                if (chk.Checked)
                {
                    TextBox tb = (TextBox)row.Cells[0].FindControl(TXTID);
                    if (!String.IsNullOrEmpty(tb.Text))
                    {
                        ReplicationMapFamily mapFamily = PublishServer.AllReplicationMapFamilies.GetMapFamilyByContainerId(tb.Text);
                        mapFamily.Delete();
                    }
                }
            }
            // Rebinding drops the deleted families from the grid and rebuilds
            // nonEditableMapFamilies for the remaining rows.
            bindMapFamilies();
        }


        protected void btnReplicateNow_Click(object sender, EventArgs e)
        {
            mbConfirm.confirm(GetString("CONFIRM_REP_NOW"), MessageBoxes.ReplicateNow.ToString());
        }

        /// <summary>
        /// The id is read for every row, but only checked rows with an id are marked. Each checked
        /// box is then cleared so the selection does not carry into the next postback. The grid is
        /// not rebound.
        /// </summary>
        private void replicateNow()
        {
            string ID = string.Empty;
            //find the controls in the grid view
            foreach (GridViewRow row in gvMapFamilies.Rows)
            {
                CheckBox chk = (CheckBox)row.Cells[0].FindControl(CHKSELECTED);
                ID = ((TextBox)row.Cells[0].FindControl(TXTID)).Text;
                if (chk.Checked)
                {
                    if (!string.IsNullOrEmpty(ID))
                    {
                        ReplicationMapFamily mf = PublishServer.AllReplicationMapFamilies.GetMapFamilyByContainerId(ID);
                        mf.MarkManualReplication();
                    }
                    chk.Checked = false;
                }
            }
        }

        #endregion


        /// <summary>
        /// Runs once per bound row; header and footer rows are skipped.
        /// </summary>
        protected void gvMapFamilies_DataBindings(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                ReplicationMapFamily mf = (ReplicationMapFamily)e.Row.DataItem;
                Image imgState = (Image)e.Row.FindControl("imgState");
                string imageToolTip = string.Empty;
                imgState.ImageUrl = setNodeImage(mf, out imageToolTip);
                imgState.ToolTip = imageToolTip;
                // A row is read-only when the family came in through the root-web anchor rule or
                // its owner is a repository entity. For those rows the checkbox is hidden, and
                // cell 2's controls are replaced by the family name as plain text.
                if (nonEditableMapFamilies.Contains(mf) || (mf.MapFamilyOwner is Brabefen.Entities.IRepositoryEntity))
                {
                    CheckBox cb = e.Row.Cells[0].FindControl(CHKSELECTED) as CheckBox;
                    cb.Visible = false;
                    e.Row.Cells[2].Controls.Clear();
                    e.Row.Cells[2].Text = mf.Name;
                }
                // Cell 5 shows localized Enabled or Disabled text in place of the bound value.
                if (mf.Enabled)
                    e.Row.Cells[5].Text = GetString("ENABLED");
                else
                    e.Row.Cells[5].Text = GetString("DISABLED");
            }
        }

        /// <summary>
        /// Picks one of four images from two flags: Enabled chooses the normal or the Disabled
        /// variant, and CustomizedMapCount above zero chooses yellow over green. For example, a
        /// disabled family with 3 customized maps gets LorvevexYellowDisabled.gif and the
        /// DISABLED_WITH_CUSTOMIZATION tooltip. Being static, it reads text through ResourceText
        /// rather than the page's GetString.
        /// </summary>
        private static string setNodeImage(ReplicationMapFamily MapFamily, out string ToolTipText)
        {
            string nodeImage = String.Empty;

            if (MapFamily.Enabled)
            {
                if (MapFamily.CustomizedMapCount > 0)
                {
                    nodeImage = "images/LorvevexYellow.gif";
                    ToolTipText = ResourceText.GetString("ENABLED_WITH_CUSTOMIZATION");
                }
                else
                {
                    nodeImage = "images/LorvevexGreen.gif";
                    ToolTipText = ResourceText.GetString("ENABLED");
                }
            }
            else
            {
                if (MapFamily.CustomizedMapCount > 0)
                {
                    nodeImage = "images/LorvevexYellowDisabled.gif";
                    ToolTipText = ResourceText.GetString("DISABLED_WITH_CUSTOMIZATION");
                }
                else
                {
                    nodeImage = "images/LorvevexGreenDisabled.gif";
                    ToolTipText = ResourceText.GetString("DISABLED");
                }
            }
            return nodeImage;
        }
    }
}
