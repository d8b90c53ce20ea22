namespace Brabefen.Entities
{
    public enum ListItemEntityType
    {
        /// <summary>
        /// Unnumbered members start at 0, so File is 0; reordering changes the stored values.
        /// </summary>
        File,
        Folder,
        ListItem,
        /// <summary>
        /// An item of a discussion board; its title identifies it.
        /// </summary>
        Discussion,
        /// <summary>
        /// An attachment of a list item.
        /// </summary>
        Attachment,
        /// <summary>
        /// An item whose kind could not be read.
        /// </summary>
        Unknown
    }
}
