/*
 * Persists transport job records, grouped by engine name, through stored procedures. Jobs can be
 * read per engine or by engine and id, written one at a time from a TransportJob object, deleted
 * by id, purged against a cutoff date, or saved in bulk from a TransportJobsDS. The single-job and
 * dataset paths both use insertTransportJob and deleteTransportJob but bind different parameters:
 * by name with a TransportJob, and by column position with the dataset. Every SqlException is
 * logged as a warning if the database settings say so, then rethrown.
 */
using System;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Replicator.BusinessEntities;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.Data
{
    internal class TransportJobsDAL : BaseDAL
    {

        public TransportJobsDAL(Lorvevex.Replicator.Replicator Replicator, Lorvevex.Common.Databases.Database Database) : base(Replicator, Database) { }


        public TransportJobsDS GetAllBitsJobs(string Engine)
        {
            try
            {
                var ds = new TransportJobsDS();

                SqlHelper.FillDataset(this.Connection, System.Data.CommandType.StoredProcedure, "getAllTransportJobsForEngine", ds, new string[] { ds.TransportJobs.TableName }, new SqlParameter("@EngineName", Engine));

                return ds;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }

        /// <summary>
        /// Looks up jobs for one engine name and one job id. The result is a dataset rather than a
        /// single row, so a caller must check whether the table has any rows.
        /// </summary>
        public TransportJobsDS getTransportJobsEngineById(string Engine, Guid BitsJobId)
        {
            try
            {
                var ds = new TransportJobsDS();

                SqlHelper.FillDataset(this.Connection, System.Data.CommandType.StoredProcedure, "getTransportJobsEngineById", ds, new string[] { ds.TransportJobs.TableName }, new SqlParameter("@EngineName", Engine), new SqlParameter("@Id", BitsJobId));

                return ds;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }


        /// <summary>
        /// Passes the engine name and a threshold date to cleanupTransportJobs. Which jobs are
        /// removed relative to that date is decided inside the procedure.
        /// </summary>
        public void CleanupTransportJobs(string EngineName, DateTime CleanupThreshold)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(this.Connection, System.Data.CommandType.StoredProcedure, "cleanupTransportJobs",
                    new SqlParameter("@EngineName", EngineName),
                    new SqlParameter("@CleanupDateThreshold", CleanupThreshold));
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }


        /// <summary>
        /// Sends twenty-one named parameters to insertTransportJob, including RawState and Action,
        /// which the dataset path in UpdateTransportJobs does not bind. TransportId is not sent
        /// here.
        /// </summary>
        public void UpdateSingleTransportJob(TransportJob TransportJob)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(this.Connection, System.Data.CommandType.StoredProcedure, "insertTransportJob",
                    new SqlParameter("@Id", TransportJob.Id),
                    new SqlParameter("@EngineName", TransportJob.EngineName),
                    new SqlParameter("@QueueItemId", TransportJob.QueueItemId),
                    new SqlParameter("@TransportMode", TransportJob.TransportMode),
                    new SqlParameter("@DisplayName", TransportJob.DisplayName),
                    new SqlParameter("@Owner", TransportJob.Owner),
                    new SqlParameter("@Description", TransportJob.Description),
                    new SqlParameter("@State", TransportJob.State),
                    new SqlParameter("@RawState", TransportJob.RawState),
                    new SqlParameter("@JobType", TransportJob.JobType),
                    new SqlParameter("@Priority", TransportJob.Priority),
                    new SqlParameter("@BytesTotal", TransportJob.BytesTotal),
                    new SqlParameter("@BytesTransferred", TransportJob.BytesTransferred),
                    new SqlParameter("@CreationTime", TransportJob.CreationTime),
                    new SqlParameter("@ModificationTime", TransportJob.ModificationTime),
                    new SqlParameter("@TransferCompletionTime", TransportJob.TransferCompletionTime),
                    new SqlParameter("@FilesTransferred", TransportJob.FilesTransferred),
                    new SqlParameter("@FilesTotal", TransportJob.FilesTotal),
                    new SqlParameter("@ErrorCount", TransportJob.ErrorCount),
                    new SqlParameter("@ErrorMessage", TransportJob.ErrorMessage),
                    new SqlParameter("@Action", TransportJob.Action));
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }

        public void DeleteSingleTransportJob(Guid JobsId)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(this.Connection, System.Data.CommandType.StoredProcedure, "deleteTransportJob",
                    new SqlParameter("@Id", JobsId));
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }


        public TransportJobsDS UpdateTransportJobs(TransportJobsDS dsTransportJobs)
        {
            try
            {
                // Twenty columns are bound by position to insertTransportJob, with TransportId
                // fifth. Reordering that procedure's parameters would shift every value after the
                // change.
                var subinsertcmd = SqlHelper.CreateCommand(this.Connection, "insertTransportJob", new string[] {
                    dsTransportJobs.TransportJobs.IdColumn.ColumnName, dsTransportJobs.TransportJobs.EngineNameColumn.ColumnName, dsTransportJobs.TransportJobs.QueueItemIdColumn.ColumnName, dsTransportJobs.TransportJobs.TransportModeColumn.ColumnName, dsTransportJobs.TransportJobs.TransportIdColumn.ColumnName,
                    dsTransportJobs.TransportJobs.DisplayNameColumn.ColumnName, dsTransportJobs.TransportJobs.OwnerColumn.ColumnName, dsTransportJobs.TransportJobs.DescriptionColumn.ColumnName, dsTransportJobs.TransportJobs.StateColumn.ColumnName, dsTransportJobs.TransportJobs.JobTypeColumn.ColumnName,
                    dsTransportJobs.TransportJobs.PriorityColumn.ColumnName, dsTransportJobs.TransportJobs.BytesTotalColumn.ColumnName, dsTransportJobs.TransportJobs.BytesTransferredColumn.ColumnName, dsTransportJobs.TransportJobs.CreationTimeColumn.ColumnName, dsTransportJobs.TransportJobs.ModificationTimeColumn.ColumnName,
                    dsTransportJobs.TransportJobs.TransferCompletionTimeColumn.ColumnName, dsTransportJobs.TransportJobs.FilesTransferredColumn.ColumnName, dsTransportJobs.TransportJobs.FilesTotalColumn.ColumnName, dsTransportJobs.TransportJobs.ErrorCountColumn.ColumnName, dsTransportJobs.TransportJobs.ErrorMessageColumn.ColumnName });

                // The update list matches the insert list column for column, so both procedures
                // must declare their parameters in this order.
                var subupdatecmd = SqlHelper.CreateCommand(this.Connection, "updateTransportJob", new string[] {
                    dsTransportJobs.TransportJobs.IdColumn.ColumnName, dsTransportJobs.TransportJobs.EngineNameColumn.ColumnName, dsTransportJobs.TransportJobs.QueueItemIdColumn.ColumnName, dsTransportJobs.TransportJobs.TransportModeColumn.ColumnName, dsTransportJobs.TransportJobs.TransportIdColumn.ColumnName,
                    dsTransportJobs.TransportJobs.DisplayNameColumn.ColumnName, dsTransportJobs.TransportJobs.OwnerColumn.ColumnName, dsTransportJobs.TransportJobs.DescriptionColumn.ColumnName, dsTransportJobs.TransportJobs.StateColumn.ColumnName, dsTransportJobs.TransportJobs.JobTypeColumn.ColumnName,
                    dsTransportJobs.TransportJobs.PriorityColumn.ColumnName, dsTransportJobs.TransportJobs.BytesTotalColumn.ColumnName, dsTransportJobs.TransportJobs.BytesTransferredColumn.ColumnName, dsTransportJobs.TransportJobs.CreationTimeColumn.ColumnName, dsTransportJobs.TransportJobs.ModificationTimeColumn.ColumnName,
                    dsTransportJobs.TransportJobs.TransferCompletionTimeColumn.ColumnName, dsTransportJobs.TransportJobs.FilesTransferredColumn.ColumnName, dsTransportJobs.TransportJobs.FilesTotalColumn.ColumnName, dsTransportJobs.TransportJobs.ErrorCountColumn.ColumnName, dsTransportJobs.TransportJobs.ErrorMessageColumn.ColumnName });

                // EngineName comes before Id here, so deleteTransportJob's first two parameters
                // receive them in that order.
                var subdeletecmd = SqlHelper.CreateCommand(this.Connection, "deleteTransportJob", new string[] {
                    dsTransportJobs.TransportJobs.EngineNameColumn.ColumnName, dsTransportJobs.TransportJobs.IdColumn.ColumnName });

                //Perform the update on the Jobs DataTable

                SqlHelper.UpdateDataset(subinsertcmd, subdeletecmd, subupdatecmd, dsTransportJobs, dsTransportJobs.TransportJobs.TableName);

                // The caller's dataset is returned as the same instance it passed in.
                return dsTransportJobs;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }
    }
}
