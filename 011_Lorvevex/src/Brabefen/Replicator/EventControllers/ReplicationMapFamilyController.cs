using System;
using System.Collections.Generic;
using Brabefen.Replicator.Data;
using ReplicatorConnection = Brabefen.Connections.Replicator.Connection;
using SPConnection = Brabefen.Connections.SOM.Connection;
using PackageDAL = Brabefen.Replicator.Data.ReplicationPackagesDAL;
using Brabefen.Connections.SOM;
using Brabefen.Licensing;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;
using Brabefen.Replicator.Interfaces;
using Brabefen.EntityOperations.Interfaces;
using Brabefen.EntityOperations.SOM;
using Lorvevex.Replicator;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
using SPReplicationMaps = Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Events;
using Brabefen.Events.Interfaces;
using Brabefen.EntityOperations;
using Brabefen.Replicator;
using Brabefen.Replicator.Utilities;
using Brabefen.KPI;

namespace Brabefen.Replicator.EventControllers
{
	/// <summary>
	/// Adds or updates a replication map family on the target. It then locks the scoped site or web
	/// and queues the family to group members not covered by this package.
	/// </summary>
	internal class ReplicationMapFamilyController : ReplicatorEventController
	{
		/// <summary>
		/// Event type codes for map family events.
		/// </summary>
		public enum ReplicationMapFamilyEvents
		{
			MapFamilyAdd = 910,
			MapFamilyUpdate = 911,
			MapFamilyDelete = 912
		}

		public const string ENTITY_ELEMENT_NAME = "ReplicationMapFamilyEntity";

		public override void SetParentContext(Brabefen.Connections.IConnection Connection, IEntity ParentContainer)
		{
			this.Replicator.ReplicatorConnection.SetContext(Connection);
			base.SetParentContext(this.Replicator.ReplicatorConnection, ParentContainer);
		}

		public override void ExtractEntities()
		{
			// Old and new entity are the same family object, taken from the package's replication
			// map.
			IEntity MapFamily = Event.ReplicationPackage.ReplicationMap.Family;
			ControllerEvent.OldEntity = MapFamily;
			ControllerEvent.NewEntity = MapFamily;
		}

		/// <summary>
		/// This is used when resolving map containers so the scoping is right even for belated event processing
		/// </summary>
		/// <param name="Url">Entity's URL so we can figure out whether its scoped to a site or web</param>
		/// <param name="MapType">Type of the map, which decides the kind of container</param>
		IEntity resolveMapContainer(string Url, ReplicationMap.ReplicationMapType MapType)
		{
			IEntity retVal = null;
			LogicalContainerType containerType;
			// resolve container first
			switch (MapType)
			{
				case ReplicationMap.ReplicationMapType.WebApplication:
					containerType = LogicalContainerType.WebApplication;
					break;
				case ReplicationMap.ReplicationMapType.SiteCollection:
					containerType = LogicalContainerType.SiteCollection;
					break;
				case ReplicationMap.ReplicationMapType.WebSite:
					containerType = LogicalContainerType.WebSite;
					break;
				case ReplicationMap.ReplicationMapType.List:
					containerType = LogicalContainerType.List;
					break;
				case ReplicationMap.ReplicationMapType.Folder:
					containerType = LogicalContainerType.Folder;
					break;
				default:
					containerType = LogicalContainerType.Unknown;
					break;
			}
			if (Connection is SPConnection)
			{
				retVal = ((SPConnection)Connection).FetchEntityByURL(this.ParentContainer, Url, containerType, false);
			}
			else if (Connection is ReplicatorConnection)
			{
				ReplicatorConnection lgc_Connection = (ReplicatorConnection)Connection;

				if (lgc_Connection.ContextConnection is SPConnection)
				{
					retVal = ((SPConnection)lgc_Connection.ContextConnection).FetchEntityByURL(this.ParentContainer, Url, containerType, false);
				}
            }
			
			return retVal;
		}

