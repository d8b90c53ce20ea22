/*
 * Reads and writes replication queue item records through named SQL Server stored procedures,
 * using the Microsoft Data Application Block's SqlHelper on the Connection inherited from BaseDAL.
 * Each read method builds a fresh typed ReplicationQueueItemsDS and fills its
 * ReplicationQueueItems table from the first result set of one procedure. Writes take two forms:
 * whole rows go through insert, update and delete commands handed to SqlHelper.UpdateDataset, and
 * single fields change through direct ExecuteNonQuery calls. Every method that catches
 * SqlException logs it as a warning only when the replicator's database settings ask for it, then
 * rethrows it unchanged. A separate SerializationBinder makes deserialized type names resolve
 * against the assembly that is running.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities;
using System.Collections;
using Lorvevex.Replicator.Features;
using Brabefen.Replicator;
using Brabefen.Utilities;
using System.Reflection;
using System.Runtime.Serialization;
using Unity;
using Lorvevex.Replicator.Data;
using Lorvevex.Common.Databases;
using Microsoft.ApplicationBlocks.Data;


namespace Lorvevex.Replicator.Data
{
    /// <summary>
    /// Holds no state of its own; the connection and the owning replicator both come from BaseDAL.
    /// Every read passes the table name "ReplicationQueueItems", which has to match the table name
    /// in the typed dataset for the rows to land in the typed table.
    /// </summary>
    internal class ReplicationQueueItemsDAL : BaseDAL
    {
        #region Constructors..
        /// <summary>
        /// Both arguments go straight to the base class. Each catch block later reads
        /// Replicator.Settings.DataBaseSettings, so a null replicator or null settings would turn a
        /// SQL error into a NullReferenceException thrown from inside the catch.
        /// </summary>
        public ReplicationQueueItemsDAL(Lorvevex.Replicator.Replicator Replicator, Database Database) : base(Replicator, Database) { }
        #endregion

        #region Methods..
        /// <summary>
        /// The only argument is the watchdog threshold, so no virtual server or server filter is
        /// applied here. Which items count as transferring, and how the threshold is compared, is
        /// decided entirely inside getTransferringQueueItems.
        /// </summary>
        public ReplicationQueueItemsDS GetTransferingQueueItems(int WatchDogThreshold)
        {
            // Only SqlException is caught. Any other exception thrown in the try block passes
            // straight through without the logging step.
            try
            {
                // A new dataset on every call means results are never merged into rows left over
                // from an earlier query.
                ReplicationQueueItemsDS QueueItemsDS = new ReplicationQueueItemsDS();
                // With one table name, the first result set maps onto the typed
                // ReplicationQueueItems table. A procedure that returns no rows leaves an empty
                // table, so callers get a dataset with zero rows rather than null.
                Microsoft.ApplicationBlocks.Data.SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getTransferringQueueItems", QueueItemsDS, new string[1] { "ReplicationQueueItems"}, 
                    new SqlParameter("@WatchDogThreshold", WatchDogThreshold));

                return QueueItemsDS;
            }
            catch (SqlException ex)
            {
                // Logging is optional and depends on configuration. The exception is rethrown
                // whether or not it was logged.
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                // A bare throw keeps the original SQL stack trace for the caller, where throw ex
                // would reset it.
                throw;
            }
        }

        /// <summary>
        /// Retrieves replication queue items with conflict flag set
        /// </summary>
        /// <param name="VirtualServerID">Virtual server ID</param>
        /// <param name="WebID">site ID</param>
        /// <param name="Direction">Direction</param>
        /// <returns>ReplicationQueueItemsDS</returns>
        public ReplicationQueueItemsDS GetAllSiteReplicationQueueItemsWithConflicts(Guid VirtualServerID, Guid WebID, ReplicationDirection Direction)
        {
            // Follows the same try, fill, return and log-then-rethrow pattern as every read method
            // in this class.
            try
            {
                ReplicationQueueItemsDS QueueItemsDS = new ReplicationQueueItemsDS();
                // The Direction enum is passed as an object, so SqlParameter infers the SQL type
                // from the enum's underlying integer type. The procedure therefore receives the
                // numeric direction, the same value the filtered method sends by casting
                // explicitly.
                Microsoft.ApplicationBlocks.Data.SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllSiteReplicationQueueItemsWithConflicts", QueueItemsDS, new string[1] { "ReplicationQueueItems" },
                    new SqlParameter("@VirtualServerId", VirtualServerID),
                    new SqlParameter("@WebID", WebID),
                    new SqlParameter("@Direction", Direction));

                return QueueItemsDS;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Retrieves all site replication queue items.
        /// </summary>
        /// <param name="VirtualServerID">Virtual server ID</param>
        /// <param name="WebID">The web Id</param>
        /// <param name="Direction">Direction</param>
        /// <returns>ReplicationQueueItemsDS</returns>
        public ReplicationQueueItemsDS GetAllReplicationQueueItemsForAWebSite(Guid VirtualServerID, Guid WebID,
            ReplicationDirection Direction)
        {
            // Takes the same three keys as the conflicts query above but calls a different
            // procedure. Any difference in the rows returned, such as the conflict flag filter,
            // comes from the procedures and not from this code.
            try
            {
                ReplicationQueueItemsDS QueueItemsDS = new ReplicationQueueItemsDS();
                // Virtual server, web and direction are all required, so rows from other sites or
                // from the opposite direction are not returned.
                Microsoft.ApplicationBlocks.Data.SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllReplicationQueueItemsForAWebSite", QueueItemsDS, new string[1] { "ReplicationQueueItems" },
                    new SqlParameter("@VirtualServerId", VirtualServerID),
                    new SqlParameter("@WebID", WebID),
                    new SqlParameter("@Direction", Direction));

                return QueueItemsDS;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Retrieves replication queue items for specified VirtualServerID whose ContainsConflict field is
        /// set to true.
        /// </summary>
        /// <param name="VirtualServerID">Virtual server ID</param>
        /// <returns>ReplicationQueueItemsDS</returns>
        public ReplicationQueueItemsDS GetAllReplicationQueueItemsWithConflicts(Guid VirtualServerID)
        {
            // Unlike the per-site conflict query, this one takes no site, web or direction.
            try
            {
                ReplicationQueueItemsDS QueueItemsDS = new ReplicationQueueItemsDS();
                // Only the virtual server narrows the result, so conflicted items from every site
                // and both directions come back together.
                Microsoft.ApplicationBlocks.Data.SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllReplicationQueueItemsWithConflicts", QueueItemsDS, new string[1] { "ReplicationQueueItems" },
                    new SqlParameter("@VirtualServerID", VirtualServerID));

                return QueueItemsDS;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Retrieves all replication queue items that haven't been notified and meet a valid state
        /// </summary>
        /// <param name="VirtualServerID">Virtual server ID</param>
        /// <param name="ServerID">Server ID</param>
        /// <param name="PauseMinutes">Number of minutes the map had to be in its current state to be considered elgible for publishing.  This prevents the system from publishing things that are transient (e.g. things being deleted to be readded)</param>
        /// <returns></returns>
        public ReplicationQueueItemsDS GetUnnotifiedQueueItems(Guid VirtualServerID, int ServerID, int PauseMinutes)
        {
            // ServerID and PauseMinutes are passed through without any check. A zero or negative
            // pause reaches the procedure unchanged, and the procedure alone applies the time
            // window.
            try
            {
                ReplicationQueueItemsDS QueueItemsDS = new ReplicationQueueItemsDS();
                // The procedure decides what counts as unnotified and valid. This method only
                // scopes the query to one virtual server and one server.
                Microsoft.ApplicationBlocks.Data.SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getUnnotifiedQueueItems", QueueItemsDS, new string[1] { "ReplicationQueueItems" },
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@ServerID", ServerID),
                    new SqlParameter("@PauseMinutes", PauseMinutes));

                return QueueItemsDS;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Retrieves all replication queue items.
        /// </summary>
        /// <param name="VirtualServerID">Virtual server ID</param>
        /// <param name="Direction">Direction</param>
        /// <returns>ReplicationQueueItemsDS</returns>
        public ReplicationQueueItemsDS GetAllReplicationQueueItems(Guid VirtualServerID,
            ReplicationDirection Direction)
        {
            // This two-argument overload has no server, count or state filters. Use the
            // twelve-argument overload below when the result must be limited.
            try
            {
                ReplicationQueueItemsDS QueueItemsDS = new ReplicationQueueItemsDS();
                // The direction enum is converted from its underlying integer type, as in the
                // other methods that pass Direction directly.
                Microsoft.ApplicationBlocks.Data.SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllReplicationQueueItems", QueueItemsDS, new string[1] { "ReplicationQueueItems" },
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@Direction", Direction));

                return QueueItemsDS;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Retrieves filtered replication queue items.
        /// </summary>
        /// <param name="VirtualServerID">Virtual server ID</param>
        /// <param name="ServerID">Server ID</param>
        /// <param name="Direction">Direction</param>
        /// <param name="Status">Status of the queue item</param>
        /// <param name="State">State of the queue item</param>
        /// <param name="MapName">Name of the replication map</param>
        /// <param name="QueueSetName">Name of the replication queue set</param>
        /// <returns>ReplicationQueueItemsDS</returns>
        public ReplicationQueueItemsDS GetAllReplicationQueueItemsFiltered(Guid VirtualServerID, int ServerID, ReplicationDirection Direction, ReplicationQueueItemStatus Status, ReplicationQueueItemState State, string MapName, string QueueSetName)
        {
            // Maps to getFilteredReplicationQueueItemsForServer, so the method name and the
            // procedure name differ.
            try
            {
                ReplicationQueueItemsDS QueueItemsDS = new ReplicationQueueItemsDS();
                // Direction, Status and State are cast to int here, so the procedure gets plain
                // integers. If MapName or QueueSetName is a null reference, ADO.NET does not send
                // that parameter at all rather than sending SQL NULL, so the procedure's default
                // applies, or the call fails with a missing-parameter SqlException.
                Microsoft.ApplicationBlocks.Data.SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getFilteredReplicationQueueItemsForServer", QueueItemsDS, new string[1] { "ReplicationQueueItems" },
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@ServerID", ServerID),
                    new SqlParameter("@Direction", (int)Direction),
                    new SqlParameter("@Status", (int)Status),
                    new SqlParameter("@State", (int)State),
                    new SqlParameter("@MapName", MapName),
                    new SqlParameter("@QueueSetName", QueueSetName));

                return QueueItemsDS;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Retrieves all adapted and load ready replication queue items.
        /// </summary>
        /// <param name="VirtualServerID">Virtual server ID</param>
        /// <param name="PackageCount">Count of packages to retrieve</param>
        /// <param name="PackageSequenceKey">Sequence key unique per-map</param>
        /// <param name="ReplicationMapFamilyId">Replication map family</param>
        /// <returns>ReplicationQueueItemsDS</returns>
        public ReplicationQueueItemsDS GetAllAdaptiveReadyToApplyReplicationQueueItems(Guid VirtualServerID, int PackageCount, string PackageSequenceKey, Guid ReplicationMapFamilyId)
        {
            // Qualifies Replicator without this, which reads the same inherited member as the
            // other methods.
            try
            {
                ReplicationQueueItemsDS QueueItemsDS = new ReplicationQueueItemsDS();
                // PackageCount goes to the procedure, which applies the limit, so the number of
                // rows returned is not checked here. A null PackageSequenceKey is left unsent, as
                // with the other string parameters.
                Microsoft.ApplicationBlocks.Data.SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllAdaptiveReadyToApplyReplicationQueueItems", QueueItemsDS, new string[1] { "ReplicationQueueItems" },
                    new SqlParameter("@VirtualServerID", VirtualServerID)
                    , new SqlParameter("@PackageCount", PackageCount)
                    , new SqlParameter("@PackageSequenceKey", PackageSequenceKey)
                    , new SqlParameter("@ReplicationMapFamilyId", ReplicationMapFamilyId)
                    );
                return QueueItemsDS;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Retrieve all replication queue items that are awaiting a BITS job.
        /// </summary>
        /// <param name="VirtualServerID">Virtual server ID</param>
        /// <param name="ServerID">Server ID</param>
        /// <returns>ReplicationQueueItemsDS</returns>
        public ReplicationQueueItemsDS GetQueueItemsThatNeedTransfer(Guid VirtualServerID, int ServerID)
        {
            // Scoped to one virtual server and one server. Items that belong to other servers
            // sharing the database are not returned.
            try
            {
                ReplicationQueueItemsDS QueueItemsDS = new ReplicationQueueItemsDS();
                // The procedure decides which rows need a transfer. This method passes only the
                // two keys.
                Microsoft.ApplicationBlocks.Data.SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getQueueItemsThatNeedTransfer", QueueItemsDS, new string[1] { "ReplicationQueueItems" },
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@ServerID", ServerID));

                return QueueItemsDS;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Retrieves all replication queue items.
        /// </summary>
        /// <param name="VirtualServerID">Virtual server ID</param>
        /// <param name="Direction">Direction</param>
        /// <param name="ServerID">Server ID</param>
        /// <param name="PackageCount">Count of packages to retrieve</param>
        /// <param name="State">State</param>
        /// <param name="FilterState">If true the State parameter determines the state to filter on</param>
        /// <param name="FilterStateExclude">If true then the state parameter determines the state to exclude.</param>
        /// <param name="IncludeConflicts">Boolean to specify if packages with conflicts should be included</param>
        /// <param name="HighPriorityOnly">Boolean to specify if high priority packages should be retrievd</param>
        /// <param name="FilterOnPackageSequenceKey">Boolean to specify if the PackageSequenceKey value should be used to filter the packages retrieved</param>
        /// <param name="PackageSequenceKey">Sequence key unique per-map</param>
        /// <param name="ReplicationMapFamilyId">Replication map family</param>
        /// <returns>ReplicationQueueItemsDS</returns>
        public ReplicationQueueItemsDS GetAllReplicationQueueItems(Guid VirtualServerID, ReplicationDirection Direction, int ServerID, int PackageCount, bool FilterState, bool FilterStateExclude, ReplicationQueueItemState State, bool IncludeConflicts, bool HighPriorityOnly, bool FilterOnPackageSequenceKey, string PackageSequenceKey, Guid ReplicationMapFamilyId)
        {
            // Every filter flag is forwarded as given, and the procedure combines them. For
            // example, FilterState false with FilterStateExclude true leaves the outcome to
            // getAllReplicationQueueItemsForServer, because this code does not reconcile the
            // flags.
            try
            {
                ReplicationQueueItemsDS QueueItemsDS = new ReplicationQueueItemsDS();
                // Bools become SQL bit values and enums become their underlying integers. A null
                // PackageSequenceKey is not sent, even when FilterOnPackageSequenceKey is false.
                Microsoft.ApplicationBlocks.Data.SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllReplicationQueueItemsForServer", QueueItemsDS, new string[1] { "ReplicationQueueItems" },
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@Direction", Direction),
                    new SqlParameter("@ServerID", ServerID),
                    new SqlParameter("@PackageCount", PackageCount),
                    new SqlParameter("@FilterState", FilterState),
                    new SqlParameter("@FilterStateExclude", FilterStateExclude),
                    new SqlParameter("@State", State),
                    new SqlParameter("@IncludeConflicts", IncludeConflicts),
                    new SqlParameter("@HighPriorityOnly", HighPriorityOnly),
                    new SqlParameter("@FilterOnPackageSequenceKey", FilterOnPackageSequenceKey),
                    new SqlParameter("@PackageSequenceKey", PackageSequenceKey),
                    new SqlParameter("@ReplicationMapFamilyId", ReplicationMapFamilyId)
                   );
                return QueueItemsDS;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }


        /// <summary>
        /// Retrieves all outbound clone replication queue items that are in an error state and is awaiting a state update.
        /// </summary>
        /// <param name="VirtualServerID">Virtual server ID</param>
        /// <param name="ServerID">Server ID</param>
        /// <returns>ReplicationQueueItemsDS</returns>
        public ReplicationQueueItemsDS GetOutboundReplicationQueueItemsForServerThatAreAwaitingStateUpdate(Guid VirtualServerID, int ServerID)
        {
            // Only the two scoping keys are passed. Outbound direction and error state are
            // selected inside the procedure.
            try
            {
                ReplicationQueueItemsDS QueueItemsDS = new ReplicationQueueItemsDS();
                // Returns rows for this virtual server and server only. An empty table means
                // nothing is waiting for a state update.
                Microsoft.ApplicationBlocks.Data.SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getOutboundReplicationQueueItemsForServerThatAreAwaitingStateUpdate", QueueItemsDS, new string[1] { "ReplicationQueueItems" },
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@ServerID", ServerID));

                return QueueItemsDS;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Retrieves all pull replication queue items.
        /// </summary>
        /// <param name="VirtualServerID">Virtual server ID</param>
        /// <param name="ServerID">Server ID</param>
        /// <returns>ReplicationQueueItemsDS</returns>
        public ReplicationQueueItemsDS GetAllReplicationQueueItemsForServerPullOnly(Guid VirtualServerID, int ServerID)
        {
            // Takes the same two keys as the outbound query, so the pull-only restriction exists
            // only in getAllReplicationQueueItemsForServerPullOnly.
            try
            {
                ReplicationQueueItemsDS QueueItemsDS = new ReplicationQueueItemsDS();
                // The result is a whole table, so callers read Rows to get the items.
                Microsoft.ApplicationBlocks.Data.SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllReplicationQueueItemsForServerPullOnly", QueueItemsDS, new string[1] { "ReplicationQueueItems" },
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@ServerID", ServerID));

                return QueueItemsDS;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Retrieves ReplicationQueueItems by BITS Job ID
        /// </summary>
        /// <param name="VirtualServerID">Virtual server ID</param>
        /// <param name="BITSJobID">BITS job ID</param>
        /// <returns>ReplicationQueueItemsDS</returns>
        public ReplicationQueueItemsDS RetrieveSingleQueueItemByBITSJobID(Guid VirtualServerID, Guid BITSJobID)
        {
            // Despite the name, the result is a dataset table that the procedure fills. It holds
            // zero rows when no item carries the given job ID, so callers must check Rows.Count
            // before reading the first row.
            try
            {
                ReplicationQueueItemsDS QueueItemsDS = new ReplicationQueueItemsDS();
                // No ServerID is passed, so a match is not restricted to the current server at
                // this layer.
                Microsoft.ApplicationBlocks.Data.SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "retrieveSingleQueueItemByBITSJobID", QueueItemsDS, new string[1] { "ReplicationQueueItems" },
                                                                                       new SqlParameter("@VirtualServerID", VirtualServerID),
                                                                                       new SqlParameter("@BITSJobID", BITSJobID));

                return QueueItemsDS;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Retrieves ReplicationQueueItem by package ID
        /// </summary>
        /// <param name="VirtualServerID">Virtual server ID</param>
        /// <param name="PackageID">Package ID</param>
        /// <returns>ReplicationQueueItemsDS</returns>
        public ReplicationQueueItemsDS RetrieveSingleQueueItemByPackageID(Guid VirtualServerID, int ServerID, Guid PackageID)
        {
            // Unlike the BITS job lookup, ServerID is also sent, so the same package ID held by
            // another server is not matched here.
            try
            {
                ReplicationQueueItemsDS QueueItemsDS = new ReplicationQueueItemsDS();
                // Zero rows come back when the package is not known for this virtual server and
                // server.
                Microsoft.ApplicationBlocks.Data.SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "retrieveSingleQueueItemByPackageID", QueueItemsDS, new string[1] { "ReplicationQueueItems" },
                                                                                       new SqlParameter("@VirtualServerID", VirtualServerID),
                                                                                       new SqlParameter("@ServerID", ServerID),
                                                                                       new SqlParameter("@PackageID", PackageID));

                return QueueItemsDS;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }


        /// <summary>
        /// Retrieves replication queue item by ID.
        /// </summary>
        /// <param name="VirtualServerID">Virtual server ID</param>
        /// <param name="ID">ID</param>
        /// <param name="Direction">Direction</param>
        /// <returns>ReplicationQueueItemsDS</returns>
        public ReplicationQueueItemsDS RetrieveSingleQueueItem(Guid VirtualServerID, Guid ID, ReplicationDirection Direction)
        {
            // Looks the item up by its queue ID instead of its package ID, and the direction takes
            // part in the match.
            try
            {
                ReplicationQueueItemsDS QueueItemsDS = new ReplicationQueueItemsDS();
                // An item with the same ID but the opposite direction is not returned. The enum
                // travels as its underlying integer.
                Microsoft.ApplicationBlocks.Data.SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "retrieveSingleQueueItem", QueueItemsDS, new string[1] { "ReplicationQueueItems" },
                                                                                       new SqlParameter("@VirtualServerID", VirtualServerID),
                                                                                       new SqlParameter("@ID", ID),
                                                                                       new SqlParameter("@Direction", Direction));

                return QueueItemsDS;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Saves one typed row. There is no try/catch here, so a SqlException reaches the caller
        /// without the optional warning log that the batch method writes.
        /// </summary>
        public bool UpdateReplicationQueueItem(ReplicationQueueItemsDS.ReplicationQueueItemsRow QueueItemRow)
        {
            // The listed names are the row columns that feed the insert procedure's parameters, so
            // they must stay in step with that procedure's signature. Columns used only on
            // creation, such as PackageID, ReplicationMapId, ReplicationMapFamilyId, Name,
            // CreatedDate and PackageLocation, appear here but not in the update list.
            SqlCommand insertCmd = Microsoft.ApplicationBlocks.Data.SqlHelper.CreateCommand(Connection, "insertReplicationQueueItem",
                new string[]{"ID",
                "PackageID",
                "ReplicationMapId",
                "ReplicationMapFamilyId",
                "VirtualServerID",
                "ServerID",
                "SiteID",
                "WebID",
                "Name",
                "ReplicationDirection",
                "Priority",
                "AcceptedDate",
                "SerializationDate",
                "ContainsConflict",
                "RetryCount",
                "Status",
                "StatusMessage",
                "DownloadStartedDate",
                "DownloadCompletionDate",
                "ApplyingDate",
                "AppliedDate",
                "BITSJobID",
                "State",
                "CreatedDate",
                "PackageLocation",
                "IgnoreErrorEvents",
                "TotalPackageSize",
                "FileCRC",
                "FileName",
                "EventCount",
                "QueueSetName",
                "PackageSequenceKey",
                "PackageSequenceNumber",
                "EngineName"});

            // Later changes to the insert-only columns are not sent by this command. Progress
            // columns such as CurrentSize, TotalTransferredSize, PercentTransfer, BITSJobType and
            // BITSTimeRemaining, together with LogicalDirection, ExistingStatusDate and
            // StatusDate, are sent only on update.
            SqlCommand updateCmd = Microsoft.ApplicationBlocks.Data.SqlHelper.CreateCommand(Connection, "updateReplicationQueueItem",
                 new string[] { "VirtualServerId",
                "ID",
                "ServerID",
                "SiteID",
                "WebID",
                "ReplicationDirection",
                "LogicalDirection",
                "Priority",
                "AcceptedDate",
                "SerializationDate",
                "ContainsConflict",
                "QueueSetName",
                "RetryCount",
                "Status",
                "StatusMessage",
                "DownloadStartedDate",
                "DownloadCompletionDate",
                "ApplyingDate",
                "AppliedDate",
                "BITSJobID",
                "State",
                "IgnoreErrorEvents",
                "CurrentSize",
                "TotalTransferredSize",
                "PercentTransfer",
                "TotalPackageSize",
                "BITSJobType",
                "BITSTimeRemaining",
                "FileCRC",
                "FileName",
                "EventCount",
                "ExistingStatusDate",
                "StatusDate",
                "PackageSequenceKey",
                "PackageSequenceNumber",
                "EngineName"});

            // Deletes match on VirtualServerId, PackageID, ServerID and LogicalDirection. A row
            // must therefore carry all four values correctly for its deletion to reach the right
            // record.
            SqlCommand deleteCmd = Microsoft.ApplicationBlocks.Data.SqlHelper.CreateCommand(Connection, "deleteReplicationQueueItem",
                 new string[] { "VirtualServerId",
                 "PackageID",
                 "ServerID",
                 "LogicalDirection"});

            // Wrapping the row in a one-element array submits only this row, so other changed rows
            // in the same table are not written. All three commands are built because, as in the
            // usual data-adapter pattern, the row's state picks which one runs.
            return Microsoft.ApplicationBlocks.Data.SqlHelper.UpdateDataset(insertCmd,
                                                  deleteCmd,
                                                  updateCmd,
                                                  new ReplicationQueueItemsDS.ReplicationQueueItemsRow[1] { QueueItemRow });
        }

        /// <summary>
        /// Updates the replication queue items.
        /// </summary>
        /// <param name="dsReplicationQueueItems">Replication queue items</param>
        /// <param name="ErrorsFound">Boolean indicating if any errors were found.  Any row in error will have its RowError property defined with an error message</param>
        /// <returns>ReplicationQueueItemsDS</returns>
        public ReplicationQueueItemsDS UpdateReplicationQueueItems(ReplicationQueueItemsDS dsReplicationQueueItems, out bool ErrorsFound)
        {
            // Only SqlException is logged and rethrown. ErrorsFound is assigned only when
            // UpdateDataset returns normally.
            try
            {
                // Uses the same insert column list as the single-row method. A change to
                // insertReplicationQueueItem's parameters means editing both lists.
                SqlCommand insertCmd = Microsoft.ApplicationBlocks.Data.SqlHelper.CreateCommand(Connection, "insertReplicationQueueItem",
                new string[]{"ID",
                "PackageID",
                "ReplicationMapId",
                "ReplicationMapFamilyId",
                "VirtualServerID",
                "ServerID",
                "SiteID",
                "WebID",
                "Name",
                "ReplicationDirection",
                "Priority",
                "AcceptedDate",
                "SerializationDate",
                "ContainsConflict",
                "RetryCount",
                "Status",
                "StatusMessage",
                "DownloadStartedDate",
                "DownloadCompletionDate",
                "ApplyingDate",
                "AppliedDate",
                "BITSJobID",
                "State",
                "CreatedDate",
                "PackageLocation",
                "IgnoreErrorEvents",
                "TotalPackageSize",
                "FileCRC",
                "FileName",
                "EventCount",
                "QueueSetName",
                "PackageSequenceKey",
                "PackageSequenceNumber",
                "EngineName"});

                // Duplicates the single-row update list, so keep the two copies identical when
                // updateReplicationQueueItem changes.
                SqlCommand updateCmd = Microsoft.ApplicationBlocks.Data.SqlHelper.CreateCommand(Connection, "updateReplicationQueueItem",
                    new string[] { "VirtualServerId",
                "ID",
                "ServerID",
                "SiteID",
                "WebID",
                "ReplicationDirection",
                "LogicalDirection",
                "Priority",
                "AcceptedDate",
                "SerializationDate",
                "ContainsConflict",
                "QueueSetName",
                "RetryCount",
                "Status",
                "StatusMessage",
                "DownloadStartedDate",
                "DownloadCompletionDate",
                "ApplyingDate",
                "AppliedDate",
                "BITSJobID",
                "State",
                "IgnoreErrorEvents",
                "CurrentSize",
                "TotalTransferredSize",
                "PercentTransfer",
                "TotalPackageSize",
                "BITSJobType",
                "BITSTimeRemaining",
                "FileCRC",
                "FileName",
                "EventCount",
                "ExistingStatusDate",
                "StatusDate",
                "PackageSequenceKey",
                "PackageSequenceNumber",
                "EngineName"});

                // Uses the same four-column delete key as the single-row method.
                SqlCommand deleteCmd = Microsoft.ApplicationBlocks.Data.SqlHelper.CreateCommand(Connection, "deleteReplicationQueueItem",
                    new string[] { "VirtualServerId",
                 "PackageID",
                 "ServerID",
                 "LogicalDirection"});

                // Submits every changed row in the ReplicationQueueItems table of the given
                // dataset. The returned flag becomes ErrorsFound, and rows in error keep their
                // RowError text for the caller to inspect.
                ErrorsFound = Microsoft.ApplicationBlocks.Data.SqlHelper.UpdateDataset(insertCmd, deleteCmd, updateCmd, dsReplicationQueueItems, "ReplicationQueueItems");
                // Returns the same dataset instance that was passed in, so the caller's reference
                // and the return value point to one object after the update.
                return dsReplicationQueueItems;
            }
            catch (SqlException ex)
            {

                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Gets the queue transfer count.
        /// </summary>
        /// <param name="ServerID">Server ID</param>
        /// <returns>Int32</returns>
        public int GetQueueTransferCount(int ServerID)
        {
            int QueueTransferCount = 0;

            try
            {
                // The scalar is unboxed straight to int. A procedure that returns no row gives
                // null, which raises NullReferenceException; a DBNull or a bigint result raises
                // InvalidCastException. None of these is a SqlException, so they skip the logging
                // step.
                QueueTransferCount = (int)Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getQueueTransferCount",
                    new SqlParameter("@ServerID", ServerID));
                // The count is the first column of the first row that getQueueTransferCount
                // returns for this server.
                return QueueTransferCount;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Updates the replication queue item in the Replicator database.
        /// </summary>
        /// <param name="QueueItem">Queue item to update</param>
        /// <param name="ServerID">The current server ID</param>
        public void UpdateServerIDForAdapted(ReplicationQueueItem QueueItem, int ServerID, int AdapterServerId)
        {
            // QueueItem must not be null. Reading QueueItem.ID throws NullReferenceException
            // inside the try, and the SqlException-only catch does not handle it.
            try
            {
                // AdapterServerId is narrowed to short before it is sent. In the default unchecked
                // context a value outside -32768 to 32767 wraps, so 40000 arrives as -25536, while
                // a build with overflow checking would throw instead.
                Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "updateReplicationQueueItemServerForAdaptedMode",
                                         new SqlParameter("@ID", QueueItem.ID),
                                         new SqlParameter("@ServerID", ServerID),
                                         new SqlParameter("@LogicalDirection", QueueItem.LogicalDirection),
                                         new SqlParameter("@AdapterServerID", (short)AdapterServerId)
                    );
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Updates the Status message for the supplied replication queue item in the Replicator database.
        /// </summary>
        /// <param name="QueueItem">Queue item to update</param>
        /// <param name="ServerID">The current server ID</param>
        /// <param name="StatusMessage">The status message</param>
        public void UpdateReplicationQueueItemStatusMessage(ReplicationQueueItem QueueItem, int ServerID, string StatusMessage)
        {
            // Changes only the status message, not the whole row, so other columns of the record
            // stay as they are in the database.
            try
            {
                // The record is located by ID, PackageID, ServerID and LogicalDirection together.
                // If any of these does not match a stored record, the call quietly updates
                // nothing, because the affected-row count from ExecuteNonQuery is discarded.
                Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "updateReplicationQueueItemStatusMessage",
                                         new SqlParameter("@ID", QueueItem.ID),
                                         new SqlParameter("@PackageID", QueueItem.PackageID),
                                         new SqlParameter("@ServerID", ServerID),
                                         new SqlParameter("@LogicalDirection", QueueItem.LogicalDirection),
                                         new SqlParameter("@StatusMessage", StatusMessage));
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(ex);
                }
                throw;
            }
        }
        #endregion

    }

    /// <summary>
    /// Provides functionality for finding an assembly given a type name
    /// </summary>
    internal sealed class ReplicatorDataStoreBinder : SerializationBinder
    {
        /// <summary>
        /// Finds an assembly and type given a type name and an assembly name. 
        /// </summary>
        /// <param name="assemblyName">Assembly where the type should be</param>
        /// <param name="typeName">Type that describes the object being serialized</param>
        /// <returns></returns>
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Starts as null, and stays null when the lookup below fails.
            Type typeToDeserialize = null;
            // Whatever assembly name the serialized stream carries is replaced by the name of the
            // assembly that contains this binder. For example, "Lorvevex.Replicator.X" recorded
            // against any other version becomes "Lorvevex.Replicator.X" with the running
            // assembly's full name.
            string exeAssembly = Assembly.GetExecutingAssembly().FullName;
            // In this case we are always using the current assembly 
            assemblyName = exeAssembly;
            // Get the type using the typeName and assemblyName 
            typeToDeserialize = Type.GetType(String.Format("{0}, {1}",
            typeName, assemblyName));

            // Type.GetType with a name and no throw flag returns null when the type is not found.
            // Because every lookup is pinned to this assembly, only types defined in it resolve,
            // and others come back as null.
            return typeToDeserialize;
        }
    }

}
