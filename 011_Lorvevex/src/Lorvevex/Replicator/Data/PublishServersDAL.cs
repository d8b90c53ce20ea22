/*
 * Reads and writes publish-server configuration rows and related per-server values through SQL
 * Server stored procedures, using the Data Access Application Block's SqlHelper on the Connection
 * inherited from BaseDAL. One method loads every configuration row into a typed dataset, and
 * another pushes that dataset's pending inserts, updates and deletes back. The other methods each
 * call one procedure keyed by a virtual server GUID to change or read a cache lock count, a
 * last-process time, directory sizes or package processing statistics. Every method catches
 * SqlException, logs it as a warning only when the Replicator's database settings ask for it, and
 * rethrows it unchanged.
 */
using System;
using System.Data;
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Common.Databases;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.BusinessEntities;
using System.Data.SqlClient;
using Lorvevex.Replicator;


namespace Lorvevex.Replicator.Data
{
    /// <summary>
    /// Data access for the PublishServers table and its per-server procedures. It keeps no state of
    /// its own, so each call stands alone and relies only on the Connection and Replicator settings
    /// from the base class.
    /// </summary>
    internal class PublishServersDAL : BaseDAL
	{
        /// <summary>
        /// Every method below uses the Connection and Replicator that are set up by this base
        /// constructor.
        /// </summary>
        public PublishServersDAL(Replicator Replicator, Lorvevex.Common.Databases.Database Database) : base(Replicator, Database)
        {
        }


