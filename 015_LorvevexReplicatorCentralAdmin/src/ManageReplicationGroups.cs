/*
 * Lists the publish server's replication groups in a sortable, pageable grid, with toolbar actions
 * to set or clear the default group and to delete the selected groups. On the first request the
 * grid is bound in OnContextChange. After that, the click, sort and page handlers rebind it.
 * Deletion takes two postbacks: the delete button raises a confirmation box tagged GroupDelete,
 * and on the next postback Page_Load reads the box's form fields and calls deleteGroups only if
 * the answer was OK. Each row's first cell holds a checkbox and a textbox with the group id, and
 * these carry the selection. Sorting and paging bind a DataTable built from all groups, so row
 * items may be DataRowView rather than ReplicationGroup.
 */
using System;
using System.Text;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

using Brabefen;
using Lorvevex.Common;
using Lorvevex.Replicator.WebUICommon;
using Lorvevex.Replicator.Utilities;

using Microsoft.SharePoint.WebControls;
using System.Data;
using Brabefen.Diagnostics;

namespace Lorvevex.Replicator.CentralAdmin
{
    public class ManageReplicationGroups : ReplicatorGridPage
	{
        /// <summary>
        /// These control ids are looked up in each row's first cell and must match the ids in the
        /// grid template.
        /// </summary>
        private const String CHKSELECTED = "chkSelected";
        private const String TXTGROUPID = "txtGroupId"; 
        /// <summary>
        /// Inserted into the "no selection" alert shown by the set-default handler.
        /// </summary>
        private const String SETDEFAULT = "Set as default";
        private const String GROUP = "Group";
        protected Panel pnlErrorMessage;
        protected Image imgErrors;
        protected Label lblErrorMessage;
        protected ToolBar Toolbar;
		protected ToolBarButton btnAddGroup;
		protected ToolBarButton btnSetDefault;
		protected ToolBarButton btnClearDefault;
		protected ToolBarButton btnDeleteGroups;
        protected Microsoft.SharePoint.WebControls.SPGridView gvReplicationGroups;
        protected msgBox mbConfirm;

        #region Enums
        /// <summary>
        /// Parsed by name from the MessageBoxType form field; Invalid is the fallback when parsing
        /// fails, and it falls to the default case in Page_Load.
        /// </summary>
        private enum MessageBoxes { Invalid = -1, GroupDelete = 0 }
        /// <summary>
        /// The names become the column sort expressions and match the DataTable column names built
        /// in GetDataSourceAsDataTable.
        /// </summary>
        private enum SortExpressions { Name, Mode, AutoAddNewConnections, AllowCustomBinding, DefaultGroup }
        #endregion

        #region Page Functions
        protected override void OnInit(System.EventArgs e)
        {
            base.OnInit(e);
            // Handlers are wired after base initialization and before load events fire, so toolbar
            // clicks and row binding reach this page.
            InitializeComponent();
        }
        #endregion

        #region Web Form Designer generated code
        private void InitializeComponent()
        {
            this.btnSetDefault.Click += new EventHandler(btnSetDefaultGroup_Click);
            this.btnClearDefault.Click += new EventHandler(btnClearDefaultGroup_Click);
            this.btnDeleteGroups.Click += new EventHandler(btnDeleteGroups_Click);
            this.gvReplicationGroups.RowDataBound += new GridViewRowEventHandler(gvReplicationGroups_DataBindings);
        }
        #endregion

        /// <summary>
        /// A new page instance is created for each request, so this starts true on every request
        /// and limits the telemetry call to once per request.
        /// </summary>
        private bool _firstTime = true;

        protected override void Page_Load(object sender, System.EventArgs e)
        {
            base.Page_Load(sender, e);
            if (Page.IsPostBack)
            {
                MessageBoxes msgType = MessageBoxes.Invalid;
                msgBox.Results msgResult = msgBox.Results.Cancel;
                try
                {
                    // Enum.Parse throws if a field is missing or isn't an enum name, and the empty
                    // catch keeps the defaults. For example, if MessageBoxType parses as
                    // GroupDelete but MsgBoxConfirmation is absent, msgResult stays Cancel and
                    // nothing is deleted.
                    msgType = (MessageBoxes)Enum.Parse(typeof(MessageBoxes), this.Request.Form["MessageBoxType"]);
                    msgResult = (msgBox.Results)Enum.Parse(typeof(msgBox.Results), this.Request.Form["MsgBoxConfirmation"]);
                }
                catch { }
                switch (msgType)
                {
                    case MessageBoxes.GroupDelete:
                        {
                            if (msgResult == msgBox.Results.OK)
                            {
                                this.deleteGroups();
                            }
                            break;
                        }
                    default:
                        break;
                }
            }
            else if (Convert.ToInt32(Request["isGroup"]) != 1 && _firstTime)
            {
                ReplicatorTelemetry.AppManagement_ManageRepGroups();
                _firstTime = false;
            }
        }

