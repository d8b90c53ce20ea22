using System.Text;

namespace Brabefen.EntityOperations.SOM
{
    /// <summary>
    /// Helpers for the URL and path strings of SharePoint objects.
    /// </summary>
    public static class StringHelpers
    {
        /// <summary>
        /// Joins URL or path parts with exactly one '/' between them. Empty parts are skipped; the
        /// start of the first part and the end of the last part are kept as they are.
        /// </summary>
        public static string Combine(params string[] Parts)
        {
            StringBuilder combined = new StringBuilder();
            foreach (string part in Parts)
            {
                if (string.IsNullOrEmpty(part))
                    continue;

                if (combined.Length == 0)
                {
                    combined.Append(part);
                }
                else
                {
                    string trimmed = part.TrimStart('/');
                    if (combined[combined.Length - 1] != '/')
                        combined.Append('/');
                    combined.Append(trimmed);
                }
            }
            return combined.ToString();
        }
    }
}
