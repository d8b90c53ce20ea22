using System;
using System.Xml;

namespace Brabefen.Replicator.Entities.InfoPath
{
    /// <summary>
    /// A value in a form definition that names something of the source farm: a list or other
    /// object by its GUID, a content type by its id, or a URL. Namespace declarations are not
    /// references, though their values look like URLs.
    /// </summary>
    [Serializable]
    public class SPReference
    {
        protected bool _isGuid;
        protected bool _isContentTypeID;
        protected bool _isUrl;

        public bool IsGuid { get { return _isGuid; } }

        public bool IsContentTypeID { get { return _isContentTypeID; } }

        public bool IsUrl { get { return _isUrl; } }

        /// <summary>
        /// Name of the element that holds the value.
        /// </summary>
        public string NodeName { get; set; }

        /// <summary>
        /// Name of the attribute that holds the value; null when the element itself does.
        /// </summary>
        public string AttributeName { get; set; }

        /// <summary>
        /// The value as found in the definition.
        /// </summary>
        public string RefValue { get; set; }

        public string Value { get { return RefValue; } }

        /// <summary>
        /// Title of the list that a GUID reference names, where a list adapter of the form reads
        /// that list.
        /// </summary>
        public string ListTitle { get; set; }

        /// <summary>
        /// Name of the content type that a content type id reference names, where a list adapter
        /// of the form uses it.
        /// </summary>
        public string CzontentTypeName { get; set; }

        protected SPReference() { }

        public SPReference(FormDefinitionFile FormDefinitionFile, XmlNode Node, string AttributeName)
        {
            this.NodeName = Node.Name;
            this.AttributeName = AttributeName;
            this.RefValue = AttributeName == null ? Node.Value : Node.Attributes[AttributeName].Value;

            _isGuid = isGuid(RefValue);
            _isContentTypeID = isContentTypeID(RefValue);
            _isUrl = isUrl(RefValue);

            if (FormDefinitionFile != null && FormDefinitionFile.SharePointListAdapters != null)
            {
                foreach (SharePointListAdapter adapter in FormDefinitionFile.SharePointListAdapters)
                {
                    if (_isGuid && adapter.SharePointListID == new Guid(RefValue))
                        ListTitle = adapter.SharePointListTitle;
                    if (_isContentTypeID && string.Equals(adapter.ContentTypeID, RefValue, StringComparison.OrdinalIgnoreCase))
                        CzontentTypeName = adapter.ContentTypeName;
                }
            }
        }

        /// <summary>
        /// True for a GUID, a content type id or an absolute http(s) URL, unless the name is a
        /// namespace declaration.
        /// </summary>
        public static bool IsSPReference(string Name, string Value)
        {
            if (string.IsNullOrEmpty(Value) || (Name != null && (Name == "xmlns" || Name.StartsWith("xmlns:"))))
                return false;
            return isGuid(Value) || isContentTypeID(Value) || isUrl(Value);
        }

        private static bool isGuid(string Value)
        {
            Guid guid;
            return !string.IsNullOrEmpty(Value) && Guid.TryParse(Value, out guid);
        }

        private static bool isContentTypeID(string Value)
        {
            if (string.IsNullOrEmpty(Value) || Value.Length < 4 || !Value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return false;
            for (int i = 2; i < Value.Length; i++)
            {
                if (!Uri.IsHexDigit(Value[i]))
                    return false;
            }
            return true;
        }

        private static bool isUrl(string Value)
        {
            Uri uri;
            return !string.IsNullOrEmpty(Value) && Uri.TryCreate(Value, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