        public override void OnContextChange(Object sender, EventArgs e)
        {
            base.OnContextChange(sender, e);
            if (!IsPostBack)
            {
                // Binding happens only on the first request; postbacks rebind through the handlers
                // that call bindGroups or through the sort and page handlers.
                bindGroups();
            }
        }
        
        /// <summary>
        /// Binds list of replication groups to the grid
        /// </summary>
        private void bindGroups()
        {
            // The message is cleared first so the check below reflects only this bind.
            this.lblErrorMessage.Text = "";
            if (this.PublishServer != null && this.PublishServer.Enabled)
            {
                this.gvReplicationGroups.DataSource = this.PublishServer.ReplicationGroups;
                this.gvReplicationGroups.DataBind();
            }
            else
            {
                // The label was just cleared, so this assigns the message alone; the "<br/>"
                // prefix applies only if text is already there.
                this.lblErrorMessage.Text += (lblErrorMessage.Text.Length > 0 ? "<br/>" + GetString("LOCAL_SERV_SETTTINGS_MUST_BE_CONFIG_FIRST") : GetString("LOCAL_SERV_SETTTINGS_MUST_BE_CONFIG_FIRST"));
            }

            // An empty message means the server is configured: Add shows, and the other buttons
            // show only when the grid has rows. Otherwise all buttons hide and the error panel
            // shows.
            if (string.IsNullOrEmpty(lblErrorMessage.Text))
            {
                btnAddGroup.Visible = true;
                this.setVisibleToolBarButtons(gvReplicationGroups.Rows.Count > 0, btnSetDefault, btnClearDefault, btnDeleteGroups);
                pnlErrorMessage.Visible = false;
            }
            else
            {
                btnAddGroup.Visible = false;
                this.setVisibleToolBarButtons(false, btnSetDefault, btnClearDefault, btnDeleteGroups);
                pnlErrorMessage.Visible = true;
            }
        }



        protected override void configureResources()
        {
            btnAddGroup.Text = ResourceText.GetString("MNGGRP_ADD_REP_GROUP_LINK");
            btnSetDefault.Text = ResourceText.GetString("MNGGRP_SET_DEFAULT_GROUP_LINK");
            btnClearDefault.Text = ResourceText.GetString("MNGGRP_CLEAR_DEFAULT_GROUP_LINK");
            btnDeleteGroups.Text = ResourceText.GetString("MNGGRP_REMOVE_REP_GROUP_LINK");
            // Columns are addressed by fixed index 0–5. Column 0 is the selection column with no
            // header, and columns 1–5 take the SortExpressions names.
            gvReplicationGroups.Columns[0].HeaderText = "";
            gvReplicationGroups.Columns[1].HeaderText = ResourceText.GetString("MNGGRP_REP_GROUP_COL");
            // With no sort chosen yet, the name column shows an ascending arrow as the default
            // indicator.
            if (String.IsNullOrEmpty(this.SortExpression))
            {
                gvReplicationGroups.Columns[1].HeaderText += "<img src=\"/_layouts/images/sortup.gif\" alt=\"Asc\" BORDER=0 />";
            }
            gvReplicationGroups.Columns[1].SortExpression = SortExpressions.Name.ToString();
            gvReplicationGroups.Columns[2].HeaderText = ResourceText.GetString("MNGGRP_REP_GROUP_MODE");
            gvReplicationGroups.Columns[2].SortExpression = SortExpressions.Mode.ToString();
            gvReplicationGroups.Columns[3].HeaderText = ResourceText.GetString("MNGGRP_AAC_MAP_COL");
            gvReplicationGroups.Columns[3].SortExpression = SortExpressions.AutoAddNewConnections.ToString();
            gvReplicationGroups.Columns[4].HeaderText = ResourceText.GetString("MNGGRP_CUST_BIND_COL");
            gvReplicationGroups.Columns[4].SortExpression = SortExpressions.AllowCustomBinding.ToString();
            // The custom-binding column is hidden when the license lacks that feature.
            if (!Replicator.License.IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.AllowCustomSiteBinding))
            {
                gvReplicationGroups.Columns[4].Visible = false;
            }
            gvReplicationGroups.Columns[5].HeaderText = ResourceText.GetString("MNGGRP_DEF_GR_COL");
            gvReplicationGroups.Columns[5].SortExpression = SortExpressions.DefaultGroup.ToString();

        }

