/*
 * Maintains the list of SharePoint versions the replicator knows. Each entry has a friendly name,
 * product, version number, minimum replicator version, a supported flag, and extend and unextend
 * scripts for content, portal, configuration and social databases. Add and Update send the same
 * sixteen values to insert and update procedures, GetAll loads the rows into
 * SupportedWSSVersionsDS, and the two delete methods remove one version or all of them. Each call
 * runs on the inherited Connection and rethrows any SqlException after optional warning logging.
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
	/// Provides data access functionality for supported WSS versions.
	/// </summary>
	class SupportedWSSVersionsDAL : BaseDAL
	{
		/// <summary>
		/// Instantiates a new instance of the DAL class.
		/// </summary>
		public SupportedWSSVersionsDAL(Replicator Replicator, Database Database)
			: base(Replicator, Database)
		{ }

		#region Public Functions

		/// <summary>
		/// These parameters are passed by name, so, unlike the column-list commands, their order
		/// does not have to match the procedure. A null string argument gives a parameter with a
		/// null Value.
		/// </summary>
		public void AddSupportedWSSVersion(string Version, string FriendlyName, string Product, int WSSVersionNumber,
			string MinReplicatorVersion, bool Supported, string ContentDBExtendScript, string ContentDBUnExtendScript,
			string ContentDBExtendTouchUpScript, string ContentDBUnExtendTouchUpScript, string ContentDBPortalExtendScript,
			string ContentDBPortalUnExtendScript, string ConfigDBExtendScript, string ConfigDBUnExtendScript,
			string SocialDBExtendScript, string SocialDBUnExtendScript)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "insertSupportedWSSVersion",
					new SqlParameter("@Version", Version),
					new SqlParameter("@FriendlyName", FriendlyName),
					new SqlParameter("@Product", Product),
					new SqlParameter("@WSSVersionNumber", WSSVersionNumber),
					new SqlParameter("@MinReplicatorVersion", MinReplicatorVersion),
					new SqlParameter("@Supported", Supported),
                    new SqlParameter("@ContentDBExtendScript", ContentDBExtendScript),
                    new SqlParameter("@ContentDBUnExtendScript", ContentDBUnExtendScript),
                    new SqlParameter("@ContentDBExtendTouchUpScript", ContentDBExtendTouchUpScript),
                    new SqlParameter("@ContentDBUnExtendTouchUpScript", ContentDBUnExtendTouchUpScript),
                    new SqlParameter("@ContentDBPortalExtendScript", ContentDBPortalExtendScript),
                    new SqlParameter("@ContentDBPortalUnExtendScript", ContentDBPortalUnExtendScript),
                    new SqlParameter("@ConfigDBExtendScript", ConfigDBExtendScript),
                    new SqlParameter("@ConfigDBUnExtendScript", ConfigDBUnExtendScript),
                    new SqlParameter("@SocialDBExtendScript", SocialDBExtendScript),
                    new SqlParameter("@SocialDBUnExtendScript", SocialDBUnExtendScript));
			}
			catch (SqlException dEx)
			{
				// The Replicator settings decide whether the error is logged. Either way it is
				// rethrown with its original stack trace.
				if (Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(dEx);
				}
				throw;
			}
		}

        /// <summary>
        /// Sends the same sixteen parameters as AddSupportedWSSVersion, but to a different
        /// procedure. A new column therefore has to be added to both methods and both procedures.
        /// </summary>
        public void UpdateSupportedWSSVersion(string Version, string FriendlyName, string Product, int WSSVersionNumber,
			string MinReplicatorVersion, bool Supported, string ContentDBExtendScript, string ContentDBUnExtendScript,
			string ContentDBExtendTouchUpScript, string ContentDBUnExtendTouchUpScript, string ContentDBPortalExtendScript,
			string ContentDBPortalUnExtendScript, string ConfigDBExtendScript, string ConfigDBUnExtendScript,
			string SocialDBExtendScript, string SocialDBUnExtendScript)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "updateSupportedWSSVersion",
					new SqlParameter("@Version", Version),
					new SqlParameter("@FriendlyName", FriendlyName),
					new SqlParameter("@Product", Product),
					new SqlParameter("@WSSVersionNumber", WSSVersionNumber),
					new SqlParameter("@MinReplicatorVersion", MinReplicatorVersion),
					new SqlParameter("@Supported", Supported),
                    new SqlParameter("@ContentDBExtendScript", ContentDBExtendScript),
                    new SqlParameter("@ContentDBUnExtendScript", ContentDBUnExtendScript),
                    new SqlParameter("@ContentDBExtendTouchUpScript", ContentDBExtendTouchUpScript),
                    new SqlParameter("@ContentDBUnExtendTouchUpScript", ContentDBUnExtendTouchUpScript),
                    new SqlParameter("@ContentDBPortalExtendScript", ContentDBPortalExtendScript),
                    new SqlParameter("@ContentDBPortalUnExtendScript", ContentDBPortalUnExtendScript),
                    new SqlParameter("@ConfigDBExtendScript", ConfigDBExtendScript),
                    new SqlParameter("@ConfigDBUnExtendScript", ConfigDBUnExtendScript),
                    new SqlParameter("@SocialDBExtendScript", SocialDBExtendScript),
                    new SqlParameter("@SocialDBUnExtendScript", SocialDBUnExtendScript));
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

		public SupportedWSSVersionsDS GetAllSupportedWSSVersions()
		{
			try
			{
				SupportedWSSVersionsDS SupportedWSSVersions = new SupportedWSSVersionsDS();
				// No filter is passed, so the procedure alone decides which rows come back into
				// the SupportedWSSVersions table.
				SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllSupportedWSSVersions", SupportedWSSVersions, new string[] { "SupportedWSSVersions" });

				return SupportedWSSVersions;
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

		public void DeleteAllSupportedWSSVersions()
		{
			try
			{
				// Runs without parameters, and the affected-row count returned by ExecuteNonQuery
				// is dropped.
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "deleteAllSupportedWSSVersions");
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

		/// <summary>
		/// Version is the only value sent, so it alone selects the row to remove.
		/// </summary>
		public void DeleteSupportedWSSVersion(string Version)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "deleteSupportedWSSVersion",
					new SqlParameter("@Version", Version));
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
