/*
 * Serializes social ratings and social tags to and from XML elements, each as an EntityBase
 * subclass with plain backing-field properties. SaveToXML resolves a default element name and
 * namespace, lets EntityBase build the node, writes every scalar as an attribute and appends an
 * optional User child produced by ReplicatorUserEntity. LoadXML calls the base first, then parses
 * each attribute that is present with XmlConvert and rebuilds User from a child named "User". Both
 * entities write and read their scalars whatever the SaveContents and LoadContents flags say; the
 * flags are only passed on to the base and to the User child.
 */
using System;
using System.Xml;

using Brabefen.Entities;

namespace Brabefen.Replicator.Entities.Social
{
    [Serializable]
    public class SocialRatingEntity : EntityBase
    {
        /// <summary>
        /// Default element name, internal so that other code in the assembly can refer to it.
        /// </summary>
        internal const string ENTITY_ELEMENT_NAME = "SocialRatingEntity";
        private const string RATING = "Rating";
        private const string USER = "User";
        private const string LAST_MODIFIED_TIME = "LastModifiedTime";
        private const string URL = "Url";
        /// <summary>
        /// Starts at -1, so a rating that was never assigned or loaded is saved as "-1".
        /// </summary>
        private int _ratingData = -1;
        private ReplicatorUserEntity _userData;
        private DateTime _lastModifiedTime;
        private string _url;
        /// <summary>
        /// Default constructor
        /// </summary>
        public SocialRatingEntity() { }
        /// <summary>
        /// overload constructor that takes in all values as a parameter
        /// </summary>
        public SocialRatingEntity(int RatingData, string TitleData, ReplicatorUserEntity UserData, DateTime LastModifiedTime, string Url)
        {
            // The title argument is stored in the base class's EntityName rather than in a field
            // of this class.
            this._ratingData = RatingData;
            this.EntityName = TitleData;
            this._userData = UserData;
            this._lastModifiedTime = LastModifiedTime;
            this._url = Url;
        }
        /// <summary>
        /// Property to hold rating data
        /// </summary>
        public int Rating
        {
            get { return _ratingData; }
            set { _ratingData = value; }
        }
        /// <summary>
        /// Property to hold user data
        /// </summary>
        public ReplicatorUserEntity User
        {
            get { return this._userData; }
            set { this._userData = value; }
        }
        /// <summary>
        /// Property to hold LastModifiedTime 
        /// </summary>
        public DateTime LastModifiedTime
        {
            get { return this._lastModifiedTime; }
            set { this._lastModifiedTime = value; }
        }
        /// <summary>
        /// Property to hold Url
        /// </summary>
        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }
        /// <summary>
        /// Function to save all the properties to their respective elements.
        /// </summary>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            string defaultElementName = ENTITY_ELEMENT_NAME;
            // Namespace used when the caller passes none; it is also the value that decides
            // whether the name gets a prefix.
            string defaultXmlNamespace = "urn:Brabefen-Replicator/1";
            if ((ElementName != null) && (ElementName.Length > 0))
            {
                defaultElementName = ElementName;
            }
            if ((XmlNamespace != null) && (XmlNamespace.Length > 0))
            {
                defaultXmlNamespace = XmlNamespace;
            }
            // The prefix is added only when the effective namespace is the replicator URN, so with
            // null arguments the name becomes "{prefix}:SocialRatingEntity", while a caller
            // passing some other namespace gets the bare name.
            if (defaultXmlNamespace == "urn:Brabefen-Replicator/1")
            {
                defaultElementName = string.Format("{0}:{1}", XMLHelpers.ReplicatorNamespacePrefix, defaultElementName);
            }
            XmlElement Element = base.SaveToXML(XmlDoc, defaultXmlNamespace, defaultElementName, SchemaVersion, SaveContents);
            // Rating, LastModifiedTime and Url are written regardless of SaveContents.
            Element.Attributes.Append(XmlDoc.CreateAttribute(RATING)).Value = XmlConvert.ToString(this.Rating);
            // The format keeps three fractional digits and no time zone offset, so sub-millisecond
            // ticks and the DateTimeKind are not written; for example, 30.1234567 seconds is
            // stored as 30.123.
            Element.Attributes.Append(XmlDoc.CreateAttribute(LAST_MODIFIED_TIME)).Value = XmlConvert.ToString(this.LastModifiedTime, "yyyy-MM-ddTHH:mm:ss.fff");
            Element.Attributes.Append(XmlDoc.CreateAttribute(URL)).Value = this.Url;
            if (this.User != null)
            {
                // The User child is saved with the unprefixed name "User" and the caller's
                // original XmlNamespace argument, not the resolved default namespace.
                Element.AppendChild(this.User.SaveToXML(XmlDoc, XmlNamespace, USER, SchemaVersion, SaveContents));
            }
            return Element;
        }
        /// <summary>
        /// Function to load the element
        /// </summary>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // Attributes are read regardless of LoadContents.
            base.LoadXML(Element, LoadContents, EntityFactory);
            if (Element.Attributes[RATING] != null)
            {
                // XmlConvert.ToInt32 throws FormatException on non-numeric text and
                // OverflowException outside the Int32 range.
                this.Rating = XmlConvert.ToInt32(Element.Attributes[RATING].Value);
            }
            if (Element.Attributes[LAST_MODIFIED_TIME] != null)
            {
                // The text must match the same fixed format used by SaveToXML, or
                // XmlConvert.ToDateTime throws FormatException.
                this.LastModifiedTime = XmlConvert.ToDateTime(Element.Attributes[LAST_MODIFIED_TIME].Value, "yyyy-MM-ddTHH:mm:ss.fff");
            }
            if (Element.Attributes[URL] != null)
            {
                this.Url = Element.Attributes[URL].Value;
            }
            // The lookup uses the exact name "User", and a new ReplicatorUserEntity replaces any
            // User already set, unlike the look-and-feel entities, which load into existing
            // children.
            if (Element[USER] != null)
            {
                ReplicatorUserEntity user = new ReplicatorUserEntity();
                user.LoadXML(Element[USER], LoadContents, EntityFactory);
                User = user;
            }
        }
    }

    [Serializable]
    public class SocialTagEntity : EntityBase
    {
        /// <summary>
        /// Default element name, internal so that other code in the assembly can refer to it.
        /// </summary>
        internal const string ENTITY_ELEMENT_NAME = "SocialTagEntity";
        private const string IS_PRIVATE = "IsPrivate";
        private const string TERM_ID = "TermId";
        private const string TERM_LABEL = "TermLabel";
        private const string GROUP_NAME = "GroupName";
        private const string TERM_SET_NAME = "TermSetName";
        private const string TERM_SET_GUID = "TermSetGuid";
        private const string USER = "User";
        private const string LAST_MODIFIED_TIME = "LastModifiedTime";
        private const string URL = "Url";
        private bool _isPrivate;
        /// <summary>
        /// The string fields start as empty strings, so a new tag writes empty attributes for them
        /// rather than being given null values.
        /// </summary>
        private string _termLabel = string.Empty;
        private System.Guid _termIdData;
        private string _groupName = string.Empty;
        private string _termSetName = string.Empty;
        private System.Guid _termSetGuid;
        private ReplicatorUserEntity _userData;
        private DateTime _lastModifiedTime;
        private string _url;
        /// <summary>
        /// Default constructor
        /// </summary>
        public SocialTagEntity() { }
        /// <summary>
        /// overload constructor that takes in all values as a parameter
        /// </summary>
        public SocialTagEntity(bool IsPrivate, Guid TermId, string TermLabel, string GroupName, string TermSetName, Guid TermSetGuid,string TitleData, ReplicatorUserEntity UserData, DateTime LastModifiedTime, string Url)
        {
            // The title argument goes into the base class's EntityName.
            this._isPrivate = IsPrivate;
            this._termIdData = TermId;
            this._termLabel = TermLabel;
            this._groupName = GroupName;
            this._termSetName = TermSetName;
            this._termSetGuid = TermSetGuid;
            this.EntityName = TitleData;
            this._userData = UserData;
            this._lastModifiedTime = LastModifiedTime;
            this._url = Url;
        }
        /// <summary>
        /// Property to hold the value of isPrivate
        /// </summary>
        public bool IsPrivate
        {
            get { return _isPrivate; }
            set { _isPrivate = value; }
        }
        /// <summary>
        /// Property to hold the value of Term Label
        /// </summary>
        public string TermLabel
        {
            get { return _termLabel; }
            set { _termLabel = value; }
        }
        /// <summary>
        /// Property to hold the value of Term Id
        /// </summary>
        public Guid TermId
        {
            set { _termIdData = value; }
            get { return _termIdData; }
        }
        /// <summary>
        /// Property to hold the value of Group Name
        /// </summary>
        public string GroupName
        {
            get { return _groupName; }
            set { _groupName = value; }
        }
        /// <summary>
        /// Property to hold the value of Term Set Name
        /// </summary>
        public string TermSetName
        {
            get { return _termSetName; }
            set { _termSetName = value; }
        }
        /// <summary>
        /// Property to hold the value of Term Set Guid
        /// </summary>
        public Guid TermSetGuid
        {
            get { return _termSetGuid; }
            set { _termSetGuid = value; }
        }
        /// <summary>
        /// Property to hold the value of User
        /// </summary>
        public ReplicatorUserEntity User
        {
            get { return this._userData; }
            set {this._userData = value; }
        }
        /// <summary>
        /// Property to hold the value of Last Modified Time
        /// </summary>
        public DateTime LastModifiedTime
        {
            get { return this._lastModifiedTime; }
            set { this._lastModifiedTime = value; }
        }
        /// <summary>
        /// Property to hold the value of Url
        /// </summary>
        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }

        /// <summary>
        /// Function to save all the properties to their respective elements.
        /// </summary>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            string defaultElementName = ENTITY_ELEMENT_NAME;
            string defaultXmlNamespace = "urn:Brabefen-Replicator/1";

            // Same resolution as SocialRatingEntity: defaults apply for null or empty arguments,
            // and the prefix is added only under the replicator URN.
            if (!string.IsNullOrEmpty(ElementName))
            {
                defaultElementName = ElementName;
            }
            if (!string.IsNullOrEmpty(XmlNamespace))
            {
                defaultXmlNamespace = XmlNamespace;
            }
            if (defaultXmlNamespace == "urn:Brabefen-Replicator/1")
            {
                defaultElementName = string.Format("{0}:{1}", XMLHelpers.ReplicatorNamespacePrefix, defaultElementName);
            }

            XmlElement element = base.SaveToXML(XmlDoc, defaultXmlNamespace, defaultElementName, SchemaVersion, SaveContents);
            // Every scalar attribute is written unconditionally, whatever SaveContents says.
            element.Attributes.Append(XmlDoc.CreateAttribute(IS_PRIVATE)).Value = XmlConvert.ToString(this.IsPrivate);
            // XmlConvert writes Guids in their hyphenated text form, which XmlConvert.ToGuid
            // parses back in LoadXML.
            element.Attributes.Append(XmlDoc.CreateAttribute(TERM_ID)).Value = XmlConvert.ToString(this.TermId);
            element.Attributes.Append(XmlDoc.CreateAttribute(TERM_LABEL)).Value = this.TermLabel;
            element.Attributes.Append(XmlDoc.CreateAttribute(GROUP_NAME)).Value = this.GroupName;
            element.Attributes.Append(XmlDoc.CreateAttribute(TERM_SET_NAME)).Value = this.TermSetName;
            element.Attributes.Append(XmlDoc.CreateAttribute(TERM_SET_GUID)).Value = XmlConvert.ToString(this.TermSetGuid);
            // Same three-digit, offset-free format as the rating, with the same loss of
            // sub-millisecond ticks and DateTimeKind.
            element.Attributes.Append(XmlDoc.CreateAttribute(LAST_MODIFIED_TIME)).Value = XmlConvert.ToString(this.LastModifiedTime, "yyyy-MM-ddTHH:mm:ss.fff");
            element.Attributes.Append(XmlDoc.CreateAttribute(URL)).Value = this.Url;
            if (this.User != null)
            {
                // As with ratings, the child is named "User" and uses the caller's XmlNamespace
                // argument.
                element.AppendChild(this.User.SaveToXML(XmlDoc, XmlNamespace, USER, SchemaVersion, SaveContents));
            }
            return element;
        }
        /// <summary>
        /// Function to load the element
        /// </summary>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // The base class loads first; the attributes below are read whatever LoadContents
            // says.
            base.LoadXML(Element, LoadContents, EntityFactory);
            if (Element.Attributes[IS_PRIVATE] != null)
            {
                this.IsPrivate = XmlConvert.ToBoolean(Element.Attributes[IS_PRIVATE].Value);
            }
            if (Element.Attributes[TERM_ID] != null)
            {
                // XmlConvert.ToGuid throws FormatException when the text is not a valid Guid.
                this.TermId = XmlConvert.ToGuid(Element.Attributes[TERM_ID].Value);
            }
            if (Element.Attributes[TERM_LABEL] != null)
            {
                this.TermLabel = Element.Attributes[TERM_LABEL].Value;
            }
            if (Element.Attributes[GROUP_NAME] != null)
            {
                this.GroupName = Element.Attributes[GROUP_NAME].Value;
            }
            if (Element.Attributes[TERM_SET_NAME] != null)
            {
                this.TermSetName = Element.Attributes[TERM_SET_NAME].Value;
            }
            if (Element.Attributes[TERM_SET_GUID] != null)
            {
                this.TermSetGuid = XmlConvert.ToGuid(Element.Attributes[TERM_SET_GUID].Value);
            }
            if (Element.Attributes[LAST_MODIFIED_TIME] != null)
            {
                this.LastModifiedTime = XmlConvert.ToDateTime(Element.Attributes[LAST_MODIFIED_TIME].Value, "yyyy-MM-ddTHH:mm:ss.fff");
            }
            if (Element.Attributes[URL] != null)
            {
                this.Url = Element.Attributes[URL].Value;
            }
            // A new ReplicatorUserEntity is built from the "User" child and replaces any existing
            // User.
            if (Element[USER] != null)
            {
                ReplicatorUserEntity user = new ReplicatorUserEntity();
                user.LoadXML(Element[USER], LoadContents, EntityFactory);
                User = user;
            }
        }
    }
}
