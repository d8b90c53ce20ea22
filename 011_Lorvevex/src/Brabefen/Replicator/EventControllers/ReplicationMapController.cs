/*
 * Replicates a replication map as an event of its own. The map carried by the replication package
 * becomes the old entity. FindParent locates the container the map belongs to and its map family,
 * and FindTargetEntity looks up the existing local map in that family. Lock registers locks for
 * the add, update and delete map event codes. Apply either creates a hidden placeholder family for
 * a root map that has no family ID, or updates the existing target map from the source. Every step
 * after ExtractEntities casts OldEntity to ReplicationMap, so ExtractEntities must run first.
 */
using Brabefen.Connections;
using Brabefen.Connections.Replicator;
using Brabefen.Connections.SOM;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using SOMConnection = Brabefen.Connections.SOM.Connection;
using ReplicatorConnection = Brabefen.Connections.Replicator.Connection;

namespace Brabefen.Replicator.EventControllers
{
    internal class ReplicationMapController : ReplicatorEventController
    {
        public const string ENTITY_ELEMENT_NAME = "ReplicationMapEntity";

        #region Enums
        
        /// <summary>
        /// Fixed event type codes; Lock takes a lock under all three codes at once, whichever map
        /// event is being processed.
        /// </summary>
        public enum ReplicationMapEvents
        {
            ReplicationMapAdd = 900,
            ReplicationMapUpdate = 901,
            ReplicationMapDelete = 902
        }

        #endregion

        #region Event Processing Methods

        /// <summary>
        /// No retrieval or fill happens here: the package's map is used directly as OldEntity, and
        /// NewEntity is left unset.
        /// </summary>
        public override void ExtractEntities()
        {
            IEntity iEntity = Event.ReplicationPackage.ReplicationMap;
            ControllerEvent.OldEntity = iEntity;
        }

        /// <summary>
        /// The given connection becomes the context of the replicator's own connection, and the
        /// replicator connection rather than the given one is passed to the base method; Lock later
        /// casts Connection to ReplicatorConnection and reads its ContextConnection.
        /// </summary>
        public override void SetParentContext(IConnection Connection, IEntity ParentContainer)
        {
            this.Replicator.ReplicatorConnection.SetContext(Connection);
            base.SetParentContext(this.Replicator.ReplicatorConnection, ParentContainer);
        }

        public override void FindParent()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationMapController::FindParent", "Start");

            IEntity iParentEntity = null;

            if (ControllerEvent.OldEntity == null)
                ReplicatorException.ThrowException(ResourceText.GetString("MISSING_OLD_ENTITY"), false);
            
            // OldEntity must hold a ReplicationMap, as set by ExtractEntities; the cast throws for
            // anything else.
            ReplicationMap iReplicationMap = (ReplicationMap)ControllerEvent.OldEntity;

            // With no container path, the parent container is used when present; the map type test
            // below assigns that same container, so for every map type the result is
            // ParentContainer.
            if (string.IsNullOrEmpty(iReplicationMap.ContainerPath))
            {
                if (ParentContainer != null)
                {
                    iParentEntity = ParentContainer;

                    if (iReplicationMap.GetType() == typeof(WebReplicationMap) || iReplicationMap.GetType().IsSubclassOf(typeof(WebReplicationMap))
                        || iReplicationMap.GetType() == typeof(SiteReplicationMap))
                    {
                        iParentEntity = ParentContainer;
                    }
                }

                // Without a parent container, the publish server's own entity is used, reached
                // through a SOM connection or through the SOM context of a replicator connection;
                // for any other connection iParentEntity stays null.
                if (iParentEntity == null)
                {
                    if (Connection is SOMConnection)
                        iParentEntity = ((SOMConnection)Connection).PublishServer.Entity;
                    else if (Connection is ReplicatorConnection)
                    {
                        ReplicatorConnection iConnection = (ReplicatorConnection)Connection;
                        if (iConnection.ContextConnection is SOMConnection)
                            iParentEntity = ((SOMConnection)iConnection.ContextConnection).PublishServer.Entity;
                    }
                }      
            }
            else
            {
                // A container path is resolved by URL into a web application, site collection or
                // web site entity, chosen by the map type.
                iParentEntity = resolveMapContainer(iReplicationMap.ContainerPath, iReplicationMap.Type);                
            }
            
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationMapController::FindParent", "Parent Found", iParentEntity.EntityName);

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationMapController::FindParent", "End");
           
