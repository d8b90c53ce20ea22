/*
 * Shows the ErrMessage request value in the label on load and through ErrorMessage, HTML-encoded
 * in both places so it renders as text, not markup.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Lorvevex.Replicator.WebUICommon;

namespace Lorvevex.Replicator.CentralAdmin
{
	public class Error : ReplicatorPage
	{
		protected System.Web.UI.WebControls.Label lblErrorMessage;

        protected override  void Page_Load(object sender, System.EventArgs e)
		{
            this.lblErrorMessage.Text = HttpUtility.HtmlEncode(this.Request["ErrMessage"]);
		}

        protected string ErrorMessage()
        {
            return HttpUtility.HtmlEncode(this.Request["ErrMessage"]);
        }
	}
}
