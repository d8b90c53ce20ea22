using System;

namespace Brabefen.Entities
{
    /// <summary>
    /// Flags; values add up, e.g. Full plus Features is 65.
    /// </summary>
    [Flags]
    public enum WebEntityFillLevel
    {
        None = 0,
        Full = 1,
        /// <summary>
        /// Contains Associated Groups
        /// </summary>
        AddMissingAssociatedGroups = 2,
        /// <summary>
        /// Each value is a power of two up to 16384.
        /// </summary>
        Description = 4,
        /// <summary>
        /// Contains Lists
        /// </summary>
        Metadata = 8,
        Permissions = 16,
        Template = 32,
        Features = 64,
        Logo = 128,
        WelcomePage = 256,
        MasterPage = 512,
        SiteTreeView = 1024,
        SiteNavigation = 2048,
        /// <summary>
        /// ChildrenIds and ChildrenFull are separate bits and may both be set.
        /// </summary>
        ChildrenIds = 4096,
        ChildrenFull = 8192,
        PropertyBag = 16384,
        /// <summary>
        /// The web's lists.
        /// </summary>
        Lists = 32768,
        /// <summary>
        /// The web's other settings (theme, locale and the like).
        /// </summary>
        Other = 65536
    }
}
