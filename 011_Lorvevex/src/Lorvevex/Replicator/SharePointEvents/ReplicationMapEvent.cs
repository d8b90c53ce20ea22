using System;
using System.Data;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// A replication map or map family was added, updated or deleted. The map travels as the
    /// package's ReplicationMap, and the map and family controllers take their entities from it,
    /// so this event adds nothing to the base event.
    /// </summary>
    public class ReplicationMapEvent : Event
    {
        public ReplicationMapEvent() { }

        public ReplicationMapEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }
    }
}
