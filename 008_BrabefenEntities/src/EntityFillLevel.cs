using System;

namespace Brabefen.Entities
{
    /// <summary>
    /// Defines the collections/fields that an <see cref="IEntity">IEntity</see> instance has loaded.
    /// </summary>
    [Flags]
    public enum EntityFillLevel
    {
        /// <summary>
        /// This instance has no loaded collections or fields, and stores only an ID to reference the source item.
        /// </summary>
        Undefined = 0,
        /// <summary>
        /// This instance can optionally store a full loaded record, but should always store an ID to reference the source item.
        /// </summary>
        Ids = 1,
        /// <summary>
        /// Compared against Ids in SaveToXML: only Ids alone omits fill level attributes, so any
        /// combined value still writes them.
        /// </summary>
        Contents = 2,
        /// <summary>
        /// This instance has loaded it's child containers (if it has any), but not it's own content collections and fields.
        /// </summary>
        ChildContainers = 4,
    }
}
