/*
 * Holds one licence as the licence service describes it, as plain settable properties carried
 * inside LicenseDataResponse. Each licensed count (admins, data, servers) sits beside its matching
 * used count.
 */
using System;
using Brabefen.Licensing.LicenseServer.Service;

namespace Brabefen.Licensing.LicenseServer.Service
{
    /// <summary>
    /// A licence as the licence service describes it. -1 in a licensed count means no limit.
    /// </summary>
    [Serializable]
    public class LicenseData
    {
        public string Key { get; set; }
        public LicenseStatus Status { get; set; }
        public LicenseType Type { get; set; }
        public DateTime LicenseExpiration { get; set; }
        public DateTime MaintenanceExpiration { get; set; }
        public int OfflineRevalidationDays { get; set; }
        public int LicensedAdmins { get; set; }
        public int UsedAdmins { get; set; }
        public long LicensedData { get; set; }
        public long UsedData { get; set; }
        public int LicensedServers { get; set; }
        public int UsedServers { get; set; }
        /// <summary>
        /// Kept as a string, so this class makes no version comparison.
        /// </summary>
        public string MaxAllowedSetupVersion { get; set; }
    }
}
