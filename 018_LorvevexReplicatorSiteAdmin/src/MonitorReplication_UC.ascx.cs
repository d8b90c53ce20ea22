using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Lorvevex.Replicator.SiteAdmin
{
	/// <summary>
	///		Summary description for MonitorReplication_UC.
	/// </summary>
	public partial class MonitorReplication_UC : Lorvevex.Replicator.WebUICommon.ReplicatorUserControl
	{
		protected System.Web.UI.WebControls.LinkButton btnDeleteImage;
		protected System.Web.UI.WebControls.LinkButton btnDelete;

		protected System.Web.UI.WebControls.Repeater rptrServers;
        protected System.Web.UI.HtmlControls.HtmlGenericControl spnServers;

		
		protected override void Page_Load(object sender, System.EventArgs e)
		{
			base.Page_Load (sender, e);

			if(!IsPostBack)
			{
				// Lists only the queue entries for the current site.
				rptrServers.DataSource = this.PublishServer.GetReplicationQueueForAWebSite(this.SPWeb.ID);
				this.DataBind();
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
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
			this.Error += new System.EventHandler(Page_Error);
			this.Unload += new System.EventHandler(this.Page_Unload);
			this.Load += new System.EventHandler(Page_Load);
		}

        /// <summary>
        /// Clears completed packages from this site's queue, then sends the browser back to the
        /// referring page. A refresh of that page then reloads the list and does not repost the
        /// delete.
        /// </summary>
        private void btnDelete_Click(object sender, System.EventArgs e)
        {
            ReplicationQueue queue = this.PublishServer.GetReplicationQueueForAWebSite(this.SPWeb.ID);

            queue.ClearCompletedPackages();

            rptrServers.DataSource = queue;
            this.DataBind();

            Response.Redirect(Request.UrlReferrer.ToString());
        }

		private void MonitorReplication_Error(object sender, System.EventArgs e)
		{
			processError();
		}
	}
}
