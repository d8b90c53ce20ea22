/*
 * Map page that, when its report user control loads, passes the page's mbConfirm message box to
 * that control through SetMsgBox.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.WebUICommon;
using Lorvevex.Replicator.CentralAdmin;

namespace Lorvevex.Replicator.SiteAdmin
{
    public class ReplicationReport : MapPage
    {
        protected ReplicationReport_UC ReplicationReport_UC1;
        protected msgBox mbConfirm;

        protected void ReplicationReport_UC1_Load(object sender, EventArgs e)
        {
            ReplicationReport_UC1.SetMsgBox(mbConfirm);
        }
    }
}
