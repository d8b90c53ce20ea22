using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Lorvevex.Common.Databases;
using Brabefen;
using Brabefen.Replicator;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Serialization;
using Brabefen.Replicator.KPI;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Alerts.Triggers;
using Brabefen.KPI.Alerts.Channels;

namespace Lorvevex.Replicator.Data
{
    /// <summary>
    /// DataLayer for the KPISets. 
    /// </summary>
    internal class KPISetsDAL : BaseDAL
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="KPISetsDAL"/> class.
        /// </summary>
        /// <param name="Database" type="Lorvevex.Common.Databases.Database">
        ///     <para>
        ///         The Database to be used by this class
        ///     </para>
        /// </param>
        public KPISetsDAL(Replicator Replicator, Database Database)
            : base(Replicator, Database) { }

        /// <summary>
        /// Get the KPISets
        /// </summary>
        /// <returns>
        ///     <para>
        ///         Lorvevex.Replicator.BusinessEntities.KPISetsDS containing the KPISets
        ///     </para>
        /// </returns>
        public KPISetsDS GetAllKPISets()
        {
            // The method never returns null. If the procedure returns no rows, the KPISets table
            // is simply left empty.
            try
            {
                KPISetsDS dsKPISets = new KPISetsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllKPISets", dsKPISets, new string[] { "KPISets" });

                return dsKPISets;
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
        /// Get the KPISets
        /// </summary>
        /// <returns>
        ///     <para>
        ///         Lorvevex.Replicator.BusinessEntities.KPISetsDS containing the KPISets
        ///     </para>
        /// </returns>
        public KPISetsDS GetKPISets(string EngineName)
        {
            // EngineName is sent as given. A null string leaves the parameter Value null, which
            // means the procedure default is used rather than SQL NULL.
            try
            {
                KPISetsDS dsKPISets = new KPISetsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getKPISetsByEngineName", dsKPISets, new string[] { "KPISets" },
                                      new SqlParameter("@EngineName", EngineName));

                return dsKPISets;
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
        /// Get the KPISets
        /// </summary>
        /// <returns>
        ///     <para>
        ///         Lorvevex.Replicator.BusinessEntities.KPISetsDS containing the KPISets
        ///     </para>
        /// </returns>
        public KPISetsDS GetKPISetsForLocalFarm()
        {
            // This has the same shape as GetAllKPISets; only the procedure, and so the row filter,
            // differs.
            try
            {
                KPISetsDS dsKPISets = new KPISetsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getKPISetsForLocalFarm", dsKPISets, new string[] { "KPISets" });

                return dsKPISets;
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
        /// Get the KPISets
        /// </summary>
        /// <returns>
        ///     <para>
        ///         Lorvevex.Replicator.BusinessEntities.KPISetsDS containing the KPISets
        ///     </para>
        /// </returns>
        public KPISetsDS GetAdminFarmStatusKPISets()
        {
            try
            {
                KPISetsDS dsKPISets = new KPISetsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAdminFarmStatusKPISets", dsKPISets, new string[] { "KPISets" });

                return dsKPISets;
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
        /// UpdateKPISets
        /// </summary>
        /// <param name="dsKPISets"></param>
        /// <returns></returns>
        public KPISetsDS UpdateKPISets(KPISetsDS dsKPISets)
        {
            // Sends the pending changes in the KPISets table. Added rows go to insertKPISet,
            // Modified rows to updateKPISet and Deleted rows to deleteKPISet, while Unchanged rows
            // send nothing.
            try
            {
                // CreateCommand discovers the procedure's parameters and assigns these column
                // names to them by position. This list must therefore keep the parameter order of
                // insertKPISet, or values land in the wrong parameters.
                SqlCommand cmdInsert = SqlHelper.CreateCommand(Connection, "insertKPISet",
								"KPISetID",
                                "OwnerID",
                                "ContainerID",
                                "FarmID",
                                "RemoteFarmID",
                                "Name",
                                "Enabled",
                                "EvaluationSchedule",
                                "LastEvaluated",
								"TreatFailsAsWarnings",
                                "EngineName",
                                "KPISetAccess",
                                "KPISetEngineAffinity",
                                "EnableEnterpriseMonitoringAlerts",
                                "Version");

                // The same positional rule applies here, against the parameters of updateKPISet.
                SqlCommand cmdUpdate = SqlHelper.CreateCommand(Connection, "updateKPISet",
								"KPISetID",
                                "OwnerID",
                                "ContainerID",
                                "FarmID",
                                "RemoteFarmID",
                                "Name",
                                "Enabled",
                                "EvaluationSchedule",
                                "LastEvaluated",
								"TreatFailsAsWarnings",
                                "EngineName",
                                "KPISetAccess",
                                "KPISetEngineAffinity",
                                "EnableEnterpriseMonitoringAlerts",
                                "Version");

                SqlCommand cmdDelete = SqlHelper.CreateCommand(Connection, "deleteKPISet",
                                "KPISetID");

                // update the dataset and return result
                SqlHelper.UpdateDataset(cmdInsert, cmdDelete, cmdUpdate, dsKPISets, "KPISets");
                // The caller's dataset instance is returned with its changes accepted, so every
                // remaining row reads as Unchanged.
                return dsKPISets;
            }
            catch (SqlException SQLException)
            {
                // Only SqlException is logged; other exceptions raised during the update propagate
                // unlogged.
                if (Replicator.Settings.DataBaseSettings.LogExceptions == true)
                {
                    // Log this exception to the event log.
                    Brabefen.Replicator.ReplicatorException.LogWarningException(SQLException);
                }

                // Pass it up to the BLL
                throw;
            }
        }

        #region KPISetState related functions

        /// <summary>
        /// Get the KPISet State (the stored Replicator KPI collection).
        /// </summary>
        /// <param name="KPISetID"></param>
        /// <returns></returns>
        public bool GetKPISetState(Guid KPISetID, ref ReplicatorKPICollection KPIs, ReplicatorKPISet parentKPISet)
        {
            // This returns true whenever it returns, and database failures surface as a rethrown
            // SqlException, never as false. On every successful path KPIs is assigned, either with
            // the stored collection or with a new one.
            object res = null;
            bool ret = false;
            try
            {
                // ExecuteScalar yields null when no row comes back and DBNull.Value when the
                // stored column is NULL. Both cases are treated as no saved state.
                res = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getKPISetState",
                    new SqlParameter("@KPISetID", KPISetID));
                if ((res != null) && (res.GetType() != typeof(DBNull)))
                {
                    // The value must be binary data. Any other type makes the cast throw
                    // InvalidCastException, which is not logged here.
                    using (MemoryStream kpisetStream = new MemoryStream((byte[])res))
                    {
                        IFormatter KPISetformatter = ReplicationBinaryFormatter.Create();
                        // Stored blobs are read back with binary serialization, so changing
                        // ReplicatorKPICollection or any type reachable from it affects state
                        // already saved in the database.
                        KPIs = (ReplicatorKPICollection)KPISetformatter.Deserialize(kpisetStream);
                    }
                }
                else
                {
                    // parentKPISet is only read on this path, when nothing has been stored yet.
                    using (Replicator replicatorObj = new Replicator())
                    {
                        KPIs = new ReplicatorKPICollection(replicatorObj, parentKPISet);
                    }
                }

                ret = true;   // successfully retrieved state from the DB
            }
            catch (SqlException SQLException)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions == true)
                {
                    // Log this exception to the event log.
                    ReplicatorException.LogWarningException(SQLException);
                }

                // Pass it up to the BLL
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Set the KPISet State (stores the replicator KPI collection)
        /// </summary>
        /// <param name="KPISetID"></param>
        /// <param name="KPIs"></param>
        /// <returns></returns>
        public void SetKPISetState(Guid KPISetID, ReplicatorKPICollection KPIs)
        {
            byte[] buffer;

            try
            {
                // Serialise and save the object
                IFormatter KPISetformatter = new BinaryFormatter();
                using (MemoryStream KPISetstream = new MemoryStream())
                {
                    // Serialization happens before any database call. A member that cannot be
                    // serialized throws here, nothing is written, and the exception is not logged.
                    KPISetformatter.Serialize(KPISetstream, KPIs);
                    buffer = KPISetstream.GetBuffer();
                }

                // Save state
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setKPISetState",
                    new SqlParameter("@KPISetID", KPISetID),
                    new SqlParameter("@KPISetState", buffer));
            }
            catch (SqlException SQLException)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions == true)
                {
                    // Log this exception to the event log.
                    ReplicatorException.LogWarningException(SQLException);
                }

                // Pass it up to the BLL
                throw;
            }
        }

        #endregion KPISetState related functions

        /// <summary>
        /// Get the KPISet Resultant
        /// </summary>
        /// <param name="KPISetID"></param>
        /// <returns></returns>
        public bool GetKPISetResults(Guid KPISetID, ref KPIResultantSet KPIResults, ReplicatorKPISet parentKPISet)
        {
            // This follows the same contract as GetKPISetState: it returns true on every return,
            // rethrows SqlException, and always assigns KPIResults on success.
            object res = null;
            MemoryStream kpiResultsStream = null;
            bool ret = false;
            try
            {
                res = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getKPISetResultant",
                    new SqlParameter("@KPISetID", KPISetID));
                if ((res != null) && (res.GetType() != typeof(DBNull)))
                {
                    kpiResultsStream = new MemoryStream((byte[])res);
                    IFormatter KPISetresultantformatter = new BinaryFormatter();
                    // Unlike the other readers, this one uses a plain BinaryFormatter with
                    // ReplicationBinder attached. The binder decides which type each stored type
                    // name is loaded as.
                    ReplicationBinder theKPISetResultantBinder = ReplicationBinder.Create();
                    KPISetresultantformatter.Binder = theKPISetResultantBinder;
                    KPIResults = (KPIResultantSet)KPISetresultantformatter.Deserialize(kpiResultsStream);
                    kpiResultsStream.Close();
                }
                else
                {
                    // When nothing is stored, a new resultant is keyed by the parent set's ID,
                    // name and engine. parentKPISet must therefore be non-null on this path, or a
                    // NullReferenceException is thrown.
                    KPIResults = new KPIResultantSet(parentKPISet.KPISetId, parentKPISet.Name, parentKPISet.EngineName, Lorvevex.Replicator.Replicator.MonitorReplicatorSPAdminUrl);
                }

                ret = true;   // successfully retrieved resultant from the DB
            }
            catch (SqlException SQLException)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions == true)
                {
                    // Log this exception to the event log.
                    ReplicatorException.LogWarningException(SQLException);
                }

                // Pass it up to the BLL
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Get the KPISet Results Resultant Version
        /// </summary>
        /// <param name="KPISetID"></param>
        /// <param name="KPIResultsVersion"></param>
        /// <returns></returns>
        public bool GetKPISetResultsVersion(Guid KPISetID, ref int KPIResultsVersion)
        {
            // KPIResultsVersion keeps the value the caller passed in when the procedure returns no
            // row or NULL. That passed-in value therefore acts as the default.
            object res = null;
            bool ret = false;
            try
            {
                res = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getKPISetResultantVersion",
                    new SqlParameter("@KPISetID", KPISetID));
                if ((res != null) && (res.GetType() != typeof(DBNull)))
                {
                    // The value is parsed from its string form, so a stored 12 becomes "12" and
                    // then 12. Anything that is not an integer throws FormatException, which is
                    // not logged.
                    KPIResultsVersion = int.Parse(res.ToString());
                }

                ret = true;   // successfully retrieved version from the DB
            }
            catch (SqlException SQLException)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions == true)
                {
                    // Log this exception to the event log.
                    ReplicatorException.LogWarningException(SQLException);
                }

                // Pass it up to the BLL
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Set the KPISet Resultant
        /// </summary>
        /// <param name="KPISetID"></param>
        /// <param name="KPIResults"></param>
        /// <returns></returns>
        public void SetKPISetResultant(Guid KPISetID, KPIResultantSet KPIResults, int KPIResultsVersion)
        {
            // The version is stored in the same procedure call as the resultant blob, and
            // GetKPISetResultsVersion reads it back on its own.
            byte[] buffer;

            try
            {
                // Serialise and save the object
                IFormatter KPISetformatter = new BinaryFormatter();
                using (MemoryStream KPISetstream = new MemoryStream())
                {
                    // If serialization fails here, the database is not called, so neither the
                    // resultant nor its version is written.
                    KPISetformatter.Serialize(KPISetstream, KPIResults);
                    buffer = KPISetstream.GetBuffer();
                }

                // Save resultant
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setKPISetResultant",
                    new SqlParameter("@KPISetID", KPISetID),
                    new SqlParameter("@KPISetResultant", buffer),
                    new SqlParameter("@KPISetResultantVersion", KPIResultsVersion));
            }
            catch (SqlException SQLException)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions == true)
                {
                    // Log this exception to the event log.
                    ReplicatorException.LogWarningException(SQLException);
                }

