/*
 * Abstract base for replicated SharePoint entities, holding the context, lock keys and IEntity
 * data that subclasses share. SetContext stores the replication map and publish server, and
 * setting the publish server also pulls the replicator from it. Context must therefore be set
 * before a subclass uses Replicator, PublishServer or ReplicationMap. Subclasses must supply
 * AddEvent and LoadState; the other lifecycle members default to doing nothing, and
 * FindExistingItem falls back to SetLockIDs. Context, lock, name, child and platform fields are
 * marked not to be serialized, while the entity id, parent entity and auto-property values are
 * serialized.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.Rules;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities.Settings;

using Lorvevex.Replicator.Utilities.Databases;
using Brabefen.Entities;


namespace Lorvevex.Replicator.SharePointEntities
{
    [Serializable()]
    public abstract partial class SharePointEntity : BaseObject, ISetContext, IEntity, Brabefen.Replicator.Entities.IPlatformEntity
    {
        /// <summary>
        /// Context references; after deserialization they are null until SetContext runs again.
        /// </summary>
        [NonSerialized()]
        private Replicator _replicator;
        [NonSerialized()]
        private SPPublishServer _publishServer;
        [NonSerialized()]
        private ReplicationMap _replicationMap;

        /// <summary>
        /// Lock keys read and written by subclasses and lock helpers; they are not serialized, so
        /// they hold default values on a deserialized entity.
        /// </summary>
        [NonSerialized()]
        private Guid _lockGUID = Guid.Empty;
        [NonSerialized()]
        private String _lockString = String.Empty;
        /// <summary>
        /// Cached display name; a null or empty value makes EntityName recompute it from the
        /// runtime type.
        /// </summary>
        [NonSerialized()]
        private String _entityName;

        private Guid _entityId = Guid.Empty;
        private IEntity _parentEntity;
        [NonSerialized()]
        private IEntity[] _childContainers;
        [NonSerialized()]
        private Object _platformEntity;

        protected SharePointEntity()
        {                               
        }

        /// <summary>
        /// The passed platform object is not stored here; subclasses keep their own reference, as
        /// ppViews does with its list.
        /// </summary>
        public SharePointEntity(object SharePointEntity)
        {
        }

        /// <summary>
        /// Subclasses implement this to queue replication events for the entity; ppViews, for
        /// example, queues one event per list view.
        /// </summary>
        public abstract void AddEvent(SPPublishServer PublishServer, ReplicationMap Map, List<Server> Servers, Guid EventGroupId, int EventId, bool AddIfExists, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId);
        public abstract void LoadState(object SharePointEntity, Event SharePointEvent, ReplicationPackageEvent RepEvent);
        /// <summary>
        /// The site, view and overlay entities have no locks, cascades or stored state of their own,
        /// so these do nothing unless a subclass overrides them.
        /// </summary>
        public virtual void SetLockIDs(ReplicationPackageEvent Event) { }
        public virtual void CascadeEvent(ReplicationQueueItem QueueItem, ReplicationPackageEvent Event) { }
        public virtual void Update(Boolean AddIfMissing, ReplicationQueueItem QueueItem) { }
        public virtual void Delete() { }

        public virtual void PreSerialize()
        {
        }

        /// <summary>
        /// ThrowExceptionIfMissing is not used by this default, which only runs SetLockIDs;
        /// SetLockIDs itself does nothing unless overridden.
        /// </summary>
        public virtual void FindExistingItem(ReplicationPackageEvent Event, bool ThrowExceptionIfMissing)
        {
            //Default maintains backwards compatibility
            SetLockIDs(Event);
        }

        public Guid LockGUID
        {
            get
            {
                return _lockGUID;
            }
            set
            {
                _lockGUID = value;
            }
        }
        public String LockString
        {
            get
            {
                return _lockString;
            }
            set
            {
                _lockString = value;
            }
        }

        /// <summary>
        /// Forwards with a null queue item, so overrides of the two-argument Update must accept a
        /// null QueueItem.
        /// </summary>
        public void Update(bool AddIfMissing)
        {
            Update(AddIfMissing, null);
        }
        public virtual void Refresh()
        {

        }

        protected Replicator Replicator
        {
            get
            { return _replicator; }
            set
            {
                _replicator = value;
            }
        }


        protected SPPublishServer PublishServer
        {
            get
            {
                return _publishServer;
            }
            set
            {
                _publishServer = value;
                // Keeps Replicator in step with the publish server; assigning null throws here,
                // because the new server's Replicator is read straight away.
                Replicator = _publishServer.Replicator;
            }
        }

        protected ReplicationMap ReplicationMap
        {
            get { return _replicationMap; }
        }

        /// <summary>
        /// Stores the map first and then the server, which also sets Replicator. Context is ignored
        /// here and is read by overrides such as ppViews, which casts it to a list.
        /// </summary>
        public virtual void SetContext(SPPublishServer PublishServer, Object Context, ReplicationMap ReplicationMap)
        {
            _replicationMap = ReplicationMap;
            this.PublishServer = PublishServer;
        }


        #region IEntity Members

        public virtual Guid EntityId
        {
            get
            {
                return _entityId;
            }
            set
            {
                _entityId = value;
            }
        }

        /// <summary>
        /// Falls back to the runtime type name, e.g. "ppViews" for a ppViews instance, whenever the
        /// stored name is null or empty, and caches that name on first read.
        /// </summary>
        public string EntityName
        {
            get
            {
                if (string.IsNullOrEmpty(_entityName))
                {
                    _entityName = this.GetType().Name;
                }
                return _entityName;
            }
            set
            {
                _entityName = value;
            }
        }

        public string Url { get; set; }

        public string RepositoryId { get; set; }

        public string RootRelativeUrl { get; set; }

        /// <summary>
        /// These entities are items, never containers.
        /// </summary>
        public bool IsContainer
        {
            get
            {
                return false;
            }
        }

        public bool IsAnchorPoint { get; set; }

        public string Author { get; set; }

        public string Editor { get; set; }

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }

        /// <summary>
        /// Always Item, which matches IsContainer returning false.
        /// </summary>
        public LogicalContainerType LogicalContainerType
        {
            get
            {
                return LogicalContainerType.Item;
            }
        }

        public EntityFillLevel FillLevel { get; set; }

        public Enum ContentFillLevel { get; set; }

        public virtual IEntity ParentEntity
        {
            get
            {
                return _parentEntity;
            }
            set
            {
                _parentEntity = value;
            }
        }

        public IEntity[] ChildContainers
        {
            get
            {
                return _childContainers;
            }
            set
            {
                _childContainers = value;
            }
        }

        public string ParentRepositoryId { get; set; }

        /// <summary>
        /// The default writes nothing and returns null, and LoadXML below ignores its element, so
        /// XML round-tripping needs subclass overrides.
        /// </summary>
        public virtual XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            return null;
        }

        public virtual void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
        }

        #endregion

        #region IPlatformEntity Members

        /// <summary>
        /// Underlying platform object for the entity; it is not serialized, so it is null after
        /// deserialization until set again.
        /// </summary>
        public Object PlatformEntity
        {
            get
            {
                return _platformEntity;
            }
            set
            {
                _platformEntity = value;
            }
        }

        public int UILocale { get; set;}
        #endregion
    }
}
