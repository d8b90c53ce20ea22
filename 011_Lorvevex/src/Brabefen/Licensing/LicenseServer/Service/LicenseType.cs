namespace Brabefen.Licensing.LicenseServer.Service
{
    /// <summary>
    /// Term of a licence as the licence service reports it. NotApplicable is an evaluation key,
    /// which has no term; the others are the terms of a bought licence.
    /// </summary>
    public enum LicenseType
    {
        NotApplicable = 0,
        Perpetual,
        Subscription
    }
}
