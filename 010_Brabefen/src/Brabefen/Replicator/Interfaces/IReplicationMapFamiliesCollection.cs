/*
 * Declares a collection of replication map families that can be enumerated without a type
 * argument, with members created through Add and looked up by local family ID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Brabefen.Entities;

namespace Brabefen.Replicator.Interfaces
{
    /// <summary>
    /// A collection of <see cref="IReplicationMapFamily"/> objects.
    /// </summary>
    public interface IReplicationMapFamiliesCollection : IEnumerable
    {
        /// <summary>
        /// Add takes both a local family ID and a replication map family ID; GetMapFamilyByLocalId
        /// searches by the local one.
        /// </summary>
        IReplicationMapFamily Add(Guid LocalFamilyId, Guid ReplicationMapFamilyId, Guid CreationConnectionId, IEntity MapFamilyOwner, MapFamilyType Type);
        IReplicationMapFamily GetMapFamilyByLocalId(Guid LocalFamilyId);
    }

}
