/*
 * Shared base for the data access classes: it holds the Database a subclass reads through, takes
 * that database's connection on the first use of Connection, and switches to the replicator's
 * admin identity at that moment. Dispose closes the connection and reverts the identity.
 * Subclasses reach the database only through Connection, so impersonation begins on a DAL's first
 * query and lasts until Dispose. checkForKnownSQLError turns a SqlException into a message for
 * display.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;
using System.Security.Principal;

using Brabefen.Replicator;
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Common.Databases;
using Lorvevex.Common;

namespace Lorvevex.Replicator.Data
{
    /// <summary>
    /// Provides Base data access layer functionality for all DALs.
    /// </summary>
    abstract class BaseDAL : IDisposable
    {
        #region SQL Error Enumeration
        /// <summary>
        /// SQL Server error numbers, compared with SqlException.Number. Only DatabaseMissing and
        /// LoginFailed get their own message in checkForKnownSQLError; the other two fall to the
        /// default branch.
        /// </summary>
        public enum SQLErrors : int
        {
            DeadLockVictim = 1205,
            LoginFailed = 18456,
            DatabaseMissing = 4060,
            MissingObject = 2812,
        } 
        #endregion  

        #region Private Variables
        private Database _database;
        private SqlConnection _connection;
        private Replicator _replicator;
        /// <summary>
        /// Left null when no Replicator is passed to the constructor. endDBOperation clears it
        /// after reverting, so the identity is reverted at most once per instance.
        /// </summary>
        internal Impersonator _impersonator;
        #endregion

        #region Class Methods
        /// <summary>
        /// Class Constructor
        /// </summary>
        public BaseDAL(Replicator Replicator, Database Database)
        {
            _database = Database;
            // With a null Replicator, neither the Replicator property nor impersonation is set up.
            if (Replicator != null)
            {
                _impersonator = Replicator.Impersonator;
                _replicator = Replicator;
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~BaseDAL()
        {
            Dispose();
        }
        #endregion

        #region Class Properties

        public Database Database
        {
            get { return _database; }
        }

        protected Replicator Replicator
        {
            get { return _replicator; }
        }

		protected SqlConnection Connection
        {
            get
            {
                // The connection is fetched once per instance and cached. Impersonation starts
                // only on this first fetch, not on later reads.
                if (_connection == null)
				{
					if (_database == null)
					{
						throw new ReplicatorException(ResourceText.GetString("REP_SECTION_MISS_FROM_CONFIG_FILE"));
					}

					_connection = _database.Connection;

					beginDBOperation();
				}

                return _connection;
            }
        }
        #endregion

        #region Private Methods

        private void beginDBOperation()
        {
            if (_impersonator != null)
            {
                _impersonator.ImpersonateAdmin();
            }
        }

        private void endDBOperation()
        {
            if (_impersonator != null)
            {
                _impersonator.RevertToPreviousIdentity();
                _impersonator = null;
            }
        }
        #endregion
        #region Protected Methods

        /// <summary>
        /// Preps the Replicator Exception Needed By Bubbling mechanims.
        /// </summary>
        /// <param name="sqlex">The contents of this are repackaged by this method</param>
        /// <returns>The Internal SQl Message to use in the UI</returns>
        protected string checkForKnownSQLError(SqlException sqlex)
        {
            string Message = string.Empty;
            switch ((SQLErrors)sqlex.Number)
            {
                case SQLErrors.DatabaseMissing:
                    Message = ResourceText.GetString("REP_DB_MISSING");
                    break;
                case SQLErrors.LoginFailed:
                    // The resource text gets a line break and the current thread principal's name
                    // as format arguments.
                    Message = ResourceText.GetString("REP_LOGIN_FAILED_PLZ_VERIFY_REP_CONFIG_PROPERLY", Environment.NewLine, System.Threading.Thread.CurrentPrincipal.Identity.Name);
                    break;
                default:
                    Message = sqlex.Message;
                    break;
            }
            return Message;
        } 
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposes the Database connection (if open).
        /// </summary>
        public void Dispose()
        {
            // Called first so that an explicit Dispose stops the finalizer, which also calls
            // Dispose, from running later.
            GC.SuppressFinalize(this);
            if (_connection != null)
            {
                _connection.Close();
                // The identity is reverted only when a connection was taken, which matches
                // beginDBOperation running only on that first fetch.
                endDBOperation();
            }
        }
        #endregion

    }
}