		/// <summary>
		/// For a replication map family, the parent is the group, which has no entity representation. 
		/// So we'll just set it to the source site for now, this could change in the future if we were to merge groups.
		/// </summary>
		public override void FindParent()
		{
			IReplicationMap oldMap = null;
			if (ControllerEvent.OldEntity == null)
				ReplicatorException.ThrowException(ResourceText.GetString("MISSING_OLD_ENTITY"), false);

            IEntity MapContainer = null;

            if (ControllerEvent.OldEntity is ReplicationMapFamily)
            {
                // oldMap stays null if OldEntity is not a ReplicationMapFamily, and the next line
                // would then throw.
                oldMap = ((ReplicationMapFamily)ControllerEvent.OldEntity).RootReplicationMap;
            }

			if (String.IsNullOrEmpty(oldMap.ContainerPath))
			{
				if (ParentContainer != null)
				{
					if (ParentContainer is IRepositoryEntity)
					{
						// Here the container path is known to be null or empty, so the lookup runs
						// with an empty URL.
						MapContainer = resolveMapContainer(oldMap.ContainerPath, ((ReplicationMap)oldMap).Type);
					}
					else
					{
                        if (oldMap.GetType() == typeof(WebReplicationMap) ||
                            oldMap.GetType().IsSubclassOf(typeof(WebReplicationMap)) ||
                            oldMap.GetType() == typeof(ListReplicationMap) ||
                            oldMap.GetType() == typeof(SiteReplicationMap) ||
                            oldMap.GetType() == typeof(FolderReplicationMap))
						{
							MapContainer = ParentContainer;
						}
					}
				}
				// With no specific container, the map falls back to the publish server entity or
				// the context connection's root container.
				if (MapContainer == null)
				{
					if (Connection is SPConnection)
					{
						MapContainer = ((SPConnection)Connection).PublishServer.Entity;
					}
					else if (Connection is ReplicatorConnection)
					{
						ReplicatorConnection lgc_Connection = (ReplicatorConnection)Connection;
						MapContainer = lgc_Connection.ContextConnection.RootContainerEntity;
					}
                }
			}
			else
			{
				// The result is stored in ParentContainer below; when nothing resolves,
				// ParentContainer keeps the container it was given.
				MapContainer = this.resolveMapContainer(oldMap.ContainerPath,
												((ReplicationMap)oldMap).Type);
			}
			if (MapContainer != null)
				ParentContainer = MapContainer;
		}

		/// <summary>
		/// First we search for an existing map family with the incoming GUID in the cached map families.
		/// If we can't find one, we search again after reloading the cache.
		/// </summary>
		public override void FindTargetEntity(bool ThrowExceptionIfMissing)
		{
			ReplicationMapFamily NewFamily = (ReplicationMapFamily)ControllerEvent.OldEntity;
			// The cached lookup runs first. The cache is reloaded and searched again only on a
			// miss, which costs a full refresh.
			ControllerEvent.TargetEntity = findMapFamily(NewFamily, false);
			if (ControllerEvent.TargetEntity == null)
			{
				ControllerEvent.TargetEntity = findMapFamily(NewFamily, true);
			}
		}

		/// <summary>
		/// Find a map family - first searches existing map families cache, then optionally reloads the cache if 
		/// a match isn't found. This catches cases where the cache is stale
		/// and the map exists on the destination, but the replicator doesn't know about it.
		/// </summary>
		private ReplicationMapFamily findMapFamily(ReplicationMapFamily NewFamily, bool Refresh)
		{
			ReplicationMapFamily target = null;
			PublishServer pub = null; ;
			if (Connection is SPConnection)
			{
				pub = ((SPConnection)Connection).PublishServer;
			}
			else if (Connection is ReplicatorConnection)
			{
				ReplicatorConnection lgc_Connection = (ReplicatorConnection)Connection;
				if (lgc_Connection.ContextConnection is SPConnection)
				{
					pub = ((SPConnection)lgc_Connection.ContextConnection).PublishServer;
				}
				else if (lgc_Connection.ContextConnection.GetType().FullName.ToLower().Contains("tornenor"))
				{
					pub = this.Replicator.PublishServers.GetPublishServerByID(TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID);
				}
			}
			if (Refresh)
			{
				pub.AllReplicationMapFamilies.Refresh(true);
			}

			String repoOUI = String.Empty;
			if (ParentContainer != null)
				repoOUI = ParentContainer.RepositoryId;
			try
			{
				target = pub.AllReplicationMapFamilies.GetMapFamilyByRepositoryId(NewFamily.Id, repoOUI);
			}
			catch (KeyNotFoundException)
			{
				// not found, move on to the next thing to look for
			}
			if (target == null)
			{
				try
				{
					// See if a store and forward member family exists
					target = pub.AllReplicationMapFamilies.GetMapFamily(NewFamily.Id);
					// A store-and-forward family that matches by ID is rejected when it shares a
					// non-empty local family ID with the incoming family.
					if ((NewFamily.LocalFamilyId != Guid.Empty) && (NewFamily.LocalFamilyId == target.LocalFamilyId))
					{
						// Don't want to target the store and forward family if it is the local family
						target = null;
					}
				}
				catch (KeyNotFoundException)
				{
				}
			}

			return target;
		}

