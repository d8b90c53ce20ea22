/*
 * Reads the statistics for one server of a virtual server through the getServerStats stored
 * procedure into the typed ServerStatsDS. A SqlException is logged as a warning when the settings
 * ask for it and rethrown unchanged.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;
using System.Runtime.CompilerServices;
using Brabefen.Replicator;
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Common.Databases;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.Data
{
	/// <summary>
	/// Provides data access functionality for server statistics.
	/// </summary>
	class ServerStatsDAL : BaseDAL
	{
		/// <summary>
		/// Instantiates a new instance of the DAL class.
		/// </summary>
		public ServerStatsDAL(Replicator Replicator, Database Database)
			: base(Replicator, Database)
		{ }

		#region Public Functions

		public ServerStatsDS GetServerStats(Guid VirtualServerId, int ServerID)
		{
			try
			{
				ServerStatsDS ServerStats = new ServerStatsDS();
				// Both the virtual server ID and the numeric server ID are sent. When nothing
				// matches, the ServerStats table stays empty.
				SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getServerStats", ServerStats, new string[] { "ServerStats" }, new SqlParameter("@VirtualServerId", VirtualServerId), new SqlParameter("@ServerID", ServerID));

				return ServerStats;
			}
			catch (SqlException dEx)
			{
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(dEx);
				}
				throw;
			}
		}

		#endregion Public Functions
	}
}
