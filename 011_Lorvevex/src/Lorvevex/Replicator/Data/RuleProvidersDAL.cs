/*
 * Loads and saves rule provider definitions held in a typed RuleProvidersDS through stored
 * procedures. Providers can be read for one virtual server or for one provider type.
 * UpdateRuleProviders pushes the dataset's added, changed and deleted rows back in one adapter
 * pass. A SqlException from any call is logged as a warning when the database settings enable it,
 * then rethrown with its stack intact.
 */
using System;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Rules;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.Data
{
    internal class RuleProvidersDAL : BaseDAL
    {

        public RuleProvidersDAL(Lorvevex.Replicator.Replicator Replicator, Lorvevex.Common.Databases.Database Database) : base(Replicator, Database) { }

        /// <summary>
        /// Only the RuleProviders table of a new dataset is filled, with the providers
        /// getAllRuleProviders returns for the given virtual server.
        /// </summary>
        public RuleProvidersDS GetAllRuleProviders(Guid VirtualServerId)
        {
            try
            {
                var ds = new RuleProvidersDS();

                SqlHelper.FillDataset(this.Connection, System.Data.CommandType.StoredProcedure, "getAllRuleProviders", ds, new string[] { ds.RuleProviders.TableName }, new SqlParameter("@VirtualServerId", VirtualServerId));

                return ds;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }

        public RuleProvidersDS GetRuleProviders(RuleProvider.RuleProviderType ProviderType)
        {
            try
            {
                var ds = new RuleProvidersDS();

                // The enum is cast to int so the parameter carries its numeric value. The filter
                // is the type alone; no virtual server is passed, unlike GetAllRuleProviders.
                SqlHelper.FillDataset(this.Connection, System.Data.CommandType.StoredProcedure, "getRuleProviders", ds, new string[] { ds.RuleProviders.TableName }, new SqlParameter("@ProviderType", (int)ProviderType));

                return ds;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }

        public RuleProvidersDS UpdateRuleProviders(RuleProvidersDS dsRuleProviders)
        {
            try
            {
                // Eleven columns are bound by position to insertRuleProvider. The list is
                // identical to the update command's, and each list must follow its own procedure's
                // parameter order.
                var subinsertcmd = SqlHelper.CreateCommand(this.Connection, "insertRuleProvider", new string[] {
                    dsRuleProviders.RuleProviders.VirtualServerIdColumn.ColumnName, dsRuleProviders.RuleProviders.ProviderIdColumn.ColumnName, dsRuleProviders.RuleProviders.ProviderTypeColumn.ColumnName,
                    dsRuleProviders.RuleProviders.UIOrderColumn.ColumnName, dsRuleProviders.RuleProviders.NameColumn.ColumnName, dsRuleProviders.RuleProviders.AssemblyNameColumn.ColumnName,
                    dsRuleProviders.RuleProviders.ClassNameColumn.ColumnName, dsRuleProviders.RuleProviders.ProcessLocationColumn.ColumnName,
                    dsRuleProviders.RuleProviders.ScopeColumn.ColumnName,
                    dsRuleProviders.RuleProviders.ModeColumn.ColumnName,
                    dsRuleProviders.RuleProviders.UserControlNameColumn.ColumnName });

                // Eleven columns bound by position to updateRuleProvider, which finds the row by
                // ProviderId. The order must match its parameters.
                var subupdatecmd = SqlHelper.CreateCommand(this.Connection, "updateRuleProvider", new string[] {
                    dsRuleProviders.RuleProviders.VirtualServerIdColumn.ColumnName, dsRuleProviders.RuleProviders.ProviderIdColumn.ColumnName, dsRuleProviders.RuleProviders.ProviderTypeColumn.ColumnName,
                    dsRuleProviders.RuleProviders.UIOrderColumn.ColumnName, dsRuleProviders.RuleProviders.NameColumn.ColumnName, dsRuleProviders.RuleProviders.AssemblyNameColumn.ColumnName,
                    dsRuleProviders.RuleProviders.ClassNameColumn.ColumnName, dsRuleProviders.RuleProviders.ProcessLocationColumn.ColumnName,
                    dsRuleProviders.RuleProviders.ScopeColumn.ColumnName, 
                    dsRuleProviders.RuleProviders.ModeColumn.ColumnName,
                    dsRuleProviders.RuleProviders.UserControlNameColumn.ColumnName });

                // Deletes bind only ProviderId, so each deleted row is matched by that one column.
                var subdeletecmd = SqlHelper.CreateCommand(this.Connection, "deleteRuleProvider", new string[] {
                    dsRuleProviders.RuleProviders.ProviderIdColumn.ColumnName });

                //Perform the update on the Rule Providers DataTable

                SqlHelper.UpdateDataset(subinsertcmd, subdeletecmd, subupdatecmd, dsRuleProviders, dsRuleProviders.RuleProviders.TableName);

                return dsRuleProviders;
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
