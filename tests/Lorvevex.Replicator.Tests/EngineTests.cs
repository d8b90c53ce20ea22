using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;
using Brabefen.Replicator.KPI;
using Lorvevex.Common;
using Lorvevex.Common.Databases;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.WorkItems;
using Microsoft.ApplicationBlocks.Data;
using Microsoft.SharePoint.Administration;
using Npgsql;
using Xunit;

namespace Lorvevex.Replicator.Tests
{
    /// <summary>
    /// The stand-in farm's configuration database named for this test run, and its replicator
    /// database (the name plus _Lorvevex) made from the product's embedded Replicator.sql on the
    /// PostgreSQL server that the setting Lorvevex.PostgreSQL names, 127.0.0.1 by default.
    /// </summary>
    public class EngineDatabaseFixture : IDisposable
    {
        public static readonly string ConfigDatabaseName = "lorvevex_engine_" + System.Diagnostics.Process.GetCurrentProcess().Id;

        /// <summary>Reaches the scripts as ReplicatorDatabase does (Database.getSQLScripts).</summary>
        private class ScriptDatabase : Database
        {
            public ScriptDatabase() : base(ConfigDatabaseName + "_Lorvevex", "127.0.0.1", false, 120) { }

            public ICollection ReplicatorScripts()
            {
                return getSQLScripts(Assembly.Load("Lorvevex.Replicator"), "Brabefen.Replicator.Utilities.Databases.DBScripts.Replicator.", "Replicator.sql");
            }
        }

        public EngineDatabaseFixture()
        {
            Environment.SetEnvironmentVariable("SPSTUB_CONFIGDATABASENAME", ConfigDatabaseName);
            // The WSS 3.0 farm, whose engine jobs are in this assembly (the later versions' are not in the tree).
            Environment.SetEnvironmentVariable("SPSTUB_BUILDVERSION", "12.0.0.6421");
            adminCommand("DROP DATABASE IF EXISTS " + ConfigDatabaseName + "_lorvevex WITH (FORCE)");
            adminCommand("CREATE DATABASE " + ConfigDatabaseName + "_lorvevex");
            this.Database = new ScriptDatabase();
            foreach (string batch in ((ScriptDatabase)this.Database).ReplicatorScripts())
            {
                SqlHelper.ExecuteNonQuery(this.Database.Connection, CommandType.Text, batch);
            }
            // The settings row the install adds after the script (ReplicatorDatabase.addInitialSettings).
            SqlHelper.ExecuteNonQuery(this.Database.Connection, CommandType.Text,
                "INSERT INTO ReplicatorConfig (Version, FarmState, EnableTelemetry, EnableMinimalHooksMode, EnableKPIPushToMonitor) VALUES (@Version, 0, 0, 0, 0)",
                new SqlParameter("@Version", "7.4.9.5"));
        }

        public Database Database { get; private set; }

        private static void adminCommand(string sql)
        {
            string server = Environment.GetEnvironmentVariable("LORVEVEX_POSTGRESQL");
            NpgsqlConnectionStringBuilder admin = new NpgsqlConnectionStringBuilder(string.IsNullOrEmpty(server) ? "Host=127.0.0.1;Port=5432;Username=lorvevex;Password=lorvevex" : server);
            admin.Database = "postgres";
            using (NpgsqlConnection connection = new NpgsqlConnection(admin.ConnectionString))
            {
                connection.Open();
                new NpgsqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            this.Database.Dispose();
            NpgsqlConnection.ClearAllPools();
            adminCommand("DROP DATABASE IF EXISTS " + ConfigDatabaseName + "_lorvevex WITH (FORCE)");
        }
    }

    [CollectionDefinition("Engine")]
    public class EngineCollection : ICollectionFixture<EngineDatabaseFixture> { }

    [Collection("Engine")]
    public class EngineTests
    {
        private readonly EngineDatabaseFixture _db;

        public EngineTests(EngineDatabaseFixture Fixture)
        {
            this._db = Fixture;
        }

        private object scalar(string sql, params SqlParameter[] parameters)
        {
            return SqlHelper.ExecuteScalar(this._db.Database.Connection, CommandType.Text, sql, parameters);
        }

        private Guid addWorkItem(string type)
        {
            Guid id = Guid.NewGuid();
            SqlHelper.ExecuteNonQuery(this._db.Database.Connection, CommandType.Text,
                "INSERT INTO WorkItems (Id, WorkItemType, WebAppId, ServerId, Priority, State, Created) VALUES (@Id, @Type, @WebApp, 1, 0, 0, clock_timestamp() AT TIME ZONE 'UTC')",
                new SqlParameter("@Id", id), new SqlParameter("@Type", type), new SqlParameter("@WebApp", Guid.NewGuid()));
            return id;
        }

        /// <summary>Runs the engine until Done holds (at most a minute), then shuts it down.</summary>
        private void runEngineUntil(Func<bool> Done)
        {
            ReplicationEngine engine = ReplicationEngine.CurrentEngine;
            ManualResetEvent shutdown = new ManualResetEvent(false);
            Exception failure = null;
            Thread thread = new Thread(() => { try { engine.Process(shutdown, true); } catch (Exception ex) { failure = ex; } });
            thread.Start();
            DateTime until = DateTime.UtcNow.AddMinutes(1);
            while (!Done() && DateTime.UtcNow < until && thread.IsAlive)
            {
                Thread.Sleep(200);
            }
            shutdown.Set();
            Assert.True(thread.Join(TimeSpan.FromMinutes(2)), "Process did not end after shutdown");
            Assert.Null(failure);
        }

