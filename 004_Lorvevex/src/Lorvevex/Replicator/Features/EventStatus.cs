namespace Lorvevex.Replicator.Features
{
    /// <summary>
    /// Every member has an explicit number, so values do not depend on declaration order.
    /// </summary>
    internal enum EventStatus
    {
        /// <summary>
        /// The object has been unapplied.
        /// This means that the object will be processed and changes applied.
        /// If a conflict occurs then processing will halt and a status of 
        /// Conflict will be set. When the event is reprocessed or applied the 
        /// object will be processed again and Applied will be overwritten if a 
        /// new conflict has been found.
        /// </summary>
        Unapplied = 0,
        /// <summary>
        /// The object has been applied.
        /// This means that no conflicts were discovered during the processing of the object.
        /// Additionally, when the event is reprocessed or applied again the 
        /// object will not be reprocessed.
        /// </summary>
        Applied = 1,
        /// <summary>
        /// The object has been processed but changes could not be applied
        /// because a conflict was discovered during processing.
        /// Changes will not be applied.
        /// When the event is reprocessed or applied the
        /// object will be processed again and Applied will be 
        /// set if a conflict is no longer found when the event
        /// is reprocessed.
        /// </summary>
        Conflict = 2,
        /// <summary>
        /// No changes were applied and the object has been skipped for processing.
        /// This status is used when object processing rules determine that the 
        /// object should be skipped because of some filter or setting which was
        /// set when the event was selected for replication (applied or reapplied)
        /// </summary>
        Rejected = 3,
        /// <summary>
        /// The object has been processed but not all changes could be applied
        /// because some part of the object could not be processed. 
        /// When the event is reprocessed or applied the
        /// object will be processed again and Applied will be 
        /// overwritten 
        /// </summary>
        Error = 4,
        /// <summary>
        /// The object has been processed and all changes could be applied
        /// but a warning occurred during processing. 
        /// When the event is reprocessed or applied the
        /// object will be processed again and Warning will be 
        /// overwritten 
        /// </summary>
        Warning = 5,
        /// <summary>
        /// The object has been skipped because the parent has bee resolved rejected.
        /// </summary>
        Skipped = 6,

        /// <summary>
        /// Members 7 to 11 have no description here. Their numbers continue without gaps after
        /// Skipped.
        /// </summary>
        UnappliedIgnoreConflict = 7,

        ErrorOnOutbound = 8,

        Packaged = 9,
        Transferring = 10,
        Transferred = 11
        }
}
