/*
 * Gives entity operations under test a host that records what they do and a connection that finds
 * nothing. TestHost keeps public collections that tests read or fill: lock strings and event type
 * ids appended as an operation locks and queues, stored blobs keyed by id, and the setting keys a
 * test switches on. The host creates its own TestConnection and starts with AllowQueueEvents set
 * to true. All recorded state lives on the host instance, so a test sees only what happened on the
 * host it built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.Events.Interfaces;

// The stand-in farm is one per process: its tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Brabefen.Connections.SOM.Tests
{
    /// <summary>
    /// The host an entity operation runs in, as the tests need it: it records locks and queued
    /// events; of the boolean settings only those a test names in <see cref="Enabled"/> are on.
    /// </summary>
    internal class TestHost : IEntityOperationHost
    {
        /// <summary>
        /// Each entry is the event type id and lock string joined by a colon; for example, event
        /// type 3 with lock string "a" gives "3:a". Both LockEntity overloads append here and
        /// neither Unlock removes anything, so every lock taken stays listed.
        /// </summary>
        public readonly List<string> Locks = new List<string>();
        /// <summary>
        /// Event type ids in the order AddEvent received them. AddEvent appends whether or not
        /// AllowQueueEvents is set, and the same type queued twice appears twice.
        /// </summary>
        public readonly List<int> Events = new List<int>();
        /// <summary>
        /// PutData overwrites an existing id, and GetData(string) gives null for an id that was
        /// never stored.
        /// </summary>
        public readonly Dictionary<string, byte[]> Data = new Dictionary<string, byte[]>();
        /// <summary>
        /// Keys are the container name and setting name joined by a slash, such as "Sync/On". Only
        /// the two-argument TestSetting reads them.
        /// </summary>
        public readonly HashSet<string> Enabled = new HashSet<string>();

        /// <summary>
        /// The connection is set only here, since its setter is private.
        /// </summary>
        public TestHost() { Connection = new TestConnection(); AllowQueueEvents = true; }

        public IConnection Connection { get; private set; }
        public string RootUrl { get { return null; } }
        public string SourceData { get { return string.Empty; } }
        public bool AllowQueueEvents { get; set; }
        public bool ReMapUserToContainerOwner { get; set; }
        public void SetLockPoint(IEntity LockParent) { }
        public void LockEntity(int EventTypeId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded) { Locks.Add(EventTypeId + ":" + LockString); }
        public void LockEntity(Guid? LockOwnerId, int EventTypeId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded, string RepositoryId) { Locks.Add(EventTypeId + ":" + LockString); }
        public void Unlock() { }
        public void Unlock(Guid OwnerId) { }
        public bool TestSetting(string SettingsContainerName, string SettingName) { return Enabled.Contains(SettingsContainerName + "/" + SettingName); }
        /// <summary>
        /// The overloads that take a default ignore Enabled and return that default unchanged. The
        /// out overload also sets the value to null.
        /// </summary>
        public bool TestSetting(bool DefaultState, string SettingsContainerName, string SettingName) { return DefaultState; }
        public bool TestSetting(bool DefaultState, string SettingsContainerName, string SettingName, out object SettingValue) { SettingValue = null; return DefaultState; }
        /// <summary>
        /// Every key yields default(T): null for reference types, zero or false for value types.
        /// </summary>
        public T GetConfiguration<T>(string ConfigKey) { return default(T); }
        public void AddEvent(IEntity OldEntity, IEntity Entity, Guid EventGroup, int EventTypeId, string SourceData, bool ForceAdd, string QueuesetName, Guid ClassificationId) { Events.Add(EventTypeId); }
        public bool ContainsEvent(Guid EventGroup, int EventId) { return false; }
        public string GetRemappedEntityName(string EntityName) { return EntityName; }
        public byte[] GetData(string Id) { byte[] data; return Data.TryGetValue(Id, out data) ? data : null; }
        /// <summary>
        /// For an id that was never stored, GetData gives null and File.WriteAllBytes throws.
        /// </summary>
        public void GetData(string Id, string FileDestination) { File.WriteAllBytes(FileDestination, GetData(Id)); }
        public void PutData(string Id, string ItemFileName, Stream DataStream, bool ZipCompressed, short CompressionLevel)
        {
            // Copies the stream from its current position to its end, so Data keeps the bytes
            // after the caller disposes the stream. The zip and compression arguments are ignored,
            // and the bytes are stored as given.
            MemoryStream copy = new MemoryStream();
            DataStream.CopyTo(copy);
            Data[Id] = copy.ToArray();
        }
        public void MarkStatus(Status Status, string StatusMessage) { }
        public bool IsFeatureLicensed(int FeatureId) { return false; }
    }

    /// <summary>
    /// A connection that finds nothing of its own: no maps, no database for an entity, no user
    /// mappings.
    /// </summary>
    internal class TestConnection : IConnection
    {
        public Guid Id { get { return Guid.Empty; } }
        public string PlatformName { get { return "SOM"; } }
        public Version PlatformVersion { get { return new Version(12, 0); } }
        public string PlatformPath { get { return "http://127.0.0.1:8080/"; } }
        public string RootContainerUrl { get { return "/"; } }
        public IEntity RootContainerEntity { get { return null; } }
        public IRepositoryEntity RepositoryEntity { get { return null; } }
        public IEntity LockPoint { get; set; }
        public bool ReMapUserToContainerOwner { get { return false; } }
        public bool ReMapUserLookup { get { return false; } }
        public void InitializeFromConnectionString(string ConnectionString) { }
        /// <summary>
        /// Any URL resolves to this same connection. Every entity and map lookup gives null or an
        /// empty list whatever ThrowException says, so code under test sees a farm with nothing in
        /// it.
        /// </summary>
        public IConnection FetchConnectionByURL(string URL, bool ThrowException) { return this; }
        public IEntity FetchEntityByRepositoryId(string RepositoryId, bool ThrowException) { return null; }
        public IEntity FetchEntityByURL(IEntity ParentContainter, string URL, LogicalContainerType ContainerType, bool ThrowException) { return null; }
        public IReplicationMap FetchMapByRepositoryId(string RepositoryId, Guid FamilyId, bool ThrowException) { return null; }
        public IReplicationMap FetchMapByEntityContainer(IEntity EventContainer, Guid FamilyId, bool ThrowException) { return null; }
        public IReplicationMap FetchMapByEntityContainer(IEntity EventContainer, Guid FamilyId, bool ThrowException, bool excludeFolders) { return null; }
        public IList<IReplicationMap> FetchMapsByEntityContainer(IEntity EventContainer) { return new List<IReplicationMap>(); }
        public IConnectionArtifact FetchConnectionArtifactForEntity(IEntity Entity) { return null; }
        public void AddEvent(IReplicationMap Map, IEntity OldEntity, IEntity Entity, Guid EventGroup, int EventTypeId, string SourceData, bool ForceAdd, string QueueSetName, Guid ClassificationId) { }
        public void AddReplicatorSettings(IEntity Entity, IEntity ParentEntity) { }
        public void RemapUser(IUserEntity UserEntity) { }
        public void Lock(Guid OwnerId, Guid LocalFamilyId, Guid EventID, int EventTypeId, string RepositoryId, int ServerId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded, Guid OriginEventId, DateTime OriginEventCaptureTime, string OriginConnectionName, string QueueSetName) { }
        public void Unlock(Guid OwnerId) { }
        public IEvent RetrieveEvent(Guid EventID, string EventDatabaseName) { return null; }
        /// <summary>
        /// Reports success without changing any state.
        /// </summary>
        public bool SetUserContext(IEntity ParentContainer, IEntity Entity) { return true; }
        public string GenerateConflictMessage(IEntity NewEntity, IEntity Entity, IEntity ParentEntity, ConflictResult ConflictResult, string SourceLocation) { return string.Empty; }
        public string GenerateConflictEmail(IEntity NewEntity, IEntity Entity, IEntity ParentEntity, ConflictResult ConflictResult, string SourceLocation) { return string.Empty; }
        public void FillChildEntitiesForEntity(IEntityOperationHost OperationHost, IEntity Entity) { }
        public void MatchEvents() { }
        public void LookForChanges(IEntity ContentEntity, Guid FamilyId, DateTime ChangeStartDate) { }
    }
}
