using System;

namespace Brabefen.Licensing.LicenseServer.Service
{
    /// <summary>
    /// The customer a licence is registered to.
    /// </summary>
    [Serializable]
    public class Customer
    {
        public string Name { get; set; }
    }
}
