/*
 * Holds ReplicatorEvent objects, either loaded from the replicator database or built in memory
 * through Add. retrieveRowsFromDB fills the typed dataset _dsReplicatorEvents through
 * ReplicatorEventsDAL, passing the current SharePoint major version. loadArray then wraps each row
 * in a ReplicatorEvent and appends it to an ArrayList container. saveState writes the dataset back
 * through the DAL and then runs the base save. Lookups scan the container in order: by ID, by ID
 * and group, by group, or by description. The dataset is shared by Add, createNewRow, Table and
 * saveState, so createNewRow and Table need it to exist before they are called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using Brabefen.Replicator;

using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
    public class ReplicatorEventsCollection : DatabaseCollection
    {
        #region Properties
        /// <summary>
        /// Typed dataset behind the collection; null until retrieveRowsFromDB assigns it or the
        /// first Add creates it. loadArray and saveState skip their dataset work while it is null,
        /// but createNewRow and Table use it without a check.
        /// </summary>
        private ReplicatorEventsDS _dsReplicatorEvents;
        #endregion

        #region Constructor
        internal ReplicatorEventsCollection(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject)
            : base(Replicator, Database, ParentObject)
        { }
        #endregion

        #region Constructor
        public ReplicatorEventsCollection()
        {
            // Held in memory only (filled by Add): there is no database to refresh it from.
            markRefreshed();
        }
        #endregion

        /// <summary>
        /// An ArrayList is required because addObject and the int indexer cast the container to
        /// IList.
        /// </summary>
        protected override ICollection createCollectionContainer()
        {
            return new ArrayList();
        }

        protected override void retrieveRowsFromDB()
        {
            using (ReplicatorEventsDAL objReplicatorEventsDAL = new ReplicatorEventsDAL(Replicator, ReplicatorDatabase))
            {
                // Replaces the whole dataset with the DAL result; the using block disposes the DAL
                // once the call returns.
                _dsReplicatorEvents = objReplicatorEventsDAL.GetAllReplicatorEvents(Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersionNumber.Major);
            }
        }

        internal override void loadArray()
        {
            // With no dataset, neither base.loadArray nor the row loop runs, so the container is
            // left as it was.
            if( _dsReplicatorEvents != null )
            {
                // The base runs first, then one ReplicatorEvent per row is appended in dataset
                // order.
                base.loadArray();

                foreach( ReplicatorEventsDS.ReplicatorEventsRow objReplicatorEventRow in _dsReplicatorEvents.ReplicatorEvents)
                {
                    // Passes false here, where Add passes true for a row it has just built.
                    ReplicatorEvent objReplicatorEvents = new ReplicatorEvent(this, objReplicatorEventRow, false);
                    addObject(objReplicatorEvents);
                }
            }
        }

        internal override void addObject (BaseObject Object)
        {
            // This cast holds only because createCollectionContainer returns an ArrayList.
            IList iList = (IList)collectionContainer;
            iList.Add(Object);
        }

        internal override DataRow createNewRow()
        {
            return _dsReplicatorEvents.ReplicatorEvents.NewReplicatorEventsRow();
        }

        internal override DataTable Table
        {
            get { return _dsReplicatorEvents.ReplicatorEvents; }
        }

        /// <summary>
        /// GetEventByID throws when no event matches, and the catch turns that or any other
        /// exception into false, so true means a matching event was found.
        /// </summary>
        public bool Exists(int EventID)
        {
            bool exists = false;
            try
            {
                ReplicatorEvent replicatorEvent = GetEventByID(EventID);
                if (replicatorEvent != null)
                {
                    exists = true;
                }
            }
            catch
            {
                exists = false;
            }

            return exists;
        }

        /// <summary>
        /// Create and add a new ReplicatorEvent
        /// </summary>
        /// <param name="EventID"></param>
        /// <param name="EventGroupID"></param>
        /// <param name="EventTitle"></param>
        /// <param name="EventDescription"></param>
        /// <param name="AssemblyName"></param>
        /// <param name="ReplicationPackageEventClass"></param>
        /// <param name="SharePointEventClass"></param>
        /// <param name="Visible"></param>
        /// <returns>ReplicatorEvent</returns>
        public ReplicatorEvent Add(int EventID, Guid EventGroupID, string EventTitle, string EventDescription, string AssemblyName, string ReplicationPackageEventClass, string SharePointEventClass, bool Visible)
        {
            // Fills in the defaults: Enabled and AddToMap true, the current SharePoint major
            // version, and empty lower and upper version limits.
            return Add(EventID, EventGroupID, EventTitle, EventDescription, AssemblyName, ReplicationPackageEventClass, SharePointEventClass, Visible, true, true, Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersionNumber.Major, string.Empty, string.Empty);
        }

        /// <summary>
        /// Create and add a new ReplicatorEvent
        /// </summary>
        /// <param name="EventID"></param>
        /// <param name="EventGroupID"></param>
        /// <param name="EventTitle"></param>
        /// <param name="EventDescription"></param>
        /// <param name="AssemblyName"></param>
        /// <param name="ReplicationPackageEventClass"></param>
        /// <param name="SharePointEventClass"></param>
        /// <param name="Visible"></param>
        /// <returns>ReplicatorEvent</returns>
        public ReplicatorEvent Add(int EventID, Guid EventGroupID, string EventTitle, string EventDescription, string AssemblyName, string ReplicationPackageEventClass, string SharePointEventClass, bool Visible, bool Enabled, bool AddToMap, int SharePointMajorVersion, string LowerVersionLimit, string UpperVersionLimit)
        {
            // Creating the dataset lazily lets Add work on a collection made with the
            // parameterless constructor, which never loads from the database.
            if (_dsReplicatorEvents == null)
            {
                _dsReplicatorEvents = new ReplicatorEventsDS();
            }
            // NewReplicatorEventsRow builds a row with the table's schema, but this method does
            // not add the row to the table itself.
            ReplicatorEventsDS.ReplicatorEventsRow newReplicatorEventRow = _dsReplicatorEvents.ReplicatorEvents.NewReplicatorEventsRow();
            newReplicatorEventRow.EventID = EventID;
            newReplicatorEventRow.EventGroupID = EventGroupID;
            newReplicatorEventRow.EventTitle = EventTitle;
            newReplicatorEventRow.EventDescription = EventDescription;
            newReplicatorEventRow.AssemblyName = AssemblyName;
            newReplicatorEventRow.SharePointEventClass = SharePointEventClass;
            newReplicatorEventRow.Visible = Visible;
            newReplicatorEventRow.Enabled = Enabled;
            // Queueable, Captureable and PackageFormats are set to fixed values, whatever the
            // arguments are.
            newReplicatorEventRow.Queueable = true;
            newReplicatorEventRow.Captureable = true;
            newReplicatorEventRow.PackageFormats = 1;
            newReplicatorEventRow.AddToMaps = AddToMap;
            // The version is stored as text, so a major version of 14 becomes "14".
            newReplicatorEventRow.SharePointVersion = SharePointMajorVersion.ToString();
            newReplicatorEventRow.LowerVersionLimit = LowerVersionLimit;
            newReplicatorEventRow.UpperVersionLimit = UpperVersionLimit;

            ReplicatorEvent newReplicatorEvent = new ReplicatorEvent(this, newReplicatorEventRow, true);
            addObject(newReplicatorEvent);
            return newReplicatorEvent;
        }

        internal override void saveState()
        {
            // Writes only when IsUpdateOK is set and a dataset exists; otherwise only the base
            // save runs.
            if (this.IsUpdateOK && _dsReplicatorEvents != null)
            {
                using (ReplicatorEventsDAL objReplicatorEventsDAL = new ReplicatorEventsDAL(Replicator, ReplicatorDatabase))
                {
                    // The dataset returned by the DAL replaces the one that was sent, so later
                    // reads see the updated rows.
                    _dsReplicatorEvents = objReplicatorEventsDAL.UpdateReplicatorEvents(_dsReplicatorEvents);
                }
            }

            base.saveState();
        }

        /// <summary>
        /// Gets a ReplicatorEvent by its ID
        /// </summary>
        /// <param name="EventID"></param> 
        /// <returns></returns>
        public ReplicatorEvent GetEventByID(int EventID)
        {
            // Linear scan of the container in order, so if IDs repeat, the earliest added event is
            // returned.
            foreach (ReplicatorEvent ReplicatorEvent in this)
            {
                if (EventID == ReplicatorEvent.EventID)
                {
                    return ReplicatorEvent;
                }
            }
            // If we get here there is no entry with the ID
            throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("REPLICATOR_EVENT_NOT_FOUND", EventID), Brabefen.Replicator.ReplicatorException.Level.Error);
        }

        /// <summary>
        /// Gets a ReplicatorEvent by its ID and Group ID
        /// </summary>
        /// <param name="EventID"></param> 
        /// <param name="EventGroupID"></param> 
        /// <returns></returns>
        public ReplicatorEvent GetEventByID(int EventID, Guid EventGroupID)
        {
            // Both the ID and the group must match, so the same EventID can exist under different
            // groups.
            foreach (ReplicatorEvent ReplicatorEvent in this)
            {
                if (EventID == ReplicatorEvent.EventID && ReplicatorEvent.EventGroupID == EventGroupID)
                {
                    return ReplicatorEvent;
                }
            }
            // If we get here there is no entry with the ID
            throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("REPLICATOR_EVENT_NOT_FOUND", EventID), Brabefen.Replicator.ReplicatorException.Level.Error);
        }

        /// <summary>
        /// Gets a Collection of ReplicatorEvents by its Group ID
        /// </summary>
        /// <param name="EventGroupID"></param> 
        /// <returns></returns>
        public List<ReplicatorEvent> GetEventsByGroupID(Guid EventGroupID)
        {
            // When no event matches, an empty list is returned rather than null.
            List<ReplicatorEvent> oReplicatorEventList = new List<ReplicatorEvent>();
            foreach (ReplicatorEvent ReplicatorEvent in this)
            {
                if (ReplicatorEvent.EventGroupID == EventGroupID)
                {
                    oReplicatorEventList.Add(ReplicatorEvent);
                }
            }

            return oReplicatorEventList;
        }

        /// <summary>
        /// The collection indexer allows for access to the collection as if it were an array,
        /// i.e.   <c>Collection[index]</c> .
        /// </summary>
        public ReplicatorEvent this[string name]
        {
            get
            {
                foreach (ReplicatorEvent ReplicatorEvent in this)
                {
                    // Matches on EventDescription, not EventTitle, ignoring case by lowering both
                    // sides; a null description or name throws NullReferenceException.
                    if (ReplicatorEvent.EventDescription.ToLower().Equals(name.ToLower()))
                    {
                        return (ReplicatorEvent);
                    }
                }
                // Unlike GetEventByID, a miss here returns null instead of throwing.
                return null;
            }
        }


        /// <summary>
        /// The collection indexer allows for access to the collection as if it were an array,
        /// i.e.   <c>Collection[index]</c> .
        /// </summary>
        public ReplicatorEvent this[int index]
        {
            // The index follows container order: loaded rows first, then events added through Add.
            // An index out of range throws from the ArrayList.
            get { return (ReplicatorEvent)((IList)collectionContainer)[index]; }
        }

        protected override void Dispose(bool Disposing)
        {
            // The _disposed guard makes repeated Dispose calls do nothing.
            if (!_disposed)
            {
                // The dataset is released and base.Dispose is called only when disposing
                // explicitly; a finalizer-style call just sets the flag.
                if (Disposing)
                {
                    _dsReplicatorEvents = null;

                    base.Dispose(Disposing);
                }
            }
            _disposed = true;
        }
    }
}
