/*
 * Reads and writes SharePoint event rows through stored procedures, loading each result into the
 * typed SharePointEventsDS under its "SharePointEvents" table. Every method goes through the
 * inherited Connection, so the first call starts the base class's impersonation. A SqlException is
 * logged as a warning when the database settings ask for it, then rethrown with throw;, which
 * keeps its stack trace. UpdateSharePointEvents writes a changed dataset back row by row, and
 * GetFilteredEvents backs an event browser with optional filters.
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
	/// Provides data access functionality for SharePoint events.
	/// </summary>
	class EventsDAL : BaseDAL
	{
		/// <summary>
		/// Instantiates a new instance of the DAL class.
		/// </summary>
		public EventsDAL(Replicator Replicator, Database Database)
			: base(Replicator, Database)
		{ }


        /// <summary>
        /// Gets a specific SharepoitEvent
        /// </summary>
        /// <param name="EventID">the event ID</param>
        /// <returns>A SharePointEventsDS</returns>
        public SharePointEventsDS RetrieveSingleSharePointEvent(Guid EventID)
        {
            try
            {
                SharePointEventsDS SharePointEvents = new SharePointEventsDS();
                // A new dataset is built for each call, so callers never share results. An ID with
                // no match yields an empty table rather than an error.
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "retrieveSingleSharePointEvent", SharePointEvents, new string[] { "SharePointEvents" }, new SqlParameter("@EventID", EventID));
                return SharePointEvents;
            }
            catch (SqlException dEx)
            {
                // Logging depends on the Replicator's settings, so this catch relies on a
                // Replicator having been given to the constructor.
                if (Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(dEx);
                }
                throw;
            }
        }

        /// <summary>
        /// Gets all unmatched SharepointEvents.
        /// </summary>
        /// <returns>A SharePointEventDS containing all unmatch sharepoint events</returns>
        public SharePointEventsDS GetAllUnmatchedSharePointEvents(Guid VirtualServerId, bool PreProcessedOnly)
        {
            // The flag is sent as an integer: true becomes 1 and false becomes 0.
            int PreProcessedOnlyVal = (PreProcessedOnly ? 1 : 0);
            // Declared outside the try so that the catch below can hand the partly filled table to
            // DetailedConstraintException.
            SharePointEventsDS SharePointEvents = new SharePointEventsDS();
            try
            {
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllUnmatchedSharePointEvents", SharePointEvents, new string[] { "SharePointEvents" }, 
                                        new SqlParameter("@VirtualServerId", VirtualServerId), 
                                        new SqlParameter("@GetPreProcessedOnly", PreProcessedOnlyVal));
                
                return SharePointEvents;
            }
            catch(ConstraintException e)
            {
                // A ConstraintException means the loaded rows broke the typed dataset's
                // constraints. The new exception carries the table as loaded so far, with the
                // original exception as its inner exception.
                DetailedConstraintException de = new DetailedConstraintException(e.Message, SharePointEvents.SharePointEvents, e);
                if (Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(e);
                }
                // Unlike the SqlException path, this throws a new exception, so the caller sees
                // DetailedConstraintException rather than ConstraintException.
                throw de;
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
        /// Gets all sharepoint events for a specific replicationMap
        /// </summary>
        /// <param name="ReplicationObjectID">The replication Map ID</param>
        /// <returns>A SharePointEventDS containing all sharepoint event for 
        /// a specific replication map</returns>
        public SharePointEventsDS GetAllSharepointEventsForAReplicationMap(Guid ReplicationObjectID)
        {
            try
            {
                SharePointEventsDS SharepointEvents = new SharePointEventsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllSharePointEventsForAReplicationObject",
                                          SharepointEvents, new string[] { "SharePointEvents" }, new SqlParameter("@ReplicationObjectID", ReplicationObjectID));
                return SharepointEvents;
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
        /// Updates the sharepoint Event
        /// </summary>
        /// <param name="dsSharePointEvents">dataset containing the shareSharePoint event to update.</param>
        /// <returns> A SharePointEventDS with the updated data</returns>

        public SharePointEventsDS UpdateSharePointEvents(SharePointEventsDS dsSharePointEvents)
        {
            try
            {
                // CreateCommand binds the listed DataTable columns to the stored procedure's
                // parameters by position, so this list must follow the procedure's parameter
                // order. Inserting or moving a name here without matching the procedure shifts
                // every value after it.
                SqlCommand updateCmd = SqlHelper.CreateCommand(Connection, "updateSharePointEvent", new string[] { "EventId", "ReplicationObjectID", "WebId", "SiteId", "PreProcessingRequired", "SpecificServer", "ClassificationId", "Event", "SubEvent", "RepositoryId", "ParentRepositoryId", "FolderPath" });
                // Deletes are keyed by EventId alone.
                SqlCommand deleteCmd = SqlHelper.CreateCommand(Connection, "deleteSharePointEvent", new string[] { "EventId" });

                // UpdateDataset takes its commands in the order insert, delete, update. No insert
                // command is given here, so only modified and deleted rows of the table have a
                // command to run.
                SqlHelper.UpdateDataset(null, deleteCmd, updateCmd, dsSharePointEvents, "SharePointEvents");

                // The same dataset instance that was passed in is returned, holding the row states
                // UpdateDataset left.
                return dsSharePointEvents;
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

        #region Event Browser
        /// <summary>
        /// Every filter after VirtualServerId is nullable or a reference type. A null argument
        /// becomes a parameter whose Value is a null reference, not DBNull.Value.
        /// </summary>
        public SharePointEventsDS GetFilteredEvents(
            Guid VirtualServerId
            , Guid? ReplicationMapId
            , Guid? LocalFamilyId 
            , string RepositoryId
            , string ParentRepositoryId 
            , int? Event
            , string QueueSetName
            , string SequenceKey
            , DateTime? EventIntervalStart
            , DateTime? EventIntervalEnd
            , bool? Processed
            )
        {
            try
            {
                SharePointEventsDS SharePointEvents = new SharePointEventsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getFilteredEvents",
                    SharePointEvents,
                    new string[] { "SharePointEvents" },
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@ReplicationObjectId", ReplicationMapId),
                    new SqlParameter("@LocalFamilyId", LocalFamilyId),
                    new SqlParameter("@RepositoryId", RepositoryId),
                    new SqlParameter("@ParentRepositoryId", ParentRepositoryId),
                    new SqlParameter("@Event", Event),
                    new SqlParameter("@QueueSetName", QueueSetName),
                    new SqlParameter("@SequenceKey", SequenceKey),
                    new SqlParameter("@EventIntervalStart", EventIntervalStart),
                    new SqlParameter("@EventIntervalEnd", EventIntervalEnd),
                    new SqlParameter("@Processed", Processed)
                    );
                return SharePointEvents;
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
        #endregion
    }
}
