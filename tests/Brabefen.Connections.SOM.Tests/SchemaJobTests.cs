/*
 * Checks that schema entities reach another place intact when moved with the SOM operations. A
 * site column and a content type are filled from one site collection, passed through XML and
 * created in a second one. A list update takes away a column that only the target list has. A
 * theme and a workflow association keep their payload across a save-and-load round trip. Each
 * SharePoint test builds its own web application on the next port from TestPorts.Next, so tests
 * share no farm objects. Entities are filled before travel, so the XML copy holds the filled
 * contents and none of the source's SharePoint objects.
 */
using System;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Brabefen.Connections.SOM.Tests
{
    public class SchemaJobTests
    {
        /// <summary>
        /// Sets SPSTUB_BUILDVERSION once, before the first test of the class builds a farm object.
        /// The other test classes set the same value, so the order in which classes run does not
        /// change it.
        /// </summary>
        static SchemaJobTests()
        {
            Environment.SetEnvironmentVariable("SPSTUB_BUILDVERSION", "12.0.0.6421");
        }

        /// <summary>
        /// Wraps a site collection's root web in a site entity under a new web application entity,
        /// then a web entity under that site. Each call builds new objects, so source and target
        /// never share parent entities.
        /// </summary>
        private static ReplicatorWebEntity rootWebEntity(SPSite Site)
        {
            ReplicatorSiteEntity siteEntity = new ReplicatorSiteEntity();
            siteEntity.SetSPSite(new Brabefen.Entities.SOM.ReplicatorWebApplicationEntity(), Site);
            ReplicatorWebEntity webEntity = new ReplicatorWebEntity();
            webEntity.SetSPWeb(siteEntity, Site.RootWeb);
            return webEntity;
        }

        /// <summary>
        /// The entity as the target receives it: serialised and read back, without the source's
        /// SharePoint objects.
        /// </summary>
        private static T travel<T>(T Entity) where T : IEntity, new()
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // The copy can only get what SaveToXML writes into this element.
            System.Xml.XmlElement element = Entity.SaveToXML(doc, "urn:Brabefen-Replicator/1", string.Empty, 3, true);
            // The new() constraint makes the copy a fresh instance, so nothing of the original
            // object reaches it except through the XML.
            T copy = new T();
            copy.LoadXML(element, true, new Brabefen.EntityOperations.SOM.FieldTypes.FieldFactory());
            return copy;
        }

        [Fact]
        public void SiteColumnAndContentTypeAreCreatedInAnotherSiteCollection()
        {
            // One web application with the source at the root path and the target at /sites/target
            // gives two site collections in a single farm.
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            SPSite source = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org");
            SPSite target = app.Sites.Add("/sites/target", "DOMAIN\\owner", "owner@example.org");
            SPWeb sourceWeb = source.RootWeb;
            // Fields.Add returns the internal name, and GetFieldByInternalName turns it back into
            // the field. The final assertion looks the column up on the target by that same
            // internal name.
            SPField budget = sourceWeb.Fields.GetFieldByInternalName(sourceWeb.Fields.Add("Budget", SPFieldType.Number, false));
            // The content type derives from the web's Item type and is added to the source root
            // web only, so the target has no Project type before replication.
            SPContentType project = sourceWeb.ContentTypes.Add(new SPContentType(sourceWeb.AvailableContentTypes["Item"], sourceWeb.ContentTypes, "Project"));
            TestHost host = new TestHost();

            SiteColumnEntity column = new SiteColumnEntity();
            column.SetSPField(rootWebEntity(source), budget);
            // The column's definition is loaded into the entity at contents level with a full
            // content fill before it is serialised.
            new SiteColumnOperations(host).FillEntity(column, EntityFillLevel.Contents, ContentEntityFillLevel.Full, string.Empty);
            SiteColumnEntity sent = travel(column);
            // Creation gets only the travelled copy, as both entity arguments, and the target root
            // web entity as parent, so it cannot draw on the source SPField.
            new SiteColumnOperations(host).CreateEntity(sent, sent, rootWebEntity(target));

            ReplicatorContentTypeEntity contentType = new ReplicatorContentTypeEntity();
            contentType.SetSPContentType(rootWebEntity(source), project);
            new ContentTypeOperations(host).FillEntity(contentType, EntityFillLevel.Contents, ContentEntityFillLevel.Full, string.Empty);
            ReplicatorContentTypeEntity sentType = travel(contentType);
            // Same fill, travel and create sequence as the column, aimed at the same target root
            // web.
            new ContentTypeOperations(host).CreateEntity(sentType, sentType, rootWebEntity(target));

            // Both lookups go to the target root web, so a column or type that exists only on the
            // source fails here.
            Assert.NotNull(target.RootWeb.Fields.GetFieldByInternalName(budget.InternalName));
            Assert.NotNull(target.RootWeb.ContentTypes["Project"]);
        }

        [Fact]
        public void ColumnDroppedFromTheSourceListIsDroppedFromTheTargetList()
        {
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            SPSite source = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org");
            SPSite target = app.Sites.Add("/sites/target", "DOMAIN\\owner", "owner@example.org");
            SPList sourceList = source.RootWeb.Lists[source.RootWeb.Lists.Add("Tasks", "", SPListTemplateType.GenericList)];
            SPList targetList = target.RootWeb.Lists[target.RootWeb.Lists.Add("Tasks", "", SPListTemplateType.GenericList)];
            // Only the target list gets Obsolete, so the update has to take a column away rather
            // than add one.
            targetList.Fields.Add("Obsolete", SPFieldType.Text, false);
            TestHost host = new TestHost();

            ReplicatorListEntity list = new ReplicatorListEntity();
            list.SetSPList(rootWebEntity(source), sourceList);
            // The Fields fill level loads the source list's columns, which the update then sets
            // against the target list.
            new ListOperations { OperationHost = host }.FillEntity(list, EntityFillLevel.Contents, ReplicatorListEntity.ListEntityFillLevel.Fields, string.Empty);
            ReplicatorListEntity targetEntity = new ReplicatorListEntity();
            targetEntity.SetSPList(rootWebEntity(target), targetList);
            // The source entity was never travelled and still wraps the source list. The target
            // entity names the list that is changed.
            new ListOperations { OperationHost = host }.UpdateEntity(list, list, targetEntity, false);

            Assert.False(target.RootWeb.Lists["Tasks"].Fields.ContainsField("Obsolete"));
            // Title comes with a generic list on both sides, so this checks that the update
            // removed only the extra column and not every column.
            Assert.True(target.RootWeb.Lists["Tasks"].Fields.ContainsField("Title"));
        }

        [Fact]
        public void ThemeKeepsItsBackgroundPictureOnTheWay()
        {
            Brabefen.Replicator.Entities.LookAndFeel.SiteThemeEntity theme = new Brabefen.Replicator.Entities.LookAndFeel.SiteThemeEntity();
            theme.ImageFileName = "back.png";
            // Four arbitrary bytes are enough, because the check is only that the array survives
            // the XML round trip.
            theme.BackgroundImageFile = new byte[] { 137, 80, 78, 71 };

            // Assert.Equal compares arrays element by element, so a copy holding the same bytes
            // passes.
            Assert.Equal(theme.BackgroundImageFile, travel(theme).BackgroundImageFile);
        }

        [Fact]
        public void WorkflowFileWithACommaInItsNameKeepsNameAndContentsOnTheWay()
        {
            SPDWorkflowAssociationEntity workflow = new SPDWorkflowAssociationEntity();
            // Both the file name and the XML text contain a comma. The value must come back whole
            // under the exact name for the lookup below to succeed.
            workflow.Files.Add("Review, final.xoml.wfconfig.xml", "<WorkflowConfig Version=\"1.0, 2\" />");

            Assert.Equal("<WorkflowConfig Version=\"1.0, 2\" />", travel(workflow).Files["Review, final.xoml.wfconfig.xml"]);
        }
    }
}
