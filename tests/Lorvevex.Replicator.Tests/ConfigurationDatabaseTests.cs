/*
 * Checks that a new Replicator finds its configuration database, that a database under an unknown
 * name is reported missing, and that a publish server saved there is listed by a fresh Replicator.
 */
using System;
using System.Linq;
using Lorvevex.Replicator.Utilities.Databases;
using Xunit;

namespace Lorvevex.Replicator.Tests
{
    [Collection("Engine")]
    public class ConfigurationDatabaseTests
    {
        public ConfigurationDatabaseTests(EngineDatabaseFixture Fixture)
        {
            // xUnit makes a new instance for each test, so Start runs before every test.
            SqlServerStandIn.Start();
        }

        [Fact]
        public void ReplicatorFindsItsConfigurationDatabaseAndListsThePublishServerSavedThere()
        {
            Replicator replicator = new Replicator();
            ReplicatorDatabaseConfig database = replicator.ReplicatorConnection.ReplicatorConfigDatabase;
            Assert.True(database.DatabaseExists);
            Assert.False(new ReplicatorDatabaseConfig(database.ServerName, "NoSuchFarm_Config", false).DatabaseExists);

            Guid id = DataAccessFixture.SavePublishServer(replicator, database);
            Assert.Contains(id, new Replicator().PublishServers.Cast<PublishServer>().Select(s => s.ID));
        }
    }
}
