/*
 * Runs the stored procedures that release item locks and create replication packages for a virtual
 * server, optionally limited to one map family. Every call goes through the inherited Connection,
 * which impersonates the admin identity on first use; SqlExceptions are logged as warnings when
 * LogExceptions is set and then rethrown.
 */
using System;
using Microsoft.ApplicationBlocks.Data;
using System.Data;
using System.Data.SqlClient;
using Brabefen.Replicator.Utilities;
using Brabefen.Replicator.Entities.ReplicationMaps;

namespace Brabefen.Replicator.Data
{
    //Data Access class for any database action related to ReplicationPackages
    public class ReplicationPackagesDAL : BaseDAL
    {
        public ReplicationPackagesDAL(Lorvevex.Common.Databases.Database Database, Lorvevex.Common.Impersonator Impersonator)
            : base(Database, Impersonator)
        {

        }

        /// <summary>
        /// Returns without any database call when no Database is configured or it reports that the
        /// database does not exist, so releasing locks does nothing before the database is created
        /// and never touches Connection in that case.
        /// </summary>
        public void RemoveItemLock(System.Guid EventOwnerID)
        {
            // Test whether the database exists before trying to connect.
            if (Database == null || !Database.DatabaseExists)
                return;

            try
            {
                // The Database's setLockValidUntilOnly setting is passed straight through as
                // @OnlySetLockValidUntil.
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "removeItemLock",
                                          new SqlParameter("@EventOwnerID", EventOwnerID),
                                          new SqlParameter("@OnlySetLockValidUntil", Database.setLockValidUntilOnly));
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                if (LogExceptions)
                    ReplicatorException.LogWarningException(sqlEx);
                throw;
            }
        }

        /// <summary>
        /// Unlike RemoveItemLock there is no existence check here: with a null Database, Connection
        /// is evaluated first and throws a ReplicatorException, which the SqlException handler does
        /// not catch.
        /// </summary>
        public void RemoveItemLockForSiteId(System.Guid SiteId)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "removeItemLockForSiteId",
                                          new SqlParameter("@SiteId", SiteId),
                                          new SqlParameter("@OnlySetLockValidUntil", Database.setLockValidUntilOnly));
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                if (LogExceptions)
                    ReplicatorException.LogWarningException(sqlEx);
                throw;
            }
        }

        public void CreateReplicationPackagesForAServer(System.Guid VirtualServerId)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "createReplicationPackage",
                                          new SqlParameter("@VirtualServerId", VirtualServerId));
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                if (LogExceptions)
                    ReplicatorException.LogWarningException(sqlEx);
                throw;
            }
        }

        public void CreateReplicationPackagesForAServerAndMapFamily(System.Guid VirtualServerId, ReplicationMapFamily MapFamily)
        {
            try
            {
                // Family id, event limit and enabled flag are read from MapFamily, so a null
                // MapFamily throws before the procedure runs.
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "createReplicationPackageForMapFamily",
                                          new SqlParameter("@VirtualServerId", VirtualServerId),
                                          new SqlParameter("@FamilyId", MapFamily.id),
                                          new SqlParameter("@MaxEventCount", MapFamily.MaxEventCount),
                                          new SqlParameter("@Enabled", MapFamily.Enabled));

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
