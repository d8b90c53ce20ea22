namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// File events that carry no version of their own (a launching event reports version 0), so
    /// rule actions that read the item's previous version skip them.
    /// </summary>
    public enum EventTypes
    {
        /// <summary>
        /// A document checked in: the list item check-in event (ListItemEvent.Events.ListItemCheckin).
        /// </summary>
        FileCheckIn = 4,
        /// <summary>
        /// A version of a file deleted. No capture of this product raises it; the value lies
        /// outside every event id so no other event is taken for it.
        /// </summary>
        FileVersionDeleted = -2,
        /// <summary>
        /// A file retracted (unpublished). No capture of this product raises it; the value lies
        /// outside every event id so no other event is taken for it.
        /// </summary>
        FileRetracted = -3
    }
}
