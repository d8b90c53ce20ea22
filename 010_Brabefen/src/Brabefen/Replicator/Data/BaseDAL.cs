using System;
using Microsoft.ApplicationBlocks.Data;
using System.Data;
using System.Data.SqlClient;
using System.Security;
using Lorvevex.Common.Databases;
using Brabefen.Replicator.Utilities;

namespace Brabefen.Replicator.Data
{
    /// <summary>
    /// Class that is a base for all Replicator data access layers.
    /// </summary>
    public abstract class BaseDAL : IDisposable
    {
        /// <summary>
        /// Values are SQL Server error numbers. checkForKnownSQLError casts SqlException.Number to
        /// this enum, and only DatabaseMissing and LoginFailed get their own message.
        /// </summary>
        public enum SQLErrors
        {
            DeadLockVictim = 1205,
            LoginFailed = 18456,
            DatabaseMissing = 4060,
            MissingObject = 2812,
        }

        private Lorvevex.Common.Databases.Database _database;

        private System.Data.SqlClient.SqlConnection _connection;
        internal Lorvevex.Common.Impersonator _impersonator;

        /// <summary>
        /// Property to get LogExceptions property from the database if available as DistributedDatabase do not has the access to DB data access.
        /// </summary>
        private bool? _logExceptions = false;

        /// <summary>
        /// Neither argument is checked here. A null Database is reported only when Connection is
        /// first read.
        /// </summary>
        public BaseDAL(Lorvevex.Common.Databases.Database Database, Lorvevex.Common.Impersonator Impersonator)
        {
            _database = Database;
            _impersonator = Impersonator;
        }

        /// <summary>
        /// Runs only when Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~BaseDAL()
        {
            Dispose();
        }

        public Lorvevex.Common.Databases.Database Database
        {
            get { return _database; }
        }

        protected System.Data.SqlClient.SqlConnection Connection
        {
            get
            {
                if (_connection == null)
                {
                    if (_database == null)
                    {
                        throw new ReplicatorException(ResourceText.GetString("REP_SECTION_MISS_FROM_CONFIG_FILE"));
                    }

                    // The connection is stored before impersonation starts, so if ImpersonateAdmin
                    // throws, Dispose still closes it. Impersonation starts once per instance, on
                    // first use.
                    _connection = _database.Connection;
                    beginDBOperation();
                }
                return _connection;
            }
        }


        /// <summary>
        /// Property to get LogExceptions property from the database connection if available as DistributedDatabase do not has the test support to the database method.
        /// </summary>
        protected bool LogExceptions
        {
            get
            {
                if (!_logExceptions.HasValue)
                {
                    Type databaseType = System.Reflection.Assembly.GetExecutingAssembly().GetType("Lorvevex.Common.Databases.Database");

                    if (databaseType != null && Database != null)
                    {
                        System.Reflection.PropertyInfo propertyInfoObject = databaseType.GetProperty("LogExceptions");

                        if (propertyInfoObject != null)
                        {
                            _logExceptions = (bool)propertyInfoObject.GetValue(Database, null);
                        }
                    }
                }

                return (bool)_logExceptions;
            }// End of Get.
        }// End of Property.



        private void beginDBOperation()
        {
            _impersonator.ImpersonateAdmin();
        }

        /// <summary>
        /// Clearing the impersonator makes the revert happen at most once, however often Dispose
        /// runs.
        /// </summary>
        private void endDBOperation()
        {
            if (_impersonator != null)
            {
                _impersonator.RevertToPreviousIdentity();
                _impersonator = null;
            }
        }

        /// <summary>
        /// Checks for a number of known error messages that are caused by SQL Server and that our code is prepared to handle.
        /// </summary>
        /// <param name="sqlex">The SQL exception</param>
        /// <returns>A known error message or null if the SQL exception is a unknown one</returns>
        protected string checkForKnownSQLError(System.Data.SqlClient.SqlException sqlex)
        {
            switch ((BaseDAL.SQLErrors)sqlex.Number)
            {
                case BaseDAL.SQLErrors.DatabaseMissing:
                    return ResourceText.GetString("REP_DB_MISSING");

                case BaseDAL.SQLErrors.LoginFailed:
                    return ResourceText.GetString("REP_LOGIN_FAILED_PLZ_VERIFY_REP_CONFIG_PROPERLY", Environment.NewLine, System.Threading.Thread.CurrentPrincipal.Identity.Name);
            }
            // Any other number, including DeadLockVictim and MissingObject, falls back to the
            // server's own message.
            return sqlex.Message;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            // Impersonation is reverted only when a connection was taken. This matches
            // beginDBOperation, which runs only from the Connection getter.
            if (_connection != null)
            {
                _connection.Close();
                endDBOperation();
            }
        }
    }
}
