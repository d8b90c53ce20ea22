using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;

using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// Summary description for ReplicationGroupMembersCollection.
	/// </summary>
	public class ReplicationGroupMembersCollection : DatabaseCollection
	{
		private Lorvevex.Replicator.BusinessEntities.ReplicationGroupMembershipDS _dsGroupMembers;
		private PublishServer _publishServer;
		/// <summary>
		/// Re-types the base container as a dictionary keyed by server ID, so a server can appear
		/// at most once in the group and a later add for the same server replaces the earlier
		/// member.
		/// </summary>
		protected new Dictionary<int, ReplicationGroupMember> collection { get { return (Dictionary<int, ReplicationGroupMember>)collectionContainer; } }		
		private Guid _replicationGroupId = Guid.Empty;

		internal ReplicationGroupMembersCollection (Lorvevex.Replicator.Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, Guid ReplicationGroupId)
			:base(Replicator, Database, ParentObject)
		{
			_replicationGroupId = ReplicationGroupId;
		}

		protected override void retrieveRowsFromDB()
		{
			ReplicationGroup Parent = (ReplicationGroup) _ParentObject;

            Lorvevex.Replicator.Data.ReplicationGroupsDAL GroupDAL = new Lorvevex.Replicator.Data.ReplicationGroupsDAL(Replicator, ReplicatorDatabase); 
			using (GroupDAL)
			{
				_dsGroupMembers = GroupDAL.GetReplicationGroupMembership(PublishServer.ID, _replicationGroupId);
			}
		}

		internal override void loadArray()
		{
			base.loadArray();

			// Rows whose server is not among the publish server's servers are skipped, so the
			// collection can hold fewer members than the membership table has rows.
			foreach(Lorvevex.Replicator.BusinessEntities.ReplicationGroupMembershipDS.ReplicationGroupMembershipRow Row in _dsGroupMembers.ReplicationGroupMembership.Rows)
			{
				if (PublishServer.Servers.Contains(Row.ServerId))
				{
					ReplicationGroupMember Obj = new ReplicationGroupMember(this, Row, false); 	
					this.addObject(Obj);
				}
			}

		}

		public PublishServer PublishServer
		{
			get { 
				if (_publishServer == null)
				{
					_publishServer = ((ReplicationGroup)_ParentObject).PublishServer;
				}
				return _publishServer; 
			}
		}

		/// <summary>
		/// Returns a new configuration row for this subscription from the cached database table.  Either a new row to be inserted or an existing row to be updated.
		/// </summary>
		internal override DataRow createNewRow()
		{
			// Add can run before the rows were ever read, so the data set is created on demand
			// here rather than assumed to exist.
			if (_dsGroupMembers == null)
			{
				_dsGroupMembers = new Lorvevex.Replicator.BusinessEntities.ReplicationGroupMembershipDS();
			}
			return _dsGroupMembers.ReplicationGroupMembership.NewReplicationGroupMembershipRow();
		}

		internal override DataTable Table
		{
			get
			{
				return this._dsGroupMembers.ReplicationGroupMembership;
			}
		}

		protected override ICollection createCollectionContainer()
		{
			return new Dictionary<int, ReplicationGroupMember>();
		}
		internal override void saveState()
		{								
			Lorvevex.Replicator.Data.ReplicationGroupsDAL GroupDAL;
			// Go save off any group memberships that were added or changed
			if (_dsGroupMembers != null)
			{
				GroupDAL = new Lorvevex.Replicator.Data.ReplicationGroupsDAL(Replicator, ReplicatorDatabase);
				using (GroupDAL)
				{
					// The data set returned by the update replaces the cached one, so later rows
					// are created in the returned set.
					_dsGroupMembers = GroupDAL.UpdateReplicationGroupMembership(_dsGroupMembers);
				}
			}						
			base.saveState();			
		}

		/// <summary>
		/// Adds an object to the current collection.  This method will be called when initially populating a collection.
		/// </summary>
		/// <param name="Obj">Object to add to the collection.</param>
		internal override void addObject(BaseObject Obj)
		{		
			ReplicationGroupMember NewSub = (ReplicationGroupMember) Obj;
			this.collection[NewSub.ServerId] = NewSub;
		}

		/// <summary>
		/// Deletes an object from the current collection.
		/// </summary>
		/// <param name="Obj">Object to delete from the collection.</param>
		internal override void deleteObject(object Obj)
		{
			ReplicationGroupMember SubToDelete = (ReplicationGroupMember) Obj;
			collection.Remove(SubToDelete.ServerId);
			IsDirty = true;
		}
		/// <summary>
		/// Refresh the collection and return the enumerator
		/// </summary>
		public override IEnumerator GetEnumerator()
		{   
			// Every enumeration refreshes first, unlike the groups collection, which refreshes
			// only once.
			Refresh();
			return collection.Values.GetEnumerator();
		}


		/// <summary>
		/// Adds a server to the group
		/// </summary>
		/// <param name="Server">Server to add</param>
		public ReplicationGroupMember Add(Server Server)
		{
			return Add(Server.ServerID);
		}

		/// <summary>
		/// Adds a server to the group
		/// </summary>
		/// <param name="ServerId">ID of the server to add</param>
		public ReplicationGroupMember Add(int ServerId)
		{
			Server ServerToAdd = null; 
			
			// An unknown server ID is not an error here: the mode check is skipped and the
			// membership row is still created with that ID.
			try {
				ServerToAdd = this.PublishServer.Servers[ServerId];
			} catch (KeyNotFoundException) { }

			if (ServerToAdd != null)
			{
				// The server must support every mode bit the group uses; a partial overlap is
				// rejected.
				if ((ServerToAdd.SupportedReplicationModes & ReplicationGroup.Mode) != ReplicationGroup.Mode)
				{					
					throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString(ResourceText.IDs.GRP_CFG_SERVER_REPLICATION_MODE_UNSUPPORTED, ServerToAdd.Name, ReplicationGroup.Mode.ToString()));
				}
			}
			
			Lorvevex.Replicator.BusinessEntities.ReplicationGroupMembershipDS.ReplicationGroupMembershipRow R = (Lorvevex.Replicator.BusinessEntities.ReplicationGroupMembershipDS.ReplicationGroupMembershipRow) this.createNewRow();
			R.VirtualServerId = PublishServer.ID;
			R.ReplicationGroupId = ((ReplicationGroup)_ParentObject).Id;
			R.ServerId = ServerId;

			ReplicationGroupMember NewObject = new ReplicationGroupMember(this, R, true);
			addObject(NewObject);
			IsDirty = true;
			return NewObject;
		}
		

		/// <summary>
		/// Get a replication group member by the its server ID
		/// </summary>
		public ReplicationGroupMember this[int ServerId]
		{
			get
			{
				return collection[ServerId];
			}
		}

		/// <summary>
		/// Get a replication group member by its Index
		/// </summary>
		public ReplicationGroupMember GetMemberByIndex(int Index)
		{
			// loop through...
			int SlotToFind = 0;
			foreach (ReplicationGroupMember Member in collection.Values)
			{
				if (Index == SlotToFind)
				{
					return Member;
				}
				SlotToFind++;
			}
			return null;
		}
		
		/// <summary>
		/// Tests whether a server is a member of the group
		/// </summary>
		/// <param name="Server">Server to test for inclusion</param>
		public bool Contains(Server Server)
		{
			bool Found = false;
			// Any failure of the lookup, including a missing key, counts as not found.
			try
			{
				ReplicationGroupMember R = this[Server.ServerID];
				Found = true;
			}
			catch{}
			return Found;
		}

		/// <summary>
		/// The replication group that this collection is within.
		/// </summary>
		public ReplicationGroup ReplicationGroup
		{
			get { return (ReplicationGroup) _ParentObject; }
		}
		
	}
}
