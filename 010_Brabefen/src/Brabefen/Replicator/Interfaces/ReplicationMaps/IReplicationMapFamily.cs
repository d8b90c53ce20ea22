using Brabefen.Entities;
using Brabefen.Events.Interfaces.ReplicationMaps;
using System;

namespace Brabefen.Replicator.Interfaces.ReplicationMaps
{

    public enum PermissionLevels
    {
        CentralAdmin,
        SiteCollectionAdmin,
        SiteAdmin
    }

    public enum ReplicationScheduleType
    {
        Manual,
        Immediate,
        Interval,
        Daily,
        Weekly,
        Monthly
    }

    public interface IReplicationMapFamily : IEntity
    {
        Guid Id { get; set; }
        IReplicationMap RootReplicationMap { get; }
        string ReplicationGroupName { get; }
        IClassification Classification { get; }
        bool Enabled { get; set; }
        bool IsPaused { get; set; }
        string Name { get; set; }
        /// <summary>
        /// ScheduleType decides how ReplicationSchedule is read. Per its summary, it holds either
        /// seconds between runs or a CRON, in a single int.
        /// </summary>
        ReplicationScheduleType ScheduleType { get; set; }
        /// <summary>
        /// Represents some specifics about the ReplicationSchedule,
        /// either as number of seconds between replicating, or a CRON.
        /// </summary>
        int ReplicationSchedule { get; set; }
        /// <summary>
        /// PackageFormat is a flags type, so more than one file format can be set here.
        /// </summary>
        PackageFormat PackageFileFormat { get; set; }
        PermissionLevels ViewPermissions { get; set; }
        PermissionLevels EditPermissions { get; set; }

        /// <summary>
        /// Updates the RecentReplicationMap which records the most recent map for different connections.
        /// </summary>
        void UpdateMostRecentMap(IReplicationMap PinnedReplicationMap, bool PinReplicationMap = false);
    }
}
