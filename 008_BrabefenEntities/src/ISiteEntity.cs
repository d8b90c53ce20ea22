using System;

namespace Brabefen.Entities
{
    /// <summary>
    /// A site collection with its owners and root web.
    /// </summary>
    public interface ISiteEntity : IEntity
    {

        #region Properties

        /// <summary>
        /// Gets or sets the owner.
        /// </summary>
        /// <value>The owner.</value>
        IUserEntity Owner { get; set; }
        /// <summary>
        /// Gets or sets the secondary owner.
        /// </summary>
        /// <value>The secondary owner.</value>
        IUserEntity SecondaryOwner { get; set; }
        /// <summary>
        /// Gets or sets the compatibility level.
        /// </summary>
        /// <value>The compatibility level.</value>
        int CompatibilityLevel { get; set; }
        /// <summary>
        /// Gets or sets the host header URL.
        /// </summary>
        /// <value>The host header URL.</value>
        bool HostHeaderUrl { get; set; }
        /// <summary>
        /// Gets or sets the portal URL.
        /// </summary>
        /// <value>The portal URL.</value>
        string PortalUrl { get; set; }
        /// <summary>
        /// Gets or sets the name of the portal.
        /// </summary>
        /// <value>The name of the portal.</value>
        string PortalName { get; set; }
        bool UIVersionConfigurationEnabled { get; set; }
        bool UrlTargetsSite { get; set; }
        IUserEntity[] Administrators { get; set; }
        /// <summary>
        /// Ids of enabled features.
        /// </summary>
        Guid[] Features { get; set; }
        /// <summary>
        /// The top-level web of the site.
        /// </summary>
        IWebEntity RootWeb { get; set; }
        #endregion

    }
}
