/*
 * Carries a list data connection of a form as XML. The list's id and title and the content type go
 * into attributes, while the site URL, the list URL and the field list become rep child elements.
 * These adapters let a GUID or content type id found in the form definition be named by its list
 * title or content type name. The list entity resolved on this side is held only in memory.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities.InfoPath
{
    /// <summary>
    /// A SharePoint list data connection of a form (xsf:sharepointListAdapterRW): the site and
    /// list that it reads, the content type, and the list's fields that it uses.
    /// </summary>
    [Serializable]
    public class SharePointListAdapter : EntityBase
    {
        private const string SITE_URL_ELEMENT_NAME = "SiteURL";
        private const string RELATIVE_LIST_URL_ELEMENT_NAME = "RelativeListUrl";
        private const string FIELDS_ELEMENT_NAME = "Fields";
        private const string SHAREPOINT_LIST_ID_ATTRIBUTE_NAME = "SharePointListID";
        private const string SHAREPOINT_LIST_TITLE_ATTRIBUTE_NAME = "SharePointListTitle";
        private const string CONTENT_TYPE_NAME_ATTRIBUTE_NAME = "ContentTypeName";
        private const string CONTENT_TYPE_ID_ATTRIBUTE_NAME = "ContentTypeID";

        /// <summary>
        /// Kept out of binary serialization and not written by SaveToXML, so after either kind of
        /// round trip this is null until it is set again.
        /// </summary>
        [NonSerialized]
        private ReplicatorListEntity _sharePointList;

        public SPUrlEntity SiteURL { get; set; }

        public SPUrlEntity RelativeListUrl { get; set; }

        /// <summary>
        /// SPReference compares a GUID found in the form definition with this id, and on a match
        /// takes SharePointListTitle as its ListTitle.
        /// </summary>
        public Guid SharePointListID { get; set; }

        /// <summary>
        /// The list on this side; worked out again where the adapter is loaded.
        /// </summary>
        public ReplicatorListEntity SharePointList
        {
            get { return _sharePointList; }
            set { _sharePointList = value; }
        }

        public string SharePointListTitle { get; set; }

        public string ContentTypeName { get; set; }

        /// <summary>
        /// SPReference compares a content type id from the form with this value ignoring case, so
        /// "0x01AB" and "0x01ab" match, and on a match it takes ContentTypeName.
        /// </summary>
        public string ContentTypeID { get; set; }

        public List<SharePointListAdapterField> Fields { get; set; }

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            XmlElement element = base.SaveToXML(XmlDoc, XmlNamespace, InfoPathXml.QualifiedName(ElementName), SchemaVersion, SaveContents);
            XMLHelpers.SetAttribute<Guid>(XmlDoc, element, SHAREPOINT_LIST_ID_ATTRIBUTE_NAME, SharePointListID, false);
            XMLHelpers.SetAttribute<string>(XmlDoc, element, SHAREPOINT_LIST_TITLE_ATTRIBUTE_NAME, SharePointListTitle, false);
            XMLHelpers.SetAttribute<string>(XmlDoc, element, CONTENT_TYPE_NAME_ATTRIBUTE_NAME, ContentTypeName, false);
            XMLHelpers.SetAttribute<string>(XmlDoc, element, CONTENT_TYPE_ID_ATTRIBUTE_NAME, ContentTypeID, false);
            InfoPathXml.AppendEntity(XmlDoc, element, XmlNamespace, SITE_URL_ELEMENT_NAME, SiteURL, SchemaVersion);
            InfoPathXml.AppendEntity(XmlDoc, element, XmlNamespace, RELATIVE_LIST_URL_ELEMENT_NAME, RelativeListUrl, SchemaVersion);
            // Each field is written as a rep:Field child of rep:Fields; a null Fields list writes
            // nothing and reads back null, while an empty list reads back empty.
            InfoPathXml.AppendList(XmlDoc, element, XmlNamespace, FIELDS_ELEMENT_NAME, "Field", Fields, SchemaVersion);
            return element;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);
            // Each value is read back under the same constant it was written with, so renaming a
            // constant stops XML saved under the old name from loading.
            SharePointListID = XMLHelpers.GetAttributeValue<Guid>(Element, SHAREPOINT_LIST_ID_ATTRIBUTE_NAME, false);
            SharePointListTitle = XMLHelpers.GetAttributeValue<string>(Element, SHAREPOINT_LIST_TITLE_ATTRIBUTE_NAME, false);
            ContentTypeName = XMLHelpers.GetAttributeValue<string>(Element, CONTENT_TYPE_NAME_ATTRIBUTE_NAME, false);
            ContentTypeID = XMLHelpers.GetAttributeValue<string>(Element, CONTENT_TYPE_ID_ATTRIBUTE_NAME, false);
            SiteURL = InfoPathXml.ReadEntity<SPUrlEntity>(Element, SITE_URL_ELEMENT_NAME, EntityFactory);
            RelativeListUrl = InfoPathXml.ReadEntity<SPUrlEntity>(Element, RELATIVE_LIST_URL_ELEMENT_NAME, EntityFactory);
            // ReadList loads every element child of rep:Fields as a field, whatever its name.
            Fields = InfoPathXml.ReadList<SharePointListAdapterField>(Element, FIELDS_ELEMENT_NAME, EntityFactory);
        }
    }
}
