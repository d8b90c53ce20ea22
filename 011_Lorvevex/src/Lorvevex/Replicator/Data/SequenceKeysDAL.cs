using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using Brabefen;
using Brabefen.Replicator;
using Brabefen.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator.Data
{
    /// <summary>
    /// DataLayer for the SequenceKeys. 
    /// </summary>
    internal class SequenceKeysDAL : BaseDAL
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SequenceKeysDAL"/> class.
        /// </summary>
        /// <param name="Database" type="Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase">
        ///     <para>
        ///         The Database to be used by this class
        ///     </para>
        /// </param>
        public SequenceKeysDAL(Replicator Replicator, ReplicatorDatabase Database)
            :base(Replicator, Database)
        {}

        /// <summary>
        /// Get the SequenceKeys
        /// </summary>
        /// <returns>
        ///     <para>
        ///         Brabefen.Replicator.BusinessEntities.SequenceKeysDS containing the SequenceKeys
        ///     </para>
        /// </returns>
        public SequenceKeysDS GetSequenceKeys(Guid ConnectionId)
        {
            // Every overload fills the same PackageProcessingStats table from
            // getSequenceKeyDetails. They differ only in which filters are supplied, and this one
            // sends all three filters as SQL NULL.
            try
            {
                SequenceKeysDS dsSequenceKeys = new SequenceKeysDS();

                // The first result set the procedure returns is loaded into the
                // PackageProcessingStats table. Only SqlException is caught and logged; any other
                // exception propagates unlogged.
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getSequenceKeyDetails", dsSequenceKeys, new string[] {"PackageProcessingStats"},
                                      new SqlParameter("@VirtualServerID", ConnectionId),
                                      new SqlParameter("@LocalFamilyId", System.DBNull.Value), 
                                      new SqlParameter("@MapFamilyId", System.DBNull.Value), 
                                      new SqlParameter("@Direction", System.DBNull.Value));

                return dsSequenceKeys;
            }
            catch (SqlException SQLException)
            {
                // Logging depends on the setting, but the rethrow always happens, and throw; keeps
                // the original stack trace for the caller.
                if (Replicator.Settings.DataBaseSettings.LogExceptions == true)
                {
                    // Log this exception to the event log.
                    Brabefen.Replicator.ReplicatorException.LogWarningException(SQLException);
                }

                // Pass it up to the BLL
                throw;
            }
        }

        /// <summary>
        /// Get the SequenceKeys
        /// </summary>
        /// <returns>
        ///     <para>
        ///         Brabefen.Replicator.BusinessEntities.SequenceKeysDS containing the SequenceKeys
        ///     </para>
        /// </returns>
        public SequenceKeysDS GetSequenceKeys(Guid ConnectionId, Nullable<Guid> MapFamilyId, Nullable<Guid> LocalFamilyId)
        {
            // Here the family filters come from the caller instead of being fixed to DBNull.Value,
            // while @Direction is always sent as SQL NULL.
            try
            {
                SequenceKeysDS dsSequenceKeys = new SequenceKeysDS();

                // A null Nullable<Guid> boxes to a null object, not DBNull.Value. ADO.NET does not
                // send a parameter whose Value is null, so the procedure uses its own default for
                // it, and fails with a SqlException if it declares none.
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getSequenceKeyDetails", dsSequenceKeys, new string[] { "PackageProcessingStats" },
                                      new SqlParameter("@VirtualServerID", ConnectionId),
                                      new SqlParameter("@LocalFamilyId", LocalFamilyId),
                                      new SqlParameter("@MapFamilyId", MapFamilyId),
                                      new SqlParameter("@Direction", System.DBNull.Value));

                return dsSequenceKeys;
            }
            catch (SqlException SQLException)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions == true)
                {
                    // Log this exception to the event log.
                    Brabefen.Replicator.ReplicatorException.LogWarningException(SQLException);
                }

                // Pass it up to the BLL
                throw;
            }
        }

        /// <summary>
        /// Get the SequenceKeys
        /// </summary>
        /// <returns>
        ///     <para>
        ///         Brabefen.Replicator.BusinessEntities.SequenceKeysDS containing the SequenceKeys
        ///     </para>
        /// </returns>
        public SequenceKeysDS GetSequenceKeys(Guid ConnectionId, Nullable<Guid> MapFamilyId, Nullable<Guid> LocalFamilyId, Nullable<int> Direction)
        {
            // This is the only overload that forwards a direction filter. A null Direction is not
            // sent, just like a null family ID, so it falls back to the procedure default rather
            // than SQL NULL.
            try
            {
                SequenceKeysDS dsSequenceKeys = new SequenceKeysDS();

                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getSequenceKeyDetails", dsSequenceKeys, new string[] { "PackageProcessingStats" },
                                      new SqlParameter("@VirtualServerID", ConnectionId),
                                      new SqlParameter("@LocalFamilyId", LocalFamilyId),
                                      new SqlParameter("@MapFamilyId", MapFamilyId),
                                      new SqlParameter("@Direction", Direction));

                return dsSequenceKeys;
            }
            catch (SqlException SQLException)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions == true)
                {
                    // Log this exception to the event log.
                    Brabefen.Replicator.ReplicatorException.LogWarningException(SQLException);
                }

                // Pass it up to the BLL
                throw;
            }
        }
    }
}
