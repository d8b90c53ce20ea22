/*
 * Code-behind for a Central Administration page that shows a replication package's details through
 * a user control and labels its tab button with a localized string. Initialization attaches the
 * load handler, and loading runs the shared replicator page logic before that label is set.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Services;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebPartPages;


using Brabefen;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Brabefen.Entities;
using Brabefen.Licensing;
using Brabefen.Replicator;


using Lorvevex.Replicator;
using Lorvevex.Replicator.CentralAdmin;
using Lorvevex.Replicator.SiteAdmin;
using Lorvevex.Replicator.Features;


namespace Lorvevex.Replicator.CentralAdmin
{
    public class ReplicationPackageDetails : Lorvevex.Replicator.WebUICommon.ReplicatorPage
    {
        protected System.Web.UI.HtmlControls.HtmlTable Table1;
        protected System.Web.UI.WebControls.LinkButton btnPackageDetails;
        protected ReplicationPackageDetails_UC ReplicationPackageDetails_UC1;

        #region Web Form Designer generated code
        /// <summary>
        /// Base initialization runs first, then InitializeComponent attaches Page_Load to the Load
        /// event.
        /// </summary>
        override protected void OnInit(EventArgs e)
        {
            base.OnInit(e);
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
        }
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
        }
        #endregion

        /// <summary>
        /// Base page loading runs before the tab text is set. Any exception from the lookup or the
        /// assignment is swallowed, so a failed lookup leaves the button with whatever text its
        /// markup gives it, and the page still renders.
        /// </summary>
        protected override void Page_Load(object sender, EventArgs e)
        {
            base.Page_Load(sender, e);

            try
            {
                btnPackageDetails.Text = GetString("PACKAGE_DETAILS_TAB");
            }
            catch { }            
        }
    }
}
