/*
 * Writes, counts, reads and purges the replicated-event log kept per web application. Inserts,
 * windowed reads and purges go through stored procedures, while the oldest date and the counts use
 * short inline parameterised queries. Reads come back as a ReplicatedEventsDS with the rows in its
 * ReplicatedEvents table. Two of the description searches wrap the text in percent signs here,
 * while the paged search passes its text as given. Every method handles a SqlException the same
 * way: it is logged as a warning only when DataBaseSettings.LogExceptions is set, then rethrown.
 */
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.EventHandlers;
using System;
using Microsoft.ApplicationBlocks.Data;
using System.Data.SqlClient;
using System.Data;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;

namespace Lorvevex.Replicator.Data
{
	internal class ReplicatedEventsDAL : BaseDAL
	{
		public ReplicatedEventsDAL(Replicator Replicator, Lorvevex.Common.Databases.Database Database)
			: base (Replicator, Database)
		{
		}

		public void AddReplicatedEvent(Guid EventId, Guid WebApplicationID, int ServerID, Guid ReplicationMapID, 
			Guid PackageID, int Event, DateTime EventCaptureTime, Guid OriginatingEventId, 
			string OriginatingWebApplication, ReplicationDirection Direction, string Description, EventStatus Status, 
			string StatusMessage, DateTime StatusDate, string UserLoginName, Guid SiteId, Guid WebId, 
			Guid ListId, int ItemId, Guid ItemGuid, string ItemName, string QueueSetName, Guid ClassificationId, 
			string PackageSequenceKey, long PackageSequenceNumber)
		{
			// DateTime.MinValue (year 1) lies below the earliest value SQL Server's datetime
			// accepts (1 January 1753), so an unset time is mapped to SqlDateTime.MinValue to keep
			// the parameter in range; the same is done for StatusDate below.
			if (EventCaptureTime == DateTime.MinValue)
				EventCaptureTime = System.Data.SqlTypes.SqlDateTime.MinValue.Value;

			if (StatusDate == DateTime.MinValue)
				StatusDate = System.Data.SqlTypes.SqlDateTime.MinValue.Value;

			// A null name is replaced so @ItemName is sent as an empty string rather than without
			// a value.
			if (ItemName == null)
				ItemName = String.Empty;

			try
			{
				// Named parameters are matched to insertReplicatedEvent by name, so their order in
				// this array does not matter; Direction and Status go out as their enum values.
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "insertReplicatedEvent",
					new SqlParameter[] { new SqlParameter("@EventId", EventId), new SqlParameter("@WebApplicationID", WebApplicationID), new SqlParameter("@ServerID", ServerID), 
											 new SqlParameter("@ReplicationMapID", ReplicationMapID), new SqlParameter("@PackageID", PackageID), new SqlParameter("@Event", Event), 
											 new SqlParameter("@EventCaptureTime", EventCaptureTime), new SqlParameter("@OriginatingEventId", OriginatingEventId), new SqlParameter("@OriginatingWebApplication", OriginatingWebApplication),
											 new SqlParameter("@ReplicationDirection", Direction), new SqlParameter("@Description", Description), new SqlParameter("@Status", Status),
											 new SqlParameter("@StatusMessage", StatusMessage), new SqlParameter("@StatusDate", StatusDate), new SqlParameter("@User", UserLoginName),
											 new SqlParameter("@SiteId", SiteId), new SqlParameter("@WebId", WebId), new SqlParameter("@ListId", ListId), 
											 new SqlParameter("@ItemId", ItemId), new SqlParameter("@ItemGuid", ItemGuid), new SqlParameter("@ItemName", ItemName),
											 new SqlParameter("@QueueSetName", QueueSetName), new SqlParameter("@ClassificationId", ClassificationId), new SqlParameter("@PackageSequenceKey", PackageSequenceKey),
											 new SqlParameter("@PackageSequenceNumber", PackageSequenceNumber) });
			}
			catch(SqlException epate)
			{
				// LogExceptions only controls logging; the exception is rethrown either way, and
				// exceptions other than SqlException, such as a failed cast, never reach this
				// block.
				if(Replicator.Settings.DataBaseSettings.LogExceptions)
				{
					ReplicatorException.LogWarningException(epate);
				}
				throw;
			}
		}

