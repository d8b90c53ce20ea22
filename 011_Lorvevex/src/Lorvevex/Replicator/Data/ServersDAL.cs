/*
 * Reads and writes replication server records and their bindings through stored procedures on the
 * inherited Connection. Reads fill typed ServersDS or ServerBindingsDS datasets. UpdateServers
 * writes a changed ServersDS back through insert, update and delete procedures, and the remaining
 * methods each run one procedure that changes a server's processing time, bindings or pause state.
 * Every method logs a SqlException as a warning only when exception logging is enabled in the
 * database settings and then rethrows it unchanged; GetAllServers also wraps constraint failures.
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
    internal class ServersDAL : BaseDAL
    {

        public ServersDAL(Replicator Replicator, Database Database) : base(Replicator, Database) { }

        /// <summary>
        /// Loads every server under one virtual server into the Servers table.
        /// </summary>
        public ServersDS GetAllServers(Guid VirtualServerID)
        {
            ServersDS dsServers = new ServersDS();

            try
            {
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllServers", dsServers, new string[] { "Servers" },
                new SqlParameter("@VirtualServerID", VirtualServerID));

                return dsServers;
            }
            catch (ConstraintException e)
            {
                // FillDataset raises ConstraintException when loaded rows break the typed table's
                // constraints, such as a duplicate key. The wrapper carries the Servers table,
                // holding whatever rows were loaded before the failure, together with the original
                // exception as its inner exception.
                DetailedConstraintException ce = new DetailedConstraintException(e.Message, dsServers.Servers, e);
                
                // The original exception is logged, but the wrapper is thrown; throw ce starts a
                // new stack trace here, and the original trace survives only inside the inner
                // exception.
                if (Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(e);
                }

                throw ce;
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
        /// The parameters are listed in a different order from the method signature; stored
        /// procedure parameters are matched by name, so the order has no effect.
        /// </summary>
        public ServersDS GetAllServersForAReplicationObject(Guid LocalFamilyId, Guid ReplicationObjectID)
        {
            try
            {
                ServersDS dsServers = new ServersDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllServersForReplicationObject", dsServers, new string[] { "Servers" }, new SqlParameter("@ReplicationObjectID", ReplicationObjectID), new SqlParameter("@LocalFamilyId", LocalFamilyId));
                return dsServers;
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
        /// Each command binds the listed dataset columns by position to its procedure's parameters,
        /// so each list must follow its procedure's parameter order. The insert list starts with
        /// VirtualServerID, ServerID, while the update list starts with ServerID, VirtualServerID.
        /// The delete needs only the two key columns.
        /// </summary>
        public ServersDS UpdateServers(ServersDS dsServers)
        {
            try
            {
                SqlCommand InsertCommand = SqlHelper.CreateCommand
                    (Connection
                    , "insertServer"
                    , new string[] { "VirtualServerID", "ServerID", "RemoteVirtualServerID", "Name", "Address", "Protocol", "Port", "MaxRetryCount", "MaxRetryCountBeforePause", "PauseDuration", "Domain", "Username", "Password", "EnableOutbound", "EnableInbound", "CaptureEvents", "ConflictProcessing", "EmailOriginalUser", "EmailUpdateUser", "EmailSiteAdmins", "EmailSpecificUsers", "EmailSpecificUsersEmailAddresses", "Status", "ReplicationMode", "Version", "TransportPriority", "Kerberos", "IgnoreRemoteServerValidation", "CompressionScheme", "RDCVersion", "RDCSizeThreshold", "Transport", "ReplicatorVersion", "Verbosity", "Priority", "ExpectedSpeed", "ActualSpeed", "SecondaryUrl", "SecondaryUsername", "SecondaryPassword", "PackagePassword", "PassPhrase", "EnablePauseConnection", "TypeName", "AssemblyName", "Configuration" });

                // After each insert, the values in the first row returned by insertServer are
                // copied back into the inserted DataRow. Columns the procedure fills in on the
                // database side therefore appear in dsServers without a reload.
                InsertCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;

                SqlCommand UpdateCommand = SqlHelper.CreateCommand
                    (Connection
                    , "updateServer"
                    , new string[] { "ServerID", "VirtualServerID", "RemoteVirtualServerID", "Name", "Address", "Protocol", "Port", "MaxRetryCount", "MaxRetryCountBeforePause", "PauseDuration", "Domain", "Username", "Password", "EnableOutbound", "EnableInbound", "CaptureEvents", "ConflictProcessing", "EmailOriginalUser", "EmailUpdateUser", "EmailSiteAdmins", "EmailSpecificUsers", "EmailSpecificUsersEmailAddresses", "Status", "ReplicationMode", "Version", "TransportPriority", "Kerberos", "IgnoreRemoteServerValidation", "CompressionScheme", "RDCVersion", "RDCSizeThreshold", "Transport", "ReplicatorVersion", "Verbosity", "Priority", "ExpectedSpeed", "ActualSpeed", "SecondaryUrl", "SecondaryUsername", "SecondaryPassword", "PackagePassword", "PassPhrase", "EnablePauseConnection", "TypeName", "AssemblyName", "Configuration" });

                SqlCommand DeleteCommand = SqlHelper.CreateCommand
                    (Connection
                    , "deleteServer"
                    , new string[] { "VirtualServerID", "ServerID" });


                // The result of UpdateDataset is not used, so unlike UpdateRules no error flag
                // reaches the caller; the same dsServers instance, now holding any insert results,
                // is returned.
                SqlHelper.UpdateDataset(InsertCommand, DeleteCommand, UpdateCommand, dsServers, "Servers");                

                return dsServers;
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
        /// Runs a single procedure with no result set; the server is identified by both the virtual
        /// server and the integer ServerID.
        /// </summary>
        public void UpdateServerProcessingTime(Guid VirtualServerId, int ServerID)
        {

            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "updateServerProcessingTime",
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                new SqlParameter("@ServerID", ServerID));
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
        /// Bindings are read per server into the ServerBindings table; a server with no bindings
        /// yields an empty table.
        /// </summary>
        public ServerBindingsDS GetAllServerBindings(Guid VirtualServerID, int ServerID)
        {
            try
            {
                ServerBindingsDS dsServerBindings = new ServerBindingsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getServerBindings", dsServerBindings, new string[] { "ServerBindings" }, new SqlParameter("@VirtualServerID", VirtualServerID), new SqlParameter("@ServerID", ServerID));
                return dsServerBindings;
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
        /// AddServerBinding and DeleteServerBinding take the same three keys, so a binding is
        /// addressed by the virtual server, the server and the bound server together.
        /// </summary>
        public void AddServerBinding(Guid VirtualServerID, int ServerID, int BoundServerID)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "insertServerBinding",
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@ServerID", ServerID),
                    new SqlParameter("@BoundServerID", BoundServerID));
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

        public void DeleteServerBinding(Guid VirtualServerID, int ServerID, int BoundServerID)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "deleteServerBinding",
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@ServerID", ServerID),
                    new SqlParameter("@BoundServerID", BoundServerID));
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
        /// PauseDuration is passed through as an int; its unit and how it is applied are left to
        /// the pauseServer procedure.
        /// </summary>
        public void PauseServer(int ServerID, Guid VirtualServerID, int PauseDuration)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "pauseServer",
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@ServerID", ServerID),
                    new SqlParameter("@PauseDuration", PauseDuration));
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
        /// Counterpart of PauseServer that sends only the two keys and no duration.
        /// </summary>
        public void UnpauseServer(int ServerID, Guid VirtualServerID)
        {

            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "unpauseServer",
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@ServerID", ServerID));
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
