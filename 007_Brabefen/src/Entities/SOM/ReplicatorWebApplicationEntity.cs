using System;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;

namespace Brabefen.Entities.SOM
{
    /// <summary>
    /// A SharePoint web application as the root of a repository: the entity that system map
    /// families belong to and that a connection is made for. Its platform entity is the object
    /// that stands for the web application on this side (the publish server).
    /// </summary>
    [Serializable]
    public class ReplicatorWebApplicationEntity : EntityBase, IRepositoryEntity, IPlatformEntity
    {
        [NonSerialized]
        private object _platformEntity;

        public object PlatformEntity
        {
            get { return _platformEntity; }
            set { _platformEntity = value; }
        }

        public override bool IsContainer
        {
            get { return true; }
        }

        public override LogicalContainerType LogicalContainerType
        {
            get { return LogicalContainerType.WebApplication; }
        }
    }
}
