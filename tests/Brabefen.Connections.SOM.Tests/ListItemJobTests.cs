/*
 * Runs the replicator's list item operations on in-memory site collections. Each test builds
 * lists, items, files or pages, wraps them in replicator entities, and drives FillEntity,
 * CreateEntity, FindEntity or UpdateEntity on them. Every test starts from its own web application
 * through newSite, and listEntity chains the site, web and list entities that an operation needs
 * as the parent. The cases cover a versioned file copied to another library, a list item copied to
 * another web, a workflow task, a discussion thread, a number saved in an older schema, a recycled
 * file restored, a page layout's assembly references, and a page in a forced-checkout library.
 */
using System;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.EntityOperations.SOM.LookAndFeel;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Brabefen.Connections.SOM.Tests
{
    public class ListItemJobTests
    {
        static ListItemJobTests()
        {
            // The version-specific assemblies (WSS40, MSF15) are not part of the product here, so
            // the farm reports WSS 3.0, whose code the operations themselves hold.
            Environment.SetEnvironmentVariable("SPSTUB_BUILDVERSION", "12.0.0.6421");
        }

        /// <summary>
        /// Each call makes a new web application on the next port from TestPorts, with one site
        /// collection at the root path "/", so no test sees another test's lists.
        /// </summary>
        private static SPSite newSite()
        {
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            return app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org");
        }

        /// <summary>
        /// Chains a site entity, a web entity and a list entity, with a new web application entity
        /// at the top. The web is placed directly under the site entity even when it is a subweb,
        /// as the target webs of these tests are.
        /// </summary>
        private static ReplicatorListEntity listEntity(SPSite Site, SPWeb Web, SPList List)
        {
            ReplicatorSiteEntity siteEntity = new ReplicatorSiteEntity();
            siteEntity.SetSPSite(new Brabefen.Entities.SOM.ReplicatorWebApplicationEntity(), Site);
            ReplicatorWebEntity webEntity = new ReplicatorWebEntity();
            webEntity.SetSPWeb(siteEntity, Web);
            ReplicatorListEntity entity = new ReplicatorListEntity();
            entity.SetSPList(webEntity, List);
            return entity;
        }

        [Fact]
        public void FileWithContentIsCreatedInAnotherLibrary()
        {
            SPSite site = newSite();
            SPWeb sourceWeb = site.RootWeb;
            SPWeb targetWeb = sourceWeb.Webs.Add("target", "Target", "", 1033, "STS#0", false, false);
            SPList source = sourceWeb.Lists[sourceWeb.Lists.Add("Docs", "", SPListTemplateType.DocumentLibrary)];
            SPList target = targetWeb.Lists[targetWeb.Lists.Add("Docs", "", SPListTemplateType.DocumentLibrary)];
            // Versioning is turned on and saved in both libraries, so each upload adds a version
            // and the target can carry the same version label as the source.
            source.EnableVersioning = true;
            source.Update();
            target.EnableVersioning = true;
            target.Update();
            source.RootFolder.Files.Add("plan.txt", System.Text.Encoding.UTF8.GetBytes("first draft"), true);
            // The second upload overwrites the first (true), so the file's current content is
            // "second draft" and its current version is the second.
            SPFile file = source.RootFolder.Files.Add("plan.txt", System.Text.Encoding.UTF8.GetBytes("second draft"), true);

            // One TestHost serves every ListItemOperations of this test.
            TestHost host = new TestHost();
            ReplicatorListItemEntity itemEntity = new ReplicatorListItemEntity();
            itemEntity.SetSPListItem(listEntity(site, sourceWeb, source), file.Item);
            // Filling at EntityFillLevel.Contents carries the file's bytes into the entity, which
            // is what the copy checked below is built from.
            new ListItemOperations(host).FillEntity(itemEntity, EntityFillLevel.Contents, ListItemEntityFillLevel.Metadata | ListItemEntityFillLevel.Attachments, string.Empty);

            // As the event controller applies it: the target is created, then updated as new.
            IEntity created = new ListItemOperations(host).CreateEntity(itemEntity, itemEntity, listEntity(site, targetWeb, target));
            new ListItemOperations(host).UpdateEntity(itemEntity, itemEntity, created, true);

            // The copy is looked up by server-relative URL in the target library's root folder,
            // where the create put it.
            SPFile copy = targetWeb.GetFile(target.RootFolder.ServerRelativeUrl + "/plan.txt");
            Assert.True(copy.Exists);
            Assert.Equal("second draft", System.Text.Encoding.UTF8.GetString(copy.OpenBinary()));
            // Two uploads with versioning on give the source item the label 2.0 on Versions[0];
            // the copy must carry the same label, not start again from 1.0.
            Assert.Equal("2.0", file.Item.Versions[0].VersionLabel);
            Assert.Equal(file.Item.Versions[0].VersionLabel, copy.Item.Versions[0].VersionLabel);
        }

        [Fact]
        public void ListItemFilledFromAListIsCreatedInAnotherWeb()
        {
            SPSite site = newSite();
            SPWeb sourceWeb = site.RootWeb;
            SPWeb targetWeb = sourceWeb.Webs.Add("target", "Target", "", 1033, "STS#0", false, false);
            SPList sourceList = sourceWeb.Lists[sourceWeb.Lists.Add("Tasks", "", SPListTemplateType.GenericList)];
            SPList targetList = targetWeb.Lists[targetWeb.Lists.Add("Tasks", "", SPListTemplateType.GenericList)];
            SPListItem item = sourceList.Items.Add();
            item["Title"] = "Order office chairs";
            item.Update();

            // Both web entities hang from the same site entity, so the source and target list
            // entities differ only in their web.
            ReplicatorSiteEntity siteEntity = new ReplicatorSiteEntity();
            siteEntity.SetSPSite(new Brabefen.Entities.SOM.ReplicatorWebApplicationEntity(), site);
            ReplicatorWebEntity sourceWebEntity = new ReplicatorWebEntity();
            sourceWebEntity.SetSPWeb(siteEntity, sourceWeb);
            ReplicatorWebEntity targetWebEntity = new ReplicatorWebEntity();
            targetWebEntity.SetSPWeb(siteEntity, targetWeb);
            ReplicatorListEntity sourceListEntity = new ReplicatorListEntity();
            sourceListEntity.SetSPList(sourceWebEntity, sourceList);
            ReplicatorListEntity targetListEntity = new ReplicatorListEntity();
            targetListEntity.SetSPList(targetWebEntity, targetList);

            TestHost host = new TestHost();
            ReplicatorListItemEntity itemEntity = new ReplicatorListItemEntity();
            itemEntity.SetSPListItem(sourceListEntity, item);
            // Only metadata is filled, which is enough to carry the Title to the target.
            new ListItemOperations(host).FillEntity(itemEntity, EntityFillLevel.Contents, ListItemEntityFillLevel.Metadata, string.Empty);

            // CreateEntity returns the entity of the new item; for a list item it is a
            // ReplicatorListItemEntity.
            ReplicatorListItemEntity created = (ReplicatorListItemEntity)new ListItemOperations(host).CreateEntity(itemEntity, itemEntity, targetListEntity);

            Assert.NotNull(created);
            // The target list started empty, so exactly one item with the source's Title shows
            // that the create copied it once.
            Assert.Equal(1, targetList.Items.Count);
            Assert.Equal("Order office chairs", targetList.Items[0]["Title"]);
        }

        [Fact]
        public void TaskOfAWorkflowWithoutHistoryListIsFilled()
        {
            SPSite site = newSite();
            SPWeb web = site.RootWeb;
            SPList docs = web.Lists[web.Lists.Add("Docs", "", SPListTemplateType.GenericList)];
            SPList tasks = web.Lists[web.Lists.Add("Tasks", "", SPListTemplateType.Tasks)];
            // The association is made with the Tasks list as its task list and null for its
            // history list, which is the case this test covers.
            Microsoft.SharePoint.Workflow.SPWorkflowAssociation association = docs.WorkflowAssociations.Add(Microsoft.SharePoint.Workflow.SPWorkflowAssociation.CreateListAssociation(web.WorkflowTemplates.GetTemplateByName("Three-state", null), "Review", tasks, null));
            SPListItem item = docs.Items.Add();
            item.Update();
            // StartWorkflow gives the instance whose InstanceId the task is tied to and whose
            // Created time is checked at the end.
            Microsoft.SharePoint.Workflow.SPWorkflow workflow = site.WorkflowManager.StartWorkflow(item, association, string.Empty);
            SPListItem task = tasks.Items.Add();
            // These three fields tie the task to its workflow instance, to the list of the item
            // under workflow, and to that item's ID.
            task["WorkflowInstanceID"] = workflow.InstanceId.ToString();
            task["WorkflowListId"] = docs.ID.ToString();
            task["WorkflowItemId"] = item.ID;
            task.Update();

            ReplicatorListEntity taskList = listEntity(site, web, tasks);
            ReplicatorListItemEntity entity = new ReplicatorListItemEntity();
            entity.SetSPListItem(taskList, task);
            new ListItemOperations(new TestHost()).ThreeStateWorkflow(taskList.ParentWeb, entity, true);

            // The workflow's Created time on the entity shows that ThreeStateWorkflow found the
            // workflow through the task's fields, even without a history list.
            Assert.Equal(workflow.Created, entity.Created);
        }

        [Fact]
        public void DiscussionThreadWithHttpInItsSubjectIsFilled()
        {
            SPSite site = newSite();
            SPWeb web = site.RootWeb;
            SPList board = web.Lists[web.Lists.Add("Team Discussion", "", SPListTemplateType.DiscussionBoard)];
            // A discussion thread is a folder in the board's root folder; its Item is the list
            // item that is filled below.
            SPFolder thread = board.RootFolder.SubFolders.Add("HTTP proxy settings");

            DiscussionBoardItemEntity entity = new DiscussionBoardItemEntity();
            entity.SetSPListItem(listEntity(site, web, board), thread.Item);
            new DiscussionBoardItemOperations { OperationHost = new TestHost() }.FillEntity(entity, EntityFillLevel.Contents, ListItemEntityFillLevel.Metadata, string.Empty);

            // FolderPath is the thread's folder name with a trailing slash; the "HTTP" at the
            // start of the subject must come through unchanged.
            Assert.Equal("HTTP proxy settings/", entity.FolderPath);
        }

        [Fact]
        public void NumberSavedInTheOlderSchemaIsReadBack()
        {
            SPSite site = newSite();
            SPWeb web = site.RootWeb;
            SPList list = web.Lists[web.Lists.Add("Projects", "", SPListTemplateType.GenericList)];
            // A Number field, so the value 1234.5 is stored as a double.
            list.Fields.Add("Budget", SPFieldType.Number, false);
            SPListItem item = list.Items.Add();
            item["Title"] = "Office move";
            item["Budget"] = 1234.5;
            item.Update();

            ReplicatorListItemEntity entity = new ReplicatorListItemEntity();
            entity.SetSPListItem(listEntity(site, web, list), item);
            new ListItemOperations(new TestHost()).FillEntity(entity, EntityFillLevel.Contents, ListItemEntityFillLevel.Metadata, string.Empty);
            // Schema versions 2 and below keep a field's value as the element's own text.
            ReplicatorListItemEntity copy = new ReplicatorListItemEntity();
            // The XML from SaveToXML goes straight into LoadXML of a fresh entity. The
            // FieldFactory builds the field objects, so each metadata entry can be cast to Field
            // below.
            copy.LoadXML(entity.SaveToXML(new System.Xml.XmlDocument(), "urn:Brabefen-Replicator/1", string.Empty, 2, true), true, new Brabefen.EntityOperations.SOM.FieldTypes.FieldFactory());

            // Value is compared as an object, so it must come back as the double 1234.5, not as
            // its text.
            Assert.Equal(1234.5, Array.Find(copy.Metadata, m => ((Brabefen.EntityOperations.SOM.FieldTypes.Field)m).InternalName == "Budget").Value);
        }

        [Fact]
        public void FileRecycledOnTheTargetIsRestored()
        {
            SPSite site = newSite();
            SPWeb web = site.RootWeb;
            SPList docs = web.Lists[web.Lists.Add("Docs", "", SPListTemplateType.DocumentLibrary)];
            // Files.Add returns the new file and Recycle moves it to the recycle bin, so the
            // library starts without plan.txt.
            docs.RootFolder.Files.Add("plan.txt", System.Text.Encoding.UTF8.GetBytes("draft"), true).Recycle();

            // The file as the restore event describes it.
            ReplicatorListItemEntity restored = new ReplicatorListItemEntity { Type = ListItemEntityType.File, Title = "plan.txt", EntityName = "plan.txt" };
            // FindEntity looks in the Docs list entity for what the restored entity describes;
            // UpdateEntity on that target puts the file back.
            RecycleBinItemListItemOperations operations = new RecycleBinItemListItemOperations { OperationHost = new TestHost() };
            IEntity target = operations.FindEntity(listEntity(site, web, docs), restored, restored);
            operations.UpdateEntity(restored, restored, target, false);

            Assert.True(web.GetFile(docs.RootFolder.ServerRelativeUrl + "/plan.txt").Exists);
        }

        [Fact]
        public void PageLayoutMovedToThisVersionIsSavedAsTheTextThatIsReadBack()
        {
            SPWeb web = newSite().RootWeb;
            SPList pages = web.Lists[web.Lists.Add("Pages", "", SPListTemplateType.DocumentLibrary)];
            // The layout registers a version 14.0 SharePoint assembly and holds a non-ASCII
            // letter, so both the reference rewrite and the UTF-8 round trip are checked.
            string layout = "<%@ Register Assembly=\"Microsoft.SharePoint, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c\" %>Über uns";
            SPFile file = pages.RootFolder.Files.Add("About.aspx", System.Text.Encoding.UTF8.GetBytes(layout), true);

            // Through its ref parameters, UpdateAssemblyReferences rewrites the text and the file
            // in place, and it returns true when it changed them.
            Assert.True(Lorvevex.Replicator.Utilities.FileHelpers.UpdateAssemblyReferences(ref layout, false, ref file));

            Assert.Contains("Version=12.0.0.0", layout);
            Assert.Equal(layout, Lorvevex.Replicator.Utilities.FileHelpers.GetPageContentsAsString(file));
        }

        [Fact]
        public void PageFilledWithoutItsFileEntityIsPublishedInAForceCheckoutLibrary()
        {
            SPSite site = newSite();
            SPWeb web = site.RootWeb;
            SPList pages = web.Lists[web.Lists.Add("Pages", "", SPListTemplateType.DocumentLibrary)];
            // ForceCheckout makes the library require checkout before edits, which is the case the
            // final assertion checks.
            pages.ForceCheckout = true;
            pages.Update();
            SPFile file = pages.RootFolder.Files.Add("Home.aspx", System.Text.Encoding.UTF8.GetBytes("<html></html>"), true);

            ReplicatorWebEntity webEntity = listEntity(site, web, pages).ParentWeb;
            WebPartPageEntity page = new WebPartPageEntity();
            // The shared scope is passed as an int; the target below reuses page.WebPartScope so
            // both sides work in the same scope.
            page.SetWebPartPageFile(webEntity, file, (int)System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);
            WebPartPageOperations operations = WebPartPageOperations.Create(new TestHost());
            // The fill levels ask for metadata and web parts only, so the page entity is filled
            // without its file entity.
            operations.FillEntity(page, EntityFillLevel.Contents, WebPartPageOperations.WebPartPageEntityFillLevel.Metadata | WebPartPageOperations.WebPartPageEntityFillLevel.WebParts, string.Empty);
            WebPartPageEntity target = new WebPartPageEntity();
            // The target wraps the same file as the source, so the update works on the page in
            // place.
            target.SetWebPartPageFile(webEntity, file, page.WebPartScope);
            operations.UpdateEntity(page, page, target, false);

            // A status of None means the update left the page checked in rather than checked out
            // to the test's user.
            Assert.Equal(SPFile.SPCheckOutStatus.None, file.CheckOutStatus);
        }
    }
}
