#region Namespaces

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Security.Principal;

using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Events.Interfaces;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;

using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.SharePointEvents;

using CList = System.Collections.Generic.List<Lorvevex.Replicator.ReplicationMaps.ReplicationMap>;

#endregion

namespace Lorvevex.Replicator.ReplicationMaps
{
	public class ReplicationMapCollection : DatabaseCollection
	{
        #region Constructors

        internal ReplicationMapCollection(Replicator Replicator, PublishServer PublishServer, ReplicatorDatabase Database, BaseObject ParentObject, ReplicationMap.ReplicationMapType MapType)
			: base(Replicator, Database, ParentObject)
		{
			_publishServer = PublishServer;
			_mapCollectionType = MapType;

			// There are times, such as when we are retrieving Inherited Maps, that the
			// MapFamilyId will be part of the key. In these cases we do NOT want to include
			// the MapfamilyId, due to the fact that the Map family ids of the returned maps
			// will not be the same as the Map family id of the map parent.
			if (ParentObject is ReplicationMapFamily)
			{
				// With a family parent, the dictionary key is the repository id alone, so
				// addObject and deleteObject must agree on that key.
				_includeMapFamilyIdInKey = false;
			}
        }

        #endregion

        #region Overrides

        protected override ICollection createCollectionContainer()
		{
			return new CList();
        }

		protected override void retrieveRowsFromDB()
		{
			using (var dal = new ReplicationObjectsDAL(Replicator, ReplicatorDatabase))
			{
				// Four cases apply. With no parent and no entity, every map is loaded. With an
				// entity, only site and web entities load anything, and the match is on the exact
				// runtime type, so a subtype loads nothing. Otherwise the parent's type picks the
				// query. Any other parent type leaves the dataset as it was.
				if (_ParentObject == null && _mapEntity == null)
				{
					// We don't have a parent... so lets retrieve everything.
					_dsReplicationObjects = dal.GetAllReplicationMaps();
				}
                else if (_mapEntity != null)
                {
                    if (_mapEntity.GetType() == typeof(ReplicatorSiteEntity))
                    {
                        _dsReplicationObjects = dal.GetReplicationObjectForASite(PublishServer.ID, this._mapEntity.EntityId);
                    }
                    else if (_mapEntity.GetType() == typeof(ReplicatorWebEntity))
                    {
                        _dsReplicationObjects = dal.GetReplicationObjectsForAWebSite(PublishServer.ID, this._mapEntity.EntityId);
                    }
                }
                else
				{
					if (_ParentObject is PublishServer)
					{
						// We are being called by the server object
						PublishServer PubServer = (PublishServer)_ParentObject;

						// We have determined that this collection object is a collection of Maps whose Type
						// is "PublishServer". Which means, the virtual server isn't being replicated down
						// to its child objects. So we will ONLY return the single map for this server.
						if (_mapCollectionType == ReplicationMap.ReplicationMapType.All)
						{
							// Replicate the sites and any sites maps
							_dsReplicationObjects = dal.GetAllReplicationObjectsForAVirtualServer(PubServer.ID);
						}
						else
						{
							// Just the maps that belong to this server
							_dsReplicationObjects = dal.GetReplicationObjectsForAVirtualServer(PubServer.ID);
						}
					}
					else if (_ParentObject is ReplicationMapFamily)
					{
						var mapFamily = (ReplicationMapFamily)_ParentObject;

						// We need to get all the info about all the maps in this map family
						// We need this so that the inheritance can build the collection
						_dsReplicationObjects = dal.GetAllReplicationMapsForAMapFamily(mapFamily.Id, PublishServer.ID);
					}
				}
			}
		}

		internal override void loadArray()
		{
            foreach (ReplicationObjectsDS.ReplicationObjectsRow row in mapsDS.ReplicationObjects)
			{
				ReplicationMap Map = null;

				// Find the map if already on this collection
			    try
			    {
				    // getMapByIDInternal throws rather than returning null when nothing matches,
				    // so the exception is the "not held yet" signal here.
				    Map = getMapByIDInternal(row.LocalFamilyId, row.ReplicationObjectID);
			    }
			    catch (KeyNotFoundException)
			    { //Wasn't on the collection. Load it from database below
			    }

			    if (Map == null)
				{
                    // A map not yet held is built from the row, with its type and inheritance map
                    // id read from the row's columns.
                    Map = ReplicationMap.Create(PublishServer, this, (ReplicationMap.ReplicationMapType)row.Type, row.InheritanceReplicationMapID, row, false);
					addObject(Map);
				}
				else
				{
					// Reload the settings that may have been updated. 
					if (row.RowState == DataRowState.Modified)
					{
						// Update (copy) all the data into the row that was returned (which we have in memory)
						row.ItemArray = Map.row.ItemArray;

						// Reset the settings so that the reset is reloaded.
						// The settings are CACHED, so we need to tell the map to reload the settings for us and then
						// tell it to update the settings DB via a save.
						Map.forceReloadSettings();
					}

					// Update the connection to this map.
					Map.row = row;
				}

				// The owner is resolved only for valid maps. An empty AnchorRepositoryId means the
				// map belongs to the publish server itself.
				if (Map.IsValid)
				{
					// Update the map owner
					IEntity entity;

					if (!String.IsNullOrEmpty(Map.AnchorRepositoryId))
					{
						entity = PublishServer.Connection.FetchEntityByRepositoryId(Map.AnchorRepositoryId, false);
					}
					else
					{
						entity = PublishServer.Entity;
					}

					Map.MapOwner = entity;
				}
			}
        }

