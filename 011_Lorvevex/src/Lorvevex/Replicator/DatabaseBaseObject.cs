using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// A business object kept in one row of a typed DataSet that its parent DatabaseCollection
	/// loads and saves. Subclasses read their fields from the row in loadDBState and write them
	/// back in saveDBState; the collection's saveState sends the row to the database.
	/// </summary>
	[Serializable]
	public abstract class DatabaseBaseObject : BaseObject
	{
		[NonSerialized] private DataRow _row;
		[NonSerialized] private ReplicatorDatabase _replicatorDatabase;
		[NonSerialized] private bool _isNewRow;

		#region Constructors
		protected DatabaseBaseObject()
			: base()
		{
		}

		/// <summary>
		/// Wraps Row, a row of the parent collection's table or a new row made by its
		/// createNewRow (bNewDSRow), which joins the table when the object is first saved.
		/// </summary>
		protected DatabaseBaseObject(BaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
			: this(ParentCollection, Row, bNewDSRow, true)
		{
		}

		/// <summary>
		/// As above; with bLoadState false the subclass reads the row itself (loadDBState) once
		/// its own fields are set.
		/// </summary>
		protected DatabaseBaseObject(BaseCollection ParentCollection, DataRow Row, bool bNewDSRow, bool bLoadState)
			: base(ParentCollection)
		{
			_row = Row;
			_isNewRow = bNewDSRow;
			if (_row != null && bLoadState)
			{
				loadDBState();
			}
			StateLoaded = bLoadState;
		}
		#endregion

		#region Properties
		/// <summary>
		/// The row this object reads and writes.
		/// </summary>
		protected internal DataRow row
		{
			get { return _row; }
			set { _row = value; }
		}

		/// <summary>
		/// The parent collection as the DatabaseCollection that loads this object's rows.
		/// </summary>
		internal DatabaseCollection parentDatabaseCollection
		{
			get { return parentCollection as DatabaseCollection; }
		}

		/// <summary>
		/// The database the object is saved to: the one it was given, else its collection's.
		/// </summary>
		public ReplicatorDatabase ReplicatorDatabase
		{
			get
			{
				if (_replicatorDatabase == null && parentDatabaseCollection != null)
				{
					return parentDatabaseCollection.ReplicatorDatabase;
				}
				return _replicatorDatabase;
			}
			set { _replicatorDatabase = value; }
		}

		/// <summary>
		/// True for an object made on a new row until that row has been saved to the database.
		/// </summary>
		public bool IsNewRow
		{
			get { return _isNewRow; }
			internal set { _isNewRow = value; }
		}

		internal bool IsRowNew
		{
			get { return IsNewRow; }
		}
		#endregion

		#region Load/Save
		/// <summary>
		/// Reads the object's fields from its row: the fields marked DataBound, each from the column
		/// the attribute names (else the field's name without its underscore). Subclasses that keep
		/// other fields override it.
		/// </summary>
		internal virtual void loadDBState()
		{
			foreach (FieldInfo field in dataBoundFields(GetType()))
			{
				DataColumn column = _row.Table.Columns[dataBoundColumn(field)];
				if (column == null || _row.IsNull(column))
				{
					continue;
				}
				object value = _row[column];
				if (field.FieldType.IsEnum)
				{
					field.SetValue(this, Enum.ToObject(field.FieldType, value));
				}
				else if (field.FieldType.IsInstanceOfType(value))
				{
					field.SetValue(this, value);
				}
				else if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(field.FieldType))
				{
					field.SetValue(this, Convert.ChangeType(value, field.FieldType));
				}
			}
		}

		/// <summary>
		/// Writes the object's fields into its row: the DataBound fields, as loadDBState reads them.
		/// Subclasses that keep other fields override it.
		/// </summary>
		internal virtual void saveDBState()
		{
			foreach (FieldInfo field in dataBoundFields(GetType()))
			{
				DataColumn column = _row.Table.Columns[dataBoundColumn(field)];
				if (column == null || column.ReadOnly)
				{
					continue;
				}
				object value = field.GetValue(this);
				if (value == null)
				{
					_row[column] = DBNull.Value;
				}
				else if (column.DataType.IsInstanceOfType(value))
				{
					_row[column] = value;
				}
				else if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(column.DataType))
				{
					_row[column] = Convert.ChangeType(value, column.DataType);
				}
			}
		}

		private static IEnumerable<FieldInfo> dataBoundFields(Type type)
		{
			for (; type != null && type != typeof(DatabaseBaseObject); type = type.BaseType)
			{
				foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (field.IsDefined(typeof(DataBoundAttribute), false))
					{
						yield return field;
					}
				}
			}
		}

		private static string dataBoundColumn(FieldInfo field)
		{
			return ((DataBoundAttribute)field.GetCustomAttributes(typeof(DataBoundAttribute), false)[0]).ColumnName ?? field.Name.TrimStart('_');
		}

		public override void LoadState()
		{
			base.LoadState();
			if (_row != null && _row.RowState != DataRowState.Deleted && _row.RowState != DataRowState.Detached)
			{
				loadDBState();
			}
			StateLoaded = true;
		}

		/// <summary>
		/// Writes the fields into the row and puts a new row into its collection's table, so that
		/// the collection's next save inserts it.
		/// </summary>
		internal override void saveState(bool UpdateChildren)
		{
			base.saveState(UpdateChildren);
			if (_row == null || IsDeletePending)
			{
				return;
			}
			saveDBState();
			if (_row.RowState == DataRowState.Detached)
			{
				DataTable table = parentDatabaseCollection != null ? parentDatabaseCollection.Table : _row.Table;
				if (table != _row.Table)
				{
					// The collection has read its rows again since this row was made: the row joins the table it now holds.
					DataRow copy = table.NewRow();
					copy.ItemArray = _row.ItemArray;
					_row = copy;
				}
				table.Rows.Add(_row);
			}
		}

		/// <summary>
		/// After the collection has saved, the row's errors are looked at (see HandlerRowErrors).
		/// </summary>
		internal override void postUpdate(bool UpdateChildren)
		{
			base.postUpdate(UpdateChildren);
			if (_row != null && !IsDeletePending)
			{
				HandlerRowErrors(false);
				if (_row.RowState != DataRowState.Added && _row.RowState != DataRowState.Detached)
				{
					_isNewRow = false;
				}
			}
		}

		/// <summary>
		/// Called once the row has been sent; subclasses throw on the errors they care about.
		/// </summary>
		internal virtual void HandlerRowErrors(bool ThrowExceptionOnError)
		{
		}

		/// <summary>
		/// Marks the row deleted, so that the collection's next save deletes it; a row never
		/// saved simply leaves its table.
		/// </summary>
		internal override void deleteInternal()
		{
			base.deleteInternal();
			if (_row != null)
			{
				if (_row.RowState == DataRowState.Added)
				{
					_row.Table.Rows.Remove(_row);
				}
				else if (_row.RowState != DataRowState.Deleted && _row.RowState != DataRowState.Detached)
				{
					_row.Delete();
				}
			}
		}

		/// <summary>
		/// This object takes the place of ObjectToMerge (the same record as loaded from the
		/// database) in ParentCollection: it takes over its row, so that saving updates that
		/// record. With ForceRowCopy this object's values are copied into that row first; where
		/// there is no such object, a new row of the collection's table is made for them. Without
		/// it, this object takes the record's values (the overrides put back those they keep).
		/// </summary>
		internal virtual void mergeWithExisting(BaseCollection ParentCollection, DatabaseBaseObject ObjectToMerge, bool ForceRowCopy)
		{
			DataRow target = ObjectToMerge != null ? ObjectToMerge.row : null;
			if (target == null && ForceRowCopy && ParentCollection is DatabaseCollection)
			{
				target = ((DatabaseCollection)ParentCollection).createNewRow();
			}
			if (target != null)
			{
				if (ForceRowCopy && _row != null && target != _row)
				{
					copyRowValues(_row, target);
				}
				_row = target;
				if (!ForceRowCopy)
				{
					loadDBState();
				}
			}
			if (ObjectToMerge != null && ObjectToMerge._replicatorDatabase != null)
			{
				_replicatorDatabase = ObjectToMerge._replicatorDatabase;
			}
			parentCollection = ParentCollection;
		}

		private static void copyRowValues(DataRow source, DataRow target)
		{
			DataRowVersion version = source.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Default;
			foreach (DataColumn column in target.Table.Columns)
			{
				if (source.Table.Columns.Contains(column.ColumnName) && !column.ReadOnly)
				{
					target[column] = source[column.ColumnName, version];
				}
			}
		}
		#endregion
	}
}
