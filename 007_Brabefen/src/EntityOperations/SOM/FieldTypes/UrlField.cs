/*
 * Moves a hyperlink field between sites. On capture, extractUrlDetails splits the stored value
 * into URL and description. It records whether the URL ended in '/' and whether it lies under the
 * connection's platform path, and it turns URLs on the source host into server-relative paths.
 * SetWSSField reverses this before writing: it makes relative URLs absolute against the target web
 * or platform path and restores the trailing-slash state. SaveToXML and LoadXML carry the URL,
 * description and both flags.
 */
namespace Brabefen.EntityOperations.SOM.FieldTypes
{
    using Brabefen.Connections;
    using Brabefen.Entities;
    using Brabefen.Replicator.Entities;
    using Microsoft.SharePoint;
    using System;
    using System.Xml;
    using System.Linq;


    [Serializable]
    public class UrlField : Field
    {
        private const short MAX_DESCRIPTION_LENGTH = 600;
        /// <summary>
        /// Records whether the source URL ended in '/'. When this is false, SetWSSField strips any
        /// trailing slash that URI resolution adds.
        /// </summary>
        public bool _containsTrailingSlash;
        public string _description = string.Empty;
        /// <summary>
        /// Set when the URL contains the connection's PlatformPath. SetWSSField then resolves
        /// relative URLs against that path instead of the web URL.
        /// </summary>
        public bool _pubServerRelative;
        public string _url;

        public const int URL_SP_DB_COLUMN_LENGTH = 255;

        internal UrlField()
        {
        }

        internal UrlField(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema) : base(Connection, Web, SPField, ItemVersion, CaptureSchema)
        {
            if (ItemVersion != null)
            {
                this.extractUrlDetails(Connection, Web, SPField, ItemVersion);
            }
        }

        /// <summary>
        /// When the field has no value, _url becomes empty and the description and flags keep their
        /// defaults.
        /// </summary>
        private void extractUrlDetails(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion)
        {
            bool hasTrailingSlash = false;
            SPFieldUrlValue urlValue = null;
            if (ItemVersion[SPField.InternalName] != null)
            {
                urlValue = new SPFieldUrlValue(ItemVersion[SPField.InternalName].ToString());
            }
            if (urlValue != null)
            {
                string description = string.Empty;
                this._url = urlValue.Url;
                description = urlValue.Description;
                if (((this._url != null) && (this._url.Length > 0)) && this._url.EndsWith("/"))
                {
                    hasTrailingSlash = true;
                }
                Uri uri = new Uri(Web.GetSPWeb().Url);
                // Keeps only the scheme, host and port, so the check below compares authorities
                // and ignores the web's path.
                UriBuilder builder = new UriBuilder(uri.Scheme, uri.Host, uri.Port);
                uri = builder.Uri;
                Uri itemUri = null;
                try
                {
                    // A relative URL fails to parse here, which leaves itemUri null and the URL as
                    // written.
                    itemUri = new Uri(this._url);
                }
                catch (UriFormatException)
                {
                }
                this._pubServerRelative = this._url.TrimEnd(new char[] { '/' }).Contains(Connection.PlatformPath.TrimEnd(new char[] { '/' }));
                if (itemUri != null)
                {
                    if ((itemUri.Host.ToUpper() == "LOCALHOST") || (itemUri.Authority == uri.Authority))
                    {
                        this._url = itemUri.PathAndQuery;
                    }
                    else
                    {
                        // A URL on one of the web application's alternate access URLs is also made
                        // server-relative. URLs on other hosts stay absolute.
                        foreach (Microsoft.SharePoint.Administration.SPAlternateUrl alternateUrl in Web.GetSPWeb().Site.WebApplication.AlternateUrls)
                        {
                            if (alternateUrl.Uri.Authority == itemUri.Authority)
                            {
                                this._url = itemUri.PathAndQuery;
                                break;
                            }
                        }
                        if (!_url.Equals(itemUri.OriginalString.ToString(), StringComparison.InvariantCultureIgnoreCase)
                            && !this._url.StartsWith("/"))
                        {
                            _url = "/" + this._url;
                        }
                    }
                }
                try
                {
                    this._containsTrailingSlash = hasTrailingSlash;
                    // If Description is null, Trim throws, the catch absorbs it, and _description
                    // keeps its earlier value; the trailing-slash flag has already been set.
                    this._description = description.Trim();
                }
                catch
                {
                }
            }
            else
            {
                this._url = string.Empty;
            }
        }

