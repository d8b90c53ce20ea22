using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

using Microsoft.ApplicationBlocks.Data;
using Newtonsoft.Json;

using Lorvevex.Replicator;
using Lorvevex.Common.Databases;
using Brabefen.Replicator.Classes;
using Brabefen.Replicator.Interfaces;

using Brabefen.Replicator.Utilities;
using Lorvevex.Replicator.Utilities;
using Brabefen.Entities;
using Lorvevex.Common;

namespace Brabefen.Replicator.Entities
{
	/// <summary>
	/// Implements IEntityRepository for use with Microsoft SQL Server Databases.
	/// </summary>
	internal class EntityRepository : IEntityRepository, IDisposable
	{
		#region Members

		private Database _database = null;
		public Database Database { get { return _database; } }

		private SqlConnection _connection = null;
		private Lorvevex.Replicator.Replicator _replicator;
		protected Lorvevex.Replicator.Replicator Replicator { get { return _replicator; } }
		internal Impersonator _impersonator;

		#region SQL Known Error IDs

		//Found this site that lists all the known error ID numbers...
		// www.sqlskills.com/VIEW_ERROR.ASP
		public enum SQLErrors : int
		{
			DeadLockVictim = 1205,
			LoginFailed = 18456,
			DatabaseMissing = 4060,
			MissingObject = 2812
		}

		#endregion
		#endregion
		#region Properties

		/// <summary>
		/// Access the SQL Server database connection.  Any time that it is first accessed
		/// it will take the connection of the configured database.
		/// </summary>
		protected SqlConnection Connection
		{
			get
			{
				// The connection is taken once and kept for the life of this object, so
				// impersonation also lasts until Dispose and not just for one call.
				if (_connection == null)
				{
					if (_database == null)
						//Database was not defined in the configuration file...
						throw new ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("REP_SECTION_MISS_FROM_CONFIG_FILE"));
					_connection = _database.Connection;

					// Impersonation starts only here, on first access, and every public method
					// reaches the database through this property. The constructor sets
					// _impersonator only when a Replicator is given, so database access needs a
					// non-null Replicator.
					beginDBOperation();
				}
				return (_connection);
			}
		}


		/// <summary>Begins an operation that requires access to the database...</summary>
		private void beginDBOperation()
		{
			_impersonator.ImpersonateAdmin();
		}


		/// <summary>Ends that operation (reverts back to former state)...</summary>
		private void endDBOperation()
		{
			// The field is cleared after reverting, so a second call does nothing and the previous
			// identity is restored only once.
			if (_impersonator != null)
			{
				_impersonator.RevertToPreviousIdentity();
				_impersonator = null;
			}
		}
		#endregion
		#region Constructors

		/// <summary>Creates a new instance of the EntityRepository class.</summary>
		public EntityRepository(Lorvevex.Replicator.Replicator Replicator, Database Database)
		{
			_database = Database;
			if (Replicator != null)
			{
                _impersonator = Replicator.Impersonator;
                _replicator = Replicator;
			}
		}
		#endregion
        #region Methods

        /// <summary>
		/// Holds no unmanaged resources; the connection and impersonation are released only by Dispose.
		/// </summary>
		~EntityRepository() { }


		/// <summary>
		/// This is where we'll wrap the real exceptions - so that it's a bit more
		/// clear what the problem might be.  Any of these that aren't recognized can
		/// later be added so that we can handle them specially later...
		/// </summary>
		protected string checkForKnownSQLError(SqlException sqlex)
		{
			//Found this site that lists all the know error id numbers...
			// www.sqlskills.com/VIEW_ERROR.ASP
			switch ((SQLErrors)sqlex.Number)
			{
				case SQLErrors.LoginFailed:
					//Login failed...
					return Lorvevex.Replicator.Utilities.ResourceText.GetString("REP_LOGIN_FAILED_PLZ_VERIFY_REP_CONFIG_PROPERLY", new object[]
					{
						Environment.NewLine,
						System.Threading.Thread.CurrentPrincipal.Identity.Name
					});
				case SQLErrors.DatabaseMissing:
					//Plain database missing...
					return Lorvevex.Replicator.Utilities.ResourceText.GetString("REP_DB_MISSING");
				default:
					//A new one that we don't know about - at least so that none go unnoticed...
					return (sqlex.Message);
			}
		}


		/// <summary>
		/// Gets an Entity's ClassId based on a Full Name.
		/// </summary>
		/// <param name="FullName">The full name of the Entity's type.</param>
		/// <returns>A Guid corresponding to the Entity's type.</returns>
		public Guid GetClassId(string FullName)
		{
			return ClassFactory.GetClassId(FullName);
		}


