using System;

namespace Brabefen.Licensing.LicenseServer
{
    /// <summary>
    /// The parts of a licence description to return beside the licence itself.
    /// </summary>
    [Flags]
    public enum LicenseDataDetails
    {
        None = 0,
        Customer = 1,
        CustomFields = 2
    }
}
