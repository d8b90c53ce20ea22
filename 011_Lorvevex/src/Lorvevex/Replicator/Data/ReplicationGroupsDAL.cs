/*
 * Reads and saves replication groups and their server membership through stored procedures, using
 * the connection held by the base class. Each read method fills a named table of a new typed
 * dataset from one procedure. Each save method builds insert, update and delete commands and hands
 * the caller's changed dataset to SqlHelper.UpdateDataset, which runs the matching command for
 * each changed row. Every method catches only SqlException, logs it as a warning when the database
 * settings allow, and rethrows it.
 */
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Replicator.BusinessEntities;
using System;
using System.Data;
using System.Data.SqlClient;

namespace Lorvevex.Replicator.Data
{
    internal class ReplicationGroupsDAL : BaseDAL
    {
        public ReplicationGroupsDAL(Replicator Replicator, Utilities.Databases.ReplicatorDatabase Database)
            : base(Replicator, Database) { }

        public ReplicationGroupsDS GetAllReplicationGroups(Guid VirtualServerId)
        {
            try
            {
                ReplicationGroupsDS dsReplicationGroup = new ReplicationGroupsDS();
                // The procedure's first result set goes into the "ReplicationGroups" table, which
                // is the table UpdateReplicationGroups writes from, so a dataset read here can be
                // edited and passed back.
                SqlHelper.FillDataset(this.Connection,
                                      CommandType.StoredProcedure,
                                      "getAllReplicationGroups",
                                      dsReplicationGroup,
                                      new string[] { "ReplicationGroups" },
                                      new SqlParameter[] { new SqlParameter("@VirtualServerId", VirtualServerId) });
                return dsReplicationGroup;
            }
            catch (SqlException ex)
            {
                // The setting is read on each failure. The bare throw keeps the original exception
                // and its stack for the caller, whether or not it was logged.
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public ReplicationGroupsDS GetAllReplicationGroupsForAServer(Guid VirtualServerId, int ServerId)
        {
            try
            {
                ReplicationGroupsDS dsReplicationGroup = new ReplicationGroupsDS();
                SqlHelper.FillDataset(this.Connection,
                                      CommandType.StoredProcedure,
                                      "getAllReplicationGroupsForAServer",
                                      dsReplicationGroup,
                                      new string[] { "ReplicationGroups" },
                                      new SqlParameter[] { new SqlParameter("@VirtualServerId", VirtualServerId), new SqlParameter("@ServerId", ServerId) });
                return dsReplicationGroup;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public ReplicationGroupsDS UpdateReplicationGroups(ReplicationGroupsDS dsReplicationGroup)
        {
            try
            {
                // Each name ties a procedure parameter to the same-named column of the row being
                // saved. Insert and update share one list, so a column added to one belongs in the
                // other too.
                SqlCommand insertCommand = SqlHelper.CreateCommand(this.Connection, "insertReplicationGroup", new string[] { "VirtualServerId", "ReplicationGroupId", "Name", "AllowCustomBinding", "AutoAddToNewConnections", "AutoEnableTwoWay", "DefaultGroup", "Mode", "TemplateServerId" });

                SqlCommand updateCommand = SqlHelper.CreateCommand(this.Connection, "updateReplicationGroup", new string[] { "VirtualServerId", "ReplicationGroupId", "Name", "AllowCustomBinding", "AutoAddToNewConnections", "AutoEnableTwoWay", "DefaultGroup", "Mode", "TemplateServerId" });

                // Rows are deleted by the pair VirtualServerId and ReplicationGroupId; no other
                // column of a deleted row is sent.
                SqlCommand deleteCommand = SqlHelper.CreateCommand(this.Connection, "deleteReplicationGroup", new string[] { "VirtualServerId", "ReplicationGroupId" });

                // Only added, modified or deleted rows of the "ReplicationGroups" table are sent.
                // The same instance is returned so the caller keeps working with it.
                SqlHelper.UpdateDataset(insertCommand, deleteCommand, updateCommand, dsReplicationGroup, "ReplicationGroups");

                return dsReplicationGroup;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public ReplicationGroupMembershipDS GetReplicationGroupMembership(Guid VirtualServerId, Guid ReplicationGroupId)
        {
            try
            {
                // Membership rows are read into their own typed dataset, selected by both the
                // virtual server and the group.
                ReplicationGroupMembershipDS dsReplicationGroupMembers = new ReplicationGroupMembershipDS();
                SqlHelper.FillDataset(this.Connection,
                                      CommandType.StoredProcedure,
                                      "getReplicationGroupMembership",
                                      dsReplicationGroupMembers,
                                      new string[] { "ReplicationGroupMembership" },
                                      new SqlParameter[] { new SqlParameter("@VirtualServerId", VirtualServerId), new SqlParameter("@ReplicationGroupId", ReplicationGroupId) });
                return dsReplicationGroupMembers;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public ReplicationGroupMembershipDS UpdateReplicationGroupMembership(ReplicationGroupMembershipDS dsReplicationGroupMembers)
        {
            try
            {
                // Insert and delete both identify a member by VirtualServerId, ReplicationGroupId
                // and ServerId.
                SqlCommand insertCommand = SqlHelper.CreateCommand(this.Connection, "insertReplicationGroupMember", new string[] { "VirtualServerId", "ReplicationGroupId", "ServerId" });

                // No update command is passed below, so a row edited in place has nothing to run.
                // To change a membership, delete the old row and add a new one.
                SqlCommand deleteCommand = SqlHelper.CreateCommand(this.Connection, "deleteReplicationGroupMember", new string[] { "VirtualServerId", "ReplicationGroupId", "ServerId" });

                //No update procedure option is supported by this table yet
                SqlHelper.UpdateDataset(insertCommand, deleteCommand, null, dsReplicationGroupMembers, "ReplicationGroupMembership");

                return dsReplicationGroupMembers;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }
    }
}
