using System;

namespace Brabefen.Licensing.LicenseServer.Service
{
    /// <summary>
    /// What a farm sends to activate or update its licence: the key, the usage it counts and a
    /// description of the system.
    /// </summary>
    [Serializable]
    public class LicenseInfoRequest
    {
        public string Key { get; set; }
        public long UsedData { get; set; }
        public string Server { get; set; }
        public int ServerCount { get; set; }
        public string Admin { get; set; }
        public int ProductCode { get; set; }
        public string ProductVersion { get; set; }
        public string SystemInfo { get; set; }
    }
}
