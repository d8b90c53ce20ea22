using Brabefen.Entities;
using System;
using System.Xml;

namespace Brabefen.Replicator.Entities.LookAndFeel
{
    /// <summary>
    /// An entity representing a SharePoint site theme.  Themes are attributes of publishing sites.
    /// </summary>
    [System.Serializable]
    public class SiteThemeEntity : EntityBase
    {
        #region "Constants"
        internal const string SITE_THEME_ENTITY_NAME = "SiteThemeEntity";
        private const string THEME = "Theme";
        private const string THEME_URL = "ThemeUrl";
        private const string THEME_CUSTOMIZED = "ThemeCustomized";
        private const string IS_INHERITTING = "IsInheritting";
        private const string SOURCE_SHAREPOINT_VERSION = "SourceSharePointVersion";
        private const string MASTER_URL = "MasterUrl";
        private const string COLOR_PALETTE_URL = "ColorPaletteUrl";
        private const string FONT_SCHEMA_URL = "FontSchemeUrl";
        private const string IMAGE_URL = "ImageUrl";
        private const string IMAGE_FILE_NAME = "ImageFileName";
        private const string THEMED_CSS_FOLDER_URL = "ThemedCssFolderUrl";
        private const string BACKGROUND_IMAGE_FILE = "BackgroundImageFile";
        private const string THEME_SHARED = "ThemeShared";
        #endregion

        #region "Constructors"

        /// <summary>
        /// Initializes a new instance of the <see cref="SiteThemeEntity"/> class.
        /// </summary>
        public SiteThemeEntity() { }
        #endregion

        #region "Properties"
        /// <summary>
        /// The Url of the Theme page in SPQuery form.
        /// </summary>
        public SPUrlEntity ThemeUrl { get; set; }
        /// <summary>
        /// Whether or not the theme is customized (diverged from the Master Url).
        /// </summary>
        public bool ThemeCustomized { get; set; }
        /// <summary>
        /// Whether or not this theme is inherited from a parent publishing site.
        /// </summary>
        public bool IsInheritting { get; set; }
        /// <summary>
        /// Version of the SharePoint site where this source theme was retrieved.
        /// </summary>
        public Version SourceSharePointVersion { get; set; }
        /// <summary>
        /// The Url of the theme's Site Master Page specified by the theme.
        /// </summary>
        public SPUrlEntity MasterUrl { get; set; }
        /// <summary>
        /// The Url of the theme's specified color palette cascading style sheet(CSS).
        /// </summary>
        public SPUrlEntity ColorPaletteUrl { get; set; }
        /// <summary>
        /// The Url of the theme's spefified font scheme css file.
        /// </summary>
        public SPUrlEntity FontSchemeUrl { get; set; }
        /// <summary>
        /// The relative path of the theme's specified background image file. This does not show up in all themes.
        /// </summary>
        public SPUrlEntity ImageUrl { get; set; }
        /// <summary>
        /// The name of the theme's specified background image file. This does not show up in all themes.
        /// </summary>
        public string ImageFileName { get; set; }
        /// <summary>
        /// The relative folder path that stores the theme's background image and CSS files. 
        /// Note: If the theme's CSS file does not include the suffix “.generated.css” then it is a picture theme that is cusomized and does not have a generated themes folder.
        /// </summary>
        public string ThemedCssFolderUrl { get; set; }
        /// <summary>
        /// The theme's background picture in bytes. This is only used when the theme does not rely on a background image file, such as a generated theme.
        /// </summary>
        public byte[] BackgroundImageFile { get; set; }
        /// <summary>
        /// Is the theme shared with child sites in the hierarchy.  Always false unless it's a root theme.
        /// </summary>
        public bool ThemeShared { get; set; }
        #endregion

        #region "Methods"

        /// <summary>
        /// Serializes the entity to XML.
        /// </summary>
        /// <param name="XmlDoc">The XML document.</param>
        /// <param name="XmlNamespace">The XML namespace.</param>
        /// <param name="ElementName">Name of the element.</param>
        /// <param name="SchemaVersion">The schema version.</param>
        /// <param name="SaveContents">if set to <c>true</c> contents are also saved, not just the metadata.</param>
        /// <returns></returns>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // The element name and namespace fall back to these defaults when the caller passes
            // null or empty values.
            string sEntityName = SITE_THEME_ENTITY_NAME;
            string sNamespace = "urn:Brabefen-Replicator/1"; // XML Namespaces are URIs, so why not?