        /// <summary>
        /// Removes default group designation on all replication groups for this server
        /// </summary>
        private void btnClearDefaultGroup_Click(object sender, System.EventArgs e)
        {
            PublishServer.ReplicationGroups.SetDefaultGroup();
            this.bindGroups();
        }

        /// <summary>
        /// Sets the selected group as the default group of the server
        /// </summary>
        private void btnSetDefaultGroup_Click(object sender, System.EventArgs e)
        {
            if (!checkForSelectedRows(this.gvReplicationGroups))
            {
                this.generateAlert(GetString("ROW_SELECT_ERROR_NO_SELECTIONS", SETDEFAULT, GROUP));
                return;
            }
            Int32 iSelectedCount = 0;
            Boolean groupSelected = false;
            Guid selectedGuid = Guid.Empty;
            // Every row is scanned and checked rows are counted; selectedGuid keeps the id of the
            // last checked row. Two checked rows give a count of 2 and an alert, with no change;
            // exactly one sets that group as the default.
            foreach (GridViewRow row in this.gvReplicationGroups.Rows)
            {
                CheckBox cbSelected = (CheckBox)row.Cells[0].FindControl(CHKSELECTED);
                TextBox id = (TextBox)row.Cells[0].FindControl(TXTGROUPID);
                if (cbSelected.Checked)
                {
                    // new Guid throws FormatException if the textbox text isn't a GUID.
                    selectedGuid = new Guid(id.Text);
                    groupSelected = true;
                    iSelectedCount++;
                }
            }
            if (iSelectedCount > 1)
            {
                this.generateAlert(ResourceText.GetString("ONLY_ONE_DEFAULT_REP_GROUP"));
            } else if (groupSelected)
            {
                ReplicationGroup selectedGroup = PublishServer.ReplicationGroups[selectedGuid];
                PublishServer.ReplicationGroups.SetDefaultGroup(selectedGroup);
            }
            // The grid is rebound in every case, so an alert appears over a refreshed list.
            this.bindGroups();
        }

        /// <summary>
        /// Deletes the selected groups from the server
        /// </summary>
        private void deleteGroups()
        {
            Guid groupId = Guid.Empty;
            foreach (GridViewRow row in this.gvReplicationGroups.Rows)
            {
                CheckBox cbSelected = (CheckBox)row.Cells[0].FindControl(CHKSELECTED);
                TextBox id = (TextBox)row.Cells[0].FindControl(TXTGROUPID);
                // The id is parsed for every row, checked or not; rows whose id is Guid.Empty are
                // skipped.
                groupId = new Guid(id.Text);
                if (cbSelected.Checked && groupId != Guid.Empty)
                {
                    try
                    {
                        // A ReplicatorException for one group is shown as an alert and the loop
                        // goes on to the next checked row; other exception types propagate.
                        this.PublishServer.ReplicationGroups[groupId].Delete();
                    }
                    catch (Brabefen.Replicator.ReplicatorException RepExp)
                    {
                        generateAlert(RepExp.Message);
                    }
                }
            }
            // Rebinding after the loop drops the deleted groups from the grid.
            this.bindGroups();
        }

        private void btnDeleteGroups_Click(object sender, System.EventArgs e)
        {
            if (!checkForSelectedRows(gvReplicationGroups))
            {
                this.generateAlert(GetString("ALERT_DELETE_GROUP_NO_SELECTIONS_MADE"));
                return;
            }
            // Only opens the confirmation. The tag "GroupDelete" comes back in the MessageBoxType
            // field, and Page_Load performs the deletion.
            mbConfirm.confirm(GetString("CONFIRM_GROUP_DELETE"), MessageBoxes.GroupDelete.ToString());
        }

