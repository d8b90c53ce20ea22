// Stands in for Microsoft.SharePoint.SPContext and Microsoft.SharePoint.WebControls.SPControl: the site and web that the current web request names, opened on the in-memory farm for the request's user.
using System;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>The site, web, list and item of the current request (null outside one).</summary>
    public class SPContext
    {
        private const string Key = "SPStub.SPContext";

        private SPContext(SPSite site, SPWeb web) { Site = site; Web = web; }

        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null) return null;
                SPContext c = http.Items[Key] as SPContext;
                if (c != null) return c;
                string url = http.Request.Url.GetLeftPart(UriPartial.Path);
                SPSite site;
                // The site is opened for the request's signed-in user (SPRequestModule), else as the system account.
                SPUserToken user = http.User != null && http.User.Identity.IsAuthenticated ? new SPUserToken(http.User.Identity.Name) : null;
                try { site = new SPSite(url, user); } catch (System.IO.FileNotFoundException) { return null; }
                c = new SPContext(site, site.OpenWeb());
                http.Items[Key] = c;
                return c;
            }
        }

        public static SPContext GetContext(HttpContext context) { return Current; }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
        public SPList List { get { return null; } }
        public SPListItem ListItem { get { return null; } }
        public Guid ListId { get { return Guid.Empty; } }
        public int ItemId { get { return 0; } }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>The web application, site and web of the request.</summary>
    public class SPControl : System.Web.UI.Control
    {
        public static SPWebApplication GetContextWebApplication(HttpContext context)
        {
            SPContext c = SPContext.Current;
            if (c != null) return c.Site.WebApplication;
            return context == null ? null : SPWebApplication.Lookup(context.Request.Url);
        }

        public static SPSite GetContextSite(HttpContext context) { SPContext c = SPContext.Current; return c == null ? null : c.Site; }
        public static SPWeb GetContextWeb(HttpContext context) { SPContext c = SPContext.Current; return c == null ? null : c.Web; }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode { Invalid = 0, Display = 1, Edit = 2, New = 3 }
}
