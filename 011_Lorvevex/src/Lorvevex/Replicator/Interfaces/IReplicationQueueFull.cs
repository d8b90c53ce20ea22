/*
 * Contracts for queueing full replication of a web under a replication map, optionally limited to
 * specific servers, with a queue set name, event settings and classification id. The second
 * version adds a list title, a list item id and flags to clear the list or page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities.Settings;

namespace Lorvevex.Replicator.Interfaces
{
    internal interface IReplicationQueueFull
    {
        void QueueFullReplication(List<Server> SpecificServers, Web Web, ReplicationMap RepObject, IList EventsToProcess, string QueueSetName, EventSettings EventSettings, Guid ClassificationId);
    }

    internal interface IReplicationQueueFull2 : IReplicationQueueFull
    {
        void QueueFullReplication(List<Server> SpecificServers, Web Web, ReplicationMap RepObject, IList EventsToProcess, string ListTitle, int ListItemID, bool ClearList, bool ClearPage, string QueueSetName, EventSettings EventSettings, Guid ClassificationId);
    }
}
