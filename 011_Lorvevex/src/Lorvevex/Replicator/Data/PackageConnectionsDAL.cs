/*
 * Manages the connection records that tie a replication package to servers within a web
 * application, using stored procedures on the connection from BaseDAL. Callers read a package's
 * connections into a typed PackageConnectionsDS, change its rows, and pass it to
 * UpdatePackageConnections. That method sends inserts, updates and deletes, and copies the first
 * record returned by each insert back into the inserted row. MarkConfirmationNeeded and
 * MarkConfirmationCompleted change confirmation state for one package, virtual server and server
 * without a dataset. Every SqlException is logged as a warning when the settings allow it and then
 * rethrown; the first read also turns constraint failures into DetailedConstraintException.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Replicator.BusinessEntities;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.Data
{
    internal class PackageConnectionsDAL : BaseDAL
    {

        public PackageConnectionsDAL(Lorvevex.Replicator.Replicator Replicator, Lorvevex.Common.Databases.Database Database) : base(Replicator, Database) { }


        public PackageConnectionsDS GetAllPackageConnections(Guid WebApplicationId, Guid PackageId)
        {
            // Declared before the try so the constraint handler below can hand the partly filled
            // table to the detailed exception.
            var ds = new PackageConnectionsDS();

            try
            {
                // Fills only the PackageConnections table. If a returned row breaks a constraint
                // of that typed table, ADO.NET raises ConstraintException rather than
                // SqlException.
                SqlHelper.FillDataset(this.Connection, System.Data.CommandType.StoredProcedure, "getPackageConnections", ds, new string[] { ds.PackageConnections.TableName },
                    new SqlParameter("@WebApplicationId", WebApplicationId), new SqlParameter("@PackageId", PackageId));

                return ds;
            }
            catch (ConstraintException ex)
            {
                // The wrapper keeps the original message, the table being filled, and the original
                // exception as its inner exception.
                var detexception = new DetailedConstraintException(ex.Message, ds.PackageConnections, ex);
                // The original ConstraintException, not the wrapper, is what gets logged.
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                // Throwing the wrapper starts a new stack trace; the original trace stays
                // reachable through the inner exception.
                throw detexception;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }

        public PackageConnectionsDS GetAllPackageConnections(Guid WebApplicationId, Guid PackageId, DateTime Modified)
        {
            try
            {
                var ds = new PackageConnectionsDS();

                SqlHelper.FillDataset(this.Connection, System.Data.CommandType.StoredProcedure, "getPackageConnections", ds, new string[] { ds.PackageConnections.TableName },
                    new SqlParameter("@WebApplicationId", WebApplicationId), new SqlParameter("@PackageId", PackageId),
                    new SqlParameter("@Modified", Modified));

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
        /// Calls markPackageConnectionConfirmationNeeded for one package, virtual server and
        /// server, passing MaxFrequency through unchanged; nothing is read back.
        /// </summary>
        public void MarkConfirmationNeeded(Guid ReplicationPackageID, Guid VirtualServerId, int ServerId, int MaxFrequency)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(this.Connection, System.Data.CommandType.StoredProcedure, "markPackageConnectionConfirmationNeeded", new SqlParameter("@PackageID", ReplicationPackageID),
                    new SqlParameter("@VirtualServerId", VirtualServerId), new SqlParameter("@ServerId", ServerId), new SqlParameter("@MaxFrequency", MaxFrequency));
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }

        /// <summary>
        /// Counterpart of MarkConfirmationNeeded, keyed by the same three values but sending no
        /// frequency.
        /// </summary>
        public void MarkConfirmationCompleted(Guid ReplicationPackageID, Guid VirtualServerId, int ServerId)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(this.Connection, System.Data.CommandType.StoredProcedure, "markPackageConnectionConfirmationCompleted", new SqlParameter("@PackageID", ReplicationPackageID),
                    new SqlParameter("@VirtualServerId", VirtualServerId), new SqlParameter("@ServerId", ServerId));
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }

        public PackageConnectionsDS UpdatePackageConnections(PackageConnectionsDS dsPackageConnections)
        {

            try
            {
                // Nineteen columns are bound by position to insertPackageConnection's parameters.
                // RemoteDate, AlertDate and Force are not sent on insert.
                SqlCommand subinsertcmd = SqlHelper.CreateCommand(this.Connection, "insertPackageConnection", new string[] {
                    dsPackageConnections.PackageConnections.WebApplicationIdColumn.ColumnName, dsPackageConnections.PackageConnections.PackageIdColumn.ColumnName, dsPackageConnections.PackageConnections.ServerIdColumn.ColumnName,
                    dsPackageConnections.PackageConnections.RemoteStateColumn.ColumnName, dsPackageConnections.PackageConnections.RemoteStatusColumn.ColumnName, dsPackageConnections.PackageConnections.RemotePackageDataColumn.ColumnName,
                    dsPackageConnections.PackageConnections.AlertStateColumn.ColumnName, dsPackageConnections.PackageConnections.AlertStatusColumn.ColumnName, dsPackageConnections.PackageConnections.AlertPackageDataColumn.ColumnName,
                    dsPackageConnections.PackageConnections.ConnectionStatusColumn.ColumnName, dsPackageConnections.PackageConnections.ConnectionStatusMessageColumn.ColumnName, dsPackageConnections.PackageConnections.ConnectionUpdateAttemptsColumn.ColumnName,
                    dsPackageConnections.PackageConnections.LastConnectionUpdateAttemptColumn.ColumnName, dsPackageConnections.PackageConnections.LastConnectionConfirmationAttemptColumn.ColumnName, dsPackageConnections.PackageConnections.DataTransferredSizeColumn.ColumnName,
                    dsPackageConnections.PackageConnections.RedirectedColumn.ColumnName, dsPackageConnections.PackageConnections.RedirectedUrlColumn.ColumnName,
                    dsPackageConnections.PackageConnections.RedirectedSiteIdColumn.ColumnName, dsPackageConnections.PackageConnections.RedirectedWebIdColumn.ColumnName });
                // After each insert, the adapter copies the first record the procedure returns
                // into the inserted DataRow, so values produced on the server appear in the
                // returned dataset.
                subinsertcmd.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;

                // Twenty-two columns are bound by position: the insert's nineteen, plus RemoteDate
                // after RemotePackageData, AlertDate after AlertPackageData, and Force at the end.
                // Adding or moving a column here needs the same change in
                // updatePackageConnection's parameter list.
                SqlCommand subupdatecmd = SqlHelper.CreateCommand(this.Connection, "updatePackageConnection", new string[] {
                    dsPackageConnections.PackageConnections.WebApplicationIdColumn.ColumnName, dsPackageConnections.PackageConnections.PackageIdColumn.ColumnName, dsPackageConnections.PackageConnections.ServerIdColumn.ColumnName,
                    dsPackageConnections.PackageConnections.RemoteStateColumn.ColumnName, dsPackageConnections.PackageConnections.RemoteStatusColumn.ColumnName, dsPackageConnections.PackageConnections.RemotePackageDataColumn.ColumnName, dsPackageConnections.PackageConnections.RemoteDateColumn.ColumnName,
                    dsPackageConnections.PackageConnections.AlertStateColumn.ColumnName, dsPackageConnections.PackageConnections.AlertStatusColumn.ColumnName, dsPackageConnections.PackageConnections.AlertPackageDataColumn.ColumnName, dsPackageConnections.PackageConnections.AlertDateColumn.ColumnName,
                    dsPackageConnections.PackageConnections.ConnectionStatusColumn.ColumnName, dsPackageConnections.PackageConnections.ConnectionStatusMessageColumn.ColumnName, dsPackageConnections.PackageConnections.ConnectionUpdateAttemptsColumn.ColumnName,
                    dsPackageConnections.PackageConnections.LastConnectionUpdateAttemptColumn.ColumnName, dsPackageConnections.PackageConnections.LastConnectionConfirmationAttemptColumn.ColumnName, dsPackageConnections.PackageConnections.DataTransferredSizeColumn.ColumnName,
                    dsPackageConnections.PackageConnections.RedirectedColumn.ColumnName, dsPackageConnections.PackageConnections.RedirectedUrlColumn.ColumnName, dsPackageConnections.PackageConnections.RedirectedSiteIdColumn.ColumnName, dsPackageConnections.PackageConnections.RedirectedWebIdColumn.ColumnName,
                    dsPackageConnections.PackageConnections.ForceColumn.ColumnName });

                // Deleted rows are identified by the composite key of web application, package and
                // server.
                SqlCommand subdeletecmd = SqlHelper.CreateCommand(this.Connection, "deletePackageConnection", new string[] {
                    dsPackageConnections.PackageConnections.WebApplicationIdColumn.ColumnName, dsPackageConnections.PackageConnections.PackageIdColumn.ColumnName, dsPackageConnections.PackageConnections.ServerIdColumn.ColumnName});

                //Perform the update on the Connections DataTable
                SqlHelper.UpdateDataset(subinsertcmd, subdeletecmd, subupdatecmd, dsPackageConnections, dsPackageConnections.PackageConnections.TableName);

                // This is the caller's own instance, now holding any values the insert command
                // copied back.
                return dsPackageConnections;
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
