using System;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities.Social
{
    /// <summary>
    /// A collection of information related to a Social Comment
    /// </summary>
    [Serializable]
    public class SocialCommentEntity : EntityBase
    {
        /// <summary>
        /// The ENTITY_ELEMENT_NAME
        /// </summary>
        internal const string ENTITY_ELEMENT_NAME = "SocialCommentEntity";

        private const string COMMENT = "Comment";
        private const string IS_HIGH_PRIORITY = "IsHighPriority";
        private const string USER = "User";
        private const string LAST_MODIFIED_TIME = "LastModifiedTime";
        private const string URL = "Url";



        /// <summary>
        /// Default Constructor
        /// </summary>
        public SocialCommentEntity()
        { }

        /// <summary>
        /// Constructor for a social comment
        /// </summary>
        /// <param name="CommentData">the comment text</param>
        /// <param name="IsHighPriority">flag to note if the comment is high priority</param>
        /// <param name="TitleData">the name of the comment</param>
        /// <param name="UserData">the user that authored the comment</param>
        /// <param name="LastModifiedTime">the last modified date</param>
        /// <param name="Url">the link associated with the comment</param>
        public SocialCommentEntity(string CommentData, bool IsHighPriority, string TitleData, 
            ReplicatorUserEntity UserData, DateTime LastModifiedTime, string Url)
        {
            _commentData = CommentData;
            _isHighPriority = IsHighPriority;
            // The title is stored as the base EntityName, not in a field of its own.
            EntityName = TitleData;
            _userData = UserData;
            _lastModifiedTime = LastModifiedTime;
            _url = Url;
        }

        private string _commentData;

        /// <summary>
        /// Gets or sets the state of the comment
        /// </summary>
        public string Comment
        {
            get
            {
                return _commentData;
            }
            set
            {
                _commentData = value;
            }
        }

        private bool _isHighPriority;

        /// <summary>
        /// Gets or sets if the comment is high priority
        /// </summary>
        public bool IsHighPriority
        {
            get
            {
                return _isHighPriority;
            }
            set
            {
                _isHighPriority = value;
            }
        }

        private ReplicatorUserEntity _userData;

        /// <summary>
        /// Gets or sets the user that is associated with the comment
        /// </summary>
        public ReplicatorUserEntity User
        {
            get
            {
                return _userData;
            }
            set
            {
                _userData = value;
            }
        }

        private DateTime _lastModifiedTime;

        /// <summary>
        /// Gets or sets the last modified date of the comment
        /// </summary>
        public DateTime LastModifiedTime
        {
            get
            {
                return _lastModifiedTime;
            }
            set
            {
                _lastModifiedTime = value;
            }
        }

        private string _url;

        /// <summary>
        /// Gets or sets the Url associated with the comment
        /// </summary>
        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                _url = value;
            }
        }


        /// <summary>
        /// See <see cref="Brabefen.Entities.EntityBase.SaveToXML"/>.
        /// </summary>
        /// <inheritdoc/>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            string name = ENTITY_ELEMENT_NAME;
            // With no namespace given, the replicator namespace is used, and that in turn adds the
            // "rep:" prefix to the element name.
            string xmlNamespace = "urn:Brabefen-Replicator/1";

            if (!string.IsNullOrEmpty(ElementName))
            {
                name = ElementName;
            }

            if (!string.IsNullOrEmpty(XmlNamespace))
            {
                xmlNamespace = XmlNamespace;
            }

            if (xmlNamespace == "urn:Brabefen-Replicator/1")
            {
                name = string.Format("{0}:{1}", "rep", name);
            }

            XmlElement node = base.SaveToXML(XmlDoc, xmlNamespace, name, SchemaVersion, SaveContents);

            XmlAttribute att = node.Attributes.Append(XmlDoc.CreateAttribute(COMMENT));
            att.Value = this.Comment;

            att = node.Attributes.Append(XmlDoc.CreateAttribute(IS_HIGH_PRIORITY));
            att.Value = System.Xml.XmlConvert.ToString(this.IsHighPriority);

            att = node.Attributes.Append(XmlDoc.CreateAttribute(LAST_MODIFIED_TIME));
            // The fixed format keeps millisecond precision and no time zone, so ticks below a
            // millisecond are lost and DateTimeKind is not stored.
            att.Value = System.Xml.XmlConvert.ToString(this.LastModifiedTime, "yyyy-MM-ddTHH:mm:ss.fff");

            att = node.Attributes.Append(XmlDoc.CreateAttribute(URL));
            att.Value = this.Url;

            if (this.User != null)
            {
                // The user child is written with the XmlNamespace argument as passed, not with the
                // defaulted namespace used for this element.
                node.AppendChild(this.User.SaveToXML(XmlDoc, XmlNamespace, USER, SchemaVersion, SaveContents));
            }

            return node;
        }

        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        /// <see cref="Brabefen.Entities.EntityBase.LoadXML"/>
        /// <param name="Element"></param>
        /// <param name="LoadContents"></param>
        /// <param name="EntityFactory"></param>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);

            // Every attribute is optional. A missing one keeps the current value.
            if (Element.Attributes[COMMENT] != null)
            {
                this.Comment = Element.Attributes[COMMENT].Value;
            }

            if (Element.Attributes[IS_HIGH_PRIORITY] != null)
            {
                this.IsHighPriority = System.Xml.XmlConvert.ToBoolean(Element.Attributes[IS_HIGH_PRIORITY].Value);
            }

            if (Element.Attributes[LAST_MODIFIED_TIME] != null)
            {
                // Parsing uses the same exact format as the save, and any other form throws
                // FormatException.
                this.LastModifiedTime = System.Xml.XmlConvert.ToDateTime(Element.Attributes[LAST_MODIFIED_TIME].Value, "yyyy-MM-ddTHH:mm:ss.fff");
            }

            if (Element.Attributes[URL] != null)
            {
                this.Url = Element.Attributes[URL].Value;
            }

            // The user is found by the unprefixed name "User" and is loaded with the same
            // LoadContents flag.
            if (Element[USER] != null)
            {
                XmlElement userNode = Element[USER];
                ReplicatorUserEntity u = new ReplicatorUserEntity();
                u.LoadXML(userNode, LoadContents, EntityFactory);
                this.User = u;
            }
        }
    }
}
