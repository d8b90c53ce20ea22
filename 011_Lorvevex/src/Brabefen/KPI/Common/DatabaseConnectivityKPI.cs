/*
 * Reports whether a SQL Server database accepts a connection and answers a trivial query. Evaluate
 * builds a connection string with connectionString and runs SELECT 1 through SqlHelper. Success
 * becomes Pass, and any exception becomes Fail with the exception's message. connectionString is
 * also used by DatabaseDiskSpaceKPI, so both checks reach the server the same way.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Brabefen.KPI;
using Brabefen.KPI.Resultant;
using Microsoft.ApplicationBlocks.Data;

namespace Brabefen.KPI.Common
{
    /// <summary>
    /// Checks that a database answers: passes when a query on DatabaseName at DatabaseServer
    /// (with the service's own Windows identity) returns, fails otherwise.
    /// </summary>
    [Serializable]
    public class DatabaseConnectivityKPI : DatabaseKPIBase
    {
        #region Constructors
        public DatabaseConnectivityKPI()
            : base()
        {
        }
        #endregion Constructors

        #region IKPI Interface Methods
        public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
        {
            IKPIResultant result = null;

            // When the predicate declines, nothing is queried and null is returned, so callers
            // must accept a null result.
            if (shouldEvaluate(this))
            {
                string additionalInfo;

                try
                {
                    using (SqlConnection connection = new SqlConnection(connectionString(this.DatabaseServer, this.DatabaseName)))
                    {
                        // The returned value is ignored: only whether the round trip completes
                        // matters. The using block disposes the connection on success and on
                        // failure.
                        SqlHelper.ExecuteScalar(connection, CommandType.Text, "SELECT 1");
                    }
                    _KPIStatus = KPIStatus.Pass;
                    additionalInfo = string.Format("The database {0} on {1} answers.", this.DatabaseName, this.DatabaseServer);
                }
                catch (Exception x)
                {
                    _KPIStatus = KPIStatus.Fail;
                    additionalInfo = string.Format("The database {0} on {1} does not answer: {2}", this.DatabaseName, this.DatabaseServer, x.Message);
                }

                // internalEvaluate runs after _KPIStatus is set, and Status is read only
                // afterwards, for the result.
                this.internalEvaluate();
                result = new KPIResultantType1(this.Name, this.Id, this.Status, additionalInfo, this.EvaluationLocation, this.ResultExpiry);
            }

            return result;
        }
        #endregion IKPI Interface Methods

        #region Helper Methods
        /// <summary>
        /// The builder escapes each value itself instead of the names being pasted into a string.
        /// IntegratedSecurity makes the connection use the Windows account of the running process,
        /// so no password appears in the string.
        /// </summary>
        internal static string connectionString(string server, string database)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = server;
            builder.InitialCatalog = database;
            builder.IntegratedSecurity = true;
            return builder.ConnectionString;
        }
        #endregion Helper Methods
    }
}
