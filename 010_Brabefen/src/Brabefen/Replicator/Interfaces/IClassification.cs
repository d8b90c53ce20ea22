using System;

namespace Brabefen.Replicator.Interfaces
{
    /// <summary>
    /// Interface defining the required properties and methods necessary for a Classication object.
    /// </summary>
    public interface IClassification
    {
        /// <summary>
        /// Delete acts on the classification itself, since the interface offers no collection to
        /// remove it from.
        /// </summary>
        void Delete();

        /// <summary>
        /// Gets the internal Replicator ID for a specific Classification.
        /// </summary>
        Guid InternalId { get; }

        /// <summary>
        /// Read-only, as is InternalId, while callers can change Id, Name, Default, QueueNumber and
        /// UseSecondaryUrl.
        /// </summary>
        Guid ConnectionId { get; }

        /// <summary>
        /// Gets or sets the ID of the Classification.
        /// </summary>
        int Id { get; set; }

        /// <summary>
        /// Gets or sets the Name of the Classification.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets the default flag of the Classification.
        /// </summary>
        bool Default { get; set; }

        /// <summary>
        /// Gets or sets the queue number of to which this specific Classification will be sent to, while being replicated.
        /// </summary>
        int QueueNumber { get; set; }

        bool UseSecondaryUrl { get; set; }
    }
}
