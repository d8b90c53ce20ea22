using System;
using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator.SharePointEntities
{
    /// <summary>
    /// An entity that needs its publish server, context object and map set again before use,
    /// because those links are not serialized.
    /// </summary>
    public interface ISetContext
    {
        void SetContext(SPPublishServer PublishServer, Object Context, ReplicationMap ReplicationMap);
    }
}
