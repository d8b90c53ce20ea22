/*
 * Wraps the replicator's own SQL Server configuration database on top of the shared Database base
 * class. It reads the stored schema version, creates the database or steps it through upgrade
 * scripts until it matches, and removes item locks and cleans up events and map families. The
 * version is read once from ReplicatorConfig and cached until ResetVersion clears the flag, and
 * CreateDatabase relies on that reset after each upgrade step. Package and map-family collections
 * come from the Lorvevex.Replicator assembly, are built through reflection on non-public
 * constructors and cached on the instance. The optional context connection supplies the connection
 * ID and publish server for them.
 */
namespace Lorvevex.Replicator.Utilities.Databases
{
    using Microsoft.ApplicationBlocks.Data;
    using Lorvevex.Common.Databases;
    using Brabefen.Connections;
        using Brabefen.Replicator;
        using Brabefen.Replicator.Data;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Reflection;

    /// <summary>
    /// Database wrapper for the replicator's own configuration database, whose name is the content
    /// database name plus REPLICATORDBPOSTFIX, so "Content1" maps to "Content1_Lorvevex".
    /// </summary>
    [DebuggerDisplay("Name = {this.Name}")]
    public class ReplicatorDatabase : Database, IDisposable
    {
        private const string REPLICATORDBPOSTFIX = "_Lorvevex";
        /// <summary>
        /// Result code from UpdateDatabaseMaintenanceLocks that markUpgrading treats as a refused
        /// lock; any other result counts as success.
        /// </summary>
        private const int REPLICATORDBMAINTLOCKFAIL = 3;
        /// <summary>
        /// May be null, as ReplicatorDatabaseConfig passes null; callers then fall back to
        /// Guid.Empty as the ID and a null publish server.
        /// </summary>
        private IConnection _connection;
        /// <summary>
        /// Version must equal this exactly, in all four parts, for IsCompatibleVersion and
        /// IsDatabaseCreated to be true.
        /// </summary>
        private const string DBSCHEMAVERSION = "7.4.9.5";
        /// <summary>
        /// Set only after a successful load from an existing database. ResetVersion clears it but
        /// leaves _version, so a read while the database is missing returns the last loaded value,
        /// or null on a fresh instance.
        /// </summary>
        private bool _versionLoaded;
        private Version _version;
        /// <summary>
        /// Built lazily by ReplicationMapFamilies and kept for the life of the instance; Dispose
        /// does not release it.
        /// </summary>
        private Brabefen.Replicator.Interfaces.IReplicationMapFamiliesCollection _replicationMapFamilies; //Type is defined in Replicator
        /// <summary>
        /// Built lazily by ReplicationPackages; Dispose disposes and clears it.
        /// </summary>
        private Brabefen.Replicator.Interfaces.IReplicationPackageCollection _replicationPackages;
        /// <summary>
        /// Set once the first Dispose call completes, so later calls skip the release.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// The base gets the derived database name, while ContextConnection is kept only for the
        /// reflection-built collections and the maintenance lock ID.
        /// </summary>
        public ReplicatorDatabase(IConnection ContextConnection, string ServerName, string SharePointDBName, bool EnableConnectionPooling)
            : base(SharePointDBName + REPLICATORDBPOSTFIX, ServerName, EnableConnectionPooling)
        {
            _connection = ContextConnection;
        }

        public IConnection ContextConnection
        {
            get
            {
                return _connection;
            }
        }
        /// <summary>
        /// The schema version this code expects.
        /// </summary>
        public override Version SchemaVersion
        {
            get
            {
                return new Version(DBSCHEMAVERSION);
            }
        }

        /// <summary>
        /// Only clears the flag; the next Version read reloads from the database if it exists.
        /// CreateDatabase calls this after each upgrade step so its loop sees the new version.
        /// </summary>
        public void ResetVersion()
        {
            _versionLoaded = false;
        }

        /// <summary>
        /// Default Version, 0.0 with build and revision undefined; IsValidVersion compares the
        /// cached version against it.
        /// </summary>
        private static Version _emptyVersion = new Version();
        /// <summary>
        /// Loads only while not yet loaded and DatabaseExists is true, then serves the cached value
        /// until ResetVersion.
        /// </summary>
        public override Version Version
        {
            get
            {
                if (!_versionLoaded && this.DatabaseExists)
                {
                    _version = loadVersion();
                    _versionLoaded = true;
                }
                return _version;
            }
        }

