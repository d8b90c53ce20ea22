namespace Lorvevex.Replicator.Events
{
    /// <summary>
    /// Event type ids of the web events group (the ids the event controllers are registered under).
    /// </summary>
    public sealed class EventTypeIds
    {
        /// <summary>
        /// An alert was created.
        /// </summary>
        public const int AlertCreated = 4300;

        /// <summary>
        /// An alert was updated.
        /// </summary>
        public const int AlertUpdated = 4301;

        /// <summary>
        /// An alert was deleted.
        /// </summary>
        public const int AlertDeleted = 4302;
    }
}
