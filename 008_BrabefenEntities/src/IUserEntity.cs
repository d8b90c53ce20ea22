namespace Brabefen.Entities
{
    /// <summary>
    /// A user or group account.
    /// </summary>
    public interface IUserEntity : IEntity
    {
        #region Properties

        string DisplayName { get; set; }
        string EmailAddress { get; set; }
        string Notes { get; set; }
        /// <summary>
        /// Nullable: null means not loaded.
        /// </summary>
        bool? IsAdmin { get; set; }
        bool? IsPlatformGroup { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier for the AccountDirectoryPath
        /// </summary>
        /// <value>The unique identifier for the user/group.</value>
        string Id { get; set; }

        /// <summary>
        /// Untyped platform object; callers cast it.
        /// </summary>
        object PlatformEntity { get; set; }

        #endregion
    }
}
