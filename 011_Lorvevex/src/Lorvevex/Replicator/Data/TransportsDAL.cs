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
using Lorvevex.Common.Databases;
using Brabefen;
using Brabefen.Replicator;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator;


namespace Lorvevex.Replicator.Data
{
    /// <summary>
    /// DataLayer for the Transports. 
    /// </summary>
    internal class TransportsDAL : BaseDAL
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TransportsDAL"/> class.
        /// </summary>
        /// <param name="Database" type="Lorvevex.Common.Databases.Database">
        ///     <para>
        ///         The Database to be used by this class
        ///     </para>
        /// </param>
        public TransportsDAL(Replicator Replicator, Database Database)
            : base(Replicator, Database) { }

		/// <summary>
		/// Get the Transports for all connections on a virtual server
		/// </summary>
		/// <param name="VirtualServerID"></param>
		/// <returns></returns>
		public TransportsDS GetAllTransports(Guid VirtualServerID)
		{
			// This returns a new TransportsDS, never null. A virtual server with no transports
			// yields an empty Transports table.
			try
			{
				TransportsDS dsTransports = new TransportsDS();
				SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllTransports", dsTransports, new string[] { "Transports" },
									  new SqlParameter("@VirtualServerID", VirtualServerID));

				return dsTransports;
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
		/// Get the Transports for all the connections on a server
		/// </summary>
		/// <param name="VirtualServerID"></param>
		/// <param name="ServerID"></param>
		/// <returns></returns>
		public TransportsDS GetAllTransportsForServer(Guid VirtualServerID, int ServerID)
		{
			// This narrows GetAllTransports to one server. ServerID is a non-nullable int, so it
			// is always sent as a value.
			try
			{
				TransportsDS dsTransports = new TransportsDS();
				SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllTransportsForServer", dsTransports, new string[] { "Transports" },
									  new SqlParameter("@VirtualServerID", VirtualServerID),
									  new SqlParameter("@ServerID", ServerID));

				return dsTransports;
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
        /// UpdateTransports
        /// </summary>
        /// <param name="dsTransports"></param>
        /// <returns></returns>
        public TransportsDS UpdateTransports(TransportsDS dsTransports)
        {
            try
            {
                // These column names bind by position to the parameters discovered for
                // insertTransport, so this order must match the procedure's parameter order
                // exactly.
                SqlCommand cmdInsert = SqlHelper.CreateCommand(Connection, "insertTransport",
                                "TransportID",
                                "ServerID",
                                "VirtualServerID",
                                "RemoteVirtualServerID",
                                "TransportMode",
                                "NotificationType",
                                "ConfigurationType",
                                "Priority",
                                "ExpectedSpeed",
                                "ActualSpeed",
                                "EnableLogInterpreting",
                                "LogImportPath",
                                "LogInterpreterAssemblyQualifiedName",
                                "ProtocolConfiguration");

				// The first row insertTransport returns is copied back into the inserted DataRow,
				// so values produced by the procedure on insert reach the dataset.
				cmdInsert.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;

                // The same positional mapping applies here, against the parameters of
                // updateTransport.
                SqlCommand cmdUpdate = SqlHelper.CreateCommand(Connection, "updateTransport",
                                "TransportID",
                                "ServerID",
                                "VirtualServerID",
                                "RemoteVirtualServerID",
                                "TransportMode",
                                "NotificationType",
                                "ConfigurationType",
                                "Priority",
                                "ExpectedSpeed",
                                "ActualSpeed",
                                "EnableLogInterpreting",
                                "LogImportPath",
                                "LogInterpreterAssemblyQualifiedName",
                                "ProtocolConfiguration");

                SqlCommand cmdDelete = SqlHelper.CreateCommand(Connection, "deleteTransport",
                                "TransportID");

				// update the dataset and return result
                SqlHelper.UpdateDataset(cmdInsert, cmdDelete, cmdUpdate, dsTransports, "Transports");
                // The caller's dataset instance is returned with its changes accepted, so its rows
                // read as Unchanged.
                return dsTransports;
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