        /// <summary>
        /// Returns enumerator for replication maps
        /// </summary>
        /// <seealso cref="IEnumerable"/>
        public override IEnumerator GetEnumerator()
        {
            // Ensure that we have a valid list to work with.
            Refresh();
            // The values are copied to an array, so callers can add or delete maps while they
            // enumerate without breaking the enumerator. Refresh runs first, so every enumeration
            // may reload from the database.
            var array = new ReplicationMap[mapDictionary.Values.Count];
            mapDictionary.Values.CopyTo(array, 0);
            return array.GetEnumerator();
        }

        #endregion

        #region Collection Methods

        internal int rawCount
		{
			get {return collectionContainer.Count;}
		}

        internal override void addObject(BaseObject Object)
        {
            var map = (ReplicationMap)Object;

            collection.Add(map);

            string key = null;

            if (_includeMapFamilyIdInKey == true)
            {
                key = String.Format("{0}:{1}", map.LocalFamilyId, map.AnchorRepositoryId);
            }
            else
            {
                key = map.AnchorRepositoryId;
            }

            // The key is "LocalFamilyId:AnchorRepositoryId" unless the parent is a map family, in
            // which case it is the repository id alone. A later map with the same key replaces the
            // earlier one in the dictionary, but both stay in the list, so GetEnumerator can yield
            // fewer maps than rawCount.
            mapDictionary[key] = map;
        }

        internal override void deleteObject(object Object)
        {
            var map = (ReplicationMap)Object;

            collection.Remove(map);

            if (_includeMapFamilyIdInKey)
            {
                // The key must be rebuilt exactly as addObject built it, or the dictionary entry
                // is left behind. The dictionary cannot take a null key, so a map with no
                // repository id is removed from the list only.
                mapDictionary.Remove(String.Format("{0}:{1}", map.LocalFamilyId, map.AnchorRepositoryId));
            }
            else if (map.AnchorRepositoryId != null)
            {
                mapDictionary.Remove(map.AnchorRepositoryId);
            }
        }

        /// <summary>
		/// Clears the Replication Maps
		/// </summary>
		/// <param name="DelayDelete">Whether or not to delay deleting the change (i.e. update) which should be manually done if set)</param>
		internal override void Clear(bool DelayDelete)
		{
			// This is needed so that we delay updating the object (and children) until the end
			Clear(DelayDelete, true);
		}

		/// <summary>
		/// Clears the Replication Maps
		/// </summary>
		/// <param name="DelayDelete">Whether or not to delay deleting the change (i.e. update) which should be manually done if set)</param>
		/// <param name="AllowMapEvents">Whether or not to fire the Deleting and Deleted map events (if set)</param>
		internal void Clear(bool DelayDelete, bool AllowMapEvents)
		{
			if (!_refreshed)
			{
				// Make sure this collection is up to date before we delete!
				Refresh();
			}

			if (collection.Count > 0)
			{
				// Updates stay switched off while each map deletes itself, so one update can
				// follow at the end instead of one per map.
				_bDisableUpdates = true;

				// Loop through all items and delete them in turn, until there aren't any remaining
				var maps = collection.ToArray();

				foreach (ReplicationMap Map in maps)
				{
					// We are deleting all the maps, so force the events to fire if we need to!
					Map.AllowMapEvents = AllowMapEvents;

					Map.Delete();
                    Map.Dispose();
                    
				}

				internalClear();

				_bDisableUpdates = false;

				// With DelayDelete set, the caller must run the update itself, or the deletions
				// never reach the database.
				if (!DelayDelete) 
				{
					// Update all changes
					update(true, true, true);
				}
			}

			// The collection is marked dirty even when it was already empty.
			IsDirty = true;
        }

        #endregion

        #region Database methods

        internal override DataRow createNewRow()
		{
			return mapsDS.ReplicationObjects.NewReplicationObjectsRow();
		}

		internal override DataTable Table
		{
			get { return mapsDS.ReplicationObjects; }
		}

		internal override void saveState()
		{
			if (_dsReplicationObjects != null)
			{
				using (var objects = new ReplicationObjectsDAL(Replicator, ReplicatorDatabase))
				{
					// The DAL returns a new dataset after the update, and the field is replaced
					// with it so later reads see the saved state.
					_dsReplicationObjects = objects.UpdateReplicationObjects(_dsReplicationObjects);
				}
            }

            base.saveState();
        }

