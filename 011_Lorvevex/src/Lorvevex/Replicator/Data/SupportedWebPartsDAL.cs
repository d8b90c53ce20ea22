/*
 * Keeps the catalogue of supported web part types in a typed SupportedWebPartsDS, whose rows the
 * delete procedure identifies by web part type and platform version. GetAllSupportedWebParts loads
 * the whole catalogue with no filter. UpdateSupportedWebParts writes back the rows the caller
 * added, changed or deleted. Each SqlException is logged as a warning when the database settings
 * ask for it, then rethrown.
 */
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Replicator.BusinessEntities;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.Data
{
    internal class SupportedWebPartsDAL : BaseDAL
    {

        public SupportedWebPartsDAL(Lorvevex.Replicator.Replicator Replicator, Lorvevex.Common.Databases.Database Database) : base(Replicator, Database) { }



        public SupportedWebPartsDS GetAllSupportedWebParts()
        {
            try
            {
                var ds = new SupportedWebPartsDS();

                // No parameters are sent, so every row PP_getAllSupportedWebParts returns lands in
                // the SupportedWebParts table.
                SqlHelper.FillDataset(this.Connection, System.Data.CommandType.StoredProcedure, "PP_getAllSupportedWebParts", ds, new string[] { ds.SupportedWebParts.TableName });

                return ds;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }

        public SupportedWebPartsDS UpdateSupportedWebParts(SupportedWebPartsDS dsSupportedWebParts)
        {
            try
            {
                // Eight columns are bound in order to PP_insertSupportedWebPart's parameters. The
                // update command below uses the same eight in the same order.
                var subinsertcmd = SqlHelper.CreateCommand(this.Connection, "PP_insertSupportedWebPart", new string[] {
                    dsSupportedWebParts.SupportedWebParts.WebPartTypeColumn.ColumnName, dsSupportedWebParts.SupportedWebParts.PlatformVersionColumn.ColumnName, dsSupportedWebParts.SupportedWebParts.WebPartTitleColumn.ColumnName,
                    dsSupportedWebParts.SupportedWebParts.AuthorColumn.ColumnName, dsSupportedWebParts.SupportedWebParts.AssemblyNameColumn.ColumnName, dsSupportedWebParts.SupportedWebParts.PersistWebPartPropertiesClassColumn.ColumnName,
                    dsSupportedWebParts.SupportedWebParts.ApplyWebPartPropertiesClassColumn.ColumnName, dsSupportedWebParts.SupportedWebParts.SupportedColumn.ColumnName });

                var subupdatecmd = SqlHelper.CreateCommand(this.Connection, "PP_updateSupportedWebPart", new string[] {
                    dsSupportedWebParts.SupportedWebParts.WebPartTypeColumn.ColumnName, dsSupportedWebParts.SupportedWebParts.PlatformVersionColumn.ColumnName, dsSupportedWebParts.SupportedWebParts.WebPartTitleColumn.ColumnName,
                    dsSupportedWebParts.SupportedWebParts.AuthorColumn.ColumnName, dsSupportedWebParts.SupportedWebParts.AssemblyNameColumn.ColumnName, dsSupportedWebParts.SupportedWebParts.PersistWebPartPropertiesClassColumn.ColumnName,
                    dsSupportedWebParts.SupportedWebParts.ApplyWebPartPropertiesClassColumn.ColumnName, dsSupportedWebParts.SupportedWebParts.SupportedColumn.ColumnName });

                // Deletion is keyed on WebPartType and PlatformVersion together, the first two
                // columns of both the insert and update lists.
                var subdeletecmd = SqlHelper.CreateCommand(this.Connection, "PP_deleteSupportedWebPart", new string[] {
                    dsSupportedWebParts.SupportedWebParts.WebPartTypeColumn.ColumnName, dsSupportedWebParts.SupportedWebParts.PlatformVersionColumn.ColumnName });

                //Perform the update on the Supported Web Parts DataTable

                SqlHelper.UpdateDataset(subinsertcmd, subdeletecmd, subupdatecmd, dsSupportedWebParts, dsSupportedWebParts.SupportedWebParts.TableName);

                return dsSupportedWebParts;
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
