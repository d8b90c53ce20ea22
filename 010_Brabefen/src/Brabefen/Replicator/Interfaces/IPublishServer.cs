using Brabefen.Events.Interfaces;
using System;
using System.Collections.Generic;

namespace Brabefen.Replicator.Interfaces
{
    /// <summary>
    /// Defines the methods and properties necessary for a PublishServer object.
    /// </summary>
    public interface IPublishServer
    {
        /// <summary>
        /// Every detail of an event is passed by position. Several neighbours share a type, such as
        /// SiteId, WebId and ListId as Guid, or ItemID and EventTypeId as int, so swapped arguments
        /// still compile. ReplaceIfExists, AddIfExists and ForceAdd are separate flags. Version is
        /// a string here, unlike the Version taken by IReplicatorEvent.
        /// </summary>
        void AddEvent(IReplicationMap RepMap, string SequenceKey, string SpecificServer, Guid SiteId, Guid WebId, int WebTemplateId, Guid ListId, string SourceData, int ListTemplateType, int ListBaseType, int ItemID, Guid ItemGuid, string ItemName, Guid LockGuid, string LockString, int EventTypeId, string Description, bool ReplaceIfExists, bool AddIfExists, string ListTitle, string ParentListID, string ParentListItemID, bool ForceAdd, string Version, bool CascadeEvent, string QueueSetName, string PreviousName, Lorvevex.Replicator.Utilities.Settings.EventSettings EventSettings, Guid ClassificationId, string UserID, Guid TargetID, string RepositoryId, string ParentRepositoryId, string OldEntityJSONString);

        /// <summary>
        /// Retrieves a List of <see cref="IReplicationMapFamily"/> based on a given FamilyID and LocalFamilyID.
        /// </summary>
        /// <param name="FamilyId">The ID of the <see cref="IReplicationMapFamily"/>.</param>
        /// <param name="LocalFamilyId">The local ID of the <see cref="IReplicationMapFamily"/>.</param>
        /// <returns>List of <see cref="IReplicationMapFamily"/>.</returns>
        List<IReplicationMapFamily> GetMapFamilies(Guid FamilyId, Guid LocalFamilyId);

        /// <summary>
        /// Retrieves a List of <see cref="IReplicationMapFamily"/> based on a given FamilyId.
        /// </summary>
        /// <param name="FamilyId">The source ID of the <see cref="IReplicationMapFamily"/>.</param>
        /// <returns>List of <see cref="IReplicationMapFamily"/>.</returns>
        List<IReplicationMapFamily> GetMapFamilies(Guid FamilyId);
    }
}
