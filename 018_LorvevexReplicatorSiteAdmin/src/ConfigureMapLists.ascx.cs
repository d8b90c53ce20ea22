/*
 * Shows a replication map's lists in a repeater, each row with a chkSelected box, under a
 * replicate-all-lists option. Checking that option hides the list panel and checks and disables
 * every row; clearing it shows the panel and enables the rows again. Save only redirects to the
 * post destination.
 */
using System;
using System.Resources;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web;

using Lorvevex.Replicator.WebUICommon;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Events;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.Features;


namespace Lorvevex.Replicator.SiteAdmin
{
	public class ConfigureMapLists : MapPage
    {
        #region Public Enumerations
        public enum ListEvents
        {
            ListAdd = 100			
        }
        #endregion

        #region Designer Variables

        protected Microsoft.SharePoint.WebControls.ToolBar Toolbar;
        protected Microsoft.SharePoint.WebControls.ToolBarButton btnSave;
        protected System.Web.UI.WebControls.Panel pnlLists;
        protected System.Web.UI.WebControls.LinkButton btnSelectAll;
        protected System.Web.UI.WebControls.LinkButton btnDeSelectAll;
        protected System.Web.UI.WebControls.CheckBox chkReplicateAllLists;
        protected System.Web.UI.WebControls.Label lblMapName;
        protected System.Web.UI.WebControls.Repeater rptrLists;
        
        #endregion

        #region Methods

        #region private Methods

        /// <summary>
        /// Map may be null, so the replicate-all box is enabled and the name label is set only when
        /// a map exists.
        /// </summary>
        protected override void loadPage()
        {
            base.loadPage();

            if (Map != null)
            {
                chkReplicateAllLists.Enabled = true;
            }
            
            if (Map != null)
            {
                lblMapName.Text = "Map Name: " + Map.Name;
            }

            if (!IsPostBack)
            {
                // DataBind on the page binds all its data-bound children, including rptrLists. It
                // runs only on the first request, so postbacks keep the user's checks.
                loadLists();
                
                // Applies the same state as chkReplicateAllLists_CheckedChanged.
                if (chkReplicateAllLists.Checked)
                {
                    pnlLists.Visible = false;
                    enableAllListCheckBoxes(false);
                    selectAllListCheckBoxes(true);
                }
                else
                {
                    pnlLists.Visible = true;
                    enableAllListCheckBoxes(true);
                }
            }
        }

        protected void loadLists()
        {
            this.DataBind();
        }

        #region private Click eventTypes

        protected void btnSave_Click(object sender, EventArgs e)
        {
            SPUtility.Redirect(this.PostDestinationUrl, SPRedirectFlags.UseSource, this.Context);
        }

        protected void btnSelectAll_Click(object sender, EventArgs e)
        {
            selectAllListCheckBoxes(true);
        }

        protected void btnDeSelectAll_Click(object sender, EventArgs e)
        {
            // Also clears replicate-all, so that box no longer claims every list once all lists
            // are deselected.
            selectAllListCheckBoxes(false);
            chkReplicateAllLists.Checked = false;
        }

        protected void chkReplicateAllLists_CheckedChanged(object sender, EventArgs e)
        {
            if (chkReplicateAllLists.Checked)
            {
                pnlLists.Visible = false;
                enableAllListCheckBoxes(false);
                selectAllListCheckBoxes(true);
            }
            else
            {
                pnlLists.Visible = true;
                enableAllListCheckBoxes(true);
            }
        }

        #endregion

        /// <summary>
        /// Items holds only item and alternating-item rows. Each must contain a chkSelected
        /// checkbox, or the cast yields null and the assignment throws.
        /// </summary>
        private void selectAllListCheckBoxes(bool isChecked)
        {
            foreach(RepeaterItem rpiItem in rptrLists.Items)
            {
                CheckBox chkSelectedCheckBox = (CheckBox)rpiItem.FindControl("chkSelected");
                chkSelectedCheckBox.Checked = isChecked;
            }
        }

        /// <summary>
        /// Same walk as selectAllListCheckBoxes, but sets Enabled instead of Checked.
        /// </summary>
        private void enableAllListCheckBoxes(bool enabled)
        {
            foreach(RepeaterItem rpiItem in rptrLists.Items)
            {
                CheckBox chkSelectedCheckBox = (CheckBox)rpiItem.FindControl("chkSelected");
                chkSelectedCheckBox.Enabled = enabled;
            }           
        }
        #endregion
        #endregion
	}
}
