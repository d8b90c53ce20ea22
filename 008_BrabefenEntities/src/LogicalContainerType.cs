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
        /// <summary>
        /// Represents the farm (a map family owned by no site or web)
        /// </summary>
        Farm = 512,
        /// <summary>
        /// Represents a map family
        /// </summary>
        Family = 1024,
        /// <summary>
        /// Represents a replication rule
        /// </summary>
        Rule = 2048,
        /// <summary>
        /// Represents a selectable rule element (a condition type offered for a rule)
        /// </summary>
        Selectable = 4096,
        /// <summary>
        /// No container type: no child maps are included (All, 0, includes every type), and rule
        /// conditions and actions are no containers
        /// </summary>
        None = 8192,
        /// <summary>
        /// Represents a list item (the leaf)
        /// </summary>
        Item = Leaf,
    }
}
