/*
 * Builds a site, a subweb and a list on a fresh in-memory web application. It then opens the site
 * again from the subweb's URL and wraps the site, root web, subweb and list in replicator entities
 * chained parent to child. The test checks that each entity resolves back to the same object by
 * ID.
 */
using System;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Brabefen.Connections.SOM.Tests
{
    public class FarmLookupTests
    {
        static FarmLookupTests()
        {
            // Set in the static constructor, so the build version is in place before any test of
            // the class touches the farm.
            Environment.SetEnvironmentVariable("SPSTUB_BUILDVERSION", "12.0.0.6421");
        }

        [Fact]
        public void ListBuiltInTheFarmIsFoundAgainThroughItsUrl()
        {
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            SPSite site = app.Sites.Add("/sites/team", "DOMAIN\\owner", "owner@example.org");
            SPWeb web = site.RootWeb.Webs.Add("projects", "Projects", "", 1033, "STS#0", false, false);
            Guid listId = web.Lists.Add("Tasks", "", SPListTemplateType.GenericList);

            // The site is reopened from the subweb's URL rather than reused, so the lookup by URL
            // is what is tested; OpenWeb then gives the web that URL names.
            using (SPSite opened = new SPSite(web.Url))
            {
                SPWeb openedWeb = opened.OpenWeb();
                ReplicatorSiteEntity siteEntity = new ReplicatorSiteEntity();
                siteEntity.SetSPSite(new Brabefen.Entities.SOM.ReplicatorWebApplicationEntity(), opened);
                ReplicatorWebEntity rootWebEntity = new ReplicatorWebEntity();
                rootWebEntity.SetSPWeb(siteEntity, opened.RootWeb);
                ReplicatorWebEntity webEntity = new ReplicatorWebEntity();
                webEntity.SetSPWeb(rootWebEntity, openedWeb);
                ReplicatorListEntity listEntity = new ReplicatorListEntity();
                listEntity.SetSPList(webEntity, openedWeb.Lists["Tasks"]);

                Assert.Equal(site.ID, siteEntity.GetSPSite().ID);
                Assert.Equal(web.ID, webEntity.GetSPWeb().ID);
                // SiteRelativeUrl is the web's path below its site, here the "projects" passed to
                // Webs.Add.
                Assert.Equal("projects", webEntity.SiteRelativeUrl);
                Assert.Equal(listId, listEntity.GetSPList().ID);
            }
        }
    }
}