        /// <summary>
        /// DataItem is a ReplicationGroup when bound from ReplicationGroups directly, but a
        /// DataRowView after sorting or paging. In that case the cast throws and the catch looks
        /// the group up by the row's Id column. Rows whose group id is Guid.Empty are hidden.
        /// </summary>
        protected void gvReplicationGroups_DataBindings(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                ReplicationGroup group = null;
                try
                {
                    group = (ReplicationGroup)e.Row.DataItem;
                }
                catch
                {
                    Guid id = new System.Guid(((DataRowView)e.Row.DataItem).Row["Id"].ToString());
                    group = this.PublishServer.ReplicationGroups[id];
                }

                if (group.Id == Guid.Empty)
                {
                    e.Row.Visible = false;
                }
            }
        }

        /// <summary>
        /// Rewrites the plain resource headers, dropping any arrow markup added to them, such as
        /// the default indicator on column 1.
        /// </summary>
        protected override void ResetColumnSortIndicators()
        {
            this.gvReplicationGroups.Columns[1].HeaderText = ResourceText.GetString("MNGGRP_REP_GROUP_COL");
            this.gvReplicationGroups.Columns[2].HeaderText = ResourceText.GetString("MNGGRP_REP_GROUP_MODE");
            this.gvReplicationGroups.Columns[3].HeaderText = ResourceText.GetString("MNGGRP_AAC_MAP_COL");
            this.gvReplicationGroups.Columns[4].HeaderText = ResourceText.GetString("MNGGRP_CUST_BIND_COL");
            this.gvReplicationGroups.Columns[5].HeaderText = ResourceText.GetString("MNGGRP_DEF_GR_COL");
        }

        /// <summary>
        /// The page index is saved before binding and restored after, so sorting keeps the current
        /// page.
        /// </summary>
        protected void gvReplicationGroups_Sorting(object sender, GridViewSortEventArgs e)
        {
            Int32 index = gvReplicationGroups.PageIndex;
            this.SortExpression = e.SortExpression;
            this.gvReplicationGroups.DataSource = this.SortDataTable(this.GetDataSourceAsDataTable(), false);
            this.gvReplicationGroups.DataBind();
            this.gvReplicationGroups.PageIndex = index;
        }

        protected void gvReplicationGroups_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {

            this.gvReplicationGroups.DataSource = SortDataTable(this.GetDataSourceAsDataTable(), true);
            // The new index is set before DataBind so that page is the one rendered.
            this.gvReplicationGroups.PageIndex = e.NewPageIndex;
            this.gvReplicationGroups.DataBind();
        }


        /// <summary>
        /// Every replication group on the server is copied, not only the rows currently in the
        /// grid.
        /// </summary>
        protected override DataTable GetDataSourceAsDataTable()
        {
            // The column names match the SortExpressions names, and Id is kept as a string so the
            // row-bound handler can parse it back into a Guid.
            DataTable table = new DataTable();
            if (gvReplicationGroups.Columns != null)
            {
                table.Columns.Add("Id");
                table.Columns.Add("Name");
                table.Columns.Add("Mode");
                table.Columns.Add("AutoAddNewConnections");
                table.Columns.Add("AllowCustomBinding");
                table.Columns.Add("DefaultGroup");
            }
            foreach (ReplicationGroup rep in PublishServer.ReplicationGroups)
            {
                DataRow dr = table.NewRow();
                dr["Id"] = rep.Id.ToString();
                dr["Name"] = rep.Name;
                dr["Mode"] = rep.Mode;
                dr["AutoAddNewConnections"] = rep.AutoAddNewConnections;
                dr["AllowCustomBinding"] = rep.AllowCustomBinding;
                dr["DefaultGroup"] = rep.DefaultGroup;
                table.Rows.Add(dr);
            }
            return table;
        }


        /// <summary>
        /// Returns the column whose sort expression equals the current SortExpression, or null if
        /// none does; for example "Mode" returns column 2.
        /// </summary>
        protected override DataControlField GetSortedColumnAsDataControlField()
        {
            foreach (DataControlField column in gvReplicationGroups.Columns)
            {
                if (column.SortExpression.Equals(this.SortExpression))
                {
                    return column;
                }
            }
            return null;
        }

    }
}
