namespace Brabefen.EntityOperations.SOM.Utilities
{
    /// <summary>
    /// The entity operations' access to the replicator's string resources; the strings live with
    /// <see cref="Brabefen.Replicator.Utilities.ResourceText"/>, which this hands each call to.
    /// </summary>
    public static class ResourceText
    {
        public static string GetString(string key)
        {
            return Brabefen.Replicator.Utilities.ResourceText.GetString(key);
        }

        public static string GetString(string key, params object[] args)
        {
            return Brabefen.Replicator.Utilities.ResourceText.GetString(key, args);
        }
    }
}
