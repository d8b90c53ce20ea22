/*
 * Loads and saves replicator event definitions through stored procedures, using the typed
 * ReplicatorEventsDS and its "ReplicatorEvents" table. GetAllReplicatorEvents reads the set for
 * one SharePoint major version. UpdateReplicatorEvents writes a changed dataset back through
 * separate insert, update and delete procedures.
 */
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
	/// Provides data access functionality for replicator event definitions.
	/// </summary>
	class ReplicatorEventsDAL : BaseDAL
	{
		/// <summary>
		/// Instantiates a new instance of the DAL class.
		/// </summary>
		public ReplicatorEventsDAL(Replicator Replicator, Database Database)
			: base(Replicator, Database)
		{ }

		#region Public Functions

		public ReplicatorEventsDS GetAllReplicatorEvents(int SharePointMajorVersion)
		{
			try
			{
                ReplicatorEventsDS ReplicatorEvents = new ReplicatorEventsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllReplicatorEvents", ReplicatorEvents, new string[] { "ReplicatorEvents" }, new SqlParameter("@SharePointVersion", SharePointMajorVersion));
                return ReplicatorEvents;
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

		public ReplicatorEventsDS UpdateReplicatorEvents(ReplicatorEventsDS dsReplicatorEvents)
		{
			try
			{
                // The insert binds 19 columns in the procedure's parameter order. The update below
                // binds 15, leaving out Queueable, Captureable, RequireHooks and PackageFormats,
                // so this method writes those four only for new rows.
                SqlCommand insertCmd = SqlHelper.CreateCommand(Connection, "insertReplicatorEvent", new string[] { "EventId", "EventGroupId", "EventTitle", "EventDescription", "AssemblyName", "SharePointEventClass", "EventControllerClass", "Visible", "Enabled", "Queueable", "Captureable", "RequireHooks", "PackageFormats", "AddToMaps", "MinRepVersion", "ReplicatorVersionMatch", "SharePointVersion", "LowerVersionLimit", "UpperVersionLimit" });
                SqlCommand updateCmd = SqlHelper.CreateCommand(Connection, "updateReplicatorEvent", new string[] { "EventId", "EventGroupId", "EventTitle", "EventDescription", "AssemblyName", "SharePointEventClass", "EventControllerClass", "Visible", "Enabled", "AddToMaps", "MinRepVersion", "ReplicatorVersionMatch", "SharePointVersion", "LowerVersionLimit", "UpperVersionLimit" });
                // Deletion is keyed by the pair EventId and EventGroupId.
                SqlCommand deleteCmd = SqlHelper.CreateCommand(Connection, "deleteReplicatorEvent", new string[] { "EventId", "EventGroupId" });
                
                // UpdateDataset takes insert, delete, update in that order, not insert, update,
                // delete. Swapping the last two would run the wrong procedure on changed rows.
                SqlHelper.UpdateDataset(insertCmd, deleteCmd, updateCmd, dsReplicatorEvents, "ReplicatorEvents");

                return dsReplicatorEvents;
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
