/*
 * Map page holding one rules user control; its load handler is empty, so the page adds nothing
 * beyond its base class and that control.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Brabefen.Entities;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.WebUICommon;

namespace Lorvevex.Replicator.SiteAdmin
{
    public class ReplicationRules : MapPage
    {
        protected ReplicationRules_UC ReplicationRules_UC;

        protected void ReplicationRules_UC_Load(object sender, EventArgs e)
        { }
    }
}
