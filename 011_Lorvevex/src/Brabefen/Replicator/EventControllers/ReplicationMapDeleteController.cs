/*
 * Handles a replication map delete event. ExtractEntities builds a placeholder map of the right
 * subclass from the event's colon-separated source data. FindTargetEntity looks up the matching
 * map on the publish server, and Apply deletes it. The publish server comes from a SOM connection
 * directly, or from a replicator connection whose context connection is either SOM or a type whose
 * full name contains "tornenor". Deletes never report a conflict and lock only at package and
 * server level. Maps flagged mapIsPreRep40 also take their family and replication group with them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Services;
using Brabefen;
using Brabefen.Licensing;
using Brabefen.KPI;
using Brabefen.Entities;
using Brabefen.Events;
using Brabefen.Events.Interfaces;
using Brabefen.EntityOperations;
using Brabefen.EntityOperations.Interfaces;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Data;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using ReplicatorConnection = Brabefen.Connections.Replicator.Connection;
using SPConnection = Brabefen.Connections.SOM.Connection;
using Lorvevex.Replicator;
using Lorvevex.Replicator.ReplicationMaps;
using SPReplicationMaps = Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
namespace Brabefen.Replicator.EventControllers
{
	internal class ReplicationMapDeleteController : ReplicationMapController
	{
		public override void ExtractEntities()
		{
			SPReplicationMaps.ReplicationMap OldMap = null;
			// Source data is read as "<map type>:<family guid>": index 0 picks the map subclass
			// and index 1 becomes FamilyId.
			string[] lArgs = Event.SharePointEvent.SourceData.Split(':');
			if (lArgs[0].Equals("VirtualServer"))
			{
				// A VirtualServer value is treated as a web application map, so
				// "VirtualServer:<guid>" parses to WebApplication and yields a
				// VirtualServerReplicationMap below.
				lArgs[0] = "WebApplication";
			}
			// Enum.Parse here is case-sensitive and throws ArgumentException when the text names
			// no member of the map type enum.
			SPReplicationMaps.ReplicationMap.ReplicationMapType MapType = (SPReplicationMaps.ReplicationMap.ReplicationMapType)Enum.Parse(typeof(SPReplicationMaps.ReplicationMap.ReplicationMapType), lArgs[0]);
			switch (MapType)
			{
				case SPReplicationMaps.ReplicationMap.ReplicationMapType.WebApplication:
					OldMap = new SPReplicationMaps.VirtualServerReplicationMap(); 
					break;
				case SPReplicationMaps.ReplicationMap.ReplicationMapType.SiteCollection:
					OldMap = new SPReplicationMaps.SiteReplicationMap(); 
					break;
				case SPReplicationMaps.ReplicationMap.ReplicationMapType.WebSite:
					OldMap = new SPReplicationMaps.WebReplicationMap(); 
					break;
				case SPReplicationMaps.ReplicationMap.ReplicationMapType.List:
					OldMap = new SPReplicationMaps.ListReplicationMap(); 
					break;
				case SPReplicationMaps.ReplicationMap.ReplicationMapType.Folder:
					OldMap = new SPReplicationMaps.FolderReplicationMap(); 
					break;
			}
			// The placeholder carries only type, the event item GUID as ID and the family GUID;
			// FindTargetEntity later uses that ID to find the live map.
			OldMap.Type = MapType;
			OldMap.ID = Event.SharePointEvent.ItemGuid;
			OldMap.FamilyId = new Guid(lArgs[1]);
			// PublishServer is set only for a SOM connection, or for a replicator connection whose
			// context is SOM or a tornenor-named type; for any other connection it stays unset.
			if (Connection is SPConnection)
			{
				OldMap.PublishServer = ((SPConnection)Connection).PublishServer;
			}
			else if (Connection is ReplicatorConnection)
			{
				ReplicatorConnection connection = (ReplicatorConnection)Connection;
				if (connection.ContextConnection is SPConnection)
				{
					OldMap.PublishServer = ((SPConnection)connection.ContextConnection).PublishServer;
				}
				else if (connection.ContextConnection.GetType().FullName.ToLower().Contains("tornenor"))
                {
					OldMap.PublishServer = this.Replicator.PublishServers.GetPublishServerByID(TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID);
                }
			}
			// Stored as the old entity so FindTargetEntity can read the map ID from it.
			this.ControllerEvent.OldEntity = OldMap;
			if (OldMap == null)
			{
				this.Event.MarkSystemSkipped(ResourceText.GetString("UNABLE_TO_DETERMINE_MAP_TYPE"), true);
			}

		}

		/// <summary>
		/// Deletes do not conflict with one another or any other type of event.
		/// </summary>
		public override Brabefen.Connections.ConflictResult CheckForConflict(ReplicationQueueItem QueueItem)
		{
			return Brabefen.Connections.ConflictResult.NO_CONFLICT;
		}


		public override void FindParent()
		{
			base.FindParent();
			SetLockPoint(null); // lock at package and server level only
		}


		/// <summary>
		/// replication map's parent (i.e. what it is scoped to) is the source site/web entity
		/// and the only difference between maps is GUID
		/// </summary>
		public override void FindTargetEntity(bool ThrowExceptionIfMissing)
		{
			// Nothing is looked up when a target is already present, so repeated calls keep the
			// earlier result.
			if (this.ControllerEvent.TargetEntity == null)
			{
				Exception TrappedException = null;
				SPReplicationMaps.ReplicationMap oldMap = (SPReplicationMaps.ReplicationMap)this.ControllerEvent.OldEntity;
				try
				{
					if (Connection is SPConnection)
					{
						// The lookup passes an empty first GUID, the resolved parent container and
						// the placeholder's ID; a missing map surfaces as KeyNotFoundException,
						// trapped below.
						this.ControllerEvent.TargetEntity = ((SPConnection)Connection).PublishServer.AllReplicationMaps.GetMapByID(Guid.Empty, this.ParentContainer, oldMap.ID);
					}
					else if (Connection is ReplicatorConnection)
					{
						ReplicatorConnection lgc_Connection = (ReplicatorConnection)Connection;
						PublishServer pub = null;
						if (lgc_Connection.ContextConnection is SPConnection)
						{
							pub = ((SPConnection)lgc_Connection.ContextConnection).PublishServer;
						}
						else if (lgc_Connection.ContextConnection.GetType().FullName.ToLower().Contains("tornenor"))
						{
							pub = this.Replicator.PublishServers.GetPublishServerByID(TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID);
						}
						if (pub != null)
						{
							this.ControllerEvent.TargetEntity = pub.AllReplicationMaps.GetMapByID(Guid.Empty, this.ParentContainer, oldMap.ID);
						}
					}
				}
				catch (KeyNotFoundException eventEx)
				{
					TrappedException = eventEx;
				}
				// Rethrows only when no target was found and the caller asked for that; otherwise
				// TargetEntity stays null and Apply skips the delete.
				if ((this.ControllerEvent.TargetEntity == null) &
					ThrowExceptionIfMissing)
				{
					throw TrappedException;
				}
			}
		}


		public override void Apply(ReplicationQueueItem QueueItem)
		{
			ReplicationMap TargetEntity = (ReplicationMap)this.ControllerEvent.TargetEntity;
			if (TargetEntity != null)
            {
				TargetEntity.Delete();
				// For maps flagged mapIsPreRep40, the family is removed through the remote tables
				// first, and then its replication group is deleted.
				if (TargetEntity.mapIsPreRep40)
				{
					((ReplicationMapFamily)TargetEntity.Family).DeleteFromRemote(QueueItem.Server); // update tables directly over remote
					// we could get a late delete request after another connection already removed the map from the DB
					// in this case catch the exception and rethrow with a safe error level so these jobs are "completed"
					try
					{
						TargetEntity.Family.ReplicationGroup.Delete();
					}
					catch (KeyNotFoundException)
                    {
						throw new ReplicatorException(ResourceText.GetString("REPLICATION_GROUP_NO_LONGER_EXISTS"), ReplicatorException.Level.Information); // no consequence, return to callee as success
					}
				}
            }
		}

	}
}
