/*
 * Runs a SharePoint Central Administration page that lists the publishing server's replication
 * connections in a grid and lets an administrator add, delete or unpause them. When
 * OnContextChange runs on a first request, bindConnection fills the grid straight from
 * PublishServer.Servers and decides which toolbar buttons and error panel show. Sorting and paging
 * instead rebuild a DataTable through GetDataSourceAsDataTable and pass it to the base
 * SortDataTable. Delete and unpause take two steps: the button handler only opens a confirmation
 * box, and the next postback's Page_Load reads the posted box type and answer, runs the action and
 * rebinds. Each row carries its server's key in a txtId text box in the first cell, which the row
 * handlers use as the index into PublishServer.Servers.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using System.Data;
using Microsoft.SharePoint.Utilities;
using Brabefen.Replicator;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Security;
using System.Xml.Serialization;
using Lorvevex.Common;
using Brabefen.Diagnostics;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.CentralAdmin
{
    public class ManageConnections : ReplicatorGridPage
    {
        #region Constants
        /// <summary>
        /// ID of the row check box found in the first cell; it must match the grid markup, or
        /// FindControl yields null and reading Checked in deleteConnections or unpauseConnections
        /// throws.
        /// </summary>
        private const string CHKSELECTED = "chkSelected";
        /// <summary>
        /// ID of the per-row text box whose text is the integer key used to index
        /// PublishServer.Servers.
        /// </summary>
        private const string TXTID = "txtId";
        #endregion

        #region Enums
        /// <summary>
        /// Tells which confirmation was shown; its name travels in the MessageBoxType form field
        /// and is parsed back in Page_Load, where Invalid is the fallback that makes the switch do
        /// nothing.
        /// </summary>
        private enum MessageBoxes
        {
            Invalid = -1,
            MapDelete,
            UnpauseConnection
        }

        /// <summary>
        /// configureResources turns these names into column SortExpression strings, and the same
        /// strings are column names in GetDataSourceAsDataTable.
        /// </summary>
        private enum SortExpressions
        {
            Name,
            FullURL,
            ExpectedSpeed,
            Priority,
            Transport,
            Compression,
            ConflictProcessing
        }
        #endregion

        #region Control IDs
        protected System.Web.UI.WebControls.Panel pnlErrorMessage;
        protected System.Web.UI.WebControls.Image imgErrors;
        protected System.Web.UI.WebControls.Label lblErrorMessage;
        protected ToolBar Toolbar;
        protected ToolBarButton btnAddConnection;
        protected ToolBarButton btnDeleteConnection;
        protected ToolBarButton btnUnpauseConnection;
        protected Microsoft.SharePoint.WebControls.SPGridView gvConnections;
        protected msgBox mbConfirm;
        protected ToolBarButton btnAddTornenorConnection;
        #endregion

        #region Protected Methods
        #region Overrides
        /// <summary>
        /// Handlers are attached during init so they are in place before postback events are raised
        /// later in the page life cycle.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            // Events
            this.btnDeleteConnection.Click += new EventHandler(btnDeleteConnections_Click);
            this.btnAddConnection.Click += new EventHandler(btnAddConnections_Click);
            this.btnUnpauseConnection.Click += new EventHandler(btnUnpauseConnections_Click);
            this.btnAddTornenorConnection.Click += new EventHandler(btnAddTornenorConnections_Click);
            this.gvConnections.RowDataBound += new System.Web.UI.WebControls.GridViewRowEventHandler(gvConnections_DataBindings);
        }

        protected override void Page_Load(object sender, EventArgs e)
        {
            base.Page_Load(sender, e);

            if (Page.IsPostBack == true)
            {
                MessageBoxes msgBoxType = MessageBoxes.Invalid;
                msgBox.Results msgBoxResult = msgBox.Results.Cancel;

                // Either form field may be absent or not a member name; Enum.Parse then throws,
                // and the empty catch keeps the defaults Invalid and Cancel, so no action runs.
                try
                {
                    msgBoxType = (MessageBoxes)Enum.Parse(typeof(MessageBoxes), Request.Form["MessageBoxType"]);
                    msgBoxResult = (msgBox.Results)Enum.Parse(typeof(msgBox.Results), Request.Form["MsgBoxConfirmation"]);
                }
                catch
                {
                }

                // Only an OK answer runs an action; any other result leaves the connections
                // untouched.
                switch (msgBoxType)
                {
                    case MessageBoxes.MapDelete:
                        if (msgBoxResult == msgBox.Results.OK)
                            this.deleteConnections();
                        break;
                    case MessageBoxes.UnpauseConnection:
                        if (msgBoxResult == msgBox.Results.OK)
                            this.unpauseConnections();
                        break;
                }
            }
            else
            {
                // Telemetry is recorded once per initial view, not on postbacks.
                ReplicatorTelemetry.AppManagement_ManageConnections();
            }
        }

        public override void OnContextChange(object sender, EventArgs e)
        {
            base.OnContextChange(sender, e);

            // Binding only on the first request keeps the rows the user submitted, so their check
            // boxes and txtId values are still there when the delete or unpause handlers read
            // them.
            if (!IsPostBack)
            {
                this.bindConnection();
            }
        }
        #endregion

        protected void bindConnection()
        {
            // Error text is cleared and then built up; the panel and button visibility below
            // depend only on whether it ends up empty.
            lblErrorMessage.Text = "";

            if (this.PublishServer != null && this.PublishServer.Enabled)
            {
                // PublishServer exists and is Enabled - safe to use
                // so gather all connections - sorting not included.
                gvConnections.DataSource = this.PublishServer.Servers;
                gvConnections.DataBind();
            }
            else
            {
                // The <br/> separator is used only when text already exists; since the label was
                // just cleared, this always sets the bare message.
                lblErrorMessage.Text += (lblErrorMessage.Text.Length > 0) ? "<br/>" + GetString("LOCAL_SERV_SETTTINGS_MUST_BE_CONFIG_FIRST") : GetString("LOCAL_SERV_SETTTINGS_MUST_BE_CONFIG_FIRST");
            }

            // Hidden first so it stays off in the error case, where the else branch does not touch
            // it.
            btnUnpauseConnection.Visible = false;
            if (string.IsNullOrEmpty(this.lblErrorMessage.Text))
            {
                this.btnAddConnection.Visible = true;
                // Delete is offered only when the bind produced at least one row.
                this.btnDeleteConnection.Visible = (this.gvConnections.Rows.Count > 0);
                this.btnUnpauseConnection.Visible = IsPausedAnyServer();
                this.pnlErrorMessage.Visible = false;
            }
            else
            {
                this.btnAddConnection.Visible = false;
                this.btnDeleteConnection.Visible = false;
                this.pnlErrorMessage.Visible = true;
            }

            // The extra connection button needs the AllowO365Connection feature, an enterprise
            // license, a SharePoint major version of 15 or more and an enabled publish server; the
            // null test precedes the cast, so a missing server gives false.
            btnAddTornenorConnection.Visible = ((LorvevexLicense)base.Replicator.License).IsEnabledFeature(LicenseFeatureType.AllowO365Connection) && ((LorvevexLicense)base.Replicator.License).EnterpriseLicense &&
                (int)Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion >= 15 &&
                this.PublishServer != null && ((PublishServer)this.PublishServer).Enabled;
        }

        protected override void configureResources()
        {
            base.configureResources();

            btnAddConnection.Text = ResourceText.GetString("ADD_REP_SERV");
            btnDeleteConnection.Text = ResourceText.GetString("REMOVE_SELECTED_SERVS");
            btnUnpauseConnection.Text = ResourceText.GetString("UNPAUSE_SELECTED_SERVS");
            btnAddTornenorConnection.Text = ResourceText.GetString("ADD_TORNENOR_CONN");

            // Columns are addressed by position, so these indexes must stay in step with the grid
            // markup; 0 and 1 get no header, and 7, 8 and 10 get no sort expression here.
            this.gvConnections.Columns[0].HeaderText = string.Empty;
            this.gvConnections.Columns[1].HeaderText = string.Empty;
            this.gvConnections.Columns[2].HeaderText = ResourceText.GetString("MNGCONN_CONNECTION");
            // With no sort chosen yet, the Name header gets the up-arrow image appended.
            if (string.IsNullOrEmpty(base.SortExpression))
            {
                this.gvConnections.Columns[2].HeaderText += "<img src=\"/_layouts/images/sortup.gif\" BORDER=0 />";
            }
            this.gvConnections.Columns[2].SortExpression = SortExpressions.Name.ToString();
            this.gvConnections.Columns[3].HeaderText = ResourceText.GetString("TARGETWEBAPPLICATION");
            this.gvConnections.Columns[3].SortExpression = SortExpressions.FullURL.ToString();
            this.gvConnections.Columns[4].HeaderText = ResourceText.GetString("HDR_PRIORITY");
            this.gvConnections.Columns[4].SortExpression = ManageConnections.SortExpressions.Priority.ToString();
            this.gvConnections.Columns[5].HeaderText = ResourceText.GetString("MODREP_TRANSPORTSECTIONLABEL");
            this.gvConnections.Columns[5].SortExpression = ManageConnections.SortExpressions.Transport.ToString();
            this.gvConnections.Columns[6].HeaderText = ResourceText.GetString("COMPRESSION");
            this.gvConnections.Columns[6].SortExpression = ManageConnections.SortExpressions.Compression.ToString();
            this.gvConnections.Columns[7].HeaderText = ResourceText.GetString("REPLICATION_GROUPS");
            this.gvConnections.Columns[8].HeaderText = ResourceText.GetString("MNGCONN_PROC_STATUS_COL");
            this.gvConnections.Columns[9].HeaderText = ResourceText.GetString("MNGCONN_CONFLICT_SETT_COL");
            this.gvConnections.Columns[9].SortExpression = ManageConnections.SortExpressions.ConflictProcessing.ToString();
            this.gvConnections.Columns[10].HeaderText = ResourceText.GetString("MNGCONN_STATUS_MSG_COL");
        }
        #endregion

        #region Event Handlers
        private void btnAddConnections_Click(object sender, EventArgs e)
        {
            // Without the unrestricted-connections feature, at most two connections are allowed:
            // with one existing server this redirects, with two or more it shows
            // MAX_SERVER_LIMIT_REACHED.
            if (!((LorvevexLicense)Replicator.License).IsEnabledFeature(LicenseFeatureType.UnrestrictedConnectionsPerWebApplication) && ((PublishServer)this.PublishServer).Servers.Count >= 2)
                generateAlert(ResourceText.GetString("MAX_SERVER_LIMIT_REACHED"));
            else
                SPUtility.Redirect("/_admin/Lorvevex/Replicator/ConfigConnection.aspx", SPRedirectFlags.UseSource, Context);
        }

        private void btnAddTornenorConnections_Click(object sender, EventArgs e)
        {
            // Same limit as btnAddConnections_Click over the same Servers collection, so two
            // connections of any kind reach it.
            if (!((LorvevexLicense)Replicator.License).IsEnabledFeature(LicenseFeatureType.UnrestrictedConnectionsPerWebApplication) && ((PublishServer)this.PublishServer).Servers.Count >= 2)
                generateAlert(ResourceText.GetString("MAX_SERVER_LIMIT_REACHED"));
            else
                SPUtility.Redirect("/_admin/Lorvevex/Replicator/ConfigTornenorConnection.aspx", SPRedirectFlags.UseSource, Context);
        }

        /// <summary>
        /// Opens only the confirmation; the deletion itself runs in Page_Load on the following
        /// postback when the answer is OK.
        /// </summary>
        private void btnDeleteConnections_Click(object sender, EventArgs e)
        {
            // First, Check if they at least clicked one checkbox
            if (!checkForSelectedRows(this.gvConnections))
            {
                generateAlert(base.GetString("ALERT_DELETE_CONNECTION_NO_SELECTIONS_MADE"));
                return;
            }

            // Then you are okay to delete my friends...
            this.mbConfirm.confirm(base.GetString("CONFIRM_CONNECTION_DELETE"), MessageBoxes.MapDelete.ToString());
        }

        /// <summary>
        /// Stops at the first paused server; with no rows it returns false, which keeps the unpause
        /// button hidden.
        /// </summary>
        private bool IsPausedAnyServer()
        {
            bool IsAnyServerPaused = false;

            foreach (GridViewRow row in this.gvConnections.Rows)
            {
                // The text box holds the index into Servers; Convert.ToInt32 throws on non-numeric
                // text.
                int i = Convert.ToInt32(((TextBox)row.Cells[0].FindControl(TXTID)).Text);

                if (this.PublishServer.Servers[i].IsPaused)
                {
                    IsAnyServerPaused = true;
                    break;
                }
            }
            return IsAnyServerPaused;
        }

        /// <summary>
        /// Runs from Page_Load, so it reads the check boxes of the rows posted back; each checked
        /// row's server is deleted by its key, then bindConnection refreshes the grid and buttons.
        /// </summary>
        private void deleteConnections()
        {
            foreach (GridViewRow row in this.gvConnections.Rows)
            {
                CheckBox ctrl = (CheckBox)row.Cells[0].FindControl(CHKSELECTED);
                int i = Convert.ToInt32(((TextBox)row.Cells[0].FindControl(TXTID)).Text);

                if (ctrl.Checked)
                    this.PublishServer.Servers[i].Delete();
            }

            bindConnection();
        }

        private void btnUnpauseConnections_Click(object sender, EventArgs e)
        {
            // Like delete, this only asks for confirmation; unpauseConnections runs on the next
            // postback.
            this.mbConfirm.confirm(base.GetString("CONFIRM_CONNECTION_UNPAUSE"), MessageBoxes.UnpauseConnection.ToString());
        }

        /// <summary>
        /// Mirrors deleteConnections but unpauses each checked server; the rebind then recomputes
        /// whether the unpause button stays visible.
        /// </summary>
        private void unpauseConnections()
        {
            foreach (GridViewRow row in this.gvConnections.Rows)
            {
                CheckBox ctrl = (CheckBox)row.Cells[0].FindControl(CHKSELECTED);
                int i = Convert.ToInt32(((TextBox)row.Cells[0].FindControl(TXTID)).Text);

                if (ctrl.Checked)
                    this.PublishServer.Servers[i].UnpauseServer();
            }

            bindConnection();
        }

        /// <summary>
        /// Gets various pieces of information for each Server and sets it on its table row.
        /// </summary>
        private void gvConnections_DataBindings(object sender, System.Web.UI.WebControls.GridViewRowEventArgs e)
        {
            // Header, footer and pager rows are skipped; only data rows hold the txtId box and
            // status image.
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                // Multi-line values become HTML line breaks so each group or status shows on its
                // own line.
                e.Row.Cells[7].Text = e.Row.Cells[7].Text.Replace("\r\n", "<BR>"); // List of replication groups
                e.Row.Cells[8].Text = e.Row.Cells[8].Text.Replace("\r\n", "<BR>"); // Process status

                Server cur = null;
                // Errors from a missing or unparsable key are caught, leaving cur null.
                try
                {
                    int i = Convert.ToInt32(((TextBox)e.Row.Cells[0].FindControl(TXTID)).Text);
                    cur = this.PublishServer.Servers[i];
                }
                catch { }

                // Update the image and tooltip
                Image img = (Image)e.Row.FindControl("imgStatus");
                string strToolTipText = string.Empty;
                // Image and tooltip come from one call, so they always agree on paused versus
                // active.
                img.ImageUrl = setNodeImage(cur, out strToolTipText);
                img.ToolTip = strToolTipText;
            }
        }

        /// <summary>
        /// Each grid column has a QueryString parameter named ServerId that will be placed
        /// into the link for the corresponding connection.
        /// </summary>
        /// <param name="Server">Server object for current row.</param>
        /// <returns>Proper url to go to for each connection</returns>
        public string GetConfigureConnectionUrl(object Server)
        {
            // Accepts a Server when the grid is bound to the collection, or a DataRowView when
            // bound to the sorted DataTable, whose ServerID column then serves as the key into
            // Servers.
            Server currentServer = null;

            if (Server is Server)
                currentServer = (Server)Server;
            else if(Server is DataRowView)
            {
                DataRowView drv = (DataRowView)Server;
                currentServer = this.PublishServer.Servers[int.Parse(drv["ServerID"].ToString())];
            }

            // The runtime type's full name picks the edit page: an exact TornenorServer type opens
            // ConfigTornenorConnection.aspx, any other ConfigConnection.aspx; a plain server with
            // ServerID 3 yields ConfigConnection.aspx?ServerId=3.
            if (currentServer.GetType().FullName.Equals("Lorvevex.Replicator.TornenorServer"))
                return string.Format("ConfigTornenorConnection.aspx?ServerId={0}", currentServer.ServerID);
            else
                return string.Format("ConfigConnection.aspx?ServerId={0}", currentServer.ServerID);
        }
        #endregion

        protected override void ResetColumnSortIndicators()
        {
            // Restores the plain localized headers, removing any sort image appended to them.
            this.gvConnections.Columns[2].HeaderText = ResourceText.GetString("MNGCONN_CONNECTION");
            this.gvConnections.Columns[3].HeaderText = ResourceText.GetString("TARGETWEBAPPLICATION");
            this.gvConnections.Columns[4].HeaderText = ResourceText.GetString("HDR_PRIORITY");
            this.gvConnections.Columns[5].HeaderText = ResourceText.GetString("MODREP_TRANSPORTSECTIONLABEL");
            this.gvConnections.Columns[6].HeaderText = ResourceText.GetString("COMPRESSION");
            this.gvConnections.Columns[7].HeaderText = ResourceText.GetString("REPLICATION_GROUPS");
            this.gvConnections.Columns[8].HeaderText = ResourceText.GetString("MNGCONN_PROC_STATUS_COL");
            this.gvConnections.Columns[9].HeaderText = ResourceText.GetString("MNGCONN_CONFLICT_SETT_COL");
        }

        #region Static Methods
        private static string setNodeImage(Server Server, out string ToolTipText)
        {
            string imageUrl = string.Empty;

            #region Paused / Green
            // Two states only: paused gives the yellow icon, anything else the green one, and
            // ToolTipText is assigned in both branches as an out parameter requires.
            if (Server.IsPaused)
            {
                imageUrl = "images/BrabefenKPIYellowSmall.png";
                ToolTipText = ResourceText.GetString("CONNECTION_STATUS_PAUSED");
            }
            else
            {
                imageUrl = "images/BrabefenKPIGreenSmall.png";
                ToolTipText = ResourceText.GetString("CONNECTION_STATUS_ACTIVE");
            }
            #endregion

            return imageUrl;
        }
        #endregion

        protected void gvConnections_Sorting(object sender, GridViewSortEventArgs e)
        {
            // The page index is saved before rebinding and put back after DataBind.
            int index = gvConnections.PageIndex;

            // By this time our SortDirection is set correctly for this column so lets set that value back so the ResetIcons can update -
            SortExpression = e.SortExpression;

            // Sort with indicator.
            this.gvConnections.DataSource = SortDataTable(GetDataSourceAsDataTable(), false);
            this.gvConnections.DataBind();

            // Now set page index - seems to fail if ever set before DataBind if page index was leftover from a greater dataset.
            gvConnections.PageIndex = index;
        }

        protected void gvConnections_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            // The grid keeps no data source between requests, so each page change rebuilds and
            // re-sorts the full table with the stored expression to keep the order across pages.
            this.gvConnections.DataSource = SortDataTable(GetDataSourceAsDataTable(),true);
            gvConnections.PageIndex = e.NewPageIndex;
            this.gvConnections.DataBind();
        }

        protected override System.Data.DataTable GetDataSourceAsDataTable()
        {
            // Columns added by name alone hold strings, so any sort on this table compares text: a
            // priority of "10" orders before "9".
            DataTable dt = new DataTable();

            if (gvConnections.Columns != null)
            {
                dt.Columns.Add("ServerID");
                dt.Columns.Add("Name");  
                dt.Columns.Add("FullURL");
                dt.Columns.Add("Priority");
                dt.Columns.Add("Transport");
                dt.Columns.Add("Compression");
                dt.Columns.Add("ReplicationGroups");
                dt.Columns.Add("ProcessStatus");
                dt.Columns.Add("ConflictProcessing");
                dt.Columns.Add("StatusMessage");
            }

            // The table is built from every server in the collection, not just the rows the
            // grid currently holds, so paging and sorting cover all servers.
            foreach (Server cur in this.PublishServer.Servers)
            {
                DataRow dr = dt.NewRow();
                // ServerID is kept so GetConfigureConnectionUrl can look the server up again from
                // a DataRowView.
                dr["ServerID"] = cur.ServerID;

                // Values are read fresh from the server collection rather than from cell text,
                // so sorting works on the underlying values and not on the "<BR>"-replaced HTML.
                dr["Name"] = cur.Name;
                dr["FullURL"] = cur.FullURL;
                dr["Priority"] = cur.Priority;
                dr["Transport"] = cur.Transport;
                dr["Compression"] = cur.Compression;
                dr["ReplicationGroups"] = cur.ReplicationGroups;
                dr["ProcessStatus"] = cur.ProcessStatus;
                dr["ConflictProcessing"] = cur.ConflictProcessing;
                dr["StatusMessage"] = cur.StatusMessage;
                dt.Rows.Add(dr);
            }
            return dt;
        }
        #region Private Methods
        protected override System.Web.UI.WebControls.DataControlField GetSortedColumnAsDataControlField()
        {
            // Returns the grid column whose SortExpression equals the stored one, or null when
            // none does, such as before any sort; columns with no sort expression never match.
            foreach (DataControlField item in gvConnections.Columns)
            {
                if (item.SortExpression.Equals(SortExpression))
                {
                    return item;
                }
            }

            return null;
        }
        #endregion
    }
}