        /// <summary>
        /// Reads the Version column from ReplicatorConfig over an explicitly opened connection.
        /// Failures are logged at Information level with both stack traces and rethrown, and the
        /// finally block closes the connection and ends the DB operation in either case.
        /// </summary>
        private Version loadVersion()
        {
            string versionString;
            Version version = new Version();
            try
            {
                this.beginDBOperation();

                // Open the connection
                this.Connection.Open();

                versionString = (string)SqlHelper.ExecuteScalar(this.Connection, System.Data.CommandType.Text, "SELECT Version FROM ReplicatorConfig");
                if (string.IsNullOrEmpty(versionString))
                    versionString = "0.0.0.0";
                // new Version throws on a malformed string, such as one with a non-numeric part,
                // and that lands in the catch below.
                version = new Version(versionString);
            }
            catch (Exception ex)
            {
                // The outer part records Environment.StackTrace, the current call stack, while the
                // inner part records the inner exception's own StackTrace.
                string message = ex.Message + Environment.NewLine + Environment.NewLine;
                message += "Stack Trace: " + Environment.NewLine;
                message += Environment.StackTrace + Environment.NewLine + Environment.NewLine;
                if (ex.InnerException != null)
                {
                    message += ex.InnerException.Message + Environment.NewLine + Environment.NewLine;
                    message += "Stack Trace: " + Environment.NewLine;
                    message += ex.InnerException.StackTrace + Environment.NewLine + Environment.NewLine;
                }
                ReplicatorException.LogException("Lorvevex Replicator", "Load Schema Version " + Environment.NewLine + message, ReplicatorException.Level.Information, true);
                // CreateDatabase swallows this when it captures its return value, but its next
                // IsCompatibleVersion check loads again and lets the same failure through.
                throw;
            }
            finally
            {
                // Close the connection
                this.Connection.Close();
                this.endDBOperation();
            }
            return version;
        }

        public bool IsCompatibleVersion
        {
            get
            {
                Version schemaVersion = new Version(ReplicatorDatabase.DBSCHEMAVERSION);
                Version version = this.Version;

                if ((version != null) && (version == schemaVersion))
                    return true;

                return false;
            }
        }

        public bool IsValidVersion
        {
            get
            {
                return !(this.Version == ReplicatorDatabase._emptyVersion);
            }
        }

        /// <summary>
        /// Inserts the ReplicatorConfig row a fresh database starts with, stamped with the current
        /// schema version so later IsCompatibleVersion checks pass without any upgrade script.
        /// </summary>
        private void addInitialSettings(string dbName)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicatorDatabase::AddInitialSettings", "Start");
            }
            Version version = new Version(ReplicatorDatabase.DBSCHEMAVERSION);

