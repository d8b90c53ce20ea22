/*
 * Holds one selected event as a group id plus an event id within that group, which stay Guid.Empty
 * and -1 until set.
 */
using System;
using Brabefen.Events.Interfaces.ReplicationMaps;

namespace Brabefen.Replicator.Entities.ReplicationMaps
{
    public class ReplicationMapEvent : IReplicationMapEvent
    {
        private Guid _eventGroupID = Guid.Empty;
        private int _eventID = -1;

        public Guid EventGroupID
        {
            get { return _eventGroupID; }
            set { _eventGroupID = value; }
        }

        public int EventID
        {
            get { return _eventID; }
            set { _eventID = value; }
        }
    }
}
