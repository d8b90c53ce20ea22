namespace Brabefen.Entities
{
    /// <summary>
    /// Redeclares Url from IEntity; implementing both with one property keeps them equal.
    /// </summary>
    public interface IUrlEntity : IEntity
    {
        #region Properties

        /// <summary>
        /// Gets or sets the URL.
        /// </summary>
        /// <value>The URL.</value>
        string Url { get; set; }
        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        string Description { get; set; }

        #endregion

    }
}
