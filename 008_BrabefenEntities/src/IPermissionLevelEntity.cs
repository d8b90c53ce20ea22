namespace Brabefen.Entities
{
    /// <summary>
    /// A named permission level; Order sorts levels.
    /// </summary>
    public interface IPermissionLevelEntity : IEntity
    {
        #region Methods

        /// <summary>Gets or sets the description.</summary>
        /// <value>The description.</value>
        string Description { get; set; }
        /// <summary>
        /// Gets or sets the order.
        /// </summary>
        /// <value>The order.</value>
        int Order { get; set; }
        /// <summary> Gets or sets the permissions.
        /// </summary>
        /// <value>The permissions.</value>
        ulong Permissions { get; set; }
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        int Id { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="IPermissionLevelEntity"/> is inherited.
        /// </summary>
        /// <value><see langword="true"/> if inherited; otherwise, <see langword="false"/>.</value>
        bool Inherited { get; set; }
        /// <summary>
        /// Gets or sets the platform entity.
        /// </summary>
        /// <value>The platform entity.</value>
        object PlatformEntity { get; set; }

        #endregion
    }
}
