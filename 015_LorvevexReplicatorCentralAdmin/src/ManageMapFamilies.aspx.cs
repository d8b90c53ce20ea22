/*
 * Lists replication map families in an SPGridView and lets an administrator delete them, request
 * manual replication or reset their maps. Each toolbar handler first checks that rows are
 * selected, then opens a confirmation box tagged with a MessageBoxes name. On the next postback,
 * Page_Load reads the posted box type and answer and, on OK, calls the matching action method.
 * Each action method walks the grid rows, reads the checkbox and id text box in cell 0, looks up
 * the family by that id and acts on it. Sorting and paging rebuild a DataTable from the families
 * and let the base page sort it by the SortExpression it stores.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Common;
using Brabefen.Diagnostics;

namespace Lorvevex.Replicator.CentralAdmin
{
    /// <summary>
    /// Uses PublishServer, GetString, generateAlert, SortExpression, SortDirection and
    /// SortDataTable from ReplicatorGridPage, and overrides its resource, context and sorting
    /// hooks.
    /// </summary>
    public class ManageMapFamilies : ReplicatorGridPage
    {
        /// <summary>
        /// The name of the value is sent to the confirmation box and comes back in the
        /// MessageBoxType form field. Invalid is the fallback when parsing fails, so the switch in
        /// Page_Load reaches its default branch and does nothing.
        /// </summary>
        private enum MessageBoxes
        {
            Invalid = -1,
            ReplicateNow = 0,
            ConfirmReset = 1,
            MapDelete = 2
        }
        /// <summary>
        /// ToString of these names becomes the grid columns' SortExpression. Dotted pairs such as
        /// MapFamilyOwner.Url must equal the column names built in GetDataSourceAsDataTable.
        /// </summary>
        private enum SortExpressions
        {
            Name,
            Status,
            CustomizedMapCount,
            MapFamilyOwner,
            LogicalContainerType,
            Url,
            FriendlySchedule,
            ReplicationGroupName,
            ReplicationGroup,
            Mode,
            Editor,
            Modified
        }

        /// <summary>
        /// Both ids are looked up in cell 0 of each grid row: the selection checkbox and the text
        /// box holding the family's RepositoryId.
        /// </summary>
        private const string CHKSELECTED = "chkSelected";
        private const string TXTID = "txtId";

        /// <summary>
        /// Literal strings used as format arguments of the reset alert. The replicate-now alert
        /// takes its arguments from resources instead.
        /// </summary>
        private const string RESET = "Reset";
        private const string MAPFAMILY = "Map Family";

        #region Control Reference Members

        protected System.Web.UI.WebControls.Panel pnlErrorMessage;
        protected System.Web.UI.WebControls.Image imgErrors;
        protected System.Web.UI.WebControls.Label lblErrorMessage;
        protected Microsoft.SharePoint.WebControls.ToolBar Toolbar;
        protected Microsoft.SharePoint.WebControls.ToolBarButton btnAddFamily;
        protected Microsoft.SharePoint.WebControls.ToolBarButton btnDeleteMapFamilies;
        protected Microsoft.SharePoint.WebControls.ToolBarButton btnReplicateNow;
        protected Microsoft.SharePoint.WebControls.ToolBarButton btnResetMaps;
        protected Microsoft.SharePoint.WebControls.SPGridView gvMapFamilies;
        protected msgBox mbConfirm;

        /// <summary>
        /// Hooks the row-bound handler after base initialisation, so every DataBind call gets its
        /// links set.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            InitializeComponent();
        }

        protected override void Page_Load(object sender, EventArgs e)
        {
            base.Page_Load(sender, e);


            // A postback may be the answer from the confirmation box raised by a toolbar click on
            // the previous request.
            if (this.Page.IsPostBack)
            {

                MessageBoxes messageBox = MessageBoxes.Invalid;
                msgBox.Results confirmation = msgBox.Results.Cancel;
                try
                {
                    // A missing field makes Enum.Parse throw, and the empty catch keeps the
                    // defaults. If only the second parse fails, messageBox is set but confirmation
                    // stays Cancel, so no action runs.
                    messageBox = (MessageBoxes)Enum.Parse(typeof(MessageBoxes), Request.Form["MessageBoxType"]);
                    confirmation = (msgBox.Results)Enum.Parse(typeof(msgBox.Results), Request.Form["MsgBoxConfirmation"]);
                }
                catch
                {

                }

                // Only an OK answer runs an action. Cancel, or an unknown box type, leaves the
                // grid as it was posted back.
                switch (messageBox)
                {
                    case MessageBoxes.ConfirmReset:
                        if (confirmation == msgBox.Results.OK)
                        {
                            this.resetMaps();
                        }
                        break;
                    case MessageBoxes.ReplicateNow:
                        if (confirmation == msgBox.Results.OK)
                        {
                            this.replicateNow();
                        }
                        break;
                    case MessageBoxes.MapDelete:
                        if (confirmation == msgBox.Results.OK)
                        {
                            this.deleteMapFamilies();
                        }
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // The management telemetry event is recorded once, on the first non-postback load.
                ReplicatorTelemetry.AppManagement_ManageMapFamilies();
            }
        }

        private void InitializeComponent()
        {
            this.gvMapFamilies.RowDataBound += new GridViewRowEventHandler(gvMapFamilies_DataBindings);
        }

        #endregion

        #region ReplicatorGridPage Members
        /// <summary>
        /// The grid is bound only on first load. On postbacks the action methods read the rows the
        /// grid restores, and they rebind afterwards themselves.
        /// </summary>
        public override void OnContextChange(object sender, EventArgs e)
        {
            base.OnContextChange(sender, e);
            if (!IsPostBack)
            {
                this.bindMapFamilies();
            }
        }

        #endregion

        #region Support Functions

        /// <summary>
        /// Hidden families are included only when the request value Contents is exactly "1". For
        /// example, Contents=true or no value at all shows only families whose Hidden is false.
        /// </summary>
        private List<ReplicationMapFamily> getMapFamiliesToBind()
        {
            bool showHiddenMapFamilies = false;
            if (Request["Contents"] != null)
            {
                showHiddenMapFamilies = Request["Contents"].ToString().Equals("1");
            }

            List<ReplicationMapFamily> mapFamilies = new List<ReplicationMapFamily>();

            foreach (ReplicationMapFamily mapFamily in this.PublishServer.AllReplicationMapFamilies)
            {
                if (!mapFamily.Hidden || showHiddenMapFamilies)
                {
                    mapFamilies.Add(mapFamily);
                }
            }
            return mapFamilies;
        }

        /// <summary>
        /// Binds the grid only when a publish server exists and is enabled. Otherwise it shows the
        /// configuration error and hides every toolbar action.
        /// </summary>
        private void bindMapFamilies()
        {
            lblErrorMessage.Text = "";
            if (this.PublishServer != null && this.PublishServer.Enabled == true)
            {
                gvMapFamilies.DataSource = getMapFamiliesToBind();
                gvMapFamilies.DataBind();
            }
            else
            {
                // The label was cleared at the start of this method, so here its length is 0 and
                // the message is set without the <br/> prefix.
                lblErrorMessage.Text += lblErrorMessage.Text.Length > 0 ? "<br/>" + base.GetString("LOCAL_SERV_SETTTINGS_MUST_BE_CONFIG_FIRST") : base.GetString("LOCAL_SERV_SETTTINGS_MUST_BE_CONFIG_FIRST");
            }

            // Button visibility depends on the error text. Delete, replicate and reset show only
            // when the grid has rows, and Rows counts just the rows of the current page.
            if (string.IsNullOrEmpty(lblErrorMessage.Text))
            {
                btnAddFamily.Visible = true;

                this.setVisibleToolBarButtons(gvMapFamilies.Rows.Count > 0, btnDeleteMapFamilies, btnReplicateNow, btnResetMaps);

                pnlErrorMessage.Visible = false;
            }
            else
            {
                btnAddFamily.Visible = false;

                this.setVisibleToolBarButtons(false, btnDeleteMapFamilies, btnReplicateNow, btnResetMaps);
                pnlErrorMessage.Visible = true;
            }

        }

        /// <summary>
        /// Columns are addressed by index 0 to 10, so the column order in the page markup must
        /// match these indexes.
        /// </summary>
        protected override void configureResources()
        {
            base.configureResources();
            btnAddFamily.Text = base.GetString("MNGFAM_ADD_MAP_FAM_LINK");
            btnDeleteMapFamilies.Text = base.GetString("MNGFAM_REMOVE_MAP_FAM_LINK");
            btnReplicateNow.Text = base.GetString("REPLICATE_NOW");
            btnResetMaps.Text = base.GetString("RESET_MAPS");

            gvMapFamilies.Columns[0].HeaderText = string.Empty;

            gvMapFamilies.Columns[1].HeaderText = base.GetString("MNGFAM_MAP_FAM_COL");
            // With no stored sort expression, the Name header gets an ascending arrow and the
            // direction is set to ASC, so the first view shows Name as the sorted column.
            if (string.IsNullOrEmpty(base.SortExpression))
            {
                gvMapFamilies.Columns[1].HeaderText += "<img src=\"/_layouts/images/sortup.gif\" alt=\"Desc\" BORDER=0 />";
                base.SortDirection = "ASC";
            }
            gvMapFamilies.Columns[1].SortExpression = SortExpressions.Name.ToString();

            gvMapFamilies.Columns[2].HeaderText = base.GetString("MNGFAM_STATUS_COL");
            gvMapFamilies.Columns[2].SortExpression = SortExpressions.Status.ToString();

            gvMapFamilies.Columns[3].HeaderText = base.GetString("MNGFAM_CUSTOM_MAP_COUNT_COL");
            gvMapFamilies.Columns[3].SortExpression = SortExpressions.CustomizedMapCount.ToString();

            gvMapFamilies.Columns[4].HeaderText = base.GetString("MNGFAM_SCOPE_COL");
            // The dotted sort expression names a DataTable column holding a value taken from the
            // owner object, not the owner itself.
            gvMapFamilies.Columns[4].SortExpression = SortExpressions.MapFamilyOwner.ToString() + "." + SortExpressions.LogicalContainerType.ToString();

            gvMapFamilies.Columns[5].HeaderText = base.GetString("MNGFAM_ROOT_URL_COL");
            gvMapFamilies.Columns[5].SortExpression = SortExpressions.MapFamilyOwner.ToString() + "." + SortExpressions.Url.ToString();

            gvMapFamilies.Columns[6].HeaderText = base.GetString("MNGFAM_SCHEDULE_COL");
            gvMapFamilies.Columns[6].SortExpression = SortExpressions.FriendlySchedule.ToString();

            gvMapFamilies.Columns[7].HeaderText = base.GetString("MNGFAM_REP_GRP_COL");
            gvMapFamilies.Columns[7].SortExpression = SortExpressions.ReplicationGroupName.ToString();

            gvMapFamilies.Columns[8].HeaderText = base.GetString("MNGFAM_REP_MODE_COL");
            gvMapFamilies.Columns[8].SortExpression = SortExpressions.ReplicationGroup.ToString() + "." + SortExpressions.Mode.ToString();

            // The replication mode column is hidden when the ReplicationGroups license feature is
            // off. The replication group name column stays visible.
            if (!Replicator.License.IsEnabledFeature(LicenseFeatureType.ReplicationGroups))
            {
                gvMapFamilies.Columns[8].Visible = false;
            }

            gvMapFamilies.Columns[9].HeaderText = base.GetString("MNGFAM_REP_MODIFIEDDATE");
            gvMapFamilies.Columns[9].SortExpression = SortExpressions.Modified.ToString();

            gvMapFamilies.Columns[10].HeaderText = base.GetString("ACTIONS");

        }

        /// <summary>
        /// Nothing is deleted here. With rows selected it only raises the MapDelete confirmation,
        /// and deletion runs in Page_Load on the answering postback.
        /// </summary>
        protected void btnDeleteFamilies_Click(object sender, EventArgs e)
        {
            if (!this.checkForSelectedRows(this.gvMapFamilies))
            {
                base.generateAlert(base.GetString("ALERT_DELETE_MAPFAMILIES_NO_SELECTIONS_MADE"));
                return;
            }
            this.mbConfirm.confirm(base.GetString("CONFIRM_MAP_DELETE"), MessageBoxes.MapDelete.ToString());
        }

        /// <summary>
        /// Raises the ReplicateNow confirmation. Without a selection, the alert is filled with the
        /// localized button text and column title.
        /// </summary>
        protected void btnReplicateNow_Click(object sender, EventArgs e)
        {
            if (!this.checkForSelectedRows(this.gvMapFamilies))
            {
                string replicateNow = base.GetString("REPLICATE_NOW");
                string mapFamily = base.GetString("MNGFAM_MAP_FAM_COL");
                base.generateAlert(base.GetString("ROW_SELECT_ERROR_NO_SELECTIONS", new object[] { replicateNow, mapFamily }));
                return;
            }
            this.mbConfirm.confirm(base.GetString("CONFIRM_REP_NOW"), MessageBoxes.ReplicateNow.ToString());
        }

        /// <summary>
        /// Counts checked boxes directly on the current page's rows. When the count is zero it
        /// alerts and returns; otherwise it asks for reset confirmation.
        /// </summary>
        protected void btnResetMaps_Click(object sender, EventArgs e)
        {
            int selectedRows = 0;
            foreach (GridViewRow row in this.gvMapFamilies.Rows)
            {
                CheckBox chkSelected = (CheckBox)row.Cells[0].FindControl(ManageMapFamilies.CHKSELECTED);
                if (chkSelected.Checked)
                {
                    selectedRows++;
                }
            }

            if (selectedRows == 0)
            {
                base.generateAlert(base.GetString("ROW_SELECT_ERROR_NO_SELECTIONS", new object[] { ManageMapFamilies.RESET, ManageMapFamilies.MAPFAMILY }));
                return;
            }
            this.mbConfirm.confirm(base.GetString("CONFIRM_MAPS_RESET"), MessageBoxes.ConfirmReset.ToString());
        }

        /// <summary>
        /// Runs for each bound row. Header, footer and pager rows are skipped by the RowType check.
        /// </summary>
        protected void gvMapFamilies_DataBindings(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                ReplicationMapFamily currentFamily = null;
                // The family is found by the RepositoryId in the row's text box. If the control
                // cast or lookup throws, currentFamily stays null.
                try
                {
                    string repositoryId = ((TextBox)e.Row.FindControl(ManageMapFamilies.TXTID)).Text;
                    currentFamily = this.PublishServer.AllReplicationMapFamilies.GetMapFamilyByContainerId(repositoryId);
                }
                catch
                {
                    //control might not exist 
                }

                HyperLink configMapFamilyLink = (HyperLink)e.Row.FindControl("configMapFamilyLink");
                HyperLink manageMapsLink = (HyperLink)e.Row.FindControl("manageMapsLink");
                // A valid family gets links to its configuration and maps pages carrying its
                // RepositoryId. For an invalid family both links are disabled instead.
                if (currentFamily.IsValid)
                {
                    configMapFamilyLink.NavigateUrl = string.Format("ConfigMapFamily.aspx?RepositoryId={0}", currentFamily.RepositoryId);
                    manageMapsLink.NavigateUrl = string.Format("ManageMapFamily.aspx?RepositoryId={0}", currentFamily.RepositoryId);
                }
                else
                {
                    configMapFamilyLink.Enabled = false;
                    manageMapsLink.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Calls ResetAllReplicationMaps for each row that is checked and has a non-empty id. It
        /// then rebinds so statuses and selections reflect the reset.
        /// </summary>
        private void resetMaps()
        {
            string currentFamilyRepositoryId = string.Empty;
            foreach (GridViewRow row in this.gvMapFamilies.Rows)
            {
                CheckBox chkSelected = (CheckBox)row.Cells[0].FindControl(ManageMapFamilies.CHKSELECTED);
                currentFamilyRepositoryId = ((TextBox)row.Cells[0].FindControl(ManageMapFamilies.TXTID)).Text;
                if (chkSelected.Checked && !string.IsNullOrEmpty(currentFamilyRepositoryId))
                {
                    this.PublishServer.AllReplicationMapFamilies.GetMapFamilyByContainerId(currentFamilyRepositoryId).ResetAllReplicationMaps();
                }
            }
            this.bindMapFamilies();
        }

        /// <summary>
        /// Calls MarkManualReplication for each checked row that has a non-empty id. Unlike reset
        /// and delete it does not rebind, so the grid keeps its rows with boxes unchecked.
        /// </summary>
        private void replicateNow()
        {
            string currentFamilyRepositoryId = string.Empty;
            foreach (GridViewRow row in this.gvMapFamilies.Rows)
            {
                CheckBox chkSelected = (CheckBox)row.Cells[0].FindControl(ManageMapFamilies.CHKSELECTED);
                currentFamilyRepositoryId = ((TextBox)row.Cells[0].FindControl(ManageMapFamilies.TXTID)).Text;
                if (chkSelected.Checked)
                {
                    if (!string.IsNullOrEmpty(currentFamilyRepositoryId))
                    {
                        this.PublishServer.AllReplicationMapFamilies.GetMapFamilyByContainerId(currentFamilyRepositoryId).MarkManualReplication();
                    }

                    //uncheck to prevent "Multiple requests for manual replication will update the Last Manual Replication..." alert
                    chkSelected.Checked = false;
                }
            }
        }

        /// <summary>
        /// Deletes every checked family that has a non-empty id. The removal telemetry event is
        /// recorded once per confirmation, however many families were deleted, even zero.
        /// </summary>
        private void deleteMapFamilies()
        {
            foreach (GridViewRow row in this.gvMapFamilies.Rows)
            {
                CheckBox chkSelected = (CheckBox)row.Cells[0].FindControl(ManageMapFamilies.CHKSELECTED);
                TextBox txtId = (TextBox)row.Cells[0].FindControl(ManageMapFamilies.TXTID);
                if (chkSelected.Checked && !string.IsNullOrEmpty(txtId.Text))
                {
                    this.PublishServer.AllReplicationMapFamilies.GetMapFamilyByContainerId(txtId.Text).Delete();
                }
            }
            // Rebinding after the loop removes deleted families from the grid. Doing it inside the
            // loop would replace the rows being walked.
            ReplicatorTelemetry.Configuration_MapFamilyRemoved();
            this.bindMapFamilies();
        }

        /// <summary>
        /// Resets headers 1 to 10 to their plain localized text, dropping any sort arrow image
        /// appended to a header. Column 0 keeps its empty header.
        /// </summary>
        protected override void ResetColumnSortIndicators()
        {
           gvMapFamilies.Columns[1].HeaderText = base.GetString("MNGFAM_MAP_FAM_COL");
           gvMapFamilies.Columns[2].HeaderText = base.GetString("MNGFAM_STATUS_COL");
           gvMapFamilies.Columns[3].HeaderText = base.GetString("MNGFAM_CUSTOM_MAP_COUNT_COL");
           gvMapFamilies.Columns[4].HeaderText = base.GetString("MNGFAM_SCOPE_COL");
           gvMapFamilies.Columns[5].HeaderText = base.GetString("MNGFAM_ROOT_URL_COL");
           gvMapFamilies.Columns[6].HeaderText = base.GetString("MNGFAM_SCHEDULE_COL");
           gvMapFamilies.Columns[7].HeaderText = base.GetString("MNGFAM_REP_GRP_COL");
           gvMapFamilies.Columns[8].HeaderText = base.GetString("MNGFAM_REP_MODE_COL");
           gvMapFamilies.Columns[9].HeaderText = base.GetString("MNGFAM_REP_MODIFIEDDATE");
           gvMapFamilies.Columns[10].HeaderText = base.GetString("ACTIONS");
        }

        #region GridView Handlers
        protected void gvMapFamilies_Sorting(object sender, GridViewSortEventArgs e)
        {
            // The grid is bound again first with the current families.
            bindMapFamilies();
            // The page index is saved before rebinding with sorted data and restored afterwards,
            // so a sort keeps the user on the same page number.
            int pageIndex = gvMapFamilies.PageIndex;
            // The new expression must be stored before SortDataTable runs, because the base sorts
            // by base.SortExpression.
            base.SortExpression = e.SortExpression;

            gvMapFamilies.DataSource = base.SortDataTable(GetDataSourceAsDataTable(), false);
            gvMapFamilies.DataBind();
            gvMapFamilies.PageIndex = pageIndex;
        }

        /// <summary>
        /// Re-sorts the full table with the stored expression before changing pages, so page n
        /// shows the nth slice of the sorted list, not of the unsorted one.
        /// </summary>
        protected void gvMapFamilies_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            gvMapFamilies.DataSource = base.SortDataTable(GetDataSourceAsDataTable(), true);

            gvMapFamilies.PageIndex = e.NewPageIndex;
            gvMapFamilies.DataBind();
        }
        #endregion GridView Handlers

        #region Sorting Members
        //binds the sortable properties making sorting development and maintenance easier
        protected override DataTable GetDataSourceAsDataTable()
        {
            // Columns added by name alone are of type string, so values such as CustomizedMapCount
            // and Status are stored as text. MapFamilyOwner and ReplicationGroup hold the objects
            // themselves.
            DataTable dataSource = new DataTable();
            if (gvMapFamilies.Columns != null)
            {
                dataSource.Columns.Add("RepositoryId");
                dataSource.Columns.Add("Name");
                dataSource.Columns.Add("Status");
                dataSource.Columns.Add("CustomizedMapCount");
                DataColumn dataColumn = new DataColumn();
                dataColumn.DataType = typeof(Brabefen.Entities.IEntity);
                dataColumn.ColumnName = "MapFamilyOwner";
                dataSource.Columns.Add(dataColumn);
                dataSource.Columns.Add("MapFamilyOwner.LogicalContainerType");
                dataSource.Columns.Add("MapFamilyOwner.Url");
                dataSource.Columns.Add("FriendlySchedule");
                dataSource.Columns.Add("ReplicationGroupName");
                DataColumn replicationGroupColumn = new DataColumn();
                replicationGroupColumn.DataType = typeof(ReplicationGroup);
                replicationGroupColumn.ColumnName = "ReplicationGroup";
                dataSource.Columns.Add(replicationGroupColumn);
                dataSource.Columns.Add("ReplicationGroup.Mode");
                // Modified is typed as DateTime so that sorting is by date, not by text.
                dataSource.Columns.Add("Modified", typeof(DateTime));
            }
            // The table is built from every family that is bound, not only from the rows of the
            // page being shown.
            foreach (ReplicationMapFamily mapFamily in this.getMapFamiliesToBind())
            {
                DataRow dataRow = dataSource.NewRow();
                // RepositoryId is copied first and read back as a string to find the matching
                // family in the inner loop.
                dataRow["RepositoryId"] = mapFamily.RepositoryId;
                //have to do this because some colums are being set with DataItem
                string mapFamilyRepositoryId = dataRow["RepositoryId"].ToString();
                // Each family is looked up again in the family list, which is families times
                // families. The first family with a matching RepositoryId fills the row.
                foreach (ReplicationMapFamily currentFamily in this.getMapFamiliesToBind())
                {
                    if (currentFamily.RepositoryId.Equals(mapFamilyRepositoryId))
                    {
                        dataRow["Name"] = currentFamily.Name;
                        dataRow["Status"] = currentFamily.Status;
                        dataRow["CustomizedMapCount"] = currentFamily.CustomizedMapCount;
                        dataRow["MapFamilyOwner"] = currentFamily.MapFamilyOwner;
                        // LogicalContainerType is the runtime class name of the owner object,
                        // which is what the scope column sorts on.
                        dataRow["MapFamilyOwner.LogicalContainerType"] = currentFamily.MapFamilyOwner.GetType().Name;
                        dataRow["MapFamilyOwner.Url"] = currentFamily.MapFamilyOwner.Url;
                        dataRow["FriendlySchedule"] = currentFamily.FriendlySchedule;
                        dataRow["ReplicationGroupName"] = currentFamily.ReplicationGroupName;
                        dataRow["ReplicationGroup"] = currentFamily.ReplicationGroup;
                        // The row stores the mode of the family's replication group as text, under
                        // the dotted name used by column 8's sort expression.
                        dataRow["ReplicationGroup.Mode"] = ((ReplicationGroup)currentFamily.ReplicationGroup).Mode.ToString();
                        dataRow["Modified"] = currentFamily.Modified;
                        break;
                    }
                }
                // Every row is added even when no family matched the id, in which case only
                // RepositoryId is filled.
                dataSource.Rows.Add(dataRow);
            }
            return dataSource;
        }
        #endregion

        /// <summary>
        /// Returns the first grid column whose SortExpression equals the stored one, or null when
        /// none does. For example, a stored "MapFamilyOwner.Url" returns column 5.
        /// </summary>
        protected override DataControlField GetSortedColumnAsDataControlField()
        {
            foreach (DataControlField field in this.gvMapFamilies.Columns)
            {
                if (field.SortExpression.Equals(base.SortExpression))
                {
                    return field;
                }
            }
            return null;
        }
        #endregion     
    }
}
