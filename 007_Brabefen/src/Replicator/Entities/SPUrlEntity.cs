using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Microsoft.SharePoint.Administration;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{	
    /// <summary>
	/// Entity for transferring URL responses
    /// </summary>
    [Serializable]
    public class SPUrlEntity : EntityBase, IUrlEntity
    {
        #region Member Attributes
        internal const string URL_ENTITY_NAME = "UrlEntity";
        internal const string URL_ATTRIBUTE_NAME = "Url";
        internal const string DESCRIPTION_ATTRIBUTE_NAME = "Description";
        internal const string SP_URL_ELEMENT_ELEMENT_NAME = "UrlEntity";
        internal const string ALTERNATE_URLS_ELEMENT_NAME = "AlternateUrls";
        internal const string ALTERNATE_URL_ELEMENT_NAME = "AlternateUrl";
        internal const string ALTERNATE_URL_URL_ZONE_ATTRIBUTE_NAME = "UrlZone";
        internal const string ALTERNATE_URL_URI_ATTRIBUTE_NAME = "Uri";
        internal const string IS_ABSOLUTE_URL_ATTRIBUTE_NAME = "IsAbsoluteUrl";
        internal const string SOURCE_SERVER_SITE_RELATIVE_URL_ATTRIBUTE_NAME = "SourceServerSiteRelativeUrl";
        internal const string ROOT_WEB_URL_ATTRIBUTE_NAME = "RootWebUrl";
        internal const string SOURCE_ROOT_WEB_URL_ATTRIBUTE_NAME = "SourceRootWebUrl";
        internal const string ABSOLUTE_URL_ATTRIBUTE_NAME = "AbsoluteUrl";
        internal const string RELATIVE_URL_ATTRIBUTE_NAME = "RelativeUrl";
        internal const string URL_ZONE_ATTRIBUTE_NAME = "UrlZone";
        internal const string URL_ZONE_INDEX_ATTRIBUTE_NAME = "UrlZoneIndex";
        #endregion

        #region SharePoint Properties
        /// <summary>
        /// F (full) for a full response URL. R (relative) for a
        /// relative response URL.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Description of this response URL entry.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Alternate URLs for a URL entry, one for each zone.
        /// </summary>
        public Hashtable AlternateUrls { get; set; }

        /// <summary>
        /// Alternate URL listing, as extracted from the values in <see cref="AlternateUrls"/>.
        /// </summary>
        public System.Collections.IList AlternateUrlListing { get; set; }

        /// <summary>
        /// True if this is an absolute (full) response URL.
        /// </summary>
        public bool IsAbsoluteUrl { get; set; }

        /// <summary>
        /// Absolute (full) URL
        /// </summary>
        public string AbsoluteUrl { get; set; }

        /// <summary>
        /// Relative URL
        /// </summary>
        public string RelativeUrl { get; set; }

        /// <summary>
        /// Server relative URL to the source.
        /// </summary>
        public string SourceServerSiteRelativeUrl { get; set; }

        /// <summary>
        /// Source absolute URL of the root web location in the root context of the URL entry.
        /// </summary>
        public string SourceRootWebUrl { get; set; }

        /// <summary>
        /// Absolute URL of the root web location in the root context of the URL entry.
        /// </summary>
        public string RootWebUrl { get; set; }

        /// <summary>
        /// Zone index of the URL.
        /// </summary>
        public int UrlZoneIndex { get; set; }

        /// <summary>
        /// Zone of the URL.
        /// </summary>
        public int UrlZone { get; set; }

        /// <summary>
        /// Context URL, which will be the Absolute URL or if not available the Relative URL.
        /// </summary>
        public string ContextUrl
        {
            get { return IsAbsoluteUrl ? AbsoluteUrl : RelativeUrl; }
        }

        /// <summary>
        /// Parent <see cref="ReplicatorWebEntity"/> of this URL entry.
        /// </summary>
        public ReplicatorWebEntity ParentWeb
        {
            get { return (ReplicatorWebEntity)ParentEntity; }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Default constructor
        /// </summary>
        public SPUrlEntity()
        {
           
        }
        #endregion

        #region EntityBase members

        /// <summary>
        /// Serializes the entity to an XML element within an XmlDocument.
        /// </summary>
        /// <param name="XmlDoc">XmlDocument for creating the element.</param>
        /// <param name="XmlNamespace">XML Namespace with which to save the entity [must not be null]</param>
        /// <param name="ElementName">Names the element that will be created.</param>
        /// <param name="SaveContents">True if only some key elements of the entity should be saved.</param>
	    /// <param name="SchemaVersion">Version of schema to use for saving entity to XML</param>
	    /// <returns>XmlElement representing the serialized entity.</returns>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            string elementName = SPUrlEntity.URL_ENTITY_NAME;
            if (!String.IsNullOrEmpty(ElementName))
                elementName = ElementName;

            // Create the replication entity
            if (elementName.IndexOf(':') == -1)
                elementName = string.Format("{0}:{1}", "rep", elementName);

            XmlElement entityElement = base.SaveToXML(XmlDoc, XmlNamespace, elementName, SchemaVersion, SaveContents);

            // SP specific content
            if (SaveContents)
            {
                // Url is written only when it is non-empty. LoadXML leaves Url unchanged when the
                // attribute is missing, so an empty Url does not overwrite the existing value on
                // load.
                if (!string.IsNullOrEmpty(Url))
                {
                    XmlAttribute urlAttribute = XmlDoc.CreateAttribute(Brabefen.Replicator.Entities.SPUrlEntity.URL_ATTRIBUTE_NAME);
                    urlAttribute.Value = Url;
                    entityElement.Attributes.Append(urlAttribute);
                }                

                XmlAttribute descriptionAttribute = XmlDoc.CreateAttribute(SPUrlEntity.DESCRIPTION_ATTRIBUTE_NAME);
                // Description is always written. If it is null, XmlAttribute stores it as an empty
                // value, so it loads back as an empty string rather than null.
                descriptionAttribute.Value = Description;
                entityElement.Attributes.Append(descriptionAttribute);

                // Alternate URLs
                string alternateUrlsElementName = string.Format("{0}:{1}", "rep", ALTERNATE_URLS_ELEMENT_NAME);
                XmlElement alternateUrlsElement = XMLHelpers.CreateElement(XmlDoc, alternateUrlsElementName, XmlNamespace);

                // The AlternateUrls container is added only when the table is non-null. When it is
                // absent, LoadXML keeps the previous AlternateUrls and AlternateUrlListing instead
                // of clearing them.
                if (AlternateUrls != null)
                {
                    foreach (DictionaryEntry altUrl in AlternateUrls)
                    {
                        string alternateUrlElementName = string.Format("{0}:{1}", "rep", ALTERNATE_URL_ELEMENT_NAME);
                        XmlElement alternateUrlElement = XMLHelpers.CreateElement(XmlDoc, alternateUrlElementName, XmlNamespace);
                        
                        XmlAttribute urlZone = XmlDoc.CreateAttribute(ALTERNATE_URL_URL_ZONE_ATTRIBUTE_NAME);
                        // The key's ToString gives the zone name, such as "Default" for an
                        // SPUrlZone key. LoadXML parses it back with Enum.Parse, so keys must be
                        // SPUrlZone values or their names, or the load throws.
                        urlZone.Value = altUrl.Key.ToString();
                        alternateUrlElement.Attributes.Append(urlZone);

                        XmlAttribute uri = XmlDoc.CreateAttribute(ALTERNATE_URL_URI_ATTRIBUTE_NAME);
                        uri.Value = altUrl.Value.ToString();
                        alternateUrlElement.Attributes.Append(uri);

                        alternateUrlsElement.AppendChild(alternateUrlElement);
                    }

                    entityElement.AppendChild(alternateUrlsElement);
                }

                // IsAbsoluteUrl
                XmlAttribute isAbsoluteUrlAttribute = XmlDoc.CreateAttribute(IS_ABSOLUTE_URL_ATTRIBUTE_NAME);
                // XmlConvert writes "true" or "false", which XmlConvert.ToBoolean reads back
                // during load.
                isAbsoluteUrlAttribute.Value = XmlConvert.ToString(IsAbsoluteUrl);
                entityElement.Attributes.Append(isAbsoluteUrlAttribute);

                // SourceServerSiteRelativeUrl
                XmlAttribute sourceServerSiteRelativeUrlAttribute = XmlDoc.CreateAttribute(SOURCE_SERVER_SITE_RELATIVE_URL_ATTRIBUTE_NAME);
                sourceServerSiteRelativeUrlAttribute.Value = SourceServerSiteRelativeUrl;
                entityElement.Attributes.Append(sourceServerSiteRelativeUrlAttribute);

                // RootWebUrl
                XmlAttribute rootWebUrlAttribute = XmlDoc.CreateAttribute(ROOT_WEB_URL_ATTRIBUTE_NAME);
                rootWebUrlAttribute.Value = RootWebUrl;
                entityElement.Attributes.Append(rootWebUrlAttribute);

                // SourceRootWebUrl
                XmlAttribute sourceRootWebUrlAttribute = XmlDoc.CreateAttribute(SOURCE_ROOT_WEB_URL_ATTRIBUTE_NAME);
                sourceRootWebUrlAttribute.Value = SourceRootWebUrl;
                entityElement.Attributes.Append(sourceRootWebUrlAttribute);

                // AbsoluteUrl
                XmlAttribute absoluteUrlAttribute = XmlDoc.CreateAttribute(ABSOLUTE_URL_ATTRIBUTE_NAME);
                absoluteUrlAttribute.Value = AbsoluteUrl;
                entityElement.Attributes.Append(absoluteUrlAttribute);

                // RelativeUrl
                XmlAttribute relativeUrlAttribute = XmlDoc.CreateAttribute(RELATIVE_URL_ATTRIBUTE_NAME);
                relativeUrlAttribute.Value = RelativeUrl;
                entityElement.Attributes.Append(relativeUrlAttribute);

                // UrlZone
                XmlAttribute urlZoneAttribute = XmlDoc.CreateAttribute(URL_ZONE_ATTRIBUTE_NAME);
                // The zone is stored as a number, not as a name, unlike the UrlZone attributes on
                // the alternate URL elements.
                urlZoneAttribute.Value = XmlConvert.ToString(UrlZone);
                entityElement.Attributes.Append(urlZoneAttribute);

                // UrlZoneIndex
                XmlAttribute urlZoneIndexAttribute = XmlDoc.CreateAttribute(URL_ZONE_INDEX_ATTRIBUTE_NAME);
                urlZoneIndexAttribute.Value = XmlConvert.ToString(UrlZoneIndex);
                entityElement.Attributes.Append(urlZoneIndexAttribute);
            }
            return entityElement;
        }

        /// <summary>
        /// Constructs the Entity based on the XmlElement passed in
        /// </summary>
        /// <param name="Element">XmlElement to be used to initialize the entity in InnerXml format.</param>
        /// <param name="LoadContents">True if only some key elements of the entity should be loaded.</param>
        /// <param name="EntityFactory">Factory for generating entities during load</param>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);

            // When LoadContents is false, only the base class data is read, which mirrors
            // SaveToXML skipping this content when SaveContents is false.
            if (LoadContents)
            {
                // SP specific content
                if (Element.Attributes[SPUrlEntity.URL_ATTRIBUTE_NAME] != null)
                    Url = (Element.Attributes[SPUrlEntity.URL_ATTRIBUTE_NAME]).Value;

                if(Element.Attributes[DESCRIPTION_ATTRIBUTE_NAME] != null)
                    Description = (Element.Attributes[DESCRIPTION_ATTRIBUTE_NAME]).Value;

                string alternateUrlsElementName = string.Format("{0}:{1}", "rep", ALTERNATE_URLS_ELEMENT_NAME);
                XmlElement alternateUrlsElement = Element[alternateUrlsElementName];
                if (alternateUrlsElement != null)
                {
                    AlternateUrls = new Hashtable();
                    // Both collections are rebuilt together from the same entries.
                    // AlternateUrlListing keeps the document order, which the Hashtable does not
                    // preserve.
                    AlternateUrlListing = new List<KeyValuePair<SPUrlZone, string>>();
                    foreach (XmlElement alternateUrlElement in alternateUrlsElement.ChildNodes)
                    {
                        // An element with no zone attribute is skipped completely. An element with
                        // no Uri attribute still loads, with an empty string as its value.
                        if (alternateUrlElement.Attributes[ALTERNATE_URL_URL_ZONE_ATTRIBUTE_NAME] != null)
                        {
                            SPUrlZone zone = (SPUrlZone)Enum.Parse(typeof(SPUrlZone), alternateUrlElement.Attributes[ALTERNATE_URL_URL_ZONE_ATTRIBUTE_NAME].Value);
                            string uriValue = string.Empty;
                            if (alternateUrlElement.Attributes[ALTERNATE_URL_URI_ATTRIBUTE_NAME] != null)
                                uriValue = alternateUrlElement.Attributes[ALTERNATE_URL_URI_ATTRIBUTE_NAME].Value;
                            // A zone that appears twice throws on Hashtable.Add, and
                            // AlternateUrlListing has not yet received that duplicate.
                            AlternateUrls.Add(zone, uriValue);
                            AlternateUrlListing.Add(new KeyValuePair<SPUrlZone, string>(zone, uriValue));
                        }
                    }
                }

                if (Element.Attributes[IS_ABSOLUTE_URL_ATTRIBUTE_NAME] != null)
                    IsAbsoluteUrl = XmlConvert.ToBoolean(Element.Attributes[IS_ABSOLUTE_URL_ATTRIBUTE_NAME].Value);

                if (Element.Attributes[SOURCE_SERVER_SITE_RELATIVE_URL_ATTRIBUTE_NAME] != null)
                    SourceServerSiteRelativeUrl = (Element.Attributes[SOURCE_SERVER_SITE_RELATIVE_URL_ATTRIBUTE_NAME]).Value;

                if (Element.Attributes[ROOT_WEB_URL_ATTRIBUTE_NAME] != null)
                    RootWebUrl = (Element.Attributes[ROOT_WEB_URL_ATTRIBUTE_NAME]).Value;

                if (Element.Attributes[SOURCE_ROOT_WEB_URL_ATTRIBUTE_NAME] != null)
                    SourceRootWebUrl = (Element.Attributes[SOURCE_ROOT_WEB_URL_ATTRIBUTE_NAME]).Value;

                if (Element.Attributes[ABSOLUTE_URL_ATTRIBUTE_NAME] != null)
                    AbsoluteUrl = (Element.Attributes[ABSOLUTE_URL_ATTRIBUTE_NAME]).Value;

                if (Element.Attributes[RELATIVE_URL_ATTRIBUTE_NAME] != null)
                    RelativeUrl = (Element.Attributes[RELATIVE_URL_ATTRIBUTE_NAME]).Value;

                if (Element.Attributes[URL_ZONE_ATTRIBUTE_NAME] != null)
                    UrlZone = XmlConvert.ToInt32(Element.Attributes[URL_ZONE_ATTRIBUTE_NAME].Value);

                if (Element.Attributes[URL_ZONE_INDEX_ATTRIBUTE_NAME] != null)
                    UrlZoneIndex = XmlConvert.ToInt32(Element.Attributes[URL_ZONE_INDEX_ATTRIBUTE_NAME].Value);
            }
        }
        #endregion
    }
}
