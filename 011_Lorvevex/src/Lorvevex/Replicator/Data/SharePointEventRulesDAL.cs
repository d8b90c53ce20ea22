/*
 * Stores the rules attached to a SharePoint event as rows of a typed SharePointEventRulesDS, each
 * carrying a sequence number. GetSharePointEventRules loads one event's rules.
 * UpdateSharePointEventRules writes the dataset's pending row changes back through three stored
 * procedures. Failures from SQL Server are logged as warnings only when the database settings turn
 * logging on, and are always rethrown.
 */
using System;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Replicator.BusinessEntities;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.Data
{
    internal class SharePointEventRulesDAL : BaseDAL
    {

        public SharePointEventRulesDAL(Lorvevex.Replicator.Replicator Replicator, Lorvevex.Common.Databases.Database Database) : base(Replicator, Database) { }

        public SharePointEventRulesDS GetSharePointEventRules(Guid EventId)
        {
            try
            {
                var ds = new SharePointEventRulesDS();

                // The event id is sent as @EventID; an event with no rules gives an empty
                // SharePointEventRules table.
                SqlHelper.FillDataset(this.Connection, System.Data.CommandType.StoredProcedure, "getSharePointEventRules", ds, new string[] { ds.SharePointEventRules.TableName }, new SqlParameter("@EventID", EventId));

                return ds;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }

        public SharePointEventRulesDS UpdateSharePointEventRules(SharePointEventRulesDS dsSharePointEventRules)
        {
            try
            {
                // Seven columns are bound in the insert procedure's parameter order. EventId and
                // SequenceNumber come first, the same pair the delete command uses as its key.
                var subinsertcmd = SqlHelper.CreateCommand(this.Connection, "insertSharePointEventRule",
                    new string[] { dsSharePointEventRules.SharePointEventRules.EventIdColumn.ColumnName, dsSharePointEventRules.SharePointEventRules.SequenceNumberColumn.ColumnName, dsSharePointEventRules.SharePointEventRules.RuleIdColumn.ColumnName,
                        dsSharePointEventRules.SharePointEventRules.RuleNameColumn.ColumnName, dsSharePointEventRules.SharePointEventRules.RuleStatusMessageColumn.ColumnName, dsSharePointEventRules.SharePointEventRules.RuleActionProviderIdColumn.ColumnName,
                        dsSharePointEventRules.SharePointEventRules.RuleActionNameColumn.ColumnName });

                // Same seven columns in the same order as the insert, so both procedures must
                // declare their parameters alike.
                var subupdatecmd = SqlHelper.CreateCommand(this.Connection, "updateSharePointEventRule",
                    new string[] { dsSharePointEventRules.SharePointEventRules.EventIdColumn.ColumnName, dsSharePointEventRules.SharePointEventRules.SequenceNumberColumn.ColumnName, dsSharePointEventRules.SharePointEventRules.RuleIdColumn.ColumnName,
                        dsSharePointEventRules.SharePointEventRules.RuleNameColumn.ColumnName, dsSharePointEventRules.SharePointEventRules.RuleStatusMessageColumn.ColumnName, dsSharePointEventRules.SharePointEventRules.RuleActionProviderIdColumn.ColumnName,
                        dsSharePointEventRules.SharePointEventRules.RuleActionNameColumn.ColumnName });

                // Deleted rows are matched by the pair EventId and SequenceNumber only.
                var subdeletecmd = SqlHelper.CreateCommand(this.Connection, "deleteSharePointEventRule",
                    new string[] { dsSharePointEventRules.SharePointEventRules.EventIdColumn.ColumnName, dsSharePointEventRules.SharePointEventRules.SequenceNumberColumn.ColumnName });

                //Perform the update on the Event Rules DataTable

                SqlHelper.UpdateDataset(subinsertcmd, subdeletecmd, subupdatecmd, dsSharePointEventRules, dsSharePointEventRules.SharePointEventRules.TableName);

                return dsSharePointEventRules;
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
