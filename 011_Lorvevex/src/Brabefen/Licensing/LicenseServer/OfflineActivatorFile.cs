using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Brabefen.Licensing.LicenseServer.Service;

namespace Brabefen.Licensing.LicenseServer
{
    /// <summary>
    /// The files of an offline activation. The request is the <see cref="LicenseInfoRequest"/> as
    /// XML in base64, carried to the licence service by hand. The answer the service returns is an
    /// OfflineActivation element holding the <see cref="LicenseInfoResponse"/> as XML in base64
    /// (Response) and its RSA SHA-1 signature in base64 (Signature); it is accepted only when the
    /// signature checks out against the service's public key.
    /// </summary>
    public class OfflineActivatorFile
    {
        private readonly string _requestString;
        private readonly LicenseInfoResponse _responseContent;

        /// <summary>
        /// Builds the request file for the given request.
        /// </summary>
        public OfflineActivatorFile(LicenseInfoRequest request)
        {
            this._requestString = Convert.ToBase64String(toXml(request));
        }

        /// <summary>
        /// Reads an answer file and checks its signature with the public key (RSAKeyValue XML).
        /// </summary>
        /// <exception cref="InvalidLicenseException">The file is not an answer or its signature
        /// does not check out.</exception>
        public OfflineActivatorFile(string responseString, string publicKeyXml)
        {
            byte[] content;
            byte[] signature;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(responseString.Trim());
                content = Convert.FromBase64String(doc.SelectSingleNode("/OfflineActivation/Response").InnerText);
                signature = Convert.FromBase64String(doc.SelectSingleNode("/OfflineActivation/Signature").InnerText);
            }
            catch (Exception ex)
            {
                throw new InvalidLicenseException("The offline activation file is not valid.", ex);
            }

            bool verified;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKeyXml);
                verified = rsa.VerifyData(content, new SHA1CryptoServiceProvider(), signature);
            }
            if (!verified)
            {
                throw new InvalidLicenseException("The offline activation file is not signed by the license server.");
            }

            using (MemoryStream ms = new MemoryStream(content))
            {
                this._responseContent = (LicenseInfoResponse)new XmlSerializer(typeof(LicenseInfoResponse)).Deserialize(ms);
            }
        }

        /// <summary>
        /// The text of the request file.
        /// </summary>
        public string RequestString
        {
            get { return this._requestString; }
        }

        /// <summary>
        /// The licence the checked answer file carries.
        /// </summary>
        public LicenseInfoResponse ResponseContent
        {
            get { return this._responseContent; }
        }

        private static byte[] toXml(LicenseInfoRequest request)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    new XmlSerializer(typeof(LicenseInfoRequest)).Serialize(writer, request);
                }
                return ms.ToArray();
            }
        }
    }
}