		public override void Lock(bool IgnoreEvent)
		{
			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("ReplicationMapFamilyController::Lock", "Start");
			}
			Server Server = base.CurrentQueueItem.Server;
			ReplicationMapFamily NewMapFamily = (ReplicationMapFamily)this.ControllerEvent.NewEntity;

			Guid site = Guid.Empty;
			// The lock is taken on the site that owns the parent container, found by walking up
			// from a web, list or folder. Any other container type leaves the site as an empty
			// GUID.
			if (ParentContainer != null)
			{
				if (ParentContainer is ReplicatorSiteEntity)
				{
					site = ParentContainer.EntityId;
				}
				else if (ParentContainer is ReplicatorWebEntity)
				{
					site = ((ReplicatorWebEntity)ParentContainer).GetSPWeb().Site.ID;
				}
				else if (ParentContainer is ReplicatorListEntity)
				{
					site = ((ReplicatorListEntity)ParentContainer).ParentWeb.ParentSite.EntityId;
				}
				else if (ParentContainer is ReplicatorFolderEntity)
				{
					site = ((ReplicatorFolderEntity)ParentContainer).ParentList.ParentWeb.ParentSite.EntityId;
				}
			}
			Guid package = Guid.Empty;
			// The lock path has the format "site;web;list", and only the site part is filled in.
			string mapPath = string.Format("{0};{1};{2}", site, Guid.Empty, Guid.Empty);
			if (Event.ReplicationPackage.Adaptive) IgnoreEvent = true;
			if (GeneralSettings.TraceVerbose)
			{
				GeneralSettings.TraceExecution("ReplicationMapFamilyController::Lock", "Adding lock for publishserver '" + Server.PublishServer.Name + "'");
				GeneralSettings.TraceExecution("ReplicationMapFamilyController::Lock", "Adding lock for server '" + Server.ServerID.ToString() + "'");
			}
			Connection.Lock(Guid.Empty, package, Event.EventID, Event.EventType, mapPath, 
							Server.ServerID, NewMapFamily.Id, base.Connection.Id.ToString(), 
							IgnoreEvent, Event.ForceAdd, 
							Event.OriginEventID, Event.OriginEventCaptureTime, Event.OriginWebApplicationName, Event.QueueSetName);
			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("ReplicationMapFamilyController::Lock", "End");
			}
		}


		public override void Unlock()
		{
			PackageDAL DAL = new PackageDAL(this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase, this.Replicator.Impersonator);

			// The package lock row is removed before the connection-level lock is released.
			using (DAL)
				DAL.RemoveItemLock(Event.EventID);
			
			Connection.Unlock(Event.EventID);
		}

		public override void Apply(ReplicationQueueItem QueueItem)
		{
			PublishServer pub = null;
			if (Connection is SPConnection)
			{
				pub = ((SPConnection)Connection).PublishServer;
			}
			else if (Connection is ReplicatorConnection)
			{
				ReplicatorConnection lgc_Connection = (ReplicatorConnection)Connection;
				if (lgc_Connection.ContextConnection is SPConnection)
				{
					pub = ((SPConnection)lgc_Connection.ContextConnection).PublishServer;
				}
				else if (lgc_Connection.ContextConnection.GetType().FullName.ToLower().Contains("tornenor"))
				{
					pub = this.Replicator.PublishServers.GetPublishServerByID(TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID);
				}
			}

			// pub is null for connections that are neither SOM nor Tornenor, and this line would
			// then throw.
			string targetRelUrl = pub.determineServerRelativeUrlForEntity(ParentContainer);
			ReplicatorSiteEntity sourceSite = ParentContainer != null && ParentContainer is ReplicatorSiteEntity ? (ReplicatorSiteEntity)ParentContainer : null;
			ReplicatorWebEntity sourceWeb = ParentContainer != null && ParentContainer is ReplicatorWebEntity ? (ReplicatorWebEntity)ParentContainer : null;

			ReplicationMapFamily NewMapFamily = (ReplicationMapFamily)this.ControllerEvent.NewEntity;
			
			// tornenor replication maps
			if (NewMapFamily != null && NewMapFamily.PublishServer == null)
            {
				NewMapFamily.PublishServer = pub;

				if (NewMapFamily.RootReplicationMap != null)
				{
					((ReplicationMap)NewMapFamily.RootReplicationMap).PublishServer = pub;
				}
			}

			ReplicationMapFamily TargetMapFamily = (ReplicationMapFamily)this.ControllerEvent.TargetEntity;
			if (TargetMapFamily == null)
			{
				// A new family gets a fresh local GUID while keeping the incoming family ID. It is
				// then re-scoped to the parent site or web if the add chose another scope.
				TargetMapFamily = (ReplicationMapFamily)pub.AllReplicationMapFamilies.Add(Guid.NewGuid(), NewMapFamily.Id, 
																						  NewMapFamily.CreationWebApplicationId, ParentContainer, MapFamilyType.SharePoint);
				if (sourceSite != null && TargetMapFamily.SiteId != ParentContainer.EntityId)
				{
					TargetMapFamily.RepositoryId = ParentContainer.RepositoryId;
					TargetMapFamily.SiteId = ParentContainer.EntityId;
				}
				if (sourceWeb != null && TargetMapFamily.WebId != ParentContainer.EntityId)
				{
					TargetMapFamily.RepositoryId = ParentContainer.RepositoryId;
					TargetMapFamily.WebId = ParentContainer.EntityId;
				}
			}

			// The family is moved when its owner URL differs from the URL worked out for the
			// parent container.
			if (TargetMapFamily.MapFamilyOwner.Url != targetRelUrl)
			{
				TargetMapFamily.Move(ParentContainer);
			}

			((ReplicationMap)TargetMapFamily.RootReplicationMap).AllowMapEvents = false;
			// Map events are switched off while the update runs, so the update does not raise
			// replication events of its own. An exception here leaves them off.
			TargetMapFamily.UpdateFromRemote(NewMapFamily, QueueItem.Server);
            ((ReplicationMap)TargetMapFamily.RootReplicationMap).UpdateFromRemote((ReplicationMap)NewMapFamily.RootReplicationMap, QueueItem.Server, this.Event.SourceInfo);

			if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
			{
				Version lc_srcVersion = Event.SourceSharePointVersion;
				// A major version of 12 is taken to mean the source is WSS 3.0. Its selected
				// events are then converted when the local server runs a different version.
				if (lc_srcVersion.Major == 12)
				{
					((ReplicationMap)TargetMapFamily.RootReplicationMap).UpdateSelectedEventsFromWSS30();
				}
			}
			TargetMapFamily.Update(null, true);
			((ReplicationMap)TargetMapFamily.RootReplicationMap).AllowMapEvents = true;

			// Finally lock the site and web we are replicating.
			if (pub is SPPublishServer)
			{
				if (sourceWeb != null)
				{
					Site targetSite = ((SPPublishServer)pub).Sites[sourceWeb.GetSPWeb().Site.ID];
					Web targetWeb = targetSite.AllWebs[sourceWeb.GetSPWeb().ID];
					// 700 and 800 are the priorities passed to the web and site locks.
					targetWeb.lockWeb(Event, 700, QueueItem.Server, false, Event.ForceAdd); // Web.Priority, includeSubWebs = false, forceAdd
				}
				else if (sourceSite != null)
				{
					Site targetSite = ((SPPublishServer)pub).Sites[sourceSite.GetSPSite().ID];
					targetSite.lockSite(Event, 800, QueueItem.Server, false, Event.ForceAdd); // Site.Priority, forceAdd
				}
			}
			if (Event.ReplicationPackage.Adaptive)
				Event.ReplicationPackage.addConnections(false, true);			

			if (TargetMapFamily.MapFamilyOwner is ReplicatorWebEntity)
			{
				WebReplicationMap incomingMap = (WebReplicationMap)NewMapFamily.RootReplicationMap;
				WebReplicationMap existingMap = (WebReplicationMap)TargetMapFamily.RootReplicationMap;
				// Set the lists property on the target map family's replicator web to some new map lists
				// Only Web Maps have the MapLists property
				existingMap.MapLists = incomingMap.MapLists;

				// Otherwise this stuff doesn't replicate
				existingMap.ConvertMapListsToListMaps();
			}

			// Queue an add of this map family to any new members of the replication group that were just added
			if ((!Event.ReplicationPackage.Adaptive) || (TargetMapFamily.ReplicationGroup.ContainsLegacyConnection))
			{
				List<Server> legacyServers = new List<Server>();
				foreach (ReplicationGroupMember member in ((ReplicationGroup)TargetMapFamily.ReplicationGroup).Members)
				{
					if (member.Server.ServerID != QueueItem.ServerID)
					{
						bool addServer = true;
						if (!member.Server.LegacyConnection)
						{
							foreach (PackageConnection pc in Event.ReplicationPackage.PackageConnections)
							{
								if (pc.ServerId == member.ServerId)
								{
									addServer = false;
									break;
								}
							}
						}
						if (addServer)
						{
							legacyServers.Add(member.Server);
						}
					}
				}
				if (legacyServers.Count > 0)
				{
					((ReplicationMap)TargetMapFamily.RootReplicationMap).QueueAddEvent(legacyServers, this.Event.ForceAdd, Event.QueueSetName, null, Event.ReplicationPackage.Classification);
				}
			}
		}
	}
}
