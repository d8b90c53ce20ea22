/*
 * Runs the replicator service inside this process against a replicator database made afresh for
 * each test, and checks the engine state it records. The constructor points the process at this
 * run's configuration database, recreates the matching database on the PostgreSQL server, runs the
 * replicator's SQL scripts in it and adds one ReplicatorConfig row. The test calls OnStart and
 * OnStop through a subclass and, in between, polls this machine's row in ReplicationEngines.
 * Dispose closes the database, empties Npgsql's connection pools and drops the database.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Lorvevex.Common.Databases;
using Microsoft.ApplicationBlocks.Data;
using Npgsql;
using Xunit;

namespace Lorvevex.Replicator.Service.Tests
{
    public class ReplicatorServiceTests : IDisposable
    {
        /// <summary>The stand-in farm's configuration database of this test run.</summary>
        private static readonly string ConfigDatabaseName = "lorvevex_service_" + System.Diagnostics.Process.GetCurrentProcess().Id;

        /// <summary>The replicator database (the name plus _Lorvevex), made as ReplicatorDatabase does.</summary>
        private class ScriptDatabase : Database
        {
            public ScriptDatabase() : base(ConfigDatabaseName + "_Lorvevex", "127.0.0.1", false, 120) { }

            public ICollection ReplicatorScripts()
            {
                // The scripts are resources of the Lorvevex.Replicator assembly, picked by the
                // prefix and file name given; the constructor runs each returned batch in turn.
                return getSQLScripts(Assembly.Load("Lorvevex.Replicator"), "Brabefen.Replicator.Utilities.Databases.DBScripts.Replicator.", "Replicator.sql");
            }
        }

        /// <summary>Exposes the service's start and stop, as the service control manager calls them.</summary>
        private class HostedService : ReplicatorService
        {
            /// <summary>
            /// OnStart gets an empty argument array, as when the service is started with no
            /// parameters.
            /// </summary>
            public void Start() { this.OnStart(new string[0]); }
            public void Stop() { this.OnStop(); }
        }

        private readonly ScriptDatabase _database;

        public ReplicatorServiceTests()
        {
            // These are set in the instance constructor, so each test's environment is in place
            // before any replicator object is made.
            Environment.SetEnvironmentVariable("SPSTUB_CONFIGDATABASENAME", ConfigDatabaseName);
            // A SharePoint 12 farm: later versions take the utility engine's jobs from the
            // version-specific assembly Brabefen.Replicator.WSS40, which no part builds.
            Environment.SetEnvironmentVariable("SPSTUB_BUILDVERSION", "12.0.4518.1016");
            // Dropping first clears a database left by an earlier run with the same process ID,
            // and WITH (FORCE) ends any sessions still on it that would otherwise block the drop.
            adminCommand("DROP DATABASE IF EXISTS " + ConfigDatabaseName + "_lorvevex WITH (FORCE)");
            adminCommand("CREATE DATABASE " + ConfigDatabaseName + "_lorvevex");
            this._database = new ScriptDatabase();
            // Each batch runs as its own command on the same connection, in the order the
            // resources were listed.
            foreach (string batch in this._database.ReplicatorScripts())
            {
                SqlHelper.ExecuteNonQuery(this._database.Connection, CommandType.Text, batch);
            }
            // One configuration row with a fixed version string, with each of the other four
            // columns set to 0.
            SqlHelper.ExecuteNonQuery(this._database.Connection, CommandType.Text,
                "INSERT INTO ReplicatorConfig (Version, FarmState, EnableTelemetry, EnableMinimalHooksMode, EnableKPIPushToMonitor) VALUES (@Version, 0, 0, 0, 0)",
                new SqlParameter("@Version", "7.4.9.5"));
        }

        private static void adminCommand(string sql)
        {
            // LORVEVEX_POSTGRESQL replaces the default local connection string only when it is set
            // and not empty.
            string server = Environment.GetEnvironmentVariable("LORVEVEX_POSTGRESQL");
            NpgsqlConnectionStringBuilder admin = new NpgsqlConnectionStringBuilder(string.IsNullOrEmpty(server) ? "Host=127.0.0.1;Port=5432;Username=lorvevex;Password=lorvevex" : server);
            // The commands connect to the postgres maintenance database, because a session cannot
            // drop the database it is connected to.
            admin.Database = "postgres";
            using (NpgsqlConnection connection = new NpgsqlConnection(admin.ConnectionString))
            {
                connection.Open();
                new NpgsqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // Closing the test's connection and clearing Npgsql's pools first leaves no idle
            // connection of this process on the database when it is dropped.
            this._database.Dispose();
            NpgsqlConnection.ClearAllPools();
            adminCommand("DROP DATABASE IF EXISTS " + ConfigDatabaseName + "_lorvevex WITH (FORCE)");
        }

        /// <summary>
        /// OnStart runs the engine of this machine on a pool thread (registered in the configuration
        /// database, started under the refusing licence's single engine) until OnStop ends it, and the
        /// engine is recorded as stopped.
        /// </summary>
        [Fact]
        public void StartRunsTheEngineUntilStopRecordsItStopped()
        {
            HostedService service = new HostedService();
            service.Start();
            DateTime until = DateTime.UtcNow.AddMinutes(2);
            // This polls every 200 ms for up to two minutes. engineState gives null until the
            // engine's row exists, and null never equals Started, so the loop keeps waiting.
            while (engineState() != (int)ReplicationEngine.EngineState.Started && DateTime.UtcNow < until)
            {
                System.Threading.Thread.Sleep(200);
            }
            Assert.Equal((int)ReplicationEngine.EngineState.Started, engineState());
            // A second look two seconds later shows that the engine stays Started and does not
            // stop soon after starting.
            System.Threading.Thread.Sleep(2000);
            Assert.Equal((int)ReplicationEngine.EngineState.Started, engineState());

            service.Stop();

            // The state is read right after Stop returns, with no wait, so Stopped must already be
            // written by then.
            Assert.Equal((int)ReplicationEngine.EngineState.Stopped, engineState());
        }

        private int? engineState()
        {
            object state = SqlHelper.ExecuteScalar(this._database.Connection, CommandType.Text,
                "SELECT EngineState FROM ReplicationEngines WHERE EngineName = @Name", new SqlParameter("@Name", Environment.MachineName));
            // ExecuteScalar gives null when no row matches and DBNull when EngineState is NULL,
            // and both become null here; any other value is converted, e.g. a stored 1 gives 1.
            return state == null || state is DBNull ? (int?)null : Convert.ToInt32(state);
        }
    }
}