        /// <summary>
        /// Fills a new typed dataset from getAllPublishServers and returns it. A fresh instance is
        /// built on each call, so two callers never share rows.
        /// </summary>
        public Lorvevex.Replicator.BusinessEntities.PublishServersDS GetAllVirtualServerConfigs()
        {
            Lorvevex.Replicator.BusinessEntities.PublishServersDS dsPublishServers;

            dsPublishServers = new PublishServersDS();
            try
            {
                // The table-name array maps result sets by position, so the procedure's first
                // result set lands in the PublishServers table of the typed dataset.
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllPublishServers", dsPublishServers, new string[] { "PublishServers" });
                return dsPublishServers;
            }
            catch (System.Data.ConstraintException csEx)
            {
                DetailedConstraintException dculEx;
                // A ConstraintException means the loaded rows broke a key or constraint of the
                // typed dataset, for example a duplicated key value. It is wrapped together with
                // the PublishServers table so the caller can inspect the offending rows, and the
                // original is kept as the inner exception.
                dculEx = new DetailedConstraintException(csEx.Message, dsPublishServers.PublishServers, csEx);
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    // The original ConstraintException is what gets logged, not the wrapper.
                    Brabefen.Replicator.ReplicatorException.LogWarningException(csEx);
                }
                // Throwing the wrapper starts a new stack trace here, so the source stack can only
                // be reached through the inner exception.
                throw(dculEx);
            }
            catch (SqlException sqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    Brabefen.Replicator.ReplicatorException.LogWarningException(sqlEx);
                }
                // A bare throw keeps the SqlException's original stack trace. Logging never
                // swallows the error, and the same holds for every handler below.
                throw;
            }
        }


        /// <summary>
        /// Writes back the pending changes of the PublishServers table: added rows go to
        /// insertPublishServer, modified rows to updatePublishServer and deleted rows to
        /// deletePublishServer. Rows with no changes send nothing. The same dataset instance is
        /// returned, so the caller sees the row states as they stand after the update.
        /// </summary>
        public Lorvevex.Replicator.BusinessEntities.PublishServersDS UpdateVirtualServerConfigs(Lorvevex.Replicator.BusinessEntities.PublishServersDS dsPublishServers)
        {
            System.Data.SqlClient.SqlCommand insCommand;
            System.Data.SqlClient.SqlCommand updCommand;
            System.Data.SqlClient.SqlCommand delCommand;

            try
            {
                // SqlHelper.CreateCommand discovers the procedure's parameters and assigns these
                // names to them as source columns in order. The array must therefore follow the
                // procedure's parameter order exactly, and each name must match a column of the
                // typed table, or values bind to the wrong parameters.
                insCommand = SqlHelper.CreateCommand(Connection, "insertPublishServer", new string[] { "RemoteID", "VirtualServerId", "Name", "RootContainerUrl", "Enabled", "CaptureEvents", "ProcessQueueItems", "PackageDataPath", "CachePath", "ScheduleMilliseconds", "LastProcessTime", "MaintenanceInterval", "ReMapDomain", "ReMapDomainName", "TransportPriority", "RemoteExportPath", "RemoteUserName", "RemotePassword", "RDCCacheEnabled", "RDCDynamicCacheEnabled", "ImportDirectorySize", "ExportDirectorySize", "CacheDirectorySize", "LastDirectorySizeRefreshTime", "ReMapUserLookup", "ReMapUserToSiteOwner", "MaxReplicatedEventsDays", "PassPhrase", "MaxReplicatedEventsLogs", "ClearEventLogIntervalType", "ArchiveEventLoggingType", "ArchiveEventLogConfiguration", "DefaultPackageFileFormat", "TypeName", "AssemblyName", "Configuration" });
                // This list has ManualStatusPageRefresh between LastDirectorySizeRefreshTime and
                // ReMapUserLookup, which the insert list lacks. The two procedures' parameter
                // orders therefore differ from that point on.
                updCommand = SqlHelper.CreateCommand(Connection, "updatePublishServer", new string[] { "RemoteID", "VirtualServerId", "Name", "RootContainerUrl", "Enabled", "CaptureEvents", "ProcessQueueItems", "PackageDataPath", "CachePath", "ScheduleMilliseconds", "LastProcessTime", "MaintenanceInterval", "ReMapDomain", "ReMapDomainName", "TransportPriority", "RemoteExportPath", "RemoteUserName", "RemotePassword", "RDCCacheEnabled", "RDCDynamicCacheEnabled", "ImportDirectorySize", "ExportDirectorySize", "CacheDirectorySize", "LastDirectorySizeRefreshTime", "ManualStatusPageRefresh", "ReMapUserLookup", "ReMapUserToSiteOwner", "MaxReplicatedEventsDays", "PassPhrase", "MaxReplicatedEventsLogs", "ClearEventLogIntervalType", "ArchiveEventLoggingType", "ArchiveEventLogConfiguration", "DefaultPackageFileFormat", "TypeName", "AssemblyName", "Configuration" });
                // Deletes are identified by VirtualServerId alone.
                delCommand = SqlHelper.CreateCommand(Connection, "deletePublishServer", new string[] { "VirtualServerId" });

                // UpdateDataset takes the commands in the order insert, delete, update, which is
                // not the order in which they are built above.
                SqlHelper.UpdateDataset(insCommand, delCommand, updCommand, dsPublishServers, "PublishServers");
                return dsPublishServers;
            }
            catch (SqlException sqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    Brabefen.Replicator.ReplicatorException.LogWarningException(sqlEx);
                }
                throw;
            }
        }


        /// <summary>
        /// Passes the server, cache file, package and Increment flag to one procedure. Whether the
        /// count rises or falls is decided there from the flag. Nothing is returned, so a caller
        /// that needs the resulting count has to call GetRDCCacheLockCount afterward.
        /// </summary>
        public void UpdateRDCCacheLockCount(System.Guid VirtualServerID, string CacheFile, System.Guid PackageID, bool Increment)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "updatePublishServerRDCCacheLockCount", new SqlParameter("@VirtualServerID", VirtualServerID),new SqlParameter("@CacheFile", CacheFile), new SqlParameter("@PackageID", PackageID), new SqlParameter("@Increment", Increment));
            }
            catch (SqlException sqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    Brabefen.Replicator.ReplicatorException.LogWarningException(sqlEx);
                }
                throw;
            }
        }

        /// <summary>
        /// Stores one server's last process time without touching the rest of its row.
        /// UpdateVirtualServerConfigs, by contrast, resends every listed column of each changed
        /// row.
        /// </summary>
        public void UpdateLastProcessTime(System.Guid VirtualServerID, System.DateTime lastProcessTime)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "updatePublishServerLastProcessTime", new SqlParameter("@VirtualServerID", VirtualServerID), new SqlParameter("@LastProcessTime", lastProcessTime));
            }
            catch (SqlException sqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    Brabefen.Replicator.ReplicatorException.LogWarningException(sqlEx);
                }
                throw;
            }
        }

        /// <summary>
        /// The three sizes are float, so SqlParameter infers SqlDbType.Real for them. The refresh
        /// time is written in the same call, so the sizes and their timestamp are stored together.
        /// </summary>
        public void UpdateDirectorySizes(System.Guid VirtualServerID, float ImportDirectorySize, float ExportDirectorySize, float CacheDirectorySize, System.DateTime LastDirectorySizeRefreshTime)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "updatePublishServerDirectorySizes", new SqlParameter("@VirtualServerID", VirtualServerID), new SqlParameter("@ImportDirectorySize", ImportDirectorySize), new SqlParameter("@ExportDirectorySize", ExportDirectorySize), new SqlParameter("@CacheDirectorySize", CacheDirectorySize), new SqlParameter("@LastDirectorySizeRefreshTime", LastDirectorySizeRefreshTime));
            }
            catch (SqlException sqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    Brabefen.Replicator.ReplicatorException.LogWarningException(sqlEx);
                }
                throw;
            }
        }

        public int GetRDCCacheLockCount(System.Guid VirtualServerID, string CacheFile)
        {
            int returnValue;

            returnValue = 0;
            try
            {
                // The scalar is unboxed straight to int, so the procedure must return a non-null
                // int. A null result makes the unbox throw NullReferenceException, while DBNull or
                // a bigint throws InvalidCastException. The SqlException handler catches neither,
                // so both reach the caller unlogged.
                returnValue = (int)SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getRDCLockCount", new SqlParameter("@VirtualServerID", VirtualServerID), new SqlParameter("@CacheFile", CacheFile));
                return returnValue;
            }
            catch (SqlException sqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    Brabefen.Replicator.ReplicatorException.LogWarningException(sqlEx);
                }
                throw;
            }
        }

        /// <summary>
        /// Fills the caller's stats object from one procedure call that takes the server id and
        /// PackageThreshold as inputs. It returns fifteen outputs: a last-package date and six
        /// counts for outbound, and a date and seven counts for inbound, where the extra one is a
        /// conflict count. How the threshold limits what is counted is decided inside the
        /// procedure. The instance passed in is the one returned.
        /// </summary>
        public PublishServerPackageProcessingStats GetPublishServerPackageProcessingStats(System.Guid VirtualServerID, int PackageThreshold, PublishServerPackageProcessingStats publishServerPackageProcessingStats)
        {
            System.DateTime OutboundLastPackage;
            int OutboundActivePackageCount;
            int OutboundCompletedPackageCount;
            int OutboundWarningPackageCount;
            int OutboundTransferredPackageCount;
            int OutboundUnknownPackageCount;
            int OutboundErrorPackageCount;

            System.DateTime InboundLastPackage;
            int InboundActivePackageCount;
            int InboundCompletedPackageCount;
            int InboundWarningPackageCount;
            int InboundTransferredPackageCount;
            int InboundUnknownPackageCount;
            int InboundErrorPackageCount;
            int InboundConflictPackageCount;

            SqlParameter pOutboundLastPackage;
            SqlParameter pOutboundPackageCountActive;
            SqlParameter pOutboundPackageCountCompleted;
            SqlParameter pOutboundPackageCountWarning;
            SqlParameter pOutboundPackageCountTransferred;
            SqlParameter pOutboundPackageCountUnknown;
            SqlParameter pOutboundPackageCountError;

            SqlParameter pInboundLastPackage;
            SqlParameter pInboundPackageCountActive;
            SqlParameter pInboundPackageCountCompleted;
            SqlParameter pInboundPackageCountWarning;
            SqlParameter pInboundPackageCountTransferred;
            SqlParameter pInboundPackageCountUnknown;
            SqlParameter pInboundPackageCountError;
            SqlParameter pInboundPackageCountConflict;

            try
            {
                // The MinValue and -1 seeds only give each output parameter a starting value.
                // After a successful call every count is replaced by the procedure's output, and
                // only the two dates can keep their seed.
                OutboundLastPackage = System.DateTime.MinValue;
                pOutboundLastPackage = new SqlParameter("@OutboundLastPackage", OutboundLastPackage);
                pOutboundLastPackage.SqlDbType = SqlDbType.DateTime;
                pOutboundLastPackage.Direction = ParameterDirection.Output;

                OutboundActivePackageCount = -1;
                pOutboundPackageCountActive = new SqlParameter("@OutboundPackageCountActive", OutboundActivePackageCount);
                pOutboundPackageCountActive.SqlDbType = SqlDbType.Int;
                pOutboundPackageCountActive.Direction = ParameterDirection.Output;

                OutboundCompletedPackageCount = -1;
                pOutboundPackageCountCompleted = new SqlParameter("@OutboundPackageCountCompleted", OutboundCompletedPackageCount);
                pOutboundPackageCountCompleted.SqlDbType = SqlDbType.Int;
                pOutboundPackageCountCompleted.Direction = ParameterDirection.Output;

                OutboundWarningPackageCount = -1;
                pOutboundPackageCountWarning = new SqlParameter("@OutboundPackageCountWarning", OutboundWarningPackageCount);
                pOutboundPackageCountWarning.SqlDbType = SqlDbType.Int;
                pOutboundPackageCountWarning.Direction = ParameterDirection.Output;

                OutboundTransferredPackageCount = -1;
                pOutboundPackageCountTransferred = new SqlParameter("@OutboundPackageCountTransferred", OutboundTransferredPackageCount);
                pOutboundPackageCountTransferred.SqlDbType = SqlDbType.Int;
                pOutboundPackageCountTransferred.Direction = ParameterDirection.Output;

                OutboundUnknownPackageCount = -1;
                pOutboundPackageCountUnknown = new SqlParameter("@OutboundPackageCountUnknown", OutboundUnknownPackageCount);
                pOutboundPackageCountUnknown.SqlDbType = SqlDbType.Int;
                pOutboundPackageCountUnknown.Direction = ParameterDirection.Output;

                OutboundErrorPackageCount = -1;
                pOutboundPackageCountError = new SqlParameter("@OutboundPackageCountError", OutboundErrorPackageCount);
                pOutboundPackageCountError.SqlDbType = SqlDbType.Int;
                pOutboundPackageCountError.Direction = ParameterDirection.Output;

                InboundLastPackage = System.DateTime.MinValue;
                pInboundLastPackage = new SqlParameter("@InboundLastPackage", InboundLastPackage);
                pInboundLastPackage.SqlDbType = SqlDbType.DateTime;
                pInboundLastPackage.Direction = ParameterDirection.Output;

                InboundActivePackageCount = -1;
                pInboundPackageCountActive = new SqlParameter("@InboundPackageCountActive", InboundActivePackageCount);
                pInboundPackageCountActive.SqlDbType = SqlDbType.Int;
                pInboundPackageCountActive.Direction = ParameterDirection.Output;

                InboundCompletedPackageCount = -1;
                pInboundPackageCountCompleted = new SqlParameter("@InboundPackageCountCompleted", InboundCompletedPackageCount);
                pInboundPackageCountCompleted.SqlDbType = SqlDbType.Int;
                pInboundPackageCountCompleted.Direction = ParameterDirection.Output;

                InboundWarningPackageCount = -1;
                pInboundPackageCountWarning = new SqlParameter("@InboundPackageCountWarning", InboundWarningPackageCount);
                pInboundPackageCountWarning.SqlDbType = SqlDbType.Int;
                pInboundPackageCountWarning.Direction = ParameterDirection.Output;

                InboundTransferredPackageCount = -1;
                pInboundPackageCountTransferred = new SqlParameter("@InboundPackageCountTransferred", InboundTransferredPackageCount);
                pInboundPackageCountTransferred.SqlDbType = SqlDbType.Int;
                pInboundPackageCountTransferred.Direction = ParameterDirection.Output;

                InboundUnknownPackageCount = -1;
                pInboundPackageCountUnknown = new SqlParameter("@InboundPackageCountUnknown", InboundUnknownPackageCount);
                pInboundPackageCountUnknown.SqlDbType = SqlDbType.Int;
                pInboundPackageCountUnknown.Direction = ParameterDirection.Output;

                InboundErrorPackageCount = -1;
                pInboundPackageCountError = new SqlParameter("@InboundPackageCountError", InboundErrorPackageCount);
                pInboundPackageCountError.SqlDbType = SqlDbType.Int;
                pInboundPackageCountError.Direction = ParameterDirection.Output;

                InboundConflictPackageCount = -1;
                pInboundPackageCountConflict = new SqlParameter("@InboundPackageCountConflict", InboundConflictPackageCount);
                pInboundPackageCountConflict.SqlDbType = SqlDbType.Int;
                pInboundPackageCountConflict.Direction = ParameterDirection.Output;

                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "getPublishServerPackageProcessingStats", new SqlParameter("@VirtualServerID", VirtualServerID),new SqlParameter("@PackageThreshold", PackageThreshold), pOutboundLastPackage, pOutboundPackageCountActive, pOutboundPackageCountCompleted, pOutboundPackageCountWarning, pOutboundPackageCountTransferred, pOutboundPackageCountUnknown, pOutboundPackageCountError, pInboundLastPackage, pInboundPackageCountActive, pInboundPackageCountCompleted, pInboundPackageCountWarning, pInboundPackageCountTransferred, pInboundPackageCountUnknown, pInboundPackageCountError, pInboundPackageCountConflict);

                // If the procedure returns a null date, OutboundLastPackage keeps
                // DateTime.MinValue. A MinValue in the result therefore means no outbound package
                // date was reported.
                if (pOutboundLastPackage.Value != DBNull.Value)
                {
                    OutboundLastPackage = Convert.ToDateTime(pOutboundLastPackage.Value);
                }
                // Counts get no DBNull check, and Convert.ToInt32 on DBNull.Value throws
                // InvalidCastException. The procedure must therefore set every count output to a
                // value.
                OutboundActivePackageCount = Convert.ToInt32(pOutboundPackageCountActive.Value);
                OutboundCompletedPackageCount = Convert.ToInt32(pOutboundPackageCountCompleted.Value);
                OutboundWarningPackageCount = Convert.ToInt32(pOutboundPackageCountWarning.Value);
                OutboundTransferredPackageCount = Convert.ToInt32(pOutboundPackageCountTransferred.Value);
                OutboundUnknownPackageCount = Convert.ToInt32(pOutboundPackageCountUnknown.Value);
                OutboundErrorPackageCount = Convert.ToInt32(pOutboundPackageCountError.Value);

                // The inbound date follows the same rule: a null result leaves DateTime.MinValue.
                if (pInboundLastPackage.Value != DBNull.Value)
                {
                    InboundLastPackage = Convert.ToDateTime(pInboundLastPackage.Value);
                }
                InboundActivePackageCount = Convert.ToInt32(pInboundPackageCountActive.Value);
                InboundCompletedPackageCount = Convert.ToInt32(pInboundPackageCountCompleted.Value);
                InboundWarningPackageCount = Convert.ToInt32(pInboundPackageCountWarning.Value);
                InboundTransferredPackageCount = Convert.ToInt32(pInboundPackageCountTransferred.Value);
                InboundUnknownPackageCount = Convert.ToInt32(pInboundPackageCountUnknown.Value);
                InboundErrorPackageCount = Convert.ToInt32(pInboundPackageCountError.Value);
                InboundConflictPackageCount = Convert.ToInt32(pInboundPackageCountConflict.Value);

                // The stats object is written only after every output has been converted. If the
                // call or any conversion throws, the caller's object keeps all of its previous
                // values instead of being half updated.
                publishServerPackageProcessingStats.OutboundLastPackage = OutboundLastPackage;
                publishServerPackageProcessingStats.OutboundActivePackageCount = OutboundActivePackageCount;
                publishServerPackageProcessingStats.OutboundCompletedPackageCount = OutboundCompletedPackageCount;
                publishServerPackageProcessingStats.OutboundWarningPackageCount = OutboundWarningPackageCount;
                publishServerPackageProcessingStats.OutboundTransferredPackageCount = OutboundTransferredPackageCount;
                publishServerPackageProcessingStats.OutboundUnknownPackageCount = OutboundUnknownPackageCount;
                publishServerPackageProcessingStats.OutboundErrorPackageCount = OutboundErrorPackageCount;

                publishServerPackageProcessingStats.InboundLastPackage = InboundLastPackage;
                publishServerPackageProcessingStats.InboundActivePackageCount = InboundActivePackageCount;
                publishServerPackageProcessingStats.InboundCompletedPackageCount = InboundCompletedPackageCount;
                publishServerPackageProcessingStats.InboundWarningPackageCount = InboundWarningPackageCount;
                publishServerPackageProcessingStats.InboundTransferredPackageCount = InboundTransferredPackageCount;
                publishServerPackageProcessingStats.InboundUnknownPackageCount = InboundUnknownPackageCount;
                publishServerPackageProcessingStats.InboundErrorPackageCount = InboundErrorPackageCount;
                publishServerPackageProcessingStats.InboundConflictPackageCount = InboundConflictPackageCount;
            }
            catch (SqlException sqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    Brabefen.Replicator.ReplicatorException.LogWarningException(sqlEx);
                }
                throw;
            }

            return publishServerPackageProcessingStats;
        } 
    }
}