            string insertInitialConfig;
            // Literal SQL from fixed values only. The schema version, Guid.Empty for the three ID
            // columns and empty strings for text, with telemetry starting on (1), minimal hooks
            // mode and KPI push off (0), and GETUTCDATE() for both KPI push timestamps; the 21
            // values line up with the 21 columns.
            insertInitialConfig = "INSERT INTO ReplicatorConfig (" +
                "Version, FarmState, FarmStateChangeEngine, UNCPath, UNCUserName, UNCPassword, LocalAdminUserName, " +
                "LocalAdminPassword, EnableTelemetry, EnableMinimalHooksMode, AdminFarmName, AdminFarmID, " +
                "FarmID, FarmSettingsProxyWebAppID, FarmFriendlyName, " +
                "AdminFarmReportingEmailAddresses, TornenorUserName, TornenorPassword, EnableKPIPushToMonitor, LastAttemptKPIPushToMonitor, LastSuccessKPIPushToMonitor) " +
                "VALUES (N'" + version + "', 0, '','','','','','', 1, 0, '',  '" + Guid.Empty + "', '" + Guid.Empty + "', '" + 
                Guid.Empty + "', '" + string.Empty + "', '" + string.Empty + "', '" + string.Empty + "', '" + string.Empty + "', 0, GETUTCDATE(), GETUTCDATE())";
            // dbName is this database's own name, as createReplicatorDB passes this.Name.
            this.executeSQL(dbName, new string[] { insertInitialConfig }, false, true);

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicatorDatabase::AddInitialSettings", "End");
            }
        }

        /// <summary>
        /// Builds a new database from the Replicator.sql script set, then inserts the initial
        /// config row and copies owners from CopyDatabase, in that order: the insert needs the
        /// tables the scripts create.
        /// </summary>
        private void createReplicatorDB(Database CopyDatabase, bool Overwrite)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicatorDatabase::CreateReplicatorDB", "Start");
            }
            // The scripts are looked up in the Lorvevex.Replicator assembly under this prefix and
            // name, not in the calling assembly.
            Assembly currentAssembly = Assembly.Load("Lorvevex.Replicator");
            ICollection dbScripts = getSQLScripts(currentAssembly, "Brabefen.Replicator.Utilities.Databases.DBScripts.Replicator.", "Replicator.sql");
            
            createDatabase(CopyDatabase, dbScripts, Overwrite, false); //create from scratch with new DB to connect to
            // Fixed pauses of 1 and then 5 seconds separate creation, the config insert and the
            // owner copy, so a fresh creation takes at least 6 seconds on top of the SQL work.
            System.Threading.Thread.Sleep(1000);
            addInitialSettings(this.Name);
            System.Threading.Thread.Sleep(5000);
            AddDBOwnerFromExistingDatabase(CopyDatabase); //add ownertype for datapump, used when upgrading, fresh install needs a call to the add sql
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicatorDatabase::CreateReplicatorDB", "End");
            }
        }

        /// <summary>
        /// Brings the database to SchemaVersion: a compatible one is left alone, a missing one is
        /// created from scratch, and an existing older one is upgraded one script at a time, with
        /// VerifyDBPermissions run on every path.
        /// </summary>
        public Version CreateDatabase(Database CopyDatabase, bool Overwrite)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicatorDatabase::CreateDatabase", "Start");
            }
            Version Backup = new Version();
            try
            {
                Backup = this.Version;
            }
            catch
            {

            }

            // Reads Version again; if the read above threw, _versionLoaded is still false, so the
            // load is retried and a repeated failure now propagates.
            if (!IsCompatibleVersion)
            {
                if (!DatabaseExists)
                {
                    createReplicatorDB(CopyDatabase, Overwrite);
                }
                else
                {
                    // Each pass runs the script named after the current version and then rereads
                    // it; the loop ends only when a script leaves the stored version equal to
                    // DBSCHEMAVERSION, or when a step throws.
                    while (!IsCompatibleVersion)
                    {
                        string UpVersionNo = Version.ToString().Replace(".", "");
                        //run the one off upgrades required to update
                        try
                        {
                            Assembly currentAssembly = System.Reflection.Assembly.Load("Lorvevex.Replicator");
                            ICollection dbScripts = getSQLScripts(currentAssembly, "Brabefen.Replicator.Utilities.Databases.DBScripts.Replicator.", "ReplicatorUpdate" + UpVersionNo + ".sql");
                            executeSQL(Name, dbScripts, false, true);
                        }
                        catch
                        {
                            // Any failure loading or running the step becomes a
                            // ReplicatorException naming the database, its current version and the
                            // expected one; the caught exception itself is discarded.
                            string exceptionMessage = Brabefen.Replicator.Utilities.ResourceText.GetString("UNABLE_TO_UPGRADE", new object[3] { this.Name, this.Version, this.SchemaVersion });
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("ReplicatorDatabase::CreateDatabase", "Error:" + exceptionMessage);
                            }
                            throw new ReplicatorException(exceptionMessage, false, true);
                        }

                        // Every upgrade step waits 5 seconds and copies owners again, so moving
                        // across three scripts costs at least 15 seconds.
                        System.Threading.Thread.Sleep(5000);
                        AddDBOwnerFromExistingDatabase(CopyDatabase); //add ownertype for datapump, used when upgrading, fresh install needs a call to the add sql
                        ResetVersion(); //Refresh the detection of the version.
                    }
                }
            }
                // Runs whether the database was created, upgraded or already compatible.
                VerifyDBPermissions(CopyDatabase);
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicatorDatabase::CreateDatabase", "End");
            }
            // The pre-upgrade version: null if the database was missing on a fresh instance, 0.0
            // if the first read threw, otherwise the loaded value.
            return Backup;
        }

        /// <summary>
        /// Stamp the SharePoint version number into the Replicator configuration database
        /// </summary>
        public void stampVersion(string Version)
        {
            // The DAL is created per call and disposed by the using block after the single stamp.
            using (ReplicatorConfigDAL replicatorConfig = new ReplicatorConfigDAL(this, this.Impersonator))
            {
                replicatorConfig.StampWSSVersion(Version);
            }
        }

        /// <summary>
        /// Mark the replicators upgrade lock on the Replicator config database
        /// </summary>
        public bool markUpgrading(string EngineName)
        {
            // Starts true and turns false only when the lock update returns
            // REPLICATORDBMAINTLOCKFAIL; a missing type, property or settings object, or any
            // exception, leaves it true.
            bool success = true;
            try
            {
                //Unnecessary coupling, some inheritance
                Type replicatorType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.Replicator");
                // Walks Replicator.ReplicatorConnection on ReplicatorObject, then that
                // connection's ReplicatorConfigDatabase, so the lock is written to the
                // replicator's config database, which need not be this instance.
                if (replicatorType != null)
                {
                    PropertyInfo replicatorConnectionProperty = replicatorType.GetProperty("ReplicatorConnection");
                    if (replicatorConnectionProperty != null)
                    {
                        object replicatorConnectionObj = replicatorConnectionProperty.GetValue(this.ReplicatorObject, null);
                        if (replicatorConnectionObj != null)
                        {
                            Type replicatorConnectionType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Brabefen.Connections.Replicator.Connection");
                            if (replicatorConnectionType != null)
                            {
                                PropertyInfo replicatorConfigDatabaseProperty = replicatorConnectionType.GetProperty("ReplicatorConfigDatabase");
                                if (replicatorConfigDatabaseProperty != null)
                                {
                                    ReplicatorDatabase tempDB = (ReplicatorDatabase)replicatorConfigDatabaseProperty.GetValue(replicatorConnectionObj, null);
                                    using (ReplicatorConfigDAL replicatorConfig = new ReplicatorConfigDAL(tempDB, this.Impersonator))
                                    {
                                        ReplicatorSettings settings = null;
                                        PropertyInfo settingsProperty = replicatorType.GetProperty("Settings");
                                        if (settingsProperty != null)
                                        {
                                            settings = (ReplicatorSettings)settingsProperty.GetValue(this.ReplicatorObject, null);
                                            if (settings != null)
                                            {
                                                // The lock is keyed by the context connection's ID,
                                                // or Guid.Empty without one, and carries the
                                                // configured DatabaseCreationTimeout, local
                                                // DateTime.Now and the engine name.
                                                int Result = replicatorConfig.UpdateDatabaseMaintenanceLocks(ContextConnection != null ? ContextConnection.Id : Guid.Empty, settings.GeneralSettings.DatabaseCreationTimeout, DateTime.Now, EngineName);
                                                // On any other result the method waits 5 seconds
                                                // before returning true.
                                                if (Result == REPLICATORDBMAINTLOCKFAIL)
                                                {
                                                    success = false;
                                                }
                                                else { System.Threading.Thread.Sleep(5000); } //famous last words
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                //Swallow...            
            }
            return success;
        }

        /// <summary>
        /// Fetches the unprocessed packages.
        /// </summary>
        public Brabefen.Replicator.Interfaces.IReplicationPackageCollection getUnprocessedReplicationPackages(Guid ConnectionId)
        {
            // Builds a fresh, uncached collection through the non-public six-argument constructor
            // with flags true, false, false, then refreshes it; null comes back if the type or
            // constructor cannot be found.
            try
            {
                Brabefen.Replicator.Interfaces.IReplicationPackageCollection replicationPackages = null;
                Type replicationPackagesType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.ReplicationPackageCollection");
                if (replicationPackagesType != null)
                {
                    Type replicatorType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.Replicator");
                    // The parameter types must match the constructor exactly and in order, or
                    // GetConstructor returns null and so does this method.
                    ConstructorInfo replicationPackageConstructor = replicationPackagesType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null,
                        new Type[] { replicatorType, typeof(ReplicatorDatabase), typeof(Guid), typeof(bool), typeof(bool), typeof(bool) }, null);
                    if (replicationPackageConstructor != null)
                        replicationPackages = (Brabefen.Replicator.Interfaces.IReplicationPackageCollection)replicationPackageConstructor.Invoke(new object[] { this.ReplicatorObject, this, ConnectionId, true, false, false });
                }

                if (replicationPackages != null) //load all map families so we can go offline without losing the mass of packages we fetched.
                    replicationPackages.Refresh();
                return replicationPackages;
            }
            catch (ApplicationException ex)
            {
                // Invoke wraps constructor failures in TargetInvocationException, which derives
                // from ApplicationException, so they reach this handler too; its generic message
                // is reused and the real cause survives as the inner exception.
                Exception iex = null;
                if (ex.InnerException != null) { iex = ex.InnerException; }
                throw new ReplicatorException(ex.Message, iex);
            }
        }

        /// <summary>
        /// Same construction as getUnprocessedReplicationPackages but with flags false, true, true,
        /// and limited to one server.
        /// </summary>
        public Brabefen.Replicator.Interfaces.IReplicationPackageCollection getPackagesThatNeedConnectionUpdates(Guid ConnectionId, int ServerId)
        {
            try
            {
                Brabefen.Replicator.Interfaces.IReplicationPackageCollection replicationPackages = null;
                Type replicationPackagesType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.ReplicationPackageCollection");
                if (replicationPackagesType != null)
                {
                    Type replicatorType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.Replicator");
                    ConstructorInfo replicationPackageConstructor = replicationPackagesType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null,
                        new Type[] { replicatorType, typeof(ReplicatorDatabase), typeof(Guid), typeof(bool), typeof(bool), typeof(bool) }, null);
                    if (replicationPackageConstructor != null)
                        replicationPackages = (Brabefen.Replicator.Interfaces.IReplicationPackageCollection)replicationPackageConstructor.Invoke(new object[] { this.ReplicatorObject, this, ConnectionId, false, true, true });
                }

                if (replicationPackages != null)
                {
                    // Set before Refresh so the refresh runs with the filter already in place.
                    replicationPackages.ConnectionUpdateFilter = ServerId;
                    replicationPackages.Refresh();
                }
                return replicationPackages;
            }
            catch (ApplicationException ex)
            {
                Exception iex = null;
                if (ex.InnerException != null) { iex = ex.InnerException; }
                throw new ReplicatorException(ex.Message, iex);
            }
        }

        internal Brabefen.Replicator.Interfaces.IReplicationMapFamiliesCollection ReplicationMapFamilies
        {
            get
            {
                try
                {
                    // Built on first read and cached; if any type or constructor lookup fails the
                    // field stays null, null is returned, and the next read tries again.
                    if (this._replicationMapFamilies == null)
                    {
                        Type replicationMapFamiliesType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamiliesCollection");
                        if (replicationMapFamiliesType != null)
                        {
                            Type publishServerType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.PublishServer");
                            Type replicatorType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.Replicator");
                            Type baseObjectType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.BaseObject");
                            // Constructor arguments in order are the replicator object, the
                            // publish server, this database and a null BaseObject.
                            ConstructorInfo replicationMapFamiliesConstructor = replicationMapFamiliesType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null,
                                new Type[] { replicatorType, publishServerType, typeof(ReplicatorDatabase), baseObjectType }, null);
                            if (replicationMapFamiliesConstructor != null)
                            {
                                Type connectionType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Brabefen.Connections.SOM.Connection");
                                if (connectionType != null)
                                {
                                    PropertyInfo publishServerProperty = connectionType.GetProperty("PublishServer");
                                    // The publish server is read by reflection from the context
                                    // connection as a SOM connection; with no context connection
                                    // it is null.
                                    object publishServer = _connection!=null ? publishServerProperty.GetValue(_connection, null) : null;

                                    this._replicationMapFamilies = (Brabefen.Replicator.Interfaces.IReplicationMapFamiliesCollection)replicationMapFamiliesConstructor.Invoke(
                                        new object[] { this.ReplicatorObject, publishServer, this, null });
                                }
                            }
                        }
                    }
                    return this._replicationMapFamilies;
                }
                catch (ApplicationException ex)
                {
                    Exception iex = null;
                    if (ex.InnerException != null) { iex = ex.InnerException; }
                    // As in getUnprocessedReplicationPackages, reflection failures arrive as
                    // ApplicationException and are rewrapped with their inner exception.
                    throw new ReplicatorException(ex.Message, iex);
                }
            }
        }

        public Brabefen.Replicator.Interfaces.IReplicationPackageCollection ReplicationPackages
        {
            get
            {
                try
                {
                    // Cached like ReplicationMapFamilies and built with flags false, true, false
                    // and the context connection's ID or Guid.Empty; unlike the two get methods
                    // above, no Refresh is called.
                    if (this._replicationPackages == null)
                    {
                        Guid connectionId = Guid.Empty;
                        if (_connection != null)
                        {
                            connectionId = this._connection.Id;
                        }
                        Type replicationPackagesType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.ReplicationPackageCollection");
                        if (replicationPackagesType != null)
                        {
                            Type replicatorType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.Replicator");
                            ConstructorInfo replicationPackageConstructor = replicationPackagesType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null,
                                new Type[] { replicatorType, typeof(ReplicatorDatabase), typeof(Guid), typeof(bool), typeof(bool), typeof(bool) }, null);
                            if (replicationPackageConstructor != null)
                            {
                                this._replicationPackages = (Brabefen.Replicator.Interfaces.IReplicationPackageCollection)replicationPackageConstructor.Invoke(new object[] { this.ReplicatorObject, this, connectionId, false, true, false });
                            }
                        }
                    }
                    return this._replicationPackages;
                }
                catch (ApplicationException ex)
                {
                    Exception iex = null; //ApplicationException is a bit ambiguous
                    if (ex.InnerException != null) { iex = ex.InnerException; }
                    throw new ReplicatorException(ex.Message, iex); //better we get a real exception type
                }
            }
        }

        public void CopyClassifications(List<Brabefen.Replicator.Interfaces.IClassification> Classifications)
        {
            // One DAL serves the whole list, with one UpdateSingleClassification call per item; an
            // empty list writes nothing.
            using (ClassificationsDAL dal = new ClassificationsDAL(this, this.Impersonator))
            {
                foreach (Brabefen.Replicator.Interfaces.IClassification classification in Classifications)
                {
                    dal.UpdateSingleClassification(classification);
                }
            }
        }
        
        public void UpdateReplicationMapFamily(Brabefen.Replicator.Interfaces.IReplicationMapFamily MapFamily, Brabefen.Entities.IEntity MapFamilyOwner)
        {
            // Upserts MapFamily into the cached map families: found by LocalFamilyId or added when
            // absent, then its settable fields are copied and saved once through Update.
            Brabefen.Replicator.Interfaces.IReplicationMapFamily tempMapFamily = null;
            try
            {
                tempMapFamily = this.ReplicationMapFamilies.GetMapFamilyByLocalId(MapFamily.LocalFamilyId);
            }
            catch (KeyNotFoundException) //just as expected, swallow
            {
            }

            // A KeyNotFoundException and a null result both mean the family is new.
            if (tempMapFamily == null)
            {
                // Only a newly added family takes Id, CreationWebApplicationId, the owner and Type
                // from the source; an existing one keeps its own values for these.
                tempMapFamily = this.ReplicationMapFamilies.Add(MapFamily.LocalFamilyId, MapFamily.Id, MapFamily.CreationWebApplicationId, MapFamilyOwner, MapFamily.Type);
            }

            tempMapFamily.Enabled = MapFamily.Enabled;
            tempMapFamily.Name = MapFamily.Name;
            tempMapFamily.ScheduleType = MapFamily.ScheduleType;
            tempMapFamily.ReplicationSchedule = MapFamily.ReplicationSchedule;
            //This was causing entities that could not be selected for the batch to be removed from the list.  Now we set the allow map events bit which
            //force having all children.
            bool tempMapEvents = true;
            // The root map's non-public AllowMapEvents value is saved here and written back after
            // ReplicationGroup is assigned, so the caller's map ends with its original setting;
            // without the property the assignment runs unchanged.
            System.Reflection.PropertyInfo tempMapEventsProperty = MapFamily.RootReplicationMap.GetType().GetProperty("AllowMapEvents", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (tempMapEventsProperty != null)
            {
                tempMapEvents = (bool)tempMapEventsProperty.GetValue(MapFamily.RootReplicationMap, null);
                tempMapEventsProperty.SetValue(MapFamily.RootReplicationMap, this is ReplicatorDatabaseConfig, null); //if its config mapfamilies need to  be loaded with allow map events, otherwise its the replicators job and it will be empty when config request.
            }
            tempMapFamily.ReplicationGroup = MapFamily.ReplicationGroup;
            if (tempMapEventsProperty != null)
                tempMapEventsProperty.SetValue(MapFamily.RootReplicationMap, tempMapEvents, null);
            tempMapFamily.RepositoryId = MapFamily.RepositoryId;
            tempMapFamily.PackageFileFormat = MapFamily.PackageFileFormat;
            tempMapFamily.MaxEventCount = MapFamily.MaxEventCount;
            tempMapFamily.AnchorRepositoryId = MapFamily.AnchorRepositoryId;

            tempMapFamily.Update();
        }
        public void DeleteMapFamily(Guid LocalFamilyId)
        {
            // Deletes by LocalFamilyId straight through the DAL; the cached ReplicationMapFamilies
            // collection is not touched.
            using (ReplicationObjectsDAL dal = new ReplicationObjectsDAL(this, this.Impersonator))
            {
                dal.DeleteMapFamily(LocalFamilyId);
            }
        }

        internal bool IsDatabaseCreated
        {
            get
            {
                // True only when the database holds exactly SchemaVersion, so an existing older
                // database reports false; reading it may load the version from the database.
                bool retVal = false;
                Version version = this.Version;
                if (version != null)
                {
                    retVal = version == this.SchemaVersion;
                }
                return retVal;
            }
        }
        public void CleanupSharePointEvents()
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicatorDatabase::CleanupSharePointEvents", "Start");
            }
            // beginDBOperation sits before the try here, so endDBOperation runs only if it
            // succeeded, whereas the lock methods below begin inside the try.
            beginDBOperation();
            try
            {
                if (this.IsDatabaseCreated)
                {
                    // Runs the CleanUpSharePointEvents stored procedure with no parameter values;
                    // on an incompatible or missing database nothing runs.
                    Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteNonQuery(this.Connection, "CleanUpSharePointEvents", new object[0]);
                }
            }
            finally
            {
                endDBOperation();
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicatorDatabase::CleanupSharePointEvents", "End");
            }
        }

        /// <summary>
        /// Walks every map family and calls deleteInternal on each one that IsMapFamilyOrphaned
        /// reports false for: it is true while a publish server still lists the family. It then
        /// saves the collection once with update(false, false, false).
        /// </summary>
        public void CleanupOrphanedMapFamilies()
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicatorDatabase::CleanupOrphanedMapFamilies", "Start");
            }

            Assembly currentAssembly = System.Reflection.Assembly.Load("Lorvevex.Replicator");

            foreach (Brabefen.Replicator.Interfaces.IReplicationMapFamily deleteMapFamily in this.ReplicationMapFamilies)
            {
                // If the Replicator type or IsMapFamilyOrphaned cannot be found, orphaned stays
                // false and deleteInternal is invoked on every family.
                bool orphaned = false;
                Type replicatorType = currentAssembly.GetType("Lorvevex.Replicator.Replicator");
                if (replicatorType != null)
                {
                    MethodInfo orphanedMethod = replicatorType.GetMethod("IsMapFamilyOrphaned", BindingFlags.Instance | BindingFlags.NonPublic, null,
                        new Type[] { typeof(Guid) }, null);
                    if (orphanedMethod != null)
                    {
                        orphaned = (bool)orphanedMethod.Invoke(this.ReplicatorObject, new object[] { deleteMapFamily.LocalFamilyId });
                    }
                }

                if (!orphaned)
                {
                    Type mapFamilyType = currentAssembly.GetType("Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily");
                    if (mapFamilyType != null)
                    {
                        MethodInfo removeMethod = mapFamilyType.GetMethod("deleteInternal", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (removeMethod != null)
                        {
                            removeMethod.Invoke(deleteMapFamily, null);
                        }
                    }
                }
            }

            // If the collection type or its update method cannot be found, the deleteInternal
            // calls from the loop are never saved by this method.
            Type mapFamilyCollectionType = currentAssembly.GetType("Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamiliesCollection");
            if (mapFamilyCollectionType != null)
            {
                MethodInfo updateMethod = mapFamilyCollectionType.GetMethod("update", BindingFlags.Instance | BindingFlags.NonPublic, null,
                    new Type[] { typeof(bool), typeof(bool), typeof(bool) }, null);
                if (updateMethod != null)
                {
                    updateMethod.Invoke(this.ReplicationMapFamilies, new object[] { false, false, false });
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicatorDatabase::CleanupOrphanedMapFamilies", "End");
            }
        }

        public void RemoveAllItemLocks(Guid VirtualServerID)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicatorDatabase::RemoveAllItemLocks", "Start");
            }
            // Beginning inside the try means endDBOperation runs even when beginDBOperation
            // throws.
            try
            {
                this.beginDBOperation();
                // Clears locks for one virtual server, passing the base's setLockValidUntilOnly as
                // @OnlySetLockValidUntil.
                Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "removeAllItemLocks",
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@OnlySetLockValidUntil", this.setLockValidUntilOnly));
            }
            catch (SqlException ex)
            {
                // SqlExceptions are traced, logged as warnings and rethrown; other exceptions are
                // only traced and rethrown, and the End trace is written only on success.
                if (GeneralSettings.TraceError)
                {
                    GeneralSettings.TraceExecution("ReplicatorDatabase::RemoveAllItemLocks", "Error:" + ex.ToString());
                }
                ReplicatorException.LogWarningException(ex);
                throw;
            }
            catch (Exception E)
            {
                if (GeneralSettings.TraceError)
                {
                    GeneralSettings.TraceExecution("ReplicatorDatabase::RemoveAllItemLocks", "Error:" + E.ToString());
                }
                throw;
            }
            finally
            {
                this.endDBOperation();
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicatorDatabase::RemoveAllItemLocks", "End");
            }
        }
        public void RemoveStaleItemLocks(Guid VirtualServerID)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicatorDatabase::RemoveStaleItemLocks", "Start");
            }
            try
            {
                this.beginDBOperation();
                // Same structure and error handling as RemoveAllItemLocks, but calls
                // removeStaleItemLocks with only @VirtualServerID.
                Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "removeStaleItemLocks", new SqlParameter("@VirtualServerID", VirtualServerID));
            }
            catch (SqlException ex)
            {
                if (GeneralSettings.TraceError)
                {
                    GeneralSettings.TraceExecution("ReplicatorDatabase::RemoveStaleItemLocks", "Error:" + ex.ToString());
                }
                ReplicatorException.LogWarningException(ex);
                throw;
            }
            catch (Exception E)
            {
                if (GeneralSettings.TraceError)
                {
                    GeneralSettings.TraceExecution("ReplicatorDatabase::RemoveStaleItemLocks", "Error:" + E.ToString());
                }
                throw;
            }
            finally
            {
                this.endDBOperation();
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicatorDatabase::RemoveStaleItemLocks", "End");
            }
        }

        public void CreatePackagesForConnection(Guid ConnectionId)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Generate Packages", "Start Database", this.Name);
            }
            using (Brabefen.Replicator.Data.ReplicationPackagesDAL dal = new Brabefen.Replicator.Data.ReplicationPackagesDAL(this, this.Impersonator))
            {
                try
                {
                    // Failures are logged and swallowed, so the caller cannot tell whether any
                    // packages were created.
                    dal.CreateReplicationPackagesForAServer(ConnectionId);
                }
                catch (Exception ex)
                {
                    ReplicatorException.LogException(ex, "CreateReplicationPackages");
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Generate Packages", "End Database", this.Name);
            }
        }

        public virtual void Unlock(Guid OwnerId)
        {
            using (ReplicationPackagesDAL replicationPackagesDAL = new ReplicationPackagesDAL(this, this.Impersonator))
            {
                // Virtual; removes the item lock held by OwnerId through a per-call
                // ReplicationPackagesDAL.
                replicationPackagesDAL.RemoveItemLock(OwnerId);
            }
        }

        public override void Dispose()
        {
            // Disposes and clears the cached packages, with base.Dispose in a finally so the base
            // is released even if that throws; the map families cache is not disposed. _disposed
            // is set only after both return, so if base.Dispose throws, a later call tries again.
            if (!this._disposed)
            {
                try
                {
                    if (this._replicationPackages != null)
                    {
                        _replicationPackages.Dispose();
                        _replicationPackages = null;
                    }

                }
                finally
                {
                    //Allow the base to mark itself disposed.
                    base.Dispose();
                }
            }
            //Single set.
            _disposed = true;
        }
    }
}