            if (!string.IsNullOrEmpty(ElementName))
                sEntityName = ElementName;
            if (!string.IsNullOrEmpty(XmlNamespace))
                sNamespace = XmlNamespace;

		    XmlElement xeSiteTheme;
            // The base class creates the element first. Everything below only adds children and
            // attributes to it, so the base data is written even when SaveContents is false.
            xeSiteTheme = base.SaveToXML(XmlDoc, sNamespace, sEntityName, SchemaVersion, SaveContents);

            // With SaveContents false, only the base metadata is written. All theme settings are
            // left out, and loading that element later leaves the properties at their defaults.
            if (SaveContents)
            {
                // The URL-valued settings are written as child elements, each saved by its own
                // entity under the shared namespace. A null URL produces no element, so loading
                // leaves that property null rather than creating an empty entity.
                if (ThemeUrl != null)
                {
                    XmlElement xeTheme = ThemeUrl.SaveToXML(XmlDoc, sNamespace, THEME_URL, SchemaVersion, SaveContents);
                    xeSiteTheme.AppendChild(xeTheme);
                }
                (xeSiteTheme.Attributes.Append(XmlDoc.CreateAttribute(THEME_CUSTOMIZED))).Value = XmlConvert.ToString(this.ThemeCustomized);
                (xeSiteTheme.Attributes.Append(XmlDoc.CreateAttribute(IS_INHERITTING))).Value = XmlConvert.ToString(this.IsInheritting);
                // Version.ToString gives dotted text such as "15.0.4569.1000", which the Version
                // constructor parses back on load. It is written only when a version is known.
                if (this.SourceSharePointVersion != null)
					(xeSiteTheme.Attributes.Append(XmlDoc.CreateAttribute(SOURCE_SHAREPOINT_VERSION))).Value = this.SourceSharePointVersion.ToString();
                if (this.MasterUrl != null)
                {
                    XmlElement xeMaster = MasterUrl.SaveToXML(XmlDoc, sNamespace, MASTER_URL, SchemaVersion, SaveContents);
                    xeSiteTheme.AppendChild(xeMaster);
                }
                if (ColorPaletteUrl != null)
                {
                    XmlElement xePalette = ColorPaletteUrl.SaveToXML(XmlDoc, sNamespace, COLOR_PALETTE_URL, SchemaVersion, SaveContents);
                    xeSiteTheme.AppendChild(xePalette);
                }
                if (FontSchemeUrl != null)
                {
                    XmlElement xeFontSchema = FontSchemeUrl.SaveToXML(XmlDoc, sNamespace, FONT_SCHEMA_URL, SchemaVersion, SaveContents);
                    xeSiteTheme.AppendChild(xeFontSchema);
                }
                if (this.ImageUrl != null)
                {
                    XmlElement xeImageUrl = ImageUrl.SaveToXML(XmlDoc, sNamespace, IMAGE_URL, SchemaVersion, SaveContents);
                    xeSiteTheme.AppendChild(xeImageUrl);
                }
                // The string settings are stored as attributes and written only when non-null. An
                // empty string is still written and is read back as an empty string, not null.
                if (this.ImageFileName != null)
                    (xeSiteTheme.Attributes.Append(XmlDoc.CreateAttribute(IMAGE_FILE_NAME))).Value = this.ImageFileName;
                if (ThemedCssFolderUrl != null)
                    (xeSiteTheme.Attributes.Append(XmlDoc.CreateAttribute(THEMED_CSS_FOLDER_URL))).Value = this.ThemedCssFolderUrl;
                if (BackgroundImageFile != null)
                    (xeSiteTheme.Attributes.Append(XmlDoc.CreateAttribute(BACKGROUND_IMAGE_FILE))).Value = Convert.ToBase64String(this.BackgroundImageFile);
                (xeSiteTheme.Attributes.Append(XmlDoc.CreateAttribute(THEME_SHARED))).Value = XmlConvert.ToString(this.ThemeShared);
            }

            return xeSiteTheme;
        }

        /// <summary>
        /// Deserializes the object from XML.
        /// </summary>
        /// <param name="Element">the Xml Element</param>
        /// <param name="LoadContents">Whether to proceed with contents of element</param>
        /// <param name="EntityFactory">Object used in generating classes</param>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // The base class loads its own data first, so the theme fields are applied on top of
            // it.
            base.LoadXML(Element, LoadContents, EntityFactory);