            // Attempt to find map family.  If this is an add, it may not exist yet.
           ReplicationMapFamily iMapFamily = null;
           // findMapFamily reports a missing family with KeyNotFoundException, which is swallowed
           // here so that an add can go on without a lock point.
           try
           {
               iMapFamily = findMapFamily(iParentEntity, iReplicationMap.FamilyId);
           }
           catch (KeyNotFoundException)
           { }

            // A family owner becomes the lock point, except that an owner that is a repository
            // entity sets the lock point to null.
            if (iMapFamily != null && iMapFamily.MapFamilyOwner != null)
                SetLockPoint(iMapFamily.MapFamilyOwner is IRepositoryEntity ? null : iMapFamily.MapFamilyOwner);
        }

        /// <summary>
        /// The container type starts as -1 and keeps that value for any map type other than the
        /// three mapped below. The lookup starts from ParentContainer and goes through a SOM
        /// connection, or through the SOM context of a replicator connection. For any other
        /// connection it returns null.
        /// </summary>
        private IEntity resolveMapContainer(string Url, ReplicationMap.ReplicationMapType MapType)
        {
            IEntity iEntity = null;
            LogicalContainerType iContainerType = (LogicalContainerType)(-1);

            if (MapType == ReplicationMap.ReplicationMapType.WebApplication)
                iContainerType = LogicalContainerType.WebApplication;
            else if (MapType == ReplicationMap.ReplicationMapType.SiteCollection)
                iContainerType = LogicalContainerType.SiteCollection;
            else if (MapType == ReplicationMap.ReplicationMapType.WebSite)
                iContainerType = LogicalContainerType.WebSite;

            if (Connection is SOMConnection)
            {
                iEntity = ((SOMConnection)Connection).FetchEntityByURL(ParentContainer, Url, iContainerType, false);
            }
            else if (Connection is ReplicatorConnection)
            {
                ReplicatorConnection iConnection = (ReplicatorConnection)Connection;
                if (iConnection.ContextConnection is SOMConnection)
                {
                    iEntity = ((SOMConnection)iConnection.ContextConnection).FetchEntityByURL(ParentContainer, Url, iContainerType, false);
                }
            }

            return iEntity;
        }

        /// <summary>
        /// The family is found under ParentContainer, then the map is fetched by container and
        /// family Id. A KeyNotFoundException from either lookup is kept and rethrown only when no
        /// target was found and ThrowExceptionIfMissing is true; other exceptions propagate
        /// unchanged.
        /// </summary>
        public override void FindTargetEntity(bool ThrowExceptionIfMissing)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationMapController::FindTargetEntity", "Start");

            ReplicationMap iReplicationMap = (ReplicationMap)ControllerEvent.OldEntity;
            Exception iException = null;
            try
            {
                ReplicationMapFamily iMapFamily = findMapFamily(ParentContainer, iReplicationMap.FamilyId);
                ControllerEvent.TargetEntity = (ReplicationMap)Connection.FetchMapByEntityContainer(ParentContainer, iMapFamily.Id, true);

                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("ReplicationMapController::FindTargetEntity", "Target Map Found", ControllerEvent.TargetEntity.EntityName);
            }
            catch (KeyNotFoundException ex)
            {
                iException = ex;
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("ReplicationMapController::FindTargetEntity", "Target Map Not Found");
            }

