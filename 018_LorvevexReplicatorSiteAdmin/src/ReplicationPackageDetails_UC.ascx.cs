/*
 * Shows the details of one replication package. It finds the package from the PackageID request
 * value, or else from QueueItemID through the replication queue, then fills the labels and binds
 * the events, connections and history grids. When the local status is Error, a restart button
 * opens a confirmation box, and the user's answer comes back in the form fields MessageBoxType and
 * MsgBoxConfirmation. Page_Load reads those fields before restarting. Image buttons toggle grids
 * and panels and swap plus and minus icons, and the item-bound handlers adjust single rows. When
 * no package is found, only a not-available message is set.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Linq;
using System.Collections.Generic;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.CentralAdmin;

namespace Lorvevex.Replicator.SiteAdmin
{
    /// <summary>
    /// 	Summary description for ReplicationPackageDetails_UC.
    /// </summary>
    public partial class ReplicationPackageDetails_UC : Lorvevex.Replicator.WebUICommon.ReplicatorUserControl
    {
        protected System.Web.UI.WebControls.Label LabelMessage;
        protected System.Web.UI.WebControls.Label LabelErrorMessage;
        protected System.Web.UI.WebControls.ValidationSummary ValSummary;
        protected System.Web.UI.WebControls.DataGrid dgReplicationPackageDetails;
        protected System.Web.UI.WebControls.ImageButton btnEvents;
        protected System.Web.UI.WebControls.DataGrid dgPackageConnections;
        protected System.Web.UI.WebControls.ImageButton btnPkgConns;
        protected System.Web.UI.WebControls.DataGrid dgPackageHistory;
        protected System.Web.UI.WebControls.ImageButton btnPkgHistory;
        protected System.Web.UI.WebControls.CustomValidator CustomValidator1;
        protected System.Web.UI.HtmlControls.HtmlAnchor LinkAddServer;
        protected System.Web.UI.WebControls.DataGrid DataGrid1;
        protected System.Web.UI.WebControls.Label lblMapName;
        protected System.Web.UI.WebControls.Label lblCreatedDate;
        protected System.Web.UI.WebControls.Label lblClassification;
        protected System.Web.UI.WebControls.Label lblDirection;
        protected System.Web.UI.WebControls.Label lblRepGroup;
        protected System.Web.UI.WebControls.Label lblDataState;
        protected System.Web.UI.WebControls.Label lblLocalStatus;
        protected System.Web.UI.WebControls.Label lblLocalState;
        protected System.Web.UI.WebControls.Label lblStatusMessage;
        protected System.Web.UI.WebControls.Label lblLocalStatusDate;
        protected System.Web.UI.WebControls.HyperLink lnkRemotePackage;
        protected System.Web.UI.WebControls.Button btnRestart;
        protected System.Web.UI.WebControls.Panel pnlRemote;
        protected System.Web.UI.WebControls.Label lblGlobalStatus;
        protected System.Web.UI.WebControls.Label lblGlobalStatusDate;
        protected System.Web.UI.WebControls.ImageButton btnAdvDebug;
        protected System.Web.UI.WebControls.Panel pnlAdvDetails;
        protected System.Web.UI.WebControls.Label lblPackageId;
        protected System.Web.UI.WebControls.Label lblQueueSetName;
        protected System.Web.UI.WebControls.Label lblReplicationMode;
        protected System.Web.UI.WebControls.Label lblTotalPackageSize;
        protected System.Web.UI.WebControls.Label lblTotalTransferredSize;
        protected System.Web.UI.WebControls.Panel pnlAdvDebug;
        protected System.Web.UI.WebControls.Label lblSequenceKey;
        protected System.Web.UI.WebControls.Label lblSequenceNumber;
        protected System.Web.UI.WebControls.Label lblErrorDetailsHeader;
        protected System.Web.UI.WebControls.Label lblErrorDetails;

        /// <summary>
        /// Stays null when neither request value leads to a package; the grids, whose row handlers
        /// read it, are bound only when it is set.
        /// </summary>
        protected Lorvevex.Replicator.ReplicationPackage _package;
        /// <summary>
        /// Confirmation box; its confirm call passes the MessageBoxes name that returns as the
        /// MessageBoxType form field.
        /// </summary>
        protected msgBox mbConfirm;

        /// <summary>
        /// Names parsed from the posted MessageBoxType; Invalid is kept when the parse fails.
        /// </summary>
        private enum MessageBoxes
        {
            Invalid = -1,
            ConfirmRestart
        }

        public ReplicationPackageDetails_UC()
            : base(Lorvevex.Replicator.WebUICommon.WebType.SiteAdmin) { }
        
        protected override void Page_Load(object sender, EventArgs e)
        {
            base.Page_Load(sender, e);

            // A missing or malformed PackageID leaves Guid.Empty, because new Guid throws and the
            // exception is swallowed, so the QueueItemID path is tried next.
            Guid packageID = Guid.Empty;

            try
            {
                packageID = new Guid(Request["PackageID"]);
            }
            catch { }
            
            if (packageID == Guid.Empty)
            {
                try
                {
                    Guid queueItemID = new Guid(Request["QueueItemID"]);

                    // Any failure here, such as a bad QueueItemID or a failed lookup, is swallowed
                    // and leaves packageID empty.
                    packageID = this.PublishServer.ReplicationQueue.GetQueueItemByID(queueItemID).PackageID;
                }
                catch { }
            }

            try
            {
                // An index failure leaves _package null, which leads to the not-available branch
                // below.
                _package = (Lorvevex.Replicator.ReplicationPackage)this.PublishServer.ReplicationPackages[packageID];
            }
            catch { }

            // On postback btnRestart.Visible holds the value from the previous render, restored
            // before Load. This method sets it only for packages in Error status, so a
            // confirmation counts only if the button was shown.
            if (this.Page.IsPostBack && this.btnRestart.Visible)
            {
                MessageBoxes messageBoxes = MessageBoxes.Invalid;
                msgBox.Results confirmResult = msgBox.Results.Cancel;
                try
                {
                    // If either field is missing or does not parse, the defaults Invalid and
                    // Cancel stay in place and nothing is restarted.
                    messageBoxes = (MessageBoxes)Enum.Parse(typeof(MessageBoxes), Request.Form["MessageBoxType"]);
                    confirmResult = (msgBox.Results)Enum.Parse(typeof(msgBox.Results), Request.Form["MsgBoxConfirmation"]);
                }
                catch { }

                // The restart runs before the labels below are filled, so they are read after the
                // restart call.
                if (confirmResult == msgBox.Results.OK && messageBoxes == MessageBoxes.ConfirmRestart)
                {
                    if (_package != null)
                        _package.Restart();
                }

            }

            if (_package != null)
            {
                
                lblMapName.Text = _package.Name;
                lblCreatedDate.Text = _package.LocalCreatedDate.ToString();
                lblDirection.Text = _package.Direction.ToString();
                lblClassification.Text = _package.Classification.Name;
                lblRepGroup.Text = _package.GroupName;
                lblDataState.Text = _package.DataState.ToString();
                lblLocalStatus.Text = _package.LocalStatus.ToString();

                // This only ever makes the button visible; it is never hidden here.
                if (_package.LocalStatus == Brabefen.Replicator.Interfaces.PackageStatus.Error)
                    btnRestart.Visible = true;
                
                lblLocalState.Text = _package.State.ToString();
                lblStatusMessage.Text = _package.StatusMessage;
                lblLocalStatusDate.Text = _package.LocalModifiedTime.ToString();
      
                lblGlobalStatus.Text = _package.RollupStatus.ToString();
                lblGlobalStatusDate.Text = _package.RollupStatusDate.ToLocalTime().ToString();
                
                lblPackageId.Text = _package.PackageID.ToString();
                lblQueueSetName.Text = _package.QueueSetName;
                lblReplicationMode.Text = _package.ReplicationGroupMode.ToString();

                // A size of 0 shows "n/a" and a positive size shows the formatted value. A
                // negative size, for example -1, leaves the label as it was, and the same holds
                // for the transferred size.
                if (_package.PackageSize == 0)
                    lblTotalPackageSize.Text = "n/a";
                else if (_package.PackageSize > -1)
                    lblTotalPackageSize.Text = _package.FormattedPackageSize.ToString();
                
                if (_package.TotalTransferredSize == 0)
                    lblTotalTransferredSize.Text = "n/a";
                else if (_package.TotalTransferredSize > -1)
                    lblTotalTransferredSize.Text = _package.FormattedTotalTransferredSize.ToString();
                
                lblSequenceKey.Text = _package.SequenceKey;
                lblSequenceNumber.Text = _package.SequenceNumber.ToString();
                
                // Both flags are set before Events is first read below.
                IEnumerable packageEvents = null;
                _package.LoadEventState = false;
                _package.OnlyBaseEventTypes = true;

                //Only show push source events for which we have a messages
                if (_package.Direction == Brabefen.Replicator.Interfaces.ReplicationDirection.Outbound)
                {
                    ArrayList filteredEvents = new ArrayList();

                    foreach (Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent packageEvent in _package.Events)
                    {
                        if (packageEvent.Status != Lorvevex.Replicator.EventHandlers.EventStatus.Skipped)
                        {
                            filteredEvents.Add(packageEvent);
                        }
                    }

                    packageEvents = filteredEvents;
                }
                else
                    packageEvents = _package.Events;
                
                btnRestart.Text = ResourceText.GetString("REAPPLY_PACKAGE");
                dgReplicationPackageDetails.DataSource = packageEvents;
                // Headers are set before DataBind so that the rendered grids use the resource
                // texts.
                SetDgReplicationPackageDetailsHeaderText();                
                // Connections with ServerId 0 are not listed.
                dgPackageConnections.DataSource = _package.PackageConnections.Cast<PackageConnection>().Where(packageConnection => packageConnection.ServerId != 0);
                dgPackageHistory.DataSource = _package.PackageHistory;

                // Binds all three grids, which raises the ItemDataBound handlers for each of their
                // rows.
                DataBind();
            }
            else
            {
                // Without a package, no grid is bound and only these two messages are set.
                lblMapName.Text = ResourceText.GetString("NOT_YET_AVAILABLE");
                LabelErrorMessage.Text = ResourceText.GetString("REP_PACKAGE_HAS_NOT_BEEN_PROCESSED");
            }
        }
			
        /// <summary>
        /// 	Required method for Designer support - do not modify
        /// 	the contents of this method with the code editor.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            InitializeComponent();
            base.OnInit(e);
        }
			
        /// <summary>
        /// 	Required method for Designer support - do not modify
        /// 	the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {    
            this.btnRestart.Click += new System.EventHandler(this.btnRestart_Click);
            this.Error += new System.EventHandler(this.Page_Error);
            this.Load += new System.EventHandler(this.Page_Load);
        }

        /// <summary>
        /// The column indexes must match the column order of each grid: the events grid needs 5
        /// columns, connections 4 and history 6.
        /// </summary>
        protected void SetDgReplicationPackageDetailsHeaderText()
        {
            dgReplicationPackageDetails.Columns[0].HeaderText = ResourceText.GetString("ORDER_WITH_HTML");
            dgReplicationPackageDetails.Columns[1].HeaderText = ResourceText.GetString("TYPE_WITH_HTML");
            dgReplicationPackageDetails.Columns[2].HeaderText = ResourceText.GetString("DESCRIPTION_WITH_HTML");
            dgReplicationPackageDetails.Columns[3].HeaderText = ResourceText.GetString("STATUS_WITH_HTML");
            dgReplicationPackageDetails.Columns[4].HeaderText = ResourceText.GetString("STATUS_MSG_WITH_HTML");

            dgPackageConnections.Columns[0].HeaderText = ResourceText.GetString("MNGCONN_CONNECTION");
            dgPackageConnections.Columns[1].HeaderText = ResourceText.GetString("REMOTE_STATUS");
            dgPackageConnections.Columns[2].HeaderText = ResourceText.GetString("STATUS_DATE");
            dgPackageConnections.Columns[3].HeaderText = ResourceText.GetString("AVAILABLE_PARTS");
            
            dgPackageHistory.Columns[0].HeaderText = ResourceText.GetString("HISTORY_EVENT");
            dgPackageHistory.Columns[1].HeaderText = ResourceText.GetString("MNGCONN_CONNECTION");
            dgPackageHistory.Columns[2].HeaderText = ResourceText.GetString("STATUS");
            dgPackageHistory.Columns[3].HeaderText = ResourceText.GetString("HISTORY_EVENT_DETAILS");
            dgPackageHistory.Columns[4].HeaderText = ResourceText.GetString("HISTORY_EVENT_TIME");
            dgPackageHistory.Columns[5].HeaderText = ResourceText.GetString("HISTORY_EVENT_COUNT");
        }

        private void btnRestart_Click(object sender, System.EventArgs e)
        {
            // Only opens the confirmation box. The restart itself happens in Page_Load on the
            // postback that carries the OK answer.
            this.mbConfirm.confirm(ResourceText.GetString("REAPPLY_PKG_WRNG"), MessageBoxes.ConfirmRestart.ToString());
        }

        /// <summary>
        /// For rows whose event has non-empty ErrorDetails, the status label is swapped for a link
        /// that carries the details. Inbound events in Error status also have cell 3 cleared.
        /// </summary>
        protected void dgReplicationPackageDetails_ItemDataBound(Object sender, DataGridItemEventArgs e)
        {
            Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent replicationPackageEvent = (Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent)e.Item.DataItem;

            bool has_error_details = false;

            // Header and footer rows have no data item and are skipped by the null check. Any
            // exception, for example from reading ErrorDetails, leaves has_error_details false.
            try
            {
                if (replicationPackageEvent != null)
                {
                    if (replicationPackageEvent.ErrorDetails.Length > 0)
                        has_error_details = true;
                            if(this._package.Direction == Brabefen.Replicator.Interfaces.ReplicationDirection.Inbound && replicationPackageEvent.Status == Lorvevex.Replicator.EventHandlers.EventStatus.Error)
                        {
                            e.Item.Cells[3].Text = string.Empty;
                        }
                }
            }
            catch { }

            
            if (has_error_details == true)
            {
                // The template in cell 4 must contain lblStatusMessage and btnErrorDetails.
                Label statusMessage = (Label)e.Item.Cells[4].FindControl("lblStatusMessage");
                LinkButton lnkErrorDetails = (LinkButton)e.Item.Cells[4].FindControl("btnErrorDetails");

                statusMessage.Visible = false;
                lnkErrorDetails.Visible = true;

                // The details are HTML-encoded here because
                // dgReplicationPackageDetails_ItemCommand puts them into a label whose only added
                // markup is the <br> line breaks.
                lnkErrorDetails.CommandArgument = this.Server.HtmlEncode(replicationPackageEvent.ErrorDetails);

            }
            
        }
    
        /// <summary>
        /// Any command raised in the events grid shows the command argument of the clicked row as
        /// the error details.
        /// </summary>
        protected void dgReplicationPackageDetails_ItemCommand(Object source, DataGridCommandEventArgs e)
        {
            this.lblErrorDetailsHeader.Visible = true;
            this.lblErrorDetailsHeader.Text = ResourceText.GetString("ADVANCED_ERROR_DETAILS") + ":";

            this.lblErrorDetails.Text = (string)e.CommandArgument;
            // Only exact Environment.NewLine sequences become <br>.
            this.lblErrorDetails.Text = lblErrorDetails.Text.Replace(System.Environment.NewLine, "<br>");
        }

        /// <summary>
        /// Highlights the history row whose SequenceNumber equals that of the package's last
        /// state-change event.
        /// </summary>
        protected void dgPackageHistory_ItemDataBound(Object sender, DataGridItemEventArgs e)
        {
            if (e.Item != null)
            {
                PackageHistoryEvent historyEvent = (PackageHistoryEvent)e.Item.DataItem;

                // Rows without a data item, and packages without a last state-change event, are
                // left unhighlighted.
                if (historyEvent != null && _package.LastStateChangeHistoryEvent != null && historyEvent.SequenceNumber == _package.LastStateChangeHistoryEvent.SequenceNumber)
                    e.Item.BackColor = Color.Azure;
            }
        }

        /// <summary>
        /// Each click flips visibility, and setImageUrl shows a minus icon while the grid is open
        /// and a plus icon while it is closed.
        /// </summary>
        protected void btnEvents_OnClick(Object sender, ImageClickEventArgs e)
        {
            dgReplicationPackageDetails.Visible = !dgReplicationPackageDetails.Visible;
            setImageUrl(dgReplicationPackageDetails.Visible, btnEvents);
        }

        protected void btnPkgConns_OnClick(Object sender, ImageClickEventArgs e)
        {
            dgPackageConnections.Visible = !dgPackageConnections.Visible;
            setImageUrl(dgPackageConnections.Visible, btnPkgConns);
        }

        protected void btnPkgHistory_OnClick(Object sender, ImageClickEventArgs e)
        {
            dgPackageHistory.Visible = !dgPackageHistory.Visible;
            setImageUrl(dgPackageHistory.Visible, btnPkgHistory);
        }

        protected void btnAdvDebug_OnClick(Object sender, ImageClickEventArgs e)
        {
            pnlAdvDetails.Visible = !pnlAdvDetails.Visible;
            setImageUrl(pnlAdvDetails.Visible, btnAdvDebug);

            // The debug panel appears only when Debug parses as true and the advanced panel is
            // open; for example, Debug=yes fails to parse and keeps it hidden.
            bool debug = false;
            try
            {
                debug = bool.Parse(Request["Debug"]);
            }catch{}

            pnlAdvDebug.Visible = (debug && pnlAdvDetails.Visible);
        }
	
        private void setImageUrl(bool imageButtonVisible, ImageButton imgButton)
        {
            if(imageButtonVisible)
                imgButton.ImageUrl = "/_layouts/images/MINUS.gif";
            else
                imgButton.ImageUrl = "/_layouts/images/PLUS.gif";
        }

        /// <summary>
        /// Only data rows are handled. When a connection has no RemotePackageUrl, the first
        /// hyperlink in the row's first cell is styled as plain black text.
        /// </summary>
        protected void dgPackageConnections_ItemDataBound(Object sender, DataGridItemEventArgs e)
        {
            if(e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
            {
                var data = e.Item.DataItem as PackageConnection;
                if(string.IsNullOrEmpty(data.RemotePackageUrl))
                    foreach(Control control in e.Item.Controls[0].Controls)
                        if(control is HyperLink)
                        {
                            (control as HyperLink).Style["Color"] = "#000";
                            (control as HyperLink).Style["Text-Decoration"] = "none";
                            // Stops after the first hyperlink, so any later ones keep their style.
                            break;
                        }
            }
        }
    }
}