        public ReplicatedEventsDS RetrieveReplicatedEvents(Guid WebApplicationID, DateTime StartDate, DateTime EndDate, string Description)
		{
			try
			{
				ReplicatedEventsDS DSReplicatedEvents = new ReplicatedEventsDS();

                // Description must not be null, since Trim is called on it. Surrounding spaces are
                // dropped and percent signs added, so " copy " is sent as "%copy%" and an empty
                // string as "%%".
                Description = "%" + Description.Trim() + "%";

                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "retrieveReplicatedEventsForAWebApp",
                    DSReplicatedEvents, new string[] { "ReplicatedEvents" },
                        new SqlParameter[] { new SqlParameter("@WebApplicationId", WebApplicationID), new SqlParameter("@StartDate", StartDate), new SqlParameter("@EndDate", EndDate), new SqlParameter("@Description", Description) });

				return DSReplicatedEvents;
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

		public DateTime RetrieveOldestEventDate(Guid WebApplicationID)
		{
			try
			{
				String strSQLRetrieveOldest = "select min(StatusDate) from ReplicatedEvents where WebApplicationID = @WebApplicationID";

				Object returnResult = SqlHelper.ExecuteScalar(Connection, CommandType.Text, strSQLRetrieveOldest,
					new SqlParameter[] { new SqlParameter("@WebApplicationID", WebApplicationID) });
				// MIN over no rows yields NULL, which ExecuteScalar returns as DBNull; when the
				// web application has no events the current UTC time is returned instead of a
				// stored date.
				if (returnResult != System.DBNull.Value)
				{
					return (DateTime)returnResult;
				}

				return DateTime.UtcNow;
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


		public int RetrieveNumberOfReplicatedEvents(Guid WebApplicationID)
		{
			try
			{
				String strSQLRetrieveSpecificNumber = "select count(*) from ReplicatedEvents where WebApplicationID = @WebApplicationID";

				// COUNT(*) yields a SQL int, which ExecuteScalar returns boxed as Int32, so the
				// direct cast holds; a web application with no rows gives 0.
				int intReturnResult = (int)SqlHelper.ExecuteScalar(Connection, CommandType.Text, strSQLRetrieveSpecificNumber,
					new SqlParameter[] { new SqlParameter("@WebApplicationID", WebApplicationID) });
				return intReturnResult;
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

        public int RetrieveNumberOfFilteredReplicatedEvents(Guid WebApplicationID, string Description)
        {
            try
            {
                String strSQLRetrieveSpecificNumber = "select count(*) from ReplicatedEvents where WebApplicationID = @WebApplicationID AND Description LIKE @Description";

                // The text is used as given inside a LIKE pattern: "copy" becomes "%copy%" and
                // counts rows whose Description contains it, and a null Description concatenates
                // to "%%", which matches every non-null Description.
                int intReturnResult = (int)SqlHelper.ExecuteScalar(Connection, CommandType.Text, strSQLRetrieveSpecificNumber,
                    new SqlParameter[] { new SqlParameter("@WebApplicationID", WebApplicationID), new SqlParameter("@Description", "%" + Description + "%") });
                return intReturnResult;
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

        public ReplicatedEventsDS RetrieveReplicatedEvents(Guid WebApplicationID, int NumberOfEvents)
        {
            try
            {
                ReplicatedEventsDS DSReplicatedEvents = new ReplicatedEventsDS();
                // The requested count goes out as @NumberOfRows, and the procedure's rows fill the
                // ReplicatedEvents table.
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "retrieveReplicatedEventsSpecificNumber",
                    DSReplicatedEvents, new string[] { "ReplicatedEvents" },
                        new SqlParameter[] { new SqlParameter("@WebApplicationId", WebApplicationID), new SqlParameter("@NumberOfRows", NumberOfEvents) });

                return DSReplicatedEvents;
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

        public ReplicatedEventsDS RetrieveReplicatedEvents(Guid WebApplicationID, long SequenceNumber, int MaxRows)
        {
            try
            {
                ReplicatedEventsDS DSReplicatedEvents = new ReplicatedEventsDS();
                // SequenceNumber is a long, so @SequenceNumber is sent as a bigint and keeps its
                // full 64-bit range; MaxRows goes out as @MaxRows.
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "retrieveReplicatedEventsForAWebAppDefinedWindow",
                    DSReplicatedEvents, new string[] { "ReplicatedEvents" },
                        new SqlParameter[] { new SqlParameter("@WebApplicationId", WebApplicationID), new SqlParameter("@SequenceNumber", SequenceNumber), new SqlParameter("@MaxRows", MaxRows) });

                return DSReplicatedEvents;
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

        public ReplicatedEventsDS RetrieveFilteredPagedReplicatedEvents(Guid WebApplicationID, int PageIndex, int RowLimit, string DescriptionSearchString)
        {
            try
            {
                ReplicatedEventsDS DSReplicatedEvents = new ReplicatedEventsDS();
                // This overload takes no CommandType: the string is treated as a stored procedure
                // name and the Data Application Block assigns the array entries to the procedure's
                // parameters by position, so their order here must follow the procedure's declared
                // order. The search text is sent without added percent signs.
                SqlHelper.FillDataset(Connection, "retrieveFilteredPagedReplicatedEvents", DSReplicatedEvents, new string[] { "ReplicatedEvents" },
                        new SqlParameter[] { new SqlParameter("@WebApplicationId", WebApplicationID), new SqlParameter("@PageIndex", PageIndex), new SqlParameter("@RowLimit", RowLimit), new SqlParameter("@Description", DescriptionSearchString) });

                return DSReplicatedEvents;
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

		public void PurgeReplicatedEvent(Guid WebApplicationID, DateTime PurgeDate)
		{
			try
			{
                // Date overload: the web application and the cutoff date go to
                // purgeReplicatedEvents.
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "purgeReplicatedEvents",
                        new SqlParameter[] { new SqlParameter("@WebApplicationID", WebApplicationID), new SqlParameter("@PurgeDate", PurgeDate) });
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

        public void PurgeReplicatedEvent(Guid WebApplicationID, int logs)
        {
            try
            {
                    // Shares its name with the date overload, so the compile-time type of the
                    // second argument picks the procedure: an int sends @Logs to
                    // purgeReplicatedEventsLogs, a DateTime sends @PurgeDate to
                    // purgeReplicatedEvents.
                    SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "purgeReplicatedEventsLogs",
                                new SqlParameter[] { new SqlParameter("@WebApplicationID", WebApplicationID), new SqlParameter("@Logs", logs) });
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

        public void PurgeReplicatedEventSpecificNumber(Guid WebApplicationID, int logs)
        {
            try
            {
                    // Sends the same @Logs value as the int overload, but to
                    // purgeReplicatedEventsLogsSpecificNumber.
                    SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "purgeReplicatedEventsLogsSpecificNumber",
                                new SqlParameter[] { new SqlParameter("@WebApplicationID", WebApplicationID), new SqlParameter("@Logs", logs) });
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
