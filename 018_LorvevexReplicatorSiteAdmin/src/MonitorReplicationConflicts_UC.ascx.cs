/*
 * Lists every conflicting event waiting on the publish server and lets the user accept or reject
 * each one. getEvents walks the server's conflicts queue and turns each event whose status is
 * Conflict into a ReplicationQueueConflictItem row, which the repeater shows. The first request
 * binds the list. After that, rptrConflicts_ItemCommand reads the queue item ID and event ID back
 * from the clicked row's labels. It accepts or rejects that conflict and then rebuilds and rebinds
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Brabefen.Replicator;
using Brabefen.Connections.SOM;

namespace Lorvevex.Replicator.SiteAdmin
{
	/// <summary>
	///		Summary description for MonitorReplicationConflicts_UC.
	/// </summary>
	public partial class MonitorReplicationConflicts_UC : Lorvevex.Replicator.WebUICommon.ReplicatorUserControl
	{

        /// <summary>
        /// Each row's item template must contain the labels lblID and lblEventID, because
        /// rptrConflicts_ItemCommand parses the GUIDs from their text.
        /// </summary>
        protected System.Web.UI.WebControls.Repeater rptrConflicts;
        protected System.Web.UI.HtmlControls.HtmlGenericControl spnServers;
        /// <summary>
        /// Shows the message of a ReplicatorException raised while accepting, and is cleared at the
        /// start of every command.
        /// </summary>
        protected System.Web.UI.WebControls.Label lblError;

	
		protected override void Page_Load(object sender, System.EventArgs e)
		{
			base.Page_Load (sender, e);
		
            // The list is built only on the first request, and the command handler rebinds it
            // after each action.
            if (!IsPostBack)
            {
                rptrConflicts.DataSource = this.getEvents(this.PublishServer);
                this.DataBind();
            }
		}

        /// <summary>
        /// Produces one row per conflicting event, in queue order and then event order. A queue
        /// item holding two conflicting events gives two rows with the same QueueItemID, and an
        /// empty queue gives an empty array.
        /// </summary>
        private ReplicationQueueConflictItem[] getEvents(PublishServer PublishServer)
        {
            List<ReplicationQueueConflictItem> conflicts = new List<ReplicationQueueConflictItem>();

            foreach (ReplicationQueueItem queueItem in PublishServer.GetConflictsReplicationQueue())
            {
                ReplicationPackage package = queueItem.ReplicationPackage;

                // Packages without conflicts are skipped without their events being read.
                if (package.ContainsConflicts)
                {
                    foreach (Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent packageEvent in package.Events)
                    {
                        if (packageEvent.Status == EventHandlers.EventStatus.Conflict)
                        {
                            ReplicationQueueConflictItem item = new ReplicationQueueConflictItem();
                            item.QueueItemID = queueItem.ID;
                            item.EventID = packageEvent.EventID;
                            item.StatusDate = packageEvent.StatusDate;
                            item.EventTitle = packageEvent.EventTitle;
                            item.EventDescription = packageEvent.EventDescription;
                            item.StatusMessage = packageEvent.StatusMessage;
                            conflicts.Add(item);
                        }
                    }
                }
            }

            return conflicts.ToArray();
        }
			 

		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
            InitializeComponent();
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
						this.rptrConflicts.ItemCommand += new System.Web.UI.WebControls.RepeaterCommandEventHandler(this.rptrConflicts_ItemCommand);
			this.Error += new System.EventHandler(Page_Error);
			this.Unload += new System.EventHandler(this.Page_Unload);
			this.Load += new System.EventHandler(Page_Load);
		}

        private void rptrConflicts_ItemCommand(object source, System.Web.UI.WebControls.RepeaterCommandEventArgs e)
        {
            lblError.Text = "";  //clear errors

            Guid queueItemID = Guid.Empty;
            Guid packageEventID = Guid.Empty;

            Label idLabel = (Label)e.Item.FindControl("lblID");
            Label ceidLabel = (Label)e.Item.FindControl("lblEventID");

            // If either label does not hold a GUID, the Guid constructor throws before any queue
            // lookup.
            packageEventID = new Guid(ceidLabel.Text);
            queueItemID = new Guid(idLabel.Text);

            ReplicationQueueItem queueItem = this.PublishServer.ReplicationQueue.GetQueueItemByID(queueItemID);

            // The action depends on the ID of the LinkButton that raised the command: only
            // "btnAccept" accepts, and any other button rejects.
            if (((LinkButton)e.CommandSource).ID == "btnAccept")
            {
                try
                {
                    // Only ReplicatorException is caught here; its message goes to lblError and
                    // the list is still rebound below.
                    queueItem.AccepctConflict(packageEventID);
                }
                catch (Brabefen.Replicator.ReplicatorException Ex)
                {
                    lblError.Text = Ex.Message;
 
                }
            }
            else  //reject
            {
                queueItem.RejectConflict(packageEventID);
            }

            // The list is rebuilt from the server's conflicts queue so that it shows the state
            // after the action.
            rptrConflicts.DataSource = this.getEvents(PublishServer);
            this.DataBind();

        }

		private void MonitorReplicationConflicts_Error(object sender, System.EventArgs e)
		{
			processError();
		}
	}
}
