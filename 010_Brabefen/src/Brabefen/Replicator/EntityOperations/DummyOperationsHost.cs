/*
 * Stands in as an IEntityOperationHost where only a connection is needed, such as generating an
 * entity's package on demand. Only three members return without throwing: Connection hands back
 * the object given to the constructor, RootUrl gives null, and the ReMapUserToContainerOwner
 * setter discards its value. Every other property accessor and method throws
 * NotImplementedException. Code handed this host must therefore touch nothing beyond those three
 * members, and any new call path through it has to be checked against that list.
 */
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.Events.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;

namespace Brabefen.Replicator.EntityOperations
{
    /// <summary>
    /// Dummy host used for on demand generation of entities' packages.
    /// </summary>
    public class DummyOperationsHost : IEntityOperationHost
    {
        /// <summary>
        /// Set once in the constructor and never replaced; it is the only state the host keeps.
        /// </summary>
        private IConnection _connection;

        /// <summary>
        /// Initializes the host with the given connection.
        /// </summary>
        public DummyOperationsHost(IConnection Connection)
        {
            // Stored as given, so a null argument makes the Connection property return null.
            _connection = Connection;
        }

        /// <summary>
        /// This public getter throws. Code that holds the host as an IEntityOperationHost reaches
        /// the explicit implementation further down instead, which throws on both get and set.
        /// </summary>
        public bool AllowQueueEvents
        {
            get { throw new NotImplementedException(); }
        }

        public IConnection Connection
        {
            get { return _connection; }
        }

        public string EventDescription
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public bool ReMapUserToContainerOwner
        {
            get { throw new NotImplementedException(); }
            // Assignments are accepted and dropped, so a caller can set this flag without failing,
            // but reading it back throws.
            set { }
        }

        public IReplicationMap ReplicationMap
        {
            get { throw new NotImplementedException(); }
        }

        public string SourceData
        {
            get { throw new NotImplementedException(); }
        }

        public string RootUrl
        {
            // Returns null rather than throwing, so callers that only test for a root URL can run
            // against this host.
            get { return null; }
        }

        public void AddEvent(IEntity OldEntity, IEntity Entity, Guid EventGroup, int EventTypeId, string SourceData, bool ForceAdd, string QueuesetName, Guid ClassificationId)
        {
            throw new NotImplementedException();
        }

        public T GetConfiguration<T>(string ConfigKey)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Both GetData overloads throw, so no stored data can be read through this host.
        /// </summary>
        public byte[] GetData(string Id)
        {
            throw new NotImplementedException();
        }

        public void GetData(string Id, string FileDestination)
        {
            throw new NotImplementedException();
        }

        //backup target needs this to map repository - not relevant here
        public string GetRemappedEntityName(string EntityName)
        {
            throw new NotImplementedException();
        }

        public bool IsFeatureLicensed(int FeatureId)
        {
            throw new NotImplementedException();
        }

        //writing
        //IEventHost
        public void LockEntity(int EventTypeId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Both LockEntity overloads, and both Unlock overloads below, throw, so no locking
        /// sequence can run against this host.
        /// </summary>
        public void LockEntity(Guid? LockOwnerId, int EventTypeId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded, string RepositoryId)
        {
            throw new NotImplementedException();
        }

        public void MarkStatus(Connections.Status Status, string StatusMessage)
        {
            throw new NotImplementedException();
        }

        public void PutData(string Id, string ItemFileName, Stream DataStream, bool ZipCompressed, short CompressionLevel)
        {
            throw new NotImplementedException();
        }

        public void SaveEventDetails(Guid WebApplicationID, Guid ReplicationMapID, Guid SiteId, Guid WebId, Guid ListId, int ItemId, Guid ItemGuid, string ItemName, string UserLoginName)
        {
            throw new NotImplementedException();
        }

        public void SetLockPoint(IEntity LockParent)
        {
            throw new NotImplementedException();
        }

        public bool TestSetting(string SettingsContainerName, string SettingName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// All three TestSetting overloads throw, including those taking a default state, so the
        /// default is never returned.
        /// </summary>
        public bool TestSetting(bool DefaultState, string SettingsContainerName, string SettingName)
        {
            throw new NotImplementedException();
        }

        public bool TestSetting(bool DefaultState, string SettingsContainerName, string SettingName, out object SettingValue)
        {
            throw new NotImplementedException();
        }

        public void Unlock()
        {
            throw new NotImplementedException();
        }

        public void Unlock(Guid OwnerId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Explicit interface implementation: code holding an IEntityOperationHost reaches this
        /// accessor pair rather than the public getter above, and both of its accessors throw.
        /// </summary>
        bool IEntityOperationHost.AllowQueueEvents
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        #region IEntityOperationHost Members           

        /// <summary>
        /// Every entity store member in this region throws, so no entity can be read, written or
        /// deleted through this host.
        /// </summary>
        public bool ContainsEvent(Guid EventGroup, int EventId)
        {
            throw new NotImplementedException();
        }

        public void PutEntity(IEntity NewEntity, string ParentId)
        {
            throw new NotImplementedException();
        }

        public void DeleteEntity(string Url, string ParentId)
        {
            throw new NotImplementedException();
        }

        public void DeleteEntitiesByParentId(string ParentId)
        {
            throw new NotImplementedException();
        }

        public IEntity GetEntity(string Url, string ParentId)
        {
            throw new NotImplementedException();
        }

        public List<IEntity> GetEntitiesByParentId(string ParentId)
        {
            throw new NotImplementedException();
        }

        public List<IEntity> GetEntitiesByParentIdAndClassId(string ParentId, Guid ClassId)
        {
            throw new NotImplementedException();
        }

        #endregion

        /// <summary>
        /// Accepts a list item entity but throws, so no package can be produced by calling this
        /// method on this host.
        /// </summary>
        public string GenerateEventFocusedPackage(IListItemEntity NewListItemEntity)
        {
            throw new NotImplementedException();
        }
    }
}