        public override void SetWSSField()
        {
            SPFieldUrlValue urlValue;
            if (!string.IsNullOrEmpty(this._url))
            {
                // The document ID link keeps only its part from "_layouts" onward and is rebased
                // on Web.Url, adding a '/' when the URL lacks one.
                if (base.InternalName == "_dlc_DocIdUrl")
                {
                    string str = this._url.Substring(this._url.IndexOf("_layouts"));
                    if (Web.Url.EndsWith("/"))
                    {
                        this._url = Web.Url + str;
                    }
                    else
                    {
                        this._url = Web.Url + "/" + str;
                    }
                }
                Uri uri = null;
                bool isAbsolute = true;
                try
                {
                    // An absolute URL parses and is kept. A server-relative one throws here, which
                    // marks it for resolution below.
                    uri = new Uri(this._url);
                }
                catch (UriFormatException)
                {
                    isAbsolute = false;
                }
                var normalizedUrl = this._url;
                if (!Uri.IsWellFormedUriString(this._url, UriKind.RelativeOrAbsolute))
                {
                    // For the length check only, a malformed URL is unescaped, trimmed and has its
                    // spaces turned into '-'; _url itself is not changed.
                    normalizedUrl = Uri.UnescapeDataString(this._url).Trim().Replace(" ", "-");
                }
                // Resolves the URL against the same base used below and compares the result with
                // the 255-character limit.
                var urlTooLong = _pubServerRelative ?
                                    new Uri(new Uri(Connection.PlatformPath), normalizedUrl).OriginalString.Length > URL_SP_DB_COLUMN_LENGTH :
                                    new Uri(new Uri(Web.GetSPWeb().Url), normalizedUrl).OriginalString.Length > URL_SP_DB_COLUMN_LENGTH;
                if (!isAbsolute && !urlTooLong)
                {
                    try
                    {
                        if (this._pubServerRelative)
                        {
                            uri = new Uri(new Uri(Connection.PlatformPath), this._url);
                        }
                        else
                        {
                            uri = new Uri(new Uri(Web.GetSPWeb().Url), this._url);
                        }
                    }
                    catch (UriFormatException)
                    {
                    }
                }
                if (uri != null)
                {
                    this._url = uri.OriginalString.ToString();
                }
                if (((!this._containsTrailingSlash && (this._url != null)) && (this._url.Length > 0)) && this._url.EndsWith("/"))
                {
                    this._url = this._url.Substring(0, this._url.Length - 1);
                }
                this._url = this._url.Replace(" ", "%20");
            }
            // This runs even when _url is empty, so an empty link is written with the stored
            // description.
            urlValue = new SPFieldUrlValue();
            urlValue.Url = this._url;
            urlValue.Description = this._description;
            this.setValueInternal(urlValue);
            base.SetWSSField();
        }

        public override string XMLSchemaTemplate()
        {
            // Default URL field schema, whose ID, StaticName, Name and DisplayName hold
            // placeholder values.
            return "<Field Type=\"URL\" DisplayName=\"DisplayName\" Required=\"FALSE\" EnforceUniqueValues=\"FALSE\" Indexed=\"FALSE\" Format=\"Hyperlink\" ID=\"ID\" SourceID=\"{c0e1800d-6087-4604-81ac-10e4110540b5}\" StaticName=\"StaticName\" Name=\"Name\" RowOrdinal=\"0\" RowOrdinal2=\"0\"/>";
        }

