using System;
using System.IO;
using System.Security.Principal;
using System.Web;
using System.Web.Services.Protocols;
using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities;
using Xunit;

namespace Lorvevex.Replicator.WebService.Tests
{
    /// <summary>
    /// The web methods called in-process for a request to the web application at 127.0.0.1 (xsp4
    /// does not start here). The stand-in farm's replicator database holds no publish server for it,
    /// so that web application is not replication enabled.
    /// </summary>
    public class WebServiceTests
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
        private static T ForRequest<T>(T service, string file, IPrincipal user) where T : System.Web.Services.WebService
        {
            HttpContext context = new HttpContext(
                new HttpRequest(file, "http://127.0.0.1/_layouts/Lorvevex/Replicator/" + file, ""),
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
