/*
 * Lists the replication events that are in conflict across every publish server and lets an
 * administrator accept or reject each one. On the first GET while the Conflicts tab is active,
 * Page_Load localizes the grid headers, flattens every server's conflict queue into
 * ReplicationQueueConflictItem rows through getEvents, binds them, and shows either the grid or
 * the no-conflicts placeholder. When a row's button is clicked, dgConflicts_ItemCommand reads the
 * server URL, queue item ID and event ID back out of row cells 0, 4 and 5. It then finds the queue
 * item and applies the decision, so the cell positions must match the column order in the markup.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Lorvevex.Replicator.WebUICommon;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.EventHandlers;
using System.Web.UI.HtmlControls;
using Brabefen.Diagnostics;

namespace Lorvevex.Replicator.CentralAdmin
{
    public class MonitorReplicator_Conflicts_UC : ReplicatorUserControl
    {
        public MonitorReplicator_Conflicts_UC()
            : base()
        { }
        #region <Protected Members>

        protected HtmlAnchor LinkAddServer;
        protected Label lblError;
        protected Label LabelMessage;
        protected DataGrid dgConflicts;
        protected PlaceHolder PlaceHolderNoConflicts;
        protected Label lblConflictsNoRows;

        #endregion

        #region CODE - EVENT HANDLERS
        protected override void Page_Load(object sender, EventArgs e)
        {
            // Everything here, base Page_Load included, runs only when LoadTabData returns true
            // for the Conflicts tab.
            if (MonitorReplicator.LoadTabData(MonitorReplicator.SelectedTabs.Conflicts))
            {
                base.Page_Load(sender, e);

                // The grid is filled only on the first GET, not on postbacks, so the row cells
                // that dgConflicts_ItemCommand reads come from the rendered rows and are not
                // rebuilt here.
                if (!IsPostBack)
                {
                    ReplicatorTelemetry.MonitorReplicator_Conflicts();

                    // Build resources 
                    configureResources();

                    ReplicationQueueConflictItem[] eventList = getEvents();

                    dgConflicts.DataSource = eventList;
                    // Binding the whole control binds dgConflicts and raises
                    // dgConflicts_OnItemDataBound once for each row.
                    this.DataBind();

                    // A zero-length array from getEvents swaps the grid for the no-conflicts
                    // placeholder.
                    if (eventList.Length == 0)
                    {
                        PlaceHolderNoConflicts.Visible = true;
                        dgConflicts.Visible = false;
                    }
                    else
                    {
                        PlaceHolderNoConflicts.Visible = false;
                        dgConflicts.Visible = true;
                    }
                }
            }
        }
        #endregion

        #region Web Form Designer generated code

        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Error += new System.EventHandler(this.Page_Error);
            this.Unload += new System.EventHandler(this.Page_Unload);
            this.Load += new System.EventHandler(this.Page_Load);
        }
        #endregion
                
        #region Methods (private members and properties)
        
        /// <summary>
        /// This function configures the resource displayed based on current language setting on the UI
        /// </summary>
        private void configureResources()
        {
            
            // Column indexes are tied to the grid's column order; columns 4 and 5 get no header
            // because they carry the queue item and event IDs that dgConflicts_ItemCommand reads
            // back.
            dgConflicts.Columns[0].HeaderText = GetString("CONFLICT_PAGE_SITE_HDR");
            dgConflicts.Columns[1].HeaderText = GetString("CONFLICT_PAGE_ITEM_DETAILS_HDR");
            dgConflicts.Columns[2].HeaderText = GetString("CONFLICT_PAGE_DESCRIPTION_HDR");
            dgConflicts.Columns[3].HeaderText = GetString("CONFLICT_PAGE_CONFLICT_DATE_HDR");
            dgConflicts.Columns[6].HeaderText = GetString("CONFLICT_PAGE_CONFLICT_ACCEPT_HDR");
            dgConflicts.Columns[7].HeaderText = GetString("CONFLICT_PAGE_CONFLICT_REJECT_HDR");

            lblConflictsNoRows.Text = GetString("REPLICATOR_STATUS_CONFLICTS_NO_ROWS");
        }

        /// <summary>
        /// Walks from publish server to conflict queue item to package to event and emits one row
        /// per event whose status is Conflict. Packages whose ContainsConflicts is false are
        /// skipped without reading their events. For example, a queue item whose package has three
        /// events, two of them in conflict, gives two rows that share one QueueItemID.
        /// </summary>
        private ReplicationQueueConflictItem[] getEvents()
        {
            List<ReplicationQueueConflictItem> lResults = new List<ReplicationQueueConflictItem>();

            foreach (PublishServer p in this.Replicator.PublishServers)
            {
                foreach (ReplicationQueueItem qi in p.GetConflictsReplicationQueue())
                {
                    Lorvevex.Replicator.ReplicationPackage rp = qi.ReplicationPackage;
                    if (rp.ContainsConflicts)
                    {
                        foreach (ReplicationPackageEvent ev in rp.Events)
                        {
                            if (ev.Status == EventStatus.Conflict)
                            {
                                ReplicationQueueConflictItem queueItemConflict;
                                queueItemConflict = new ReplicationQueueConflictItem();

                                queueItemConflict.QueueItemID = qi.ID;
                                queueItemConflict.EventID = ev.EventID;
                                queueItemConflict.StatusDate = ev.StatusDate;
                                queueItemConflict.EventTitle = ev.EventTitle;
                                queueItemConflict.EventDescription = ev.EventDescription;
                                queueItemConflict.StatusMessage = ev.StatusMessage;
                                // The URL comes from the event's own PublishServer;
                                // dgConflicts_ItemCommand later uses it from cell 0 to find the
                                // server again.
                                queueItemConflict.Url = ev.PublishServer.Url;

                                lResults.Add(queueItemConflict);

                            }
                        }
                    }
                }
            }
            // Copies the list into an array of exactly the found length, which is zero when there
            // are no conflicts.
            ReplicationQueueConflictItem[] results = new ReplicationQueueConflictItem[lResults.Count];
            lResults.CopyTo(results);

            return results;
        }

        protected void dgConflicts_OnItemDataBound(object sender, DataGridItemEventArgs e)
        {
            // Every row type except header and footer reaches FindControl, including any rows
            // without the buttons, so the null checks below let those rows pass unchanged.
            if (e.Item.ItemType != ListItemType.Header && e.Item.ItemType != ListItemType.Footer)
            {
                ImageButton imgAcceptConflict = (ImageButton)e.Item.FindControl("imgAcceptConflict");
                ImageButton imgRejectConflict = (ImageButton)e.Item.FindControl("imgRejectConflict");
                if (imgAcceptConflict != null)
                {
                    imgAcceptConflict.ToolTip = ResourceText.GetString("CONFLICT_PAGE_TOOLTIP_ACCEPT");
                }

                if (imgRejectConflict != null)
                {
                    imgRejectConflict.ToolTip = ResourceText.GetString("CONFLICT_PAGE_TOOLTIP_REJECT");
                }
            }
        }

        protected void dgConflicts_ItemCommand(object source, DataGridCommandEventArgs e)
        {
            // Clears the message from an earlier failed accept, so only the current command's
            // error can show.
            lblError.Text = string.Empty;
            Guid queueItemID = Guid.Empty;
            Guid eventId = Guid.Empty;
            string queueItemIDString = e.Item.Cells[4].Text;
            string eventIDString = e.Item.Cells[5].Text;
            // The Guid constructor throws FormatException if either cell does not hold Guid text.
            eventId = new Guid(eventIDString);
            queueItemID = new Guid(queueItemIDString);

            // Resolves the server from the URL in cell 0, then the queue item by ID within that
            // server's replication queue.
            Lorvevex.Replicator.ReplicationQueueItem queueItem = Replicator.PublishServers.GetPublishServerByURL(e.Item.Cells[0].Text).ReplicationQueue.GetQueueItemByID(queueItemID);

            // Any command name other than "Accept" is handled as a rejection.
            if (((ImageButton)e.CommandSource).CommandName == "Accept")
            {
                try
                {
                    queueItem.AccepctConflict(eventId);
                }
                catch (Brabefen.Replicator.ReplicatorException ex)
                {
                    lblError.Text = ex.Message;
                    return;
                }
            }
            else
            {
                queueItem.RejectConflict(eventId);
            }
            // Returns to the referring page so the list is rebuilt on a fresh GET. An accept
            // failure returns before this point, so its lblError text is shown.
            Response.Redirect(Request.UrlReferrer.ToString());
        }
        #endregion
    }
}
