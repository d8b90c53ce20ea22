using System;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.EventControllers;
using Lorvevex.Replicator.EventHandlers;
using Xunit;

namespace Lorvevex.Replicator.Tests
{
    // One data access database at a time: the fixture names it by process.
    [Collection("Data access")]
    public class EventControllerTests : IClassFixture<DataAccessFixture>
    {
        private readonly DataAccessFixture _db;

        public EventControllerTests(DataAccessFixture Fixture)
        {
            this._db = Fixture;
        }

        [Fact]
        public void SiteBackupWhoseSiteIsGoneIsMarkedAsAnOutboundError()
        {
            Guid id = DataAccessFixture.SavePublishServer(this._db.Replicator, this._db.Database);
            PublishServerCollection publishServers = new PublishServerCollection(this._db.Replicator, this._db.Database, null);
            publishServers.Refresh();
            ReplicationPackage package = new ReplicationPackage();
            package.PublishServer = publishServers.GetPublishServerByID(id);
            package.PackageID = Guid.NewGuid();
            ControllerEvent controllerEvent = new ControllerEvent();
            controllerEvent.ReplicationPackage = package;
            controllerEvent.SharePointEvent = new Lorvevex.Replicator.SharePointEvents.Event { EventTypeId = 803 };
            controllerEvent.Status = EventStatus.Packaged;
            SiteBackupController controller = new SiteBackupController { Event = controllerEvent, EntityOperations = new SiteOperations() };

            controller.ExtractEntities();

            Assert.Equal(EventStatus.ErrorOnOutbound, controllerEvent.Status);
        }
    }
}
