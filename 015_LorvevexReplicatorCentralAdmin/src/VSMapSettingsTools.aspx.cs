/*
 * Code-behind for a map-settings tools page. It passes the selector's current publish server to
 * both its base map page and its settings user control, then labels its input section with
 * localized web-application text.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Services;
using System.Text;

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

using Lorvevex.Replicator.CentralAdmin;

namespace Lorvevex.Replicator.CentralAdmin
{
	public class VSMapSettingsTools : Lorvevex.Replicator.WebUICommon.MapPage
    {
        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSection1;
        protected VSMapSettingsTools_UC VSMapSettingsTools_UC1;

        protected override void Page_Load(object sender, EventArgs e)
        {
            base.Page_Load(sender, e);

			// The base page and the user control get the same item, the base first. With no
			// selection neither is set, but the section labels below are still applied.
			if (Selector.CurrentItem != null)
			{
				base.SetPublishServer(Selector.CurrentItem);
				VSMapSettingsTools_UC1.SetPublishServer(Selector.CurrentItem);
			}

			InputFormSection1.Title = base.GetString("WEB_APP");
			InputFormSection1.Description = base.GetString("SELECT_THE_SOURCE_WEB_APP");          
        }

        /// <summary>
        /// Repeats the load-time pairing for a new selection. It leaves the section labels alone,
        /// since they were set on load.
        /// </summary>
        public override void OnContextChange(object sender, EventArgs e)
        {
            if (this.Selector.CurrentItem != null)
            {
                base.SetPublishServer(Selector.CurrentItem);
                this.VSMapSettingsTools_UC1.SetPublishServer(this.Selector.CurrentItem);
            }
        }
	}
}
