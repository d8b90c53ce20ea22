namespace Brabefen.Licensing.LicenseServer.Service
{
    /// <summary>
    /// State of a licence as the licence service reports it.
    /// </summary>
    public enum LicenseStatus
    {
        OK = 0,
        Disabled,
        Expired
    }
}
