using System;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Brabefen.Licensing.LicenseServer;
using Brabefen.Licensing.LicenseServer.Service;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Lorvevex.Replicator.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// An offline activation answer is taken only when the licence server signed it: an answer
        /// signed with any other key is refused.
        /// </summary>
        [Fact]
        public void OfflineAnswerNotSignedByTheLicenseServerIsRefused()
        {
            LicenseInfoResponse response = new LicenseInfoResponse { License = new LicenseData { Key = "k", Status = LicenseStatus.OK } };
            byte[] content;
            using (MemoryStream ms = new MemoryStream())
            {
                new XmlSerializer(typeof(LicenseInfoResponse)).Serialize(ms, response);
                content = ms.ToArray();
            }

            using (RSACryptoServiceProvider signer = new RSACryptoServiceProvider(1024))
            using (RSACryptoServiceProvider server = new RSACryptoServiceProvider(1024))
            {
                string answer = "<OfflineActivation><Response>" + Convert.ToBase64String(content) + "</Response><Signature>"
                    + Convert.ToBase64String(signer.SignData(content, new SHA1CryptoServiceProvider())) + "</Signature></OfflineActivation>";

                Assert.Throws<InvalidLicenseException>(() => new OfflineActivatorFile(answer, server.ToXmlString(false)));
                Assert.Equal(LicenseStatus.OK, new OfflineActivatorFile(answer, signer.ToXmlString(false)).ResponseContent.License.Status);
            }
        }

        /// <summary>
        /// A key issued for another product does not validate for the replicator.
        /// </summary>
        [Fact]
        public void KeyOfAnotherProductDoesNotValidate()
        {
            LicenseKey key = new LicenseKey(((int)ProductCode.SharePointRollUp) + "-A1-B2-C3-D4");

            Assert.True(key.IsValid);
            Assert.False(key.Validate(Product.SharePointReplicatorEnterprise));
            Assert.False(new LicenseKey("not a key").IsValid);
        }
    }

    /// <summary>On the stand-in farm, whose timer service runs a one-time job when it is due.</summary>
    [Collection("Engine")]
    public class TimerJobLicensingTests
    {
        /// <summary>
        /// Activation through the timer job: the job runs five seconds on, the licence server (the
        /// stand-in at the App.config's address) refuses the key and its licence data, so the job
        /// fails with that answer (in the farm's ULS log) and goes offline: the wait ends early, no
        /// answer is stored, activation fails and the farm stays unlicensed.
        /// </summary>
        [Fact]
        public void ActivationByTimerJobEndsInTheLicenseServersRefusal()
        {
            new Thread(() => LicenseService.RefusingLicenseService.Main(new[] { "http://127.0.0.1:8415/license/" })) { IsBackground = true }.Start();
            SPDiagnosticsService.Local.LogLocation = Path.Combine(Path.GetTempPath(), "lorvevex_timerjob_" + System.Diagnostics.Process.GetCurrentProcess().Id);
            Replicator replicator = new Replicator();

            Assert.Throws<Brabefen.Replicator.ReplicatorException>(() => replicator.License.ActivateOnlineUsingTimerJob("1-A1-B2-C3-D4", "admin", false));

            // The code waits at most 30 s from scheduling the job 5 s ahead; it went on once the job was offline.
            SPJobDefinition job = SPAdministrationWebApplication.Local.JobDefinitions["Brabefen Replicator Activate License Timer Job"];
            Assert.True(DateTime.Now - ((SPOneTimeSchedule)job.Schedule).Time < TimeSpan.FromSeconds(20), "the wait timed out");
            Assert.Equal(SPObjectStatus.Offline, job.Status);
            string log = File.ReadAllText(Directory.GetFiles(SPDiagnosticsService.Local.LogLocation, Environment.MachineName + "*.log").Single());
            Directory.Delete(SPDiagnosticsService.Local.LogLocation, true);
            Assert.Contains("Activate License Timer Job' failed: Brabefen.Licensing.LicenseServer.InvalidLicenseException: License key is invalid.", log);
            Assert.Equal(Lorvevex.Common.LorvevexLicense.LicenseType.Unlicensed, replicator.License.Type);
        }
    }
}