		/// <summary>
		/// Puts a new Entity into the repository under a specified parent.
		/// </summary>
		/// <param name="Entity">The new Entity to add.</param>
		/// <param name="ParentId">The id of the new Entity's parent.</param>
		public void PutEntity(IEntity NewEntity, string ParentId)
		{
			try
			{
				//Changed - so that we serialize the class NOT the interface that it implements...
				string strEntity = JsonConvert.SerializeObject(NewEntity);
				// The stored class id comes from the runtime type's assembly-qualified name, so
				// reads can map it back to the same concrete type through
				// ClassFactory.GetEntityType.
				Guid classId = ClassFactory.GetClassId(NewEntity.GetType().AssemblyQualifiedName);
				SqlHelper.ExecuteNonQuery(Connection, System.Data.CommandType.StoredProcedure, "putEntity",
					new SqlParameter("@EntityId", NewEntity.RepositoryId),
					new SqlParameter("@Entity", strEntity),
					new SqlParameter("@ClassId", classId),
					new SqlParameter("@ParentId", ParentId),
					new SqlParameter("@Author", NewEntity.Author),
					new SqlParameter("@Editor", NewEntity.Editor),
					new SqlParameter("@Created", NewEntity.Created),
					new SqlParameter("@Modified", NewEntity.Modified));
			}
			catch (SqlException sqlex)
			{
				// Only SqlException is logged here, and only when the setting is on. Other
				// exceptions, such as JSON or type errors, pass up without logging. Reading
				// Settings needs a non-null Replicator.
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
					ReplicatorException.LogWarningException(sqlex);
				// A bare throw keeps the original stack trace for the caller.
				throw;
			}
		}