        /// <summary>
        /// Both this field's schema and sourceXMLSchema need ID, StaticName, Name and DisplayName
        /// attributes on their root, or this throws. The result keeps this schema's other
        /// attributes, gets a new GUID as its ID, takes StaticName and Name from the source, and
        /// replaces _xmlSchema.
        /// </summary>
        public override void UpdateXMLSchema(string sourceXMLSchema)
        {
            XmlDocument sourceDocument = new XmlDocument();
            sourceDocument.LoadXml(sourceXMLSchema);
            XmlDocument targetDocument = new XmlDocument();
            targetDocument.LoadXml(this.XMLSchema);
            targetDocument.DocumentElement.Attributes.GetNamedItem("ID").InnerText = Guid.NewGuid().ToString();
            XmlAttribute staticNameAttribute = (XmlAttribute)targetDocument.DocumentElement.Attributes.GetNamedItem("StaticName");
            string innerText = ((XmlAttribute)sourceDocument.DocumentElement.Attributes.GetNamedItem("StaticName")).InnerText;
            staticNameAttribute.InnerText = innerText;
            XmlAttribute nameAttribute = (XmlAttribute)targetDocument.DocumentElement.Attributes.GetNamedItem("Name");
            string name = ((XmlAttribute)sourceDocument.DocumentElement.Attributes.GetNamedItem("Name")).InnerText;
            nameAttribute.InnerText = name;
            XmlAttribute displayNameAttribute = (XmlAttribute)targetDocument.DocumentElement.Attributes.GetNamedItem("DisplayName");
            // DisplayName is copied from the source's DisplayName attribute.
            string text = ((XmlAttribute)sourceDocument.DocumentElement.Attributes.GetNamedItem("DisplayName")).InnerText;
            displayNameAttribute.InnerText = text;
            this._xmlSchema = targetDocument.OuterXml;
        }

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // The base call is given "UrlMetadata" and SaveContents set to false; the URL is
            // written below.
            XmlElement element = base.SaveToXML(XmlDoc, XmlNamespace, "UrlMetadata", SchemaVersion, false);
            // This attribute cuts the description to its first 600 characters, so a 700-character
            // description loses its last 100. The Value child below carries it in full.
            element.Attributes.Append(XmlDoc.CreateAttribute("Description")).Value = this._description.Substring(0, (this._description.Length < 600) ? this._description.Length : 600);
            element.Attributes.Append(XmlDoc.CreateAttribute("TrailingSlash")).Value = XmlConvert.ToString(this._containsTrailingSlash);
            element.Attributes.Append(XmlDoc.CreateAttribute("ServerRelative")).Value = XmlConvert.ToString(this._pubServerRelative);
            if (!string.IsNullOrEmpty(this._url) & SaveContents)
            {
                // Version 3 and above write a Value child with Url and Description attributes, but
                // only when no Value child exists yet. Older versions put the URL in the element
                // text.
                if (SchemaVersion > 2)
                {
                    XmlElement newChild = null;
                    if (element["Value"] == null)
                    {
                        newChild = XmlDoc.CreateElement("Value", "urn:Brabefen-Entities/1");
                        newChild.Attributes.Append(XmlDoc.CreateAttribute("Url")).Value = this._url;
                        newChild.Attributes.Append(XmlDoc.CreateAttribute("Description")).Value = this._description;
                        element.AppendChild(newChild);
                    }
                    else
                    {
                        newChild = element["Value"];
                    }
                }
                else
                {
                    element.InnerText = this._url;
                }
            }
            return element;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // Both flag attributes must be present and valid, because XmlConvert.ToBoolean throws
            // on an empty string or any other text.
            base.LoadXML(Element, false, EntityFactory);

            this._containsTrailingSlash = XmlConvert.ToBoolean(Element.GetAttribute("TrailingSlash"));
            this._pubServerRelative = XmlConvert.ToBoolean(Element.GetAttribute("ServerRelative"));
            // The URL and description are read only from the Value child. Without that child, or
            // with LoadContents false, they keep their current values.
            if (LoadContents && (Element["Value"] != null))
            {
                this._url = Element["Value"].GetAttribute("Url");
                this._description = Element["Value"].GetAttribute("Description");
            }
        }
    }
}
