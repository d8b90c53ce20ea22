using System;
using System.Collections;
using System.Data.SqlClient;
using System.Data;
using System.Reflection;
using System.Security;
using System.Data.Sql;
using System.IO;
using System.Text;
using System.Collections.Generic;

using Microsoft.ApplicationBlocks.Data;
using System.Threading;

using Brabefen.Replicator;
using Brabefen.Replicator.Utilities;
using Brabefen.Events;
using Brabefen.Connections;

using System.Security.Principal;

using GeneralSettings = Lorvevex.Replicator.Utilities.GeneralSettings;


namespace Lorvevex.Common.Databases
{
	public class Database : IDisposable, IConnectionArtifact
	{
		#region Member Variables
		private object _repObject = null;
		private Impersonator _impersonator = null;
		private SqlConnection _connection = null;
		private string _domain;
		private string _dbName;
		private string _serverName;
		private string _userName;
		private string _password;
		private bool _useWindowsAuthentication = true;
		private bool? _logExceptions = false;//default false for backwards compatibility   
		private bool? _setLockValidUntilOnly = null;//default NULL

		public enum SQLErrors
		{
			DatabaseMissing = 4060,
			LoginFailed = 18456,
			StoredProcedureMissing = 2812,
		}
		#endregion

		#region Constructors
		public Database(string dbName, string ServerName, bool EnableConnectionPooling)
		{
			_dbName = dbName;
			_serverName = ServerName;
			_connectionPooling = EnableConnectionPooling;
            // Timeouts come from the replicator settings when that assembly and its settings are
            // available; otherwise both stay at their 120 second defaults.
            Type replicatorType = Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.Replicator");
            // Reading ReplicatorObject here creates a replicator instance through its
            // parameterless constructor.
            if (replicatorType != null && ReplicatorObject != null)
            {
                PropertyInfo settingsProperty = replicatorType.GetProperty("Settings");
                if (settingsProperty != null)
                {
                    Lorvevex.Replicator.Utilities.ReplicatorSettings settings = (Lorvevex.Replicator.Utilities.ReplicatorSettings)settingsProperty.GetValue(this.ReplicatorObject, null);
                    if (settings != null)
                    {
                        _connectTimeOut = settings.GeneralSettings.SqlConnectionTimeout;
                        _commandTimeout = settings.GeneralSettings.SqlCommandTimeout;
                    }
                }
            }
		}//DBContext

		public Database(string dbName, string ServerName, bool EnableConnectionPooling, int CommandTimeOut)
		{
			_dbName = dbName;
			_serverName = ServerName;
			_connectionPooling = EnableConnectionPooling;
			_commandTimeout = CommandTimeOut;
		}//DBContext
		#endregion

		public object ReplicatorObject
		{
			get
			{
				// The replicator is created once by reflection and reused; it stays null if the
				// type or a parameterless constructor is not found.
				if (_repObject == null)
				{
                    Type replicatorType = Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.Replicator");
					if(replicatorType != null)
					{
						ConstructorInfo replicatorCtor = replicatorType.GetConstructor(new Type[0]);
						if(replicatorCtor != null)
						{
							_repObject = replicatorCtor.Invoke(new Object[0]);
						}
					}
				}
				return _repObject;
			}
		}

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or
		/// resetting unmanaged resources.
		/// </summary>
		/// <remarks>
		/// Call Dispose when you are finished using the DBContext. The Dispose method
		/// leaves the DBContext in an unusable state. After calling Dispose, you must
		/// release all references to the DBContext so the garbage collector can reclaim
		/// the memory that the DBContext was occupying.
		/// </remarks>
		public virtual void Dispose()
		{
            // Disposing closes the owned connection and reverts any impersonation still in effect.
            GC.SuppressFinalize(this);

			if(_connection != null)
			{
				_connection.Dispose();
			}

            endDBOperation();
		}//Dispose

        #region Impersonation functionality
        public Impersonator Impersonator
        {
            get
            {
                if (this._impersonator == null)
                {
                    // The impersonator is created lazily and shared by every operation of this
                    // instance.
                    this._impersonator = new Impersonator(WindowsIdentity.GetAnonymous());
                }
                return this._impersonator;
            }
        }
        #endregion

        #region Logging
		protected bool LogExceptions
		{
			get
			{
				// The field starts as false, so settings are only read when it has been set to
				// null; if the settings cannot be read the cast below throws.
				if (_logExceptions == null)
				{
                    Type replicatorType = Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.Replicator");
                    if (replicatorType != null && ReplicatorObject != null)
                    {
                        PropertyInfo settingsProperty = replicatorType.GetProperty("Settings");
                        if (settingsProperty != null)
                        {
                            Lorvevex.Replicator.Utilities.ReplicatorSettings settings = (Lorvevex.Replicator.Utilities.ReplicatorSettings)settingsProperty.GetValue(this.ReplicatorObject, null);
                            if (settings != null)
                            {
                                _logExceptions = new Nullable<bool>(settings.DataBaseSettings.LogExceptions);
                            }
                        }
                    }
				}
				return (bool)_logExceptions;
			}
		}
        #endregion
        #region Operation over the DB
        protected void beginDBOperation()
        {
            this.Impersonator.ImpersonateAdmin();
        }

