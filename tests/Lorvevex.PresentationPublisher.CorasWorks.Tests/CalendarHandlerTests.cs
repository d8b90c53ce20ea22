/*
 * Checks that web part handlers from the CorasWorks publisher assembly rewrite list references
 * when a part's settings move from one web to another. Each test builds separate root webs and
 * loads a handler by class name. It calls PersistPartProperties on the source side to fill a
 * Hashtable, then ApplyWebPartProperties on the target side with that Hashtable, and inspects the
 * target part. Persist has to run first, because Apply reads what Persist recorded.
 */
using System;
using System.Collections;
using System.Reflection;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using CorasWorks.Workplace.Common;
using CorasWorks.Workplace.Data.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Lorvevex.PresentationPublisher.CorasWorks.Tests
{
    public class CalendarHandlerTests
    {
        /// <summary>
        /// Setting SPSTUB_BUILDVERSION in the static constructor puts it in place once, before any
        /// test in this class runs.
        /// </summary>
        static CalendarHandlerTests()
        {
            Environment.SetEnvironmentVariable("SPSTUB_BUILDVERSION", "12.0.0.6421");
        }

        /// <summary>
        /// Each call creates a new web application on the port TestPorts.Next() returns, so Source
        /// and Target live apart. The "Events" list is added on every web because
        /// copiedCalendarList reads it by name and the tests compare its DefaultViewUrl.
        /// </summary>
        private static SPWeb newRootWeb(string Title)
        {
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            SPWeb web = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org").RootWeb;
            web.Title = Title;
            web.Lists.Add("Events", "", SPListTemplateType.Events);
            return web;
        }

        /// <summary>
        /// Wraps the web in the entity chain the handlers take: a site entity bound to Web.Site
        /// under a new web application entity, then a web entity bound to Web.
        /// </summary>
        private static ReplicatorWebEntity webEntity(SPWeb Web)
        {
            ReplicatorSiteEntity siteEntity = new ReplicatorSiteEntity();
            siteEntity.SetSPSite(new Brabefen.Entities.SOM.ReplicatorWebApplicationEntity(), Web.Site);
            ReplicatorWebEntity entity = new ReplicatorWebEntity();
            entity.SetSPWeb(siteEntity, Web);
            return entity;
        }

        /// <summary>
        /// As the supported web parts table names it: the handler class, created from its assembly.
        /// </summary>
        private static IWebPartHandler handler(string ClassName)
        {
            // CreateInstance gives null for an unknown class name, so a mistyped name shows up as
            // a NullReferenceException at the first handler call rather than here.
            return (IWebPartHandler)Assembly.Load("Lorvevex.PresentationPublisher.CorasWorks").CreateInstance(ClassName);
        }

        /// <summary>
        /// A calendar part on PartWeb showing the list "Events" of ListWeb, persisted, then applied on
        /// TargetPartWeb as the page copy brings it over with its source settings: the list as applied.
        /// </summary>
        private static CWList copiedCalendarList(SPWeb ListWeb, SPWeb PartWeb, SPWeb TargetPartWeb)
        {
            CWWebPartConfigurationCollection configs = new CWWebPartConfigurationCollection();
            CWWebPartConfiguration view = new CWWebPartConfiguration();
            // The single list points at ListWeb, and the tests read its URL, title and view URL
            // back as ParentWebUrl, ParentWebTitle and ListUrl.
            view.Lists.Add(new CWList(ListWeb.Url, ListWeb.Title, "Events", ListWeb.Lists["Events"].DefaultViewUrl));
            configs.ConfigCollection.Add("month", view);
            CWWebPart source = new CWWebPart { strViews = configs.Serialize() };

            IWebPartHandler calendarHandler = handler("Lorvevex.PresentationPublisher.CorasWorksWebPartHandler.CalendarWebPartHandler");
            Hashtable custom = new Hashtable();
            // Persist runs against the web holding the part and fills custom by ref, which carries
            // what it records to the Apply call below.
            calendarHandler.PersistPartProperties(null, webEntity(PartWeb), null, null, new Hashtable(), ref custom, source);

            // The target starts with the source's serialized views unchanged, so any rewrite of
            // the list must come from Apply.
            WebPart target = new CWWebPart { strViews = source.strViews };
            calendarHandler.ApplyWebPartProperties(null, webEntity(TargetPartWeb), null, null, new Hashtable(), custom, ref target);
            return ((CWWebPartConfigurationCollection)CWSerializableBase.Deserialize(((CWWebPart)target).strViews)).ConfigCollection["month"].Lists[0];
        }

        [Fact]
        public void CalendarListsArePointedAtTheTargetWeb()
        {
            SPWeb sourceWeb = newRootWeb("Source");
            SPWeb targetWeb = newRootWeb("Target");
            CWList list = copiedCalendarList(sourceWeb, sourceWeb, targetWeb);
            Assert.Equal(targetWeb.Url, list.ParentWebUrl);
            Assert.Equal("Target", list.ParentWebTitle);
            Assert.Equal(targetWeb.Lists["Events"].DefaultViewUrl, list.ListUrl);
        }

        [Fact]
        public void CalendarListsOfTheParentWebArePointedAtTheTargetParentWeb()
        {
            SPWeb sourceRoot = newRootWeb("Source");
            SPWeb targetRoot = newRootWeb("Target");
            // The part lives in a subweb and shows the list of its parent web.
            CWList list = copiedCalendarList(sourceRoot, sourceRoot.Webs.Add("sub"), targetRoot.Webs.Add("sub"));
            // With the part on Source/sub showing Source's own list, the copy on Target/sub must
            // point at Target's root list: the part-to-list relation is kept, not the part's web.
            Assert.Equal(targetRoot.Url, list.ParentWebUrl);
            Assert.Equal(targetRoot.Lists["Events"].DefaultViewUrl, list.ListUrl);
        }

        /// <summary>A rollup part: its handler reads and writes these two settings by name.</summary>
        private class RollupPart : WebPart
        {
            public string SiteURL { get; set; }
            public string ListNames { get; set; }
        }

        [Fact]
        public void RollupEntriesAreRebasedOnTheTargetSite()
        {
            SPWeb sourceRoot = newRootWeb("Source");
            SPWeb targetRoot = newRootWeb("Target");
            Guid targetList = targetRoot.Webs.Add("sub").Lists.Add("Docs", "", SPListTemplateType.GenericList);
            // The entry holds a fresh random Guid that matches no list. The assertion below holds
            // only if Apply swaps in both targetRoot's URL and targetList's Guid.
            RollupPart source = new RollupPart { SiteURL = sourceRoot.Url, ListNames = "<AllSitesLists><SiteList><GUID>" + sourceRoot.Url +
                "/sub|" + Guid.NewGuid() + "|Docs</GUID><Display>Sub | Docs</Display></SiteList></AllSitesLists>" };

            IWebPartHandler rollupHandler = handler("Lorvevex.PresentationPublisher.WebPartHandlers.CorasWorksRollupHandler");
            Hashtable custom = new Hashtable();
            rollupHandler.PersistPartProperties(null, webEntity(sourceRoot), null, null, new Hashtable(), ref custom, source);

            WebPart target = new RollupPart { SiteURL = source.SiteURL, ListNames = source.ListNames };
            rollupHandler.ApplyWebPartProperties(null, webEntity(targetRoot), null, null, new Hashtable(), custom, ref target);
            Assert.Contains("<GUID>" + targetRoot.Url + "/sub|" + targetList + "|Docs</GUID>", ((RollupPart)target).ListNames);
        }
    }
}
