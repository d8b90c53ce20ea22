/*
 * Tests two event controllers against the shared data access fixture. A site backup controller
 * whose package's site cannot be found should move its event from Packaged to ErrorOnOutbound. A
 * web controller should pick its parent web by following a destination URL hint from its container
 * site. xUnit injects the fixture through the constructor, and the fixture supplies a saved
 * publish server.
 */
using System;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;
using Lorvevex.Replicator.EventHandlers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Lorvevex.Replicator.Tests
{
    // One data access database at a time: the fixture names it by process.
    [Collection("Data access")]
    public class EventControllerTests : IClassFixture<DataAccessFixture>
    {
        /// <summary>
        /// xUnit builds this fixture once for the class and passes the same instance to every test.
        /// </summary>
        private readonly DataAccessFixture _db;

        public EventControllerTests(DataAccessFixture Fixture)
        {
            this._db = Fixture;
        }

        [Fact]
        public void SiteBackupWhoseSiteIsGoneIsMarkedAsAnOutboundError()
        {
            // The package has only a saved publish server and a new random id, so ExtractEntities
            // has no site to find for it.
            ReplicationPackage package = new ReplicationPackage();
            package.PublishServer = this._db.SavedPublishServer();
            package.PackageID = Guid.NewGuid();
            ControllerEvent controllerEvent = new ControllerEvent();
            controllerEvent.ReplicationPackage = package;
            controllerEvent.SharePointEvent = new Lorvevex.Replicator.SharePointEvents.Event { EventTypeId = 803 };
            controllerEvent.Status = EventStatus.Packaged;
            SiteBackupController controller = new SiteBackupController { Event = controllerEvent, EntityOperations = new SiteOperations() };

            controller.ExtractEntities();

            Assert.Equal(EventStatus.ErrorOnOutbound, controllerEvent.Status);
        }

        /// <summary>
        /// This exposes a write-only Container so the test can set the protected ParentContainer in
        /// an object initializer.
        /// </summary>
        private class PlacedWebController : WebController
        {
            public IEntity Container { set { this.ParentContainer = value; } }
        }

        [Fact]
        public void WebIsPlacedUnderTheWebItsDestinationHintNames()
        {
            // Builds a web application on a fresh port with a root site and a "sub" web. The hint
            // "/sub/new" names a web "new" under "sub", so "sub" is the expected parent.
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            SPSite site = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org");
            SPWeb sub = site.RootWeb.Webs.Add("sub");
            ReplicatorSiteEntity siteEntity = new ReplicatorSiteEntity();
            siteEntity.SetSPSite(new Brabefen.Entities.SOM.ReplicatorWebApplicationEntity(), site);
            ControllerEvent controllerEvent = new ControllerEvent { OldEntity = new ReplicatorWebEntity() };
            controllerEvent.ControllerHints[WebController.DESTINATION_URL_HIST] = "/sub/new";
            PlacedWebController controller = new PlacedWebController { Event = controllerEvent, Container = siteEntity };

            controller.FindParent();

            // The parent is compared by SPWeb ID, not by object identity.
            Assert.Equal(sub.ID, ((ReplicatorWebEntity)controller.ParentEntity).GetSPWeb().ID);
        }
    }
}
