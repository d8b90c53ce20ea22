/*
 * Code-behind for a status page that issues a redirect to the monitoring page's Summary section.
 * It also points a summary user control at the publish server chosen in the page's selector, both
 * on load and when the selection changes.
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
using Microsoft.SharePoint.Services;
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

namespace Lorvevex.Replicator.CentralAdmin
{
	public class Status : Lorvevex.Replicator.WebUICommon.ReplicatorPage
    {
        protected Microsoft.SharePoint.WebControls.ToolBar ToolBar;
        protected MonitorReplicator_Summary_UC Status_UC1;

        /// <summary>
        /// Passes false for both base constructor arguments.
        /// </summary>
        public Status() : base(false, false) { }

		protected override void Page_Load(object sender, EventArgs e)
		{            
            //redirect to new status page
            SPUtility.Redirect("/_admin/Lorvevex/Replicator/MonitorReplicator.aspx?Section=Summary", SPRedirectFlags.DoNotEncodeUrl, Context);

            // Base loading and the control update share one guard. Any failure in either is
            // replaced by a ReplicatorException that carries only a fixed message, so the details
            // of the original exception are not passed on.
            try
            {
                base.Page_Load(sender, e);
                if (Selector.CurrentItem != null)
                {
                    Status_UC1.SetPublishServer(Selector.CurrentItem);
                }
            }
            catch
            {
                throw new Brabefen.Replicator.ReplicatorException("Status unavailable");
            }
		}

        /// <summary>
        /// Does the same step as load, without the exception wrapping. Nothing happens when no item
        /// is selected.
        /// </summary>
        public override void OnContextChange(object sender, EventArgs e)
        {
            if (Selector.CurrentItem != null)
            {
                Status_UC1.SetPublishServer(Selector.CurrentItem);
            }
        }
	}
}
