namespace Brabefen.Entities
{
    public enum ListItemEntityType
    {
        /// <summary>
        /// Unnumbered members start at 0, so File is 0; reordering changes the stored values.
        /// </summary>
        File,
        Folder,
        ListItem
    }
}