		/// <summary>
		/// Removes an Entity from the repository.
		/// </summary>
		/// <param name="EntityId">The id of the Entity to remove.</param>
		/// <param name="ParentId">The parent id on which the Entity is registered.</param>
		public void RemoveEntity(string EntityId, string ParentId)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(Connection, System.Data.CommandType.StoredProcedure, "deleteEntity",
					new SqlParameter("@EntityId", EntityId),
					new SqlParameter("@ParentId", ParentId));
			}
			catch (SqlException sqlex)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
					ReplicatorException.LogWarningException(sqlex);
				throw;
			}
		}


		/// <summary>
		/// Removes Entities from the repository based on a specified parent id.
		/// </summary>
		/// <param name="ParentId">The id of the parent whose child Entities should be removed.</param>
		public void RemoveEntitiesByParentId(string ParentId)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(Connection, System.Data.CommandType.StoredProcedure, "deleteEntitiesByParentId",
					new SqlParameter("@ParentId", ParentId));
			}
			catch (SqlException sqlex)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
					ReplicatorException.LogWarningException(sqlex);
				throw;
			}
		}


		/// <summary>
		/// Get an Entity from the repository given its Entity Id and Parent Id.
		/// Note that the requested Entity must be in the specified parent for the
		/// repository to retrieve it.
		/// </summary>
		/// <param name="EntityId">The Entity's id.</param>
		/// <param name="ParentId">The Entity's parent id.</param>
		/// <returns>The requested Entity.</returns>
		public IEntity GetEntity(string EntityId, string ParentId)
		{
			IEntity entity = null;
			SqlDataReader datarow = null;
			try
			{
				datarow = SqlHelper.ExecuteReader(Connection, System.Data.CommandType.StoredProcedure, "getEntity",
					new SqlParameter("@EntityId", EntityId),
					new SqlParameter("@ParentId", ParentId));

				// Only the first row is used. The result stays null when no row matches the id and
				// parent, or when the stored class id has no known type.
				if ((datarow != null) && (datarow.Read()))
				{
					Guid classId = new Guid(datarow["ClassId"].ToString());
					entity = createEntity(classId, datarow["Entity"].ToString());
				}
			}
			catch (SqlException sqlex)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
					ReplicatorException.LogWarningException(sqlex);
				throw;
			}
			finally
			{
				// Closing the reader in finally releases the shared connection for the next
				// command even when reading or deserializing throws.
				if (datarow != null) datarow.Close();
			}
			return (entity);
		}


		/// <summary>
		/// Gets a list of Entities of a specified class.
		/// </summary>
		/// <param name="ClassId">The specified class id.</param>
		/// <returns>An IEnumerable of found Entities.</returns>
		public IEnumerable<IEntity> GetEntitiesByClassId(Guid ClassId)
		{
			List<IEntity> results = new List<IEntity>();
			SqlDataReader datarow = null;
			try
			{
				datarow = SqlHelper.ExecuteReader(Connection, System.Data.CommandType.StoredProcedure, "getEntitiesByClassId",
					new SqlParameter("@ClassId", ClassId));

				if (datarow != null)
				{
					while (datarow.Read())
					{
						IEntity entity = null;
						// The requested ClassId is used for every row instead of the row's own
						// column, because every row returned shares it. If ClassFactory knows no
						// type for it, the result is always an empty list.
						entity = createEntity(ClassId, datarow["Entity"].ToString());
						// Rows whose class id has no known type come back null and are left out,
						// so the count can be lower than the number of rows.
						if (entity != null)
							results.Add(entity);
					}
				}
			}
			catch (SqlException sqlex)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
					ReplicatorException.LogWarningException(sqlex);
				throw;
			}
			finally
			{
				if (datarow != null) datarow.Close();
			}
			return (results);
		}


		/// <summary>
		/// Get all Entities with a specified ParentId.
		/// </summary>
		/// <param name="ParentId">The requesting parent id.</param>
		/// <returns>A list of Entities.</returns>
		public List<IEntity> GetEntitiesByParentId(string ParentId)
		{
			List<IEntity> results = new List<IEntity>();
			SqlDataReader datarow = null;
			try
			{
				datarow = SqlHelper.ExecuteReader(Connection, System.Data.CommandType.StoredProcedure, "getEntitiesByParentId",
					new SqlParameter("@ParentId", ParentId));

				if (datarow != null)
				{
					while (datarow.Read())
					{
						IEntity entity = null;
						// Each row carries its own class id, because one parent can hold entities
						// of different types.
						Guid classId = new Guid(datarow["ClassId"].ToString());
						entity = createEntity(classId, datarow["Entity"].ToString());
						if (entity != null)
							results.Add(entity);
					}
				}
			}
			catch (SqlException sqlex)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
					ReplicatorException.LogWarningException(sqlex);
				throw;
			}
			finally
			{
				if (datarow != null) datarow.Close();
			}
			return (results);
		}


		/// <summary>
		/// Gets all Entities with a specified ParentId and ClassId.
		/// </summary>
		/// <param name="ParentId">The requesting parent id.</param>
		/// <param name="ClassId">The requesting class id.</param>
		/// <returns>A list of Entities.</returns>
		public List<IEntity> GetEntitiesByParentIdAndClassId(string ParentId, Guid ClassId)
		{
			List<IEntity> results = new List<IEntity>();
			SqlDataReader datarow = null;
			try
			{
				datarow = SqlHelper.ExecuteReader(Connection, System.Data.CommandType.StoredProcedure, "getEntitiesByParentIdAndClassId",
					new SqlParameter("@ParentId", ParentId),
					new SqlParameter("@ClassId", ClassId));

				if (datarow != null)
				{
					while (datarow.Read())
					{
						IEntity entity = null;
						// The row's class id is read again instead of using the parameter, the
						// same as GetEntitiesByParentId.
						Guid classId = new Guid(datarow["ClassId"].ToString());
						entity = createEntity(classId, datarow["Entity"].ToString());
						if (entity != null)
							results.Add(entity);
					}
				}
			}
			catch (SqlException sqlex)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
					ReplicatorException.LogWarningException(sqlex);
				throw;
			}
			finally
			{
				if (datarow != null) datarow.Close();
			}
			return (results);
		}


		/// <summary>
		/// Creates an Entity given its ClassId and JSON representation.
		/// </summary>
		/// <param name="ClassId">The class id of the Entity.</param>
		/// <param name="EntityAsJSON">The JSON representation of the Entity.</param>
		/// <returns>The Entity created from the given parameters.</returns>
		private IEntity createEntity(Guid ClassId, string EntityAsJSON)
		{
			IEntity entity = null;
			// Returns null instead of throwing when the class id is not registered. Callers treat
			// that as "skip" or "not found".
			Type type = ClassFactory.GetEntityType(ClassId);
			if (type != null)
				entity = (IEntity)JsonConvert.DeserializeObject(EntityAsJSON, type);
			return (entity);
		}


		/// <summary>
		/// Releases the resources used by the EntityRepository.
		/// </summary>
		public void Dispose()
		{
			// Suppressing finalization first keeps the finalizer from running after an explicit
			// call.
			GC.SuppressFinalize(this);
			// Impersonation began only when a connection was taken, so reverting is tied to having
			// one.
			if (_connection != null)
			{
				_connection.Close();
				endDBOperation();
			}
		}
		#endregion
	}
}
