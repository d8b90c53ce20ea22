using System;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator.WorkItems
{
    /// <summary>
    /// A unit of work the replication engine runs on a worker thread. Work items come from the
    /// engine's work list (a row of the WorkItems table, accepted, pinged and completed through the
    /// work list) or are the engine's own scheduled jobs, built with the parameterless constructor,
    /// which have no row. Subclasses do their work in <see cref="Process"/>.
    /// </summary>
    public class WorkItem : DatabaseBaseObject
    {
        #region Fields

        private WorkList _parentWorkList;
        private ReplicationEngine _engine;
        private Guid _id = Guid.Empty;
        private string _engineName = string.Empty;
        private WorkItemType _workItemType;
        private Guid _webAppId = Guid.Empty;
        private int _serverId;
        private Guid _replicationMapFamilyId = Guid.Empty;
        private string _packageSequenceKey = string.Empty;
        private DateTime _createdTime = DateTime.UtcNow;
        private bool _workPerformed;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// A scheduled job of the engine; it has no work list row.
        /// </summary>
        public WorkItem()
        {
        }

        /// <summary>
        /// A work item of the given work list; its values are read from the work list row.
        /// </summary>
        public WorkItem(WorkList ParentWorkList)
        {
            this._parentWorkList = ParentWorkList;
            this._engine = ParentWorkList.Engine;
            this.Replicator = ParentWorkList.Engine.Replicator;
        }

        /// <summary>
        /// A work item as listed in an engine's work items.
        /// </summary>
        internal WorkItem(WorkItemsCollection ParentCollection, WorkItemsDS.WorkItemsRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
            if (Row != null)
            {
                this.loadRow(Row);
            }
        }

        #endregion Constructors

        #region Properties

        public Guid Id
        {
            get { return this._id; }
        }

        /// <summary>
        /// The work list the item was taken from; null for a scheduled job.
        /// </summary>
        public WorkList ParentWorkList
        {
            get { return this._parentWorkList; }
        }

        /// <summary>
        /// The engine that runs the item: the one it was given, else the engine of this process.
        /// </summary>
        public ReplicationEngine Engine
        {
            get
            {
                if (this._engine == null)
                {
                    this._engine = ReplicationEngine.CurrentEngine;
                }
                return this._engine;
            }
            internal set { this._engine = value; }
        }

        public string EngineName
        {
            get { return this._engineName; }
        }

        public WorkItemType WorkItemType
        {
            get { return this._workItemType; }
        }

        public Guid WebAppId
        {
            get { return this._webAppId; }
        }

        /// <summary>
        /// The server (connection) of the web application to work for; 0 is its adaptive server.
        /// </summary>
        public int ServerId
        {
            get { return this._serverId; }
        }

        public Guid ReplicationMapFamilyId
        {
            get { return this._replicationMapFamilyId; }
        }

        public string PackageSequenceKey
        {
            get { return this._packageSequenceKey; }
        }

        /// <summary>
        /// What the item works on: the name of its map family, or empty when it names none.
        /// </summary>
        public string Scope
        {
            get
            {
                ReplicationMapFamily family = this.ReplicationMapFamily;
                return family == null ? string.Empty : family.Name;
            }
        }

        /// <summary>
        /// When the item was put on the work list (UTC).
        /// </summary>
        public DateTime CreatedTime
        {
            get { return this._createdTime; }
        }

        /// <summary>
        /// The map family the item works for, or null when it names none or the family is gone.
        /// </summary>
        public ReplicationMapFamily ReplicationMapFamily
        {
            get
            {
                if (this._webAppId == Guid.Empty || this._replicationMapFamilyId == Guid.Empty)
                {
                    return null;
                }
                try
                {
                    PublishServer publishServer = this.Replicator.PublishServers.GetPublishServerByID(this._webAppId);
                    return publishServer == null ? null : publishServer.AllReplicationMapFamilies.GetMapFamilyByLocalId(this._replicationMapFamilyId) as ReplicationMapFamily;
                }
                catch (Brabefen.Replicator.ReplicatorException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Set by the item when it found work to do.
        /// </summary>
        public bool WorkPerformed
        {
            get { return this._workPerformed; }
            set { this._workPerformed = value; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Does the item's work. The base names the thread's logging session after the item.
        /// </summary>
        public virtual void Process()
        {
            GeneralSettings.SetThreadName(this.GetType().Name);
            GeneralSettings.IncrementSessionId();
        }

        /// <summary>
        /// Records on the work list which queue item the work item is busy with; a scheduled job
        /// has no work list row and records nothing.
        /// </summary>
        internal void UpdateWorkItemActiveItemId(Guid ActiveItemId, string Description)
        {
            if (this._parentWorkList != null)
            {
                this._parentWorkList.UpdateActiveItem(this, ActiveItemId, Description);
            }
        }

        /// <summary>
        /// Takes the values of a work list row.
        /// </summary>
        internal void loadRow(WorkItemsDS.WorkItemsRow Row)
        {
            this._id = Row.Id;
            this._engineName = Row.EngineName;
            this._workItemType = (WorkItemType)Enum.Parse(typeof(WorkItemType), Row.WorkItemType);
            this._createdTime = Row.Created;
            this._webAppId = Row.IsWebAppIdNull() ? Guid.Empty : Row.WebAppId;
            this._serverId = Row.IsServerIdNull() ? 0 : Row.ServerId;
            this._replicationMapFamilyId = Row.IsReplicationMapFamilyIdNull() ? Guid.Empty : Row.ReplicationMapFamilyId;
            this._packageSequenceKey = Row.IsPackageSequenceKeyNull() ? string.Empty : Row.PackageSequenceKey;
        }

        #endregion Methods
    }
}
