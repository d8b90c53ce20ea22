/*
 * Keeps an in-memory set of replication map families, loaded from the replicator database, and
 * offers lookup, creation and saving over it. Rows come from a typed dataset filled by the
 * data-access class. loadArray turns rows into ReplicationMapFamily objects, and addObject files
 * each one in a primary dictionary keyed by RepositoryId plus two side indexes, one by site id and
 * one by local family id. Most lookups first call Refresh when the collection has not been
 * refreshed. Lookup by local id falls back to fetching and merging a single row instead of
 * reloading everything. New families start from a default row built in internalAdd, get their site
 * and web from their owner entity, and enter the same indexes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;

using Brabefen;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Interfaces.ReplicationMaps;
using Lorvevex.Common;
using Lorvevex.Replicator;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;
using IReplicationMapFamily = Brabefen.Replicator.Interfaces.IReplicationMapFamily;


namespace Lorvevex.Replicator.ReplicationMaps
{
	/// <summary>
	/// Enumeration goes through GetEnumerator, which hands out a snapshot array rather than the
	/// live dictionary.
	/// </summary>
	public class ReplicationMapFamiliesCollection : DatabaseCollection, IReplicationMapFamiliesCollection, IEnumerable
	{
		#region Class Variables
		/// <summary>
		/// Its ID filters the database queries and is stamped on new rows. It also supplies the
		/// default package format and classification for new families.
		/// </summary>
		private PublishServer _publishServer;
		/// <summary>
		/// Typed dataset holding the loaded rows; retrieveRowsFromDB and saveState replace it, and
		/// getSingleMapFamily merges into it.
		/// </summary>
		private ReplicationMapFamiliesDS _dsReplicationMapFamilies = new ReplicationMapFamiliesDS();

		//these should ONLY be used for convenience, backup if normal Dictionary retrieval fails
		//these are currently NOT guaranteed to contain up-to-date data.
		[System.NonSerialized]
		private Dictionary<System.Guid, List<ReplicationMapFamily>> _allSiteMapFamilies = new Dictionary<System.Guid, List<ReplicationMapFamily>>();
		/// <summary>
		/// Maps each LocalFamilyId to the first family added with that id; a later family with the
		/// same id does not replace it.
		/// </summary>
		[System.NonSerialized]
		private Dictionary<System.Guid, ReplicationMapFamily> _allMapFamiliesByLocalFamilyId = new Dictionary<System.Guid, ReplicationMapFamily>();
		#endregion

		#region Constructors
		/// <summary>
		/// Only the publish server is kept here; the rest goes to the base, and the parent object's
		/// type later picks the query in retrieveRowsFromDB.
		/// </summary>
		internal ReplicationMapFamiliesCollection(Replicator Replicator, PublishServer PublishServer, ReplicatorDatabase Database, BaseObject ParentObject)
			: base(Replicator, Database, ParentObject)
		{
			this._publishServer = PublishServer;
		}
		#endregion

		#region Dataset Copy Methods
		internal override System.Data.DataSet collectionDataSet
		{
			get { return this._dsReplicationMapFamilies; }
			// Because of the cast, only a ReplicationMapFamiliesDS can be assigned; any other
			// DataSet throws InvalidCastException.
			set { this._dsReplicationMapFamilies = (ReplicationMapFamiliesDS)value; }
		}

		protected override void retrieveRowsFromDB()
		{
			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicationMapFamiliesCollection::retrieveRowsFromDB", "Start");

			using (ReplicationMapFamiliesDAL tmpReplicationMapFamiliesDAL = new ReplicationMapFamiliesDAL(Replicator, this.ReplicatorDatabase))
			{
				// The parent's runtime type chooses the query. A publish server loads its
				// SharePoint families, and a replication group loads that group's families for
				// this server. Any other parent loads SharePoint families with Guid.Empty as the
				// server id.
				if (this._ParentObject is PublishServer)
					this._dsReplicationMapFamilies = tmpReplicationMapFamiliesDAL.GetAllReplicationMapFamilies(this.PublishServer.ID, MapFamilyType.SharePoint);
				else if (this._ParentObject is ReplicationGroup)
				{
					ReplicationGroup parentObject = (ReplicationGroup)this._ParentObject;
					this._dsReplicationMapFamilies = tmpReplicationMapFamiliesDAL.GetAllReplicationMapFamilies(this.PublishServer.ID, parentObject.Id); 
				}
				else
					this._dsReplicationMapFamilies = tmpReplicationMapFamiliesDAL.GetAllReplicationMapFamilies(System.Guid.Empty, MapFamilyType.SharePoint);
			}

			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicationMapFamiliesCollection::retrieveRowsFromDB", "End");
		}

		internal override void loadArray()
		{
			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicationMapFamiliesCollection::loadArray", "ExistingCount", this.collection.Count);

			// Each row becomes a new object. It is added only when its AnchorRepositoryId is not
			// already a key of the primary dictionary, which addObject keys by RepositoryId.
			foreach (ReplicationMapFamiliesDS.ReplicationMapFamiliesRow tmpReplicationMapFamiliesRow in _dsReplicationMapFamilies.ReplicationMapFamilies)
			{
				ReplicationMapFamily tmpReplicationMapFamily = new ReplicationMapFamily(this.PublishServer, this, tmpReplicationMapFamiliesRow, false);
				if (!this.collection.ContainsKey(tmpReplicationMapFamily.AnchorRepositoryId))
					this.addObject(tmpReplicationMapFamily);
			}
		}
        
        public override void Refresh()
        {
            // The primary dictionary and the site and local-id indexes are all cleared before
            // reloading.
            collection.Clear();
            collectionSite.Clear();
            collectionLocalIds.Clear();
            // Clearing the indexes first matters because addObject only appends to site lists and
            // only fills empty local-id slots, so entries from before the refresh would otherwise
            // remain.
            base.Refresh();
        }


        internal override void addObject(BaseObject Object)
        {
            ReplicationMapFamily tmpReplicationMapFamily = (ReplicationMapFamily)Object;
            // Indexer assignment replaces any family already stored under the same RepositoryId
            // instead of throwing as Dictionary.Add would.
            this.collection[tmpReplicationMapFamily.RepositoryId] = tmpReplicationMapFamily;

            //populate these dictionaries for quicker access later
            if (collectionSite.ContainsKey(tmpReplicationMapFamily.SiteId) == false && tmpReplicationMapFamily.SiteId != Guid.Empty)
                collectionSite[tmpReplicationMapFamily.SiteId] = new List<ReplicationMapFamily>();
            if (collectionLocalIds.ContainsKey(tmpReplicationMapFamily.LocalFamilyId) == false)
                collectionLocalIds[tmpReplicationMapFamily.LocalFamilyId] = tmpReplicationMapFamily;
            // Families with an empty SiteId, such as those owned by a repository entity in Add,
            // get no site-list entry.
            if (tmpReplicationMapFamily.SiteId != Guid.Empty)
                collectionSite[tmpReplicationMapFamily.SiteId].Add(tmpReplicationMapFamily);
        }

        internal override void deleteObject(object Object)
        {
            ReplicationMapFamily tmpReplicationMapFamily = (ReplicationMapFamily)Object;
            // Removal uses the same RepositoryId key as addObject; Dictionary.Remove ignores a
            // missing key.
            this.collection.Remove(tmpReplicationMapFamily.RepositoryId);

            //remove object from the secondary collections
            if (collectionSite.ContainsKey(tmpReplicationMapFamily.SiteId))
            {
                collectionSite[tmpReplicationMapFamily.SiteId].Remove(tmpReplicationMapFamily);
            }
            // The local-id entry is dropped only when it refers to this very instance, so deleting
            // another family that shares the id leaves the indexed one in place.
            if (collectionLocalIds.ContainsKey(tmpReplicationMapFamily.LocalFamilyId) && collectionLocalIds[tmpReplicationMapFamily.LocalFamilyId] == tmpReplicationMapFamily)
                collectionLocalIds.Remove(tmpReplicationMapFamily.LocalFamilyId);
        }

        public override System.Collections.IEnumerator GetEnumerator()
        {
            if (!this._refreshed)
                this.Refresh();
            // Copying the values into an array gives callers a snapshot, so adding or deleting
            // families inside a foreach over this collection does not break the enumerator.
            ReplicationMapFamily[] retArray = new ReplicationMapFamily[this.Count];
            this.collection.Values.CopyTo(retArray, 0);
            return retArray.GetEnumerator();
        } 
		#endregion

		#region IDataStore Members
        internal override DataRow createNewRow()
        {
            // The typed table's factory creates the row with the table's schema; the row is not
            // added to the table here.
            return this._dsReplicationMapFamilies.ReplicationMapFamilies.NewReplicationMapFamiliesRow();
        }

		internal override DataTable Table
		{
			get { return this._dsReplicationMapFamilies.ReplicationMapFamilies; }
		}
		#endregion

		#region Collection Abstract Members
		protected override System.Collections.ICollection createCollectionContainer()
		{
			// The string key is each family's RepositoryId, as assigned in addObject.
			return new Dictionary<string, ReplicationMapFamily>();
		}
		#endregion

		#region Properties
		protected Dictionary<string, ReplicationMapFamily> collection
		{
			get { return (Dictionary<string, ReplicationMapFamily>)this.collectionContainer; }
		}

		protected Dictionary<System.Guid, List<ReplicationMapFamily>> collectionSite
		{
			get { return this._allSiteMapFamilies; }
		}

		protected Dictionary<System.Guid, ReplicationMapFamily> collectionLocalIds
		{
			get { return this._allMapFamiliesByLocalFamilyId; }
		}

		public PublishServer PublishServer
		{
			get { return this._publishServer; }
		}
		#endregion

		#region General Stuff
		#region Saving Stuff
		internal override void saveState()
		{
			// Nothing is written when updates are not allowed or no dataset is loaded, but
			// base.saveState runs in every case.
			if (this.IsUpdateOK && this._dsReplicationMapFamilies != null)
			{
				using (ReplicationMapFamiliesDAL tmpReplicationMapFamiliesDAL = new ReplicationMapFamiliesDAL(Replicator, this.ReplicatorDatabase))
				{
					// The DAL's returned dataset replaces the current one, so later reads and
					// createNewRow work on the returned copy.
					this._dsReplicationMapFamilies = tmpReplicationMapFamiliesDAL.UpdateReplicationMapFamilies(this._dsReplicationMapFamilies);
				}
			}

			base.saveState();
		}
		#endregion

		#endregion

		/// <summary>
		/// Answers only from the local-id index after a refresh, without the database fallback that
		/// GetMapFamilyByLocalId uses; a missing key is caught and yields false.
		/// </summary>
		public bool Contains(System.Guid LocalFamilyId)
		{
			if (!this._refreshed)
				this.Refresh();

			bool containsKey = false;
			try
			{
				ReplicationMapFamily tmp = collectionLocalIds[LocalFamilyId];
				containsKey = true;                
			}
			catch (KeyNotFoundException) { }

			return containsKey;
		}

		private ReplicationMapFamily getSingleMapFamily(System.Guid LocalFamilyId)
		{
			//don't refresh the whole collection - just query for it's existence, if that fails throw an exception
			using (ReplicationMapFamiliesDAL tmpReplicationMapFamiliesDAL = new ReplicationMapFamiliesDAL(Replicator, this.ReplicatorDatabase))
			{
				ReplicationMapFamiliesDS mapFamilyData = tmpReplicationMapFamiliesDAL.GetSingleReplicationMapFamily(LocalFamilyId, MapFamilyType.SharePoint);
				if ((mapFamilyData.ReplicationMapFamilies.Rows.Count > 0))
				{
					// Merging with preserveChanges true keeps unsaved edits in already-loaded
					// rows; loadArray then builds objects for rows not yet present.
					this._dsReplicationMapFamilies.Merge(mapFamilyData, true);
					this.loadArray();
				}
			}
			// If the database had no such row, or loadArray skipped it, this indexer throws
			// KeyNotFoundException to the caller.
			return collectionLocalIds[LocalFamilyId];
		}

		public List<IReplicationMapFamily> GetMapFamilies(Guid ReplicationMapFamilyId)
		{
			// Scans every family comparing Id, so the list can hold several matches and is empty
			// when none match.
			List<IReplicationMapFamily> mapFamily = new List<IReplicationMapFamily>();
			if (!this._refreshed)
				this.Refresh();
			foreach (ReplicationMapFamily tmpReplicationMapFamily in this)
			{
				if (tmpReplicationMapFamily.Id == ReplicationMapFamilyId)
					mapFamily.Add(tmpReplicationMapFamily);
			}
			return mapFamily;
		}

		public IReplicationMapFamily GetMapFamilyByLocalId(Guid LocalFamilyId)
		{
			//This first block is just to trace out where we're at
			if (GeneralSettings.TraceInfo)
			    GeneralSettings.TraceExecution("ReplicationMapFamiliesCollection::GetMapFamilyByLocalId", "Start", LocalFamilyId);

			//this needs to be here to make sure that we're full refreshed before we start with other stuff
			if (!this._refreshed)
				this.Refresh();

			//check our hash
			IReplicationMapFamily tmpReplicationMapFamily = null;
			try 
			{ 
				// A miss is caught and leaves the result null, which sends control to the
				// single-row database fallback below.
				tmpReplicationMapFamily = collectionLocalIds[LocalFamilyId]; 
			}
			catch (KeyNotFoundException) {}


			//if that didn't hit, query for a single map family that is not already loaded, and
			//see if we can get it that way (in other words, don't refresh the collection)
			if (tmpReplicationMapFamily == null)
				tmpReplicationMapFamily = this.getSingleMapFamily(LocalFamilyId);

			//tracing end
			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicationMapFamiliesCollection::GetMapFamilyByLocalId", "End");

			// The fallback's KeyNotFoundException propagates, so a family absent from the database
			// ends in an exception rather than a null return.
			return tmpReplicationMapFamily;
		}

		public ReplicationMapFamily GetMapFamily(System.Guid FamilyId)
		{
			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicationMapFamiliesCollection::GetMapFamily", "Start", FamilyId);

			if (!this._refreshed)
				this.Refresh();

			// Linear search returning the first family whose Id matches; the end trace is written
			// only on a miss, just before the exception.
			foreach (ReplicationMapFamily tmpReplicationMapFamily in this)
			{
				if (tmpReplicationMapFamily.Id == FamilyId)
					return tmpReplicationMapFamily;
			}

			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicationMapFamiliesCollection::GetMapFamily", "End");
			throw new KeyNotFoundException();


		}

		public ReplicationMapFamily GetMapFamilyByContainerId(string ContainerId)
		{
			if (!this._refreshed)
				this.Refresh();

			// ContainerId must equal a RepositoryId key used by addObject; an unknown id throws
			// KeyNotFoundException from the dictionary.
			ReplicationMapFamily retVal = collection[ContainerId];
			return retVal;
		}

		public ReplicationMapFamily GetMapFamilyByRepositoryId(System.Guid MapFamilyId, string ContainerRepositoryId)
		{
			if (!this._refreshed)
				this.Refresh();

			// The key is the Guid's default hyphenated text, a colon, then the container id, so a
			// container id of "42" yields "<guid text>:42".
			string key = String.Format("{0}:{1}", MapFamilyId, ContainerRepositoryId);

			// Every loaded family is scanned, and the match against AnchorRepositoryId is an
			// ordinal, case-sensitive string comparison.
			foreach (ReplicationMapFamily tmpReplicationMapFamily in this.collection.Values)
			{
				if (tmpReplicationMapFamily.AnchorRepositoryId == key)
					return tmpReplicationMapFamily;
			}

			throw new KeyNotFoundException();
		}

		#region IEnumerable indexed properties
		/// <summary>
		/// Indexed property to get ReplicationMapFamilys from the collection by index position.
		/// </summary>
		public ReplicationMapFamily this[int Index]
		{
			get
			{
				int tmpCounter = 0;
				// Walks the snapshot enumerator counting positions, so each lookup costs up to
				// Count steps and follows the dictionary's value order. A negative Index passes
				// this check but never matches, so it also ends in IndexOutOfRangeException.
				if (Index < this.Count)
				{
					foreach (ReplicationMapFamily tmpReplicationMapFamily in this)
					{
						if (tmpCounter == Index)
							return tmpReplicationMapFamily;
						tmpCounter++;
					}
				}
				throw new IndexOutOfRangeException();
			}
		}

		/// <summary>
		/// Indexed property to get ReplicationMapFamilys from the collection by ReplicationMapFamily name.
		/// </summary>
		public ReplicationMapFamily this[string MapFamilyName]
		{
			get
			{
				foreach (ReplicationMapFamily tmpReplicationMapFamily in this)
				{
					// Both names are upper-cased, so "Sales" matches "SALES"; the enumerator
					// refreshes the collection first if needed.
					if (tmpReplicationMapFamily.Name.ToUpper().Equals(MapFamilyName.ToUpper()))
						return tmpReplicationMapFamily;
				}
				throw new KeyNotFoundException();
			}
		}
		#endregion



		#region Adding Methods
		public IReplicationMapFamily Add(IEntity MapFamilyOwner)
		{
			// Both the local id and the replication family id are new, and this publish server is
			// recorded as the creating server.
			return this.Add(System.Guid.NewGuid(), System.Guid.NewGuid(), this.PublishServer.ID, MapFamilyOwner, MapFamilyType.SharePoint);
		}

		public IReplicationMapFamily Add(Guid FamilyId, IEntity MapFamilyOwner)
		{
			// Only the local id is generated; the caller's FamilyId becomes the replication family
			// id.
			return this.Add(System.Guid.NewGuid(), FamilyId, this.PublishServer.ID, MapFamilyOwner, MapFamilyType.SharePoint);
		}

		public IReplicationMapFamily Add(System.Guid LocalFamilyId, System.Guid ReplicationMapFamilyId, System.Guid CreationVirtualServerId, IEntity MapFamilyOwner, MapFamilyType Type)
		{
			// internalAdd supplies a row filled with defaults. The branches below set SiteId and
			// WebId from the owner; an owner matching none of them keeps both at Guid.Empty. The
			// checks run in order, so an owner fitting several types takes the first matching
			// branch.
			ReplicationMapFamiliesDS.ReplicationMapFamiliesRow tmpReplicationMapFamilyRow = this.internalAdd(LocalFamilyId, ReplicationMapFamilyId, CreationVirtualServerId, Type);

			//set site
			if (MapFamilyOwner is IRepositoryEntity)
			{
				tmpReplicationMapFamilyRow.SiteId = System.Guid.Empty;
				tmpReplicationMapFamilyRow.WebId = System.Guid.Empty;
			}
			else if (MapFamilyOwner is ReplicatorSiteEntity)
			{
				tmpReplicationMapFamilyRow.SiteId = MapFamilyOwner.EntityId;
				tmpReplicationMapFamilyRow.WebId = System.Guid.Empty;
			}
			else if (MapFamilyOwner is IWebEntity)
			{
				tmpReplicationMapFamilyRow.WebId = MapFamilyOwner.EntityId;
				// Reaching the parent site requires the IWebEntity owner to be a
				// ReplicatorWebEntity; the cast throws InvalidCastException otherwise.
				tmpReplicationMapFamilyRow.SiteId = ((ReplicatorWebEntity)MapFamilyOwner).ParentSite.EntityId;
			}
            else if (MapFamilyOwner is ReplicatorListEntity)
            {
                var tmpList = (ReplicatorListEntity) MapFamilyOwner;
                tmpReplicationMapFamilyRow.WebId = tmpList.ParentWeb.EntityId;
                tmpReplicationMapFamilyRow.SiteId = tmpList.ParentWeb.ParentSite.EntityId;
            }
            else if (MapFamilyOwner is ReplicatorFolderEntity)
            {
                var tmpFolder = (ReplicatorFolderEntity)MapFamilyOwner;
                // A folder climbs list, web and then site, the same chain a list starts one level
                // higher.
                tmpReplicationMapFamilyRow.WebId = tmpFolder.ParentList.ParentWeb.EntityId;
                tmpReplicationMapFamilyRow.SiteId = tmpFolder.ParentList.ParentWeb.ParentSite.EntityId;
            }

			//set repository info
			tmpReplicationMapFamilyRow.AnchorRepositoryId = MapFamilyOwner.RepositoryId;

			//initialize and add to collection
			ReplicationMapFamily ReplicationMapFamily = new ReplicationMapFamily(this.PublishServer, this, tmpReplicationMapFamilyRow, true);
            // The server's default format replaces the Compressed value that internalAdd put in
            // the row.
            ReplicationMapFamily.PackageFileFormat = this.PublishServer.DefaultPackageFormat;

			// Without the unrestricted map-family license feature, the family is forced to an
			// interval schedule of 300 instead of internalAdd's default of 5.
			if (!Replicator.License.IsEnabledFeature(LicenseFeatureType.UnrestrictedMapFamilyReplicationInternal))
			{
				ReplicationMapFamily.ScheduleType = ReplicationScheduleType.Interval;
				ReplicationMapFamily.ReplicationSchedule = 300;
			}
            
            ReplicationMapFamily.MapFamilyOwner = MapFamilyOwner;
            // addObject files the new family under its RepositoryId and, when SiteId is set, in
            // that site's list.
            this.addObject(ReplicationMapFamily);
            
			return ReplicationMapFamily;
		}

		private ReplicationMapFamiliesDS.ReplicationMapFamiliesRow internalAdd(System.Guid LocalFamilyId, Guid ReplicationMapFamilyId, Guid CreationVirtualServerId, MapFamilyType Type)
		{
			ReplicationMapFamiliesDS.ReplicationMapFamiliesRow newRow = (ReplicationMapFamiliesDS.ReplicationMapFamiliesRow)this.createNewRow();

			// Guid.Empty counts as not supplied, so either id is then replaced with a new Guid.
			if (LocalFamilyId == System.Guid.Empty)
				LocalFamilyId = System.Guid.NewGuid();
			if (ReplicationMapFamilyId == System.Guid.Empty)
				ReplicationMapFamilyId = System.Guid.NewGuid();

			newRow.LocalFamilyId = LocalFamilyId;
			newRow.ReplicationMapFamilyId = ReplicationMapFamilyId;
			newRow.Type = (short)Type;
			// Without a publish server, both the server id and the classification id fall back to
			// Guid.Empty.
			if(this.PublishServer != null)
			{
				newRow.VirtualServerId = this.PublishServer.ID;
				newRow.ClassificationId = this.PublishServer.Classifications.DefaultClassification.InternalId;
			}
			else
			{
				newRow.VirtualServerId = System.Guid.Empty;
				newRow.ClassificationId = System.Guid.Empty;
			}
			newRow.CreationVirtualServerId = CreationVirtualServerId;
			newRow.Enabled = true;
			newRow.ParentEnabled = true;
			newRow.IsPaused = false;
			newRow.Hidden = false;
			newRow.MasterFamily = true;
			newRow.RunRulesOnCreationWAOnly = false;
			newRow.Name = string.Empty;
			newRow.ReplicationGroupId = System.Guid.Empty;
			newRow.ReplicationGroupName = string.Empty;
			newRow.ScheduleType = 1;
			newRow.ReplicationSchedule = 5;
			newRow.LastProcessTime = System.DateTime.UtcNow;
			newRow.ManualReplicationPending = false;
			newRow.ManualReplicationPendingDateSet = System.DateTime.UtcNow;
			newRow.ViewPermissions = 2;
			newRow.EditPermissions = 2;
			// Author is the Windows account running the process and Editor copies it; the identity
			// is disposed as soon as the name is read.
			using (WindowsIdentity tmpWindowsIdentity = WindowsIdentity.GetCurrent())
			{
				newRow.Author = tmpWindowsIdentity.Name;
			}
			newRow.Editor = newRow.Author;
			// Created and Modified share one timestamp, while LastProcessTime and the other UTC
			// stamps are read separately and can differ slightly.
			newRow.Created = System.DateTime.UtcNow;
			newRow.Modified = newRow.Created;
			newRow.LastEventRowAdded = System.DateTime.UtcNow;
			newRow.SiteId = System.Guid.Empty;
			newRow.WebId = System.Guid.Empty;
            newRow.PackageFileFormat = (int)Brabefen.Replicator.Interfaces.PackageFormat.Compressed;
			if (this.Replicator != null)
			{
				newRow.MaxEventCount = Replicator.Settings.GeneralSettings.MaxPackageEventCount;
			}
			else
			{
				// With no replicator to read settings from, MaxEventCount is set to Int16.MinValue
				// instead of the configured maximum.
				newRow.MaxEventCount = System.Int16.MinValue;
			}
			return newRow;
		}

		internal void testName(ReplicationMapFamily ReplicationMapFamily, string MapFamilyName, System.Guid VirtualServerID, System.Guid SiteID, System.Guid WebID)
		{
			bool tmpExists = false;
			try
			{
				// With families loaded, the name is checked in memory ignoring case, skipping the
				// family being renamed; passing null for it checks every family. With none loaded,
				// the database returns a name for the given server, site and web, and that
				// comparison is case-sensitive.
				if (this.collectionContainer.Count > 0)
				{
					foreach (ReplicationMapFamily tempRepMapFam in this.collection.Values)
					{
						if (ReplicationMapFamily == null || tempRepMapFam != ReplicationMapFamily)
						{
							if (tempRepMapFam.Name.ToUpper() == MapFamilyName.ToUpper())
							{
								tmpExists = true;
								break;
							}
						}
					}
				}
				else
				{
					string tmpMapFamilyName = string.Empty;
					using (ReplicationMapFamiliesDAL tmpReplicationMapFamilies = new ReplicationMapFamiliesDAL(Replicator, this.ReplicatorDatabase))
					{
						tmpMapFamilyName = tmpReplicationMapFamilies.TestReplicationMapFamilyName(VirtualServerID, SiteID, WebID);
					}
					tmpExists = (tmpMapFamilyName == MapFamilyName);
				}
			}
			catch
			{
				throw;
			}
			// A match raises ReplicatorException with the MAP_NAME_EXISTS resource text; otherwise
			// the method returns normally.
			if (tmpExists)
				throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("MAP_NAME_EXISTS"), ReplicatorException.Level.Error);
		}
		#endregion

		/// <summary>
		/// Builds a container Id string that is unique to the objects being passed.
		/// </summary>
		/// <param name="args">The objects used to create the container Id.</param>
		/// <returns>Unique ID from objects passed in.</returns>
		public static string BuildContainerId(params object[] args)
		{
			// Exactly two arguments are required even though params accepts any count.
			if (args.Length != 2)
			{
				throw new ArgumentException();
			}
			
			string containerId = String.Empty;
			foreach (object arg in args)
			{
				if (arg != null)
				{
					// Null arguments are skipped, and each value's text is followed by ';', so
					// ("a", 5) builds "a;5;" and returns "a;5", and (null, "b") returns "b".
					// TrimEnd strips every trailing ';', even ones inside the values, so ("a;",
					// null) returns "a".
					containerId += arg.ToString() + ";";
				}
			}
			// Chop off any extra ';'	
			return (containerId.TrimEnd(';'));
		}
	}
}
