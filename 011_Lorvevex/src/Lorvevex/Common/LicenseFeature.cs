using System;

namespace Lorvevex.Common
{
    /// <summary>
    /// A feature a licence switches on or off, as read from the licence's custom fields.
    /// </summary>
    [Serializable]
    public class LicenseFeature
    {
        public LicenseFeatureType Key { get; set; }

        public string Name { get; set; }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// Whether the feature is listed to the user.
        /// </summary>
        public bool IsVisible { get; set; }
    }
}
