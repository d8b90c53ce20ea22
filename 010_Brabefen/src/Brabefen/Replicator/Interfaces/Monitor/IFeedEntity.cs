/*
 * Settable record of a feed, tied to an application by AppId and to a connection by ConnectionId,
 * with a NaturalKey and a HeartBeat time.
 */
using System;

namespace Brabefen.Replicator.Interfaces.Monitor
{
    public interface IFeedEntity
    {
        Guid FeedId { get; set; }
        String Name { get; set; }
        Guid AppId { get; set; }
        Boolean IsActive { get; set; }
        String Source { get; set; }
        String Description { get; set; }
        Guid ConnectionId { get; set; }
        String NaturalKey { get; set; }
        DateTime HeartBeat { get; set; }
        
    }
}
