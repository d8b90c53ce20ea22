using System;
using System.Collections.Generic;
using System.Xml;
using Brabefen;
using Brabefen.Entities;
using Brabefen.Replicator.Entities.Social;


namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// Entity which holds information about a social comment or social tag
    /// </summary>
    [Serializable]
    public class SocialDataEntity : EntityBase
    {
        #region Public Types
        /// <summary>
        /// Enumaoration describing all the types of social data supported by the product
        /// </summary>
        public enum SocialDataTypes
        {
            /// <summary>
            /// Social Comments
            /// </summary>
            SocialComment = 1,

            /// <summary>
            /// Social Tags
            /// </summary>
            SocialTag = 2,

            /// <summary>
            /// Social Rating
            /// </summary>
            SocialRating = 3,

            /// <summary>
            /// For parameter purposes only, nothing will be returned if you call this method of Enum AllType
            /// </summary>
            AllType = -1
        };

        /// <summary>
        /// The Xml Element Name of this entity
        /// </summary>
        public const string ENTITY_ELEMENT_NAME = "SocialDataEntity";
        #endregion Public Types

        #region Private Constants

        /// <summary>
        /// Xml element name representing USER_ID
        /// </summary>
        private const string USER_ID = "UserID";

        /// <summary>
        /// Xml element name representing SOCIAL_DATA_TYPE
        /// </summary>
        private const string SOCIAL_DATA_TYPE = "SocialDataType";

        /// <summary>
        /// XML attribute holding the deleted social content text; written from
        /// DeletedSocialDataInfo and passed back into it on load.
        /// </summary>
        private const string DELETED_SOCIAL_CONTENT = "DeletedSocialContent";

        /// <summary>
        /// Child element name for the user who owned deleted social data; written only when
        /// DeletedSocialDataInfo has a user.
        /// </summary>
        private const string DELETED_USER_OWNER = "DeletedUserOwner";

        /// <summary>
        /// XML attribute holding the earlier text of the social data.
        /// </summary>
        private const string OLD_SOCIAL_DATA = "OldSocialData";

        /// <summary>
        /// Xml element name representing SP_ITEM_URL
        /// </summary>
        private const string SP_ITEM_URL = "SPItemUrl";

        /// <summary>
        /// Xml element name representing SPECIFIC_ITEM
        /// </summary>
        private const string SPECIFIC_ITEM = "SpecificItem";

        /// <summary>
        /// Xml element name representing OWNER_LIST_NAME
        /// </summary>
        private const string OWNER_LIST_NAME = "OwnerListName";

        /// <summary>
        /// Xml element name representing OWNER_LIST_VIEW_SITE
        /// </summary>
        private const string OWNER_LIST_VIEW_SITE = "OwnerListViewSite";

        /// <summary>
        /// Xml element name representing OWNER_SITE
        /// </summary>
        private const string OWNER_SITE = "OwnerSite";

        /// <summary>
        /// Xml element name representing OWNER_LIST_ITEM
        /// </summary>
        private const string OWNER_LIST_ITEM = "OwnerListItem";

        /// <summary>
        /// Child element wrapping the comment entities; written only when there is at least one
        /// comment.
        /// </summary>
        private const string COMMENTS = "Comments";

        /// <summary>
        /// Child element wrapping the tag entities; written only when there is at least one tag.
        /// </summary>
        private const string TAGS = "Tags";

        /// <summary>
        /// Child element wrapping the rating entities; written only when there is at least one
        /// rating.
        /// </summary>
        private const string RATINGS = "Ratings";
        #endregion Private Constants

        #region Private Variables

        /// <summary>
        /// Stays null until assigned or loaded; SaveToXML reads it without a null check, so it must
        /// be set before saving.
        /// </summary>
        private DeletedSocialDataInfo deletedSocialDataInfo;

        private string _OldSocialData = string.Empty;

        private string _SPItemUrl = string.Empty;

        /// <summary>
        /// -1 marks a user ID that was never set or loaded.
        /// </summary>
        private int _userID = -1;

        /// <summary>
        /// -1 matches no SocialDataTypes member, so it marks an unset type.
        /// </summary>
        private int _socialDataType = -1;

        private string _specificItem = string.Empty;

        private string _ownerSite = string.Empty;

        /// <summary>
        /// Left null by default, unlike the string fields above; SaveToXML skips its attribute when
        /// null.
        /// </summary>
        private string _ownerListName;

        private string _ownerListViewSite;

        private ReplicatorListItemEntity _ownerListItem;

        /// <summary>
        /// Null and empty lists both produce no Comments element; LoadXML creates a list only if
        /// that element exists.
        /// </summary>
        private List<SocialCommentEntity> _comments;

        private List<SocialRatingEntity> _ratings;

        private List<SocialTagEntity> _tags;
        #endregion Private Variables

        #region Public Properties
        /// <summary>
        /// Gets and sets the deletion info of the attribute user.
        /// </summary>
        public DeletedSocialDataInfo DeletedSocialDataInfo
        {
            get
            {
                return this.deletedSocialDataInfo;
            }
            set
            {
                this.deletedSocialDataInfo = value;
            }
        }

        /// <summary>
        /// Gets and sets the old text comment of the item
        /// </summary>
        public string OldSocialData
        {
            get
            {
                return (_OldSocialData);
            }
            set
            {
                _OldSocialData = value;
            }
        }

        /// <summary>
        /// Gets and sets the url of the item that has been commented on
        /// </summary>
        public string SPItemUrl
        {
            get
            {
                return (_SPItemUrl);
            }
            set
            {
                _SPItemUrl = value;
            }
        }

        /// <summary>
        /// Gets and sets ID of the user
        /// </summary>
        /// <value>An integer</value>        
        public int UserID
        {
            get
            {
                return _userID;
            }
            set
            {
                _userID = value;
            }
        } //eo UserID

        /// <summary>
        /// Gets and sets social data type
        /// </summary>
        /// <value>An integer</value>        
        public int SocialDataType
        {
            get
            {
                return _socialDataType;
            }
            set
            {
                _socialDataType = value;
            }
        } //eo SocialDataType

        /// <summary>
        /// Name of the item that contains the comment
        /// </summary>        
        public string SpecificItem
        {
            get
            {
                return _specificItem;
            }
            set
            {
                _specificItem = value;
            }
        } //eo SpecificItem

        /// <summary>
        /// The list name that contains the sharepoint item
        /// </summary>
        public string OwnerListName
        {
            get
            {
                return _ownerListName;
            }
            set
            {
                _ownerListName = value;
            }
        } //eo OwnerListName

        /// <summary>
        /// The list view of the item's site
        /// </summary>
        public string OwnerListViewSite
        {
            get
            {
                return _ownerListViewSite;
            }
            set
            {
                _ownerListViewSite = value;
            }
        } //eo OwnerListViewSite

        /// <summary>
        /// The site of the item that contain the comment
        /// </summary>        
        public string OwnerSite
        {
            get
            {
                return _ownerSite;
            }
            set
            {
                _ownerSite = value;
            }
        } //eo OwnerSite

        /// <summary>
        /// The list item in the SharePoint Item that contain the comments
        /// </summary>
        public ReplicatorListItemEntity OwnerListItem
        {
            get
            {
                return _ownerListItem;
            }
            set
            {
                _ownerListItem = value;
            }
        } //eo OwnerListItem

        /// <summary>
        /// Gets and sets the comments for the item
        /// </summary>
        public List<SocialCommentEntity> Comments
        {
            get
            {
                return _comments;
            }
            set
            {
                _comments = value;
            }
        } //eo Comments

        /// <summary>
        /// Gets and sets the ratings for the item
        /// </summary>
        public List<SocialRatingEntity> Ratings
        {
            get
            {
                return _ratings;
            }
            set
            {
                _ratings = value;
            }
        } //eo Ratings

        /// <summary>
        /// Gets and sets the tags of the item
        /// </summary>
        public List<SocialTagEntity> Tags
        {
            get
            {
                return _tags;
            }
            set
            {
                _tags = value;
            }
        } //eo Tags
        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Serializes variable values to Xml element.
        /// </summary>
        /// <param name="XmlDoc">Xml Document being read.</param>
        /// <param name="XmlNamespace">Namespace URI for this element.</param>
        /// <param name="ElementName">The name of this element.</param>
        /// <param name="SchemaVersion">Schema version being written.</param>      
        /// <returns>Element, null if serialization fails</returns>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            string entityElement = ENTITY_ELEMENT_NAME;//NONLOC
            string nsURI = "urn:Brabefen-Replicator/1";//NONLOC
            if (!string.IsNullOrEmpty(ElementName))
            {
                entityElement = ElementName;
            }
            if (!string.IsNullOrEmpty(XmlNamespace))
            {
                nsURI = XmlNamespace;
            }
            // Only the default replicator namespace gets the "rep" prefix; with any other
            // namespace the name stays unprefixed.
            if (nsURI == "urn:Brabefen-Replicator/1")//NONLOC
            {
                entityElement = string.Format("{0}:{1}", "rep", entityElement);//NONLOC
            }
            // The base class creates the root element; everything after this is added onto it.
            XmlElement nodeEntityRoot = base.SaveToXML(XmlDoc, nsURI, entityElement, SchemaVersion, SaveContents); //eo Define specific element            
            //Fill in attributes
            nodeEntityRoot.Attributes.Append(XmlDoc.CreateAttribute(USER_ID)).Value = XmlConvert.ToString(UserID);
            nodeEntityRoot.Attributes.Append(XmlDoc.CreateAttribute(SOCIAL_DATA_TYPE)).Value = XmlConvert.ToString(SocialDataType);
            // DeletedSocialDataInfo is dereferenced with no null check, so it must be assigned
            // before saving.
            nodeEntityRoot.Attributes.Append(XmlDoc.CreateAttribute(DELETED_SOCIAL_CONTENT)).Value = DeletedSocialDataInfo.SocialContent;
            nodeEntityRoot.Attributes.Append(XmlDoc.CreateAttribute(OLD_SOCIAL_DATA)).Value = OldSocialData;
            nodeEntityRoot.Attributes.Append(XmlDoc.CreateAttribute(SP_ITEM_URL)).Value = SPItemUrl;
            nodeEntityRoot.Attributes.Append(XmlDoc.CreateAttribute(SPECIFIC_ITEM)).Value = SpecificItem;
            // OwnerListName is the only string attribute skipped when null; on load it stays unset
            // if the attribute is missing.
            if (OwnerListName != null)
            {
                nodeEntityRoot.Attributes.Append(XmlDoc.CreateAttribute(OWNER_LIST_NAME)).Value = OwnerListName;
            }

            nodeEntityRoot.Attributes.Append(XmlDoc.CreateAttribute(OWNER_LIST_VIEW_SITE)).Value = OwnerListViewSite;
            nodeEntityRoot.Attributes.Append(XmlDoc.CreateAttribute(OWNER_SITE)).Value = OwnerSite;
            // The deleted owner is written only when present, and LoadXML rebuilds
            // DeletedSocialDataInfo only when this element exists.
            if (this.DeletedSocialDataInfo.User != null)
            {
                nodeEntityRoot.AppendChild(this.DeletedSocialDataInfo.User.SaveToXML(XmlDoc, nsURI, DELETED_USER_OWNER, SchemaVersion, SaveContents));
            }
            ////Fill in nodes
            if (OwnerListItem != null)
            {
                // Written under the unprefixed OwnerListItem name, which LoadXML looks for first.
                nodeEntityRoot.AppendChild(OwnerListItem.SaveToXML(XmlDoc, nsURI, OWNER_LIST_ITEM, SchemaVersion, SaveContents));
            }
            if (Comments != null && Comments.Count > 0)
            {
                XmlElement nodeComments = XMLHelpers.CreateElement(XmlDoc, COMMENTS, nsURI);
                nodeEntityRoot.AppendChild(nodeComments);
                foreach (SocialCommentEntity comment in Comments)
                {
                    if (comment != null)
                    {
                        // Children are saved with SaveContents true no matter what the caller
                        // passed, so full content always comes through.
                        nodeComments.AppendChild(comment.SaveToXML(XmlDoc, nsURI, string.Empty, SchemaVersion, true));
                    }
                }
            }

            if (Tags != null && Tags.Count > 0)
            {
                XmlElement nodeTags = XMLHelpers.CreateElement(XmlDoc, TAGS, nsURI);
                nodeEntityRoot.AppendChild(nodeTags);
                foreach (SocialTagEntity tag in Tags)
                {
                    if (tag != null)
                    {
                        nodeTags.AppendChild(tag.SaveToXML(XmlDoc, nsURI, string.Empty, SchemaVersion, true));
                    }
                }
            }
            if (Ratings != null && Ratings.Count > 0)
            {
                XmlElement nodeRatings = XMLHelpers.CreateElement(XmlDoc, RATINGS, nsURI);
                nodeEntityRoot.AppendChild(nodeRatings);
                foreach (SocialRatingEntity rating in Ratings)
                {
                    if (rating != null)
                    {
                        nodeRatings.AppendChild(rating.SaveToXML(XmlDoc, nsURI, string.Empty, SchemaVersion, true));
                    }
                }
            }

            return nodeEntityRoot;
        } //eo SaveToXML


        /// <summary>
        /// Loads from Xml element
        /// </summary>
        /// <param name="Element">The rep:EntityElementName element.</param>   
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);
            // Each attribute is optional; when it is missing the field keeps its default. A
            // present but non-numeric value makes XmlConvert throw.
            if (Element.Attributes[USER_ID] != null)
            {
                UserID = XmlConvert.ToInt32(Element.Attributes[USER_ID].Value);
            }
            if (Element.Attributes[SOCIAL_DATA_TYPE] != null)
            {
                SocialDataType = XmlConvert.ToInt32(Element.Attributes[SOCIAL_DATA_TYPE].Value);
            }
            // Deleted content is only kept if the deleted-owner element also exists. Without that
            // element the content is read but dropped, and DeletedSocialDataInfo stays unset.
            String socialContent = string.Empty;
            if (Element.Attributes[DELETED_SOCIAL_CONTENT] != null)
            {
                socialContent = Element.Attributes[DELETED_SOCIAL_CONTENT].Value;
            }

            if (Element[DELETED_USER_OWNER] != null)
            {
                ReplicatorUserEntity user = new ReplicatorUserEntity();
                user.LoadXML(Element[DELETED_USER_OWNER], LoadContents, EntityFactory);
                this.DeletedSocialDataInfo = new DeletedSocialDataInfo(socialContent, user);
            }

            if (Element.Attributes[OLD_SOCIAL_DATA] != null)
            {
                OldSocialData = Element.Attributes[OLD_SOCIAL_DATA].Value;
            }
            if (Element.Attributes[SP_ITEM_URL] != null)
            {
                SPItemUrl = Element.Attributes[SP_ITEM_URL].Value;
            }
            if (Element.Attributes[SPECIFIC_ITEM] != null)
            {
                SpecificItem = Element.Attributes[SPECIFIC_ITEM].Value;
            }
            if (Element.Attributes[OWNER_LIST_NAME] != null)
            {
                OwnerListName = Element.Attributes[OWNER_LIST_NAME].Value;
            }
            if (Element.Attributes[OWNER_LIST_VIEW_SITE] != null)
            {
                OwnerListViewSite = Element.Attributes[OWNER_LIST_VIEW_SITE].Value;
            }
            if (Element.Attributes[OWNER_SITE] != null)
            {
                OwnerSite = Element.Attributes[OWNER_SITE].Value;
            }
            string sXmlNodeNameOwnerListItem = string.Empty;
            // Both the unprefixed and the "rep:" prefixed child names are accepted, and the
            // unprefixed one wins if both exist.
            if (Element[SocialDataEntity.OWNER_LIST_ITEM] != null)
            {
                sXmlNodeNameOwnerListItem = SocialDataEntity.OWNER_LIST_ITEM;
            }
            else if (Element[string.Format("{0}:{1}", "rep", SocialDataEntity.OWNER_LIST_ITEM)] != null)//NONLOC
            {
                sXmlNodeNameOwnerListItem = string.Format("{0}:{1}", "rep", SocialDataEntity.OWNER_LIST_ITEM);
            }
            if (!string.IsNullOrEmpty(sXmlNodeNameOwnerListItem))
            {
                ReplicatorListItemEntity ownerListItem = new ReplicatorListItemEntity();
                ownerListItem.LoadXML(Element[sXmlNodeNameOwnerListItem], LoadContents, EntityFactory);
                OwnerListItem = ownerListItem;
            }
            // Comments, tags and ratings are looked up only by their unprefixed names. Each
            // present wrapper replaces the list, and an empty wrapper gives an empty list.
            if (Element[COMMENTS] != null)
            {
                XmlElement nodeComments = Element[COMMENTS];
                Comments = new List<SocialCommentEntity>();
                // Casting each child to XmlElement throws InvalidCastException if the wrapper
                // holds text or comment nodes.
                foreach (XmlElement nodeComment in nodeComments)
                {
                    SocialCommentEntity comment = new SocialCommentEntity();
                    comment.LoadXML(nodeComment, LoadContents, EntityFactory);
                    Comments.Add(comment);
                }
            }

            if (Element[TAGS] != null)
            {
                XmlElement nodeTags = Element[TAGS];
                Tags = new List<SocialTagEntity>();
                foreach (XmlElement nodeTag in nodeTags)
                {
                    SocialTagEntity tag = new SocialTagEntity();
                    tag.LoadXML(nodeTag, LoadContents, EntityFactory);
                    Tags.Add(tag);
                }
            }
            if (Element[RATINGS] != null)
            {
                XmlElement nodeRatings = Element[RATINGS];
                Ratings = new List<SocialRatingEntity>();
                foreach (XmlElement nodeRating in nodeRatings)
                {
                    SocialRatingEntity rating = new SocialRatingEntity();
                    rating.LoadXML(nodeRating, LoadContents, EntityFactory);
                    Ratings.Add(rating);
                }
            }
        }
        #endregion Public Methods

        /// <summary>
        /// Constructor: Default
        /// </summary>
        public SocialDataEntity()
            : base()
        {
        } //eo Constructor
    } //eo SocialDataEntity
}
