using System;
using System.Collections;
using System.Data;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// A collection of DatabaseBaseObjects over one table of a typed DataSet. Each refresh asks
	/// the subclass to read its rows (retrieveRowsFromDB) and then to wrap them (loadArray);
	/// saveState in the subclass sends the table's changes through its DAL.
	/// </summary>
	[Serializable]
	public abstract class DatabaseCollection : BaseCollection
	{
		[NonSerialized] private ReplicatorDatabase _replicatorDatabase;

		#region Constructors
		internal DatabaseCollection()
			: base()
		{
		}

		internal DatabaseCollection(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject)
			: base(Replicator, ParentObject)
		{
			_replicatorDatabase = Database;
		}
		#endregion

		#region Abstract members
		/// <summary>
		/// Reads the collection's rows from the database into its DataSet.
		/// </summary>
		protected abstract void retrieveRowsFromDB();

		/// <summary>
		/// A new row of the collection's table, not yet in it.
		/// </summary>
		internal abstract DataRow createNewRow();

		/// <summary>
		/// The table that holds the collection's rows.
		/// </summary>
		internal abstract DataTable Table { get; }
		#endregion

		#region Properties
		/// <summary>
		/// The database the rows come from: the one given, else the parent object's.
		/// </summary>
		public ReplicatorDatabase ReplicatorDatabase
		{
			get
			{
				if (_replicatorDatabase == null && _ParentObject is DatabaseBaseObject)
				{
					return ((DatabaseBaseObject)_ParentObject).ReplicatorDatabase;
				}
				return _replicatorDatabase;
			}
			set { _replicatorDatabase = value; }
		}

		/// <summary>
		/// The DataSet that holds the collection's table. Collections that can take over another
		/// DataSet override the setter.
		/// </summary>
		internal virtual DataSet collectionDataSet
		{
			get
			{
				DataTable table = Table;
				return table != null ? table.DataSet : null;
			}
			set
			{
				throw new NotSupportedException();
			}
		}
		#endregion

		#region Load/Save
		/// <summary>
		/// A refresh reads the collection's rows from the database (retrieveRowsFromDB), then
		/// wraps them (loadArray, which subclasses also call after merging rows into their DataSet).
		/// </summary>
		public override void Refresh()
		{
			if (!_refreshed)
			{
				retrieveRowsFromDB();
			}
			base.Refresh();
		}

		/// <summary>
		/// Takes over the DataSet of another collection of the same records (see
		/// ReplicationPackageEventCollection); the objects are rebuilt from it on the next
		/// refresh.
		/// </summary>
		internal virtual void mergeWithExisting(DatabaseCollection CollectionToMerge)
		{
			if (CollectionToMerge != null && _replicatorDatabase == null)
			{
				_replicatorDatabase = CollectionToMerge.ReplicatorDatabase;
			}
		}
		#endregion
	}
}
