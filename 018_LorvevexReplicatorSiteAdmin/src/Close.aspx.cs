/*
 * Code-behind for the Close page: it declares the page's head and form controls and does nothing
 * when the page loads.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Lorvevex.Replicator;

namespace Lorvevex.Replicator.SiteAdmin
{
    public class Close : System.Web.UI.Page
    {
        protected HtmlHead Head1;
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
