using Brabefen.Events.Interfaces;
using Lorvevex.Replicator.ReplicationMaps;
using System;
using System.Collections;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;

namespace Lorvevex.Replicator.SiteAdmin
{
	/// <summary>
	///		Summary description for ReplicationMaps_UC.
	/// </summary>
	public partial class ReplicationMaps_UC : Lorvevex.Replicator.WebUICommon.ReplicatorUserControl
	{
        protected System.Web.UI.WebControls.Repeater rptrServers;
        protected System.Web.UI.HtmlControls.HtmlGenericControl spnServers;
        protected System.Web.UI.WebControls.Button Button1;
		protected System.Web.UI.WebControls.TextBox TextBox1;
		protected System.Web.UI.HtmlControls.HtmlForm tpItem;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected System.Web.UI.WebControls.CheckBox CheckBox1;
		protected Microsoft.SharePoint.WebControls.CssLink CssLink1;
		protected Microsoft.SharePoint.WebControls.Theme Theme1;
		protected System.Web.UI.WebControls.PlaceHolder PerformFullReplcation;

		/// <summary>
		/// The maps are fetched on every request, including postbacks, but are bound to the
		/// repeater only on the first one.
		/// </summary>
		protected override void Page_Load(object sender, System.EventArgs e)
		{
			base.Page_Load (sender, e);

			ICollection<IReplicationMap> svrs = this.PublishServer.Connection.FetchMapsByEntityContainer(this.RepWeb.Entity);
			
			if(!IsPostBack)
			{
				this.rptrServers.DataSource = svrs;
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
			this.Error += new System.EventHandler(Page_Error);
			this.Unload += new System.EventHandler(this.Page_Unload);
			this.Load += new System.EventHandler(Page_Load);
		}

		private void ReplicationObjects_Error(object sender, System.EventArgs e)
		{
			processError();
		}

		/// <summary>
		/// Determines whether deleting a map is allowed.
		/// </summary>
		/// <param name="currentMap">The map in the current row.</param>
		/// <returns>Always true.</returns>
		protected bool allowMapDelete(object currentMap)
		{
			// Called from the row template with the current row's data item. Anything that is not
			// a ReplicationMap makes this cast throw.
			ReplicationMap map = (ReplicationMap)currentMap;

			// Every map is reported as deletable.
			return true;
		}
	}
}
