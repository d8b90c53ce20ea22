using System;
using System.Reflection;
using System.Xml;

namespace Brabefen.Entities
{
    /// <summary>Serves as a base data object</summary>
    /// <remarks>See remarks on EntityAttribute</remarks>
    /// <see cref="EntityAttribute"/>
    [Serializable()]
    public abstract class EntityBase : IEntity
    {
        #region Inner Classes

        /// <summary>Holds strings representing XML elements and attributes</summary>
        internal const string PLATFORM_ATTRIBUTE_NAME = "Platform";

        /// <summary>
        /// Written by SaveToXML and read by LoadXML under this exact name; renaming breaks round
        /// trips of saved XML.
        /// </summary>
        internal const string RESOURCE_TYPE_ATTRIBUTE_NAME = "ResourceType";

        #endregion

        #region Fields

        /// <summary>Version Number used for serialization of objects</summary>
        protected const short XML_MINIMAL_VERSION = 2;

        /// <summary>Prefix of the replicator's XML namespace, for the child elements that entities add</summary>
        protected const string XML_PREFIX = "rep";

        /// <summary>The replicator's XML namespace, for the child elements that entities add</summary>
        protected const string XML_NAMESPACE = "urn:Brabefen-Replicator/1";

        /// <summary>The parent entity</summary>
        [NonSerialized()]
        private IEntity _parentEntity;

        /// <summary>The child entities of this entity</summary>
        [NonSerialized()]
        private IEntity[] _childContainers;

        /// <summary>The settings attribute defines what options are supported
        /// when serializing an object to an XmlNode</summary>
        [NonSerialized()]
        private EntityAttribute _settingsAttribute;

        /// <summary>The content fill level enum type</summary>
        private Type _contentFillLevelType;

        ///<summary>
        /// The UI locale
        /// </summary>
        private int _uiLocale = Int32.MinValue;
        #endregion

        #region Properties

        /// <summary>Gets or sets the platform of this entity</summary>
        /// <value>The platform.</value>
        public string Platform { get; set; }

        /// <summary>Gets or sets the type of the resource.</summary>
        /// <value>The type of the resource.</value>
        public string ResourceType { get; set; }

        /// <summary>Gets or sets the unique identifier of this entity.</summary>
        /// <value>The entity id.</value>
        public Guid EntityId { get; set; }

        /// <summary>
        /// Gets or sets the SiteEntity.Id identifier for the federated ServiceContext.
        /// </summary>
        public string RepositoryId { get; set; }

        /// <summary>Gets or sets the URL for this entity.</summary>
        /// <value>The URL.</value>
        public string Url { get; set; }

