using System;
using System.Net;
using System.Web.Services;
using System.Web.Services.Protocols;
using Brabefen.Licensing.LicenseServer.Service;

namespace Brabefen.Licensing.LicenseServer
{
    /// <summary>
    /// SOAP proxy of the licence service (licenseservice.asmx). A refusal by the service (a client
    /// fault) reaches the caller as <see cref="InvalidLicenseException"/>; other faults and network
    /// errors pass unchanged.
    /// </summary>
    [WebServiceBinding(Name = "LicenseServiceSoap", Namespace = Server.SERVICE_NAMESPACE)]
    public class Server : SoapHttpClientProtocol
    {
        internal const string SERVICE_NAMESPACE = "http://license.vendor.example/license/";

        /// <summary>
        /// Creates the proxy for the service at the given address, or at the address the proxy
        /// settings name when they name one.
        /// </summary>
        public Server(string url, string userName, string password, ServerProxySettings proxySettings)
        {
            string settingsUrl = proxySettings != null ? proxySettings.ServerUrl : null;
            this.Url = settingsUrl ?? url;
            this.Credentials = new NetworkCredential(userName, password);
        }

        /// <summary>
        /// Returns the key in today's form for a key of the older form.
        /// </summary>
        [SoapDocumentMethod(SERVICE_NAMESPACE + "ConvertOldKey", RequestNamespace = SERVICE_NAMESPACE, ResponseNamespace = SERVICE_NAMESPACE)]
        public string ConvertOldKey(string oldKey)
        {
            return (string)this.call("ConvertOldKey", new object[] { oldKey })[0];
        }

        /// <summary>
        /// Activates the key for the requesting farm, or updates its counted usage, and returns the
        /// licence.
        /// </summary>
        [SoapDocumentMethod(SERVICE_NAMESPACE + "UpdateLicense", RequestNamespace = SERVICE_NAMESPACE, ResponseNamespace = SERVICE_NAMESPACE)]
        public LicenseInfoResponse UpdateLicense(LicenseInfoRequest request)
        {
            return (LicenseInfoResponse)this.call("UpdateLicense", new object[] { request })[0];
        }

        /// <summary>
        /// Returns the licence of the key, without its customer or custom fields.
        /// </summary>
        public LicenseDataResponse GetLicenseData(string key)
        {
            return this.GetLicenseData(key, LicenseDataDetails.None);
        }

        /// <summary>
        /// Returns the licence of the key with the details asked for.
        /// </summary>
        [SoapDocumentMethod(SERVICE_NAMESPACE + "GetLicenseData", RequestNamespace = SERVICE_NAMESPACE, ResponseNamespace = SERVICE_NAMESPACE)]
        public LicenseDataResponse GetLicenseData(string key, LicenseDataDetails details)
        {
            return (LicenseDataResponse)this.call("GetLicenseData", new object[] { key, details })[0];
        }

        private object[] call(string methodName, object[] parameters)
        {
            try
            {
                return this.Invoke(methodName, parameters);
            }
            catch (SoapException ex)
            {
                if (ex.Code == SoapException.ClientFaultCode)
                {
                    throw new InvalidLicenseException(ex.Message, ex);
                }
                throw;
            }
        }
    }
}
