using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Lorvevex.Replicator.CentralAdmin;

namespace Lorvevex.Replicator.SiteAdmin
{
	/// <summary>
	///		Report control hosted by the ReplicationReport page.
	/// </summary>
	public partial class ReplicationReport_UC : Lorvevex.Replicator.WebUICommon.ReplicatorUserControl
	{
		protected msgBox mbConfirm;

		/// <summary>
		///		Lets the hosting page supply its confirmation box in place of the declared mbConfirm.
		/// </summary>
		public void SetMsgBox(msgBox confirmBox)
		{
			this.mbConfirm = confirmBox;
		}
	}
}
