/*
 * Carries the licence service's answer, returned by Server.UpdateLicense over SOAP or read by
 * XmlSerializer from a checked offline answer file, so renaming a property changes the XML element
 * it maps to.
 */
using System;

namespace Brabefen.Licensing.LicenseServer.Service
{
    /// <summary>
    /// The licence service's answer to a <see cref="LicenseInfoRequest"/>.
    /// </summary>
    [Serializable]
    public class LicenseInfoResponse
    {
        public LicenseData License { get; set; }
        public CustomFieldList CustomFields { get; set; }
        public string Admin { get; set; }
        public string CustomerName { get; set; }
        public string ContactName { get; set; }
        public string ContactEmail { get; set; }
        public string Server { get; set; }
    }
}