        #endregion

        #region Instance properties

		internal ReplicationMap.ReplicationMapType mapCollectionType
		{
			get { return _mapCollectionType; }
		}

		private Lorvevex.Replicator.BusinessEntities.ReplicationObjectsDS mapsDS
		{
			get
			{
				// The dataset is created lazily, so code that reads the rows never sees null even
				// before any load.
				if (_dsReplicationObjects == null)
				{
					_dsReplicationObjects = new Lorvevex.Replicator.BusinessEntities.ReplicationObjectsDS();
				}
				return _dsReplicationObjects;
			}
        }

        /// <summary>
        /// Gets the <see cref="ReplicationMap"/> the specified replication map name.
        /// </summary>
        /// <param name="ReplicationMapName">Name of the replication map.</param>
        /// <returns>Replication map with the given name.</returns>
        public ReplicationMap this[string ReplicationMapName]
        {
            get
            {
                ReplicationMap mapToReturn = null;

                // First we try with a case insensitive comparison
                foreach (ReplicationMap map in this)
                {
                    // The names are compared in upper case. When several maps match, the last one
                    // wins because the loop does not stop at the first match. A null name on a map
                    // throws NullReferenceException.
                    if (map.Name.ToUpper() == ReplicationMapName.ToUpper())
                    {
                        mapToReturn = map;
                    }
                }

                // If we didn't find it we try again
                if (mapToReturn == null)
                {
                    foreach (ReplicationMap map in this)
                    {
                        if (map.Name.ToUpper() == ReplicationMapName.ToUpper())
                        {
                            mapToReturn = map;
                        }
                    }
                }

                if (mapToReturn == null)
                {
                    // This throws rather than returning null, so callers must catch
                    // KeyNotFoundException.
                    throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_FIND_REP_MAP"));
                }

                return mapToReturn;
            }
        }

        /// <summary>
        /// Gets the <see cref="ReplicationMap"/> at the specified index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>Replication map at specified index.</returns>
        public ReplicationMap this[int index]
        {
            // Indexing goes straight to the list without a Refresh, unlike the name indexer, which
            // refreshes through enumeration.
            get { return collection[index]; }
        }

        #endregion

        /// <summary>
        /// Gets the Replication Map from the collection by FamilyId
        /// </summary>
        /// <param name="FamilyId">The FamilyId of the Map</param>
        /// <returns>The Replication Map</returns>
        public ReplicationMap GetMapByFamilyId(Guid FamilyId)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicationMapCollection::GetMapByFamilyId", "Start", FamilyId);
            }

            // A map matches on either its FamilyId or its LocalFamilyId, and the first match in
            // list order is returned.
            var map = internalGetMapByFamilyId(FamilyId);

            if (map == null)
            {
                // try again as we might be out of sync
                map = internalGetMapByFamilyId(FamilyId);
            }

            // finally, throw an error if we couldn't find what we wanted.
            if (map == null)
            {
                throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_FIND_REP_MAP"));
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicationMapCollection::GetMapByFamilyId", "End", FamilyId);
            }

