/*
 * Runs the replicator's data-access classes and stored procedures against a real PostgreSQL
 * database. ReplicatorDatabaseFixture builds that database once for the test class: it drops and
 * recreates a database named after the process id, runs each embedded install script batch in it,
 * and inserts the settings row the install writes; Dispose drops it again. Each test seeds rows
 * with raw SQL through exec, calls a DAL class or stored procedure, and reads back through stored
 * procedures. All tests share the one database, so most of them key their rows by fresh Guids and
 * filter their reads by them, so rows left by other tests don't count.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Brabefen.Replicator.Data;
using Lorvevex.Common;
using Lorvevex.Common.Databases;
using Lorvevex.Replicator.BusinessEntities;
using Microsoft.ApplicationBlocks.Data;
using Npgsql;
using Xunit;

namespace Brabefen.Replicator.Tests
{
    /// <summary>
    /// A replicator database made from the product's embedded Replicator.sql on the PostgreSQL server
    /// that the setting Lorvevex.PostgreSQL (environment LORVEVEX_POSTGRESQL) names, 127.0.0.1 by default.
    /// </summary>
    public class ReplicatorDatabaseFixture : IDisposable
    {
        /// <summary>One database a test run, so runs side by side on one server leave each other alone.</summary>
        public static readonly string DatabaseName = "lorvevex_tests_" + System.Diagnostics.Process.GetCurrentProcess().Id;

        /// <summary>
        /// Reaches the scripts as ReplicatorDatabase does (Database.getSQLScripts).
        /// </summary>
        private class ScriptDatabase : Database
        {
            public ScriptDatabase() : base(DatabaseName, "127.0.0.1", false, 120) { }

            public ICollection ReplicatorScripts()
            {
                // Loads the install scripts from the Lorvevex.Replicator assembly by resource
                // prefix and script name; the fixture runs each returned item as its own batch, in
                // the order returned.
                return getSQLScripts(Assembly.Load("Lorvevex.Replicator"), "Brabefen.Replicator.Utilities.Databases.DBScripts.Replicator.", "Replicator.sql");
            }
        }

        public ReplicatorDatabaseFixture()
        {
            // LORVEVEX_POSTGRESQL, when set, is a whole connection string; when it is unset or
            // empty, a local default on port 5432 is used.
            string server = Environment.GetEnvironmentVariable("LORVEVEX_POSTGRESQL");
            NpgsqlConnectionStringBuilder admin = new NpgsqlConnectionStringBuilder(string.IsNullOrEmpty(server) ? "Host=127.0.0.1;Port=5432;Username=lorvevex;Password=lorvevex" : server);
            // The admin connection goes to the postgres database, because PostgreSQL cannot drop
            // or create a database over a connection to that same database.
            admin.Database = "postgres";
            using (NpgsqlConnection connection = new NpgsqlConnection(admin.ConnectionString))
            {
                connection.Open();
                // WITH (FORCE) ends any sessions still open on a leftover database of the same
                // name, so the drop does not fail on them; IF EXISTS lets a first run pass too.
                // The name is a fixed prefix plus a process id, so concatenating it into the
                // command is all it needs.
                new NpgsqlCommand("DROP DATABASE IF EXISTS " + DatabaseName + " WITH (FORCE)", connection).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE " + DatabaseName, connection).ExecuteNonQuery();
            }
            // Created only after the admin block, because the scripts need the new database to
            // exist.
            this.Database = new ScriptDatabase();
            foreach (string batch in ((ScriptDatabase)this.Database).ReplicatorScripts())
            {
                SqlHelper.ExecuteNonQuery(this.Database.Connection, CommandType.Text, batch);
            }
            // The settings row the install adds after the script (ReplicatorDatabase.addInitialSettings).
            SqlHelper.ExecuteNonQuery(this.Database.Connection, CommandType.Text,
                "INSERT INTO ReplicatorConfig (Version, FarmState, EnableTelemetry, EnableMinimalHooksMode, EnableKPIPushToMonitor) VALUES (@Version, 0, 1, 0, 0)",
                new SqlParameter("@Version", "7.4.9.5"));
        }

        /// <summary>
        /// Set once in the constructor; tests use its Connection both for raw SQL and for stored
        /// procedure calls.
        /// </summary>
        public Database Database { get; private set; }

        /// <summary>
        /// Each DAL takes one; a new instance is made per call from the test process's current
        /// Windows identity.
        /// </summary>
        public Impersonator Impersonator()
        {
            return new Impersonator(System.Security.Principal.WindowsIdentity.GetCurrent());
        }

        public void Dispose()
        {
            // The database is disposed and every Npgsql pool cleared first, so idle pooled
            // connections to the test database close before the drop; FORCE ends any session still
            // open.
            this.Database.Dispose();
            Npgsql.NpgsqlConnection.ClearAllPools();
            string server = Environment.GetEnvironmentVariable("LORVEVEX_POSTGRESQL");
            NpgsqlConnectionStringBuilder admin = new NpgsqlConnectionStringBuilder(string.IsNullOrEmpty(server) ? "Host=127.0.0.1;Port=5432;Username=lorvevex;Password=lorvevex" : server);
            admin.Database = "postgres";
            using (NpgsqlConnection connection = new NpgsqlConnection(admin.ConnectionString))
            {
                connection.Open();
                new NpgsqlCommand("DROP DATABASE IF EXISTS " + DatabaseName + " WITH (FORCE)", connection).ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// xUnit creates one fixture for the whole class and hands the same instance to every test, so
    /// the database is built and dropped once per class, not once per test.
    /// </summary>
    public class ReplicatorDatabaseTests : IClassFixture<ReplicatorDatabaseFixture>
    {
        private readonly ReplicatorDatabaseFixture _db;

        public ReplicatorDatabaseTests(ReplicatorDatabaseFixture Fixture)
        {
            this._db = Fixture;
        }

        /// <summary>
        /// Seeding helper: runs sql as plain text with the given parameters on the fixture's
        /// connection.
        /// </summary>
        private void exec(string sql, params SqlParameter[] parameters)
        {
            SqlHelper.ExecuteNonQuery(this._db.Database.Connection, CommandType.Text, sql, parameters);
        }

        [Fact]
        public void MatchedEventBecomesAPackageWithAQueueItemPerEnabledConnection()
        {
            Guid server = Guid.NewGuid(), family = Guid.NewGuid(), map = Guid.NewGuid();
            exec("INSERT INTO PublishServers (VirtualServerID, Name, Enabled) VALUES (@Id, 'http://sp1', true)", new SqlParameter("@Id", server));
            // Two outbound connections, ServerID 1 and 2; the map below enables only ServerID 1,
            // so only that one should get a queue item.
            exec("INSERT INTO Servers (VirtualServerID, ServerID, Name, EnableOutbound) VALUES (@Id, 1, 'to-sp2', true), (@Id, 2, 'to-sp3', true)", new SqlParameter("@Id", server));
            exec("INSERT INTO ReplicationMapFamilies (LocalFamilyId, VirtualServerId, ReplicationMapFamilyId, Name) VALUES (@Family, @Id, @Family, 'Docs')", new SqlParameter("@Family", family), new SqlParameter("@Id", server));
            exec("INSERT INTO ReplicationObjects (ReplicationObjectID, LocalFamilyId, VirtualServerID) VALUES (@Map, @Family, @Id)", new SqlParameter("@Map", map), new SqlParameter("@Family", family), new SqlParameter("@Id", server));
            exec("INSERT INTO ReplicationObjectServers (ReplicationObjectServerID, ReplicationObjectID, LocalFamilyId, VirtualServerID, ServerID, Enabled) VALUES (gen_random_uuid(), @Map, @Family, @Id, 1, true), (gen_random_uuid(), @Map, @Family, @Id, 2, false)",
                new SqlParameter("@Map", map), new SqlParameter("@Family", family), new SqlParameter("@Id", server));
            // Two changes matched to the map, one not yet matched.
            exec("INSERT INTO SharePointEvents (EventId, VirtualServerID, ReplicationObjectID, Event, SequenceKey, CreatedDate, Processed) VALUES " +
                 "(gen_random_uuid(), @Id, @Map, 3, 'k', getutcdate(), false), (gen_random_uuid(), @Id, @Map, 4, 'k', getutcdate(), false), (gen_random_uuid(), @Id, NULL, 3, 'k', getutcdate(), false)",
                new SqlParameter("@Id", server), new SqlParameter("@Map", map));

            // The assertions below expect the two matched events to be packaged together and the
            // event with no map to be left out.
            using (ReplicationPackagesDAL dal = new ReplicationPackagesDAL(this._db.Database, this._db.Impersonator()))
            {
                dal.CreateReplicationPackagesForAServer(server);
            }

            ReplicationPackagesDS packages = new ReplicationPackagesDS();
            SqlHelper.FillDataset(this._db.Database.Connection, CommandType.StoredProcedure, "getAllReplicationPackagesForAPublishServer", packages, new[] { "ReplicationPackages" }, new SqlParameter("@VirtualServerID", server));
            Assert.Equal(1, packages.ReplicationPackages.Count);
            Assert.Equal(2, packages.ReplicationPackages[0].EventCount);
            // One package holding two events (the matched ones) and one queue item (for ServerID 1
            // only, since ServerID 2 is disabled on the map).
            Assert.Equal(1, packages.ReplicationPackages[0].QueueItemCount);

            ReplicationQueueItemsDS queue = new ReplicationQueueItemsDS();
            SqlHelper.FillDataset(this._db.Database.Connection, CommandType.StoredProcedure, "getAllReplicationQueueItems", queue, new[] { "ReplicationQueueItems" },
                new SqlParameter("@VirtualServerID", server), new SqlParameter("@Direction", (object)2));
            Assert.Equal(1, queue.ReplicationQueueItems.Count);
            // The queue read for this server returns one item, and it targets ServerID 1.
            Assert.Equal(1, queue.ReplicationQueueItems[0].ServerID);

            // The unmatched change waits; packaging again makes nothing new.
            SharePointEventsDS waiting = new SharePointEventsDS();
            SqlHelper.FillDataset(this._db.Database.Connection, CommandType.StoredProcedure, "getAllUnmatchedSharePointEvents", waiting, new[] { "SharePointEvents" },
                new SqlParameter("@VirtualServerId", server), new SqlParameter("@GetPreProcessedOnly", (object)0));
            // The one waiting event is the one seeded with a NULL ReplicationObjectID.
            Assert.Equal(1, waiting.SharePointEvents.Count);
            using (ReplicationPackagesDAL dal = new ReplicationPackagesDAL(this._db.Database, this._db.Impersonator()))
            {
                dal.CreateReplicationPackagesForAServer(server);
            }
            packages.Clear();
            SqlHelper.FillDataset(this._db.Database.Connection, CommandType.StoredProcedure, "getAllReplicationPackagesForAPublishServer", packages, new[] { "ReplicationPackages" }, new SqlParameter("@VirtualServerID", server));
            // Still one package after packaging a second time: the events already packaged make no
            // new package, and the unmatched event stays out.
            Assert.Equal(1, packages.ReplicationPackages.Count);
        }

        [Fact]
        public void MaintenanceLockIsHeldByOneEngineUntilReleased()
        {
            // A fresh server Guid, so no lock left by another test can be held on it.
            Guid server = Guid.NewGuid();
            using (ReplicatorConfigDAL dal = new ReplicatorConfigDAL(this._db.Database, this._db.Impersonator()))
            {
                // Engine1 takes the lock (1), Engine2 is refused while Engine1 holds it (0), and
                // after Engine1 releases it Engine2 gets it (1).
                Assert.Equal(1, dal.UpdateDatabaseMaintenanceLocks(server, 600, DateTime.UtcNow, "Engine1"));
                Assert.Equal(0, dal.UpdateDatabaseMaintenanceLocks(server, 600, DateTime.UtcNow, "Engine2"));
                dal.RemoveDatabaseMaintenanceLocks(server, "Engine1");
                Assert.Equal(1, dal.UpdateDatabaseMaintenanceLocks(server, 600, DateTime.UtcNow, "Engine2"));
            }
        }

        [Fact]
        public void MapFamilyIsDeletedWithItsMaps()
        {
            Guid server = Guid.NewGuid(), family = Guid.NewGuid();
            exec("INSERT INTO ReplicationMapFamilies (LocalFamilyId, VirtualServerId, Name, Type) VALUES (@Family, @Id, 'Lists', 1)", new SqlParameter("@Family", family), new SqlParameter("@Id", server));
            // One family of type 1 with one map in it, both keyed to a fresh server id.
            exec("INSERT INTO ReplicationObjects (ReplicationObjectID, LocalFamilyId, VirtualServerID) VALUES (gen_random_uuid(), @Family, @Id)", new SqlParameter("@Family", family), new SqlParameter("@Id", server));

            using (ReplicationObjectsDAL dal = new ReplicationObjectsDAL(this._db.Database, this._db.Impersonator()))
            {
                dal.DeleteMapFamily(family);
            }

            ReplicationMapFamiliesDS families = new ReplicationMapFamiliesDS();
            SqlHelper.FillDataset(this._db.Database.Connection, CommandType.StoredProcedure, "getAllReplicationMapFamilies", families, new[] { "ReplicationMapFamilies" },
                new SqlParameter("@VirtualServerId", server), new SqlParameter("@Type", (object)1));
            // Both reads come back empty, so deleting the family also removes its maps.
            Assert.Equal(0, families.ReplicationMapFamilies.Count);
            ReplicationObjectsDS maps = new ReplicationObjectsDS();
            SqlHelper.FillDataset(this._db.Database.Connection, CommandType.StoredProcedure, "getAllReplicationMapsForAMapFamily", maps, new[] { "ReplicationObjects" },
                new SqlParameter("@FamilyId", family), new SqlParameter("@VirtualServerID", server));
            Assert.Equal(0, maps.ReplicationObjects.Count);
        }

        [Fact]
        public void RemovingAnItemLockReleasesOnlyItsOwnersLocks()
        {
            Guid server = Guid.NewGuid(), owner = Guid.NewGuid(), other = Guid.NewGuid();
            // Two locks on the same server with different owners, neither with LockValidUntil set.
            exec("INSERT INTO ItemLocks (EventID, EventOwnerID, VirtualServerID, Event, AddedDate) VALUES (gen_random_uuid(), @Owner, @Id, 1, getutcdate()), (gen_random_uuid(), @Other, @Id, 1, getutcdate())",
                new SqlParameter("@Owner", owner), new SqlParameter("@Other", other), new SqlParameter("@Id", server));

            // As ReplicationPackagesDAL.RemoveItemLock calls it; a database that may only time
            // locks out keeps the lock with its valid-until time set.
            SqlHelper.ExecuteNonQuery(this._db.Database.Connection, CommandType.StoredProcedure, "removeItemLock",
                new SqlParameter("@EventOwnerID", other), new SqlParameter("@OnlySetLockValidUntil", true));
            // With the flag false, the owner's row is removed outright; other's row stays, because
            // the call above only set its valid-until time.
            SqlHelper.ExecuteNonQuery(this._db.Database.Connection, CommandType.StoredProcedure, "removeItemLock",
                new SqlParameter("@EventOwnerID", owner), new SqlParameter("@OnlySetLockValidUntil", false));

            // The only row with LockValidUntil set belongs to other, so the first call touched
            // only other's lock.
            Assert.Equal(other, (Guid)SqlHelper.ExecuteScalar(this._db.Database.Connection, CommandType.Text,
                "SELECT EventOwnerID FROM ItemLocks WHERE VirtualServerID = @Id AND LockValidUntil IS NOT NULL", new SqlParameter("@Id", server)));
            // PostgreSQL returns count(*) as bigint, hence the conversion to Int64 and the 1L.
            Assert.Equal(1L, Convert.ToInt64(SqlHelper.ExecuteScalar(this._db.Database.Connection, CommandType.Text,
                "SELECT count(*) FROM ItemLocks WHERE VirtualServerID = @Id", new SqlParameter("@Id", server))));
        }

        [Fact]
        public void DefaultUncPathIsStoredAndReadBack()
        {
            using (ReplicatorConfigDAL dal = new ReplicatorConfigDAL(this._db.Database, this._db.Impersonator()))
            {
                // Written and read through the same DAL; all three fields must come back exactly
                // as written.
                dal.SetUNCDefaultPath(new UNCDefaultPath { UNCPath = @"\\files\exports", UNCUserName = @"FARM\svc", UNCPassword = "s3cret" });
                UNCDefaultPath read = dal.GetUNCDefaultPath();
                Assert.Equal(@"\\files\exports", read.UNCPath);
                Assert.Equal(@"FARM\svc", read.UNCUserName);
                Assert.Equal("s3cret", read.UNCPassword);
            }
        }

        [Fact]
        public void ClassificationsAreSavedAndReadBack()
        {
            Guid webApplication = Guid.NewGuid();
            // The full name is used because this dataset's namespace is not among the file's using
            // directives.
            Brabefen.Replicator.BusinessEntities.ClassificationsDS ds = new Brabefen.Replicator.BusinessEntities.ClassificationsDS();
            var row = ds.Classifications.NewClassificationsRow();
            row.InternalId = Guid.NewGuid();
            row.WebApplicationId = webApplication;
            row.Id = 1;
            row.Name = "Normal";
            row.QueueNumber = 1;
            row.UseSecondaryUrl = false;
            // One classification for a fresh web application id, marked as the default.
            row.DefaultClassification = true;
            ds.Classifications.AddClassificationsRow(row);
            using (ClassificationsDAL dal = new ClassificationsDAL(this._db.Database, this._db.Impersonator()))
            {
                dal.UpdateClassifications(ds);
                // Read back by web application id, so only this test's row counts toward the
                // single row expected.
                Brabefen.Replicator.BusinessEntities.ClassificationsDS read = dal.GetAllClassifications(webApplication);
                Assert.Equal(1, read.Classifications.Count);
                Assert.Equal("Normal", read.Classifications[0].Name);
                Assert.True(read.Classifications[0].DefaultClassification);
            }
        }
    }
}
