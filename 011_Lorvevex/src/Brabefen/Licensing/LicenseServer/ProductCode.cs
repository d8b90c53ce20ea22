namespace Brabefen.Licensing.LicenseServer
{
    /// <summary>
    /// The product number a licence key starts with (its first group).
    /// </summary>
    public enum ProductCode
    {
        SharePointReplicator = 1,
        SharePointRollUp = 2
    }
}
