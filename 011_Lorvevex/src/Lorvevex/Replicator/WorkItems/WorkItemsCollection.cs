/*
 * Holds the work items loaded from the work-list tables in a list-backed database collection.
 * retrieveRowsFromDB fills the work-items dataset through WorkListDAL. loadArray then wraps each
 * surviving row in a WorkItem. The indexer, Table and createNewRow all read the dataset or the
 * list, so the rows must be retrieved before those members are used.
 */
using System;
using System.Collections;
using System.Data;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator.WorkItems
{
    public class WorkItemsCollection : DatabaseCollection
    {
        #region Fields (2) 

        /// <summary>
        /// Dataset filled by retrieveRowsFromDB; it stays null until that has run.
        /// </summary>
        private WorkItemsDS _dsWorkItems;
        private ReplicationEngine _engine;

        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// The engine's Replicator is passed to the base, and the engine itself is kept for the
        /// name filter in retrieveRowsFromDB.
        /// </summary>
        internal WorkItemsCollection(ReplicationEngine Engine, ReplicatorDatabase Database, BaseObject ParentObject)
            : base(Engine.Replicator, Database, ParentObject)
        {
            this._engine = Engine;
        } 

        #endregion Constructors 

        #region Methods (5) 

        // Protected Methods (3) 

        protected override ICollection createCollectionContainer()
        {
            return new ArrayList();
        }

        protected override void retrieveRowsFromDB()
        {
            WorkListDAL objWorkListDAL = new WorkListDAL(Replicator, this.ReplicatorDatabase);
            using (objWorkListDAL)
            {
                string EngineName = null;
                // The engine's name filters the query only when a parent object was supplied;
                // otherwise GetWorksItems receives null.
                if (this._ParentObject != null)
                    EngineName = this._engine.Name;
                _dsWorkItems = objWorkListDAL.GetWorksItems(EngineName);
            }
        }
        // Internal Methods (2) 

        internal override void loadArray()
        {
            base.loadArray();

            foreach (WorkItemsDS.WorkItemsRow row in _dsWorkItems.WorkItems)
            {
                // Deleted rows are skipped because ADO.NET throws when the current values of a row
                // in the Deleted state are read.
                if (row.RowState != DataRowState.Deleted)
                {
                    WorkItem objWorkItem = new WorkItem(this, row, false);
                    addObject(objWorkItem);
                }
            }
        }

        internal override void addObject(BaseObject Object)
        {
            // The cast relies on createCollectionContainer having made an ArrayList.
            IList objIList = (IList)this.collectionContainer;

            objIList.Add(Object);
        }

        #endregion Methods 

        #region Properties (4) 

        /// <summary>
        /// Indexes follow the order in which loadArray added the rows. An index out of range makes
        /// the ArrayList throw ArgumentOutOfRangeException.
        /// </summary>
        public WorkItem this[int index]
        {
            get
            {
                IList objIList = (IList)this.collectionContainer;

                return (WorkItem)objIList[index];
            }
        }

        internal override DataRow createNewRow()
        {
            // Builds a detached row on the same WorkItems table that Table exposes.
            return this._dsWorkItems.WorkItems.NewWorkItemsRow();
        }

        internal override DataTable Table
        {
            get { return this._dsWorkItems.WorkItems; }
        }
        #endregion Properties 

    }
}
