using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.ReplicationMaps;
using Brabefen.Entities;

namespace Brabefen.Replicator.Interfaces.CloudServices
{
    /// <summary>
    /// Per its summary, InitializeFromConnectionString only restores state from a
    /// ToConnectionString result so tokens can be renewed. Implementations must do no other setup
    /// there.
    /// </summary>
    public interface ICloudServicesConnection
    {
        Guid SelectedTornenorConnectionId { get; }
        string RootContainerUrl { get; }

        /// <summary>
        /// Initializes the Connection State from the given Connection String.
        /// Connection String would have been created by the ToConnectionString() function
        /// 
        /// This function's primary purpose is to allow for the reacquiring of various tokens to simply renew the cloud services connection.
        /// 
        /// In the derived classes, its important that no other initializations (e.g. Initializing RCSProxy) are performed.
        /// </summary>
        void InitializeFromConnectionString(string ConnectionString);

        /* Map Family Methods */
        Entities.ReplicationMaps.ReplicationMap FetchMapEntityByRepositoryId(string RepositoryId, Guid FamilyId, bool ThrowException);

        /// <summary>
        /// Like the repository-id lookup, this resolves a map within the given family;
        /// ThrowException selects the failure behaviour.
        /// </summary>
        Entities.ReplicationMaps.ReplicationMap FetchMapEntityByEntityContainer(IEntity EventContainer, Guid FamilyId, bool ThrowException);

        /* Event Methods */
        List<EventEntity> FetchEvents(Guid FamilyId, int MaxEventCount);

        void AddMapFamily(ReplicationMapFamily ReplicationMapFamily);
        void UpdateMapFamily(ReplicationMapFamily ReplicationMapFamily);
        void DeleteMapFamily(Guid ReplicationMapFamilyId);

        void AddMap(ReplicationMap ReplicationMap);
        void UpdateMap(ReplicationMap ReplicationMap);
        void DeleteMap(Guid ReplicationMapId);
    }
}
