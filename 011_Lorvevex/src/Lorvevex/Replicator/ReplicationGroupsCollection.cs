using System;
using System.Data;
using System.Collections;
using System.Text;
using System.Collections.Generic;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// ReplicationGroupCollection
	/// </summary>
	public class ReplicationGroupsCollection : DatabaseCollection
	{
		private ReplicationGroup _defaultReplicationGroup = null;
		/// <summary>
		/// An empty GUID marks a group that is not valid, so no real group may use the empty GUID
		/// as its ID.
		/// </summary>
		internal static Guid INVALID_REPLICATION_GROUP_ID = Guid.Empty;
		internal static string INVALID_REPLICATION_GROUP_NAME = ResourceText.GetString(ResourceText.IDs.INVALID_GROUP_NAME);

		private Lorvevex.Replicator.BusinessEntities.ReplicationGroupsDS _dsReplicationGroups = new Lorvevex.Replicator.BusinessEntities.ReplicationGroupsDS();

		/// <param name="Replicator">Replicator this table is a child of.</param>			
		/// <param name="Database">Database for this object.</param>			
		/// <param name="ParentObject">Object that this object is a child of</param>
		internal ReplicationGroupsCollection (Lorvevex.Replicator.Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject) : 
			base(Replicator, Database, ParentObject) 
		{
		}

		protected override System.Collections.ICollection createCollectionContainer()
		{
			this.collectionContainer = new Dictionary<Guid, ReplicationGroup>();
			return this.collectionContainer;
		}

		protected new Dictionary<Guid, ReplicationGroup> collection { get { return (Dictionary<Guid, ReplicationGroup>)collectionContainer; } }

		public bool Contains(Guid guid)
		{
			return collection.ContainsKey(guid);
		}
		/// <summary>
		/// Get the Default ReplicationGroup.
		/// </summary>
		public ReplicationGroup DefaultReplicationGroup
		{
			get
			{
				// The result is cached on first read and cleared only by SetDefaultGroup, so any other
				// change to the default flags does not show until a new collection is built.
				if (_defaultReplicationGroup == null)
				{
					//if the server only has one group then that group
					// is always considered as the default group
					if (Count == 1)
					{
						_defaultReplicationGroup = this[0];
					}
					else
					{
						// The loop does not stop at the first match, so if several groups carry
						// the flag the last one enumerated wins; with none, the result is null.
						foreach(ReplicationGroup group in this)
						{
							if (group.DefaultGroup)
							{
								_defaultReplicationGroup = group;
							}
						}
					}
				}
				return _defaultReplicationGroup;
			}

			set
			{
				SetDefaultGroup(value);
			}

		}

		public PublishServer PublishServer
		{
			// The parent is either the publish server or a server that belongs to it; any other
			// parent type makes the cast throw.
			get { if (this._ParentObject is PublishServer)
				{
					return (PublishServer) this._ParentObject;
				} else
				{
					Server piServer = (Server) this._ParentObject;
					return piServer.PublishServer;
				}
			}
		}

		internal override void saveState()
		{			
			// Group rows are written only while updates are allowed, but the base state is saved
			// either way.
			if (IsUpdateOK)
			{
				Lorvevex.Replicator.Data.ReplicationGroupsDAL GroupDAL;
				// Go save off any replication groups that were added or changed
				if (this._dsReplicationGroups != null)
				{
					GroupDAL = new Lorvevex.Replicator.Data.ReplicationGroupsDAL(this.Replicator, this.ReplicatorDatabase);
					using (GroupDAL)
					{
						_dsReplicationGroups = GroupDAL.UpdateReplicationGroups(_dsReplicationGroups);
					}
				}
			}
			base.saveState();			
		}

		/// <summary>
		/// Adds an object to the current collection.  This method will be called when initially populating a collection.
		/// </summary>
		/// <param name="Object">Objec to add to the collection.</param>
		internal override void addObject(BaseObject Object)
		{		
			ReplicationGroup newGroup = (ReplicationGroup) Object;
			// Dictionary.Add throws on a duplicate ID, so the same group cannot be loaded or added
			// twice.
			this.collection.Add(newGroup.Id, newGroup);
		}
		
		/// <summary>
		/// Deletes an object from the current collection.
		/// </summary>
		/// <param name="Obj">Object to delete from the collection.</param>
		internal override void deleteObject(object Obj)
		{
			ReplicationGroup GroupToDelete = (ReplicationGroup) Obj;
			this.collection.Remove(GroupToDelete.Id);
            Brabefen.Diagnostics.ReplicatorTelemetry.Configuration_ReplicationGroupRemoved();
		}

		/// <summary>
		/// Deletes every group and empties the collection
		/// </summary>		
		public override void Clear()  
		{
			// Clear must see every group, so rows are loaded first if they have not been.
			if (!_refreshed) Refresh();
			if (this.collectionContainer.Count > 0)
			{
				// Per-object updates are held off while each group is deleted, and then a single
				// update saves the whole change.
				_bDisableUpdates = true;
				foreach(BaseObject Obj in this)
				{
					Obj.Delete();
					Obj.Dispose();
				}
				// The container is emptied only after the loop, because removing entries from a
				// dictionary while enumerating it would throw.
				this.internalClear();
				_bDisableUpdates = false;
				this.update(true, true, true);
			}

		}

		/// <summary>
		/// Refresh the collection then returns the enumerator
		/// </summary>
		public override IEnumerator GetEnumerator()
		{   
			if (!_refreshed) this.Refresh();
			return this.collection.Values.GetEnumerator();
		}

		protected override void retrieveRowsFromDB()
		{
			Lorvevex.Replicator.Data.ReplicationGroupsDAL groupAdapter = new Lorvevex.Replicator.Data.ReplicationGroupsDAL(this.Replicator, this.ReplicatorDatabase);
			using (groupAdapter)
			{
				// A publish server parent loads all of its groups; a server parent loads only the
				// groups that server belongs to.
				if (_ParentObject is PublishServer)
				{
					this._dsReplicationGroups = groupAdapter.GetAllReplicationGroups(this.PublishServer.ID);
				}
				else
				{
					Server Parent = (Server) _ParentObject;
					this._dsReplicationGroups = groupAdapter.GetAllReplicationGroupsForAServer(this.PublishServer.ID, Parent.ServerID);
				}
			}
		}

		/// <summary>
		/// Deserializes a custom collection with the raw DB result
		/// </summary>
		internal override void loadArray()
		{
			base.loadArray();

			foreach(Lorvevex.Replicator.BusinessEntities.ReplicationGroupsDS.ReplicationGroupsRow Row in this._dsReplicationGroups.ReplicationGroups.Rows)
			{
				ReplicationGroup Group = new ReplicationGroup(this, Row, false);
				addObject(Group);				
			}
		}

		public override string ToString()
		{
			StringBuilder result = new StringBuilder();

			foreach (ReplicationGroup Group in this)
			{
				result.AppendLine(Group.Name);
			}
			return result.ToString();
		}

		/// <summary>
		/// Returns a new configuration row for this subscription from the cached database table.  Either a new row to be inserted or an existing row to be updated.
		/// </summary>
		internal override DataRow createNewRow()
		{
			return this._dsReplicationGroups.ReplicationGroups.NewReplicationGroupsRow();
		}

		internal override DataTable Table
		{
			get
			{
				return this._dsReplicationGroups.ReplicationGroups;
			}
		}

		/// <summary>
		/// Returns a replication group from the list based on id
		/// </summary>
		public ReplicationGroup this[Guid ReplicationGroupId]
		{
			get 
			{ 
				return this.collection[ReplicationGroupId];
			}
		}

		/// <summary>
		/// Returns a replication group from the list based on name.
		/// Note: This should not be used as a key when same server
		/// has two groups with the same name.
		/// </summary>
		public ReplicationGroup this[string Name]
		{
			get 
			{ 
				foreach (ReplicationGroup Group in this)
				{
					// The match ignores case, and the first match wins when two groups share a
					// name.
					if (Group.Name.ToUpper() == Name.ToUpper())
						return Group;
				}
				throw new KeyNotFoundException(Name);
			}
		}

		/// <summary>
		/// Returns a replication group by index
		/// </summary>
		public ReplicationGroup this[int Index]
		{
			get 
			{ 
				int CurrentIndex = 0;
				// A negative index also falls through to the exception, because the loop never
				// reaches it.
				if (Index < Count)
				{

					foreach (ReplicationGroup Group in this)
					{
						if (CurrentIndex == Index)
							return Group;

						CurrentIndex++;
					}
				}
				throw new IndexOutOfRangeException();
			}
		}
	

		/// <summary>
		/// Adds a replication group to this collection
		/// </summary>
		public ReplicationGroup Add()
		{
			return Add(Guid.NewGuid());
		}

		/// <summary>
		/// Adds a replication group to a collection with specified group Id
		/// </summary>
		internal ReplicationGroup Add(Guid GroupId)
		{
			//Add a new group
			Lorvevex.Replicator.BusinessEntities.ReplicationGroupsDS.ReplicationGroupsRow R = (Lorvevex.Replicator.BusinessEntities.ReplicationGroupsDS.ReplicationGroupsRow) this.createNewRow();			
			// A new group starts with an empty name, not default, no modes and a template server
			// ID of -1, and the caller fills in the rest.
			R.VirtualServerId = PublishServer.ID;
			R.ReplicationGroupId = GroupId;
			R.Name = string.Empty;
			R.DefaultGroup = false;
			R.AllowCustomBinding = false;
			R.AutoAddToNewConnections = false;
			R.Mode = 0;
			R.TemplateServerId = -1;
			R.AutoEnableTwoWay = false; 
			
			ReplicationGroup NewObject = new ReplicationGroup(this, R, true);
			addObject(NewObject);
			return NewObject;
		}

		/// <summary>
		/// Clears the default flag on every group
		/// </summary>
		public void SetDefaultGroup()
		{
			SetDefaultGroup(null);
		}

		/// <summary>
		/// Sets the specified group the default server group.  This will take any other group that was set as default and
		/// remove it.
		/// </summary>
		/// <param name="ReplicationGroup"></param>
		public void SetDefaultGroup(ReplicationGroup ReplicationGroup)
		{
			Refresh();
			// Every group is written, not only the one that changes, so exactly one group, or none
			// for null, ends up flagged.
			foreach(ReplicationGroup Group in this.collection.Values)
			{
				if (ReplicationGroup != null)
				{
					if (Group.Id == ReplicationGroup.Id)
					{
						Group.DefaultGroup = true;
						Group.Update();
					}
					else
					{
						Group.DefaultGroup = false;
						Group.Update();
					}
				}
				else
				{
					Group.DefaultGroup = false;
					Group.Update();
				}
			}
			// The base update follows the per-group updates so the changed flags are saved
			// together.
			update(false, false, false);
			_defaultReplicationGroup = null;

		}

		internal void createDefaultReplicationGroups()
		{
			ReplicationGroup DefaultGroup = null;
			try
			{
				// The default group is found by its localized name, so another display language
				// can lead to a second default group being created.
				DefaultGroup = this[ResourceText.GetString(ResourceText.IDs.DEFAULT_REPLICATION_GROUP_NAME)];
			} catch(KeyNotFoundException) {}

			if (DefaultGroup == null) 
			{
				DefaultGroup = this.Add(Guid.NewGuid());
				DefaultGroup.Name = ResourceText.GetString(ResourceText.IDs.DEFAULT_REPLICATION_GROUP_NAME);
				DefaultGroup.DefaultGroup = true;
				DefaultGroup.AllowCustomBinding = false;
				DefaultGroup.AutoAddNewConnections = true;
				
				//Set the initial default mode for configurations with envelope encryption enabled license.
				if (Replicator.License.IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.EncryptionOption))  
				{
					DefaultGroup.Mode = ReplicationGroup.ReplicationMode.Direct;
				}
				
				DefaultGroup.Update();
			}
		}
	}
}
