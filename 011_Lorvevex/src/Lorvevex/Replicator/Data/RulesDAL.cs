/*
 * Reads and writes replication rules through stored procedures on the Connection inherited from
 * BaseDAL. The two read methods fill the Rules table of a typed RulesDS.
 * GetRuleConditionsAndActions pulls the two binary state columns for one rule. UpdateRules pushes
 * the dataset's added, modified and deleted rows back through insert, update and delete
 * procedures. Every method handles only SqlException: it logs a warning when exception logging is
 * enabled in the database settings, then rethrows it.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Replicator.BusinessEntities;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Lorvevex.Common;
using Lorvevex.Common.Databases;
using System.Data.Common;
using Brabefen.Replicator;
using Lorvevex.Replicator;

namespace Lorvevex.Replicator.Data
{
    internal class RulesDAL : BaseDAL
    {
        /// <summary>
        /// These column names are used both by the read in GetRuleConditionsAndActions and by the
        /// insert and update column lists, so the two paths stay in step.
        /// </summary>
        private const string CONDITION_STATE = "ConditionState";
        private const string ACTION_STATE = "ActionState";

        public RulesDAL(Replicator Replicator, Database Database) : base(Replicator, Database) { }

        /// <summary>
        /// The procedure's result set fills the Rules table of a new RulesDS; a query matching
        /// nothing returns an empty dataset, not null.
        /// </summary>
        public RulesDS GetAllRulesForAReplicationMap(Guid VirtualServerId, Guid LocalFamilyId, Guid OwnerID, Rule.ProcessLocation ProcessLocation)
        {

            RulesDS dsRules = new RulesDS();

            try
            {
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getRules", dsRules, new string[] { "Rules" }, 
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@LocalFamilyId", LocalFamilyId),
                    new SqlParameter("@OwnerId", OwnerID),
                    new SqlParameter("@ProcessLocation", ProcessLocation));

                return dsRules;
            }
            catch (SqlException e)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(e);
                }

                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Same pattern as the per-map query, but narrowed only by virtual server and owner.
        /// </summary>
        public RulesDS GetAllRules(Guid VirtualServerId, Guid OwnerID)
        {

            RulesDS dsRules = new RulesDS();

            try
            {
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllRules", dsRules, new string[] { "Rules" },
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@OwnerId", OwnerID));

                return dsRules;
            }
            catch (SqlException e)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(e);
                }

                throw;
            }
        }

        public void GetRuleConditionsAndActions(Guid VirtualServerId, Guid RuleId, out byte[] Conditions, out byte[] Actions)
        {
            // Both outputs start as null, so an empty result leaves the caller with two nulls
            // rather than an exception.
            Conditions = null;
            Actions = null;
            try
            {
                DataSet ds = new DataSet();

                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getRuleConditionsAndActions", ds, new string[] { "Rules" },
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@RuleId", RuleId));

                // Only the first row is read; a database NULL in either column would fail the
                // byte[] cast with an InvalidCastException, which the SqlException handler does
                // not catch.
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    Conditions = (byte[])ds.Tables[0].Rows[0][CONDITION_STATE];
                    Actions = (byte[])ds.Tables[0].Rows[0][ACTION_STATE];
                }
            }
            catch (SqlException e)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(e);
                }

                throw;
            }
        }

        /// <summary>
        /// Each command binds the listed Rules columns by position to its procedure's parameters,
        /// and the delete needs only the two key columns. UpdateDataset sends each changed row to
        /// the matching command, its boolean result comes back as ErrorsFound, and the same dataset
        /// instance is returned.
        /// </summary>
        public RulesDS UpdateRules(RulesDS dsRules, out bool ErrorsFound)
        {
            try
            {
                SqlCommand InsertCommand = SqlHelper.CreateCommand
                    (Connection
                    , "insertRule"
                    , new string[] { "VirtualServerId", "RuleID", "LocalFamilyId", "OwnerID", "ServerFilter", "SelectedServers", "Name", "Description", "ItemType", "ProcessLocation", "Enabled", CONDITION_STATE, ACTION_STATE, "CheckPreviousVersion", "Action", "Scope", "Mode", "RuleOrder" });

                SqlCommand UpdateCommand = SqlHelper.CreateCommand
                    (Connection
                    , "updateRule"
                    , new string[] { "VirtualServerId", "RuleID", "ServerFilter", "SelectedServers", "Name", "Description", "ItemType", "ProcessLocation", "Enabled", CONDITION_STATE, ACTION_STATE, "CheckPreviousVersion", "Action", "Scope", "Mode", "RuleOrder" });

                SqlCommand DeleteCommand = SqlHelper.CreateCommand
                    (Connection
                    , "deleteRule"
                    , new string[] { "VirtualServerId", "RuleID" });

                
                ErrorsFound = SqlHelper.UpdateDataset(InsertCommand, DeleteCommand, UpdateCommand, dsRules, "Rules");                

                return dsRules;
            }
            catch (SqlException e)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(e);
                }

                throw;
            }
        }
    }
}
