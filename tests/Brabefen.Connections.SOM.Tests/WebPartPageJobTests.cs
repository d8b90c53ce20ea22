using System;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.EntityOperations.SOM.LookAndFeel;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Xunit;

namespace Brabefen.Connections.SOM.Tests
{
    public class WebPartPageJobTests
    {
        static WebPartPageJobTests()
        {
            Environment.SetEnvironmentVariable("SPSTUB_BUILDVERSION", "12.0.0.6421");
        }

        [Fact]
        public void WebPartsOfAPageAreWrittenToThePageInAnotherWeb()
        {
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = 60000 + new Random().Next(5000) }.Create();
            SPSite site = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org");
            SPWeb sourceWeb = site.RootWeb;
            SPWeb targetWeb = sourceWeb.Webs.Add("target", "Target", "", 1033, "STS#0", false, false);
            SPList sourcePages = sourceWeb.Lists[sourceWeb.Lists.Add("Pages", "", SPListTemplateType.DocumentLibrary)];
            SPList targetPages = targetWeb.Lists[targetWeb.Lists.Add("Pages", "", SPListTemplateType.DocumentLibrary)];
            SPFile sourcePage = sourcePages.RootFolder.Files.Add("home.aspx", SPTemplateFileType.StandardPage);
            SPFile targetPage = targetPages.RootFolder.Files.Add("home.aspx", SPTemplateFileType.StandardPage);
            ContentEditorWebPart welcome = new ContentEditorWebPart();
            welcome.Title = "Welcome";
            sourcePage.GetLimitedWebPartManager(PersonalizationScope.Shared).AddWebPart(welcome, "Left", 0);

            Brabefen.Entities.SOM.ReplicatorWebApplicationEntity appEntity = new Brabefen.Entities.SOM.ReplicatorWebApplicationEntity();
            ReplicatorSiteEntity siteEntity = new ReplicatorSiteEntity();
            siteEntity.SetSPSite(appEntity, site);
            ReplicatorWebEntity sourceWebEntity = new ReplicatorWebEntity();
            sourceWebEntity.SetSPWeb(siteEntity, sourceWeb);
            ReplicatorWebEntity targetWebEntity = new ReplicatorWebEntity();
            targetWebEntity.SetSPWeb(sourceWebEntity, targetWeb);
            TestHost host = new TestHost();
            // The replicator's connection tells the supported web parts (from its database; none are listed here), so unsupported ones are taken too.
            host.Connection = Brabefen.Connections.SOM.Connection.CreateConnection(appEntity);
            host.Enabled.Add("Lorvevex.PresentationPublisher.EventHandlers.WebPartPageUpdateEvent/ProcessUnSupportedWebParts");

            // As the view operations read a page and write it to its copy.
            WebPartPageEntity page = new WebPartPageEntity();
            page.SetWebPartPageFile(sourceWebEntity, sourcePage, 1);
            WebPartPageOperations operations = WebPartPageOperations.Create(host);
            operations.FillEntity(page, EntityFillLevel.Contents | EntityFillLevel.ChildContainers, WebPartPageOperations.WebPartPageEntityFillLevel.Metadata | WebPartPageOperations.WebPartPageEntityFillLevel.WebParts | WebPartPageOperations.WebPartPageEntityFillLevel.WebPartConnections, string.Empty);
            WebPartPageEntity target = new WebPartPageEntity();
            target.SetWebPartPageFile(targetWebEntity, targetPage, 1);
            WebPartPageOperations.Create(host).UpdateEntity(page, page, target, false);

            SPLimitedWebPartManager copy = targetWeb.GetFile(targetPage.ServerRelativeUrl).GetLimitedWebPartManager(PersonalizationScope.Shared);
            System.Web.UI.WebControls.WebParts.WebPart copied = copy.WebParts.Cast<System.Web.UI.WebControls.WebParts.WebPart>().Single();
            Assert.Equal("Welcome", copied.Title);
            Assert.Equal("Left", copy.GetZoneID(copied));
        }
    }
}