                // Pass it up to the BLL
                throw;
            }
        }

        #region Alert related functions

        /// <summary>
        /// Get the KPISetAlertTriggers
        /// </summary>
        /// <param name="KPISetID"></param>
        /// <returns></returns>
        public bool GetKPISetAlertTriggers(Guid KPISetID, ref KPIAlertTriggerCollection KPISetAlertTriggers, ReplicatorKPISet parentKPISet)
        {
            // An absent blob and a stored empty collection both give a usable empty collection
            // with true. The return value does not show which case occurred.
            object res = null;
            MemoryStream kpiAlertTriggersStream = null;
            bool ret = false;
            try
            {
                res = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getKPISetAlertTriggers",
                    new SqlParameter("@KPISetID", KPISetID));
                if ((res != null) && (res.GetType() != typeof(DBNull)))
                {
                    kpiAlertTriggersStream = new MemoryStream((byte[])res);   
                    IFormatter KPISetAlertTriggersFormatter = ReplicationBinaryFormatter.Create();
                    // Stored triggers are read back with binary serialization, so changes to
                    // trigger types affect blobs already saved.
                    KPISetAlertTriggers = (KPIAlertTriggerCollection)KPISetAlertTriggersFormatter.Deserialize(kpiAlertTriggersStream);
                    kpiAlertTriggersStream.Close();
                }
                else
                {
                    KPISetAlertTriggers = new KPIAlertTriggerCollection();
                }

                ret = true;   // successfully retrieved alert triggers from the DB
            }
            catch (SqlException SQLException)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions == true)
                {
                    // Log this exception to the event log.
                    ReplicatorException.LogWarningException(SQLException);
                }

                // Pass it up to the BLL
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Set the KPISetAlertTriggers
        /// </summary>
        /// <param name="KPISetID"></param>
        /// <param name="KPISetAlertTriggers"></param>
        /// <returns></returns>
        public void SetKPISetAlertTriggers(Guid KPISetID, KPIAlertTriggerCollection KPISetAlertTriggers)
        {
            byte[] buffer;

            try
            {
                // Serialise and save the object
                IFormatter KPISetformatter = new BinaryFormatter();
                using (MemoryStream KPISetstream = new MemoryStream())
                {
                    // Serialization runs before the database call; a failure here writes nothing
                    // and is not logged.
                    KPISetformatter.Serialize(KPISetstream, KPISetAlertTriggers);
                    buffer = KPISetstream.GetBuffer();
                }

                // Save alert triggers
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setKPISetAlertTriggers",
                    new SqlParameter("@KPISetID", KPISetID),
                    new SqlParameter("@KPISetAlertTriggers", buffer));
            }
            catch (SqlException SQLException)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions == true)
                {
                    // Log this exception to the event log.
                    ReplicatorException.LogWarningException(SQLException);
                }

                // Pass it up to the BLL
                throw;
            }
        }

        /// <summary>
        /// Get the KPISetAlertChannels
        /// </summary>
        /// <param name="KPISetID"></param>
        /// <param name="KPISetAlertChannels"></param>
        /// <returns></returns>
        public bool GetKPISetAlertChannels(Guid KPISetID, ref KPIAlertChannelCollection KPISetAlertChannels, ReplicatorKPISet parentKPISet)
        {
            // As with triggers, no stored value yields an empty KPIAlertChannelCollection rather
            // than null.
            object res = null;
            MemoryStream kpiAlertChannelsStream = null;
            bool ret = false;
            try
            {
                res = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getKPISetAlertChannels",
                    new SqlParameter("@KPISetID", KPISetID));
                if ((res != null) && (res.GetType() != typeof(DBNull)))
                {
                    kpiAlertChannelsStream = new MemoryStream((byte[])res);
                    IFormatter KPISetAlertChannelsFormatter = ReplicationBinaryFormatter.Create();
                    // Stored channels are read back with binary serialization, so changes to
                    // channel types affect blobs already saved.
                    KPISetAlertChannels = (KPIAlertChannelCollection)KPISetAlertChannelsFormatter.Deserialize(kpiAlertChannelsStream);
                    kpiAlertChannelsStream.Close();
                }
                else
                {
                    KPISetAlertChannels = new KPIAlertChannelCollection();
                }

                ret = true;   // successfully retrieved alert channels from the DB
            }
            catch (SqlException SQLException)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions == true)
                {
                    // Log this exception to the event log.
                    ReplicatorException.LogWarningException(SQLException);
                }

                // Pass it up to the BLL
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Set the KPISetAlertChannels
        /// </summary>
        /// <param name="KPISetID"></param>
        /// <param name="KPISetAlertChannels"></param>
        /// <returns></returns>
        public void SetKPISetAlertChannels(Guid KPISetID, KPIAlertChannelCollection KPISetAlertChannels)
        {
            byte[] buffer;

            try
            {
                // Serialise and save the object
                IFormatter KPISetformatter = new BinaryFormatter();
                using (MemoryStream KPISetstream = new MemoryStream())
                {
                    // Serialization runs before the database call; a failure here writes nothing
                    // and is not logged.
                    KPISetformatter.Serialize(KPISetstream, KPISetAlertChannels);
                    buffer = KPISetstream.GetBuffer();
                }

                // Save alert channels
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setKPISetAlertChannels",
                    new SqlParameter("@KPISetID", KPISetID),
                    new SqlParameter("@KPISetAlertChannels", buffer));
            }
            catch (SqlException SQLException)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions == true)
                {
                    // Log this exception to the event log.
                    ReplicatorException.LogWarningException(SQLException);
                }

                // Pass it up to the BLL
                throw;
            }
        }

        #endregion Alert related functions
    }
}
