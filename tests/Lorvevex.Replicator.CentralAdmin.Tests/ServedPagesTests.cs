using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.UI.WebControls;
using Lorvevex.Replicator.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Xunit;

namespace Lorvevex.Replicator.CentralAdmin.Tests
{
    /// <summary>
    /// A stand-in farm (Central Administration at 127.0.0.1:8101, one web application at 8102) whose
    /// replicator database is lorvevex_pages_&lt;pid&gt;_lorvevex behind the SQL Server stand-in at
    /// 127.0.0.1:8150, as the install leaves it: the Central Administration solution deployed and the
    /// web application replication enabled. Its sites are served by the web host (stubs/WebHost,
    /// FastCGI at 8111-8112) to a local account signed in by HTTP Basic. No licence is held.
    /// </summary>
    public class ServedFarm : IDisposable
    {
        public const string CentralAdminUrl = "http://127.0.0.1:8101", WebApplicationUrl = "http://127.0.0.1:8102";
        private const string Account = "lorvevexpages", Password = "Pages-Pass1";
        private static readonly string Name = "lorvevex_pages_" + Process.GetCurrentProcess().Id;
        private readonly string _farm = Path.Combine(Path.GetTempPath(), Name);
        private readonly string _root;
        private readonly bool _madeAccount;

        public ServedFarm()
        {
            _root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(_root, "stubs", "WebHost", "webhost.sh")))
            {
                _root = Path.GetDirectoryName(_root.TrimEnd(Path.DirectorySeparatorChar));
            }
            Environment.SetEnvironmentVariable("SPSTUB_FARMFOLDER", _farm);
            Environment.SetEnvironmentVariable("SPSTUB_CENTRALADMINURL", CentralAdminUrl);
            Environment.SetEnvironmentVariable("SPSTUB_WEBAPPLICATIONS", WebApplicationUrl);
            // The WSS 3.0 farm, whose replicator types are in the tree.
            Environment.SetEnvironmentVariable("SPSTUB_BUILDVERSION", "12.0.4518.1016");
            Environment.SetEnvironmentVariable("SPSTUB_CONFIGDATABASENAME", Name);
            Environment.SetEnvironmentVariable("SPSTUB_DATABASESERVER", "127.0.0.1,8150");
            Environment.SetEnvironmentVariable("SPSTUB_SETUPPATH", Path.Combine(_farm, "15"));
            Environment.SetEnvironmentVariable("WEBHOST_FASTCGIOFFSET", "10");
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NTLM_USER_FILE")))
            {
                string file = Path.Combine(Path.GetTempPath(), "lorvevex-ntlm-user");
                File.WriteAllText(file, "WORKGROUP:lorvevex:lorvevex\n");
                Environment.SetEnvironmentVariable("NTLM_USER_FILE", file);
            }
            Thread listener = new Thread(() => SqlServer.TdsListener.Main(new[] { "127.0.0.1:8150" })) { IsBackground = true };
            listener.Start();
            Assert.Equal(0, Run("bash", Path.Combine(_root, "011_Lorvevex", "DBScripts", "setup-postgresql.sh") + " " + Name));

            // What the install does before the pages open: the Central Administration solution
            // deployed, the web application replication enabled (ReplicatorPage.SetPublishServer).
            SPSolution solution = SPFarm.Local.Solutions.Add(SolutionIds.caSolution);
            solution.Deploy(DateTime.Now, true, true);
            solution.Update();
            using (Replicator replicator = new Replicator())
            {
                replicator.PublishServers.Add(WebApplication).Update();
            }

