using System;
using Brabefen.Replicator.Interfaces;

namespace Lorvevex.Replicator.Jobs.Queues
{
    /// <summary>
    /// Base of the jobs that work on the queued replication packages of a web application: the
    /// publish server found by Url, and the direction of the packages to work on.
    /// </summary>
    [Serializable]
    public abstract class QueueBase : ServerBase
    {
        /// <summary>
        /// Both unless a Direction argument is given.
        /// </summary>
        protected ReplicationDirection _replicationDirection = ReplicationDirection.Both;

        public QueueBase()
            : base()
        {
        }

        /// <summary>
        /// Direction of the packages to work on: Inbound, Outbound or Both.
        /// </summary>
        public ReplicationDirection Direction
        {
            get { return _replicationDirection; }
            set { _replicationDirection = value; }
        }
    }
}
