using System;
using Xunit;

namespace Lorvevex.Replicator.Tests
{
    [Collection("Data access")]
    public class ConnectionTests : IClassFixture<DataAccessFixture>
    {
        private readonly DataAccessFixture _db;

        public ConnectionTests(DataAccessFixture Fixture)
        {
            this._db = Fixture;
        }

        /// <summary>
        /// A connection added to a web application's publish server as the connection page adds it
        /// (the default connection type) is saved and read back by its name with its address.
        /// </summary>
        [Fact]
        public void ConnectionAddedToAPublishServerIsReadBack()
        {
            PublishServer publishServer = this._db.SavedPublishServer();
            ServerCollection connections = publishServer.Servers;
            Server added = connections.Add();
            added.Name = "ToFarm2";
            added.Address = "127.0.0.1";
            added.Port = 8060;
            // Saved as Update saves it, without the replication groups its post-update reads from
            // the farm's replicator database.
            added.saveState(false);
            connections.update(false, false, false);

            PublishServerCollection again = new PublishServerCollection(this._db.Replicator, this._db.Database, null);
            again.Refresh();
            Assert.Equal("HTTP://127.0.0.1:8060", again.GetPublishServerByID(publishServer.ID).Servers.GetServerByName("ToFarm2").URL);
        }
    }
}
