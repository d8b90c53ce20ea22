using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.ReplicationMaps;
using Brabefen.Replicator.Interfaces;
using System;
using System.Linq;

namespace Brabefen.Replicator.EntityOperations
{
	/// <summary>
	/// Currently responsible for propogating data from the client side portable maps onto the serialiserved replicator ports and therein therefor accordingly.
	/// </summary>
	public static class ExtensionMethods
	{
		/// <summary>
		/// Assigns the properties of the source portable replication map family to the destination serialisable replication map family.
		/// This method should only be required if the default SOAP serialisation should need to be modified to ensure the client side
		/// JSON can be successfully deserialised within the exposed service web method interfaces.
		/// </summary>
		/// <param name="ReplicationMapFamily">The destination serialisable replciation map family</param>
		/// <param name="SourceReplicationMapFamily">The source portable replication map family</param>
		public static void SetReplicationMapFamily(this ReplicationMapFamily ReplicationMapFamily, IReplicationMapFamily SourceReplicationMapFamily)
		{
			// A null source leaves the destination untouched, with no exception.
			if (SourceReplicationMapFamily != null)
			{
				ReplicationMapFamily.id = SourceReplicationMapFamily.Id;
				// The name from the attached replication group wins; ReplicationGroupName is used
				// only when the group is missing or its name is null or empty.
				string replicationGroupName = SourceReplicationMapFamily.ReplicationGroup?.Name;
				if (string.IsNullOrEmpty(replicationGroupName))
					replicationGroupName = SourceReplicationMapFamily.ReplicationGroupName;
				ReplicationMapFamily.ReplicationGroupName = replicationGroupName;
				// A new classification is always assigned, even when the source has none; it then
				// keeps default values because SetClassification ignores a null source.
				Brabefen.Replicator.Entities.Classification classification = new Entities.Classification();
				classification.SetClassification(SourceReplicationMapFamily.Classification);
				ReplicationMapFamily.Classification = classification;
				ReplicationMapFamily.Enabled = SourceReplicationMapFamily.Enabled;
				ReplicationMapFamily.Name = SourceReplicationMapFamily.Name;
				ReplicationMapFamily.ScheduleType = SourceReplicationMapFamily.ScheduleType;
				ReplicationMapFamily.ReplicationSchedule = SourceReplicationMapFamily.ReplicationSchedule;
				ReplicationMapFamily.PackageFileFormat = SourceReplicationMapFamily.PackageFileFormat;
				ReplicationMapFamily.MaxEventCount = SourceReplicationMapFamily.MaxEventCount;
				// Same for the root map: a null RootReplicationMap on the source still gives the
				// destination an empty map object, never null.
				ReplicationMap rootMap = new ReplicationMap();
				rootMap.SetReplicationMap(SourceReplicationMapFamily.RootReplicationMap);
				ReplicationMapFamily.RootReplicationMap = rootMap;
			}
		}
		/// <summary>
		/// Assigns the properties of the source portable replication map to the destination serialisable replication map.
		/// This method should only be required if the default SOAP serialisation should need to be modified to ensure the client side
		/// JSON can be successfully deserialised within the exposed service web method interfaces.
		/// </summary>
		/// <param name="ReplicationMap">The destination serialisable replciation map</param>
		/// <param name="SourceReplicationMap">The source portable replication map</param>
		public static void SetReplicationMap(this ReplicationMap ReplicationMap,Events.Interfaces.IReplicationMap SourceReplicationMap)
		{
			// A null source keeps the destination's current values.
			if (SourceReplicationMap != null)
			{
				ReplicationMap.id = SourceReplicationMap.ID;
				ReplicationMap.Enabled = SourceReplicationMap.Enabled;
				ReplicationMap.Name = SourceReplicationMap.Name;
				ReplicationMap.FamilyId = SourceReplicationMap.FamilyId;
			}
		}

		/// <summary>
		/// Checks whether any of the registered event deinitions within the import port matches the source registered event instance.
		/// - assists against convoluted linq queries.
		/// </summary>
		/// <param name="ReplicationMap">The destination import port for the event to be checked against.</param>
		/// <param name="EventGroupId">The event group of the registered event.</param>
		/// <param name="EventTypeId">The event type of the registered event.</param>
		/// <returns>A value indicating whether the event has been selected from within the source import port.</returns>
		public static bool ContainsEvent(this ReplicationMap ReplicationMap, Guid EventGroupId, int EventTypeId)
		{
			bool ret = false;
			// A ReplicatorException raised while reading SelectedEvents gives false. Any other
			// exception, including one from a null SelectedEvents, reaches the caller.
			try
			{
				// A match needs both the event group and the event type id to be equal.
				ret = ReplicationMap.SelectedEvents.Where(repMapEvent => (repMapEvent.EventGroupID == EventGroupId && repMapEvent.EventID==EventTypeId)).Count() > 0;
			}
			catch (ReplicatorException) { }

			return ret;
		}

		/// <summary>
		/// Assigns the properties of the source portable classification to the destination serialisable classification.
		/// This method should only be required if the default SOAP serialisation should need to be modified to ensure the client side
		/// JSON can be successfully deserialised within the exposed service web method interfaces.
		/// </summary>
		/// <param name="Classification">The destination serialisable classification.</param>
		/// <param name="SourceClassification">The source portable classification.</param>
		public static void SetClassification( this Classification Classification, IClassification SourceClassification)
		{
			// A null source keeps the destination's current values.
			if(SourceClassification != null)
			{
				Classification.InternalId = SourceClassification.InternalId;
				Classification.ConnectionId = SourceClassification.ConnectionId;
				Classification.Id = SourceClassification.Id;
				Classification.Name = SourceClassification.Name;
				Classification.Default = SourceClassification.Default;
				Classification.QueueNumber = SourceClassification.QueueNumber;
				Classification.UseSecondaryUrl = SourceClassification.UseSecondaryUrl;
			}
		}
	}
}
