/*
 * Adapts the replicator itself to the connection interface so that it can place and remove item
 * locks and read events. Most content calls return nothing or pass straight through to a context
 * connection supplied by SetContext. Locking works in three steps: LockPoint picks an entity,
 * LockDatabases turns that entity into the databases to write locks into, and Lock writes
 * item-lock rows into them. The lock target is either the publish server's database for the
 * entity's site or the replicator config database. Unlock removes the rows by owner and empties
 * the list. The lock database list and the config database are cached, and setting LockPoint or
 * clearing the list marks the list stale so its next read rebuilds it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using Brabefen.Connections.SOM;
using Brabefen.Entities;
using Brabefen.Events;
using Brabefen.Events.Interfaces;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;
using Brabefen.Replicator.Data;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Lorvevex.Common.Databases;
using Lorvevex.Replicator;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Rules.Conditions;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Utilities.Settings;
using ReplicationObjectsDAL = Lorvevex.Replicator.Data.ReplicationObjectsDAL;

namespace Brabefen.Connections.Replicator
{
    /// <summary>
    /// The only constructor takes the replicator whose settings, impersonator and data access
    /// objects the other members use.
    /// </summary>
    public class Connection : IConnection
    {
        #region fields
        protected const string PLATFORM_NAME_STRING = "Replicator";
        /// <summary>
        /// Fixed id returned by Id and written into every item-lock row that Lock and
        /// addIgnoreAllItemLock add, so all locks from this connection carry the same connection
        /// id.
        /// </summary>
        protected readonly Guid REP_CONNECTION_ID = new Guid("04E7B952-6F36-4415-AA79-1B6E9192A3D1");

        private IConnection _contextConnection;
        private Lorvevex.Replicator.Replicator _replicator;
        private IRepositoryEntity _repositoryEntity;

        private IEntity _lockPoint;
        /// <summary>
        /// Dirty flag for _lockDatabases: the LockPoint setter and clearLockDatabases set it, and a
        /// rebuild in LockDatabases clears it.
        /// </summary>
        private bool _lockParentChanged;
        private List<ReplicatorDatabase> _lockDatabases;

        private bool _enableConnectionPooling = true;
        /// <summary>
        /// Records whether pooling was set explicitly or already read from settings, so the general
        /// settings are read at most once.
        /// </summary>
        private bool _enableConnectionPoolingSet;

        /// <summary>
        /// Created on first read of ReplicatorConfigDatabase and reused afterwards.
        /// </summary>
        private ReplicatorDatabaseConfig _replicatorConfigDatabase = null;
        #endregion
        #region constructor
        public Connection(Lorvevex.Replicator.Replicator Replicator)
        {
            _replicator = Replicator;
        }
        #endregion
        #region properties
        public Guid Id
        {
            get { return REP_CONNECTION_ID; }
        }

        public IRepositoryEntity RepositoryEntity
        {
            get { return _repositoryEntity; }
        }

        public IEntity LockPoint
        {
            get
            {
                return _lockPoint;
            }
            set
            {
                // Setting the lock point, even to the same entity, forces LockDatabases to rebuild
                // on its next read.
                _lockPoint = value;
                _lockParentChanged = true;
            }
        }

        public string PlatformName
        {
            get { return PLATFORM_NAME_STRING; }
        }

        public Version PlatformVersion
        {
            get { return Replicator.Version; }
        }

        /// <summary>
        /// The replicator keeps no content of its own, so paths, the root container and user
        /// remapping are those of the context connection set by SetContext.
        /// </summary>
        public string PlatformPath
        {
            get { return ContextConnection.PlatformPath; }
        }

        public string RootContainerUrl
        {
            get { return ContextConnection.RootContainerUrl; }
        }

        public IEntity RootContainerEntity
        {
            get { return ContextConnection.RootContainerEntity; }
        }

        public bool ReMapUserToContainerOwner
        {
            get { return ContextConnection.ReMapUserToContainerOwner; }
        }

        public bool ReMapUserLookup
        {
            get { return ContextConnection.ReMapUserLookup; }
        }

        /// <summary>
        /// No setup is done from a connection string; the replicator comes from the constructor.
        /// </summary>
        public void InitializeFromConnectionString(string ConnectionString)
        {
        }

        /// <summary>
        /// Lookups by URL or repository id are not served by this connection and return null
        /// whatever ThrowException says.
        /// </summary>
        public IConnection FetchConnectionByURL(string URL, bool ThrowException)
        {
            return null;
        }

        public IEntity FetchEntityByRepositoryId(string RepositoryId, bool ThrowException)
        {
            return null;
        }

        public IEntity FetchEntityByURL(IEntity ParentContainter, string URL, LogicalContainerType ContainerType, bool ThrowException)
        {
            return null;
        }

        public IReplicationMap FetchMapByRepositoryId(string RepositoryId, Guid FamilyId, bool ThrowException)
        {
            return null;
        }

        /// <summary>
        /// This and the other pass-through members call the context connection directly, so
        /// SetContext must have been called first or a NullReferenceException follows.
        /// </summary>
        public IReplicationMap FetchMapByEntityContainer(IEntity EventContainer, Guid FamilyId, bool ThrowException)
        {
            return ContextConnection.FetchMapByEntityContainer(EventContainer, FamilyId, ThrowException);
        }

        public IReplicationMap FetchMapByEntityContainer(IEntity EventContainer, Guid FamilyId, bool ThrowException, bool excludeFolders)
        {
            return ContextConnection.FetchMapByEntityContainer(EventContainer, FamilyId, ThrowException, excludeFolders);
        }


        public IList<IReplicationMap> FetchMapsByEntityContainer(IEntity EventContainer)
        {
            return ContextConnection.FetchMapsByEntityContainer(EventContainer);
        }

        /// <summary>
        /// The database that tracks an entity: the context connection's, or the replicator config
        /// database when no context connection is set.
        /// </summary>
        public IConnectionArtifact FetchConnectionArtifactForEntity(IEntity Entity)
        {
            // Checking for null here lets a caller get a tracking database before any context
            // connection is set.
            if (ContextConnection == null)
                return ReplicatorConfigDatabase;
            return ContextConnection.FetchConnectionArtifactForEntity(Entity);
        }

        public void AddReplicatorSettings(IEntity Entity, IEntity ParentEntity)
        {
            ContextConnection.AddReplicatorSettings(Entity, ParentEntity);
        }

        public void RemapUser(IUserEntity UserEntity)
        {
            ContextConnection.RemapUser(UserEntity);
        }

        /// <summary>
        /// The replicator captures no events of its own; the events in its config database are
        /// matched by the publish servers' connections.
        /// </summary>
        public void MatchEvents()
        {
        }

        /// <summary>
        /// The replicator has no change log to look through.
        /// </summary>
        public void LookForChanges(IEntity ContentEntity, Guid FamilyId, DateTime ChangeStartDate)
        {
        }

        /// <summary>
        /// Overload without a server list or event settings; it passes null for both.
        /// </summary>
        public void AddEvent(IReplicationMap Map, IEntity OldEntity, IEntity Entity, Guid EventGroup, int EventTypeId, string SourceData, bool ForceAdd, string QueueSetName, Guid ClassificationId)
        {
            AddEvent(Map, OldEntity, Entity, EventGroup, EventTypeId, SourceData, ForceAdd, QueueSetName, ClassificationId, null, null);
        }

        public void AddEvent(IReplicationMap Map, IEntity OldEntity, IEntity Entity, Guid EventGroup, int EventTypeId, string SourceData, bool ForceAdd, string QueueSetName, Guid Classificationid, List<Server> Servers, EventSettings EventSettings)
        {
            string sServers = ServerCollection.ConvertServerListToString(Servers);
            string sClassificationId = Guid.Empty.ToString();

            foreach (ReplicatorDatabase LockDatabase in LockDatabases)
            {
                ReplicationObjectsDAL RepObjDAL = new ReplicationObjectsDAL(Replicator, LockDatabase);
                using (RepObjDAL)
                {
                }
            }
        }

        public void Lock(Guid OwnerId, Guid LocalFamilyId, Guid EventID, int EventTypeId, string RepositoryId, int ServerId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded, Guid OriginEventId, DateTime OriginEventCaptureTime, string OriginConnectionName, string QueueSetName)
        {
            Guid SiteID = Guid.Empty;
            Guid webId = Guid.Empty;
            Guid ListId = Guid.Empty;
            Guid ItemId = Guid.Empty;

            // RepositoryId is read as semicolon-separated GUIDs in the order site, web, list;
            // missing parts stay Guid.Empty and extra parts are ignored. For example "a;b" gives
            // site a, web b and an empty list id. A part that is not a valid GUID makes the Guid
            // constructor throw before any lock is written.
            if (!string.IsNullOrEmpty(RepositoryId))
            {
                string[] arr = RepositoryId.Split(new[] { ';' });

                if (arr.Length >= 1)
                {
                    SiteID = new Guid(arr[0]);

                    if (arr.Length >= 2)
                    {
                        webId = new Guid(arr[1]);

                        if (arr.Length >= 3)
                        {
                            ListId = new Guid(arr[2]);
                        }
                    }
                }
            }

            // Reading LockDatabases here picks up a LockPoint change made since the last call; an
            // empty list means no lock row is written.
            foreach (ReplicatorDatabase LockDatabase in LockDatabases)
            {
                // An event type of -1 writes an ignore-all row instead of a lock for one event.
                if (EventTypeId == -1)
                {
                    addIgnoreAllItemLock(LockDatabase, LocalFamilyId, EventID, SiteID, webId, ListId, ForceAdded);
                }
                else
                {
                    Lorvevex.Replicator.Data.ReplicationPackagesDAL PackagesDB = new Lorvevex.Replicator.Data.ReplicationPackagesDAL(Replicator, LockDatabase);
                    using (PackagesDB)
                    {
                        PackagesDB.AddItemLock(EventID, LocalFamilyId, EventID, EventTypeId, Id, SiteID, webId, ListId, ServerId, LockGuid, LockString, IgnoreEvent, OriginEventId, OriginEventCaptureTime, OriginConnectionName, QueueSetName, ForceAdded);

                    }
                }
            }
        }

        /// <summary>
        /// Writes a row with an empty owner and lock guid, -1 as event type and server, an empty
        /// lock string, IgnoreEvent set, and the current UTC time as origin capture time.
        /// </summary>
        private void addIgnoreAllItemLock(ReplicatorDatabase LockDatabase, Guid LocalFamilyID, Guid EventID, Guid SiteID, Guid WebId, Guid ListId, bool ForceAdded)
        {
            Lorvevex.Replicator.Data.ReplicationPackagesDAL packagesDAL = new Lorvevex.Replicator.Data.ReplicationPackagesDAL(Replicator, LockDatabase);
            using (packagesDAL)
            {
                packagesDAL.AddItemLock(Guid.Empty, LocalFamilyID, EventID, -1, Id, SiteID, WebId, ListId, -1, Guid.Empty, string.Empty, true, Guid.Empty, DateTime.UtcNow, string.Empty, string.Empty, ForceAdded);
            }
        }

        /// <summary>
        /// Removes the rows for OwnerId from each lock database that still exists, skipping any
        /// that no longer do, then empties the list and marks it stale so the next read rebuilds it
        /// from LockPoint.
        /// </summary>
        public void Unlock(Guid OwnerId)
        {
            if (LockDatabases != null)
            {
                foreach (ReplicatorDatabase LockDatabase in LockDatabases)
                {
                    if (LockDatabase.DatabaseExists)
                    {
                        // A separate Replicator is created and disposed for each database to
                        // supply the impersonator that this data access class takes.
                        using (Lorvevex.Replicator.Replicator Replicator = new Lorvevex.Replicator.Replicator())
                        {
                            Brabefen.Replicator.Data.ReplicationPackagesDAL PackagesDB = new Brabefen.Replicator.Data.ReplicationPackagesDAL(LockDatabase, Replicator.Impersonator);
                            using (PackagesDB)
                            {
                                PackagesDB.RemoveItemLock(OwnerId);
                            }
                        }
                    }
                }

                clearLockDatabases();
            }
        }

        /// <summary>
        /// Emptying the list alone would leave a cached empty list that the getter keeps returning;
        /// setting the flag makes LockDatabases rebuild it.
        /// </summary>
        private void clearLockDatabases()
        {
            LockDatabases.Clear();
            _lockParentChanged = true;
        }

        /// <summary>
        /// Looks the event up in the replicator config database only; EventDatabaseName plays no
        /// part.
        /// </summary>
        public IEvent RetrieveEvent(Guid EventID, string EventDatabaseName)
        {
            ReplicatorDatabase Database = ReplicatorConfigDatabase;
            Event Event = null;
            if (Database != null)
            {
                EventCollection EventsCol = new EventCollection(Replicator, Database, null, Guid.Empty, Guid.Empty, null);
                Event = EventsCol.GetEventByID(EventID);

            }
            return Event;
        }

        /// <summary>
        /// No user context switch and no conflict text: callers get false or an empty string.
        /// </summary>
        public bool SetUserContext(IEntity ParentContainer, IEntity Entity)
        {
            return false;
        }

        public string GenerateConflictMessage(IEntity NewEntity, IEntity Entity, IEntity ParentEntity, ConflictResult ConflictResult, string SourceLocation)
        {
            return string.Empty;
        }

        public string GenerateConflictEmail(IEntity NewEntity, IEntity Entity, IEntity ParentEntity, ConflictResult ConflictResult, string SourceLocation)
        {
            return string.Empty;
        }

        #endregion

        #region replicator only properties
        public IConnection ContextConnection
        {
            get
            {
                return _contextConnection;
            }
        }

        public Lorvevex.Replicator.Replicator Replicator
        {
            get
            {
                return _replicator;
            }
        }

        public List<ReplicatorDatabase> LockDatabases
        {
            get
            {
                // Rebuilds on first read or after LockPoint is set or the list cleared; otherwise
                // the cached list is returned. A site, web, list or replicator folder lock point
                // is walked up to its site, for example list → ParentWeb → ParentSite. The site is
                // then mapped to its database on the context connection's publish server. A
                // repository lock point, or no lock point, uses the replicator config database.
                // Any other entity type raises "Lock database not set."
                if (_lockParentChanged || _lockDatabases == null)
                {
                    if (_lockDatabases == null)
                    {
                        _lockDatabases = new List<ReplicatorDatabase>();
                    }
                    else
                    {
                        // The list is cleared in place rather than replaced, so a reference taken
                        // earlier sees the rebuilt contents.
                        _lockDatabases.Clear();
                    }

                    if (LockPoint != null)
                    {
                        ReplicatorSiteEntity Site = null;

                        if (LockPoint is ReplicatorSiteEntity)
                        {
                            Site = (ReplicatorSiteEntity)LockPoint;
                        }
                        else if (LockPoint is IWebEntity)
                        {
                            ReplicatorWebEntity Web = (ReplicatorWebEntity)LockPoint;
                            Site = Web.ParentSite;
                        }
                        else if (LockPoint is IListEntity)
                        {
                            ReplicatorListEntity META_List = (ReplicatorListEntity)LockPoint;
                            Site = META_List.ParentWeb.ParentSite;
                        }
                        else if (LockPoint is IFolderEntity)
                        {
                            // A folder that is not a ReplicatorFolderEntity leaves Site null, so
                            // the rebuilt list stays empty.
                            if (LockPoint is ReplicatorFolderEntity)
                            {
                                ReplicatorFolderEntity META_Folder = (ReplicatorFolderEntity)LockPoint;
                                Site = META_Folder.ParentList.ParentWeb.ParentSite;
                            }
                        }
                        else if (LockPoint is IRepositoryEntity)
                        {
                            if (!_lockDatabases.Contains(ReplicatorConfigDatabase))
                            {
                                _lockDatabases.Add(ReplicatorConfigDatabase);
                            }
                        }
                        else
                        {
                            ReplicatorException.ThrowException("Lock database not set.");
                        }

                        if (Site != null)
                        {
                            // The context connection must be a SOM connection for its publish
                            // server to be reached; the cast throws otherwise. A site with no
                            // database leaves the list empty.
                            ReplicatorDatabase db = ((Brabefen.Connections.SOM.Connection)ContextConnection).PublishServer.GetDatabaseForEntity(Site);
                            if (db != null && !_lockDatabases.Contains(db))
                            {
                                _lockDatabases.Add(db);
                            }
                        }
                    }
                    else
                    {
                        if (!_lockDatabases.Contains(ReplicatorConfigDatabase))
                        {
                            _lockDatabases.Add(ReplicatorConfigDatabase);
                        }
                    }

                    _lockParentChanged = false;
                }

                return _lockDatabases;
            }
        }

        public bool EnableConnectionPooling
        {
            get
            {
                if (_enableConnectionPoolingSet == false)
                {
                    // Settings are consulted only when no value was set before the first read.
                    _enableConnectionPooling = Replicator.Settings.GeneralSettings.UseConnectionPooling;
                    _enableConnectionPoolingSet = true;
                }

                return _enableConnectionPooling;
            }

            set
            {
                _enableConnectionPooling = value;
                _enableConnectionPoolingSet = true;
            }
        }

        public ReplicatorDatabaseConfig ReplicatorConfigDatabase
        {
            get
            {
                // Built once from the SharePoint config database's server and name, read under
                // admin impersonation. The finally block reverts the identity even when reading
                // fails; the field then stays null and the next read tries again. Pooling comes
                // from the field as it stands at that moment, without consulting settings.
                if (_replicatorConfigDatabase == null)
                {
                    try
                    {
                        Replicator.Impersonator.ImpersonateAdmin();

                        string configServer = Replicator.SharePointConfigDatabase.ServerName;
                        string configDB = Replicator.SharePointConfigDatabase.Name;

                        _replicatorConfigDatabase = new ReplicatorDatabaseConfig(configServer, configDB, _enableConnectionPooling);
                    }
                    finally
                    {
                        Replicator.Impersonator.RevertToPreviousIdentity();
                    }
                }

                return _replicatorConfigDatabase;
            }
         }

        public bool ReplicatorConfigDatabaseExists
        {
            // Reading this creates the config database object if it does not exist yet.
            get { return ReplicatorConfigDatabase.DatabaseExists; }
        }
        #endregion
        #region functions
        /// <summary>
        /// The given connection receives the path, map and user calls and supplies the publish
        /// server for LockDatabases; replacing it does not mark the lock database list stale.
        /// </summary>
        public void SetContext(IConnection ContextConnection)
        {
            _contextConnection = ContextConnection;
        }

        public IReplicatorEvent GetReplicatorEventForEventID(int EventID)
        {
            return Replicator.ReplicatorEventsList.GetEventByID(EventID);
        }

        #endregion
        #region entity operations
        /// <summary>
        /// No child entities are filled for this connection.
        /// </summary>
        public void FillChildEntitiesForEntity(IEntityOperationHost OperationHost, IEntity Entity)
        {
        }
        #endregion
    }
}
