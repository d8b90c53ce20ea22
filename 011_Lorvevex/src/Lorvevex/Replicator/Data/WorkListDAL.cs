/*
 * Keeps replication engines and their work items in step with the database. Engines are
 * registered, started, pinged, given a new state and unregistered by EngineName, and work items
 * are fetched, accepted, updated, tagged with an active item and completed by WorkItem.Id. Every
 * call is a stored procedure on the BaseDAL connection, and ping tolerances are sent as total
 * milliseconds. Flags and timestamps come back through output parameters into out arguments. A
 * SqlException is logged as a warning when DataBaseSettings.LogExceptions is set and always
 * rethrown.
 */
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.WorkItems;
using System;
using Microsoft.ApplicationBlocks.Data;
using System.Data.SqlClient;
using System.Data;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.Data
{
	internal class WorkListDAL : BaseDAL
	{
		public WorkListDAL(Replicator Replicator, Lorvevex.Common.Databases.Database Database)
			: base (Replicator, Database)
		{
		}

		public void RegisterReplicationEngine(string EngineName, TimeSpan PingTolerance, string RepVersion, int EngineState)
		{
			try
			{
				// TotalMilliseconds is a double, so a 1.5 second tolerance is sent as 1500.0.
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "registerReplicationEngine",
					new SqlParameter[] { new SqlParameter("@EngineName", EngineName), new SqlParameter("@PingTolerance", PingTolerance.TotalMilliseconds), new SqlParameter("@RepVersion", RepVersion), new SqlParameter("@EngineState", EngineState) });
			}
			catch (SqlException epate)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(epate);
				}
				throw;
			}
		}

		public bool StartReplicationEngine(string EngineName, TimeSpan PingTolerance, int EngineMax, out bool UtilityServer, string RepVersion, int EngineState, bool ClearWorkItems)
		{
			bool   EngineStarted = false;
			// Set before the call so the out argument still holds false when the procedure leaves
			// its output null.
			UtilityServer = false;
			// The starting value false gives the parameter the bit type, which lets the procedure
			// write a boolean back; the same holds for @SetUtilityEngine.
			SqlParameter EngineStartedParam = new SqlParameter("@EngineStarted", EngineStarted);
			EngineStartedParam.Direction = ParameterDirection.Output;

			SqlParameter SetUtilityEngineParam = new SqlParameter("@SetUtilityEngine", UtilityServer);
			SetUtilityEngineParam.Direction = ParameterDirection.Output;

			try
			{
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "startReplicationEngine", 
					new SqlParameter[] { new SqlParameter("@EngineName", EngineName), new SqlParameter("@PingTolerance", PingTolerance.TotalMilliseconds), new SqlParameter("@MaxNumberOfEngines", EngineMax), EngineStartedParam, SetUtilityEngineParam, new SqlParameter("@RepVersion", RepVersion), new SqlParameter("@EngineState", EngineState), new SqlParameter("@ClearWorkItems", ClearWorkItems) });

				// Output values are filled only once the command has finished, so they are read
				// after ExecuteNonQuery; a null Value leaves the false defaults in place.
				if (SetUtilityEngineParam.Value != null)
				{
					UtilityServer = (bool)SetUtilityEngineParam.Value;
				}

				if(EngineStartedParam.Value != null)
				{
					EngineStarted = (bool)EngineStartedParam.Value;
				}
			}
			catch (SqlException epate)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(epate);
				}
				throw;
			}

			// Returns false unless the procedure reported the engine as started.
			return EngineStarted;
		}

		public void UnregisterReplicationEngine(string EngineName)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "unregisterReplicationEngine", 
					new SqlParameter[] { new SqlParameter("@EngineName", EngineName) });
			}
			catch (SqlException epate)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(epate);
				}
				throw;
			}
		}

		public ReplicationEnginesDS RetrieveReplicationEngineStatus()
		{
			try
			{
				ReplicationEnginesDS DSReplicationEngines = new ReplicationEnginesDS();
				// Takes no parameters; the procedure's result set fills the ReplicationEngines
				// table.
				SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "retrieveReplicationEngineStatus", 
					DSReplicationEngines, new string[] { "ReplicationEngines" });

				return DSReplicationEngines;
			}
			catch (SqlException epate)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(epate);
				}
				throw;
			}
		}

		public void UpdateReplicationEngineState(string engineName, int state)
		{
			try
			{
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "updateEngineState",
					new SqlParameter[] { new SqlParameter("@EngineName", engineName), new SqlParameter("@NewState", state) });
			}
			catch (SqlException epate)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(epate);
				}
				throw;
			}
		}

		public void PingEngine(string EngineName)
		{
			try
			{
				// Only the engine name is sent; tolerances travel with the register, start and
				// work-list calls.
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "pingReplicationEngine", 
					new SqlParameter[] { new SqlParameter("@EngineName", EngineName) });
			}
			catch (SqlException epate)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(epate);
				}
				throw;
			}
		}

		public WorkItemsDS GetWorksItems(string EngineName)
		{
			try
			{
				WorkItemsDS DSWorkList = new WorkItemsDS();
				// Passes only the engine name and fills the same WorkItems table that
				// RetrieveWorkList uses.
				SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getWorkItems", 
					DSWorkList, new string[] { "WorkItems" }, 
					new SqlParameter[] { new SqlParameter("@EngineName", EngineName)});

				return DSWorkList;
			}
			catch (SqlException epate)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(epate);
				}
				throw;
			}
		}

		public WorkItemsDS RetrieveWorkList(string EngineName, int MaxJobCount, TimeSpan PingTolerance, double MinReplicationInterval)
		{
			try
			{
				WorkItemsDS DSWorkList = new WorkItemsDS();
				// MinReplicationInterval is already a double and is sent as given, while
				// PingTolerance is converted to milliseconds.
				SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "retrieveWorkList", 
					DSWorkList, new string[] { "WorkItems" }, 
					new SqlParameter[] { new SqlParameter("@EngineName", EngineName), new SqlParameter("@MaxJobCount", MaxJobCount), 
										 new SqlParameter("@PingTolerance", PingTolerance.TotalMilliseconds), new SqlParameter("@MinReplicationInterval", MinReplicationInterval)});

				return DSWorkList;
			}
			catch (SqlException epate)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(epate);
				}
				throw;
			}
		}

		public void AcceptWorkItem(WorkItem WorkItem, out DateTime AcceptedTime)
		{
			try
			{
				// The UTC time taken here gives the output parameter its DateTime type and is also
				// the fallback result.
				AcceptedTime = DateTime.UtcNow;
				SqlParameter OutputParam = new SqlParameter("@AcceptedTime", AcceptedTime);
				OutputParam.Direction = ParameterDirection.Output;

				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "acceptWorkItem",
					new SqlParameter[] { new SqlParameter("@Id", WorkItem.Id), OutputParam });

				// Any failure reading the output, such as an InvalidCastException when the
				// procedure leaves it as DBNull, is swallowed, and the caller then gets the UTC
				// time taken before the call.
				try
				{
					AcceptedTime = (DateTime)OutputParam.Value;
				}
				catch
				{
					// no worries
				}
			}
			catch (SqlException epate)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(epate);
				}
				throw;
			}
		}

		public void UpdateWorkItem(WorkItem WorkItem, out DateTime UpdatedTime)
		{
			try
			{
				// Local time, not UTC, gives the output parameter its type.
				UpdatedTime = DateTime.Now;
				SqlParameter OutputParam = new SqlParameter("@UpdatedTime", UpdatedTime);
				OutputParam.Direction = ParameterDirection.Output;

				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "updateWorkItem",
					new SqlParameter[] { new SqlParameter("@Id", WorkItem.Id), OutputParam });

				// A DBNull output makes this cast throw InvalidCastException, which is not a
				// SqlException and so leaves without being logged.
				UpdatedTime = (DateTime)OutputParam.Value;
			}
			catch (SqlException epate)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(epate);
				}
				throw;
			}
		}

		public void UpdateWorkItemActiveItemId(WorkItem WorkItem, Guid ActiveItemId, string Description)
		{
			try
			{
				// Stores ActiveItemId and Description against the work item's Id; nothing is read
				// back.
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "UpdateWorkItemActiveItemId",
					new SqlParameter[] { new SqlParameter("@Id", WorkItem.Id), new SqlParameter("@ActiveItemId", ActiveItemId), new SqlParameter("@Description", Description) });
			}
			catch (SqlException epate)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(epate);
				}
				throw;
			}
		}

		public void CompleteWorkItem(WorkItem WorkItem, bool DeleteWorkItem, out DateTime CompletedTime)
		{
			try
			{
				// The local time taken here is sent as the input @CompletedTime, so the out value
				// is exactly what the procedure received; DeleteWorkItem is passed through as a
				// flag.
				CompletedTime = DateTime.Now;
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "completeWorkItem",
					new SqlParameter[] { new SqlParameter("@Id", WorkItem.Id), new SqlParameter("@DeleteWorkItem", DeleteWorkItem), new SqlParameter("@CompletedTime", CompletedTime) });
			}
			catch (SqlException epate)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(epate);
				}
				throw;
			}
		}
	}
}
