using System;

namespace Brabefen.Licensing.LicenseServer.Service
{
    /// <summary>
    /// A named value the licence carries for the product (licence type, usage, features).
    /// </summary>
    [Serializable]
    public class CustomField
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The custom fields of a licence.
    /// </summary>
    [Serializable]
    public class CustomFieldList
    {
        public CustomField[] Fields { get; set; }
    }
}
