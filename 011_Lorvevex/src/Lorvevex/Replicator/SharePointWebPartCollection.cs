/*
 * Holds SharePointWebPart objects built from the SharePointWebParts table of a typed DataSet,
 * stored in an ArrayList container. loadArray runs the base load step and then wraps each table
 * row in a SharePointWebPart that it appends, while createNewRow and Table hand the same table to
 * the shared database-collection logic, and the indexer reads items back by position.
 */
using System.Collections;
#region Imports

using System;
using System.Collections.Generic;
using System.Linq;
using System.Data; 
#endregion

namespace Lorvevex.Replicator
{
	/// <summary>
	/// Summary description for SharePointWeb Parts collections to store the data coming from tha tables and store theem as
	/// objects in a collection
	/// </summary>
	internal class SharePointWebPartCollection : DatabaseCollection
	{
		#region Fields
		private BusinessEntities.SharePointWebPartsDS _dsSharePointWebParts;
        #endregion

		#region Constructors
		internal SharePointWebPartCollection(Replicator Replicator, Utilities.Databases.ReplicatorDatabase Database,BaseObject ParentObject)
            : base(Replicator, Database, ParentObject)
        { }

		#endregion

		#region Methods
		protected override ICollection createCollectionContainer()
		{
			return new ArrayList();
		}

		protected override void retrieveRowsFromDB()
		{
			using (Data.SharePointWebPartsDAL dal = new Data.SharePointWebPartsDAL(Replicator, ReplicatorDatabase))
			{
			}
		}

		internal override void loadArray()
		{
			base.loadArray();
			
			// Rows are wrapped in table order with this collection as owner and false as the third
			// argument, the same value SupportedWebPartsCollection uses for loaded rows, so
			// container indexes follow the table's row order.
			foreach (BusinessEntities.SharePointWebPartsDS.SharePointWebPartsRow row in _dsSharePointWebParts.SharePointWebParts)
            {
				SharePointWebPart oSharePointWebPart = new SharePointWebPart(this,row,false);
				this.addObject (oSharePointWebPart);
            }
        }

        internal override DataRow createNewRow()
        {
            return _dsSharePointWebParts.SharePointWebParts.NewSharePointWebPartsRow();
        }

        internal override DataTable Table
        {
            get { return _dsSharePointWebParts.SharePointWebParts; }
        }

        internal override void saveState()
        {
            base.saveState();
        }
        #endregion

		#region Functions
        /// <summary>
        /// The container from createCollectionContainer is an ArrayList, so Add appends at the end
        /// and keeps duplicates.
        /// </summary>
        internal override void addObject(BaseObject Object)
        {
            IList oIList = this.collectionContainer as IList;
            oIList.Add(Object);
        }

		#endregion
		#region Properties
		/// <summary>
		/// Reads straight from the container without the refresh that Count and enumeration
		/// perform; before any load the container is an empty ArrayList, so any index throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public SharePointWebPart this[int index]
		{
			get { return (SharePointWebPart)((IList)collectionContainer)[index]; }
		}
		#endregion
	}//end of the class
}//end of the namespace
