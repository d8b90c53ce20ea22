using System;

namespace Brabefen.Replicator
{
    /// <summary>
    /// Contract for a replication event. TestIfEventIsApplicable returns nothing, so a caller gets
    /// no yes-or-no answer from it.
    /// </summary>
    public interface IReplicatorEvent
    {
        /// <summary>
        /// Gets the ID of the event's group.
        /// </summary>
        Guid EventGroupID { get; }

        /// <summary>
        /// Gets the ID of the event.
        /// </summary>
        int EventID { get; }
        
        /// <summary>
        /// Gets the title of the event.
        /// </summary>
        string EventTitle { get; }

        /// <summary>
        /// Tests if current event is applicable to the given platform version.
        /// </summary>
        /// <param name="PlatformVersion"></param>
        void TestIfEventIsApplicable(Version PlatformVersion);
    }
}
