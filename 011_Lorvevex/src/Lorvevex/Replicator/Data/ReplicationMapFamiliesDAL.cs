/*
 * Reads and saves replication map families, along with a few of their single fields, through
 * stored procedures on the base class's connection. Lookups fill the "ReplicationMapFamilies"
 * table of a new typed dataset by local family id and type, by virtual server and type, or by
 * virtual server and replication group. UpdateReplicationMapFamilies writes a changed dataset back
 * with insert, update and delete commands. Smaller calls check a name, set the manual replication
 * pending flags, count customized maps and stamp single date columns without loading the row. Each
 * method logs a SqlException when the settings allow and rethrows it.
 */
using Microsoft.ApplicationBlocks.Data;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.BusinessEntities;
using System;
using System.Data;
using System.Data.SqlClient;

namespace Lorvevex.Replicator.Data
{
    internal class ReplicationMapFamiliesDAL : BaseDAL
    {
        public ReplicationMapFamiliesDAL(Replicator Replicator, Utilities.Databases.ReplicatorDatabase Database)
            : base(Replicator, Database) { }

        /// <summary>
        /// Looks up one family by its local id and family type. If nothing matches, the dataset
        /// comes back with an empty table, since filling zero rows is not an error.
        /// </summary>
        public ReplicationMapFamiliesDS GetSingleReplicationMapFamily(Guid LocalFamilyId, MapFamilyType Type)
        {
            try
            {
                ReplicationMapFamiliesDS dsReplicationMapFamilies = new ReplicationMapFamiliesDS();

                SqlHelper.FillDataset(this.Connection, 
                                      CommandType.StoredProcedure, 
                                      "getSingleReplicationMapFamily", 
                                      dsReplicationMapFamilies, 
                                      new string[] { "ReplicationMapFamilies" }, 
                                      new SqlParameter[] { new SqlParameter("@LocalFamilyId", LocalFamilyId), 
                                                           new SqlParameter("@Type", Type) });

                return dsReplicationMapFamilies;
            }
            catch (SqlException ex)
            {
                // A SqlException is logged as a warning only when LogExceptions is set, then
                // rethrown with its original stack; exceptions of any other type are not caught
                // here.
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Both overloads fill the same table, so either result can be saved with
        /// UpdateReplicationMapFamilies. This one selects by MapFamilyType; the other selects by
        /// replication group id.
        /// </summary>
        public ReplicationMapFamiliesDS GetAllReplicationMapFamilies(Guid VirtualServerId, MapFamilyType Type)
        {
            try
            {
                ReplicationMapFamiliesDS dsReplicationMapFamilies = new ReplicationMapFamiliesDS();
                SqlHelper.FillDataset(this.Connection,
                                      CommandType.StoredProcedure,
                                      "getAllReplicationMapFamilies",
                                      dsReplicationMapFamilies,
                                      new string[] { "ReplicationMapFamilies" }, new SqlParameter[] { new SqlParameter("@VirtualServerId", VirtualServerId), new SqlParameter("@Type", Type) });

                return dsReplicationMapFamilies;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public ReplicationMapFamiliesDS GetAllReplicationMapFamilies(Guid VirtualServerId, Guid GroupId)
        {
            try
            {
                ReplicationMapFamiliesDS dsReplicationMapFamilies = new ReplicationMapFamiliesDS();
                // The group goes to the procedure as @GroupId, while the membership calls for
                // groups name it @ReplicationGroupId.
                SqlHelper.FillDataset(this.Connection,
                                      CommandType.StoredProcedure,
                                      "getAllReplicationMapFamiliesForAReplicationGroup",
                                      dsReplicationMapFamilies,
                                      new string[] { "ReplicationMapFamilies" }, new SqlParameter[] { new SqlParameter("@VirtualServerId", VirtualServerId), new SqlParameter("@GroupId", GroupId) });

                return dsReplicationMapFamilies;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public string TestReplicationMapFamilyName(Guid VirtualServerID, Guid SiteID, Guid WebID)
        {
            try
            {
                string replicationName = string.Empty;
                // An output string parameter must declare a size, and the value read back is
                // limited to these 128 characters.
                SqlParameter replicationNameOutput = new SqlParameter("@ExistingName", SqlDbType.NVarChar, 128);
                replicationNameOutput.Direction = ParameterDirection.Output;

                SqlHelper.ExecuteNonQuery(this.Connection,
                                          CommandType.StoredProcedure,
                                          "testReplicationMapFamilyName",
                                          new SqlParameter[] { new SqlParameter("@VirtualServerID", VirtualServerID), new SqlParameter("@SiteID", SiteID), new SqlParameter("@WebID", WebID), replicationNameOutput });

                // SQL NULL comes back as DBNull rather than null. This test keeps the cast from
                // failing and leaves the empty string as the result.
                if (!(replicationNameOutput.Value is DBNull))
                    replicationName = (string)replicationNameOutput.Value;
                return replicationName;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// The pending status and the two update switches go straight to the procedure as bit
        /// values; which timestamps change is decided there, not here.
        /// </summary>
        public void UpdateMapFamilyManualReplicationPendingStatus(Guid VirtualServerId, Guid MapFamilyId, bool ManualReplicationPendingStatus, bool UpdateProcessTime, bool UpdateManualReplicationPendingDateSet)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(this.Connection,
                                          CommandType.StoredProcedure,
                                          "updateMapFamilyManualReplicationPendingStatus",
                                          new SqlParameter[] { new SqlParameter("@VirtualServerId", VirtualServerId),
                                                               new SqlParameter("@MapFamilyId", MapFamilyId),
                                                               new SqlParameter("@ManualReplicationPendingStatus", ManualReplicationPendingStatus),
                                                               new SqlParameter("@UpdateProcessTime", UpdateProcessTime),
                                                               new SqlParameter("@UpdateManualReplicationPendingDateSet", UpdateManualReplicationPendingDateSet)});
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row, and the cast needs an int
        /// there. An empty result or another numeric type throws an exception that is not a
        /// SqlException, so it passes through unlogged.
        /// </summary>
        public int GetCustomizedMapCount(Guid VirtualServerId, Guid MapFamilyId)
        {
            int customizedMapCount = 0;
            try
            {
                customizedMapCount = (int)SqlHelper.ExecuteScalar(this.Connection,
                                                                  CommandType.StoredProcedure,
                                                                  "getCustomizedMapCount",
                                                                  new SqlParameter[] { new SqlParameter("@VirtualServerId", VirtualServerId), new SqlParameter("@MapFamilyId", MapFamilyId) }
                                                                  );

                return customizedMapCount;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        public ReplicationMapFamiliesDS UpdateReplicationMapFamilies(ReplicationMapFamiliesDS dsReplicationMapFamilies)
        {
            try
            {
                // Insert sends every column, including VirtualServerId, CreationVirtualServerId,
                // Type, ReplicationMapFamilyId and ManualReplicationPending. Each name binds a
                // procedure parameter to the row's same-named column.
                SqlCommand insertCommand = SqlHelper.CreateCommand(this.Connection, "insertReplicationMapFamily", new string[] { "LocalFamilyId","VirtualServerId","CreationVirtualServerId","Type","ReplicationMapFamilyId","SiteId","WebId","AnchorRepositoryId","Name","ReplicationGroupId","ReplicationGroupName","Enabled","ParentEnabled","IsPaused","Hidden","MasterFamily","RunRulesOnCreationWAOnly","ScheduleType","ReplicationSchedule","ManualReplicationPending","ViewPermissions","EditPermissions","Author","Editor","Created","Modified","ClassificationId","PackageFileFormat","MaxEventCount","LastEventRowAdded"});
                
                // The update list leaves out VirtualServerId, CreationVirtualServerId, Type,
                // ReplicationMapFamilyId and ManualReplicationPending, so this path does not save
                // edits to those columns on an existing row. The pending flag has its own call,
                // UpdateMapFamilyManualReplicationPendingStatus.
                SqlCommand updateCommand = SqlHelper.CreateCommand(this.Connection, "updateReplicationMapFamily", new string[] { "LocalFamilyId","Name","ReplicationGroupId","ReplicationGroupName","Enabled","ParentEnabled","IsPaused","Hidden","MasterFamily","RunRulesOnCreationWAOnly","ScheduleType","ReplicationSchedule","ViewPermissions","EditPermissions","Author","Editor","Created","Modified","ClassificationId","SiteId","WebId","AnchorRepositoryId","PackageFileFormat","MaxEventCount","LastEventRowAdded"});

                // Deletion is keyed on LocalFamilyId alone; no virtual server id is sent.
                SqlCommand deleteCommand = SqlHelper.CreateCommand(this.Connection, "deleteReplicationMapFamily", new string[] { "LocalFamilyId" });

                // Each row in the table is inserted, updated or deleted according to its row
                // state; unchanged rows send nothing.
                SqlHelper.UpdateDataset(insertCommand, deleteCommand, updateCommand, dsReplicationMapFamilies, "ReplicationMapFamilies");
                
                return dsReplicationMapFamilies;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Writes only the Modified time of one family, found by its local id, without loading the
        /// row. A dataset already holding that row keeps its old value until it is read again.
        /// </summary>
        public void UpdateReplicationMapFamilyModifiedTime(Guid LocalFamilyId, DateTime Modified)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(this.Connection,
                                          CommandType.StoredProcedure,
                                          "updateReplicationMapFamilyModifiedTime",
                                          new SqlParameter[] { new SqlParameter("@LocalFamilyId", LocalFamilyId),
                                                               new SqlParameter("@Modified", Modified)
                });
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Follows the same pattern as UpdateReplicationMapFamilyModifiedTime, for
        /// LastEventRowAdded. The full update also sends LastEventRowAdded, so saving an older
        /// dataset row afterwards would write its older value back.
        /// </summary>
        public void UpdateReplicationMapFamilyLastEventRowAdded(Guid LocalFamilyId, DateTime LastEventRowAdded)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(this.Connection,
                                          CommandType.StoredProcedure,
                                          "updateReplicationMapFamilyLastEventRowAdded",
                                          new SqlParameter[] { new SqlParameter("@LocalFamilyId", LocalFamilyId),
                                                               new SqlParameter("@LastEventRowAdded", LastEventRowAdded)
                });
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
