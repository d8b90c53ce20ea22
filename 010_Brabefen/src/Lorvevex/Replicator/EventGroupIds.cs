/*
 * Holds fixed Guid values, one per SharePoint event category, as static readonly fields of a
 * sealed class with no instance members.
 */
using System;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Provides a collection of Guids for the event handler categories within SharePoint.
    /// </summary>
    public sealed class EventGroupIds
    {
        /// <summary>
        /// The Guid constructor accepts the braced form and ignores letter case, so the mixed
        /// upper- and lower-case literals compare by value alone.
        /// </summary>
        public static readonly Guid ListItemEvents = new Guid("{dcf36ac6-e09b-11da-95cc-00e08161165f}");
        public static readonly Guid ListEvents = new Guid("{591561C6-7387-11DB-92F1-412D56D89593}");
        public static readonly Guid SystemEvents = new Guid("{28d0b326-4216-4422-991b-1e85b4779854}");
        public static readonly Guid WebApplicationEvents = new Guid("{141b7ed1-dd4b-47b7-86ae-20fff967527a}");
        public static readonly Guid SiteEvents = new Guid("{0BA8DD26-CBC5-11DD-98C1-A59355D89593}");
        public static readonly Guid WebEvents = new Guid("{3c1237f7-f7c1-4198-9ff7-d5d6996a620e}");
        public static readonly Guid WorkFlowEvents = new Guid("{BB2E00FD-F064-4ABB-B122-6E18EB8F1558}");
    }
}
