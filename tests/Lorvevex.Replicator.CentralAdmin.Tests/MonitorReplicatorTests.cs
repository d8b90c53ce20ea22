using System.IO;
using System.Web;
using Lorvevex.Replicator.CentralAdmin;
using Xunit;

namespace Lorvevex.Replicator.CentralAdmin.Tests
{
    /// <summary>
    /// The Monitor Replicator page: each tab control loads its data only when the page was opened
    /// on that tab ("Section" in the query string).
    /// </summary>
    public class MonitorReplicatorTests
    {
        [Fact]
        public void OnlyTheSelectedTabLoadsItsData()
        {
            HttpContext.Current = new HttpContext(
                new HttpRequest("MonitorReplicator.aspx", "http://127.0.0.1/_admin/Lorvevex/Replicator/MonitorReplicator.aspx", "Section=Conflicts"),
                new HttpResponse(new StringWriter()));
            try
            {
                Assert.True(MonitorReplicator.LoadTabData(MonitorReplicator.SelectedTabs.Conflicts));
                Assert.False(MonitorReplicator.LoadTabData(MonitorReplicator.SelectedTabs.KPI));
                Assert.False(MonitorReplicator.LoadTabData(MonitorReplicator.SelectedTabs.Transfers));
            }
            finally
            {
                HttpContext.Current = null;
            }
        }
    }
}
