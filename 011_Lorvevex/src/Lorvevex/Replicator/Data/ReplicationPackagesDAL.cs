/*
 * Wraps the stored procedures behind replication packages, their events, item locks,
 * processed-sequence tracking and package history, and runs each one through SqlHelper on the
 * Connection inherited from BaseDAL. Read methods fill one named table of a new typed dataset
 * (ReplicationPackagesDS, ReplicationPackageEventsDS or PackageHistoryDS), or cast a scalar or an
 * output parameter to the return type. Write methods either run a single non-query, or push a
 * typed dataset's pending rows through insert, update and delete commands built from column-name
 * lists. Output parameters are seeded from preset values, and most are copied out only after a
 * null check. Every method that runs a procedure, except LogPackageHistoryEvent, catches
 * SqlException, logs it as a warning only when the replicator's database settings enable it, and
 * rethrows it. The class keeps no state of its own between calls.
 */
using System;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using System.Data;
using Brabefen.Replicator;
using Lorvevex.Common.Databases;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Replicator.Interfaces;
namespace Lorvevex.Replicator.Data
{
    /// <summary>
    /// The calling methods for the ReplicationPackages table.
    /// </summary>
    class ReplicationPackagesDAL : BaseDAL
    {
        private const int INVALIDLISTITEMID = -1;

        #region Constructors

        /// <summary>
        /// Hands both arguments to BaseDAL. The Connection, Replicator and Database members that
        /// every method below uses are not declared in this class, so they come from that base.
        /// </summary>
        public ReplicationPackagesDAL(Replicator Replicator, Database Database)
            : base(Replicator, Database)
        {
        }

        #endregion

        #region GetCalls