            // Rethrowing the stored exception with throw iException resets its stack trace to this
            // point.
            if (ControllerEvent.TargetEntity == null && ThrowExceptionIfMissing)
                throw iException;

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationMapController::FindTargetEntity", "End");
        }

        /// <summary>
        /// Lock IDs default to the source map's ID and switch to the target map's ID when a target
        /// was found. Site, web and list IDs are filled only when both a target map and a parent
        /// container exist, and only as deep as the container type allows. For example, a list
        /// parent yields all three IDs, while a site parent yields only the site ID and leaves web
        /// and list as Guid.Empty.
        /// </summary>
        public override void Lock(bool IgnoreEvent)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationMapController::Lock", "Start");

            // CurrentQueueItem supplies the server whose ID goes into every lock.
            Server iServer = CurrentQueueItem.Server;
            ReplicationMap iSourceReplicationMap = (ReplicationMap)ControllerEvent.OldEntity;

            Guid iTargetMapID = iSourceReplicationMap.ID;
            Guid iSiteCollectionID = Guid.Empty;
            Guid iWebID = Guid.Empty;
            Guid iListID = Guid.Empty;

            ReplicationMap iTargetReplicationMap = (ReplicationMap)ControllerEvent.TargetEntity;
            if (iTargetReplicationMap != null)
                iTargetMapID = iTargetReplicationMap.ID;

            if (iTargetReplicationMap != null && ParentContainer != null)
            {
                if (ParentContainer is ReplicatorSiteEntity)
                {
                    iSiteCollectionID = ParentContainer.EntityId;
                }
                else if (ParentContainer is ReplicatorWebEntity)
                {
                    iSiteCollectionID = ((ReplicatorWebEntity)ParentContainer).GetSPWeb().Site.ID;
                    iWebID = ((ReplicatorWebEntity)ParentContainer).GetSPWeb().ID;
                }
                else if (ParentContainer is ReplicatorFolderEntity)
                {
                    iSiteCollectionID = ((ReplicatorFolderEntity)ParentContainer).ParentList.ParentWeb.ParentSite.EntityId;
                    iWebID = ((ReplicatorFolderEntity)ParentContainer).ParentList.ParentWeb.EntityId;
                    iListID = ((ReplicatorFolderEntity)ParentContainer).ParentList.EntityId;
                }
                else if (ParentContainer is ReplicatorListEntity)
                {
                    iSiteCollectionID = ((ReplicatorListEntity)ParentContainer).ParentWeb.ParentSite.EntityId;
                    iWebID = ((ReplicatorListEntity)ParentContainer).ParentWeb.EntityId;
                    iListID = ParentContainer.EntityId;
                }
            }

            Guid iObjectID = Guid.Empty;
            // The three IDs are joined as site;web;list, with Guid.Empty in any part that was not
            // filled.
            string iEventSourceInfo = string.Format("{0};{1};{2}", iSiteCollectionID, iWebID, iListID);

            // Adaptive packages always lock with IgnoreEvent set, overriding the caller's value.
            if (Event.ReplicationPackage.Adaptive)
                IgnoreEvent = true;

            if (GeneralSettings.TraceVerbose)
                GeneralSettings.TraceExecution("ReplicationMapController::Lock", "Adding lock for publishserver '" + iServer.PublishServer.Name + "'");
            if (GeneralSettings.TraceVerbose)
                GeneralSettings.TraceExecution("ReplicationMapController::Lock", "Adding lock for server '" + iServer.ServerID.ToString() + "'");

            // Three locks with identical arguments are taken, one per map event code, so add,
            // update and delete events for this map are all covered. The cast to
            // ReplicatorConnection throws if Connection is of any other type.
            Connection.Lock(Guid.Empty, iObjectID, Event.EventID, (int)ReplicationMapEvents.ReplicationMapAdd, iEventSourceInfo, iServer.ServerID, iTargetMapID, ((ReplicatorConnection)Connection).ContextConnection.Id.ToString(),
                                                                IgnoreEvent, Event.ForceAdd, Event.OriginEventID, Event.OriginEventCaptureTime, Event.OriginWebApplicationName, Event.QueueSetName);
            Connection.Lock(Guid.Empty, iObjectID, Event.EventID, (int)ReplicationMapEvents.ReplicationMapUpdate, iEventSourceInfo, iServer.ServerID, iTargetMapID, ((ReplicatorConnection)Connection).ContextConnection.Id.ToString(),
                                                                IgnoreEvent, Event.ForceAdd, Event.OriginEventID, Event.OriginEventCaptureTime, Event.OriginWebApplicationName, Event.QueueSetName);
            Connection.Lock(Guid.Empty, iObjectID, Event.EventID, (int)ReplicationMapEvents.ReplicationMapDelete, iEventSourceInfo, iServer.ServerID, iTargetMapID, ((ReplicatorConnection)Connection).ContextConnection.Id.ToString(),
                                                                IgnoreEvent, Event.ForceAdd, Event.OriginEventID, Event.OriginEventCaptureTime, Event.OriginWebApplicationName, Event.QueueSetName);

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationMapController::Lock", "End");
        }

        /// <summary>
        /// Any conflict on a map becomes a thrown ReplicatorException with the map-name-exists
        /// message; the status message, result and description passed in are not used.
        /// </summary>
        protected override void MarkConflict(string StatusMessage, ConflictResult ConflictResult, string ConflictDescription)
        {
            string iMessage = ResourceText.GetString("MAP_NAME_EXISTS");
            throw new ReplicatorException(iMessage, false, false);
        }

        public override void Apply(ReplicationQueueItem QueueItem)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationMapController::Apply", "Start");

            bool iMapAdded = false;

            ReplicationMap iSourceMap = (ReplicationMap)ControllerEvent.OldEntity;
            ReplicationMap iTargetMap = (ReplicationMap)ControllerEvent.TargetEntity;

            PublishServer iPublishServer = null;

            if (Connection is SOMConnection)
                iPublishServer = ((SOMConnection)Connection).PublishServer;
            else if (Connection is ReplicatorConnection)
            {
                ReplicatorConnection iConnection = (ReplicatorConnection)Connection;
                // The type check lowercases the full type name of the context connection, so the
                // match is case-insensitive. Any other context type leaves iPublishServer null.
                if (iConnection.ContextConnection is SOMConnection)
                    iPublishServer = ((SOMConnection)iConnection.ContextConnection).PublishServer;
                else if (iConnection.ContextConnection.GetType().FullName.ToLower().Contains("tornenor"))
                {
                    // Tornenor replication brings maps with a ServerID pointing at this Itemsource server.
                    iPublishServer = this.Replicator.PublishServers.GetPublishServerByID(TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID);
                }
            }

            if (iTargetMap == null)
            {
                // This was an add
                iMapAdded = true;

                // If root map with no family ID it is a pre 4.0 map, so we will add them to
                // a special family.
                if (iSourceMap.IsRootMap && iSourceMap.FamilyId == Guid.Empty)
                {
                    ReplicationMapFamily iFamily = null;
                    // A new family with a fresh Guid is created under ParentContainer from the
                    // source map's ID and original web application ID; its root map becomes the
                    // target further down.
                    iFamily = ((ReplicationMapFamily)(iPublishServer.AllReplicationMapFamilies.Add(Guid.NewGuid(), iSourceMap.ID, iSourceMap.OriginalWebApplicationId,
                                                                                ParentContainer, MapFamilyType.SharePoint)));

                    // There might not be an ID Map if its an old map being applied, since we can't guarantee an ID map, we should just use a unique name,
                    // to avoid more problems of maps not being added.
                    iFamily.Name = "Pre Rep 4.0 System Map - " + iSourceMap.Name;
                    // Hidden, disabled and without full replication, these settings are saved
                    // together with the group by the single family Update call later in this
                    // branch.
                    iFamily.Hidden = true;
                    ((ReplicationMap)iFamily.RootReplicationMap).Enabled = false;
                    iFamily.RootReplicationMap.FullReplication = false;

                    // First look for an existing group
                    ReplicationGroup iReplicationGroup = null;
                    // Any exception from the name lookup counts as not found, which leads to a new
                    // group named after the family.
                    try
                    {
                        iReplicationGroup = iPublishServer.ReplicationGroups[iFamily.Name];
                    }
                    catch
                    { }

                    // If not found, go ahead and create the group
                    if (iReplicationGroup == null)
                    {
                        iReplicationGroup = iPublishServer.ReplicationGroups.Add();
                        iReplicationGroup.Name = iFamily.Name;
                        iReplicationGroup.Update();
                    }

                    iFamily.ReplicationGroup = iReplicationGroup;
                    iFamily.Update(null, false);

                    // Set the target map to the version that was just created.
                    iTargetMap = (ReplicationMap)iFamily.RootReplicationMap;
                }
                else
                {
                    // Any add other than a root map with an empty family ID fails here, since no
                    // target map exists to update.
                    throw new ReplicatorException(ResourceText.GetString("MAP_FAMILY_DOES_NOT_EXIST", new object[] { iSourceMap.FamilyName }), false, false);
                }
            }

            // Set the publish server before updating
            if (iSourceMap != null)
                iSourceMap.PublishServer = iPublishServer;

            // UpdateFromRemote receives the source with the local publish server already set, plus
            // the queue item's server and the event source info. SystemUpdate(false) then saves
            // the target. For web maps, the map lists are converted into list maps afterwards.
            iTargetMap.UpdateFromRemote(iSourceMap, QueueItem.Server, Event.SourceInfo);

            iTargetMap.SystemUpdate(false);

            if (iTargetMap is WebReplicationMap)
            {
                WebReplicationMap iWebMap = (WebReplicationMap)iTargetMap;
                iWebMap.ConvertMapListsToListMaps();
            }

            // Adaptive packages get no map update event, and only an add marks the package as
            // needing attention. Non-adaptive packages queue a map update event with the event's
            // force-add flag, queue set and classification.
            if (Event.ReplicationPackage.Adaptive)
            {
                if (iMapAdded)
                {
                    // Generate attention needed only for adds
                    Event.ReplicationPackage.MarkPackageAttentionNeeded(true, true);
                }
            }
            else
            {
                iTargetMap.addMapUpdateEvent(Event.ForceAdd, Event.QueueSetName, null, Event.ReplicationPackage.Classification);
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationMapController::Apply", "End");
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// A SOM connection gives the publish server directly; any other connection is cast to
        /// ReplicatorConnection, which throws for other types, and its context is used. A single
        /// family for FamilyId is returned without checking its maps. With several families, the
        /// one holding a map for the event container or any of its ancestors wins, and if more than
        /// one matches, the last in the list is kept. An empty list throws KeyNotFoundException.
        /// </summary>
        private ReplicationMapFamily findMapFamily(IEntity EventContainer, Guid FamilyId)
        {
            PublishServer iPublishServer = null;

            if (Connection is SOMConnection)
                iPublishServer = ((SOMConnection)Connection).PublishServer;
            else
            {
                ReplicatorConnection iConnection = (ReplicatorConnection)Connection;
                if (iConnection.ContextConnection is SOMConnection)
                    iPublishServer = ((SOMConnection)iConnection.ContextConnection).PublishServer;
                else if (iConnection.ContextConnection.GetType().FullName.ToLower().Contains("tornenor"))
                {
                    // Tornenor replication brings maps with a ServerID pointing at this Itemsource server.
                    iPublishServer = this.Replicator.PublishServers.GetPublishServerByID(TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID);
                }
            }
            
            List<IReplicationMapFamily> iFamilyList = iPublishServer.AllReplicationMapFamilies.GetMapFamilies(FamilyId);

            // Find the family that holds a replication map for the event container.
            ReplicationMapFamily iMapFamily = null;
            if (iFamilyList.Count == 1)
            {
                iMapFamily = (ReplicationMapFamily)iFamilyList[0];
            }
            else
            {
                foreach (ReplicationMapFamily iFamily in iFamilyList)
                {
                    // Look for the first map involved in this item, if there is no map, 
                    // then this is NOT the map family we should be updating,
                    ReplicationMap iCurrentMap = findMap(iFamily, EventContainer);
                    if (iCurrentMap != null)
                        iMapFamily = iFamily;
                }

                // Help out the user a bit by throwing a more specific exception if we couldn't find the right family
                if (iMapFamily == null)
                    throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_FIND_REP_MAP"));
            }

            return iMapFamily;
        }

        /// <summary>
        /// Walks up from the entity through ParentEntity until the family has a map for one of
        /// them, and returns null once the chain runs out. For example, an entity with no map whose
        /// parent has one returns the parent's map.
        /// </summary>
        private static ReplicationMap findMap(ReplicationMapFamily MapFamily, IEntity Entity)
        {
            if (Entity == null)
                return null;

            ReplicationMap iMap = (ReplicationMap)MapFamily.AllReplicationMaps.GetMapForEntity(Entity, false);
            if (iMap == null)
                iMap = findMap(MapFamily, Entity.ParentEntity);

            return iMap;
        }		

		#endregion
	}
}
