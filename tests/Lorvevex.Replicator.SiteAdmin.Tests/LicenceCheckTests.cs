using System;
using System.IO;
using System.Web;
using Brabefen.Replicator;
using Lorvevex.Replicator.SiteAdmin;
using Xunit;

namespace Lorvevex.Replicator.SiteAdmin.Tests
{
    public class LicenceCheckTests
    {
        /// <summary>
        /// Opens the packages page as the site administration serves it, loading it once.
        /// </summary>
        private class PackagesPage : MonitorPackages
        {
            public void Open()
            {
                Page_Load(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A site admin page on a farm without a licence stops at the licence check with the
        /// expiry message, before it reads any package (the licence server stand-in refuses).
        /// </summary>
        [Fact]
        public void UnlicensedFarmStopsThePackagesPage()
        {
            // The replicator's settings (this test's configuration file) are read once and kept; read
            // them before System.Web makes a page, after which Mono reads the web configuration,
            // which has no host here.
            Assert.NotNull(new Lorvevex.Replicator.Replicator().Settings);
            PackagesPage page = new PackagesPage();
            HttpContext.Current = new HttpContext(new HttpRequest("MonitorPackages.aspx", "http://127.0.0.1/_layouts/MonitorPackages.aspx", ""), new HttpResponse(TextWriter.Null));
            try
            {
                ReplicatorException error = Assert.Throws<ReplicatorException>(() => page.Open());

                Assert.Equal(Lorvevex.Replicator.Utilities.ResourceText.GetString("REP_LCNSE_HAS_EXPIRED"), error.Message);
                Assert.DoesNotContain("[?:", error.Message);
            }
            finally
            {
                HttpContext.Current = null;
            }
        }
    }
}