        public string RootRelativeUrl { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is a container.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if this instance is a container; otherwise,
        /// <see langword="false"/>.
        /// </value>
        public virtual bool IsContainer
        {
            // Base entities are never containers; subclasses override to report otherwise.
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether the instance holds anchor point
        /// </summary>
        /// <value>
        /// <see langword="true"/> if it holds anchor point; otherwise,
        /// <see langword="false"/>
        /// </value>
        public bool IsAnchorPoint { get; set; }

        /// <summary>
        /// Gets or sets the UI Locale
        /// </summary>
        /// <value>
        /// Returns the ui-locale of the content
        /// This value can be defaulted to locale id of the editing user in system 
        /// environment settings.
        /// </value>
        public int UILocale
        {
            // Int32.MinValue means unset, so the value is inherited from the parent; with no
            // parent the sentinel itself is returned.
            get
            {
                // If there is no UILocale, return the parent UILocale
                return (this._uiLocale == Int32.MinValue && this.ParentEntity != null) ? this.ParentEntity.UILocale : this._uiLocale;
            }
            // Assigning Int32.MinValue clears the local value and restores inheritance from the
            // parent.
            set { this._uiLocale = value; }
        }

        /// <summary>Gets or sets the name of the entity.</summary>
        /// <value>The name of the entity.</value>
        public virtual string EntityName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the type of the logical entity thats is represented.
        /// </summary>
        /// <value>The entity type.</value>
        public virtual LogicalContainerType LogicalContainerType
        {
            // Leaf by default; container subclasses override this.
            get { return LogicalContainerType.Leaf; }
        }

        /// <summary>Gets or sets the parent entity.</summary>
        /// <value>The parent entity.</value>
        public IEntity ParentEntity
        {
            get { return _parentEntity; }
            set { _parentEntity = value; }
        }

        /// <summary>Gets or sets the child containers.</summary>
        /// <value>The child containers.</value>
        public virtual IEntity[] ChildContainers
        {
            get { return _childContainers; }
            set { _childContainers = value; }
        }

        /// <summary>
        /// Gets or sets the parent repository unique identifier.
        /// </summary>
        /// <value>The parent repository unique identifier.</value>
        public string ParentRepositoryId { get; set; }

        /// <summary>Gets or sets the fill level.</summary>
        /// <value>The fill level.</value>
        public EntityFillLevel FillLevel { get; set; }

        /// <summary>
        /// Gets or sets the content fill level.
        /// </summary>
        /// <value>The content fill level.</value>
        public Enum ContentFillLevel { get; set; }

        /// <summary>
        /// Gets or sets the name of this entity's author.
        /// </summary>
        /// <value>The author.</value>
        public string Author { get; set; }

        /// <summary>
        /// Gets or sets the name of this entity's editor.
        /// </summary>
        /// <value>The editor.</value>
        public string Editor { get; set; }

        /// <summary>Gets or sets the create date.</summary>
        /// <value>The create date.</value>
        public DateTime Created { get; set; }

        /// <summary>Gets or sets the modify date.</summary>
        /// <value>The modify date.</value>
        public DateTime Modified { get; set; }

        /// <summary>
        /// Returns the settings attribute associated with this object.
        /// </summary>
        /// <value>The settings attribute.</value>
        /// <remarks>
        /// See summary and remarks on this class.
        /// </remarks>
        protected EntityAttribute settingsAttribute
        {
            // Cached on first use; with no EntityAttribute on the type, a default instance with no
            // fill level type is used, so this never returns null.
            get
            {
                //if the settings attribute is not initialized
                //initialize it now
                if (_settingsAttribute == null)
                {
                    // Inherit is true, so an attribute on a base class also applies to derived
                    // types.
                    object[] attributes = this.GetType().GetCustomAttributes(typeof(EntityAttribute), true);

                    //requested list of attributes loaded
                    //one attribute - down to business
                    //otherwise - use a default attribute
                    if (attributes.Length > 0)
                    {
                        _settingsAttribute = (EntityAttribute)attributes[0];
                    }
                    else
                    {
                        _settingsAttribute = new EntityAttribute();
                    }
                }

                //we're garunteed this value is not null
                return _settingsAttribute;
            }
        }

        /// <summary>
        /// Gets the type of the content fill level.
        /// </summary>
        /// <value>The type of the content fill level.</value>
        protected Type contentFillLevelType
        {
            // Resolved once and cached; if the name cannot be resolved, Type.GetType returns null
            // and the result stays null, so the lookup is retried on every call.
            get
            {
                if (_contentFillLevelType == null)
                {
                    string enumTypeName = null;

                    // An empty or missing setting falls back to ContentEntityFillLevel.
                    if (String.IsNullOrEmpty(settingsAttribute.ContentFillLevelType))
                    {
                        enumTypeName = typeof(ContentEntityFillLevel).FullName;
                    }
                    else
                    {
                        enumTypeName = settingsAttribute.ContentFillLevelType;
                    }

                    _contentFillLevelType = System.Type.GetType(enumTypeName);
                }

                return _contentFillLevelType;
            }
        }

        #endregion

        #region Methods
        /// <summary> Saves the this instance as an xml node.</summary>
        /// <param name="XmlDoc">The XML parent document of the node to save.</param>
        /// <param name="XmlNamespace">The XML namespace context defining the </param>
        /// <param name="ElementName">Name of the element.</param>
        /// <param name="SchemaVersion">The schema version to be used when generating the xml output.</param>
        /// <returns>
        /// An <see cref="XmlNode"/> representing the current instance and conforming to what is described in The Profile.
        /// </returns>
        public virtual XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            //create the root element
            XmlElement element = XMLHelpers.CreateElement(XmlDoc, ElementName, XmlNamespace);

            //attach the entity id attribute and value
            XMLHelpers.SetAttribute<Guid>(XmlDoc, element, "EntityId", this.EntityId, false);

            //attach the dataset/site id attribute and value
            XMLHelpers.SetAttribute<string>(XmlDoc, element, "RepositoryId", this.RepositoryId, false);

            //attach the entity name/leaf attribute and value
            XMLHelpers.SetAttribute<string>(XmlDoc, element, "EntityName", this.EntityName, false);

            XMLHelpers.SetAttribute<string>(XmlDoc, element, PLATFORM_ATTRIBUTE_NAME, this.Platform, false);

            XMLHelpers.SetAttribute<string>(XmlDoc, element, RESOURCE_TYPE_ATTRIBUTE_NAME, this.ResourceType, false);

            // Reads through the getter, so a locale inherited from the parent is written too; only
            // a fully unset value is omitted.
            if (this.UILocale != Int32.MinValue)
            {
                XMLHelpers.SetAttribute<string>(XmlDoc, element, Constants.UI_LOCALE, this.UILocale, false);
            }

            // At Ids level only identity is kept, so both fill level attributes are left out.
            if (this.FillLevel != EntityFillLevel.Ids)
            {
                XMLHelpers.SetAttribute<EntityFillLevel>(XmlDoc, element, "FillLevel", this.FillLevel, true);

                // Assigning here changes the instance itself, not just the output: a null
                // ContentFillLevel becomes None after saving.
                if (this.ContentFillLevel == null)
                    this.ContentFillLevel = ContentEntityFillLevel.None;
                // Written as an integer, e.g. Full becomes "1"; LoadXML parses it back with
                // Enum.Parse, which accepts numeric strings.
                XMLHelpers.SetAttribute<int>(XmlDoc, element, "ContentFillLevel", Convert.ToInt32(this.ContentFillLevel), true);
            }

            XMLHelpers.SetAttribute<string>(XmlDoc, element, "Author", this.Author, false);
            XMLHelpers.SetAttribute<string>(XmlDoc, element, "Editor", this.Editor, false);

            XMLHelpers.SetAttribute<DateTime>(XmlDoc, element, "Created", this.Created, false);
            XMLHelpers.SetAttribute<DateTime>(XmlDoc, element, "Modified", this.Modified, false);

            XMLHelpers.SetAttribute<string>(XmlDoc, element, "Url", this.Url, false);
            XMLHelpers.SetAttribute<string>(XmlDoc, element, "RootRelativeUrl", this.RootRelativeUrl, false);

            //should this instance hold anchor point
            if (SchemaVersion > EntityBase.XML_MINIMAL_VERSION)
            {
                // Written only for schema versions above 2, e.g. version 3 writes it and version 2
                // does not; LoadXML reads it regardless and gets false when absent.
                XMLHelpers.SetAttribute<bool>(XmlDoc, element, Constants.ENTITY_IS_ANCHOR_POINT_ATTRIBUTE_NAME, this.IsAnchorPoint, false);
            }

            return element;
        }

        /// <summary>Loads the this instance to and XML element</summary>
        /// <param name="Element">The XML node.</param>
        public virtual void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // All reads pass ThrowError false, so a missing attribute leaves the default value:
            // Guid.Empty, null, 0 or false.
            this.EntityId = XMLHelpers.GetAttributeValue<System.Guid>(Element, "EntityId", false);
            this.RepositoryId = XMLHelpers.GetAttributeValue<string>(Element, "RepositoryId", false);
            this.EntityName = XMLHelpers.GetAttributeValue<string>(Element, "EntityName", false);

            // A missing attribute yields 0, which replaces the unset sentinel, so a parent's
            // locale is no longer inherited after loading.
            this.UILocale = XMLHelpers.GetAttributeValue<int>(Element, Constants.UI_LOCALE, false);
            this.Platform = XMLHelpers.GetAttributeValue<string>(Element, PLATFORM_ATTRIBUTE_NAME, false);
            this.ResourceType = XMLHelpers.GetAttributeValue<string>(Element, RESOURCE_TYPE_ATTRIBUTE_NAME, false);

            // Zero or negative locales fall back to the current thread's UI culture LCID.
            if (this.UILocale <= 0)
            {
                this.UILocale = System.Threading.Thread.CurrentThread.CurrentUICulture.LCID;
            }
            // A missing attribute loads as Undefined (0), not Ids.
            this.FillLevel = XMLHelpers.GetAttributeValue<EntityFillLevel>(Element, "FillLevel", false);
            string fillLevelValue = XMLHelpers.GetAttributeValue<string>(Element, "ContentFillLevel", false);

            // If the configured enum type cannot be resolved, the value falls back to None instead
            // of throwing.
            if (!String.IsNullOrEmpty(fillLevelValue) && this.contentFillLevelType != null)
            {
                // Enum.Parse throws on a value that is neither a member name nor a number.
                this.ContentFillLevel = (Enum)Enum.Parse(this.contentFillLevelType, fillLevelValue);
            }
            else
            {
                this.ContentFillLevel = ContentEntityFillLevel.None;
            }

            this.Author = XMLHelpers.GetAttributeValue<string>(Element, "Author", false);
            this.Editor = XMLHelpers.GetAttributeValue<string>(Element, "Editor", false);

            this.Created = XMLHelpers.GetAttributeValue<DateTime>(Element, "Created", false);
            this.Modified = XMLHelpers.GetAttributeValue<DateTime>(Element, "Modified", false);

            this.Url = XMLHelpers.GetAttributeValue<string>(Element, "Url", false);

            this.RootRelativeUrl = XMLHelpers.GetAttributeValue<string>(Element, "RootRelativeUrl", false);

            this.IsAnchorPoint = XMLHelpers.GetAttributeValue<bool>(Element, Constants.ENTITY_IS_ANCHOR_POINT_ATTRIBUTE_NAME, false);
        }
        #endregion
    }
}
