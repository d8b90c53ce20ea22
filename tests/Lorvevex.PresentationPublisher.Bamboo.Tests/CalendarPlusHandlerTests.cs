/*
 * Checks that the Calendar Plus handler rewrites the Gantt percent column's internal name when a
 * calendar part moves to a list whose column has the same title but a different internal name.
 * newProjectList makes each list on its own web application and titles its number column Progress
 * whatever name it was added under. The handler is created by class name from its assembly.
 * PersistPartProperties records the source side into a custom hashtable. ApplyWebPartProperties
 * then uses that table on a part that still holds the source settings.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Xml;
using BambooCalendarWebPart;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

// The stand-in farm is one per process: its tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Lorvevex.PresentationPublisher.Bamboo.Tests
{
    public class CalendarPlusHandlerTests
    {
        static CalendarPlusHandlerTests()
        {
            Environment.SetEnvironmentVariable("SPSTUB_BUILDVERSION", "12.0.0.6421");
        }

        /// <summary>
        /// Makes a Projects list on a new root web with a number column added under ProgressName
        /// and retitled Progress. Two lists can then share a display name and differ in internal
        /// name, for example one added as Progress and one as Percent.
        /// </summary>
        private static SPList newProjectList(string ProgressName)
        {
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            SPWeb web = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org").RootWeb;
            SPList list = web.Lists[web.Lists.Add("Projects", "", SPListTemplateType.GenericList)];
            SPField field = list.Fields[list.Fields.Add(ProgressName, SPFieldType.Number, false)];
            field.Title = "Progress";
            // Update stores the new title, which lets Fields["Progress"] find the column by title
            // later.
            field.Update();
            return list;
        }

        /// <summary>
        /// Builds fresh site and web entities for the given web's site collection and that web.
        /// </summary>
        private static ReplicatorWebEntity webEntity(SPWeb Web)
        {
            ReplicatorSiteEntity siteEntity = new ReplicatorSiteEntity();
            siteEntity.SetSPSite(new Brabefen.Entities.SOM.ReplicatorWebApplicationEntity(), Web.Site);
            ReplicatorWebEntity entity = new ReplicatorWebEntity();
            entity.SetSPWeb(siteEntity, Web);
            return entity;
        }

        [Fact]
        public void GanttColumnTakesTheTargetListsInternalName()
        {
            SPList sourceList = newProjectList("Progress");
            SPList targetList = newProjectList("Percent");
            // The settings name the source list by name and ID and give the Gantt percent column
            // by title and the source's internal name. The same string is later put on the target
            // part.
            string settings = "<SharePointConfig><DataSourceType>SP</DataSourceType><ListName>Projects</ListName><ListGuid>" + sourceList.ID + "</ListGuid>"
                + "<GanttViewConfig><GanttViewPercentColumn><DisplayName>Progress</DisplayName><InternalName>"
                + sourceList.Fields["Progress"].InternalName + "</InternalName></GanttViewPercentColumn></GanttViewConfig></SharePointConfig>";
            BambooCalendar source = new BambooCalendar { SharePointConfiguration = settings };

            IWebPartHandler calendarHandler = (IWebPartHandler)Assembly.Load("Lorvevex.PresentationPublisher.Bamboo")
                .CreateInstance("Lorvevex.PresentationPublisher.WebPartHandlers.BambooCalendarPlusWebPartHandler");
            Hashtable custom = new Hashtable();
            // The handler gets the source web entity, nulls and an empty property table. custom
            // comes back holding what the apply step reads.
            calendarHandler.PersistPartProperties(null, webEntity(sourceList.ParentWeb), null, null, new Hashtable(), ref custom, source);

            // The target part starts with the source settings, as a page copy would bring it over.
            WebPart target = new BambooCalendar { SharePointConfiguration = settings };
            calendarHandler.ApplyWebPartProperties(null, webEntity(targetList.ParentWeb), null, null, new Hashtable(), custom, ref target);
            XmlDocument applied = new XmlDocument();
            applied.LoadXml(((BambooCalendar)target).SharePointConfiguration);
            // Both lists have a Progress column, so the applied XML must hold the target's
            // internal name. The next assertion confirms that name really differs from the
            // source's.
            Assert.Equal(targetList.Fields["Progress"].InternalName, applied.SelectSingleNode("/SharePointConfig/GanttViewConfig/GanttViewPercentColumn/InternalName").InnerText);
            Assert.NotEqual(sourceList.Fields["Progress"].InternalName, targetList.Fields["Progress"].InternalName);
        }
    }
}