        protected void endDBOperation()
        {
            this.Impersonator.RevertToPreviousIdentity();
        }
        #endregion
		#region General Properties
		public virtual Version SchemaVersion
		{
			get
			{
                return new Version();
			}
		}

		//Override this
		public virtual Version Version
		{
			get
			{
                return new Version();
			}
		}
		#endregion

		#region Connection methods
		public SqlConnection Connection
		{
			get
			{
				if (_connection == null)
				{
					_connection = getNewConnection();
				}
				// A closed connection has its connection string set again from the current
				// settings, so credential or pooling changes apply on the next open.
				if (_connection.State == ConnectionState.Closed)
				{
					// Reset the connection string since it gets cleared when the connection closes.
					_connection.ConnectionString = ConnectionString;
				}
				return _connection;
			}
		}

		public void cleanConnection()
		{
			if (_connection != null)
			{
				// The pool is cleared before closing so pooled connections that were killed on the
				// server are not handed out again.
				SqlConnection.ClearPool(_connection);

				//must close the connection before setting it to null
				_connection.Close();
			}
			
			//we need a new instance because the actuall connection may have been killed.
			_connection = null;
		}

		internal SqlConnection getNewConnection()
		{
			SqlConnection oConn = new SqlConnection(ConnectionString);
			return oConn;
		}

		private SqlConnection getEmptyConnection()
		{
			SqlConnection oConn = new SqlConnection(generateConnectionString("master"));
			return oConn;
		}
		#endregion

		#region SQL Script Methods
		protected ICollection getSQLScripts(Assembly Assembly, string ScriptLocation, string Name)
		{
			return getSQLScripts(Assembly, ScriptLocation, Name, new Hashtable());
		}

		protected ICollection getSQLScripts(Assembly Assembly, string ScriptLocation, string ScriptName, Hashtable Tokens)
		{
			// Embedded resource names are the location prefix joined directly to the script name,
			// so ScriptLocation must end with its own separator, e.g. "Scripts." plus
			// "Create.sql".
			Stream s = Assembly.GetManifestResourceStream(ScriptLocation + ScriptName);
			StreamReader sr = null;

			ArrayList CollatedSQLScript = new ArrayList();
			// A missing resource is fatal and the message carries the current stack trace, since
			// without the script no schema can be built.
			if (s == null)
			{
				throw new ReplicatorException(ResourceText.GetString("ERR_LOADING_DB_SCRIPT", ScriptName, Name, this.ServerName, this.SchemaVersion) + Environment.NewLine + Environment.NewLine + "Stack Trace: " + Environment.NewLine + Environment.StackTrace + Environment.NewLine + Environment.NewLine);
			}
			using (sr = new StreamReader(s))
			{
				bool UseTokens = false;
				if (Tokens.Count > 0)
				{
					UseTokens = true;
				}
				string ReadLine = "";
				StringBuilder sb = new StringBuilder();
				// A script is split into batches at lines that are exactly "GO"; a line with
				// spaces, a lower-case "go" or "GO" followed by a comment stays inside the batch.
				while ((ReadLine = sr.ReadLine()) != null)
				{
					// Text after the last "GO" line is never added, so every script must end with
					// a "GO" line for its final batch to be returned.
					if (ReadLine != "GO")
					{
						if (UseTokens)
						{
							// Tokens are replaced line by line in hashtable order, so a token that
							// spans two lines is not replaced, and one token's value can be
							// rewritten by a later token.
							foreach (DictionaryEntry de in Tokens)
							{
								ReadLine = ReadLine.Replace(de.Key.ToString(), de.Value.ToString());
							}
						}
						// Each kept line is followed by a newline so batch text keeps its original
						// line structure for SQL Server error line numbers.
						sb.Append(ReadLine + Environment.NewLine);
					}
					else
					{
						CollatedSQLScript.Add(sb.ToString());
						sb = new StringBuilder();
					}
				}
			}
			return CollatedSQLScript;
		}
		#endregion

		public string Name
		{
			get { return _dbName; }
		}

		public string ServerName
		{
			get { return _serverName; }
		}

		private bool _connectionPooling = true;
		public bool EnableConnectionPooling
		{
			get { return _connectionPooling; }
		}

		private int _commandTimeout = 120;
		public int CommandTimeout
		{
			get { return _commandTimeout; }
		}

		private int _connectTimeOut = 120;
		public int ConnectTimeout
		{
			get { return _connectTimeOut; }
		}

