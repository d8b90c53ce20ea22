using System;
using Lorvevex.Replicator.Data;

namespace Brabefen.Replicator.SharePointEvents
{
    /// <summary>
    /// Event collection whose rows are limited by the nullable filter properties below. Set them
    /// before the rows are retrieved.
    /// </summary>
    public class FilteredEventCollection : Lorvevex.Replicator.SharePointEvents.EventCollection
    {

        public FilteredEventCollection(Lorvevex.Replicator.Replicator Replicator, Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase Database, Lorvevex.Replicator.PublishServer PublishServer, Lorvevex.Replicator.BaseObject ParentObject)
            : base(Replicator, Database, PublishServer, ParentObject)
        {

        }

        /// <summary>
        /// Overrides the base retrieval so rows come from the filtered query for this publish
        /// server instead of the unfiltered load.
        /// </summary>
        protected override void retrieveRowsFromDB()
        {
            EventsDAL objDAL = new EventsDAL(Replicator, this.ReplicatorDatabase);
            // The using block disposes the data access object even when the filtered query throws.
            using (objDAL)
            {
                // Every filter property is passed on each call, including unset ones, so the query
                // decides how a null filter is treated. The result replaces any previously loaded
                // rows.
                _dsEvents = objDAL.GetFilteredEvents(_publishServer.ID, this.ReplicationMapId, this.LocalFamilyId, this.RepositoryId, this.ParentRepositoryId, this.Event, this.QueueSetName, this.SequenceKey, this.EventIntervalStart, this.EventIntervalEnd, this.Processed);
            }
        }

        internal override void loadArray()
        {
            // The base load runs first, so anything it put into the collection takes precedence
            // over rows added below.
            base.loadArray();

            foreach (Lorvevex.Replicator.BusinessEntities.SharePointEventsDS.SharePointEventsRow objRow in _dsEvents.SharePointEvents)
            {
                Lorvevex.Replicator.SharePointEvents.Event objEvent = Lorvevex.Replicator.SharePointEvents.EventFactory.CreateSharePointEvent(this, objRow, false);
                // Rows the factory turns into null are dropped, and an EventID already in the
                // collection keeps its existing entry, so a repeated EventID never replaces an
                // earlier event or raises a duplicate key error.
                if (objEvent != null && !collection.ContainsKey(objEvent.EventID))
                    addObject(objEvent);
            }
        }

        /// <summary>
        /// Gets or sets the Replication Map id, if set the events will be filterd by the Replicate Lists from the Map.
        /// </summary>
        /// <value>The id of the Replication Map in SQL.</value>
        public Guid? ReplicationMapId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the local family id, if set the events will be filterd by where the events are in sync with the family record.
        /// </summary>
        /// <value>The local family id.</value>
        public Guid? LocalFamilyId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the repository id filter. 
        /// </summary>
        /// <value>The repository id filter.</value>
        /// <remarks>This can be either the repo ID or ends with any part of the repo ID.</remarks>
        public String RepositoryId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the parent repository id filter.
        /// </summary>
        /// <value>The parent repository id filter.</value>
        /// <remarks>This can be either the repo ID or ends with any part of the repo ID.</remarks>
        public String ParentRepositoryId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the event filter. 
        /// </summary>
        /// <value>The event filter.</value>
        public int? Event
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the queue set.
        /// </summary>
        /// <value>The name of the queue set.</value>
        public String QueueSetName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the sequence key.
        /// </summary>
        /// <value>The sequence key.</value>
        public String SequenceKey
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the event interval start where we do a modified date >= this date
        /// </summary>
        /// <value>The event interval start.</value>
        /// <remarks>Setting this and end to same start date will give events for that date.</remarks>
        public DateTime? EventIntervalStart
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the event interval end where we do a modified date &lt;= this date
        /// </summary>
        /// <value>The event interval end.</value>
        /// <remarks>
        /// Setting this and end to same start date will give events for that date.
        /// If one doesn't want the entire days worth then set the time on the start date!</remarks>
        public DateTime? EventIntervalEnd
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the flag showing only processed and non-processed objects
        /// </summary>
        /// <value>
        /// null = all, true = processed, false = not processed
        /// </value>
        public bool? Processed
        {
            get;
            set;
        }
    }
}
