using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Lorvevex.Replicator.SiteAdmin
{
	/// <summary>
	///		Rules control hosted by the ReplicationRules page.
	/// </summary>
	public partial class ReplicationRules_UC : Lorvevex.Replicator.WebUICommon.ReplicatorUserControl
	{
	}
}
