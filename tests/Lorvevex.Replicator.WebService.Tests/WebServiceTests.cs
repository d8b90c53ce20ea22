using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Web;
using System.Web.Services.Protocols;
using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Lorvevex.Replicator.WebService.Tests
{
    /// <summary>
    /// The stand-in farm (WSS 3.0) with a configuration database named for this run, whose replicator
    /// database lorvevex_web_&lt;pid&gt;_lorvevex the setup script makes (dropped after), reached through
    /// the SQL Server stand-in at 127.0.0.1:1433, the farm's database server (started here when nothing
    /// listens there yet, with the NTLM_USER_FILE that Mono's SqlClient needs when the run gives none).
    /// </summary>
    public class WebServiceDatabase : IDisposable
    {
        private static readonly string Name = "lorvevex_web_" + Process.GetCurrentProcess().Id;

        public WebServiceDatabase()
        {
            Environment.SetEnvironmentVariable("SPSTUB_CONFIGDATABASENAME", Name);
            Environment.SetEnvironmentVariable("SPSTUB_BUILDVERSION", "12.0.4518.1016");
            Lorvevex.Replicator.Tests.SqlServerStandIn.Start();
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "011_Lorvevex", "DBScripts", "setup-postgresql.sh")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            Assert.Equal(0, WebServiceTests.Run("bash", Path.Combine(root, "011_Lorvevex", "DBScripts", "setup-postgresql.sh") + " " + Name));
        }

        public void Dispose()
        {
            WebServiceTests.Run("bash", "-c \"PGPASSWORD=lorvevex dropdb -h 127.0.0.1 -U lorvevex --if-exists --force " + Name + "_lorvevex\"");
        }
    }

    /// <summary>
    /// The web methods called in-process for a request to the web application at 127.0.0.1 (xsp4
    /// does not start here). The stand-in farm's replicator database holds no publish server for it,
    /// so that web application is not replication enabled.
    /// </summary>
    public class WebServiceTests : IClassFixture<WebServiceDatabase>
    {
        public WebServiceTests()
        {
            Environment.SetEnvironmentVariable("SPSTUB_WEBAPPLICATIONS", "http://127.0.0.1");
            // The replicator's settings (this test's configuration file) are read once and kept;
            // read them before System.Web has a request, after which Mono reads the web
            // configuration, which has no host here.
            Assert.NotNull(new Replicator().Settings);
        }

        /// <summary>
        /// Hands the service its request as the ASMX handler does. The context is current only while
        /// the service takes it: with no web host, Mono's web configuration can't be read.
        /// </summary>
        private static T ForRequest<T>(T service, string file, IPrincipal user, string site = "http://127.0.0.1") where T : System.Web.Services.WebService
        {
            HttpContext context = new HttpContext(
                new HttpRequest(file, site + "/_layouts/Lorvevex/Replicator/" + file, ""),
                new HttpResponse(new StringWriter()));
            context.User = user;
            HttpContext.Current = context;
            try
            {
                Assert.Same(context, service.Context);
            }
            finally
            {
                HttpContext.Current = null;
            }
            return service;
        }

        /// <summary>
        /// The connection test a remote farm makes before it replicates: answered for a signed-in
        /// user, refused with a SOAP fault for an anonymous one.
        /// </summary>
        [Fact]
        public void ConnectionTestAnswersOnlyASignedInUser()
        {
            IPrincipal signedIn = new GenericPrincipal(new GenericIdentity(@"FARM\replicator", "NTLM"), new string[0]);
            Assert.True(ForRequest(new ReplicationHandler(), "ReplicationHandler.asmx", signedIn).TestRemoteConnection());

            IPrincipal anonymous = new GenericPrincipal(new GenericIdentity(""), new string[0]);
            SoapException fault = Assert.Throws<SoapException>(() => ForRequest(new ReplicationHandler(), "ReplicationHandler.asmx", anonymous).TestRemoteConnection());
            Assert.Contains("not authorized", fault.Message);
        }

        /// <summary>
        /// A firewalled sender asking for the details of a replication enabled web application with
        /// a pass phrase that isn't the web application's is refused before anything is saved: no
        /// inbound server is made for it.
        /// </summary>
        [Fact]
        public void FirewalledSenderWithAWrongPassPhraseGetsNoServer()
        {
            int port = TestPorts.Next();
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = port }.Create();
            using (Replicator replicator = new Replicator())
            {
                PublishServer publishServer = replicator.PublishServers.Add(app);
                publishServer.Enabled = true;
                publishServer.PassPhrase = "Right-Phrase1";
                publishServer.Update();
            }
            IPrincipal signedIn = new GenericPrincipal(new GenericIdentity(@"FARM\replicator", "NTLM"), new string[0]);
            ReplicationHandler handler = ForRequest(new ReplicationHandler(), "ReplicationHandler.asmx", signedIn, "http://127.0.0.1:" + port);

            SharePointMajorVersion wssVersion;
            uint rdcVersion;
            string replicatorVersion;
            SoapException fault = Assert.Throws<SoapException>(() => handler.GetVirtualServerDetails(Guid.NewGuid(), "Farm B", "http://127.0.0.1:8202",
                ReplicationMode.FirewalledSender, out wssVersion, out rdcVersion, out replicatorVersion, "Wrong-Phrase1"));

            Assert.Equal(ReplicatorException.ErrorNumber.PassPhraseError, new SoapExceptionHelper(fault).ErrorNumber);
            using (Replicator replicator = new Replicator())
            {
                Assert.Empty(replicator.PublishServers.GetPublishServerByID(app.Id).Servers);
            }
        }

        /// <summary>
        /// The same connection test through the served host (stubs/WebHost: nginx and
        /// fastcgi-mono-server4), called by 011's client at the web application's URL: answered for a
        /// local account signed in as the client sends it, refused (401) for an anonymous caller.
        /// </summary>
        [Fact]
        public void ServedConnectionTestAnswersOnlyASignedInUser()
        {
            const string account = "lorvevexweb", password = "Web-Pass1";
            string farm = Path.Combine(Path.GetTempPath(), "lorvevex_webhost_" + Process.GetCurrentProcess().Id);
            bool madeAccount = Run("id", account) != 0;
            if (madeAccount)
            {
                Assert.Equal(0, Run("useradd", "-M -N -s /usr/sbin/nologin " + account));
                Assert.Equal(0, Run("chpasswd", null, account + ":" + password));
            }
            try
            {
                Assert.Equal(0, WebHost("make", farm));
                Assert.Equal(0, WebHost("start", farm));
                string url = "http://127.0.0.1:8050/_layouts/Lorvevex/Replicator/ReplicationHandler.asmx";

                Remote.ReplicationHandler signedIn = new Remote.ReplicationHandler { Url = url, PreAuthenticate = true };
                signedIn.Credentials = new NetworkCredential(account, password, Environment.MachineName);
                Assert.True(signedIn.TestRemoteConnection());

                Remote.ReplicationHandler anonymous = new Remote.ReplicationHandler { Url = url };
                WebException refused = Assert.Throws<WebException>(() => anonymous.TestRemoteConnection());
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
            }
            finally
            {
                WebHost("stop", farm);
                if (madeAccount)
                {
                    Run("userdel", account);
                }
                Directory.Delete(farm, true);
            }
        }

        /// <summary>
        /// The async form of 011's extended server details call sends the pass phrase, as the
        /// blocking form does.
        /// </summary>
        [Fact]
        public void AsyncServerDetailsCallSendsThePassPhrase()
        {
            System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            try
            {
                Remote.ReplicationHandler client = new Remote.ReplicationHandler { Url = "http://127.0.0.1:" + port + "/ReplicationHandler.asmx" };
                client.BeginGetVirtualServerDetails1(Guid.NewGuid(), "sp1", "http://sp1", ReplicationMode.OnDemand, "phrase", null, null);
                IAsyncResult received = listener.BeginGetContext(null, null);
                Assert.True(received.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)), "No request was sent");
                HttpListenerContext request = listener.EndGetContext(received);
                string body = new StreamReader(request.Request.InputStream).ReadToEnd();
                request.Response.StatusCode = 500;
                request.Response.Close();
                Assert.Contains("<PassPhrase>phrase</PassPhrase>", body);
            }
            finally
            {
                listener.Close();
            }
        }

        /// <summary>The web host's script on a farm of one web application (127.0.0.1:8050, Central Administration 8051, FastCGI 8052-8053).</summary>
        private static int WebHost(string command, string farm)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "WebHost", "webhost.sh")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(root, "stubs", "WebHost", "webhost.sh") + " " + command + " " + farm) { UseShellExecute = false };
            start.EnvironmentVariables["SPSTUB_WEBAPPLICATIONS"] = "http://127.0.0.1:8050";
            start.EnvironmentVariables["SPSTUB_CENTRALADMINURL"] = "http://127.0.0.1:8051";
            start.EnvironmentVariables["WEBHOST_FASTCGIOFFSET"] = "2";
            start.EnvironmentVariables["SPSTUB_SETUPPATH"] = Path.Combine(farm, "15");
            using (Process p = Process.Start(start))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        internal static int Run(string file, string arguments, string input = null)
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

        /// <summary>
        /// A package update sent to a web application that is not replication enabled comes back as
        /// a fault whose error number the sending farm reads (SoapExceptionHelper).
        /// </summary>
        [Fact]
        public void AdaptiveUpdateToAWebAppNotReplicationEnabledFaultsWithReplicatorNotEnabled()
        {
            AdaptiveHandler handler = ForRequest(new AdaptiveHandler(), "AdaptiveHandler.asmx", null);
            SoapException fault = Assert.Throws<SoapException>(() => handler.UpdatePackageConnection(Guid.NewGuid(), Guid.NewGuid(), 0, 0, 0));

            SoapExceptionHelper helper = new SoapExceptionHelper(fault);
            Assert.Equal(ReplicatorException.ErrorNumber.ReplicatorNotEnabled, helper.ErrorNumber);
            Assert.Contains("replication enabled", helper.Message);
        }
    }
}
