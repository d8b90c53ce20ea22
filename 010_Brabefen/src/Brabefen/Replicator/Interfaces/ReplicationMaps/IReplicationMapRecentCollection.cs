/*
 * Keeps, for one map family and connection, the replication maps used most recently, keyed by
 * string, each with a pin flag, a tick count and a modified time; UpdateMostRecentMap refreshes
 * these entries.
 */
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.Events.Interfaces.ReplicationMaps;
using System;
using System.Collections.Generic;

namespace Brabefen.Replicator.Interfaces.ReplicationMaps
{
    public struct RecentReplicationMapInfo
    {
        public Boolean IsPinned;
        public Int32 TickCount;
        public DateTime Modified;
    }

    public interface IReplicationMapRecentCollection : IEntity
    {
        Guid FamilyId { get; set; }
        IConnection Connection { get; set; }

        Dictionary<String, RecentReplicationMapInfo> RecentReplicationMaps { get; }

        void UpdateMostRecentMap(IReplicationMap MostRecentMap, bool PinReplicationMap = false);
        
    }
}