        /// <summary>
        /// Calls the procedure GetAllReplicationPackagesForAReplicationObject and filters by the
        /// given replication object ID. Each call builds a new dataset, so a result is never shared
        /// between callers.
        /// </summary>
        public ReplicationPackagesDS GetAllReplicationPackagesForAReplicationMap(Guid ReplicationObjectID)
        {
            try
            {
                ReplicationPackagesDS dsReplicationPackages = new ReplicationPackagesDS();
                // FillDataset maps the procedure's result sets onto the listed table names in
                // order. Here the single result set lands in the typed ReplicationPackages table,
                // so its columns must fit that table's schema.
                SqlHelper.FillDataset(
                    Connection,
                    CommandType.StoredProcedure,
                    "GetAllReplicationPackagesForAReplicationObject",
                    dsReplicationPackages,
                    new string[] { "ReplicationPackages" },
                    new SqlParameter("@ReplicationObjectID", ReplicationObjectID));

                return dsReplicationPackages;
            }
            catch (SqlException ex)
            {
                // Logging depends on the replicator's DataBaseSettings.LogExceptions flag. Either
                // way, the bare throw rethrows the original SqlException with its stack trace
                // intact, so callers handle database errors themselves. The same pattern repeats
                // in the SqlException handlers below, except in LogPackageHistoryEvent.
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// The three overloads of this name all call getFilteredReplicationPackages, each with a
        /// different set of parameters; any parameter an overload does not send takes the
        /// procedure's default. A null LocalFamilyId leaves that parameter's Value null, which
        /// SqlClient treats as not supplied, so the default applies there too.
        /// </summary>
        public ReplicationPackagesDS GetFilteredReplicationPackages(Guid VirtualServerID, Guid ReplicationGroupId, int ServerId, Guid? LocalFamilyId, int PackageState)
        {
            try
            {
                ReplicationPackagesDS dsReplicationPackages = new ReplicationPackagesDS();
                // Here PackageState is cast to the PackageState enum, so the parameter type is
                // inferred from that enum. The next two overloads cast it to short instead, which
                // SqlClient sends as SmallInt.
                SqlHelper.FillDataset(
                    Connection,
                    CommandType.StoredProcedure,
                    "getFilteredReplicationPackages",
                    dsReplicationPackages,
                    new string[] { "ReplicationPackages" },
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@ReplicationGroupId", ReplicationGroupId),
                    new SqlParameter("@ServerId", ServerId),
                    new SqlParameter("@LocalFamilyId", LocalFamilyId),
                    new SqlParameter("@PackageState", (Brabefen.Replicator.Interfaces.PackageState)PackageState));

                return dsReplicationPackages;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public ReplicationPackagesDS GetFilteredReplicationPackages(Guid VirtualServerID, Guid ReplicationGroupId, int ServerId, Guid? LocalFamilyId, int PackageState, DateTime Modified)
        {
            try
            {
                ReplicationPackagesDS dsReplicationPackages = new ReplicationPackagesDS();
                SqlHelper.FillDataset(
                    Connection,
                    CommandType.StoredProcedure,
                    "getFilteredReplicationPackages",
                    dsReplicationPackages,
                    new string[] { "ReplicationPackages" },
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@ReplicationGroupId", ReplicationGroupId),
                    new SqlParameter("@ServerId", ServerId),
                    new SqlParameter("@LocalFamilyId", LocalFamilyId),
                    new SqlParameter("@PackageState", (short)PackageState),
                    new SqlParameter("@Modified", Modified));

                return dsReplicationPackages;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public ReplicationPackagesDS GetFilteredReplicationPackages(Guid VirtualServerID, Guid? WebID, Guid ReplicationGroupId, int ServerId, Guid LocalFamilyId, int PackageState, DateTime? Modified,
                                            int? Direction, Guid? Classification, int? ClassificationQueueID, int? LocalStatus, int? RemoteStatus, string QueueSetName, string ReplicationMapName, Guid? SequenceKey,
                                            int DebugLevel, int RowCount)
        {
            try
            {
                ReplicationPackagesDS dsReplicationPackages = new ReplicationPackagesDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getFilteredReplicationPackages", dsReplicationPackages, new string[] { "ReplicationPackages" },
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@WebID", WebID),
                    new SqlParameter("@ReplicationGroupId", ReplicationGroupId),
                    new SqlParameter("@ServerId", ServerId),
                    new SqlParameter("@LocalFamilyId", LocalFamilyId),
                    new SqlParameter("@PackageState", (short)PackageState),
                    new SqlParameter("@Modified", Modified),
                    new SqlParameter("@ReplicationDirection", Direction),
                    new SqlParameter("@Classification", Classification),
                    new SqlParameter("@ClassificationQueueId", ClassificationQueueID),
                    new SqlParameter("@LocalStatus", LocalStatus),
                    new SqlParameter("@RemoteStatus", RemoteStatus),
                    new SqlParameter("@MapName", ReplicationMapName),
                    new SqlParameter("@QueueSetName", QueueSetName),
                    new SqlParameter("@SequenceKey", SequenceKey),
                    new SqlParameter("@DebugLevel", DebugLevel),
                    new SqlParameter("@RowCount", RowCount));

                return dsReplicationPackages;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Counts instead of listing: it sends the same fifteen filters as the full
        /// GetFilteredReplicationPackages overload, without DebugLevel and RowCount. Null nullable
        /// arguments again fall back to the procedure's defaults.
        /// </summary>
        public int GetFilteredPackagesErrorCount(Guid VirtualServerID, Guid? WebID, Guid ReplicationGroupId, int ServerId, Guid LocalFamilyId, int PackageState, DateTime? Modified,
                                                int? Direction, Guid? Classification, int? ClassificationQueueID, int? LocalStatus, int? RemoteStatus, string QueueSetName, string ReplicationMapName, Guid? SequenceKey)
        {
            int ret = 0;
            try
            {
                // The scalar is unboxed straight to int, so the procedure must return an int in
                // the first column of the first row. If no row comes back the scalar is null and
                // the cast throws, and the SqlException handler does not catch that exception. The
                // 0 preset is therefore never returned: ret is either assigned or the method
                // throws.
                ret = (int)SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getFilteredPackagesErrorCount",
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@WebID", WebID),
                    new SqlParameter("@ReplicationGroupId", ReplicationGroupId),
                    new SqlParameter("@ServerId", ServerId),
                    new SqlParameter("@LocalFamilyId", LocalFamilyId),
                    new SqlParameter("@PackageState", (short)PackageState),
                    new SqlParameter("@Modified", Modified),
                    new SqlParameter("@ReplicationDirection", Direction),
                    new SqlParameter("@Classification", Classification),
                    new SqlParameter("@ClassificationQueueId", ClassificationQueueID),
                    new SqlParameter("@LocalStatus", LocalStatus),
                    new SqlParameter("@RemoteStatus", RemoteStatus),
                    new SqlParameter("@MapName", ReplicationMapName),
                    new SqlParameter("@QueueSetName", QueueSetName),
                    new SqlParameter("@SequenceKey", SequenceKey));
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }

            return ret;
        }

        public int GetReplicationPackageCountByLocalStatus(Guid VirtualServerID, int? Direction, int? LocalStatus)
        {
            int ret = 0;
            try
            {
                ret = (int)SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getReplicationPackageCountByStatus",
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@ReplicationDirection", Direction),
                    new SqlParameter("@LocalStatus", LocalStatus));
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
            return ret;
        }

        public int GetReplicationPackageCountByRemoteStatus(Guid VirtualServerID, int? Direction, int? RemoteStatus)
        {
            int ret = 0;
            try
            {
                ret = (int)SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getReplicationPackageCountByStatus",
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@ReplicationDirection", Direction),
                    new SqlParameter("@RemoteStatus", RemoteStatus));
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Which packages count as belonging to the publish server for this virtual server is
        /// decided inside getAllReplicationPackagesForAPublishServer; this method adds no filter of
        /// its own.
        /// </summary>
        public ReplicationPackagesDS GetAllReplicationPackagesForAPublishServer(Guid VirtualServerID)
        {
            try
            {
                ReplicationPackagesDS dsReplicationPackages = new ReplicationPackagesDS();
                SqlHelper.FillDataset(
                    Connection,
                    CommandType.StoredProcedure,
                    "getAllReplicationPackagesForAPublishServer",
                    dsReplicationPackages,
                    new string[] { "ReplicationPackages" },
                    new SqlParameter("@VirtualServerID", VirtualServerID)
                    );

                return dsReplicationPackages;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Same shape as the publish-server read, but calls getCancelledReplicationPackages. Which
        /// rows count as cancelled is decided by that procedure.
        /// </summary>
        public ReplicationPackagesDS GetCancelledReplicationPackages(Guid VirtualServerID)
        {
            try
            {
                ReplicationPackagesDS dsReplicationPackages = new ReplicationPackagesDS();
                SqlHelper.FillDataset(
                    Connection,
                    CommandType.StoredProcedure,
                    "getCancelledReplicationPackages",
                    dsReplicationPackages,
                    new string[] { "ReplicationPackages" },
                    new SqlParameter("@VirtualServerID", VirtualServerID)
                    );

                return dsReplicationPackages;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Sends no arguments, so the result is whatever getAllReplicationPackages returns, loaded
        /// into a new dataset.
        /// </summary>
        public ReplicationPackagesDS GetAllReplicationPackages()
        {
            try
            {
                ReplicationPackagesDS dsReplicationPackages = new ReplicationPackagesDS();
                SqlHelper.FillDataset(
                    Connection,
                    CommandType.StoredProcedure,
                    "getAllReplicationPackages",
                    dsReplicationPackages,
                    new string[] { "ReplicationPackages" }
                    );

                return dsReplicationPackages;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public ReplicationPackagesDS GetSingleReplicationPackage(Guid VirtualServerId, Guid PackageID)
        {
            // The dataset is created before the try so the ConstraintException handler can still
            // reach the table being filled. Filling a typed dataset raises ConstraintException
            // when the incoming rows break the table's constraints, for example two rows with the
            // same primary key.
            ReplicationPackagesDS dsReplicationPackages = new ReplicationPackagesDS();
            try
            {
                SqlHelper.FillDataset(
                    Connection,
                    CommandType.StoredProcedure,
                    "getSingleReplicationPackage",
                    dsReplicationPackages,
                    new string[] { "ReplicationPackages" },
                    new SqlParameter("@VirtualServerID", VirtualServerId),
                    new SqlParameter("@PackageID", PackageID));

                return dsReplicationPackages;
            }
            catch (ConstraintException ex)
            {
                // Builds a DetailedConstraintException from the message, the partly filled
                // ReplicationPackages table and the original exception, so the table goes to the
                // caller along with the error.
                DetailedConstraintException dce = new DetailedConstraintException(ex.Message, dsReplicationPackages.ReplicationPackages, ex);

                // The original ConstraintException is logged here, not the wrapper, and only when
                // exception logging is enabled.
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);

                // Unlike the bare rethrows elsewhere, this throws a new object, so its stack trace
                // begins at this line.
                throw dce;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public DateTime GetOldestPackageCreationDate(Guid VirtualServerID, ReplicationDirection Direction)
        {
            DateTime ret = DateTime.MinValue;
            try
            {
                ReplicationPackagesDS dsReplicationPackages = new ReplicationPackagesDS();
                // The scalar is unboxed to DateTime, so the procedure must return a date; a null
                // or non-date result makes the cast throw. The DateTime.MinValue preset is never
                // returned, because ret is either assigned or the method throws.
                ret = (DateTime)SqlHelper.ExecuteScalar(
                    Connection,
                    "getOldestPackageCreationDate",
                    new SqlParameter("@WebApplicationID", VirtualServerID),
                    new SqlParameter("@Direction", Direction));
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// IncludePreprocess is sent as a bool, which SqlClient maps to a bit parameter. What it
        /// includes or leaves out is decided by getUnProcessedReplicationPackages.
        /// </summary>
        public ReplicationPackagesDS GetUnProcessedReplicationPackages(Guid VirtualServerID, bool IncludePreprocess)
        {
            try
            {
                ReplicationPackagesDS dsReplicationPackages = new ReplicationPackagesDS();
                SqlHelper.FillDataset(
                    Connection,
                    CommandType.StoredProcedure,
                    "getUnProcessedReplicationPackages",
                    dsReplicationPackages,
                    new string[] { "ReplicationPackages" },
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@IncludePreprocess", IncludePreprocess)
                    );

                return dsReplicationPackages;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public ReplicationPackagesDS GetConnectionUpdatedPackages(Guid VirtualServerID, int ServerId)
        {
            try
            {
                ReplicationPackagesDS dsReplicationPackages = new ReplicationPackagesDS();
                SqlHelper.FillDataset(
                    Connection,
                    CommandType.StoredProcedure,
                    "getConnectionUpdatedPackages",
                    dsReplicationPackages,
                    new string[] { "ReplicationPackages" },
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@ServerID", ServerId)
                    );

                return dsReplicationPackages;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Site-scoped read: both VirtualServerId and SiteID are sent, and the procedure decides
        /// which packages belong to that site.
        /// </summary>
        public ReplicationPackagesDS GetAllReplicationPackagesForASite(Guid VirtualServerId, Guid SiteID)
        {
            try
            {
                ReplicationPackagesDS dsReplicationPackages = new ReplicationPackagesDS();
                SqlHelper.FillDataset(
                    Connection,
                    CommandType.StoredProcedure,
                    "getAllReplicationPackagesForASite",
                    dsReplicationPackages,
                    new string[] { "ReplicationPackages" },
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@SiteID", SiteID)
                    );

                return dsReplicationPackages;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        #endregion

        #region Create Packages

        /// <summary>
        /// Runs createReplicationPackage with only the virtual server ID. The rows it creates are
        /// not returned, so a caller that needs them must read them back with one of the read
        /// methods.
        /// </summary>
        public void CreateReplicationPackagesForAServer(Guid VirtualServerId)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(
                    Connection,
                    CommandType.StoredProcedure,
                    "createReplicationPackage",
                    new SqlParameter("@VirtualServerId", VirtualServerId)
                    );
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        #endregion

        #region Insert / Update

        /// <summary>
        /// Saves all pending changes in the dataset's ReplicationPackages table. Three
        /// stored-procedure commands are built on every call, each bound to a list of column names
        /// whose row values feed that procedure's parameters. ErrorsFound carries the result of
        /// SqlHelper.UpdateDataset, and the same dataset instance is handed back to the caller.
        /// </summary>
        public ReplicationPackagesDS UpdateReplicationPackages(ReplicationPackagesDS dsReplicationPackages, out bool ErrorsFound)
        {
            try
            {
                // Prepare the commands for the ReplicationPackages table.
                SqlCommand InsertCommand = SqlHelper.CreateCommand(Connection, "insertReplicationPackage",
                    "PackageID", "LocalFamilyId", "FamilyId", "ReplicationObjectID", "VirtualServerID", 
                    "SourceServerID", "SiteID", "WebID", "RepositoryId", 
                    "SpecificServer", "SpecificServerSet", "TargetID", "ConflictCount", "OriginalVirtualServerID",
                    "SequenceKey", "SequenceNumber", "PrevPackageID", "PrevSequenceNumber",
                    "DestinationUrl", "QueueSetName", "BitBucketData", "ForceAdded", "State", "Status", 
                    "StateDate", "DataState", "ClassificationId", "Adaptive", "NeededDataState", 
                    "StatusMessage", "CreatedDate", "QueueItemCount", "MapType", "EventsLocation",
                    "MapName", "GroupName", "Direction", "EventCount");

                // The update list has no State, Status, StateDate or DataState, so changes to
                // those columns are not sent by updateReplicationPackage; UpdatePackageStatus is
                // the method here that sends them. The list adds Deleted, which the insert list
                // lacks, and leaves out CreatedDate, Direction and SourceServerID, so those three
                // are written only on insert.
                SqlCommand UpdateCommand = SqlHelper.CreateCommand(Connection, "updateReplicationPackage",
                    "PackageID", "LocalFamilyId", "FamilyId", "VirtualServerID", "OriginalVirtualServerID", 
                    "SpecificServer", "TargetID", "SequenceKey", "SequenceNumber",
                    "SiteId", "WebID", "RepositoryId", "ConflictCount",
                    "BitBucketData", "ClassificationId", "Adaptive", "NeededDataState", "StatusMessage",
                    "QueueItemCount", "DestinationUrl", "MapType", "ReplicationObjectID", "PrevPackageID", 
                    "PrevSequenceNumber", "QueueSetName",
                    "MapName", "GroupName", "EventCount", "Deleted");

                // The delete procedure receives only PackageID and VirtualServerID from each
                // deleted row.
                SqlCommand DeleteCommand = SqlHelper.CreateCommand(Connection, "deleteReplicationPackage",
                    "PackageID", "VirtualServerID");

                // The commands are passed in the order insert, delete, update, which is
                // SqlHelper.UpdateDataset's parameter order, not the order they were built in.
                ErrorsFound = SqlHelper.UpdateDataset(InsertCommand, DeleteCommand, UpdateCommand, dsReplicationPackages, "ReplicationPackages");

                return dsReplicationPackages;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Sends three short values for one package to clearPackageConnectionAlerts. Because the
        /// arguments are typed short, each goes as SmallInt; what each value means is defined by
        /// that procedure.
        /// </summary>
        public void ClearPackageAlertStatus(Guid WebApplicationId, Guid PackageId, short AlertState, short AlertStatus, short AlertPackageData)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(
                    this.Connection,
                    CommandType.StoredProcedure,
                    "clearPackageConnectionAlerts",
                    new SqlParameter("@WebApplicationId", WebApplicationId),
                    new SqlParameter("@PackageId", PackageId),
                    new SqlParameter("@AlertState", AlertState),
                    new SqlParameter("@AlertStatus", AlertStatus),
                    new SqlParameter("@AlertPackageData", AlertPackageData)
                );
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public bool AttemptToTakeProcessingOwnership(Guid ReplicationPackageID, Guid ReplicationQueueItemId, Guid VirtualServerId, int MaxProcessingTime, string ReplicationEngine)
        {
            bool ret = false;
            try
            {
                // Seeding the parameter with ret (false) lets SqlClient infer a bit type from the
                // bool before Direction is switched to Output.
                SqlParameter parOwnershipGranted = new SqlParameter("@OwnershipGranted", ret);
                parOwnershipGranted.Direction = ParameterDirection.Output;

                SqlHelper.ExecuteNonQuery(
                    Connection,
                    CommandType.StoredProcedure,
                    "attemptToTakeProcessingOwnershipOfPackage",
                    new SqlParameter("@PackageID", ReplicationPackageID),
                    new SqlParameter("@ReplicationQueueItemId", ReplicationQueueItemId),
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@ReplicationEngine", ReplicationEngine),
                    new SqlParameter("@MaxProcessingTime", MaxProcessingTime),
                    parOwnershipGranted);

                // The output is unboxed to bool only when its Value is not null; otherwise the
                // false preset is returned.
                if (parOwnershipGranted.Value != null)
                    ret = (bool)parOwnershipGranted.Value;

                return ret;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Update the state of the package
        /// </summary>
        /// <param name="ReplicationPackageID">The ID of the package to update</param>
        /// <param name="VirtualServerId">The ID of the virtual server that owns the package</param>
        /// <param name="LocalFamilyId">The ID of the local family to repsect when updating alert fields.</param>
        /// <param name="MapFamilyId">The ID of the map family to revalidate against when updating alert fields.</param>
        /// <param name="State">The state of the package</param>
        /// <param name="Status">The status of the package</param>
        /// <param name="StateDate">The original date of the state / status</param>
        /// <param name="StatusMessage">The message associated with the state / status</param>
        public bool UpdatePackageStatus(Guid ReplicationPackageID, Guid VirtualServerId, Guid LocalFamilyId, Guid MapFamilyId, PackageState State, 
            string StateName, PackageStatus Status, PackageDataState DataState, bool Force, bool BitBucketData,
            DateTime StateDate, string StatusMessage, bool Deleted, out DateTime NewStateDate)
        {
            // ret stays false unless the procedure reports success. NewStateDate starts as the
            // caller's StateDate, so after a failed update the caller gets back the date it passed
            // in.
            bool ret = false;
            NewStateDate = StateDate;
            try
            {
                // Both outputs are typed explicitly, as DateTime and Bit, because they are created
                // without a value to infer a type from. The same two parameter objects are reused
                // on every attempt, so after the loop they hold whatever the last attempt set.
                SqlParameter parNewStateDate = new SqlParameter("@NewStateDate", SqlDbType.DateTime);
                parNewStateDate.Direction = ParameterDirection.Output;

                SqlParameter parSuccessful = new SqlParameter("@Successful", SqlDbType.Bit);
                parSuccessful.Direction = ParameterDirection.Output;

                // The loop ends as soon as @Successful comes back non-null, even when it is false,
                // so a false answer is not retried; only a null result leads to another attempt,
                // up to three in all. A SqlException on any attempt leaves the loop and goes to
                // the handler below, so thrown errors are not retried.
                for (int i = 0; i < 3; i++)
                {
                    // Tyring to update packages too quick during heavy processing can cause update failures (eg. Updated on a read-only log reader connection),
                    // so the update is attempted up to 3 times.
                    SqlHelper.ExecuteNonQuery(
                        Connection,
                        CommandType.StoredProcedure,
                        "updatePackageState",
                        new SqlParameter("@PackageID", ReplicationPackageID),
                        new SqlParameter("@VirtualServerId", VirtualServerId),
                        new SqlParameter("@LocalFamilyId", LocalFamilyId),
                        new SqlParameter("@MapFamilyId", MapFamilyId),
                        new SqlParameter("@BitBucketData", BitBucketData),
                        new SqlParameter("@State", State),
                        new SqlParameter("@Status", Status),
                        new SqlParameter("@StateDate", StateDate),
                        new SqlParameter("@StatusMessage", StatusMessage),
                        new SqlParameter("@DataState", DataState),
                        new SqlParameter("@Force", Force),
                        new SqlParameter("@Deleted", Deleted),
                        parNewStateDate,
                        parSuccessful);

                    if (parSuccessful.Value != null) break;
                }

                // Check the status of the update.
                if (parSuccessful.Value != null && (bool)parSuccessful.Value)
                {
                    // NewStateDate is taken from @NewStateDate only on success. The DateTime cast
                    // assumes the procedure sets that output whenever it reports success.
                    ret = true;
                    NewStateDate = (DateTime)parNewStateDate.Value;
                }

            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Passes StatusDate along with the package and server IDs to markPackageUnProcessed.
        /// Nothing comes back, so the caller cannot tell from this call whether a row changed.
        /// </summary>
        public void MarkPackageUnProcessed(Guid ReplicationPackageID, Guid VirtualServerId, DateTime StatusDate)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(
                    Connection,
                    CommandType.StoredProcedure,
                    "markPackageUnProcessed",
                    new SqlParameter("@PackageID", ReplicationPackageID),
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@StatusDate", StatusDate)
                    );
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Server-wide counterpart: restartReplicationPackages receives only VirtualServerId and
        /// reports nothing back, so the packages it affects are whatever that procedure selects for
        /// the server.
        /// </summary>
        public void RestartReplicationPackages(Guid VirtualServerId)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(
                    Connection,
                    CommandType.StoredProcedure,
                    "restartReplicationPackages",
                    new SqlParameter("@VirtualServerId", VirtualServerId)
                    );
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Both flags are sent on every call as bit parameters, so one call always carries the
        /// caller's values for both markers; what the procedure changes for each is decided there.
        /// </summary>
        public void MarkAttentionNeeded(Guid ReplicationPackageID, Guid VirtualServerId, bool PackageNeedsAttention, bool ConnectionsUpdated)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(
                    Connection,
                    CommandType.StoredProcedure,
                    "markPackageAttentionNeeded",
                    new SqlParameter("@PackageID", ReplicationPackageID),
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@PackageNeedsAttention", PackageNeedsAttention),
                    new SqlParameter("@ConnectionsUpdated", ConnectionsUpdated)
                    );
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public void MarkAttentionCompleted(Guid ReplicationPackageID, Guid VirtualServerId, DateTime AttentionStartDate)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(
                    Connection,
                    CommandType.StoredProcedure,
                    "markPackageAttentionCompleted",
                    new SqlParameter("@PackageID", ReplicationPackageID),
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@ExistingNeedsAttentionDate", AttentionStartDate)
                    );
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public void MarkConnectionsUpdatedCompleted(Guid ReplicationPackageID, Guid VirtualServerId, DateTime ConnectionsUpdatedDate, bool ExistingConnectionsUpdated)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(
                    Connection,
                    CommandType.StoredProcedure,
                    "markConnectionsUpdatedCompleted",
                    new SqlParameter("@PackageID", ReplicationPackageID),
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@ExistingConnectionsUpdatedDate", ConnectionsUpdatedDate),
                    new SqlParameter("@ExistingConnectionsUpdated", ExistingConnectionsUpdated)
                    );
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Works by engine name, not by package. No package or virtual server ID is sent, so the
        /// engine name alone sets the scope of clearPackageProcessingForAnEngine.
        /// </summary>
        public void ClearPackageProcessingForAnEngine(string EngineName)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(
                    Connection,
                    CommandType.StoredProcedure,
                    "clearPackageProcessingForAnEngine",
                    new SqlParameter("@EngineName", EngineName)
                    );
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public void RefeshState(Guid ReplicationPackageID, Guid VirtualServerId, out PackageState NewState, out Guid ProcessingQueueItemId, out DateTime ProcessingStartTime)
        {
            // The presets (the default PackageState, Guid.Empty and the current UTC time) also
            // seed the three output parameters, from which SqlClient infers each one's type. They
            // stay in the out arguments whenever the matching output's Value is null.
            NewState = default(PackageState);
            ProcessingQueueItemId = Guid.Empty;
            ProcessingStartTime = DateTime.UtcNow;
            try
            {
                SqlParameter parNewState = new SqlParameter("@State", NewState);
                parNewState.Direction = ParameterDirection.Output;

                SqlParameter parProcessingQueueItemId = new SqlParameter("@ProcessingQueueItemId", ProcessingQueueItemId);
                parProcessingQueueItemId.Direction = ParameterDirection.Output;

                SqlParameter parProcessingStartTime = new SqlParameter("@ProcessingStartTime", ProcessingStartTime);
                parProcessingStartTime.Direction = ParameterDirection.Output;

                SqlHelper.ExecuteNonQuery(
                    Connection,
                    CommandType.StoredProcedure,
                    "refreshPackageState",
                    new SqlParameter("@PackageID", ReplicationPackageID),
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    parNewState,
                    parProcessingQueueItemId,
                    parProcessingStartTime);

                // Each output is unboxed back to the type it was seeded with. Unboxing to
                // PackageState succeeds only when the returned value's type is that enum's
                // underlying type.
                if (parNewState.Value != null)
                    NewState = (PackageState)parNewState.Value;
                if (parProcessingQueueItemId.Value != null)
                    ProcessingQueueItemId = (Guid)parProcessingQueueItemId.Value;
                if (parProcessingStartTime.Value != null)
                    ProcessingStartTime = (DateTime)parProcessingStartTime.Value;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }
        #endregion

        #region Events

        #region GetCalls

        /// <summary>
        ///  Get All Replication Package Events of a ReplicationPackage
        /// </summary>
        public ReplicationPackageEventsDS GetAllReplicationEvents(Guid ReplicationPackageID, Guid VirtualServerId)
        {
            try
            {
                // The rows go into the ReplicationPackageEvents table of a new
                // ReplicationPackageEventsDS, the same dataset type that
                // UpdateReplicationPackageEvents saves, so the events can be read, edited and
                // written back through this class.
                ReplicationPackageEventsDS dsReplicationPackageEvents = new ReplicationPackageEventsDS();
                SqlHelper.FillDataset(
                    Connection,
                    CommandType.StoredProcedure,
                    "getAllReplicationPackageEvents",
                    dsReplicationPackageEvents,
                    new string[] { "ReplicationPackageEvents" },
                    new SqlParameter("@PackageID", ReplicationPackageID),
                    new SqlParameter("@VirtualServerId", VirtualServerId)
                    );

                return dsReplicationPackageEvents;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        #endregion

        #region Insert/Update
        public void AddItemLock(Guid LocaLfamilyId, Guid EventID, int EventTypeId, Guid VirtualServerID, int ServerID, Guid ItemGUID, string ItemName, bool IgnoreEvent, Guid OriginEventID, DateTime OriginEventCaptureTime, string OriginWebApplication, string QueueSetName, bool ForceAdded)
        {
            AddItemLock(EventID, LocaLfamilyId, EventID, EventTypeId, VirtualServerID, Guid.Empty, Guid.Empty, Guid.Empty, ServerID, ItemGUID, ItemName, IgnoreEvent, OriginEventID, OriginEventCaptureTime, OriginWebApplication, QueueSetName, ForceAdded);
        }

        /// <summary>
        /// Forwards in the same way as the overload above, except that the caller supplies
        /// EventOwnerID; site, web and list are again Guid.Empty.
        /// </summary>
        public void AddItemLock(ReplicationMap ReplicationMap, Guid EventOwnerID, Guid LocaLfamilyId, Guid EventID, int EventTypeId, Guid VirtualServerID, int ServerID, Guid ItemGUID, string ItemName, bool IgnoreEvent, Guid OriginEventID, DateTime OriginEventCaptureTime, string OriginWebApplication, string QueueSetName, bool ForceAdded)
        {
            AddItemLock(EventOwnerID, LocaLfamilyId, EventID, EventTypeId, VirtualServerID, Guid.Empty, Guid.Empty, Guid.Empty, ServerID, ItemGUID, ItemName, IgnoreEvent, OriginEventID, OriginEventCaptureTime, OriginWebApplication, QueueSetName, ForceAdded);
        }

        /// <summary>
        /// Core overload. It returns silently, with no error, when there is no Database or
        /// Database.DatabaseExists is false, so no item lock is recorded in that case. Before the
        /// call it raises any OriginEventCaptureTime earlier than 1 January 1753 to that date, the
        /// lowest value SQL Server's datetime holds; for example, DateTime.MinValue (year 1)
        /// becomes 1753-01-01.
        /// </summary>
        public void AddItemLock(Guid EventOwnerID, Guid LocaLfamilyId, Guid EventID, int EventTypeId, Guid VirtualServerID, Guid SiteId, Guid WebId, Guid ListId, int ServerID, Guid ItemGUID, string ItemName, bool IgnoreEvent, Guid OriginEventID, DateTime OriginEventCaptureTime, string OriginWebApplication, string QueueSetName, bool ForceAdded)
        {
            if (Database == null || !Database.DatabaseExists) return;

            //Make sure the origin / sequence times are valid eg. no minimum sql possible for strongly typed DataSets.
            if (OriginEventCaptureTime < new DateTime(1753, 1, 1))
                OriginEventCaptureTime = new DateTime(1753, 1, 1);

            // Null strings are replaced by String.Empty so the procedure receives an empty value,
            // not a parameter with a null Value that SqlClient would treat as not supplied.
            // QueueSetName gets the same treatment below.
            if (OriginWebApplication == null)
                OriginWebApplication = String.Empty;

            if (QueueSetName == null)
                QueueSetName = String.Empty;

            // The parameter names differ from the argument names: the event type goes as @Event,
            // the item GUID and name as @LockGuid and @LockString, and LocaLfamilyId as
            // @MapFamilyId. Keep these pairings intact, because stored-procedure parameters are
            // matched by name.
            try
            {
                // Track Item locking status for replication source

                SqlHelper.ExecuteNonQuery(
                    Connection,
                    CommandType.StoredProcedure,
                    "addItemLock",
                    new SqlParameter("@EventID", EventID),
                    new SqlParameter("@EventOwnerID", EventOwnerID),
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@SiteId", SiteId),
                    new SqlParameter("@WebId", WebId),
                    new SqlParameter("@ListId", ListId),
                    new SqlParameter("@ServerID", ServerID),
                    new SqlParameter("@LockGuid", ItemGUID),
                    new SqlParameter("@LockString", ItemName),
                    new SqlParameter("@Event", EventTypeId),
                    new SqlParameter("@IgnoreEvent", IgnoreEvent),
                    new SqlParameter("@OriginEventID", OriginEventID),
                    new SqlParameter("@OriginEventCaptureTime", OriginEventCaptureTime),
                    new SqlParameter("@OriginWebApplication", OriginWebApplication),
                    new SqlParameter("@QueueSetName", QueueSetName),
                    new SqlParameter("@MapFamilyId", LocaLfamilyId),
                    new SqlParameter("@ForceAdded", ForceAdded)
                    );
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Update a row in the ReplicationPackageEvents table
        /// UPDATE only
        /// 
        /// Used for replication event state tracking
        /// </summary>
        /// <param name="ReplicationPackageEventsDataRow">dataRow to update - VirtualServerId must be the source for this method to work!</param>
        public void UpdateReplicationPackageEvents(ReplicationPackageEventsDS.ReplicationPackageEventsRow ReplicationPackageEventsRow)
        {
            // The row is wrapped in a one-element DataRow array so the row-array overload of
            // SqlHelper.UpdateDataset can save just this row, not its whole table.
            DataRow[] rows = new DataRow[1];
            rows[0] = ReplicationPackageEventsRow;

            try
            {
                SqlCommand InsertCommand, UpdateCommand, DeleteCommand;
                // The commands come from prepareCommands, so both UpdateReplicationPackageEvents
                // overloads use identical column bindings.
                prepareCommands(out InsertCommand, out UpdateCommand, out DeleteCommand);
                SqlHelper.UpdateDataset(InsertCommand, DeleteCommand, UpdateCommand, rows);
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Commits a ReplicationPackageEventsDataset to the database
        /// </summary>
        /// <param name="dsReplicationPackageEvents">Package Events dataset</param>
        public ReplicationPackageEventsDS UpdateReplicationPackageEvents(ReplicationPackageEventsDS dsReplicationPackageEvents)
        {
            // Saves every pending change in the dataset's ReplicationPackageEvents table and
            // returns the same instance. Unlike UpdateReplicationPackages, this method gives the
            // caller no error flag.
            try
            {
                SqlCommand InsertCommand, UpdateCommand, DeleteCommand;
                prepareCommands(out InsertCommand, out UpdateCommand, out DeleteCommand);

                SqlHelper.UpdateDataset(InsertCommand, DeleteCommand, UpdateCommand, dsReplicationPackageEvents, "ReplicationPackageEvents");
                return dsReplicationPackageEvents;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }
        #endregion

        #region private methods

        // prepare the delete, insert and update sqlcommands used for updating the ReplicationPackageEvents dataset
        private void prepareCommands(out SqlCommand insertCommand, out SqlCommand updateCommand, out SqlCommand deleteCommand)
        {
            // The commands are built fresh on each call against the inherited Connection. The
            // insert list includes SequenceNumber but the update list does not, so an event's
            // sequence number is written only when the row is inserted; later edits to it are not
            // sent.
            insertCommand = SqlHelper.CreateCommand(Connection, "insertReplicationPackageEvent",
                "EventID", "VirtualServerID", "PackageID", "Event", "SubEvent", "Description",
                "SequenceNumber", "Status", "StatusMessage", "StatusDate", "ErrorDetails", "OriginEventID",
                "OriginEventCaptureTime", "OriginWebApplication", "RetryCount", "RetryStartDate");
            updateCommand = SqlHelper.CreateCommand(Connection, "updateReplicationPackageEvent",
                "PackageID", "VirtualServerID", "EventID", "Event", "SubEvent", "Description",
                 "Status", "StatusMessage", "StatusDate", "ErrorDetails", "OriginEventID",
                "OriginEventCaptureTime", "OriginWebApplication", "RetryCount", "RetryStartDate");
            // A delete identifies an event by EventID, PackageID and VirtualServerID together.
            deleteCommand = SqlHelper.CreateCommand(Connection, "deleteReplicationPackageEvent",
                "EventID", "PackageID", "VirtualServerID");
        }
        #endregion

        #endregion

        #region Processed Packages

        /// <summary>
        /// Sends the new last-processed and next sequence numbers for one SequenceKey, both as
        /// bigint because the arguments are long. It returns ExecuteNonQuery's affected-row count,
        /// which replaces the -1 preset. ADO.NET also reports -1 when the procedure suppresses row
        /// counts, so a -1 result alone does not show that nothing ran.
        /// </summary>
        public int UpdatePackageProcessedDetails(Guid VirtualServerId, string SequenceKey, long NewLastProcessedSequenceNumber, long NewNextSequencenumber)
        {
            int ret = -1;

            try
            {
                ret = SqlHelper.ExecuteNonQuery(
                    this.Connection,
                    CommandType.StoredProcedure,
                    "updatePackageProcessedDetails",
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@SequenceKey", SequenceKey),
                    new SqlParameter("@NewLastProcessedSequenceNumber", NewLastProcessedSequenceNumber),
                    new SqlParameter("@NewNextSequenceNumber", NewNextSequencenumber)
                );
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }

            return ret;
        }

        public void GetLastProcessedDetails(Guid VirtualServerId, Guid OriginalWebAppId, Guid LocalFamilyId, string SequenceKey, out Guid LastProcessedPackageId, out long LastProcessedSequenceNumber)
        {
            // These presets also seed the two output parameters, which gives them uniqueidentifier
            // and bigint types. They stay in the out arguments whenever an output's Value is null,
            // so Guid.Empty and Int64.MinValue are what a caller sees when nothing was copied out.
            LastProcessedPackageId = Guid.Empty;
            LastProcessedSequenceNumber = Int64.MinValue;

            try
            {
                SqlParameter parLastProcessedPackageId = new SqlParameter("@LastProcessedPackageId", LastProcessedPackageId);
                parLastProcessedPackageId.Direction = ParameterDirection.Output;

                SqlParameter parLastProcessedSequenceNumber = new SqlParameter("@LastProcessedSequenceNumber", LastProcessedSequenceNumber);
                parLastProcessedSequenceNumber.Direction = ParameterDirection.Output;

                SqlHelper.ExecuteNonQuery(
                    this.Connection,
                    CommandType.StoredProcedure,
                    "getLastProcessedDetails",
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@OriginalWebAppId", OriginalWebAppId),
                    new SqlParameter("@LocalFamilyId", LocalFamilyId),
                    new SqlParameter("@SequenceKey", SequenceKey),
                    parLastProcessedPackageId,
                    parLastProcessedSequenceNumber
                );

                if (parLastProcessedPackageId.Value != null)
                    LastProcessedPackageId = (Guid)parLastProcessedPackageId.Value;

                if (parLastProcessedSequenceNumber.Value != null)
                    LastProcessedSequenceNumber = (long)parLastProcessedSequenceNumber.Value;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Gets the highest sequence number for the passed in sequenceKey, and then increments this number by 1.
        /// This value is returned, the caller is responsible for making sure to use this number.
        /// 
        /// WARNING!!! 
        /// This can cause excessive sequence number gaps and has been deprecated from error prone during transfer file import legacy behaviour.
        /// </summary>
        [Obsolete("This method call causes too many sequence number gaps and has been deprecated. Consider using GenerateSequenceNumberFromLastProcessedSequenceNumber instead!")]
        public long GetNextSequenceNumber(Guid VirtualServerId, Guid OriginalWebAppId, Guid LocalFamilyId, Guid MapFamilyId, string SequenceKey)
        {
            // This method calls the procedure getNextProcessedDetails. Of that procedure's four
            // outputs, only @NextSequenceNumber reaches the caller, through the return value.
            string SKey = String.Empty;
            Guid LastProcessedPackageId = Guid.Empty;
            long LastProcessedSequenceNumber = Int64.MinValue;
            long ret = Int64.MinValue;

            try
            {
                SqlParameter parSKey = new SqlParameter("@SystemNeutralSequenceKey", SKey);
                parSKey.Direction = ParameterDirection.Output;
                // ADO.NET needs a size for a variable-length output parameter, and -1 is the size
                // used for the max string types, so the key is not truncated.
                parSKey.Size = -1;

                SqlParameter parLastProcessedPackageId = new SqlParameter("@LastProcessedPackageId", LastProcessedPackageId);
                parLastProcessedPackageId.Direction = ParameterDirection.Output;

                SqlParameter parLastProcessedSequenceNumber = new SqlParameter("@LastProcessedSequenceNumber", LastProcessedSequenceNumber);
                parLastProcessedSequenceNumber.Direction = ParameterDirection.Output;

                SqlParameter parNextSequenceNumber = new SqlParameter("@NextSequenceNumber", ret);
                parNextSequenceNumber.Direction = ParameterDirection.Output;

                SqlHelper.ExecuteNonQuery(
                    this.Connection,
                    CommandType.StoredProcedure,
                    "getNextProcessedDetails",
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@OriginalWebAppId", OriginalWebAppId),
                    new SqlParameter("@LocalFamilyId", LocalFamilyId),
                    new SqlParameter("@MapFamilyId", MapFamilyId),
                    new SqlParameter("@SequenceKey", SequenceKey),
                    parSKey,
                    parLastProcessedPackageId,
                    parLastProcessedSequenceNumber,
                    parNextSequenceNumber
                );

                // These three casts have no null guard, so the procedure must set all three
                // outputs to non-null values of the matching types; otherwise the cast throws, and
                // the SqlException handler does not catch that.
                LastProcessedPackageId = (Guid)parLastProcessedPackageId.Value;
                LastProcessedSequenceNumber = (long)parLastProcessedSequenceNumber.Value;
                ret = (long)parNextSequenceNumber.Value;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }

            // ret starts at Int64.MinValue, but it is always replaced by the output before this
            // return, or the method has already thrown.
            return ret;
        }
        #endregion

        #region History
        public PackageHistoryDS GetPackageHistory(Guid WebApplicationId, Guid PackageId)
        {
            try
            {
                PackageHistoryDS dsPackageHistory = new PackageHistoryDS();
                SqlHelper.FillDataset(
                    Connection,
                    CommandType.StoredProcedure,
                    "getPackageHistoryEvents",
                    dsPackageHistory,
                    new string[] { "PackageHistory" },
                    new SqlParameter("@WebApplicationId", WebApplicationId),
                    new SqlParameter("@PackageId", PackageId));

                return dsPackageHistory;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public PackageHistoryDS GetPackageHistory(Guid WebApplicationId, Guid PackageId, DateTime HistoryTime)
        {
            try
            {
                PackageHistoryDS dsPackageHistory = new PackageHistoryDS();
                SqlHelper.FillDataset(
                    Connection,
                    CommandType.StoredProcedure,
                    "getPackageHistoryEvents",
                    dsPackageHistory,
                    new string[] { "PackageHistory" },
                    new SqlParameter("@WebApplicationId", WebApplicationId),
                    new SqlParameter("@PackageId", PackageId),
                    new SqlParameter("@HistoryTime", HistoryTime));

                return dsPackageHistory;
            }
            catch (SqlException ex)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions) ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// LogHistoryEvent - added 09-08-30, used for GetHistory storage and error processing reporting
        /// </summary>
        public void LogPackageHistoryEvent(Guid WebApplicationId, Guid PackageId, int ServerId, PackageHistoryEvent.EventType HistoryEvent, PackageState PackageState, PackageStatus Status, PackageDataState PackageDataState, string HistoryEventDetails, long DataTransferredSize, DateTime HistoryEventDate)
        {
            // IsNullOrEmpty turns null into String.Empty (an empty string stays as it is), so
            // @HistoryEventDetails always carries a value, not a null that would count as not
            // supplied.
            if (String.IsNullOrEmpty(HistoryEventDetails))
                HistoryEventDetails = String.Empty;
            try
            {
                // DataTransferredSize is sent under the name @HistoryEventData, and the three enum
                // arguments go as their enum values.
                SqlHelper.ExecuteNonQuery(
                    Connection,
                    CommandType.StoredProcedure,
                    "insertPackageHistoryEvent",
                    new SqlParameter("@WebApplicationId", WebApplicationId),
                    new SqlParameter("@PackageId", PackageId),
                    new SqlParameter("@ServerId", ServerId),
                    new SqlParameter("@HistoryEvent", HistoryEvent),
                    new SqlParameter("@PackageState", PackageState),
                    new SqlParameter("@PackageStatus", Status),
                    new SqlParameter("@PackageDataState", PackageDataState),
                    new SqlParameter("@HistoryEventDetails", HistoryEventDetails),
                    new SqlParameter("@HistoryEventData", DataTransferredSize),
                    new SqlParameter("@HistoryEventDate", HistoryEventDate));
            }
            catch (ConstraintException ex)
            {
                // Unlike the rest of the class, both handlers log every time, whatever the
                // LogExceptions setting, and then return normally, so a failed history insert
                // never reaches the caller. Exceptions of other types still propagate.
                ReplicatorException.LogWarningException(ex);
            }
            catch (SqlException ex)
            {
                ReplicatorException.LogWarningException(ex);
            }
        }
        #endregion
    }
}
