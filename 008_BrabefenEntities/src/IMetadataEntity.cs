namespace Brabefen.Entities
{
    /// <summary>
    /// Describes one field and its value.
    /// </summary>
    public interface IMetadataEntity : IEntity
    {
        #region Properties

        string Title { get; set; }

        string InternalName { get; set; }

        string GroupName { get; set; }

        bool ReadOnly { get; set; }

        /// <summary>
        /// Gets the type of the metadata.
        /// </summary>
        /// <value>The type of the metadata.</value>
        int MetadataType { get; set; }

        /// <summary>
        /// Gets or sets the fieldEntity value.
        /// </summary>
        /// <value>The fieldEntity value.</value>
        object Value { get; set; }

        #endregion
    }
}
