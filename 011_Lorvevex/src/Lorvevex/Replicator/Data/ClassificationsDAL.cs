/*
 * Reads and writes classification records for a web application through stored procedures, either
 * one record at a time or as a whole typed ClassificationsDS whose pending row changes are sent
 * back in one call. Each method runs its procedure on the connection held by BaseDAL, and all
 * share the same error handling. A SqlException is logged as a warning only when the database
 * settings ask for it, then rethrown unchanged. Other exceptions pass through unlogged.
 * GetAllClassifications produces a dataset that a caller can edit and then hand to
 * UpdateClassifications.
 */
using System;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Replicator.BusinessEntities;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;

namespace Lorvevex.Replicator.Data
{
    internal class ClassificationsDAL : BaseDAL
    {

        /// <summary>
        /// Takes a ReplicatorDatabase rather than the Common Database type the other DALs take, and
        /// passes it straight to BaseDAL with the replicator.
        /// </summary>
        public ClassificationsDAL(Lorvevex.Replicator.Replicator Replicator, Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase Database) : base(Replicator, Database) { }


        /// <summary>
        /// Fills only the Classifications table of a fresh dataset with the rows
        /// getAllClassifications returns for one web application; when no rows match, the dataset
        /// still comes back, holding an empty table.
        /// </summary>
        public ClassificationsDS GetAllClassifications(Guid WebApplicationId)
        {
            try
            {
                var ds = new ClassificationsDS();

                SqlHelper.FillDataset(this.Connection, System.Data.CommandType.StoredProcedure, "getAllClassifications", ds, new string[] { ds.Classifications.TableName },
                    new SqlParameter("@WebApplicationId", WebApplicationId));

                return ds;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                // A bare throw keeps the original stack trace, so callers still see where the SQL
                // call failed.
                throw;
            }
        }

        public void DeleteSingleClassification(Guid ClassificationId)
        {
            try
            {
                // Removes one classification by its InternalId. The batch delete command in
                // UpdateClassifications uses this same procedure and likewise binds only that
                // column.
                SqlHelper.ExecuteNonQuery(this.Connection, System.Data.CommandType.StoredProcedure, "deleteClassification", new SqlParameter("@InternalId", ClassificationId));
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }

        public void UpdateSingleClassification(IClassification Classification)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(this.Connection, System.Data.CommandType.StoredProcedure, "insertClassification",
                    new SqlParameter("@InternalId", Classification.InternalId),
                    new SqlParameter("@WebApplicationId", Classification.ConnectionId),
                    new SqlParameter("@Id", Classification.Id),
                    new SqlParameter("@Name", Classification.Name),
                    new SqlParameter("@QueueNumber", Classification.QueueNumber),
                    new SqlParameter("@UseSecondaryUrl", Classification.UseSecondaryUrl),
                    new SqlParameter("@DefaultClassification", Classification.Default));
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }

        public ClassificationsDS UpdateClassifications(ClassificationsDS dsClassifications)
        {
            SqlCommand subinsertcmd;
            SqlCommand subupdatecmd;
            SqlCommand subdeletecmd;

            try
            {
                // SqlHelper.CreateCommand assigns these column names to the procedure's parameters
                // in order, so the seven names must stay in the order insertClassification
                // declares them.
                subinsertcmd = SqlHelper.CreateCommand(this.Connection, "insertClassification", new string[] {
                    dsClassifications.Classifications.InternalIdColumn.ColumnName, dsClassifications.Classifications.WebApplicationIdColumn.ColumnName, dsClassifications.Classifications.IdColumn.ColumnName,
                    dsClassifications.Classifications.NameColumn.ColumnName, dsClassifications.Classifications.QueueNumberColumn.ColumnName, dsClassifications.Classifications.UseSecondaryUrlColumn.ColumnName,
                    dsClassifications.Classifications.DefaultClassificationColumn.ColumnName });

                // Six columns are bound; WebApplicationId is left out, so a modified row's web
                // application value is not sent on update.
                subupdatecmd = SqlHelper.CreateCommand(this.Connection, "updateClassification", new string[] {
                    dsClassifications.Classifications.InternalIdColumn.ColumnName, dsClassifications.Classifications.IdColumn.ColumnName,
                    dsClassifications.Classifications.NameColumn.ColumnName, dsClassifications.Classifications.QueueNumberColumn.ColumnName, dsClassifications.Classifications.UseSecondaryUrlColumn.ColumnName,
                    dsClassifications.Classifications.DefaultClassificationColumn.ColumnName });

                subdeletecmd = SqlHelper.CreateCommand(this.Connection, "deleteClassification", new string[] {
                    dsClassifications.Classifications.InternalIdColumn.ColumnName });

                //Perform the update on the Classifications DataTable

                SqlHelper.UpdateDataset(subinsertcmd, subdeletecmd, subupdatecmd, dsClassifications, dsClassifications.Classifications.TableName);

                return dsClassifications;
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