		private string generateConnectionString(string DatabaseName)
		{
			// The connect timeout is in seconds and always written into the string.
			string ConnectionString = "data source=" + _serverName + ";Connect Timeout=" + _connectTimeOut +";initial catalog=" + DatabaseName;
			if (!UseWindowsAuthentication)
			{
				ConnectionString += ";User ID=" + _userName;
				ConnectionString += ";Password=" + _password;
			}
			else
			{
				ConnectionString += ";integrated security=SSPI";
			}

			if (!_connectionPooling)
			{
				// Pooling is only written when disabled, leaving the provider default otherwise.
				ConnectionString += ";Pooling=false";
			}
			
			return ConnectionString;
		}

		public virtual string ConnectionString
		{
			get { return generateConnectionString(_dbName); }
		}

		public bool UseWindowsAuthentication
		{
			get { return _useWindowsAuthentication; }
			set { _useWindowsAuthentication = value; }
		}

		public string Domain
		{
			set { _domain = value; }
		}

		public string UserName
		{
			set { _userName = value; }
		}

		public string Password
		{
			set { _password = value; }
		}

		public virtual bool DatabaseExists
		{
			get
			{
				bool exists = false;
				SqlConnection sqlConn = null;
				try
				{
					beginDBOperation();
					//user account used to create the database must have view server state permissions to be able to sucessfully run this query.
					sqlConn = new SqlConnection(generateConnectionString("MASTER"));
                    int DBCount = 0;
                    // If the server cannot be reached within 60 seconds, DBCount stays 0 and the
                    // database is reported as missing rather than throwing.
                    if (OpenConnection(sqlConn, 60))
                    {
                        // The name is passed as a parameter, so quotes or brackets in it need no
                        // escaping here; a null name is matched as an empty string.
                        DBCount = (int)SqlHelper.ExecuteScalar(sqlConn,
                                        CommandType.Text,
                                        "SELECT Count(*) FROM master..sysdatabases WHERE [name]=@name",
                                        new SqlParameter("@name", this.Name ?? string.Empty));
                    }

					if (DBCount > 0)
					{
						exists = true;
					}
                    
				}
				finally
				{
					sqlConn.Close();
					endDBOperation();
				}
				return exists;
			}
		}

        /// <summary>
        /// Tries to open a connection
        /// </summary>
        /// <param name="connection">Connection to open</param>
        /// <param name="timeout">Time to wait for connection</param>
        /// <returns></returns>
        /// <remarks>
        /// The features of this connection attempt are:
        /// 
        /// 1. The call to connection.Open() isn't blocking. It is done on a second thread. 
        /// 2. If the connection succeeds, the call to the connection will return before the timeout occurs
        /// 3. If the connection fails, all failed threads will be killed at thread exit for this process, or garbage collection.
        ///    The timeout values may be periodically processed with a priority above the "ordinary" operations, and this causes the connection 
        ///    attempt to run even if the calling thread gets blocked. The operation will eventually succeed, or time out and all references to 
        ///    the objects will gone, allowing the orobject collector to remove everything that was used
        /// 
        /// </remarks>
        private bool OpenConnection(SqlConnection connection, int timeout)
        {
            bool result = false;
            DateTime start = DateTime.Now;

            // Open runs on a background thread so a hung server cannot block the caller past the
            // timeout; the thread is not stopped and may still open the connection after this
            // returns false.
            Thread connecting = new Thread(new ThreadStart(() => { try { connection.Open(); result = true; } catch { } }));
            connecting.IsBackground = true;
            connecting.Start();

            // The timeout is in seconds and is checked by polling a 1 ms join, so with a timeout
            // of 60 the caller waits at most about 60 seconds.
            while (DateTime.Now.Subtract(start).TotalSeconds < timeout)
            {
                if (connecting.Join(1))
                    break; // - a join of 1ms If it completes in the timeOut time, we are done
            }

            // False means either the open failed or it had not finished in time; the two cases are
            // not told apart.
            return result;
        }

        /// <summary>
        /// Creates the database specified in the DBContext component
        /// </summary>
        /// <param name="CopyDatabase">The DBContext object to copy database settings from.</param>
        /// <param name="SQLScript">The SQL Schema to generate.</param>
        /// <param name="Overwrite">Whether to overwrite an existing database.</param>
        /// <param name="CatchExceptions">Whether exceptions should be caught and passed back to the caller.</param>
        /// <returns></returns>
        /// <exception cref="ReplicatorException">Thrown if the DB being created already exists and Overwrite is false.</exception>
        protected void createDatabase(Database CopyDatabase, ICollection SQLScript, bool Overwrite, bool CatchExceptions)
        {
            #region Trace Messages
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::CreateDatabase", "Start");
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::CreateDatabase", "CatchExceptions:" + CatchExceptions.ToString());
            }
            #endregion