        [Fact]
        public void EngineRunsAWorkItemFromItsWorkListAndCompletesIt()
        {
            Guid item = addWorkItem("Outbound");

            runEngineUntil(() => Convert.ToInt64(scalar("SELECT count(*) FROM WorkItems WHERE Id = @Id", new SqlParameter("@Id", item))) == 0);

            // Registered under this machine's name; the finished item left the list.
            Assert.Equal(1L, Convert.ToInt64(scalar("SELECT count(*) FROM ReplicationEngines WHERE EngineName = @Name", new SqlParameter("@Name", Environment.MachineName))));
            Assert.Equal(0L, Convert.ToInt64(scalar("SELECT count(*) FROM WorkItems WHERE Id = @Id", new SqlParameter("@Id", item))));
        }

        [Fact]
        public void FailedWorkItemIsMarkedFailedAndTheNextOneRuns()
        {
            // A high priority package of a web application that is not provisioned cannot be replicated.
            Guid failing = addWorkItem("HighPriority");
            Guid next = addWorkItem("Outbound");

            runEngineUntil(() => Convert.ToInt64(scalar("SELECT count(*) FROM WorkItems WHERE Id = @Id", new SqlParameter("@Id", next))) == 0);

            Assert.Equal(0L, Convert.ToInt64(scalar("SELECT count(*) FROM WorkItems WHERE Id = @Id", new SqlParameter("@Id", next))));
            Assert.NotNull(scalar("SELECT CompletedTime FROM WorkItems WHERE Id = @Id", new SqlParameter("@Id", failing)) as DateTime?);
            SqlHelper.ExecuteNonQuery(this._db.Database.Connection, CommandType.Text, "DELETE FROM WorkItems WHERE Id = @Id", new SqlParameter("@Id", failing));
        }

        [Fact]
        public void ShutdownEndsProcessAndRecordsTheEngineStopped()
        {
            runEngineUntil(() => Convert.ToInt32(scalar("SELECT EngineState FROM ReplicationEngines WHERE EngineName = @Name", new SqlParameter("@Name", Environment.MachineName)) ?? -1) == (int)ReplicationEngine.EngineState.Started);

            Assert.Equal((int)ReplicationEngine.EngineState.Stopped, Convert.ToInt32(scalar("SELECT EngineState FROM ReplicationEngines WHERE EngineName = @Name", new SqlParameter("@Name", Environment.MachineName))));
        }

        [Fact]
        public void AcceptedWorkItemIsNotHandedOutAgainWhileItRuns()
        {
            WorkList workList = new WorkList(ReplicationEngine.CurrentEngine);
            Guid running = addWorkItem("Outbound");
            WorkItem taken = Assert.Single(workList.Retrieve(1));
            Assert.Equal(running, taken.Id);
            workList.Accept(taken);

            // The next free thread gets the next item, not the running one.
            Guid next = addWorkItem("Inbound");
            Assert.Equal(next, Assert.Single(workList.Retrieve(1)).Id);

            SqlHelper.ExecuteNonQuery(this._db.Database.Connection, CommandType.Text, "DELETE FROM WorkItems WHERE Id IN (@Running, @Next)",
                new SqlParameter("@Running", running), new SqlParameter("@Next", next));
        }

        /// <summary>The results of the farm's status KPI set (the monitor's KPI tab) once it has been evaluated.</summary>
        private static int statusKPIResults()
        {
            using (Replicator replicator = new Replicator())
            {
                ReplicatorKPISet set = replicator.LocalFarmStatusKPISet;
                return set == null || set.LastEvaluated == System.Data.SqlTypes.SqlDateTime.MinValue.Value ? 0 : set.KPIResults.Cast<object>().Count();
            }
        }

        /// <summary>
        /// On a farm with a replication enabled web application the engine makes the farm's stock
        /// status KPI set at its start and its KPI job evaluates it: the set the monitor's KPI tab
        /// shows (Replicator.LocalFarmStatusKPISet) is found, evaluated and holds results.
        /// </summary>
        [Fact]
        public void KPIJobEvaluatesTheFarmsStatusKPISet()
        {
            // A content database of its own, which holds no replicator database to extend.
            Environment.SetEnvironmentVariable("SPSTUB_CONTENTDATABASENAME", "lorvevex_kpicontent_" + System.Diagnostics.Process.GetCurrentProcess().Id);
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            Environment.SetEnvironmentVariable("SPSTUB_CONTENTDATABASENAME", null);
            using (Replicator replicator = new Replicator())
            {
                // The configuration wizard's steps: the farm id (Deployment) and the web application.
                replicator.FarmID = SPFarm.Local.Id;
                replicator.UpdateFarmID();
                SPPublishServer publishServer = (SPPublishServer)replicator.PublishServers.Add(app);
                publishServer.Enabled = true;
                publishServer.DeploySolutions = false;
                publishServer.Update();
            }

            runEngineUntil(() => statusKPIResults() > 0);

            Assert.True(statusKPIResults() > 0, "The farm's status KPI set was not evaluated.");
        }

        [Fact]
        public void UnlicensedFeatureIsRefused()
        {
            // No licence is stored in the configuration database.
            Replicator replicator = new Replicator();
            Assert.False(replicator.License.IsEnabledFeature(LicenseFeatureType.AllowMultiEngineSupport));
        }
    }
}
