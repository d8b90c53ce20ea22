using System;

namespace Brabefen.Licensing.LicenseServer.Service
{
    /// <summary>
    /// The licence service's description of a key; CustomFields and Customer are only filled when
    /// asked for (<see cref="Brabefen.Licensing.LicenseServer.LicenseDataDetails"/>).
    /// </summary>
    [Serializable]
    public class LicenseDataResponse
    {
        public LicenseData License { get; set; }
        public CustomFieldList CustomFields { get; set; }
        public Customer Customer { get; set; }
    }
}