            return map;
        }

        /// <summary>
        /// Gets the <see cref="ReplicationMap" /> by the replication map's repository ID.
        /// </summary>
        /// <param name="RepositoryId">The repository ID.</param>
        /// <returns>Replication map with the given repository ID.</returns>
        /// <seealso cref="ReplicationMap"/>
        public ReplicationMap GetMapByRepositoryId(string RepositoryId)
        {
            if (!_refreshed)
            {
                // Make sure this collection is up to date before we retrieve!
                Refresh();
            }

            ReplicationMap map = null;

            // First we try with a case sensitive comparison
            if (mapDictionary.ContainsKey(RepositoryId))
            {
                map = mapDictionary[RepositoryId];
            }

            // If we didn't find it we try again
            if (map == null && mapDictionary.ContainsKey(RepositoryId))
            {
                map = mapDictionary[RepositoryId];
            }

            if (map == null)
            {
                throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_FIND_REP_MAP"));
            }

            return map;
        }

        /// <summary>
        /// Gets the map for a given entity.
        /// </summary>
        /// <param name="Entity">The entity.</param>
        /// <param name="ThrowExceptionIfMissing">Unused; a missing map returns <c>null</c>.</param>
        /// <returns>Replication map object for given entity.</returns>
        internal IReplicationMap GetMapForEntity(IEntity Entity, bool ThrowExceptionIfMissing)
        {
            // Make sure the map collection is refreshed
            Refresh();

            foreach (IReplicationMap map in this)
            {
                // The first map whose anchor repository id matches is returned.
                // ThrowExceptionIfMissing has no effect, so a missing map always returns null.
                if (map.AnchorRepositoryId == Entity.RepositoryId)
                {
                    return map;
                }
            }

            return null;
        }

        internal ReplicationMap getMapByID(Guid LocalFamilyId, Guid ReplicationMapID)
		{
			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("ReplicationMapCollection::getMapByID", "Start", String.Format("{0} - {1}", LocalFamilyId, ReplicationMapID));
			}

            ReplicationMap map = null;

            try
			{
				map = getMapByIDInternal(LocalFamilyId, ReplicationMapID);
			}
			catch (KeyNotFoundException)
			{//Not cached, so we need to go back to the database
			}

            // If we didn't have the map cached... then fetch it from the Source.
            if (map == null)
            {
                // A cache miss falls back to a database fetch. That fetch can still throw
                // KeyNotFoundException when the row does not exist.
                map = retrieveSingleReplicationMapByID(LocalFamilyId, ReplicationMapID);
            }

			if (GeneralSettings.TraceInfo)
			{
				// map is not null here, since a miss would already have thrown out of the database
				// fallback.
				GeneralSettings.TraceExecution("ReplicationMapCollection::getMapByID", "Map Found", map.ID);
				GeneralSettings.TraceExecution("ReplicationMapCollection::getMapByID", "End");
			}

			return map;
		}

        /// <summary>
        /// Gets replication map by it's id if it exists, otherwise creates it.
        /// </summary>
        /// <param name="LocalFamilyId">Local family id of the map.</param>
        /// <param name="MapOwner">The owner of the map.</param>
        /// <param name="ReplicationMapID">Id of the map.</param>
        /// <returns>Replication map.</returns>
        internal ReplicationMap GetMapByID(Guid LocalFamilyId, IEntity MapOwner, Guid ReplicationMapID)
        {
            Refresh();

            ReplicationMap replicationMap = null;

            foreach (ReplicationMap map in collectionContainer)
            {
                // This matches on ResolvedMapID alone, ignoring LocalFamilyId, so the first map in
                // the list with that id is returned.
                if (map.ResolvedMapID == ReplicationMapID)
                {
                    replicationMap = map;
                    break;
                }
            }

            // When the map is not held locally, a new map is created under the same family and
            // inheritance, using the server-wide map found there as the template. Both Enabled and
            // FullReplication are copied from its FullReplication.
            if (replicationMap == null && LocalFamilyId != Guid.Empty)
            {
                ReplicationMap inheritanceMap = null;

                try
                {
                    inheritanceMap = this.PublishServer.AllReplicationMaps.getMapByID(LocalFamilyId, ReplicationMapID);
                }
                catch (KeyNotFoundException)
                {
                }

                if (inheritanceMap != null)
                {
                    replicationMap = this.Add((ReplicationMapFamily)inheritanceMap.Family, MapOwner, inheritanceMap.InheritanceReplicationMap);
                    replicationMap.Enabled = inheritanceMap.FullReplication;
                    replicationMap.FullReplication = inheritanceMap.FullReplication;
                }
            }

            if (replicationMap == null)
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("ReplicationMapCollection::getMapByID", "No Map Found.");
                }

                throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_FIND_REP_MAP"));
            }

            return replicationMap;
        }

        /// <summary>
        /// Retrieves the single replication map by MapFamilyId and its id.
        /// </summary>
        /// <param name="LocalFamilyId">Local family id of the replication map.</param>
        /// <param name="ReplicationMapID">Id of the replication map.</param>
        /// <returns>Single replication map.</returns>
        private ReplicationMap retrieveSingleReplicationMapByID(Guid LocalFamilyId, Guid ReplicationMapID)
        {
			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("ReplicationMapCollection::retrieveSingleReplicationMapByID", "Start", String.Format("{0} - {1}", LocalFamilyId, ReplicationMapID), null);
			}

			// If we get here we need to fetch it from the database
			using (ReplicationObjectsDAL tmpDAL = new ReplicationObjectsDAL(Replicator, ReplicatorDatabase))
			{
                var ds = tmpDAL.GetReplicationMapByMapID(PublishServer.ID, LocalFamilyId, ReplicationMapID, mapCollectionType);

				// Make sure we found something (never know)
				if (ds.ReplicationObjects.Rows.Count > 0)
				{
					// First... we want to union the data into our dataset
					// Make a local copy.. incase we need to go back to the database.
					mapsDS.Merge(ds, true);

					// Now reload the array with the new data.
					// Note: The data being reloaded at this point WILL cause the data from the database to be copied into the row
					loadArray();
				}
			}

			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("ReplicationMapCollection::retrieveSingleReplicationMapByID", "End", String.Format("{0} - {1}", LocalFamilyId, ReplicationMapID), null);
			}

			// This throws KeyNotFoundException when the database returned no row.
			return getMapByIDInternal(LocalFamilyId, ReplicationMapID);
		}

        private ReplicationMap getMapByIDInternal(Guid LocalFamilyId, Guid ReplicationMapID)
        {
            ReplicationMap replicationMap = null;

            // Find the map if already on this collection
            foreach (ReplicationMap map in collectionContainer)
            {
                // Both ids must match, because the same map id can appear under more than one
                // local family.
                if (map.ResolvedMapID == ReplicationMapID && map.LocalFamilyId == LocalFamilyId)
                {
                    replicationMap = map;
                    break;
                }
            }

            if (replicationMap == null)
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("ReplicationMapCollection::getMapByID", "No Map Found.");
                }

                throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_FIND_REP_MAP"));
            }

            return replicationMap;
        }

        private ReplicationMap internalGetMapByFamilyId(Guid FamilyId)
        {
            ReplicationMap mapToReturn = null;

            foreach (ReplicationMap map in collection)
            {
                if (map.FamilyId == FamilyId || map.LocalFamilyId == FamilyId)
                {
                    mapToReturn = map;
                    break;
                }
            }

            return mapToReturn;
        }

        private ReplicationMap getMapByLocalFamilyId(Guid LocalFamilyId)
        {
            foreach (ReplicationMap map in collection)
            {
                if (map.LocalFamilyId == LocalFamilyId)
                {
                    return map;
                }
            }

            throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_FIND_REP_MAP"));
        }

        #region Add

        private ReplicationObjectsDS.ReplicationObjectsRow internalAdd(Guid VirtualServerId, Guid LocalFamilyId, Guid FamilyId,
          Guid ReplicationMapID, Guid InheritanceReplicationMapID, IEntity MapOwner, Guid MapTemplateId, Guid ClassificationId)
        {
            ReplicationMap map = null;

            // An empty map id skips the duplicate check. Every Add overload passes Guid.Empty
            // here, so the check runs only for callers that supply a real id.
            if (ReplicationMapID != Guid.Empty)
            {
                try
                {
                    map = getMapByID(LocalFamilyId, ReplicationMapID);
                }
                catch (KeyNotFoundException)
                {
                }
            }

            if (map != null)
            {
                throw new ReplicatorException(ResourceText.GetString("REP_MAP_ALREADY_EXISTS", ReplicationMapID));
            }

            // The new row is created from the dataset's table but never added to it. Callers
            // attach it through ReplicationMap.Create.
            var row = (ReplicationObjectsDS.ReplicationObjectsRow)createNewRow();

            // The SiteID and WebID columns are derived from the owner's kind. A repository owner
            // has neither. A site owner takes its parent's id as SiteID.
            if (MapOwner is IRepositoryEntity)
            {
                row.SiteID = Guid.Empty;
                row.WebID = Guid.Empty;
            }
            else if (MapOwner is ISiteEntity)
            {
                row.SiteID = MapOwner.ParentEntity.EntityId;
                row.WebID = Guid.Empty;
            }
            else if (MapOwner is IWebEntity)
            {
                row.WebID = MapOwner.EntityId;

                if (MapOwner.ParentEntity is ISiteEntity)
                {
                    row.SiteID = MapOwner.ParentEntity.EntityId;
                }
                else
                {
                    // A web whose parent is not a site takes SiteID from the first ';'-separated
                    // part of its repository id. A part that is not a GUID throws FormatException.
                    string[] Parts = MapOwner.RepositoryId.Split(';');
                    row.SiteID = new Guid(Parts[0]);
                }
            }
            else if (MapOwner is IListEntity)
            {
                var list = (ReplicatorListEntity)MapOwner;
                row.WebID = list.ParentWeb.EntityId;
                row.SiteID = list.ParentWeb.ParentSite.EntityId;
            }
            else if (MapOwner is IFolderEntity)
            {
                if (((IFolderEntity)MapOwner).ParentEntity is ReplicatorListEntity)
                {
                    var list = (ReplicatorListEntity)((IFolderEntity)MapOwner).ParentEntity;
                    row.WebID = list.ParentWeb.EntityId;
                    row.SiteID = list.ParentWeb.ParentSite.EntityId;
                }
                else if (MapOwner.RepositoryId.IndexOf(';') != -1)
                {
                    string[] Parts = MapOwner.RepositoryId.Split(new char[] { ';' });
                    row.SiteID = new Guid(Parts[0]);
                    row.WebID = new Guid(Parts[1]);
                }
                else
                {
                    row.SiteID = Guid.Empty;
                    row.WebID = Guid.Empty;
                }
            }

            row.AnchorRepositoryId = MapOwner.RepositoryId;
            row.ClassificationId = ClassificationId;
            row.ReplicationObjectID = ReplicationMapID;
            row.VirtualServerID = VirtualServerId;
            row.MapTemplateId = MapTemplateId;
            row.WebTemplate = -1;
            row.InitialReplicationPerformed = false;
            row.Enabled = false;

	        row.ReplicateAllLists = true;

            row.OriginalMapServerId = Guid.Empty;
            row.OriginalMapServerName = string.Empty;
            row.OriginalMapLocation = string.Empty;

            // The author is the Windows identity the process is running under, and the editor
            // starts out the same.
            using (var identity = WindowsIdentity.GetCurrent())
            {
                row.Author = identity.Name;
            }

            row.Editor = row.Author;

            row.Created = DateTime.UtcNow;
            row.Modified = row.Created;
            row.InheritanceReplicationMapID = InheritanceReplicationMapID;
            row.InheritParentSettings = false;
            row.LocalFamilyId = LocalFamilyId;
            row.ReplicationMapFamilyId = FamilyId;
            row.FullReplication = false;
            row.ListRemapID = Guid.Empty;

            // A map is its own inheritance map only at the root of a family, so only the root
            // stops inheriting parent settings.
            if (ReplicationMapID == InheritanceReplicationMapID)
            {
                row.InheritParentSettings = false;
            }
            else
            {
                row.InheritParentSettings = true;
            }

            row.ColumnMatching = false;
            row.ReplicateAllLists = true;

            row.EventSettings = null;

            return row;
        }

        internal ReplicationMap Add(Guid LocalMapFamilyId, IEntity MapOwner, Guid InheritanceMapId)
        {
            var mapFamily = (ReplicationMapFamily)PublishServer.AllReplicationMapFamilies.GetMapFamilyByLocalId(LocalMapFamilyId);
            var inheritanceMap = PublishServer.AllReplicationMaps.getMapByID(LocalMapFamilyId, InheritanceMapId);

            return Add(mapFamily, MapOwner, inheritanceMap);
        }

        internal ReplicationMap Add(ReplicationMapFamily MapFamily, IEntity MapOwner, ReplicationMap InheritanceMap)
        {
            ReplicationMap map = null;
            // The classification comes from the inheritance map when there is one, and from the
            // family otherwise.
            var classificationId = (InheritanceMap != null) ? InheritanceMap.Classification.InternalId : MapFamily.Classification.InternalId;

            if (MapOwner is IRepositoryEntity)
            {
                map = Add(InheritanceMap, MapFamily.Id, classificationId, PublishServer);
            }
            else if (MapOwner is ISiteEntity)
            {
                map = Add(InheritanceMap, MapFamily.Id, classificationId, (ISiteEntity)MapOwner);
            }
            else if (MapOwner is IFolderEntity)
            {
                map = Add(InheritanceMap, MapFamily.Id, classificationId, (IFolderEntity)MapOwner);
            }
            else if (MapOwner is IListEntity)
            {
                map = Add(InheritanceMap, MapFamily.Id, classificationId, (IListEntity)MapOwner);
            }
            else
            {
                // Any owner that is not a repository, site, folder or list is cast to IWebEntity.
                // An owner of another kind throws InvalidCastException.
                map = Add(InheritanceMap, MapFamily.Id, classificationId, (IWebEntity)MapOwner);
            }

            map.MapOwner = MapOwner;
            map.Family = MapFamily;

            // Maps that do not inherit get the default events selected. System events and all
            // servers are selected in every case.
            if (!map.InheritParentSettings)
            {
                // The Enabled flag has just been set which overrides the previous value...
                // set all these selected events to true.
                map.SelectedEvents.SelectAllDefaultEvents();
            }

            // Even if the map inherits from above, set system events anyway, because if the user decides to turn off
            // inherit parent, none of the settings will be saved because no system events are checked
            map.SelectedSystemEvents.SelectAllDefaultEvents();
            map.Servers.SelectAllServers();

            return map;
        }

        private ReplicationMap Add(ReplicationMap InheritanceMap, Guid MapFamilyId, Guid ClassificationId, IFolderEntity FolderEntity)
        {
            // Set the inheritance to a new guid if this happens to be the root map
            var localFamilyId = Guid.NewGuid();
            var inheritanceMapId = Guid.Empty;

            if (InheritanceMap != null)
            {
                localFamilyId = InheritanceMap.LocalFamilyId;
                inheritanceMapId = InheritanceMap.ID;
            }

            var row = internalAdd(PublishServer.ID, localFamilyId, MapFamilyId, Guid.Empty, inheritanceMapId, FolderEntity, Guid.Empty, ClassificationId);
            row.Type = (int)ReplicationMap.ReplicationMapType.Folder;

            var map = ReplicationMap.Create(PublishServer, this, InheritanceMap, row, true);
            map.PublishServer = PublishServer;

            ListReplicationMap listMap = null;

            // When the folder inherits from a web, site or server map, the settings of a map
            // already configured on its parent list take precedence over the inherited ones.
            if (InheritanceMap is WebReplicationMap || InheritanceMap is SiteReplicationMap || InheritanceMap is VirtualServerReplicationMap)
            {
                // We need to find out if the map for this list has already been configured by looking at it on the server
                var folder = (ReplicatorFolderEntity)FolderEntity;
                // The cast to ReplicatorFolderEntity throws for any other folder implementation.
                listMap = (ListReplicationMap)PublishServer.Connection.FetchMapByEntityContainer(folder.ParentList, MapFamilyId, false);
            }

            if (listMap != null)
            {
                // The list map has already been configured, so fill the folder settings from the list map instead
                map.Enabled = listMap.Enabled;
                map.InheritParentSettings = listMap.InheritParentSettings;
                map.FullReplication = listMap.FullReplication;
            }
            else if (InheritanceMap != null)
            {
                // The list map hasn't been configured, so just fill the base settings from the inheritance map
                map.Enabled = InheritanceMap.FullReplication;
                map.RootReplicationMap = InheritanceMap.RootReplicationMap;
            }

            addObject(map);

            return map;
        }

        private ReplicationMap Add(ReplicationMap InheritanceMap, Guid MapFamilyId, Guid ClassificationId, IListEntity ListEntity)
        {
            // Set the inheritance to a new guid if this happens to be the root map
            var localFamilyId = Guid.NewGuid();
            var inheritanceMapId = Guid.Empty;

            if (InheritanceMap != null)
            {
                localFamilyId = InheritanceMap.LocalFamilyId;
                inheritanceMapId = InheritanceMap.ID;
            }

            var row = internalAdd(PublishServer.ID, localFamilyId, MapFamilyId, Guid.Empty, inheritanceMapId, ListEntity, Guid.Empty, ClassificationId);
            row.Type = (int)ReplicationMap.ReplicationMapType.List;

            var map = ReplicationMap.Create(PublishServer, this, InheritanceMap, row, true);

            var list = ((ReplicatorListEntity)ListEntity).GetSPList();

            // For list types that are not supported, the map is forced to disabled with no
            // inheritance and no full replication, whatever the parent says.
            if (ListEvent.IsSupportedListType(Replicator, list))
            {
                if (InheritanceMap != null)
                {
                    map.Enabled = InheritanceMap.FullReplication;
                    map.RootReplicationMap = InheritanceMap.RootReplicationMap;
                }
            }
            else
            {
            map.Enabled = false;
            map.InheritParentSettings = false;
            map.FullReplication = false;
            }

            map.PublishServer = PublishServer;
            addObject(map);

            return map;

        }

        private ReplicationMap Add(ReplicationMap InheritanceMap, Guid MapFamilyId, Guid ClassificationId, IWebEntity WebEntity)
        {
            // Set the inheritance to a new guid if this happens to be the root map
            var localFamilyId = Guid.NewGuid();
            var inheritanceMapId = Guid.Empty;

            if (InheritanceMap != null)
            {
                localFamilyId = InheritanceMap.LocalFamilyId;
                inheritanceMapId = InheritanceMap.ID;
            }

            var row = internalAdd(PublishServer.ID, localFamilyId, MapFamilyId, Guid.Empty, inheritanceMapId, WebEntity, Guid.Empty, ClassificationId);
            row.WebTemplate = -1;
            row.Type = (int)ReplicationMap.ReplicationMapType.WebSite;

            var map = (WebReplicationMap)ReplicationMap.Create(PublishServer, this, InheritanceMap, row, true);
            map.PublishServer = PublishServer;

            if (InheritanceMap != null)
            {
                map.Enabled = InheritanceMap.FullReplication;
                map.RootReplicationMap = InheritanceMap.RootReplicationMap;
            }

            addObject(map);

            return map;
        }

        private ReplicationMap Add(ReplicationMap InheritanceMap, Guid MapFamilyId, Guid ClassificationId, ISiteEntity SiteEntity)
        {
            // Set the inheritance to a new guid if this happens to be the root map
            var localFamilyId = Guid.NewGuid();
            var inheritanceMapId = Guid.Empty;

            if (InheritanceMap != null)
            {
                localFamilyId = InheritanceMap.LocalFamilyId;
                inheritanceMapId = InheritanceMap.ID;
            }

            var row = internalAdd(PublishServer.ID, localFamilyId, MapFamilyId, Guid.Empty, inheritanceMapId, SiteEntity, Guid.Empty, ClassificationId);
            row.Type = (int)ReplicationMap.ReplicationMapType.SiteCollection;

            var map = ReplicationMap.Create(PublishServer, this, InheritanceMap, row, true);
            map.PublishServer = PublishServer;

            if (InheritanceMap != null)
            {
                map.Enabled = InheritanceMap.FullReplication;
                map.RootReplicationMap = InheritanceMap.RootReplicationMap;
            }

            addObject(map);

            return map;
        }

        private ReplicationMap Add(ReplicationMap InheritanceMap, Guid MapFamilyId, Guid ClassificationId, PublishServer PublishServer)
        {
            // Set the inheritance to a new guid if this happens to be the root map
            var localFamilyId = Guid.NewGuid();
            var inheritanceMapId = Guid.Empty;

            if (InheritanceMap != null)
            {
                localFamilyId = InheritanceMap.LocalFamilyId;
                inheritanceMapId = InheritanceMap.ID;
            }

            var row = internalAdd(PublishServer.ID, localFamilyId, MapFamilyId, Guid.Empty, inheritanceMapId, PublishServer.Entity, Guid.Empty, ClassificationId);
            row.Type = (int)ReplicationMap.ReplicationMapType.WebApplication;

            var map = ReplicationMap.Create(PublishServer, this, InheritanceMap, row, true);
            map.PublishServer = PublishServer;

            if (InheritanceMap != null)
            {
                map.Enabled = InheritanceMap.FullReplication;
                map.RootReplicationMap = InheritanceMap.RootReplicationMap;
            }

            addObject(map);

            return map;
        }

        #endregion

        #region Misc Methods

        public PublishServer PublishServer
		{
			get{ return _publishServer;}
        }

        public void GenerateReplicationReports(Server Server, bool IncludeChildren, bool QueueMissingItems, bool RetrieveRemoteData, bool IncludeDeletes, string ListTitle, bool Verbose, bool ForceMatch, bool KeyMode, string QueueSetName, bool IgnoreConflicts)
        {
            foreach (ReplicationMap map in this)
            {
                var url = string.Empty;

                // Each map runs on its own, so a failure is logged against "name - url" and the
                // remaining maps still run.
                try
                {
                    url = map.Name + " - " + map.Url;
                    map.GenerateReplicationReport(Server, IncludeChildren, QueueMissingItems, RetrieveRemoteData, IncludeDeletes, ListTitle, Verbose, ForceMatch, KeyMode, QueueSetName, IgnoreConflicts);
                }
                catch (Exception e)
                {
                    ReplicatorException.LogException(e, "Replication Report Map Error", url, default(ReplicatorException.Level));
                }
            }
        }

        public void ImportReplicationReport(bool IncludeChildren, string ListTitle, string ImportList)
        {
            foreach (ReplicationMap map in this)
            {
                var url = string.Empty;

                try
                {
                    url = map.Name + " - " + map.Url;
                    map.ImportReplicationReport(IncludeChildren, ListTitle, ImportList);
                }
                catch (Exception e)
                {
                    // Import failures go only to the console, never to the replicator log.
                    Console.WriteLine(string.Format("{0} - '{1}'", e.Message, url));
                }
            }
        }

        public ArrayList FilterByMapAndWebName(string MapName, string WebName)
		{
			var arrayMaps = new ArrayList();

			// An empty or whitespace-only filter matches everything. A null filter throws
			// NullReferenceException.
			var bFilterMapName = MapName.Trim().Length > 0;
			var bFilterWebName = WebName.Trim().Length > 0;

			bool bMatchMapName;
			bool bMatchWebName;

			foreach (ReplicationMap map in this)
			{
				// This is a case-insensitive substring test. LastIndexOf returns -1 only when the
				// text does not occur at all.
				if (bFilterMapName && (map.Name.ToUpper().LastIndexOf(MapName.ToUpper()) == -1))
				{
					bMatchMapName = false;
				}
				else
				{
					bMatchMapName = true;
				}

				if (bFilterWebName && (map.Url.ToUpper().LastIndexOf(WebName.ToUpper()) == -1))
				{
					bMatchWebName = false;
				}
				else
				{
					bMatchWebName = true;
				}

				if (bMatchMapName && bMatchWebName)
				{
					arrayMaps.Add(map);
				}
			}

			return arrayMaps;
		}

		private Lorvevex.Replicator.BusinessEntities.ReplicationObjectsDS _dsReplicationObjects;

		#endregion

		#region Helper Methods

		/// <summary>
		/// This joins up to three non-null parts with ';'. Example: ("a", null, "c") gives "a;c".
		/// More than three parts throws ArgumentException, and no parts give an empty string.
		/// </summary>
		public static string BuildContainerId(params object[] args)
		{
			if (args.Length > 3)
			{
				throw new System.ArgumentException();
			}

			string s = string.Empty;
			
			foreach (object Part in args)
			{
				if (Part != null)
				{
					s = s + Part + ";";
				}
			}

			return s.TrimEnd(new char[] {';'});
		}
		#endregion

		#region Member Variables
		[NonSerialized]
		System.Collections.Generic.Dictionary<string,ReplicationMap> _mapDictionary = new System.Collections.Generic.Dictionary<string, ReplicationMap>();
		[NonSerialized]
		ReplicationMap.ReplicationMapType _mapCollectionType = ReplicationMap.ReplicationMapType.Invalid;
		PublishServer _publishServer; 
		IEntity _mapEntity;
		bool _includeMapFamilyIdInKey = true;
		protected System.Collections.Generic.List<ReplicationMap> collection{ get {return (CList)this.collectionContainer;}}
		protected System.Collections.Generic.Dictionary<string,ReplicationMap> mapDictionary{ get {return _mapDictionary;}}

		#endregion
	}
}
