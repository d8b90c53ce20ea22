/*
 * Checks handlers for several third-party web parts that rewrite list, view, group and URL
 * references when a part moves between webs: tree view, group e-mail, Data Viewer, Chart Plus and
 * the portfolio dashboard. Most tests use two webs from newRootWeb, each on its own web
 * application with a Tasks list, so names match while list, view and group IDs differ. Each
 * handler is created by class name. PersistPartProperties reads the source part against the source
 * web entity into a custom hashtable. ApplyWebPartProperties then rewrites a part against the
 * target web entity. Where the target lacks the referenced view, applying throws
 * ReplicatorException.
 */
using System;
using System.Collections;
using System.Reflection;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Lorvevex.PresentationPublisher.Bamboo.Tests
{
    public class TreeViewHandlerTests
    {
        /// <summary>
        /// Sets SPSTUB_BUILDVERSION once, before the first test here creates a farm object.
        /// </summary>
        static TreeViewHandlerTests()
        {
            Environment.SetEnvironmentVariable("SPSTUB_BUILDVERSION", "12.0.0.6421");
        }

        /// <summary>
        /// Each call makes a new web application on the next port and a Tasks list from the Tasks
        /// template. Two calls give two webs whose lists share a name but not an ID.
        /// </summary>
        private static SPWeb newRootWeb()
        {
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            SPWeb web = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org").RootWeb;
            web.Lists.Add("Tasks", "", SPListTemplateType.Tasks);
            return web;
        }

        /// <summary>
        /// Builds fresh site and web entities for the given web.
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
            // CreateInstance returns null for a class name it cannot find, and the cast lets null
            // through, so a mistyped name shows up only at the first handler call.
            return (IWebPartHandler)Assembly.Load("Lorvevex.PresentationPublisher.Bamboo").CreateInstance(ClassName);
        }

        [Fact]
        public void ListAndViewsArePointedAtTheTargetList()
        {
            SPWeb sourceWeb = newRootWeb();
            SPWeb targetWeb = newRootWeb();
            // The part points at the source list's default view. The target's Tasks list has its
            // own default view with another ID.
            SPView sourceView = sourceWeb.Lists["Tasks"].DefaultView;
            global::Bamboo.WebParts.TreeView source = new global::Bamboo.WebParts.TreeView
            {
                // The selected-view fields are lists where each entry is followed by ';'. Here
                // each holds the single default view.
                ListName = "Tasks", ListGuid = sourceWeb.Lists["Tasks"].ID.ToString(),
                ViewName = sourceView.Title, ViewGuid = sourceView.ID.ToString(),
                SelectedViewsName = sourceView.Title + ";", SelectedViewsGUID = sourceView.ID + ";"
            };
            Hashtable properties = new Hashtable();
            // ListName is also passed in the property table the handler receives.
            properties.Add("ListName", source.ListName);

            IWebPartHandler treeHandler = handler("Lorvevex.PresentationPublisher.WebPartHandlers.BambooTreeViewWebPartHandler");
            Hashtable custom = new Hashtable();
            // custom collects what the handler keeps from the source web for the apply step.
            treeHandler.PersistPartProperties(null, webEntity(sourceWeb), null, null, properties, ref custom, source);

            // The page copy brings the part over with its source settings.
            WebPart target = new global::Bamboo.WebParts.TreeView
            {
                ListName = source.ListName, ListGuid = source.ListGuid, ViewName = source.ViewName, ViewGuid = source.ViewGuid,
                SelectedViewsName = source.SelectedViewsName, SelectedViewsGUID = source.SelectedViewsGUID
            };
            // The handler applies against the target web entity with the same property table and
            // the filled custom table.
            treeHandler.ApplyWebPartProperties(null, webEntity(targetWeb), null, null, properties, custom, ref target);
            SPList targetList = targetWeb.Lists["Tasks"];
            global::Bamboo.WebParts.TreeView applied = (global::Bamboo.WebParts.TreeView)target;
            Assert.Equal(targetList.ID.ToString(), applied.ListGuid);
            Assert.Equal(targetList.DefaultView.ID.ToString(), applied.ViewGuid);
            // The selected-view GUID list keeps its ';' terminator after the swap.
            Assert.Equal(targetList.DefaultView.ID + ";", applied.SelectedViewsGUID);
        }

        /// <summary>
        /// A tree view on a view that the target list lacks is not left on its source view unreported.
        /// </summary>
        [Fact]
        public void TreeViewOnAViewTheTargetListLacksFails()
        {
            SPWeb sourceWeb = newRootWeb();
            SPWeb targetWeb = newRootWeb();
            // Views.Add with no fields, an empty query, 30 rows, paging on and not made default.
            // Only the source list gets the Late view, so the target's Tasks list has none of that
            // name.
            SPView late = sourceWeb.Lists["Tasks"].Views.Add("Late", new System.Collections.Specialized.StringCollection(), "", 30, true, false);
            global::Bamboo.WebParts.TreeView source = new global::Bamboo.WebParts.TreeView
            {
                ListName = "Tasks", ListGuid = sourceWeb.Lists["Tasks"].ID.ToString(),
                ViewName = late.Title, ViewGuid = late.ID.ToString(), SelectedViewsName = "", SelectedViewsGUID = ""
            };
            Hashtable properties = new Hashtable();
            properties.Add("ListName", source.ListName);

            IWebPartHandler treeHandler = handler("Lorvevex.PresentationPublisher.WebPartHandlers.BambooTreeViewWebPartHandler");
            Hashtable custom = new Hashtable();
            treeHandler.PersistPartProperties(null, webEntity(sourceWeb), null, null, properties, ref custom, source);

            WebPart target = new global::Bamboo.WebParts.TreeView { ListName = source.ListName, ListGuid = source.ListGuid, ViewName = source.ViewName, ViewGuid = source.ViewGuid };
            // Late cannot be found on the target, and the handler must report that with
            // ReplicatorException rather than leave the source view's ID on the part.
            Assert.Throws<Brabefen.Replicator.ReplicatorException>(() => treeHandler.ApplyWebPartProperties(null, webEntity(targetWeb), null, null, properties, custom, ref target));
        }

        /// <summary>
        /// A group e-mail part that selects some of its listed groups selects the same groups on
        /// the target, carried through the package's serialized property bag.
        /// </summary>
        [Fact]
        public void GroupEmailSelectsOnTheTargetTheGroupsSelectedOnTheSource()
        {
            SPWeb sourceWeb = newRootWeb();
            SPWeb targetWeb = newRootWeb();
            // The groups are added in opposite orders on the two webs, so neither web assigns IDs
            // to Sales and Support in the same sequence. The selection has to be carried across by
            // group rather than by raw ID.
            targetWeb.SiteGroups.Add("Support", null, null, "");
            targetWeb.SiteGroups.Add("Sales", null, null, "");
            sourceWeb.SiteGroups.Add("Sales", null, null, "");
            sourceWeb.SiteGroups.Add("Support", null, null, "");
            // Only the source groups get role assignments on their web.
            sourceWeb.RoleAssignments.Add(sourceWeb.SiteGroups["Sales"]);
            sourceWeb.RoleAssignments.Add(sourceWeb.SiteGroups["Support"]);
            // ListGroup holds every listed group ID, each followed by ';'. The selection is a
            // subset: Support alone, for example "5;" if Support had ID 5.
            string listed = sourceWeb.SiteGroups["Sales"].ID + ";" + sourceWeb.SiteGroups["Support"].ID + ";";
            string selected = sourceWeb.SiteGroups["Support"].ID + ";";

            IWebPartHandler groupEmail = handler("Lorvevex.PresentationPublisher.WebPartHandlers.BambooGroupEmailWebPartHandler");
            Hashtable custom = new Hashtable();
            groupEmail.PersistPartProperties(null, webEntity(sourceWeb), null, null, new Hashtable(), ref custom, new global::Bamboo.WebParts.GroupEmail { ListSource = "Tasks", ListGroup = listed, CheckListSiteGroupGuidID = selected });
            System.IO.MemoryStream package = new System.IO.MemoryStream();
            // A BinaryFormatter round trip of custom mirrors the package, so everything the
            // handler stored must serialise and still serve the apply step after it is read back.
            new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(package, custom);
            package.Position = 0;
            custom = (Hashtable)new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(package);

            WebPart target = new global::Bamboo.WebParts.GroupEmail { ListSource = "Tasks", ListGroup = listed, CheckListSiteGroupGuidID = selected };
            groupEmail.ApplyWebPartProperties(null, webEntity(targetWeb), null, null, new Hashtable(), custom, ref target);
            // Only Support was selected, so the part must hold the target's own Support ID
            // followed by ';'.
            Assert.Equal(targetWeb.SiteGroups["Support"].ID + ";", ((global::Bamboo.WebParts.GroupEmail)target).CheckListSiteGroupGuidID);
        }

        /// <summary>
        /// The Data Viewer's resource path is kept bound to its source web, relative to it, so it
        /// can be pointed at the target web (SPUrlEntity.SetContext with a URL).
        /// </summary>
        [Fact]
        public void DataViewerResourcePathIsKeptRelativeToItsSourceWeb()
        {
            SPWeb sourceWeb = newRootWeb();
            // ResourcePath is the web's absolute URL plus /Tasks. ParameterSharepoint is set
            // empty.
            global::Bamboo.WebParts.BambooSPGridView source = new global::Bamboo.WebParts.BambooSPGridView { ResourcePath = sourceWeb.Url + "/Tasks", ParameterSharepoint = "" };

            Hashtable custom = new Hashtable();
            handler("Lorvevex.PresentationPublisher.WebPartHandlers.BambooDataViewerWebPartHandler").PersistPartProperties(null, webEntity(sourceWeb), null, null, new Hashtable(), ref custom, source);

            // The handler stores an SPUrlEntity under ppUrlFieldResourcePath. The path below the
            // web, /Tasks, is kept apart from the source web's server-relative URL.
            SPUrlEntity resource = (SPUrlEntity)custom["ppUrlFieldResourcePath"];
            Assert.Equal("/Tasks", resource.RelativeUrl);
            Assert.Equal(sourceWeb.ServerRelativeUrl, resource.SourceServerSiteRelativeUrl);
        }

        /// <summary>
        /// Applied on a web at another path, the Data Viewer's resource path points into that web.
        /// </summary>
        [Fact]
        public void DataViewerResourcePathIsPointedAtTheTargetWeb()
        {
            // One web application with webs at /sites/source and /sites/target, so the two paths
            // differ only in the site segment.
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            SPWeb sourceWeb = app.Sites.Add("/sites/source", "DOMAIN\\owner", "owner@example.org").RootWeb;
            SPWeb targetWeb = app.Sites.Add("/sites/target", "DOMAIN\\owner", "owner@example.org").RootWeb;
            IWebPartHandler dataViewer = handler("Lorvevex.PresentationPublisher.WebPartHandlers.BambooDataViewerWebPartHandler");
            Hashtable custom = new Hashtable();
            // This ResourcePath is server-relative, unlike the absolute URL in the previous test.
            dataViewer.PersistPartProperties(null, webEntity(sourceWeb), null, null, new Hashtable(), ref custom, new global::Bamboo.WebParts.BambooSPGridView { ResourcePath = "/sites/source/Tasks", ParameterSharepoint = "" });

            WebPart target = new global::Bamboo.WebParts.BambooSPGridView { ResourcePath = "/sites/source/Tasks", ParameterSharepoint = "" };
            dataViewer.ApplyWebPartProperties(null, webEntity(targetWeb), null, null, new Hashtable(), custom, ref target);
            // /sites/source/Tasks becomes /sites/target/Tasks: the stored part below the web,
            // /Tasks, is joined to the target web's path.
            Assert.Equal("/sites/target/Tasks", ((global::Bamboo.WebParts.BambooSPGridView)target).ResourcePath);
        }

        /// <summary>
        /// A chart on a list of its own web (no SiteUrl) is pointed at the target list.
        /// </summary>
        [Fact]
        public void ChartOfItsOwnWebIsPointedAtTheTargetList()
        {
            SPWeb sourceWeb = newRootWeb();
            SPWeb targetWeb = newRootWeb();
            SPList sourceList = sourceWeb.Lists["Tasks"];
            // The configuration has no SiteUrl element. It names the list and its default view by
            // name and ID.
            string settings = "<SPConfig><ListName>Tasks</ListName><ListGuid>" + sourceList.ID + "</ListGuid><ViewGuid>" + sourceList.DefaultView.ID
                + "</ViewGuid><ViewName>" + sourceList.DefaultView.Title + "</ViewName></SPConfig>";
            IWebPartHandler chart = handler("Lorvevex.PresentationPublisher.WebPartHandlers.BambooChartPlusWebPartHandler");
            Hashtable custom = new Hashtable();
            // DataSourcesType is SP on both the source and the target part, alongside the
            // SharePointConfiguration they carry.
            chart.PersistPartProperties(null, webEntity(sourceWeb), null, null, new Hashtable(), ref custom, new global::Bamboo.WebParts.Chart { DataSourcesType = "SP", SharePointConfiguration = settings });

            WebPart target = new global::Bamboo.WebParts.Chart { DataSourcesType = "SP", SharePointConfiguration = settings };
            chart.ApplyWebPartProperties(null, webEntity(targetWeb), null, null, new Hashtable(), custom, ref target);
            // Contains checks only that the ListGuid element now holds the target Tasks list's ID.
            Assert.Contains("<ListGuid>" + targetWeb.Lists["Tasks"].ID + "</ListGuid>", ((global::Bamboo.WebParts.Chart)target).SharePointConfiguration);
        }

        /// <summary>
        /// A chart on a view that the target list lacks is not left on its source view unreported.
        /// </summary>
        [Fact]
        public void ChartOnAViewTheTargetListLacksFails()
        {
            SPWeb sourceWeb = newRootWeb();
            SPWeb targetWeb = newRootWeb();
            SPList sourceList = sourceWeb.Lists["Tasks"];
            // Late is made only in the source list, so the target's Tasks list lacks the view the
            // configuration names.
            SPView late = sourceList.Views.Add("Late", new System.Collections.Specialized.StringCollection(), "", 30, true, false);
            string settings = "<SPConfig><ListName>Tasks</ListName><ListGuid>" + sourceList.ID + "</ListGuid><ViewGuid>" + late.ID
                + "</ViewGuid><ViewName>Late</ViewName></SPConfig>";
            IWebPartHandler chart = handler("Lorvevex.PresentationPublisher.WebPartHandlers.BambooChartPlusWebPartHandler");
            Hashtable custom = new Hashtable();
            chart.PersistPartProperties(null, webEntity(sourceWeb), null, null, new Hashtable(), ref custom, new global::Bamboo.WebParts.Chart { DataSourcesType = "SP", SharePointConfiguration = settings });

            WebPart target = new global::Bamboo.WebParts.Chart { DataSourcesType = "SP", SharePointConfiguration = settings };
            // Applying must throw ReplicatorException instead of leaving the source view's ID in
            // the configuration.
            Assert.Throws<Brabefen.Replicator.ReplicatorException>(() => chart.ApplyWebPartProperties(null, webEntity(targetWeb), null, null, new Hashtable(), custom, ref target));
        }

        /// <summary>
        /// The dashboard's chart view is pointed at the target list's view of the same URL.
        /// </summary>
        [Fact]
        public void DashboardViewIsPointedAtTheTargetView()
        {
            SPWeb sourceWeb = newRootWeb();
            SPWeb targetWeb = newRootWeb();
            global::Bamboo.WebParts.ProjectPortfolioDashboard source = new global::Bamboo.WebParts.ProjectPortfolioDashboard { ListName = "Tasks" };
            // Every property whose name ends in Configuration is emptied first, so only
            // ActiveProjectBudgetConfiguration carries a view reference into the handler.
            foreach (PropertyInfo configuration in source.GetType().GetProperties())
            {
                if (configuration.Name.EndsWith("Configuration"))
                {
                    configuration.SetValue(source, "", null);
                }
            }
            // The bar chart XML names the source list's default view by ID, with the title All.
            source.ActiveProjectBudgetConfiguration = "<SerializeBarChart><View ID=\"" + sourceWeb.Lists["Tasks"].DefaultView.ID + "\" Title=\"All\" /></SerializeBarChart>";
            IWebPartHandler dashboard = handler("Lorvevex.PresentationPublisher.WebPartHandlers.BambooProjectPortfolioDashboardWebPartHandler");
            Hashtable custom = new Hashtable();
            dashboard.PersistPartProperties(null, webEntity(sourceWeb), null, null, new Hashtable(), ref custom, source);

            // The target part starts blank, so anything it ends up holding came through custom.
            WebPart target = new global::Bamboo.WebParts.ProjectPortfolioDashboard();
            dashboard.ApplyWebPartProperties(null, webEntity(targetWeb), null, null, new Hashtable(), custom, ref target);
            // Both Tasks lists come from the same template, so their default views share a URL
            // while their IDs differ. The target's ID must appear in the configuration.
            Assert.Contains(targetWeb.Lists["Tasks"].DefaultView.ID.ToString(), ((global::Bamboo.WebParts.ProjectPortfolioDashboard)target).ActiveProjectBudgetConfiguration);
        }
    }
}
