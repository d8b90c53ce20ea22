namespace Brabefen.Entities
{
    /// <summary>
    /// Pairs a member with the permission names granted to it.
    /// </summary>
    public interface IPermissionEntity : IEntity
    {
        #region Properties

        /// <summary>
        /// Gets or sets the member.
        /// </summary>
        /// <value>The member.</value>
        IEntity Member { get; set; }

        /// <summary>
        /// Gets or sets the permission names.
        /// </summary>
        /// <value>The permission names.</value>
        string[] PermissionNames { get; set; }

        /// <summary>
        /// Gets or sets the platform entity.
        /// </summary>
        /// <value>The platform entity.</value>
        object PlatformEntity { get; set; }
        #endregion
    }
}
