/*
 * Integration tests for the replicator's data-access layer, run against a PostgreSQL database made
 * for this process. DataAccessFixture drops and recreates that database through adminScalar, fills
 * it with the embedded schema batches and a settings row, and drops it again when disposed. xUnit
 * builds the fixture once and passes it to each DataAccessTests instance, so all tests in the
 * class share one database. Most tests write rows through a DAL or raw SQL, read them back through
 * the DALs and assert on what comes back. They key their rows on fresh GUIDs so rows left by
 * earlier tests do not collide.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Reflection;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.WorkItems;
using Lorvevex.Replicator.Utilities.Databases;
using Microsoft.ApplicationBlocks.Data;
using Npgsql;
using Xunit;

namespace Lorvevex.Replicator.Tests
{
    /// <summary>
    /// A replicator database of its own for this test run, made from the product's embedded
    /// Replicator.sql on the PostgreSQL server that the setting Lorvevex.PostgreSQL names
    /// (127.0.0.1 by default).
    /// </summary>
    public class DataAccessDatabase : ReplicatorDatabaseConfig
    {
        /// <summary>
        /// The process id in the name gives concurrent test runs on the same server separate
        /// databases.
        /// </summary>
        public static readonly string SharePointDatabaseName = "lorvevex_dal_" + System.Diagnostics.Process.GetCurrentProcess().Id;

        public DataAccessDatabase() : base("127.0.0.1", SharePointDatabaseName, false) { }

        /// <summary>
        /// Runs one statement on the server's maintenance database "postgres", not the test
        /// database, because PostgreSQL cannot drop the database a session is connected to. The
        /// server comes from the LORVEVEX_POSTGRESQL environment variable, and a local default
        /// applies when it is unset or empty. ExecuteScalar yields null for statements that return
        /// no rows, such as DROP and CREATE, and the ?? turns that into 0.
        /// </summary>
        internal static long adminScalar(string sql, string name)
        {
            string server = Environment.GetEnvironmentVariable("LORVEVEX_POSTGRESQL");
            NpgsqlConnectionStringBuilder admin = new NpgsqlConnectionStringBuilder(string.IsNullOrEmpty(server) ? "Host=127.0.0.1;Port=5432;Username=lorvevex;Password=lorvevex" : server);
            admin.Database = "postgres";
            using (NpgsqlConnection connection = new NpgsqlConnection(admin.ConnectionString))
            {
                connection.Open();
                NpgsqlCommand command = new NpgsqlCommand(sql, connection);
                // The parameter is bound only when a name is given; both callers in this file pass
                // null.
                if (name != null) command.Parameters.AddWithValue("name", name);
                return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
            }
        }

        /// <summary>
        /// Each element of the returned collection is run as a separate batch by
        /// MakeReplicatorDatabase.
        /// </summary>
        public ICollection ReplicatorScripts()
        {
            return getSQLScripts(Assembly.Load("Lorvevex.Replicator"), "Brabefen.Replicator.Utilities.Databases.DBScripts.Replicator.", "Replicator.sql");
        }
    }

    public class DataAccessFixture : IDisposable
    {
        public DataAccessFixture()
        {
            SqlServerStandIn.Start();
            // PostgreSQL folds unquoted identifiers to lower case, so lowering the name here makes
            // the string match the name the server stores.
            string name = (DataAccessDatabase.SharePointDatabaseName + "_Lorvevex").ToLowerInvariant();
            // WITH (FORCE) ends any sessions still open on a database left over from an earlier
            // run, so the drop does not fail on them.
            DataAccessDatabase.adminScalar("DROP DATABASE IF EXISTS " + name + " WITH (FORCE)", null);
            DataAccessDatabase.adminScalar("CREATE DATABASE " + name, null);
            this.Database = new DataAccessDatabase();
            // The schema and settings row go in before the Replicator is created, so it starts
            // against a complete database.
            MakeReplicatorDatabase(this.Database);
            this.Replicator = new Replicator();
        }

        /// <summary>
        /// Gives an empty database the replicator's schema (the embedded Replicator.sql) and the
        /// settings row the install adds after the script (ReplicatorDatabase.addInitialSettings).
        /// </summary>
        internal static void MakeReplicatorDatabase(Lorvevex.Common.Databases.Database Database)
        {
            foreach (string batch in new DataAccessDatabase().ReplicatorScripts())
            {
                // Batches run in the order the collection yields them, since later ones can depend
                // on tables that earlier ones create.
                SqlHelper.ExecuteNonQuery(Database.Connection, CommandType.Text, batch);
            }
            SqlHelper.ExecuteNonQuery(Database.Connection, CommandType.Text,
                "INSERT INTO ReplicatorConfig (Version, FarmState, EnableTelemetry, EnableMinimalHooksMode, EnableKPIPushToMonitor) VALUES (@Version, 0, 0, 0, 0)",
                new SqlParameter("@Version", "7.4.9.5"));
        }

        public DataAccessDatabase Database { get; private set; }

        public Replicator Replicator { get; private set; }

        /// <summary>
        /// Saves a WSS 3.0 farm's publish server (as PublishServerCollection.Add sets it) in the
        /// database through its DAL, and returns its id.
        /// </summary>
        internal static Guid SavePublishServer(Replicator Replicator, ReplicatorDatabase Database)
        {
            // The id is generated here and stored as VirtualServerID, so callers can find this row
            // among any others already in the shared database.
            Guid id = Guid.NewGuid();
            using (PublishServersDAL dal = new PublishServersDAL(Replicator, Database))
            {
                PublishServersDS servers = new PublishServersDS();
                PublishServersDS.PublishServersRow row = servers.PublishServers.NewPublishServersRow();
                row.VirtualServerID = id;
                row.RemoteID = Guid.NewGuid();
                row.Name = "http://sp1";
                row.Enabled = true;
                row.ScheduleMilliseconds = 10000;
                row.TypeName = PublishServer.PUBLISHSERVER_WSS30_TYPE_NAME;
                row.AssemblyName = PublishServer.PUBLISHSERVER_WSS30_ASSEMBLY_NAME;
                servers.PublishServers.AddPublishServersRow(row);
                // The row is in the Added state, so the DAL's update inserts it.
                dal.UpdateVirtualServerConfigs(servers);
            }
            return id;
        }

        // A publish server saved as above, read back through the collection the replicator loads.
        internal PublishServer SavedPublishServer()
        {
            Guid id = SavePublishServer(this.Replicator, this.Database);
            PublishServerCollection publishServers = new PublishServerCollection(this.Replicator, this.Database, null);
            // Refresh loads the collection from the database, which is why the server saved just
            // above is found by id.
            publishServers.Refresh();
            return publishServers.GetPublishServerByID(id);
        }

        public void Dispose()
        {
            // The database is disposed first, and pooled connections are cleared next so that no
            // idle Npgsql connection to the dropped database stays in the pool.
            this.Database.Dispose();
            NpgsqlConnection.ClearAllPools();
            DataAccessDatabase.adminScalar("DROP DATABASE IF EXISTS " + (DataAccessDatabase.SharePointDatabaseName + "_Lorvevex").ToLowerInvariant() + " WITH (FORCE)", null);
        }
    }

    /// <summary>
    /// The replicator's state through its own DALs and business classes on PostgreSQL.
    /// </summary>
    [Collection("Data access")]
    public class DataAccessTests : IClassFixture<DataAccessFixture>
    {
        /// <summary>
        /// One fixture serves every test in the class, so rows a test writes remain for the tests
        /// after it.
        /// </summary>
        private readonly DataAccessFixture _db;

        public DataAccessTests(DataAccessFixture Fixture)
        {
            this._db = Fixture;
        }

        private object scalar(string sql, params SqlParameter[] parameters)
        {
            // Runs on the fixture's connection, so it sees everything the DALs have committed.
            return SqlHelper.ExecuteScalar(this._db.Database.Connection, CommandType.Text, sql, parameters);
        }

        [Fact]
        public void PublishServerWithAConnectionAndAMapFamilyIsSavedReadBackAndDeleted()
        {
            Guid id = DataAccessFixture.SavePublishServer(this._db.Replicator, this._db.Database), family = Guid.NewGuid();
            using (ServersDAL dal = new ServersDAL(this._db.Replicator, this._db.Database))
            {
                ServersDS connections = new ServersDS();
                ServersDS.ServersRow row = connections.Servers.NewServersRow();
                row.VirtualServerID = id;
                // A placeholder number; the insert replaces it with the one the database assigns,
                // which the following assertion checks.
                row.ServerID = -1;
                row.Name = "to-sp2";
                row.EnableOutbound = true;
                connections.Servers.AddServersRow(row);
                dal.UpdateServers(connections);
                // The new connection's number comes back from the insert.
                Assert.True(row.ServerID > 0);
            }
            using (ReplicationMapFamiliesDAL dal = new ReplicationMapFamiliesDAL(this._db.Replicator, this._db.Database))
            {
                ReplicationMapFamiliesDS families = new ReplicationMapFamiliesDS();
                ReplicationMapFamiliesDS.ReplicationMapFamiliesRow row = families.ReplicationMapFamilies.NewReplicationMapFamiliesRow();
                row.LocalFamilyId = family;
                row.ReplicationMapFamilyId = family;
                row.VirtualServerId = id;
                row.Name = "Docs";
                row.Type = (int)MapFamilyType.SharePoint;
                families.ReplicationMapFamilies.AddReplicationMapFamiliesRow(row);
                dal.UpdateReplicationMapFamilies(families);
            }

            using (PublishServersDAL dal = new PublishServersDAL(this._db.Replicator, this._db.Database))
            {
                PublishServersDS read = dal.GetAllVirtualServerConfigs();
                // Single needs exactly one match; other publish servers may exist from earlier
                // tests, but only this one has this id.
                PublishServersDS.PublishServersRow row = read.PublishServers.Cast<PublishServersDS.PublishServersRow>().Single(r => r.VirtualServerID == id);
                Assert.Equal("http://sp1", row.Name);
                using (ServersDAL servers = new ServersDAL(this._db.Replicator, this._db.Database))
                {
                    // The publish server is new, so the connection saved above is its only one and
                    // sits at index 0.
                    Assert.Equal("to-sp2", servers.GetAllServers(id).Servers[0].Name);
                }
                using (ReplicationMapFamiliesDAL families = new ReplicationMapFamiliesDAL(this._db.Replicator, this._db.Database))
                {
                    Assert.Equal("Docs", families.GetSingleReplicationMapFamily(family, MapFamilyType.SharePoint).ReplicationMapFamilies[0].Name);
                }

                // Delete marks the row as Deleted rather than removing it from the set, so the
                // following update sends a delete for it.
                row.Delete();
                dal.UpdateVirtualServerConfigs(read);
                Assert.DoesNotContain(dal.GetAllVirtualServerConfigs().PublishServers.Cast<PublishServersDS.PublishServersRow>(), r => r.VirtualServerID == id);
            }
        }

        [Fact]
        public void EventIsMatchedIntoAPackageWithItsQueueItems()
        {
            // Each test run gets fresh keys, so the counts below see only the rows this test
            // inserts.
            Guid server = Guid.NewGuid(), family = Guid.NewGuid(), map = Guid.NewGuid();
            SqlHelper.ExecuteNonQuery(this._db.Database.Connection, CommandType.Text,
                "INSERT INTO Servers (VirtualServerID, ServerID, Name, EnableOutbound) VALUES (@Id, 1, 'to-sp2', true);" +
                "INSERT INTO ReplicationMapFamilies (LocalFamilyId, VirtualServerId, ReplicationMapFamilyId, Name) VALUES (@Family, @Id, @Family, 'Docs');" +
                "INSERT INTO ReplicationObjects (ReplicationObjectID, LocalFamilyId, VirtualServerID) VALUES (@Map, @Family, @Id);" +
                "INSERT INTO ReplicationObjectServers (ReplicationObjectServerID, ReplicationObjectID, LocalFamilyId, VirtualServerID, ServerID, Enabled) VALUES (gen_random_uuid(), @Map, @Family, @Id, 1, true)",
                new SqlParameter("@Id", server), new SqlParameter("@Family", family), new SqlParameter("@Map", map));

            using (ReplicationObjectsDAL dal = new ReplicationObjectsDAL(this._db.Replicator, this._db.Database))
            {
                // A captured item change, as the capture adds it.
                dal.AddEvent(Guid.Empty, "k", string.Empty, server, Guid.NewGuid(), Guid.NewGuid(), 1, Guid.NewGuid(), string.Empty, 101, 1, 7, Guid.NewGuid(),
                    "report.docx", Guid.Empty, string.Empty, 3, "Item updated", true, false, "Documents", string.Empty, string.Empty, false, "1.0",
                    false, string.Empty, string.Empty, null, Guid.Empty, "1", Guid.Empty);
            }
            using (EventsDAL dal = new EventsDAL(this._db.Replicator, this._db.Database))
            {
                // Matched to the map, as the matching does.
                SharePointEventsDS unmatched = dal.GetAllUnmatchedSharePointEvents(server, false);
                // Exactly one event: the one just added is the only event for this fresh server
                // id, and it has no map yet.
                Assert.Equal(1, unmatched.SharePointEvents.Count);
                // Setting the map id is what makes the event matched, so the next query for
                // unmatched events returns none.
                unmatched.SharePointEvents[0].ReplicationObjectID = map;
                dal.UpdateSharePointEvents(unmatched);
                Assert.Equal(0, dal.GetAllUnmatchedSharePointEvents(server, false).SharePointEvents.Count);
            }

            using (ReplicationPackagesDAL dal = new ReplicationPackagesDAL(this._db.Replicator, this._db.Database))
            {
                // Packages are built from the matched event, so there is one package and it holds
                // one event.
                dal.CreateReplicationPackagesForAServer(server);
                ReplicationPackagesDS packages = dal.GetAllReplicationPackagesForAPublishServer(server);
                Assert.Equal(1, packages.ReplicationPackages.Count);
                Assert.Equal(1, packages.ReplicationPackages[0].EventCount);
                Assert.Equal(1, dal.GetAllReplicationEvents(packages.ReplicationPackages[0].PackageID, server).ReplicationPackageEvents.Count);
            }
            // The single queue item is for connection 1, the one the map's
            // ReplicationObjectServers row enables.
            Assert.Equal(1L, Convert.ToInt64(scalar("SELECT count(*) FROM ReplicationQueueItems WHERE VirtualServerID = @Id AND ServerID = 1", new SqlParameter("@Id", server))));
        }

        [Fact]
        public void AConnectionSavedFromAnEarlierReadKeepsALaterRemoteReport()
        {
            Guid server = Guid.NewGuid(), package = Guid.NewGuid();
            SqlHelper.ExecuteNonQuery(this._db.Database.Connection, CommandType.Text,
                "INSERT INTO PackageConnections (WebApplicationID, PackageID, ServerID, RemotePackageData) VALUES (@Id, @Package, 1, 0)",
                new SqlParameter("@Id", server), new SqlParameter("@Package", package));
            using (PackageConnectionsDAL dal = new PackageConnectionsDAL(this._db.Replicator, this._db.Database))
            {
                // Two separate reads of the same row, so each DataSet carries the same original
                // values.
                PackageConnectionsDS service = dal.GetAllPackageConnections(server, package);
                // The web service records the other farm's report, stamped as PackageConnection stamps it.
                PackageConnectionsDS report = dal.GetAllPackageConnections(server, package);
                report.PackageConnections[0].RemotePackageData = 130;
                report.PackageConnections[0].RemoteDate = DateTime.UtcNow;
                dal.UpdatePackageConnections(report);
                // The service then saves the copy it read before, with a change of its own.
                service.PackageConnections[0].ConnectionStatusMessage = "Unable to connect";
                // This copy still holds the original RemotePackageData of 0. The assertions below
                // require that saving it leaves 130 in place while still writing the new status
                // message.
                dal.UpdatePackageConnections(service);

                PackageConnectionsDS stored = dal.GetAllPackageConnections(server, package);
                Assert.Equal((short)130, stored.PackageConnections[0].RemotePackageData);
                Assert.Equal("Unable to connect", stored.PackageConnections[0].ConnectionStatusMessage);
            }
        }

        [Fact]
        public void StoredEventsLoadPastARestoreOfAnUnknownRecycleBinStage()
        {
            // Works only in memory: the row is added straight to the collection's DataSet and no
            // database is touched.
            SharePointEvents.EventCollection events = new SharePointEvents.EventCollection();
            SharePointEventsDS.SharePointEventsRow row = events._dsEvents.SharePointEvents.NewSharePointEventsRow();
            row.EventId = Guid.NewGuid();
            row.Event = 3301;
            row.SubEvent = 3;
            events._dsEvents.SharePointEvents.AddSharePointEventsRow(row);

            // loadArray must pass over this row without throwing and add nothing for it, so the
            // container stays empty.
            events.loadArray();
            Assert.Empty(events.collectionContainer);
        }

        [Fact]
        public void WorkItemIsAcceptedAndCompletedForARegisteredEngine()
        {
            Guid item = Guid.NewGuid();
            // The item's Id and WebAppId are fresh, so it cannot clash with items left by other
            // tests.
            SqlHelper.ExecuteNonQuery(this._db.Database.Connection, CommandType.Text,
                "INSERT INTO WorkItems (Id, WorkItemType, WebAppId, ServerId, Priority, State, Created) VALUES (@Id, 'Outbound', @WebApp, 1, 0, 0, getutcdate())",
                new SqlParameter("@Id", item), new SqlParameter("@WebApp", Guid.NewGuid()));

            using (WorkListDAL dal = new WorkListDAL(this._db.Replicator, this._db.Database))
            {
                // The engine is registered before the work list is read, under the same name that
                // the later calls use.
                dal.RegisterReplicationEngine("Engine1", TimeSpan.FromMinutes(5), "7.4.9.5", 1);
                WorkItemsDS list = dal.RetrieveWorkList("Engine1", 10, TimeSpan.FromMinutes(5), 0);
                // FindById looks the row up by primary key, because the list may also hold items
                // from other tests.
                WorkItemsDS.WorkItemsRow row = list.WorkItems.FindById(item);
                Assert.NotNull(row);
                WorkItem workItem = new WorkItem(null, row, false);

                DateTime accepted;
                dal.AcceptWorkItem(workItem, out accepted);
                // The database value is compared within one second, allowing for a difference in
                // time precision between the returned value and the stored column.
                Assert.Equal(accepted, (DateTime)scalar("SELECT AcceptedTime FROM WorkItems WHERE Id = @Id", new SqlParameter("@Id", item)), TimeSpan.FromSeconds(1));
                Assert.Equal("Engine1", dal.GetWorksItems("Engine1").WorkItems.FindById(item).EngineName);

                DateTime completed;
                dal.CompleteWorkItem(workItem, true, out completed);
                // After completion the item no longer appears among the engine's items.
                Assert.Null(dal.GetWorksItems("Engine1").WorkItems.FindById(item));
            }
        }

        /// <summary>
        /// A changed provider is saved to its own row; the other providers of its web application
        /// keep theirs.
        /// </summary>
        [Fact]
        public void ChangedRuleProviderIsSavedToItsOwnRowOnly()
        {
            Guid server = Guid.NewGuid();
            using (RuleProvidersDAL dal = new RuleProvidersDAL(this._db.Replicator, this._db.Database))
            {
                RuleProvidersDS providers = new RuleProvidersDS();
                foreach (string name in new[] { "First", "Second" })
                {
                    RuleProvidersDS.RuleProvidersRow row = providers.RuleProviders.NewRuleProvidersRow();
                    row.VirtualServerId = server;
                    row.ProviderId = Guid.NewGuid();
                    row.Name = name;
                    // UIOrder takes the count before each add, giving 0 for First and 1 for
                    // Second.
                    row.UIOrder = providers.RuleProviders.Count;
                    providers.RuleProviders.AddRuleProvidersRow(row);
                }
                dal.UpdateRuleProviders(providers);

                RuleProvidersDS read = dal.GetAllRuleProviders(server);
                // Only the first row changes, so the update has one modified row and one unchanged
                // row to handle.
                read.RuleProviders[0].Name = "Changed";
                dal.UpdateRuleProviders(read);

                // The expected sequence assumes the read returns First's row before Second's,
                // matching their UIOrder values.
                Assert.Equal(new[] { "Changed", "Second" }, dal.GetAllRuleProviders(server).RuleProviders.Cast<RuleProvidersDS.RuleProvidersRow>().Select(r => r.Name));
            }
        }

        [Fact]
        public void LicenseIsStoredAndReadBack()
        {
            // Passing true allows a non-public parameterless constructor to be used, so no other
            // setup of the license runs.
            ReplicatorLicense stored = (ReplicatorLicense)Activator.CreateInstance(typeof(ReplicatorLicense), true);
            stored.LicenseKey = "not a key";
            ReplicatorLicense read = (ReplicatorLicense)Activator.CreateInstance(typeof(ReplicatorLicense), true);
            using (ReplicatorConfigDAL dal = new ReplicatorConfigDAL(this._db.Replicator, this._db.Database))
            {
                dal.SetLicense(stored);
                // GetLicense fills read through the ref parameter and returns true, which the
                // assertion requires, once a stored license is found.
                Assert.True(dal.GetLicense(ref read, false));
            }
            Assert.Equal("not a key", read.LicenseKey);
        }
    }
}
