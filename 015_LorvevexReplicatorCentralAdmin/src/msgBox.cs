/*
 * Server control that emits a one-off JavaScript alert or confirm prompt: alert and confirm build
 * markup into one field and Render writes it out, so only the latest call is shown. confirm also
 * emits the MsgBoxConfirmation and MessageBoxType hidden inputs that the monitor page reads on the
 * next postback.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Lorvevex.Replicator.CentralAdmin
{
	[DefaultProperty("Text")]
	[ToolboxData("<{0}:msgBox runat=server></{0}:msgBox>")]

	public class msgBox : WebControl
	{
		public enum Results
		{
			Cancel,
			OK
		}

		[Bindable(true),
		Category("Appearance"),
		DefaultValue("")]

		public void alert(string msg)
		{
			// Newlines become \n and double quotes become single quotes, so the message fits
			// inside the double-quoted JavaScript literal.
			string a =  msg.Replace("\n","\\n");
			a = a.Replace("\"","'");
			StringBuilder sb = new StringBuilder();
			sb.Append("<script language='javascript'>");
			sb.Append("alert( \"" + a + "\" );" );
			sb.Append("</script>");
			content=sb.ToString();
		}

		private string content;

		public void confirm(string msg, string hiddenfield_name )
		{
			string a = msg.Replace("\n","\\n");
			a = a.Replace("\"","'");
			StringBuilder sb = new StringBuilder();
			sb.Append("<INPUT type=hidden value='0' name='MsgBoxConfirmation'>");
			sb.Append("<INPUT type=hidden value='" + hiddenfield_name + "' name='MessageBoxType'>");
			sb.Append("<script language='javascript'>");
			sb.Append(" if(confirm( \"" + a + "\" ))");
			sb.Append(" { ");
			// OK stores the Results name and submits the first form; Cancel stores its name
			// without submitting.
			sb.Append("document.forms[0].MsgBoxConfirmation.value='" + Results.OK + "';document.forms[0].submit(); }" ); 
			sb.Append(" else { ");
			sb.Append("document.forms[0].MsgBoxConfirmation.value='" +  Results.Cancel +  "'; }" ); 
			sb.Append("</script>");
			content=sb.ToString();
		}

		
		protected override void Render(HtmlTextWriter output)
		{
			output.Write(content);

		}
	}
}
