/*
 * Reads and writes the ReplicationObjectServers table through stored procedures, using SqlHelper
 * over the inherited Connection. The read method fills a typed dataset filtered by replication
 * object, local family and virtual server. The update method sends the dataset's pending inserts,
 * updates and deletes back through three stored procedures. Both methods log a SqlException as a
 * warning when the database settings allow it, then rethrow it, so callers still see the failure.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using System.Runtime.Remoting;
using Brabefen.Licensing;
using Microsoft.SharePoint.Administration;
using System.Web;
using Microsoft.SharePoint;
using Brabefen.Replicator;
using Lorvevex.Common.Databases;

namespace Lorvevex.Replicator.Data
{
    #region Replication Object Servers Table
    /// <summary>
    /// This file represents the Data Access Layer for the ReplicationObjectServers Entity.
    /// </summary>

    //*****************************************************************
    // ReplicationObjectServersDAL:  Methods:
    //*****************************************************************
    // GetAllReplicationObjectServersForAReplicationMap 
    // UpdateReplicationObjectServers
    //*****************************************************************

    internal class ReplicationObjectServersDAL : BaseDAL
    {

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="Replicator">Replicator</param>
        /// <param name="Database">Database</param>
        public ReplicationObjectServersDAL(Replicator Replicator, Database Database) : base(Replicator, Database)
        {
        }

        #region Methods


        /// <summary>
        /// get All Replication Object Servers For A Replication Object ID
        /// </summary>
        /// <returns>DataSet</returns>
        /// 		
        public Lorvevex.Replicator.BusinessEntities.ReplicationObjectServersDS GetAllReplicationObjectServersForAReplicationMap(Guid LocalFamilyId, Guid ReplicationObjectID, Guid VirtualServerId)
        {
            try
            {
                Lorvevex.Replicator.BusinessEntities.ReplicationObjectServersDS returnDS = new Lorvevex.Replicator.BusinessEntities.ReplicationObjectServersDS();
                // The first result set of the procedure is loaded into the dataset's
                // ReplicationObjectServers table, named by the string array.
                SqlHelper.FillDataset(Connection, System.Data.CommandType.StoredProcedure, "getAllReplicationObjectServersForAReplicationObject",
                    returnDS, new string[] { "ReplicationObjectServers" }, new SqlParameter("@ReplicationObjectID",
                        ReplicationObjectID), new SqlParameter("@LocalFamilyId", LocalFamilyId), new SqlParameter("@VirtualServerId", VirtualServerId));
                return returnDS;
            }
            catch (SqlException SqlEx)
            {
                // Only SqlException is caught here; any other exception type passes straight to
                // the caller without being logged.
                if (Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(SqlEx);
                }
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }	
        }

        /// <summary>
        /// Use context dataset to make model changes resulting in the creation, update, delete and refreshing of the dataset of ReplicationObjectServers Objects
        /// </summary>
        /// <param name="dsReplicationObjectServers">Dataset</param>
        public Lorvevex.Replicator.BusinessEntities.ReplicationObjectServersDS UpdateReplicationObjectServers(Lorvevex.Replicator.BusinessEntities.ReplicationObjectServersDS dsReplicationObjectServers)
        {
            try
            {
                // Each listed name is a row column bound to the procedure's parameters; the insert
                // sends every column, including the key.
                SqlCommand Insert = SqlHelper.CreateCommand(Connection, "insertReplicationObjectServer", new string[] { "ReplicationObjectServerID", "VirtualServerId", "LocalFamilyId", "ReplicationObjectID", "ServerID", "Name", "Enabled", "SiteID", "WebID", "URL", "WebTitle", "AbsoluteBinding", "Status" });
                // The update sends only the key and the editable columns, so changes to
                // VirtualServerId, LocalFamilyId, ReplicationObjectID, ServerID or Name are not
                // written by this command.
                SqlCommand Update = SqlHelper.CreateCommand(Connection, "updateReplicationObjectServer", new string[] { "ReplicationObjectServerID", "Enabled", "SiteID", "WebID", "URL", "WebTitle", "AbsoluteBinding", "Status" });
                // A delete needs only the key column.
                SqlCommand Delete = SqlHelper.CreateCommand(Connection, "deleteReplicationObjectServer", new string[] { "ReplicationObjectServerID" });            

                // SqlHelper takes the commands in the order insert, delete, update, and runs one
                // per changed row of the ReplicationObjectServers table according to its RowState.
                SqlHelper.UpdateDataset(Insert, Delete, Update, dsReplicationObjectServers, "ReplicationObjectServers");

                // The caller's own dataset instance is returned after the update has been applied.
                return dsReplicationObjectServers;
            }
            catch (SqlException SqlEx)
            {
                if (Replicator.Settings.DataBaseSettings.LogExceptions)
                {
                    ReplicatorException.LogWarningException(SqlEx);
                }
                throw;
            }         
        }

        #endregion 

    }
    #endregion 

}
