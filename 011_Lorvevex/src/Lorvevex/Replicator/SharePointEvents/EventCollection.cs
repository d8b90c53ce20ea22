/*
 * Holds the events of one replication map. EventsDAL fills a typed DataSet, EventFactory wraps
 * each row as an Event, and the events are stored in a Guid-keyed dictionary plus a list that
 * keeps load order for enumeration. GetEventByID checks the dictionary, then fetches one row and
 * merges it. saveState writes the DataSet back through the DAL before the base save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities.Databases;using System.Data;



namespace Lorvevex.Replicator.SharePointEvents
{
	public class EventCollection : DatabaseCollection
	{
		#region Private Variables
		internal SharePointEventsDS _dsEvents = new SharePointEventsDS();
		/// <summary>
		/// Enumeration follows this list, so events come out in the order they were added.
		/// </summary>
		private List<Event> _orderedList = new List<Event>();
		protected PublishServer _publishServer;
		/// <summary>
		/// Stays Guid.Empty unless the map-specific constructor was used; retrieveRowsFromDB
		/// queries with it as is.
		/// </summary>
		protected Guid _replicationMapID = Guid.Empty;
		#endregion

		#region Construction
		public EventCollection() { }

		public EventCollection(Lorvevex.Replicator.Replicator Replicator, ReplicatorDatabase Database, PublishServer PublishServer, BaseObject ParentObject)
			: base(Replicator, Database, ParentObject)
		{
			_publishServer = PublishServer;
		}

		public EventCollection(Lorvevex.Replicator.Replicator Replicator, ReplicatorDatabase Database, PublishServer PublishServer, Guid SiteID, Guid ReplicationMapID, BaseObject ParentObject)
			: base(Replicator, Database, ParentObject)
		{
			_publishServer = PublishServer;
			_replicationMapID = ReplicationMapID;
		}

		#endregion
		#region Hide DataSet Properties
		internal override DataSet collectionDataSet
		{
			get { return _dsEvents; }
			set { _dsEvents = (SharePointEventsDS)value; }
		}
		#endregion

		#region Properties
		protected override System.Collections.ICollection createCollectionContainer()
		{
			return new Dictionary<Guid, Event>();
		}

		protected override void retrieveRowsFromDB()
		{
			EventsDAL dal = new EventsDAL(this.Replicator, this.ReplicatorDatabase);
			using (dal)
			{
				// Replaces the whole DataSet with the rows returned for the map.
				this._dsEvents = dal.GetAllSharepointEventsForAReplicationMap(_replicationMapID);
			}
		}

		internal override void loadArray()
		{
			base.loadArray();
			foreach (SharePointEventsDS.SharePointEventsRow sp in _dsEvents.SharePointEvents)
			{
				Event spEvent = EventFactory.CreateSharePointEvent(this, sp, false);
				// Factory nulls are skipped and known EventIDs are not re-added, so loadArray can
				// run again after a merge without duplicates.
				if (spEvent != null && !collection.ContainsKey(spEvent.EventID))
				{
					this.addObject(spEvent);
				}
			}

		}

        internal override void addObject(BaseObject Object)
		{
			Event spEvent = (Event)Object;
			// Dictionary.Add throws ArgumentException on a repeated EventID.
			collection.Add(spEvent.EventID, spEvent);
			_orderedList.Add(spEvent);
		}

        protected Dictionary<Guid, Event> collection { get { return (Dictionary<Guid, Event>)this.collectionContainer; } }

		public override System.Collections.IEnumerator GetEnumerator()
		{
			return _orderedList.GetEnumerator();
		}

		internal override DataRow createNewRow()
		{
			return this._dsEvents.SharePointEvents.NewSharePointEventsRow();
		}

		internal override DataTable Table
		{
			get { return this._dsEvents.SharePointEvents; }
		}
		#endregion

		#region Methods

		internal override void saveState()
		{
			// The matched events (their map, classification and deletions) go back to the database.
			if (this.IsUpdateOK && this._dsEvents != null)
			{
				using (EventsDAL dal = new EventsDAL(this.Replicator, this.ReplicatorDatabase))
				{
					// The DataSet returned by the DAL replaces the current one before
					// base.saveState runs.
					this._dsEvents = dal.UpdateSharePointEvents(this._dsEvents);
				}
			}
			base.saveState();
		}



		private Event retrieveSingleSharePointEvent(Guid EventID)
		{
			EventsDAL dal = new EventsDAL(this.Replicator, this.ReplicatorDatabase);
			using (dal)
			{
				SharePointEventsDS ds = dal.RetrieveSingleSharePointEvent(EventID);
				if (ds.SharePointEvents.Rows.Count > 0)
				{
					// Merge with preserveChanges true keeps unsaved local values in rows that
					// already exist.
					this._dsEvents.Merge(ds, true);
				}
			}
			// Reloading wraps the merged row. If the database had no row, the lookup below throws
			// KeyNotFoundException out of GetEventByID.
			this.loadArray();
			return this.getEventInternal(EventID);
		}

		private Event getEventInternal(Guid EventID)
		{
			// The Dictionary indexer throws KeyNotFoundException for an unknown id; GetEventByID
			// relies on that.
			return this.collection[EventID];
		}

       /// <summary>
       /// Retrieves an existing event object from the collection.
       /// </summary>
       /// <remarks>
       /// If the object is not in the collection, the object will be retrieved from
       /// the database.
       /// </remarks>
       /// <param name="EventID">
       /// The ID of the event.
       /// </param>
       /// <returns>
       /// The matching event.
       /// </returns>
		public Event GetEventByID(Guid EventID)
		{
			Event theEvent = null;
			try
			{
				theEvent = getEventInternal(EventID);
			}
			catch (KeyNotFoundException) { }
			if (theEvent == null)
			{
				theEvent = retrieveSingleSharePointEvent(EventID);
			}
			return theEvent;
		}

		public PublishServer PublishServer
		{
			get
			{
				return _publishServer;
			}

		}
		#endregion

		protected override void Dispose(bool Disposing)
        {
            // Releases the DataSet and list, and calls base.Dispose, only when Disposing is true;
            // the flag is set either way.
            if (!this._disposed)
            {
                if (Disposing)
                {
                    this._dsEvents = null;
                    this._orderedList = null;
                    base.Dispose(Disposing);
                }
            }
            _disposed = true;
        }
	}

}
