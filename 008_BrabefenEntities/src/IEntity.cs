using System;
using System.Xml;

namespace Brabefen.Entities
{
    /// <summary>
    /// The interface definition for logical container entity objects (sites, webApps, folders, etc). 
    /// A container entity is conceptually a leaf or node in the organization of data of any dataset.
    /// It is conceptually irrelavent of, but practically dependent upon the storage
    /// of any dataset. The entity object inherits all properties from the dataset object and
    /// extends its funtionality.
    /// </summary>
    public interface IEntity
    {
        /// <summary>
        /// Gets or sets the UUID to strongly type this instance
        /// </summary>
        /// <value>The entity id.</value>
        Guid EntityId { get; set; }
        /// <summary>
        /// Gets or sets the name of the entity.
        /// </summary>
        /// <value>The name of the entity.</value>
        string EntityName { get; set; }
        /// <summary>
        /// Gets or sets the datset/siteId.
        /// </summary>
        /// <value>The siteId.</value>
        string RepositoryId { get; set; }
        /// <summary>
        /// Gets or sets the URL used to conceptually
        /// map this instance to the item in the parent
        /// container that the instance is inherited/containerized from
        /// </summary>
        /// <value>The URL.</value>
        string Url { get; set; }
        /// <summary>
        /// Gets or sets the relative URL from the site root
        /// </summary>
        /// <value>The URL.</value>
        string RootRelativeUrl { get; set; }
        /// <summary>
        /// Gets a value indicating whether this instance is
        /// a conceptual container in the dataset.
        /// </summary>
        /// <value>
        /// 	<see langword="true"/> if this instance is a container; otherwise, <see langword="false"/>.
        /// </value>
        bool IsContainer { get; }
        /// <summary>
        /// Gets a value indicating whether the instance holds anchor point
        /// </summary>
        /// <value>
        /// <see langword="true"/> if it holds anchor point; otherwise,
        /// <see langword="false"/>
        /// </value>
        bool IsAnchorPoint { get; set; }

        /// <summary>
        /// Gets or sets the UI Locale
        /// </summary>
        /// <value>Returns the ui-locale of the content
        /// This value can be defaulted to locale id of the editing user in system 
        /// environment settings.
        /// </value>
        int UILocale { get; set; }

        /// <summary>
        /// Gets or sets the fill level.
        /// </summary>
        /// <value>The fill level.</value>
        EntityFillLevel FillLevel { get; set; }

        /// <summary>
        /// Gets or sets the level of child/connected item content is populated with..
        /// </summary>
        /// <value>The fill level.</value>
        System.Enum ContentFillLevel { get; set; }

        /// <summary>
        /// Gets or sets the name of this entity's author.
        /// </summary>
        /// <value>The author.</value>
        string Author { get; set; }
        /// <summary>
        /// Gets or sets the name of this entity's editor.
        /// </summary>
        /// <value>The editor.</value>
        string Editor { get; set; }
        /// <summary>
        /// Gets or sets the create date.
        /// </summary>
        /// <value>The create date.</value>
        DateTime Created { get; set; }
        /// <summary>
        /// Gets or sets the modify date.
        /// </summary>
        /// <value>The modify date.</value>
        DateTime Modified { get; set; }
        /// <summary>
        /// Gets or sets the parent entity.
        /// </summary>
        /// <value>The parent entity.</value>
        IEntity ParentEntity { get; set; }
        /// <summary>
        /// Gets or sets the child containers.
        /// </summary>
        /// <value>The child containers.</value>
        IEntity[] ChildContainers { get; set; }

        /// <summary>
        /// Gets or sets the parent repository unique identifier.
        /// </summary>
        /// <value>The parent repository unique identifier.</value>
        string ParentRepositoryId { get; set; }
        /// <summary>
        /// Gets the type of the logical entity thats is represented.
        /// </summary>
        /// <value>The entity type.</value>
        LogicalContainerType LogicalContainerType { get; }

        #region Methods

        /// <summary>
        /// Saves the this instance as an xml node.
        /// </summary>
        /// <param name="XmlDoc">The XML parent document of the node to save.</param>
        /// <param name="XmlNamespace">The XML namespace context defining the </param>
        /// <param name="ElementName">Name of the element.</param>
        /// <param name="SchemaVersion">The schema version to be used when generating the xml output.</param>
        /// <returns>
        /// An <see cref="XmlNode"/> representing the current instance and conforming to what is described in The Profile.
        /// </returns>
        XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents);
        /// <summary>
        /// Loads the this instance to and XML element
        /// </summary>
        /// <param name="Element">The XML node.</param>
        void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory);
        #endregion
    }
}
