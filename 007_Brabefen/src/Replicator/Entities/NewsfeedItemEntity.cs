using System;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// Represents an item of the Newsfeed type.
    /// </summary>
    [Serializable]
    public class NewsfeedItemEntity : ReplicatorListItemEntity
    {

        #region Constants

        /// <summary>
        /// The same constant also appears as 13 on PageLibraryItemEntity, so each entity type has
        /// its own distinct id.
        /// </summary>
        public const int EntityEventId = 15;

        public const int MICROBLOG_TYPE_POST = 2;
        public const int MICROBLOG_TYPE_REPLY_POST = 4;

        public const string ENTITY_ELEMENT_NAME = "NewsfeedItemEntity";

        public const string MICROBLOG_TYPE_ATTRIBUTE_NAME = "MicroBlogType";
        public const string PARENT_POST_ITEM_LIST_ID_ATTRIBUTE_NAME = "ParentPostItemListID";
        public const string PEOPLE_LIST_ATTRIBUTE_NAME = "PeopleList";

        public const string POST_AUTHOR_ELEMENT_NAME = "PostAuthor";
        public const string CONTENT_ELEMENT_NAME = "Content";

        #endregion

        #region Fields

        [NonSerialized] private ReplicatorListItemEntity _parentReplicatorListItem;

        #endregion

        public NewsfeedItemEntity()
        {

        }

        #region Properties

        public ReplicatorListItemEntity ParentReplicatorListItem
        {
            get { return _parentReplicatorListItem; }
            set { _parentReplicatorListItem = value; }
        }

        public int MicroBlogType { get; set; }
        public Guid ParentPostItemListID { get; set; }
        public ReplicatorUserEntity PostAuthor { get; set; }
        public string Content { get; set; }
        public string PeopleList { get; set; }

        #endregion

        /// <summary>
        /// Attempts to save the replicator newsfeed changeitem (brabefen) format of data to an xml file.
        /// </summary>
        /// <param name="XmlDoc">The xml document referenced to save the data to</param>
        /// <param name="XmlNamespace">The namespace we should be saving the information to</param>
        /// <param name="ElementName">The element name being saved to</param>
        /// <param name="SchemaVersion">Development was not clear, but refers to the brabefen schema version being saved under.</param>
        /// <returns>The xml element containing all of the exported values.</returns>
        public override System.Xml.XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            XmlElement newElement = base.SaveToXML(XmlDoc, XmlNamespace, String.IsNullOrEmpty(ElementName) ? ENTITY_ELEMENT_NAME : ElementName, SchemaVersion, SaveContents);

            // With SaveContents false, only the base list item data is written, and none of the
            // post-specific attributes or elements are included.
            if (SaveContents)
            {
                newElement.Attributes.Append(XmlDoc.CreateAttribute(MICROBLOG_TYPE_ATTRIBUTE_NAME)).Value =
                    XmlConvert.ToString(MicroBlogType);

                // XmlConvert writes the Guid in its standard form, which XmlConvert.ToGuid reads
                // back on load.
                newElement.Attributes.Append(XmlDoc.CreateAttribute(PARENT_POST_ITEM_LIST_ID_ATTRIBUTE_NAME)).Value =
                    XmlConvert.ToString(ParentPostItemListID);
                // If PeopleList is null, the attribute value becomes an empty string, so it loads
                // back as "" rather than null.
                newElement.Attributes.Append(XmlDoc.CreateAttribute(PEOPLE_LIST_ATTRIBUTE_NAME)).Value = PeopleList;

                if (PostAuthor != null)
                {
                    // The author and content elements always use the entities namespace, not the
                    // XmlNamespace the caller passed in.
                    XmlElement postAuthorElement = PostAuthor.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1",
                        POST_AUTHOR_ELEMENT_NAME, SchemaVersion, SaveContents);
                    newElement.AppendChild(postAuthorElement);
                }

                ((XmlElement)newElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, CONTENT_ELEMENT_NAME,
                    "urn:Brabefen-Entities/1"))).InnerText = Content;
            }
            return newElement;
        }

        /// <summary>
        /// Attempts to load all details from the xml element into the the newsfeed changeitem object.
        /// </summary>
        /// <param name="Element">An xml element holding the export config details.</param>
        /// <param name="LoadContents">Whether to load the content from the xml element</param>
        /// <param name="EntityFactory">A class managing creating the entity from the xml element</param>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);

            // Every post-specific field is optional on load. A missing attribute or element leaves
            // the property at its current value.
            if (LoadContents)
            {
                if (Element.Attributes[MICROBLOG_TYPE_ATTRIBUTE_NAME] != null)
                {
                    MicroBlogType = XmlConvert.ToInt32(Element.Attributes[MICROBLOG_TYPE_ATTRIBUTE_NAME].Value);
                }

                if (Element.Attributes[PARENT_POST_ITEM_LIST_ID_ATTRIBUTE_NAME] != null)
                {
                    ParentPostItemListID = XmlConvert.ToGuid(Element.Attributes[PARENT_POST_ITEM_LIST_ID_ATTRIBUTE_NAME].Value);
                }

                if (Element.Attributes[PEOPLE_LIST_ATTRIBUTE_NAME] != null)
                {
                    PeopleList = Element.Attributes[PEOPLE_LIST_ATTRIBUTE_NAME].Value;
                }

                if (Element[POST_AUTHOR_ELEMENT_NAME] != null)
                {
                    var postAuthor = new ReplicatorUserEntity();
                    postAuthor.LoadXML(Element[POST_AUTHOR_ELEMENT_NAME], LoadContents, EntityFactory);
                    PostAuthor = postAuthor;
                }

                if (Element[CONTENT_ELEMENT_NAME] != null)
                {
                    Content = Element[CONTENT_ELEMENT_NAME].InnerText;
                }
            }
        }

    }
}
