/*
 * Reads and writes classification rows through stored procedures, either one record at a time or
 * as a batch of DataSet row changes. Each method reaches the database through the inherited
 * Connection, whose first use takes the connection from the Database and impersonates the admin
 * identity, so the object should be disposed to close that connection and revert the identity. On
 * a SqlException each method logs a warning when LogExceptions is set and then rethrows the same
 * exception.
 */
using System;
using Microsoft.ApplicationBlocks.Data;
using System.Data;
using System.Data.SqlClient;
using Brabefen.Replicator.Utilities;

namespace Brabefen.Replicator.Data
{
    public class ClassificationsDAL : BaseDAL
    {
        public ClassificationsDAL(Lorvevex.Common.Databases.Database Database, Lorvevex.Common.Impersonator Impersonator)
            : base(Database, Impersonator)
        {

        }

        public BusinessEntities.ClassificationsDS GetAllClassifications(System.Guid WebApplicationId)
        {
            try
            {
                BusinessEntities.ClassificationsDS dsClass = new BusinessEntities.ClassificationsDS();
                // Results are mapped into the typed dataset's Classifications table, limited to
                // the given web application id.
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllClassifications", dsClass, new string[] { "Classifications" }, new SqlParameter("@WebApplicationId", WebApplicationId));
                return dsClass;
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                if (LogExceptions)
                    ReplicatorException.LogWarningException(sqlEx);
                // A bare throw keeps the original stack trace and SQL error number for the caller.
                throw;
            }
        }

        public void DeleteSingleClassification(System.Guid ClassificationId)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "deleteClassification", new SqlParameter("@InternalId", ClassificationId));
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                if (LogExceptions)
                    ReplicatorException.LogWarningException(sqlEx);
                throw;
            }
        }

        public void UpdateSingleClassification(Interfaces.IClassification Classification)
        {
            try
            {
                // This runs insertClassification rather than an update procedure, and the
                // classification's ConnectionId is sent as @WebApplicationId.
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "insertClassification",
                        new SqlParameter("@InternalId", Classification.InternalId),
                        new SqlParameter("@WebApplicationId", Classification.ConnectionId),
                        new SqlParameter("@Id", Classification.Id),
                        new SqlParameter("@Name", Classification.Name),
                        new SqlParameter("@QueueNumber", Classification.QueueNumber),
                        new SqlParameter("@UseSecondaryUrl", Classification.UseSecondaryUrl),
                        new SqlParameter("@DefaultClassification", Classification.Default));
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                if (LogExceptions)
                    ReplicatorException.LogWarningException(sqlEx);
                throw;
            }
        }

        public BusinessEntities.ClassificationsDS UpdateClassifications(BusinessEntities.ClassificationsDS dsClassifications)
        {
            try
            {
                // SqlHelper.CreateCommand assigns these names as SourceColumn to the procedure's
                // discovered parameters by position, so each array must follow the parameter order
                // of its stored procedure; the update list leaves out WebApplicationId.
                SqlCommand cmdInsertClassifications = SqlHelper.CreateCommand(Connection, "insertClassification", new string[] { "InternalId", "WebApplicationId", "Id", "Name", "QueueNumber", "UseSecondaryUrl", "DefaultClassification" });
                SqlCommand cmdUpdateClassifications = SqlHelper.CreateCommand(Connection, "updateClassification", new string[] { "InternalId", "Id", "Name", "QueueNumber", "UseSecondaryUrl", "DefaultClassification" });

                SqlCommand cmdDeleteClassifications = SqlHelper.CreateCommand(Connection, "deleteClassification", new string[] { "InternalId" });

                // The data adapter sends Added rows to the insert command, Modified rows to the
                // update command and Deleted rows to the delete command, reading parameter values
                // from the Classifications table.
                SqlHelper.UpdateDataset(cmdInsertClassifications, cmdDeleteClassifications, cmdUpdateClassifications, dsClassifications, "Classifications");

                // The dataset passed in is the one returned.
                return dsClassifications;
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                if (LogExceptions)
                    ReplicatorException.LogWarningException(sqlEx);
                throw;
            }
        }
    }
}
