/*
 * Checks KWizCom web part handlers loaded by class name. A poll part and a picture gallery part
 * each go through PersistPartProperties and then ApplyWebPartProperties on the same web, and their
 * list settings must arrive on a fresh target part. One test also resolves a child web from its
 * server-relative URL through PresentationPublisherHelpers.GetWebByFullUrl.
 */
using System;
using System.Collections;
using System.Reflection;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using KWizCom.SharePoint.WebParts.ImageGallery;
using KWizCom.SharePoint.WebParts.QuickPoll;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Lorvevex.PresentationPublisher.KWizCom.Tests
{
    public class QuickPollHandlerTests
    {
        /// <summary>
        /// Sets SPSTUB_BUILDVERSION once, before any test in this class runs.
        /// </summary>
        static QuickPollHandlerTests()
        {
            Environment.SetEnvironmentVariable("SPSTUB_BUILDVERSION", "12.0.0.6421");
        }

        /// <summary>
        /// Builds the site entity from Site and the web entity from Web, so callers pass a web
        /// belonging to that site.
        /// </summary>
        private static ReplicatorWebEntity webEntity(SPSite Site, SPWeb Web)
        {
            ReplicatorSiteEntity siteEntity = new ReplicatorSiteEntity();
            siteEntity.SetSPSite(new Brabefen.Entities.SOM.ReplicatorWebApplicationEntity(), Site);
            ReplicatorWebEntity entity = new ReplicatorWebEntity();
            entity.SetSPWeb(siteEntity, Web);
            return entity;
        }

        /// <summary>
        /// As the supported web parts table names it: the handler class, created from its assembly.
        /// </summary>
        private static IWebPartHandler handler(string ClassName)
        {
            // An unknown class name gives null here and fails later at the first handler call.
            return (IWebPartHandler)Assembly.Load("Lorvevex.PresentationPublisher.KWizCom").CreateInstance(ClassName);
        }

        [Fact]
        public void PollListIsCarriedToTheTargetPart()
        {
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            SPSite site = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org");
            SPWeb web = site.RootWeb;
            web.Lists.Add("Votes", "", SPListTemplateType.GenericList);
            QuickPoll source = new QuickPoll();
            // ListUrl holds a literal token, and the test expects it back unchanged rather than
            // resolved to a URL.
            source.PWPProperties.ListName = "Votes";
            source.PWPProperties.ListUrl = "[SITE COLLECTION]";

            IWebPartHandler pollHandler = handler("Lorvevex.PresentationPublisher.WebPartHandlers.KwizComQuickPollWebPartHandler");
            Hashtable custom = new Hashtable();
            // Persist and Apply both run against the root web, so no rebasing is involved and only
            // the round trip through custom is checked.
            pollHandler.PersistPartProperties(null, webEntity(site, web), null, null, new Hashtable(), ref custom, source);

            // The target is a new QuickPoll with nothing set, so both values can only arrive
            // through custom.
            WebPart target = new QuickPoll();
            pollHandler.ApplyWebPartProperties(null, webEntity(site, web), null, null, new Hashtable(), custom, ref target);
            Assert.Equal("Votes", ((QuickPoll)target).PWPProperties.ListName);
            Assert.Equal("[SITE COLLECTION]", ((QuickPoll)target).PWPProperties.ListUrl);
        }

        /// <summary>
        /// The KWizCom handlers resolve a web part's site URL to the child web it names.
        /// </summary>
        [Fact]
        public void FullUrlFindsTheChildWeb()
        {
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            // The site sits at /sites/pp, so team.ServerRelativeUrl carries that prefix and the
            // lookup starts from the root web of a non-root site.
            SPSite site = app.Sites.Add("/sites/pp", "DOMAIN\\owner", "owner@example.org");
            SPWeb team = site.RootWeb.Webs.Add("team");

            ReplicatorWebEntity found = Lorvevex.Replicator.PresentationPublisherHelpers.GetWebByFullUrl(webEntity(site, site.RootWeb), team.ServerRelativeUrl);
            Assert.NotNull(found);
            // Comparing IDs checks that the found entity wraps the child web itself and not the
            // root.
            Assert.Equal(team.ID, found.GetSPWeb().ID);
        }

        [Fact]
        public void PictureLibraryWithUnsetWebViewAndFolderIsApplied()
        {
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            SPSite site = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org");
            site.RootWeb.Lists.Add("Pictures", "", SPListTemplateType.PictureLibrary);
            ImageGallery source = new ImageGallery();
            // Only ListName is set, while web, view and folder stay unset, which is the case the
            // test name covers.
            source.IMProperties.ListName = "Pictures";

            IWebPartHandler galleryHandler = handler("Lorvevex.PresentationPublisher.WebPartHandlers.KwizComPictureLibraryWebPartHandler");
            Hashtable custom = new Hashtable();
            galleryHandler.PersistPartProperties(null, webEntity(site, site.RootWeb), null, null, new Hashtable(), ref custom, source);

            WebPart target = new ImageGallery();
            galleryHandler.ApplyWebPartProperties(null, webEntity(site, site.RootWeb), null, null, new Hashtable(), custom, ref target);
            Assert.Equal("Pictures", ((ImageGallery)target).IMProperties.ListName);
            // An unset folder comes through as null rather than being filled in.
            Assert.Null(((ImageGallery)target).IMProperties.FolderPath);
        }
    }
}
