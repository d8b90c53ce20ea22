namespace Brabefen.Licensing.LicenseServer
{
    /// <summary>
    /// A product edition a licence key is checked against (<see cref="LicenseKey.Validate"/>).
    /// </summary>
    public enum Product
    {
        SharePointReplicatorEnterprise
    }
}
