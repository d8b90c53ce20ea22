/*
 * Reads and snapshots performance counters for one server, virtual server and counter type through
 * two stored procedures on the connection supplied by BaseDAL. Both methods send the counter type
 * as a short. Both share one error path: a SqlException is logged as a warning when the database
 * settings ask for it, then rethrown with throw so its stack trace survives, while other
 * exceptions pass through unlogged.
 */
using System;
using Microsoft.ApplicationBlocks.Data;
using System.Data.SqlClient;
using System.Data;

using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.PerformanceCounters;
using Lorvevex.Replicator;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.Data
{
	internal class PerformanceCountersDAL : BaseDAL
	{
		public PerformanceCountersDAL(Replicator Replicator, Lorvevex.Common.Databases.Database Database)
			: base (Replicator, Database)
		{
		}
		public PerformanceCountersDS GetPerformanceCounter(int ServerID, Guid VirtualServerID, PerformanceCounterTypes PerformanceCounterType)
		{
			try
			{
				PerformanceCountersDS DSPerformanceCounters = new PerformanceCountersDS();
				// The first result set fills the typed dataset's PerformanceCounters table;
				// casting the enum to short makes @Type go out as a smallint rather than the
				// enum's underlying int.
				SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getPerformanceCounter", 
					DSPerformanceCounters, new string[] { "PerformanceCounters" }, 
					new SqlParameter[] { new SqlParameter("@ServerID", ServerID), new SqlParameter("@VirtualServerID", VirtualServerID), new SqlParameter("@Type", (short)PerformanceCounterType )});

				return DSPerformanceCounters;
			}
			catch(SqlException epate)
			{
				if(Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(epate);
				}
				throw;
			}
		}
		public DateTime CreatePerformanceCounterSnapshot(int ServerID, Guid VirtualServerID, PerformanceCounterTypes PerformanceCounterType)
		{
			try
			{
				DateTime dtLastRunTime = DateTime.MinValue;
				// The type is set explicitly to DateTime, and the value the procedure writes back
				// is read from this same parameter object once ExecuteNonQuery returns.
				SqlParameter param = new SqlParameter("@@LastRunTime", dtLastRunTime);
				param.SqlDbType = SqlDbType.DateTime;
				param.Direction = ParameterDirection.Output;

				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "CreatePerformanceCounterSnapshot", 
					new SqlParameter[] { new SqlParameter("@ServerID", ServerID), new SqlParameter("@VirtualServerID", VirtualServerID), new SqlParameter("@Type", (short)PerformanceCounterType), param });

				dtLastRunTime = System.Convert.ToDateTime(param.Value);

				return dtLastRunTime;
			}
			catch(SqlException epate)
			{
				if(Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(epate);
				}
				throw;
			}
		}
	}
}
