/*
 * Code-behind for a form that chooses which lists of a web replication map are replicated. A
 * repeater shows one chkSelected checkbox per list, and a replicate-all checkbox overrides those
 * choices. While replicate-all is on, the list panel is hidden and every row is checked and
 * disabled. While it is off, the panel shows and the rows can be edited. The same toggle runs on
 * first load in loadPage and on each change of the checkbox, and Save only redirects to the page's
 * post destination URL.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Lorvevex.Replicator;
using Lorvevex.Replicator.ReplicationMaps;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Lorvevex.Replicator.CommonWebUI
{
	public class ConfigureMapLists : Lorvevex.Replicator.WebUICommon.MapPage
	{
        /// <summary>
        /// Typed copy of the inherited map, filled on the first read of Map.
        /// </summary>
        private WebReplicationMap _webMap;

        public enum ListEvents
        {
            ListAdd = 100
        }

        protected Microsoft.SharePoint.WebControls.ToolBar Toolbar;
        protected Microsoft.SharePoint.WebControls.ToolBarButton btnSave;
        protected System.Web.UI.WebControls.Panel pnlLists;
        protected System.Web.UI.WebControls.LinkButton btnSelectAll;
        protected System.Web.UI.WebControls.LinkButton btnDeSelectAll;
        protected System.Web.UI.WebControls.CheckBox chkReplicateAllLists;
        protected System.Web.UI.WebControls.Repeater rptrLists;

        protected override void loadPage()
        {
            base.loadPage();
            // The replicate-all checkbox is enabled only once a map resolves; with no map it keeps
            // whatever Enabled state the markup gave it.
            if (this.Map != null)
            {
                this.chkReplicateAllLists.Enabled = true;
            }

            // Only on the first request; on postbacks chkReplicateAllLists_CheckedChanged applies
            // the same toggle.
            if (!this.IsPostBack)
            {
                //If replicate all list checkbox is checked ensure lists panel is not visible
                //and check all list checkboxes in background and disable all
                if (this.chkReplicateAllLists.Checked == true)
                {
                    this.pnlLists.Visible = false;
                    this.enableAllListCheckBoxes(false);
                    this.selectAllListCheckBoxes(true);
                }
                else
                {
                    this.pnlLists.Visible = true;
                    this.enableAllListCheckBoxes(true);
                }
            }
        }

        protected Lorvevex.Replicator.ReplicationMaps.WebReplicationMap Map
        {
            get
            {
                if (_webMap == null)
                {
                    // The cast throws InvalidCastException if the base map is another
                    // ReplicationMap type; a null base map stays null and is read again on the
                    // next access.
                    _webMap = (Lorvevex.Replicator.ReplicationMaps.WebReplicationMap)base.Map;
                }
                return _webMap;
            }
        }

        protected void btnSave_Click(object sender, EventArgs e)
        {
            SPUtility.Redirect(this.PostDestinationUrl, SPRedirectFlags.Static, this.Context);
        }

        protected void btnSelectAll_Click(object sender, EventArgs e)
        {
            this.selectAllListCheckBoxes(true);
        }

        protected void btnDeSelectAll_Click(object sender, EventArgs e)
        {
            this.selectAllListCheckBoxes(false);
            // Deselecting also clears replicate-all, because that mode keeps every row checked;
            // select-all leaves replicate-all unchanged.
            this.chkReplicateAllLists.Checked = false;
        }

        protected void chkReplicateAllLists_CheckedChanged(object sender, EventArgs e)
        {
            if (this.chkReplicateAllLists.Checked)
            {
                this.pnlLists.Visible = false;
                this.enableAllListCheckBoxes(false);
                this.selectAllListCheckBoxes(true);
            }
            else
            {
                this.pnlLists.Visible = true;
                this.enableAllListCheckBoxes(true);
            }
        }

        private void selectAllListCheckBoxes(bool isChecked)
        {
            foreach (RepeaterItem item in this.rptrLists.Items)
            {
                // Each repeater item must contain a CheckBox with ID chkSelected; a missing one
                // yields null and the assignment below throws.
                CheckBox chkSelected = (CheckBox)item.FindControl("chkSelected");
                
                chkSelected.Checked = isChecked;
            }
        }

        private void enableAllListCheckBoxes(bool enabled)
        {
            foreach (RepeaterItem item in this.rptrLists.Items)
            {
                CheckBox chkSelected = (CheckBox)item.FindControl("chkSelected");
                
                chkSelected.Enabled = enabled;
            }
        }
	}
}
