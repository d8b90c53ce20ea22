using System;
using System.Collections.Generic;
using System.Xml;
using Brabefen;
using Brabefen.Entities;
using Brabefen.Replicator.Entities.Social;

namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// Entity which holds information about a user's following
    /// </summary>
    [Serializable]
    public class SocialUserProfileEntity: EntityBase
    {
        #region Public Types
        /// <summary>
        /// Enumaoration describing all the types of social data supported by the product
        /// </summary>
        public enum SocialFollowTypes
        {
            /// <summary>
            /// For parameter purposes only, nothing will be returned if you call this method of Enum AllType
            /// </summary>
            AllType = -1,
            /// <summary>
            /// Social People
            /// </summary>
            SocialPeople = 1,

            /// <summary>
            /// Social Tags
            /// </summary>
            SocialTag = 2,
            
        };

        /// <summary>
        /// The Xml Element Name of this entity
        /// </summary>
        public const string ENTITY_ELEMENT_NAME = "SocialUserProfileEntity";
        #endregion Public Types

        #region Private Constants

        /// <summary>
        /// Xml element name representing FOLLOWED_TAGS
        /// </summary>
        private const string FOLLOWED_TAGS = "FollowedTags";

        /// <summary>
        /// Xml element name representing FOLLOWED_PEOPLE
        /// </summary>
        private const string FOLLOWED_PEOPLE = "FollowedPeople";

        /// <summary>
        /// Xml element name representing SOCIAL_FOLLOWED_TYPE
        /// </summary>
        private const string SOCIAL_FOLLOWED_TYPE = "SocialFollowedType";

        /// <summary>
        /// Xml element name representing USER
        /// </summary>
        private const string USER = "User";
        #endregion Private Constants

        #region Protected Variables  
        /// <summary>
        /// Indicates what type of Social we follow, can be a social tag or a person
        /// </summary>
        protected int _socialFollowedType;

        /// <summary>
        /// Identifier of the user
        /// </summary>
        [NonSerialized]
        protected string _userId;

        /// <summary>
        /// Identifier of the user's personal site
        /// </summary>
        [NonSerialized]
        protected Guid _personalSiteId;
        #endregion

        /// <summary>
        /// Constructor: Default
        /// </summary>
        public SocialUserProfileEntity()
            : base()
		{
        } //eo Constructor


        #region Public Properties
        /// <summary>
        /// The list of tags being followed by the user
        /// </summary>
        public string[] FollowedTags { get; set; }

        /// <summary>
        /// The list of people being followed by the user
        /// </summary>
        public ReplicatorUserEntity[] FollowedPeople { get; set; }   

        /// <summary>
        /// The type of social data being followed
        /// </summary>
        public int SocialFollowedType { get; set; }

        /// <summary>
        /// The user following this information
        /// </summary>
        public ReplicatorUserEntity User { get; set; }

        /// <summary>
        /// Only used for source connection
        /// </summary>
        public Guid UserGuid
        {
            get
            {
                // _userId must be in a format Guid accepts, or the constructor throws; null or
                // empty gives Guid.Empty.
                if(!string.IsNullOrEmpty(_userId))
                    return new Guid(_userId);
                else
                    return Guid.Empty;
            }
        }

        /// <summary>
        /// Only used for source connection
        /// </summary>
        public String UserId
        {
            // Write-only; the value is read back only through UserGuid, and it is not kept by
            // binary serialization.
            set { _userId = value; }
        }

        /// <summary>
        /// Used only at the Source
        /// </summary>
        public Guid PersonalSiteId
        {
            get
            {
                return _personalSiteId;
            }
            set
            {
                _personalSiteId = value;
            }
        }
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

            // Unlike the other entities, the "rep" prefix is added for any namespace, even a
            // caller-supplied one.
            entityElement = string.Format("{0}:{1}", "rep", entityElement);//NONLOC
            
            XmlElement nodeEntityRoot = base.SaveToXML(XmlDoc, nsURI, entityElement, SchemaVersion, SaveContents); //eo Define specific element            
            //Fill in attributes
            nodeEntityRoot.Attributes.Append(XmlDoc.CreateAttribute(SOCIAL_FOLLOWED_TYPE)).Value = XmlConvert.ToString(SocialFollowedType);
            if (FollowedTags != null && FollowedTags.Length > 0)
            {
                // Tags are joined with "|". A tag that itself contains "|" splits into several
                // tags on load.
                nodeEntityRoot.Attributes.Append(XmlDoc.CreateAttribute(FOLLOWED_TAGS)).Value = String.Join("|", FollowedTags);
            }
            ////Fill in nodes
            if (FollowedPeople != null && FollowedPeople.Length > 0)
            {
                XmlElement listFollowedPeopleElement = XMLHelpers.CreateElement(XmlDoc, FOLLOWED_PEOPLE, nsURI);
                nodeEntityRoot.AppendChild(listFollowedPeopleElement);
                // Unlike the other collections, null entries are not skipped here, so a null user
                // throws.
                foreach (ReplicatorUserEntity user in FollowedPeople)
                {
                    listFollowedPeopleElement.AppendChild(user.SaveToXML(XmlDoc, nsURI, string.Empty, SchemaVersion, true));
                }
            }
            if (User != null)
            {
                // Saved under the unprefixed User name, which LoadXML looks up.
                nodeEntityRoot.AppendChild(User.SaveToXML(XmlDoc, nsURI, USER, SchemaVersion, SaveContents));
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
            // This attribute is required. GetAttribute returns an empty string when it is missing,
            // and XmlConvert.ToInt32 then throws.
            SocialFollowedType = XmlConvert.ToInt32(Element.GetAttribute(SOCIAL_FOLLOWED_TYPE));
            if (Element[FOLLOWED_PEOPLE] != null)
            {
                XmlElement listFollowedPeopleElement = Element[FOLLOWED_PEOPLE];
                List<ReplicatorUserEntity> listFollowedPeople = new List<ReplicatorUserEntity>();
                foreach (XmlElement followedPerson in listFollowedPeopleElement)
                {
                    ReplicatorUserEntity user = new ReplicatorUserEntity();
                    user.LoadXML(followedPerson, LoadContents, EntityFactory);
                    listFollowedPeople.Add(user);
                }
                FollowedPeople = listFollowedPeople.ToArray();
            }
            // An empty or missing attribute leaves FollowedTags unchanged, null by default, and
            // never an array holding one empty string.
            if (!string.IsNullOrEmpty(Element.GetAttribute(FOLLOWED_TAGS)))
            {
                string followedTags = Element.GetAttribute(FOLLOWED_TAGS);
                FollowedTags = followedTags.Split('|');
            }
            if (Element[SocialUserProfileEntity.USER] != null)
            {
                XmlElement xmlUser = Element[SocialUserProfileEntity.USER];
                ReplicatorUserEntity user = new ReplicatorUserEntity();
                user.LoadXML(xmlUser, LoadContents, EntityFactory);
                User = user;
            }
        } //eo LoadXML 
        #endregion
    } //eo SocialUserProfileEntity
}
