/*
 * Tracks which replicator events are attached to a replication map, as a list of
 * ReplicationMapEvent objects each backed by a row of a ReplicationObjectEventsDS dataset. The
 * collection loads rows for the map's publish server, map ID and event pool type, wraps each row,
 * and writes the dataset back through ReplicationObjectsDAL on save. Each event's own save fills
 * in a missing map or server ID. Add, Remove, Copy, Clear and the Select methods throw when the
 * collection is read-only. Serializing keeps only the in-memory list, so a deserialized collection
 * has no dataset or event pool.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Collections;
using Brabefen.Replicator;
using Brabefen.Events;
using Brabefen.Events.Interfaces;
using Brabefen.Events.Interfaces.ReplicationMaps;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator.ReplicationMaps
{
	/// <summary>
	/// One event attached to a map. When built from a row it copies the row's group ID, event
	/// number and type into fields. With the parameterless constructor it starts with an empty
	/// group ID and event ID -1 until the setters are called.
	/// </summary>
	[Serializable]
	public class ReplicationMapEvent : DatabaseBaseObject, IReplicationMapEvent
	{
		private ReplicatorEvent.ReplicatorEventType _eventType;
		private Guid _eventGroupID = Guid.Empty;
		private int _eventID = -1;

		internal ReplicationMapEvent()
		{}

		internal ReplicationMapEvent(ReplicationMapEventCollection ParentCollection, ReplicationObjectEventsDS.ReplicationObjectEventsRow row, bool bNewDSRow) : base(ParentCollection, row, bNewDSRow)
		{
			_eventGroupID = this.Row.EventGroupID;
			_eventID = this.Row.Event;
			_eventType = (ReplicatorEvent.ReplicatorEventType)this.Row.EventType;
		}

		internal ReplicationObjectEventsDS.ReplicationObjectEventsRow Row
		{
			get
			{
				return (ReplicationObjectEventsDS.ReplicationObjectEventsRow)row;
			}
		}
		#region Public Properties
		public ReplicationMap ReplicationMap
		{
			get
			{
				// The owning map is the parent object of the collection this event belongs to.
				return (ReplicationMap)parentCollection._ParentObject;
			}
		}

		public Guid EventGroupID
		{
			get
			{
				return _eventGroupID;
			}
			internal set
			{
				_eventGroupID = value;
			}
		}

		public int EventID
		{
			get
			{
				return _eventID;
			}
			internal set
			{
				_eventID = value;
			}
		}
		
		public ReplicatorEvent.ReplicatorEventType EventType
		{
			get
			{
				return _eventType;
			}
			internal set
			{
				_eventType = value;
			}
		}
		#endregion
		#region Internal Methods
		/// <summary>
		/// Add leaves VirtualServerID as Guid.Empty, so the publish server's ID is supplied here.
		/// The map ID gets the same fallback. Both are set before base.saveState runs.
		/// </summary>
		internal override void saveState(bool UpdateChildren)
		{
			if(this.Row.ReplicationObjectID == Guid.Empty)
				this.Row.ReplicationObjectID = ReplicationMap.ID;
			if(this.Row.VirtualServerID == Guid.Empty)
				this.Row.VirtualServerID = ReplicationMap.PublishServer.ID;
			
			base.saveState (UpdateChildren);
		}
		#endregion
	}

	[Serializable]
	public class ReplicationMapEventCollection : DatabaseCollection, ISerializable
	{
		/// <summary>
		/// Events that can be attached. SelectAllEvents, SelectAllDefaultEvents and the first Copy
		/// overload read from it.
		/// </summary>
		[NonSerialized]protected ReplicatorEventsCollection _eventPool;
		/// <summary>
		/// Filters the database query and is stamped on every new row and detached event.
		/// </summary>
		protected ReplicatorEvent.ReplicatorEventType _eventPoolType = ReplicatorEvent.ReplicatorEventType.SharePoint;
		protected bool _readOnly;

		[NonSerialized]internal ReplicationObjectEventsDS _dsReplicationObjectEvents;

		#region Internal Methods
		internal ReplicationMapEventCollection()
		{}
		internal ReplicationMapEventCollection(ReplicatorEvent.ReplicatorEventType EventPoolType, ReplicatorEventsCollection EventPool, Replicator Replicator, Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase Database, BaseObject ParentObject) : base(Replicator, Database, ParentObject)
		{
			_eventPoolType = EventPoolType;
			_eventPool = EventPool;
			
			_dsReplicationObjectEvents = new ReplicationObjectEventsDS();
		}

		/// <summary>
		/// Only the list is restored, so _dsReplicationObjectEvents and _eventPool stay null. Later
		/// Add calls therefore build detached events with no row.
		/// </summary>
		protected ReplicationMapEventCollection(SerializationInfo si, StreamingContext context)
		{
			this.collectionContainer = (ArrayList)si.GetValue("EventCollection",typeof(ArrayList));
			// Held in memory only: there is no database to refresh it from.
			markRefreshed();
		}
		#endregion	
		#region ISerializable Members
		[SecurityPermissionAttribute(SecurityAction.Demand,SerializationFormatter=true)]
		public virtual void GetObjectData(SerializationInfo si, StreamingContext context)
		{
			si.AddValue("EventCollection",this.collectionContainer);
		}
		#endregion
		#region Public Properties
		public bool ReadOnly
		{
			get
			{
				return _readOnly;
			}
			internal set
			{
				_readOnly = value;
			}
		}
		#endregion
		#region Protected Methods
		protected override ICollection createCollectionContainer()
		{
			return new ArrayList();
		}

		/// <summary>
		/// Replaces the whole dataset with the rows matching this map's publish server, map ID and
		/// pool type.
		/// </summary>
		protected override void retrieveRowsFromDB()
		{
			ReplicationObjectsDAL data = new ReplicationObjectsDAL(this.Replicator, this.ReplicatorDatabase);
			using(data)
			{
				_dsReplicationObjectEvents = data.GetReplicationMapEvents(this.ReplicationMap.PublishServer.ID,this.ReplicationMap.ID,_eventPoolType);
			}
		}
		#endregion

		#region Internal Methods
		/// <summary>
		/// Rows come from the dataset just retrieved, so each is wrapped with bNewDSRow false.
		/// </summary>
		internal override void loadArray()
		{
			base.loadArray();

			foreach(ReplicationObjectEventsDS.ReplicationObjectEventsRow row in _dsReplicationObjectEvents.ReplicationObjectEvents)
			{
				ReplicationMapEvent mapEvent = new ReplicationMapEvent(this, row, false);
				this.addObject(mapEvent);
			}
		}
		/// <summary>
		/// Appends with no duplicate check. Add avoids duplicates by looking the event up first.
		/// </summary>
		internal override void addObject(BaseObject Object)
		{
			((IList)this.collectionContainer).Add(Object);
		}
		/// <summary>
		/// Skipped when there is no dataset, as after deserialization, or when IsUpdateOK is false.
		/// The collection then keeps the dataset the update returns.
		/// </summary>
		internal override void saveState()
		{
			if(this.IsUpdateOK && _dsReplicationObjectEvents != null)
			{
				ReplicationObjectsDAL data = new ReplicationObjectsDAL(this.Replicator, this.ReplicatorDatabase);
				using(data)
				{
					_dsReplicationObjectEvents = data.UpdateReplicationObjectEvents(_dsReplicationObjectEvents);
				}
			}
			
			base.saveState ();
		}

		#endregion
		#region Command Methods

		/// <summary>
		/// A failed lookup is swallowed, so removing an absent event does nothing except mark the
		/// collection dirty. The lookup can also match an entry whose group ID is empty.
		/// </summary>
		public virtual void Remove(Guid EventGroupID, int EventID)
		{
			if(_readOnly)
				throw new ReplicatorException("Collection is read-only.");			
			
			IReplicationMapEvent mapEvent = null;
			try
			{
				mapEvent = GetEventByID(EventGroupID, EventID);
			}
			catch{}
			if(mapEvent != null)
			{
				((ReplicationMapEvent)mapEvent).deleteInternal();
                base.Remove(mapEvent);
			}
			
			this.IsDirty = true;
		}

		public IReplicationMapEvent Add(IReplicatorEvent RepEvent)
		{
			return this.Add(RepEvent.EventGroupID, RepEvent.EventID);
		}

		public IReplicationMapEvent Add(IReplicationMapEvent MapEvent)
		{
			return this.Add (MapEvent.EventGroupID, MapEvent.EventID);
		}

		/// <summary>
		/// If the lookup finds a match, that entry is returned and nothing is added. For example,
		/// when (Guid.Empty, 5) is held, Add(G, 5) returns it.
		/// </summary>
		public virtual IReplicationMapEvent Add(Guid EventGroupID, int EventID)
		{
			if(_readOnly)
				throw new ReplicatorException("Collection is read-only.");
			
			ReplicationMapEvent mapEvent = null;
			try
			{
				mapEvent = (ReplicationMapEvent) GetEventByID(EventGroupID, EventID);
			}
			catch{}
			if(mapEvent == null)
			{
				if(_dsReplicationObjectEvents != null)
				{
					ReplicationObjectEventsDS.ReplicationObjectEventsRow row = this._dsReplicationObjectEvents.ReplicationObjectEvents.NewReplicationObjectEventsRow();

					// Left empty here and filled with the publish server's ID in
					// ReplicationMapEvent.saveState.
					row.VirtualServerID = Guid.Empty;
				    row.LocalFamilyId = ReplicationMap.LocalFamilyId;
					row.ReplicationObjectID = ReplicationMap.ID;
					row.EventGroupID = EventGroupID;
					row.Event = EventID;
					row.EventType = (short)this._eventPoolType;

					mapEvent = new ReplicationMapEvent(this, row, true);
				}
				else
				{
					// No dataset, as after deserialization, so the event is held in memory only.
					mapEvent = new ReplicationMapEvent();
					mapEvent.EventGroupID = EventGroupID;
					mapEvent.EventID = EventID;
					mapEvent.EventType = this._eventPoolType;
				}
				
				addObject(mapEvent);
			}
			
			// Set even when the event was already present.
			this.IsDirty = true;
			return mapEvent;
		}

        internal override DataRow createNewRow()
        {
            return _dsReplicationObjectEvents.ReplicationObjectEvents.NewReplicationObjectEventsRow();
        }

        internal override DataTable Table
        {
            get { return _dsReplicationObjectEvents.ReplicationObjectEvents; }
        }

		/// <summary>
		/// Matches on event number alone, regardless of group, and returns the first hit.
		/// </summary>
		public IReplicationMapEvent GetEventByID(int EventID)
		{
			foreach(IReplicationMapEvent mapEvent in this)
			{
				if(mapEvent.EventID == EventID)
				{
					return mapEvent;
				}
			}
			throw new ReplicatorException(ResourceText.GetString("NOT_MEMBER_OF_REP_MAP", new object[]{EventID}));
		}

        /// <summary>
        /// Returns the first entry in list order that has the same event number and either the same
        /// group or an empty group. It throws when neither holds.
        /// </summary>
        public IReplicationMapEvent GetEventByID(Guid EventGroupID, int EventID)
		{
			foreach(IReplicationMapEvent mapEvent in this)
			{
                if ((mapEvent.EventID == EventID && mapEvent.EventGroupID == EventGroupID) || (mapEvent.EventID == EventID && mapEvent.EventGroupID == Guid.Empty))
				{
					return mapEvent;
				}
			}

			throw new ReplicatorException(ResourceText.GetString("NOT_MEMBER_OF_REP_MAP", new object[]{EventID}));
		}

		public bool Contains(int EventID)
		{
			foreach(IReplicationMapEvent mapEvent in this)
			{
				if(mapEvent.EventID == EventID)
				{
					return true;
				}
			}

			return false;
		}

        /// <summary>
        /// Exact pair only. So Contains(G, 5) is false while GetEventByID(G, 5) can still return a
        /// (Guid.Empty, 5) entry.
        /// </summary>
        public bool Contains(Guid EventGroupID, int EventID)
        {
            foreach (IReplicationMapEvent mapEvent in this)
            {
                if ((mapEvent.EventGroupID == EventGroupID) && (mapEvent.EventID == EventID))
                {
                    return true;
                }
            }

            return false;
        }

		public ReplicationMap ReplicationMap
		{
			get
			{
				return (ReplicationMap)_ParentObject;
			}
		}
		
		/// <summary>
		/// Unlicensed events are skipped, and a failure on one event does not stop the loop. Events
		/// already present are not duplicated because Add looks them up first.
		/// </summary>
		public virtual void SelectAllEvents()
		{
			if(_readOnly)
				throw new ReplicatorException("Collection is read-only.");
			
			foreach(ReplicatorEvent mEvent in _eventPool)
			{
				try
				{
					if(mEvent.Licensed)
						this.Add ((IReplicatorEvent)mEvent);
				}
				catch{}
			}

			this.IsDirty = true;
		}

		/// <summary>
		/// Like SelectAllEvents, but limited to pool events flagged AddToMaps.
		/// </summary>
		public virtual void SelectAllDefaultEvents()
		{
			if(_readOnly)
				throw new ReplicatorException("Collection is read-only.");
			
			foreach(ReplicatorEvent mEvent in _eventPool)
			{
				if (mEvent.AddToMaps)
				{
				    try
				    {
				        if (mEvent.Licensed)
				            this.Add((IReplicatorEvent)mEvent);
				    }
				    catch
				    {
                        // blank catch intentional
				    }
				}
			}

			this.IsDirty = true;
		}

		public void Copy(ReplicationMapEventCollection SelectedEvents)
		{
			if(_readOnly)
				throw new ReplicatorException("Collection is read-only.");
			
			// Copying from itself would clear the source before reading it, so it returns early
			// without marking the collection dirty.
			if (this == SelectedEvents)
			{
				return;
			}

			foreach(ReplicationMapEvent mEvent in this)
			{
				mEvent.deleteInternal();
				base.Remove (mEvent);
			}

			foreach (ReplicationMapEvent mapEvent in SelectedEvents)
			{
				try
				{
					// Serves as a check that the event exists in the pool. Events rejected with
					// ReplicatorException are skipped, while any other exception propagates.
					_eventPool.GetEventByID(mapEvent.EventID);
					this.Add (mapEvent.EventGroupID, mapEvent.EventID);
				}
				catch(ReplicatorException)
				{
				}
			}

			this.IsDirty = true;
		}
		
		/// <summary>
		/// Unlike the other overload, this one has no self-copy guard and no licence or pool check.
		/// Every failure on an event is swallowed.
		/// </summary>
		public void Copy(ReplicatorEventsCollection Events)
		{
			if(_readOnly)
				throw new ReplicatorException("Collection is read-only.");
			
			foreach(ReplicationMapEvent mEvent in this)
			{
				mEvent.deleteInternal();
				base.Remove (mEvent);
			}

			foreach (ReplicatorEvent repEvent in Events)
			{
				try
				{
                    this.Add(repEvent);
                }
                catch
                {
                    // blank catch intentional
                }
			}

			this.IsDirty = true;
		}
		/// <summary>
		/// Only adds the read-only guard before the base clear.
		/// </summary>
		public override void Clear()
		{
			if(_readOnly)
				throw new ReplicatorException("Collection is read-only.");
			
			base.Clear ();
		}
		#endregion
	}
}
