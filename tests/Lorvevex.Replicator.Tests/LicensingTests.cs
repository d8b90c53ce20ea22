using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Brabefen.Licensing.LicenseServer;
using Brabefen.Licensing.LicenseServer.Service;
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
}
