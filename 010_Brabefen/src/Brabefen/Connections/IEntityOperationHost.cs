using System;
using System.IO;
using Brabefen.Entities;

namespace Brabefen.Connections
{
    /// <summary>
    /// What an entity operation reaches of the event it runs for: the connection, locks against
    /// echo events, settings, queued child events, the event's data and its status.
    /// </summary>
    public interface IEntityOperationHost
    {
        IConnection Connection { get; }

        string RootUrl { get; }

        string SourceData { get; }

        /// <summary>
        /// False keeps the operation from queueing cascade events.
        /// </summary>
        bool AllowQueueEvents { get; set; }

        bool ReMapUserToContainerOwner { get; set; }

        void SetLockPoint(IEntity LockParent);

        void LockEntity(int EventTypeId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded);

        void LockEntity(Guid? LockOwnerId, int EventTypeId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded, string RepositoryId);

        void Unlock();

        void Unlock(Guid OwnerId);

        bool TestSetting(string SettingsContainerName, string SettingName);

        bool TestSetting(bool DefaultState, string SettingsContainerName, string SettingName);

        bool TestSetting(bool DefaultState, string SettingsContainerName, string SettingName, out object SettingValue);

        T GetConfiguration<T>(string ConfigKey);

        void AddEvent(IEntity OldEntity, IEntity Entity, Guid EventGroup, int EventTypeId, string SourceData, bool ForceAdd, string QueuesetName, Guid ClassificationId);

        bool ContainsEvent(Guid EventGroup, int EventId);

        string GetRemappedEntityName(string EntityName);

        byte[] GetData(string Id);

        void GetData(string Id, string FileDestination);

        void PutData(string Id, string ItemFileName, Stream DataStream, bool ZipCompressed, short CompressionLevel);

        void MarkStatus(Status Status, string StatusMessage);

        bool IsFeatureLicensed(int FeatureId);
    }
}
