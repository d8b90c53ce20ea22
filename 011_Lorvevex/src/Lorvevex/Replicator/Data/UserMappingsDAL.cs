/*
 * Stores mappings from an old user name to a new one, kept per virtual server. Single rows are
 * read, added and deleted through direct stored procedure calls. GetAllUserMappings and
 * DeleteAllUserMappings work on every mapping of one virtual server. UpdateUserMappings writes a
 * changed UserMappingsDS back in one batch. All calls share the inherited Connection and log and
 * rethrow SqlException the same way.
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
using System.Data.Common;

namespace Lorvevex.Replicator.Data
{
	/// <summary>
	/// Provides data access functionality for user mappings.
	/// </summary>
	class UserMappingsDAL : BaseDAL
	{
		/// <summary>
		/// Instantiates a new instance of the DAL class.
		/// </summary>
		public UserMappingsDAL(Replicator Replicator, Database Database)
			: base(Replicator, Database)
		{ }

		#region Public Functions

		public UserMappingsDS GetAllUserMappings(Guid VirtualServerID)
		{
			try
			{
				UserMappingsDS UserMappings = new UserMappingsDS();
				SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllUserMappings", UserMappings, new string[] { "UserMappings" }, new SqlParameter("@VirtualServerID", VirtualServerID));

				return UserMappings;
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

		public UserMappingsDS GetUserMapping(Guid VirtualServerID, string OldUser)
		{
			try
			{
				UserMappingsDS UserMappings = new UserMappingsDS();
				// A mapping is looked up by the pair of virtual server ID and old user, so the
				// table holds only matching rows, or none.
				SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getUserMapping", UserMappings, new string[] { "UserMappings" }, new SqlParameter("@VirtualServerID", VirtualServerID), new SqlParameter("@OldUser", OldUser));

				return UserMappings;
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

		public void AddUserMapping(Guid VirtualServerID, string OldUser, string NewUser)
		{
			try
			{
				// Uses the same insertUserMapping procedure as the batch insert in
				// UpdateUserMappings.
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "insertUserMapping",
					new SqlParameter("@VirtualServerID", VirtualServerID),
					new SqlParameter("@OldUser", OldUser),
					new SqlParameter("@NewUser", NewUser));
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

		public void DeleteAllUserMappings(Guid VirtualServerID)
		{
			try
			{
				// Removes every mapping of the given virtual server. The row count from
				// ExecuteNonQuery is not returned.
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "deleteAllUserMappings",
					new SqlParameter("@VirtualServerID", VirtualServerID));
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

		public void DeleteUserMapping(Guid VirtualServerID, string OldUser)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "deleteUserMapping",
					new SqlParameter("@VirtualServerID", VirtualServerID),
					new SqlParameter("@OldUser", OldUser));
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

		public UserMappingsDS UpdateUserMappings(UserMappingsDS dsUserMappings)
		{
			try
			{
				// Column names are bound to the procedure's parameters by position, so each list
				// must follow its procedure's parameter order.
				SqlCommand insertCmd = SqlHelper.CreateCommand(Connection, "insertUserMapping", new string[] { "VirtualServerId", "OldUser", "NewUser" });
				// The update command binds only VirtualServerId and OldUser, the same two columns
				// as the delete command.
				SqlCommand updateCmd = SqlHelper.CreateCommand(Connection, "updateUserMapping", new string[] { "VirtualServerId", "OldUser" });
				SqlCommand deleteCmd = SqlHelper.CreateCommand(Connection, "deleteUserMapping", new string[] { "VirtualServerId", "OldUser" });

				// The argument order is insert, delete, update. The same dataset instance is
				// returned below.
				SqlHelper.UpdateDataset(insertCmd, deleteCmd, updateCmd, dsUserMappings, "UserMappings");

				return dsUserMappings;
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
