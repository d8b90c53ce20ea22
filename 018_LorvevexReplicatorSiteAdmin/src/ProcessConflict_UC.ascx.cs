using System;
using System.ComponentModel;
using System.Web; 
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.SiteAdmin
{
	/// <summary>
	///		Summary description for ProcessConflict_UC.
	/// </summary>
	public partial class ProcessConflict_UC : Lorvevex.Replicator.WebUICommon.ReplicatorUserControl
	{
        /// <summary>
        /// Invalid is the value kept when Action is missing or cannot be parsed. Accept and Reject
        /// take 0 and 1, and Enum.Parse also accepts that numeric text.
        /// </summary>
        private enum ProcessingAction
        {
            Invalid = -1,
            Accept,
            Reject
        }
		

		protected override void Page_Load(object sender, System.EventArgs e)
		{
			base.Page_Load (sender, e);
		
            Guid queueItemID = Guid.Empty;
            Guid eventID = Guid.Empty;

            // A missing or malformed ID leaves Guid.Empty, which the check below treats as missing
            // input.
            try
            {
                queueItemID = new Guid(Request["ID"]);
                eventID = new Guid(Request["EventID"]);
            }
            catch{}

            ProcessingAction action = ProcessingAction.Invalid;

            try
            {
                action = (ProcessingAction)Enum.Parse(typeof(ProcessingAction), Request["Action"]);
            }
            catch{}

            // All three query values must be present and valid. Otherwise the request is sent back
            // to the site home page.
            if((queueItemID == Guid.Empty) || (eventID == Guid.Empty) || (action == ProcessingAction.Invalid))
            {
                Response.Redirect(this.SPWeb.Url);
            }

            new Lorvevex.Replicator.Replicator();

            // The item is looked up only among inbound queue items.
            ReplicationQueueItem queueItem = this.PublishServer.ReplicationQueue.GetInBoundReplicationQueueItemByID(queueItemID);

            // An Action value that parses to neither Accept nor Reject matches no case, and
            // nothing is done.
            switch (action)
            {
                case ProcessingAction.Accept:
                    queueItem.AccepctConflict(eventID);
                    break;
                case ProcessingAction.Reject:
                    queueItem.RejectConflict(eventID);
                    break;
            }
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
			this.Unload += new System.EventHandler(this.Page_Unload);
			this.Error += new System.EventHandler(Page_Error);
			this.Load += new System.EventHandler(Page_Load);
		}

		private void ProcessConflict_Error(object sender, System.EventArgs e)
		{
			processError();
		}
	}
}