            if (DatabaseExists)
            {
                if (!Overwrite)
                {
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("Database::CreateDatabase", "Error: Database already exists.");
                    }
                    throw new ReplicatorException(ResourceText.GetString("DB_ALREADY_EXISTS", this.Name));
                }
                else
                {
                    // TransactlSqlException invalid operation on database when using master, but
                    // it doesn't matter as we will be working on a new database
                    try
                    {
                        // Errors while dropping are swallowed unless CatchExceptions is false;
                        // creation then proceeds and fails if the old database is still there.
                        DeleteDatabase(true);
                    }
                    catch (Exception e)
                    {
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("Database::CreateDatabase", "Error:" + e.ToString());
                        }
                        if (!CatchExceptions)
                        {
                            throw e;
                        }
                    }
                }
            }
            try
            {
                // The empty database is created first and the schema scripts run against it
                // afterwards, so the scripts need not contain CREATE DATABASE.
                createEmptyDatabase(CopyDatabase, CatchExceptions);
            }
            catch (Exception e)
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Database::CreateDatabase", "Error:" + e.ToString());
                }
                if (!CatchExceptions)
                {
                    throw e;
                }
            }

            try
            {
                // The schema runs inside one transaction, so when CatchExceptions is false a
                // failing batch leaves none of the earlier batches committed.
                executeSQL(SQLScript, CatchExceptions, true);
            }
            catch (Exception e)
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Database::CreateDatabase", "Error:" + e.ToString());
                }
                if (!CatchExceptions)
                {
                    throw e;
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::CreateDatabase", "End");
            }
        }

        /// <summary>
        /// determine the name of the file names and locations for a database being replicated
        /// </summary>
        /// <param name="CopyDatabase"></param>
        /// <returns></returns>
        private void determineFiles(Database CopyDatabase, out string DataFileName, out string DataFilePath
                                , out string LogFileName, out string LogFilePath)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::DetermineFiles", "Start");
            }
            DataFileName = string.Empty;
            DataFilePath = string.Empty;
            LogFileName = string.Empty;
            LogFilePath = string.Empty;

            beginDBOperation();

            // File locations are read through master so the source database need not be reachable
            // by its own connection.
            SqlConnection connOldDB = new SqlConnection(generateConnectionString("MASTER"));

            DataSet dsFiles = null;
            try
            {
                connOldDB.Open();
                //get the file names and paths for the database being copied
                dsFiles = SqlHelper.ExecuteDataset(connOldDB, CommandType.Text, "SELECT type, name, physical_name FROM sys.master_files WHERE (database_id = DB_ID(@dbName))",
                    new SqlParameter("@dbName", CopyDatabase.Name ?? string.Empty));
            }
            catch (Exception ex)
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Database::DetermineFiles", "Error:" + ex.ToString());
                }
            }
            finally
            {
                connOldDB.Close();

                endDBOperation();
            }

            // If the query failed, all four outputs stay empty, which makes the placed CREATE
            // DATABASE fail and the plain fallback run.
            if (dsFiles != null && dsFiles.Tables.Count > 0)
            {
                foreach (DataRow dr in dsFiles.Tables[0].Rows)
                {
                    string physicalPath = System.IO.Path.GetDirectoryName((string)dr[2]);
                    // In sys.master_files type 0 is a data file and type 1 is a log file; other
                    // types such as full-text are ignored.
                    if (dr[0].ToString() == "0")
                    {
                        //set the data file located on the source database server
                        DataFileName = CopyDatabase.Name + "_Lorvevex";
                        // The new files go into the same folder as the source file with a fixed
                        // suffix, e.g. C:\Data\Src.mdf gives C:\Data\Src_Lorvevex.mdf and logical
                        // name Src_Lorvevex.
                        DataFilePath = physicalPath + "\\" + CopyDatabase.Name + "_Lorvevex.mdf";
                    }
                    if (dr[0].ToString() == "1")
                    {
                        //set the log file located on the source database server
                        LogFileName = CopyDatabase.Name + "_Lorvevex_Log";
                        LogFilePath = physicalPath + "\\" + CopyDatabase.Name + "_Lorvevex_Log.ldf";
                    }
                    // The loop stops at the first data and first log file found, so a source with
                    // several data files only contributes the directory of the first one listed.
                    if (DataFilePath != string.Empty
                        && LogFilePath != string.Empty)
                    {
                        break;
                    }
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::DetermineFiles", "End");
            }
        }

        /// <summary>
        /// Doubling the closing quote is how T-SQL escapes it inside a literal or identifier, e.g.
        /// "a]b" with "]" becomes "a]]b" and "O'Brien" with "'" becomes "O''Brien".
        /// </summary>
        private static string escapeSqlText(string value, string quote)
        {
            return value == null ? null : value.Replace(quote, quote + quote);
        }

        /// <summary>
        /// Create an empty database.
        /// 
        /// The .mdf and .ldf files names will have the same path as the CopyDatabase
        /// 
        /// 
        /// </summary>
        /// <param name="CopyDatabase">Pass a database to copy the paths from, so copied database gets created in the exact same location</param>
        /// <param name="CatchExceptions"></param>
        protected virtual void createEmptyDatabase(Database CopyDatabase, bool CatchExceptions)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::CreateEmptyDatabase", "Start");
            }

            string DataFileName = string.Empty;
            string DataFilePath = string.Empty;
            string LogFileName = string.Empty;
            string LogFilePath = string.Empty;

            determineFiles(CopyDatabase, out DataFileName, out DataFilePath, out LogFileName, out LogFilePath);

            //Create the database using the system address created for the new database.
            string SqlCmd = @"CREATE DATABASE [{0}] ON (NAME = '{1}', FILENAME = '{2}') LOG ON (NAME = '{3}', FILENAME = '{4}')";

            bool success = false;

            try
            {
                // The database name is escaped for brackets and the file names and paths for
                // single quotes, matching the delimiters in the format string.
                executeSQL("master", new string[] { string.Format(SqlCmd, escapeSqlText(_dbName, "]"), escapeSqlText(DataFileName, "'"), escapeSqlText(DataFilePath, "'"), escapeSqlText(LogFileName, "'"), escapeSqlText(LogFilePath, "'")) }, false, false);

                success = true;
            }
            catch (Exception ex)
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Database::CreateEmptyDatabase", "Error:" + ex.ToString());
                }
            }

            // If creating beside the source files failed for any reason, the database is created
            // with the server's default file locations instead; errors from this second attempt
            // are not caught.
            if (!success)
            {
                //Create the database using the system address created for the new database.
                SqlCmd = "CREATE DATABASE \"" + escapeSqlText(this._dbName, "\"") + "\"";

                executeSQL("master", new[] { SqlCmd }, false, false);
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::CreateEmptyDatabase", "End");
            }
        }

        public virtual void DeleteDatabase(bool CatchExceptions)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::DeleteDatabase", "Start");
            }
            if (DatabaseExists)
            {
                // Open sessions on the database are killed first because SQL Server refuses to
                // drop a database that is in use.
                KillAllConnections();

                //The database will be deleted only if there are no current user connections to it.
                executeSQL("master", new[] { "DROP DATABASE \"" + escapeSqlText(this._dbName, "\"") + "\"" }, CatchExceptions, false);
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::DeleteDatabase", "End");
            }
        }

        public void KillAllConnections()
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::KillAllConnections", "Start");
            }
            //Kill all current connections to the database so that it may be recopied.
            string SqlCmd = "DECLARE @p_SPID int, @p_SQL nvarchar(2000) " +
                            "DECLARE #cur_Processes CURSOR FOR " +
                            "SELECT p.SPID FROM master.dbo.sysprocesses AS p JOIN master.dbo.sysdatabases AS d ON( d.dbid = p.dbid ) WHERE d.Name = '" + escapeSqlText(this.Name, "'") + "' AND spid >= 51 " +//spid gets returned multiple times (1 for each table joined). using the DISTINCT keyword failed due to the ntext datatype in the sysprocesses.cmd field.
                            "OPEN #cur_Processes " +
                            "FETCH NEXT FROM #cur_Processes INTO @p_SPID " +
                            "WHILE @@FETCH_STATUS = 0 " +
                            "BEGIN " +
                            "SET @p_SQL = 'KILL ' + CONVERT( nvarchar(30), @p_SPID ) " +
                            "PRINT @p_SQL " +
                            "EXECUTE( @p_SQL ) " +
                            "FETCH NEXT FROM #cur_Processes INTO @p_SPID " +
                            "END " +
                            "CLOSE #cur_Processes " +
                            "DEALLOCATE #cur_Processes";
            
            // Errors are caught because a session may end on its own between being listed and
            // being killed.
            executeSQL("master", new[] { SqlCmd }, true, false);
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::KillAllConnections", "End");
            }
        }

        /// <summary>
        /// Run a collection of T-SQL commands against a specific database
        /// </summary>
        /// <param name="DataBaseName">database to run the commands in</param>
        /// <param name="SQL">commands to execute.</param>
        protected void executeSQL(string DataBaseName, ICollection SQL, bool CatchExceptions, bool UseTransaction)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::ExecuteSQL", "Start");
            }
            beginDBOperation();

            SqlCommand sqlCmd = new SqlCommand();
            SqlTransaction sqlTran = null;

            try
            {
                // Every command connects to master first and then switches database, so the target
                // database need not be the connection's initial catalog.
                sqlCmd.Connection = getEmptyConnection();
                sqlCmd.Connection.Open();

                //This is needed so that T-SQL that changes databases works properly. The change database command doesn't work with sqlTransactions
                sqlCmd.Connection.ChangeDatabase(DataBaseName);

                sqlCmd.CommandTimeout = CommandTimeout;

                // The transaction is started after the database switch because ChangeDatabase
                // cannot run inside a transaction.
                if (UseTransaction)
                {
                    sqlTran = sqlCmd.Connection.BeginTransaction();

                    sqlCmd.Transaction = sqlTran;
                }

                foreach (string s in SQL)
                {
                    sqlCmd.CommandText = s;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("Database::ExecuteSQL", "Error:" + ex.ToString());
                        }

                        // With CatchExceptions false the first failing batch ends the loop and the
                        // exception reaches the caller; the transaction is not committed.
                        if (!CatchExceptions)
                        {
                            throw ex;
                        }
                        else
                        {
                            if (sqlTran != null)
                            {
                                sqlTran.Rollback();
                                sqlTran = null;
                                break;
                            }
                        }
                    }
                }
                if (sqlTran != null)
                {
                    sqlTran.Commit();
                }

            }
            finally
            {
                // The connection is closed and impersonation reverted whether or not a batch
                // failed.
                sqlCmd.Connection.Close();
                endDBOperation();
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::ExecuteSQL", "End");
            }
        }

        public void AddLogin(string LoginName)
        {
            beginDBOperation();
            SqlConnection sqlEmptyDBConn = new SqlConnection(ConnectionString);
            try
            {
                sqlEmptyDBConn.Open();

                sqlEmptyDBConn.ChangeDatabase(_dbName);

                // Any error is swallowed, because sp_grantlogin fails when the login already has
                // access and that is treated as success.
                SqlHelper.ExecuteDataset(sqlEmptyDBConn, CommandType.StoredProcedure, "sp_grantLogin",
                    new SqlParameter("@loginame", LoginName));
            }
            catch
            {
                //Allow SP to have run if the login already has access.
            }
            finally
            {
                sqlEmptyDBConn.Close();
                endDBOperation();
            }
        }

        /// <summary>
        /// makes sure the new database has all the login user names that the old database has.
        /// </summary>
        /// <param name="OldDB"></param>
        public void VerifyDBPermissions(Database OldDB)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::VerifyDBPermissions", "Start");
            }

            List<string> currUserNames = getDBOwnersForDB(this);
            List<string> oldDBUsers = getDBOwnersForDB(OldDB);
            bool permissionsNeedsUpdated = false;
            // A different count of owners means an update is needed without comparing names.
            if (currUserNames.Count != oldDBUsers.Count)
            {
                permissionsNeedsUpdated = true;
            }
            if (!permissionsNeedsUpdated)
            {
                // Only names in the old database missing from this one trigger an update; extra
                // owners here are kept as they are.
                foreach (string name in oldDBUsers)
                {
                    if (!currUserNames.Contains(name))
                    {
                        permissionsNeedsUpdated = true;
                        break;
                    }
                }
            }

            if (permissionsNeedsUpdated)
            {
                // All owners of the old database are granted again, not just the missing ones;
                // grants that fail are skipped.
                AddDBOwnerFromExistingDatabase(OldDB);
                ReplicatorException.LogException(ResourceText.GetString("DB_PERMISSIONS_UPDATED", this.Name), ReplicatorException.Level.Information, true);
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::VerifyDBPermissions", "End");
            }
        }

        internal List<string> getDBOwnersForDB(Database OldDB)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::getDBOwnersForDB", "Start");
            }

            List<string> DBUserNames = new List<string>();

            // GetDBOwner returns null when it cannot connect or sp_helpuser fails, e.g. while the
            // database is still coming online.
            DataSet dsUserName = OldDB.GetDBOwner();
            if (dsUserName == null)
            {
                // Up to 10 retries 10 seconds apart, so a missing database can block the caller
                // for about 100 seconds before an empty list is returned.
                for (int i = 0; i < 10; i++)
                {
                    System.Threading.Thread.Sleep(10000);
                    dsUserName = OldDB.GetDBOwner();
                    if (dsUserName != null)
                        break;
                }
            }
            if (dsUserName != null && dsUserName.Tables.Count > 0)
            {
                foreach (DataRow dr in dsUserName.Tables[0].Rows)
                {
                    // GetDBOwner marks rows it filters out as deleted, so only unchanged rows are
                    // owners; column 2 of sp_helpuser is the login name.
                    if (dr.RowState == DataRowState.Unchanged)
                    {
                        DBUserNames.Add(dr[2].ToString());
                    }
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::getDBOwnersForDB", "End");
            }

            return DBUserNames;
        }

        public void AddDBOwnerFromExistingDatabase(Database OldDB)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::AddDBOwnerFromExistingDatabase", "Start");
            }

            // Copying owners from a database to itself is skipped; equality is by name and server.
            if (OldDB != this)
            {
                List<string> UserNamesToAdd = getDBOwnersForDB(OldDB);

                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Database::AddDBOwnerFromExistingDatabase", "UserNamesToAdd.Count:" + UserNamesToAdd.Count);
                }

                foreach (string UserName in UserNamesToAdd)
                {
                    try
                    {
                        // Empty login names, e.g. users without a login, are skipped, and a failed
                        // grant for one login does not stop the rest.
                        if (!string.IsNullOrEmpty(UserName))
                            GrantAccess(UserName);
                    }
                    catch
                    {
                    }
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::AddDBOwnerFromExistingDatabase", "End");
            }
        }

        private static SqlCommand GetBasicSecurityCommand()
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "declare @user_name sysname " +
                                "select @user_name = SUSER_SNAME(@sid) ";
            return cmd;
        }

        private static SqlParameter BindSidParameter(SqlCommand cmd, byte[] sid)
        {
            // A null sid is rejected up front so the parameter size is always the sid's real
            // length.
            if (sid == null)
            {
                throw new ArgumentNullException("sid");
            }

            int sidLength = 0;
            if (sid != null)
            {
                sidLength = sid.Length;
            }


            // The VarBinary size equals the sid length so the full sid is sent without padding or
            // truncation.
            SqlParameter sidParam = cmd.Parameters.Add("@sid", System.Data.SqlDbType.VarBinary, sidLength);
            sidParam.Value = sid;
            return sidParam;
        }

        // grants db_owner access to the new user.
        internal void GrantAccess(string UserName)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::GrantAccess", "Start");
            }

            SqlCommand cmd = GetBasicSecurityCommand();
            // The login is granted server access, then database access, then the db_owner role, in
            // that order because each step needs the previous one.
            cmd.CommandText = "exec sp_grantlogin @UserName "
                                + "exec sp_grantdbaccess @UserName "
                                + "exec sp_addrolemember 'db_owner', @UserName";

            // The name is bound as a parameter, so no escaping is needed; 128 characters is the
            // sysname length.
            cmd.Parameters.Add("@UserName", System.Data.SqlDbType.NVarChar, 128).Value = UserName;

            beginDBOperation();


            SqlConnection sqlEmptyDBConn = new SqlConnection(ConnectionString);
            try
            {
                sqlEmptyDBConn.Open();

                sqlEmptyDBConn.ChangeDatabase(_dbName);
                cmd.Connection = sqlEmptyDBConn;
                cmd.ExecuteNonQuery();
            }
            finally
            {
                sqlEmptyDBConn.Close();
                endDBOperation();
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Database::GrantAccess", "End");
            }
        }

        public DataSet GetDBOwner()
        {
            beginDBOperation();

            SqlConnection sqlEmptyDBConn = new SqlConnection(ConnectionString);

            DataSet ds = null;

            try
            {
                sqlEmptyDBConn.Open();

                sqlEmptyDBConn.ChangeDatabase(_dbName);

                ds = SqlHelper.ExecuteDataset(sqlEmptyDBConn, CommandType.StoredProcedure, "sp_helpuser");

            }
            catch
            {
                // nothing to do here just return ds even if it is null
            }
            finally
            {
                sqlEmptyDBConn.Close();
                endDBOperation();
            }

            if (ds != null && ds.Tables.Count > 0)
            {
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    // Only rows whose role is db_owner, WSS_Content_Application_Pools or
                    // SPDataAccess are kept; all others are marked deleted, not removed, so
                    // callers must skip deleted rows.
                    if (dr[1].ToString() != "db_owner" && dr[1].ToString() != "WSS_Content_Application_Pools" && dr[1].ToString() != "SPDataAccess")
                    {
                        //Accounts assigned to the db_owner role or account Name of dbo are OK
                        //local administratotrs group are OK
                        //If the SharePoint Administrator accounts that were assigned to the database
                        dr.Delete();
                    }
                }
            }

            return ds;
        }

        /// <summary>
        /// Evaluates an SQL expression on the Database.
        /// </summary>
        /// <param name="SqlExpression">The SQL expression to evaluate.</param>
        /// <returns>The outcome of the SQL expression.</returns>
        protected bool evaluateSQL(string SqlExpression)
        {
            bool rtnValue = false;
            beginDBOperation();

            // Create a connection to T-SQL and start a database.
            SqlConnection sqlEmptyDBConn = new SqlConnection(this.ConnectionString);

            // Create a command and execute it.
            SqlCommand cmd = new SqlCommand(SqlExpression, sqlEmptyDBConn);

            try
            {
                // Set connection properties and make connection.
                cmd.Connection.Open();
                cmd.Connection.ChangeDatabase(this._dbName);
                cmd.CommandText = SqlExpression;
                SqlDataReader dr = cmd.ExecuteReader();
                dr.Read();
                // The expression must return an integer in its first column of the first row; a
                // positive value means true.
                if (dr.GetInt32(0) > 0)
                {
                    rtnValue = true;
                }
                dr.Close();
            }
            catch
            {
                //do nothing just leave the rtnvalue false
            }
            finally
            {
                sqlEmptyDBConn.Close();
                endDBOperation();
            }
            return rtnValue;
        }
        #region overloaded functions
        /// <summary>
        /// executes sql code within the current database context (the one configured in the Database.DataBaseName property of the DBContext)
        /// </summary>
        /// <param name="SQL"></param>
        public void executeSQL(ICollection SQL, bool CatchExceptions, bool UseTransaction)
        {
            executeSQL(this._dbName, SQL, CatchExceptions, UseTransaction);
        }
        #endregion
        public override bool Equals(Object obj)
        {
            return Database.Equals(obj, this);
        }

        public static bool Equals(Object objA, Object objB)
        {
            try
            {
                // Casting a non-Database or null value throws and is caught, so such comparisons
                // return false.
                Database dbA = (Database)objA;
                Database dbB = (Database)objB;

				// Two instances are equal when both name and server match, regardless of
				// credentials or pooling settings.
				if (dbA.Name == dbB.Name &&
                    dbA.ServerName == dbB.ServerName)
				{
					return true;
				}
            }
            catch
            {
            }
            return false;
        }

        public override int GetHashCode()
        {
            // The hash code stays reference based, so two equal instances can hash differently
            // when used as dictionary keys.
            return base.GetHashCode();
        }

        /// <summary>
        /// Logs an exception for an SQL operation.
        /// </summary>
        /// <param name="sqlex">The SqlException that was caught.</param>
        protected void LogException(SqlException sqlex)
        {
            // Logging failures are swallowed so reporting an SQL error never raises a second
            // exception.
            try
            {
                string logMsg = ResourceText.GetString("EXCEPTION_NUM_HAS_OCCURRED", sqlex.Number, sqlex.Message);
                ReplicatorException.LogException(ResourceText.GetString("SHORT_PRODUCT_NAME"), string.Empty, logMsg, string.Empty, string.Empty, ReplicatorException.Level.Error, ReplicatorException.LogDBErrorsToEventLog);

                // The first entry logs the overall error and each SqlError is then logged on its
                // own with procedure, server, state, class and line number.
                foreach (SqlError Error in sqlex.Errors)
                {
                    logMsg = ResourceText.GetString("MSG_NUM_PROC_SERV_SRC_STATE_SEVERITY_LINENUM", Error.Message, Error.Number,
                                                        Error.Procedure, Error.Server, Error.Source, Error.State, Error.Class, Error.LineNumber);
                    ReplicatorException.LogException(ResourceText.GetString("SHORT_PRODUCT_NAME"), string.Empty, logMsg, string.Empty, string.Empty, ReplicatorException.Level.Error, ReplicatorException.LogDBErrorsToEventLog);
                }
            }
            catch
            {
                // ignore the exception as we are just logging an exception that was raised.
            }
        }

        protected string checkForKnownSQLError(SqlException sqlex)
        {
            string returnmessage;
            // Missing database and failed login get product-specific messages; every other error
            // number returns the server message unchanged.
            switch (sqlex.Number)
            {
                case (int)SQLErrors.DatabaseMissing:
                    returnmessage = ResourceText.GetString("DB_MISSING", 
                        ResourceText.GetString("SHORT_PRODUCT_NAME"));
                    break;
                case (int)SQLErrors.LoginFailed:
                    returnmessage = ResourceText.GetString("LOGIN_FAILED_ACC_DOESNT_HAVE_ACCESS_TO_DB", 
                        ResourceText.GetString("SHORT_PRODUCT_NAME"),
                        Environment.NewLine, 
                        Thread.CurrentPrincipal.Identity.Name, 
                        ResourceText.GetString("SHORT_PRODUCT_NAME"));
                    break;
                default:
                    returnmessage = sqlex.Message;
                    break;
            }

            return returnmessage;
        }

		public void RenameDatabase(string NewDatabaseName)
		{
			try
			{
				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);
				// The connection is reset to the current name before renaming, and the stored name
				// only changes if sp_renamedb succeeded; any error leaves it unchanged and is
				// swallowed.
				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "sp_renamedb",
					new SqlParameter("@dbname", this.Name),
					new SqlParameter("@newname", NewDatabaseName));

				//set the name to the new db name
				this._dbName = NewDatabaseName;
			}
			catch
			{
			}
			finally
			{
				this.Connection.Close();
			}
		}

        /// <summary>
        /// whether the license we have is limiting the lorvevex.replicator.exe to 'preview' mode
        /// </summary>
        internal bool setLockValidUntilOnly
        {
            get
            {
                if (_setLockValidUntilOnly == null)
                {
                    // The default is false so locking is allowed when the license cannot be read.
                    _setLockValidUntilOnly = false;//we have to assume we are not licensed, so they are ok to set lock, until they run the wizard
                    
                    Type replicatorType = Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.Replicator");
                    if (replicatorType != null)
                    {
                        PropertyInfo licensePropertyInfo = replicatorType.GetProperty("License");
                        if (licensePropertyInfo != null)
                        {
                            object licenseObject = licensePropertyInfo.GetValue(this.ReplicatorObject, null);
                            Type licensedFeatureType = Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.ReplicatorLicense");
                            if (licensedFeatureType != null)
                            {
                                //for this version the only license level being checked is the database hooks mode key in the license
                                //this means that if you have a database hooks license you will not receive the locking level
                                MethodInfo enabledFeatureMethodInfo = licensedFeatureType.GetMethod("IsEnabledFeature", new Type[] { typeof(LicenseFeatureType) });
                                if (enabledFeatureMethodInfo != null)
                                {
                                    // Locking is limited to the valid-until value only when the
                                    // license does not enable the database hooks mode feature.
                                    _setLockValidUntilOnly = !(bool)enabledFeatureMethodInfo.Invoke(licenseObject, new object[] { LicenseFeatureType.AllowDatabaseHooksMode });
                                }
                            }
                        }
                    }
                }
                return (bool)_setLockValidUntilOnly;
            }
        }
    }
}