            _madeAccount = Run("id", Account) != 0;
            if (_madeAccount)
            {
                Assert.Equal(0, Run("useradd", "-M -N -s /usr/sbin/nologin " + Account));
                Assert.Equal(0, Run("chpasswd", null, Account + ":" + Password));
            }
            Assert.Equal(0, WebHost("make"));
            Assert.Equal(0, WebHost("start"));
        }

        public SPWebApplication WebApplication
        {
            get { return SPWebApplication.Lookup(new Uri(WebApplicationUrl)); }
        }

        /// <summary>The page a signed-in browser gets (an error page's body too), redirects followed.</summary>
        public string Get(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Credentials = new NetworkCredential(Account, Password);
            request.Timeout = 300000;
            try
            {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException error) when (error.Response != null)
            {
                using (StreamReader reader = new StreamReader(error.Response.GetResponseStream()))
                {
                    return ((HttpWebResponse)error.Response).StatusCode + ": " + reader.ReadToEnd();
                }
            }
        }

        public void Dispose()
        {
            WebHost("stop");
            if (_madeAccount)
            {
                Run("userdel", Account);
            }
            Run("su", "postgres -c \"dropdb --if-exists --force " + Name + "_lorvevex\"");
            Directory.Delete(_farm, true);
        }

        private int WebHost(string command)
        {
            return Run("bash", Path.Combine(_root, "stubs", "WebHost", "webhost.sh") + " " + command + " " + _farm);
        }

        private static int Run(string file, string arguments, string input = null)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments ?? "") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process p = Process.Start(start))
            {
                p.StandardInput.Write(input ?? "");
                p.StandardInput.Close();
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }

    public class ServedPagesTests : IClassFixture<ServedFarm>
    {
        private readonly ServedFarm _farm;

        public ServedPagesTests(ServedFarm Farm)
        {
            _farm = Farm;
        }

        /// <summary>
        /// The status page, which runs without the licence check, sends the browser to the monitor's
        /// summary, which lists the farm's replication enabled web application.
        /// </summary>
        [Fact]
        public void StatusPageShowsTheFarmsReplicationEnabledWebApplication()
        {
            string page = _farm.Get(ServedFarm.CentralAdminUrl + "/_admin/Lorvevex/Replicator/Status.aspx");

            Assert.Contains("<option selected=\"selected\" value=\"" + _farm.WebApplication.Id + "\">", page);
            Assert.Contains(ServedFarm.WebApplicationUrl + "/", page);
        }

        /// <summary>A page whose licence check is on refuses the unlicensed farm.</summary>
        [Fact]
        public void ConnectionsPageRefusesTheUnlicensedFarm()
        {
            string page = _farm.Get(ServedFarm.CentralAdminUrl + "/_admin/Lorvevex/Replicator/ManageConnections.aspx");

            Assert.StartsWith("InternalServerError: ", page);
            Assert.Contains(HttpUtility.HtmlEncode(ResourceText.GetString("REP_LCNSE_HAS_EXPIRED")), page);
        }

        /// <summary>The classification form as the page holds it, past the licence check.</summary>
        private class ClassificationForm : ConfigClassification
        {
            public ClassificationForm(SPWebApplication WebApplication, string Name)
            {
                SetPublishServer(WebApplication);
                txtInternalId = new InputFormTextBox();
                txtId = new InputFormTextBox { Text = "7" };
                txtName = new InputFormTextBox { Text = Name };
                txtQueueNumber = new InputFormTextBox { Text = "1" };
                chkUseSecondaryUrl = new CheckBox();
            }

            public bool Submit()
            {
                btnSubmit_Click(this, EventArgs.Empty);
                return ClientScript.IsClientScriptBlockRegistered(GetType(), "alert");
            }
        }

        /// <summary>
        /// Submits the form out of a request (with a request and no web host, Mono's System.Web
        /// can't read the configuration the data access reads): no redirect follows a save.
        /// </summary>
        private static bool Submit(SPWebApplication WebApplication, string Name)
        {
            return new ClassificationForm(WebApplication, Name).Submit();
        }

        /// <summary>
        /// The classification form saves the classification on the web application's publish
        /// server; a form without a name is answered with an alert and saves nothing.
        /// </summary>
        [Fact]
        public void ClassificationFormSavesANamedClassificationOnly()
        {
            Assert.False(Submit(_farm.WebApplication, "Nightly"));
            Assert.True(Submit(_farm.WebApplication, ""));

            using (Replicator replicator = new Replicator())
            {
                Classification[] saved = replicator.PublishServers.GetPublishServerByID(_farm.WebApplication.Id).Classifications.Cast<Classification>().Where(c => c.Id == 7).ToArray();
                Assert.Equal("Nightly", Assert.Single(saved).Name);
            }
        }
    }
}
