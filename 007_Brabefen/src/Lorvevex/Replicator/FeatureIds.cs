using System;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Fixed feature identifiers; they must match the feature definitions they refer to.
    /// </summary>
    public sealed class FeatureIds
    {
        /// <summary>
        /// The central admin web application stapler.
        /// </summary>
        public static readonly Guid CentralAdminWebApp  = new Guid("dcf36ac6-e09b-11da-95cc-00e08161165f");
        /// <summary>
        /// The web application admin links.
        /// </summary>
        public static readonly Guid ContentWebAppAdminLinks = new Guid("591561C6-7387-11DB-92F1-412D56D89593");
        public static readonly Guid ContentWebAppReplicationStatusColumnEventHandler = new Guid("B72B7FD7-1084-4007-AD7C-F65EF12BDBEC");
        public static readonly Guid StoragePointCT = new Guid("4822D9CA-C6B1-46ab-993A-89A9CFB4E4AC");
    }
}
