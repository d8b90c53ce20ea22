using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Lorvevex.Replicator.WebUICommon;

namespace Lorvevex.Replicator.CentralAdmin
{
    /// <summary>
    /// Base for the admin pages that list items in a grid with a check box in each row
    /// ("chkSelected") and tool bar buttons that act on the checked rows.
    /// </summary>
    public class ReplicatorGridPage : ReplicatorPage
    {
        private const string CHKSELECTED = "chkSelected";

        /// <summary>
        /// Tells whether at least one row of the grid has its check box checked.
        /// </summary>
        protected bool checkForSelectedRows(GridView Grid)
        {
            foreach (GridViewRow row in Grid.Rows)
            {
                CheckBox chkSelected = row.FindControl(CHKSELECTED) as CheckBox;
                if (chkSelected != null && chkSelected.Checked)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Shows or hides the tool bar buttons that act on the grid's rows.
        /// </summary>
        protected void setVisibleToolBarButtons(bool Visible, params ToolBarButton[] Buttons)
        {
            foreach (ToolBarButton button in Buttons)
                button.Visible = Visible;
        }
    }
}
