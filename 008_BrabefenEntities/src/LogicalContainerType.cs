using System;

namespace Brabefen.Entities
{
    /// <summary>
    /// Represents a type of logical container within the tree structure
    /// </summary>
    [Flags]
    public enum LogicalContainerType
    {
        /// <summary>
        /// Unknown container type
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// Unknown type of container
        /// </summary>
        All = 0,
        /// <summary>
        /// Represents a WebApplication.
        /// </summary>
        WebApplication = 1,
        /// <summary>
        /// Represents a SiteCollection
        /// </summary>
        SiteCollection = 2,
        /// <summary>
        /// Represents a WebSite
        /// </summary>
        WebSite = 4,
        /// <summary>
        /// Represents a List
        /// </summary>
        List = 8,
        /// <summary>
        /// Represents a Folder
        /// </summary>
        Folder = 16,
        /// <summary>
        /// Represents a leaf
        /// </summary>
        Leaf = 32,
        /// <summary>
        /// Represents a replication map or map family
        /// </summary>
        ReplicationMapEntity = 64,
        /// <summary>
        /// Represents a document library
        /// </summary>
        DocumentLibrary = 128,
        ManagedPath = 256,
    }
}
