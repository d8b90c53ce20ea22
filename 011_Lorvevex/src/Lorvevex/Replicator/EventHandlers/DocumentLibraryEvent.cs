namespace Lorvevex.Replicator.EventHandlers
{
    /// <summary>
    /// Document library item event of the earlier event handler set; its sub event code is still
    /// stamped on check-in and check-out events so that they apply as a version check-in.
    /// </summary>
    public class DocumentLibraryEvent
    {
        /// <summary>
        /// Sub event codes of document library items; they follow the list item sub event codes.
        /// </summary>
        public enum DocumentLibrarySubEventType
        {
            VersionCheckin = 15
        }
    }
}