            if (LoadContents)
            {
                // Child elements are looked up by the qualified name "rep:ThemeUrl", so they are
                // found only when the document binds this namespace to the "rep" prefix. The
                // namespace passed to SaveToXML does not change this lookup.
                string sThemeUrlNodeName = string.Format("{0}:{1}", "rep", THEME_URL);
                // The XmlElement indexer returns only the first matching child, so any duplicate
                // elements are ignored.
                if (Element[sThemeUrlNodeName] != null)
                {
                    // A new entity is created only when its element is present. Otherwise the
                    // existing property value is left unchanged.
                    this.ThemeUrl = new SPUrlEntity();
                    this.ThemeUrl.LoadXML(Element[sThemeUrlNodeName], LoadContents, EntityFactory);
                }
                // A missing attribute leaves the current value untouched instead of resetting it.
                // XmlConvert.ToBoolean throws FormatException on text other than true, false, 1 or
                // 0.
                if (Element.Attributes[THEME_CUSTOMIZED] != null)
                    this.ThemeCustomized = XmlConvert.ToBoolean(Element.Attributes[THEME_CUSTOMIZED].Value);
                if (Element.Attributes[IS_INHERITTING] != null)
                    this.IsInheritting = XmlConvert.ToBoolean(Element.Attributes[IS_INHERITTING].Value);
                // The Version constructor throws on text that is not two to four dot-separated
                // non-negative integers, for example "15".
                if (Element.Attributes[SOURCE_SHAREPOINT_VERSION] != null)
                    this.SourceSharePointVersion = new Version(Element.Attributes[SOURCE_SHAREPOINT_VERSION].Value);

                // The same "rep" prefix rule applies to MasterUrl and to the other URL child
                // elements below.
                string sMasterUrlNodeName = string.Format("{0}:{1}", "rep", MASTER_URL);
                if (Element[sMasterUrlNodeName] != null)
                {
                    this.MasterUrl = new SPUrlEntity();
                    this.MasterUrl.LoadXML(Element[sMasterUrlNodeName], LoadContents, EntityFactory);
                }
                string sColorUrlNodeName = string.Format("{0}:{1}", "rep", COLOR_PALETTE_URL);
                if (Element[sColorUrlNodeName] != null)
                {
                    this.ColorPaletteUrl = new SPUrlEntity();
                    this.ColorPaletteUrl.LoadXML(Element[sColorUrlNodeName], LoadContents, EntityFactory);
                }
                string sFontSchemeNodeName = string.Format("{0}:{1}", "rep", FONT_SCHEMA_URL);
                if (Element[sFontSchemeNodeName] != null)
                {
                    this.FontSchemeUrl = new SPUrlEntity();
                    this.FontSchemeUrl.LoadXML(Element[sFontSchemeNodeName], LoadContents, EntityFactory);
                }
                string sImageUrlNodeName = string.Format("{0}:{1}", "rep", IMAGE_URL);
                if (Element[sImageUrlNodeName] != null)
                {
                    this.ImageUrl = new SPUrlEntity();
                    this.ImageUrl.LoadXML(Element[sImageUrlNodeName], LoadContents, EntityFactory);
                }
                // The attribute value is copied as-is. An absent attribute keeps the previous
                // value.
                if (Element.Attributes[IMAGE_FILE_NAME] != null)
                    this.ImageFileName = Element.Attributes[IMAGE_FILE_NAME].Value;
                if (Element.Attributes[THEMED_CSS_FOLDER_URL] != null)
                    this.ThemedCssFolderUrl = Element.Attributes[THEMED_CSS_FOLDER_URL].Value;
                if (Element.Attributes[BACKGROUND_IMAGE_FILE] != null)
                    this.BackgroundImageFile = Convert.FromBase64String(Element.Attributes[BACKGROUND_IMAGE_FILE].Value);
                // ThemeShared is read last, so a malformed value here throws only after all
                // earlier fields have already been assigned.
                if (Element.Attributes[THEME_SHARED] != null)
                    this.ThemeShared = XmlConvert.ToBoolean(Element.Attributes[THEME_SHARED].Value);
            }
        }
        #endregion
    }
}
