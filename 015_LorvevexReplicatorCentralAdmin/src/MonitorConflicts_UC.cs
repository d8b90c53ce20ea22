/*
 * Lists conflict events from the publish server's conflicts queue and lets the admin accept or
 * reject each one. getEvents flattens queue items into ReplicationQueueConflictItem rows, one per
 * event with Conflict status. Those rows are bound to the repeater on the first load and on
 * Refresh. Each repeater item carries its queue-item id and event id in labels. ItemCommand reads
 * them, applies the accept or reject, and then redirects to the referring page so the list
 * reloads. When an accept fails, the message is shown and the list is rebound instead.
 */
namespace Lorvevex.Replicator.CentralAdmin
{
    using System;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls.WebParts;
    using Brabefen;
	using Brabefen.Replicator;
    using Lorvevex.Replicator.WebUICommon;
	using SharePoint = Microsoft.SharePoint;
	using MSWeb = Microsoft.SharePoint.WebControls;
	using STSAdm = Microsoft.SharePoint.Deployment;
	using Microsoft.SharePoint.Administration;


    public class MonitorConflicts_UC : ReplicatorUserControl
	{
		protected System.Web.UI.HtmlControls.HtmlAnchor LinkAddServer;
		protected System.Web.UI.WebControls.DataGrid DataGrid1;
        protected System.Web.UI.WebControls.Repeater rptrConflicts;
        protected Label lblError;
        protected Label LabelMessage;
        protected System.Web.UI.WebControls.ValidationSummary ValSummary;
        protected System.Web.UI.WebControls.DataGrid DgContentDatabases;
		protected System.Web.UI.WebControls.CustomValidator CustomValidator1;
        protected Button btnRefresh;

		public MonitorConflicts_UC() : base(WebType.CentralAdmin) { }

		#region Page Functions
		/// <summary>
		/// The conflict list is read and bound on the first load; postbacks keep the rendered items. DataBind on
		/// the control binds all its child controls.
		/// </summary>
		protected override void Page_Load(object sender, System.EventArgs e)
		{			
            base.Page_Load(sender, e);
            if (!this.Page.IsPostBack)
            {
                this.rptrConflicts.DataSource = this.getEvents(base.PublishServer);
                this.DataBind();
            }
		}

        /// <summary>
        /// Re-reads the queue so conflicts resolved elsewhere drop out of the list.
        /// </summary>
        private void btnRefresh_Click(object sender, System.EventArgs e)
        {
            this.rptrConflicts.DataSource = this.getEvents(base.PublishServer);
            this.DataBind();
        }

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			// Handlers, including ItemCommand on the repeater, are wired before base.OnInit runs.
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
            this.rptrConflicts.ItemCommand += new RepeaterCommandEventHandler(rptrConflicts_ItemCommand);
			this.Unload += new System.EventHandler(this.Page_Unload);
			this.Load += new System.EventHandler(this.Page_Load);
			this.Error += new System.EventHandler(this.Page_Error);
            this.btnRefresh.Click += new EventHandler(btnRefresh_Click);
		}
		#endregion
		#endregion

        /// <summary>
        /// Only packages flagged ContainsConflicts are scanned, and within them only events with
        /// Conflict status. A package with three conflict events yields three items sharing one
        /// QueueItemID, and an empty queue yields an empty array.
        /// </summary>
        private ReplicationQueueConflictItem[] getEvents(PublishServer PublishServer)
        {
            List<ReplicationQueueConflictItem> evnts = new List<ReplicationQueueConflictItem>();
            foreach (ReplicationQueueItem queueItem in PublishServer.GetConflictsReplicationQueue())
            {
                ReplicationPackage package = queueItem.ReplicationPackage;
                if (package.ContainsConflicts)
                {
                    foreach (Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent e in package.Events)
                    {
                        if (e.Status == Lorvevex.Replicator.EventHandlers.EventStatus.Conflict)
                        {
                            ReplicationQueueConflictItem item = new ReplicationQueueConflictItem();
                            item.QueueItemID = queueItem.ID;
                            item.EventID = e.EventID;
                            item.StatusDate = e.StatusDate;
                            item.EventTitle = e.EventTitle;
                            item.EventDescription = e.EventDescription;
                            item.StatusMessage = e.StatusMessage;
                            evnts.Add(item);
                        }
                    }
                }
            }
            // The list is copied into an array of exactly its length.
            ReplicationQueueConflictItem[] p = new ReplicationQueueConflictItem[evnts.Count];
            evnts.CopyTo(p);
            return p;
        }

        private void rptrConflicts_ItemCommand(Object source, RepeaterCommandEventArgs e)
        {
            lblError.Text = string.Empty;
            Guid autGUID = new Guid();
            Guid evntId = new Guid();

            // The item template's lblID and lblEventID labels must hold GUID text, or the Guid
            // constructors below throw FormatException.
            Label lblID = (Label)e.Item.FindControl("lblID");
            Label lblEvntId = (Label)e.Item.FindControl("lblEventID");
            evntId = new Guid(lblEvntId.Text);
            autGUID = new Guid(lblID.Text);
            ReplicationQueueItem queueItemt = this.PublishServer.ReplicationQueue.GetQueueItemByID(autGUID);

            // The action is told apart by the LinkButton's ID: "btnAccept" accepts, and any other
            // ID rejects.
            if (((LinkButton)(e.CommandSource)).ID == "btnAccept")
            {
                try
                {
                    queueItemt.AccepctConflict(evntId);
                }
                catch (ReplicatorException exp)
                {
                    // On a failed accept the message is shown and the list rebound, and return
                    // skips the redirect so the message stays visible.
                    lblError.Text = exp.Message;
                    this.rptrConflicts.DataSource = this.getEvents(base.PublishServer);
                    this.DataBind();
                    return;
                }
            }
            else
            {
                // Exceptions from rejecting are not caught here.
                queueItemt.RejectConflict(evntId);
            }
            
            // Redirecting to the referring URL reloads the page as a fresh request, so the
            // repeater re-reads the queue; UrlReferrer is null when the request has no Referer
            // header.
            Response.Redirect(Request.UrlReferrer.ToString());
        }

	}
}
