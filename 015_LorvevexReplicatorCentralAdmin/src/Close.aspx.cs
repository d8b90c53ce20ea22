/*
 * Page with one form and an empty load handler, so loading it runs no code of its own beyond what
 * the base page does.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Lorvevex.Replicator.CentralAdmin
{
    /// <summary>
    /// Summary description for Close.
    /// </summary>
    public class Close : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        
        protected void Page_Load(object sender, System.EventArgs e)
        {
        }
    }
}
