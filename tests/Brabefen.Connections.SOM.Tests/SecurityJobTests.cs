/*
 * Replicates security objects with the SOM operations. A site group and its role assignment are
 * created in a second site collection. A permission entity whose platform object was cleared is
 * still found on its web. Deleting a permission on a list with broken inheritance leaves the web's
 * assignment in place. Each test builds its own web application on the next port. groupWithRole
 * adds a group owned by DOMAIN\owner and binds it to a named role on the web. Permissions are
 * filled from the live role assignment, then PlatformEntity is set to null where the later call
 * must work from the filled data alone.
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
    public class SecurityJobTests
    {
        /// <summary>
        /// Sets SPSTUB_BUILDVERSION once per process, before any test here builds a farm object.
        /// </summary>
        static SecurityJobTests()
        {
            Environment.SetEnvironmentVariable("SPSTUB_BUILDVERSION", "12.0.0.6421");
        }

        /// <summary>
        /// Builds fresh site and web entities around a site collection's root web. Each call
        /// returns new parents, so the source and target entities stay separate.
        /// </summary>
        private static ReplicatorWebEntity rootWebEntity(SPSite Site)
        {
            ReplicatorSiteEntity siteEntity = new ReplicatorSiteEntity();
            siteEntity.SetSPSite(new Brabefen.Entities.SOM.ReplicatorWebApplicationEntity(), Site);
            ReplicatorWebEntity webEntity = new ReplicatorWebEntity();
            webEntity.SetSPWeb(siteEntity, Site.RootWeb);
            return webEntity;
        }

        /// <summary>A site group of the owner's, given the role on the web.</summary>
        private static SPGroup groupWithRole(SPWeb Web, string Name, string Description, string Role)
        {
            // DOMAIN\owner is the owner every site in these tests is made with, so that user is
            // found among the site users. The group is read back by name afterwards.
            Web.SiteGroups.Add(Name, Web.SiteUsers["DOMAIN\\owner"], null, Description);
            SPGroup group = Web.SiteGroups[Name];
            SPRoleAssignment assignment = new SPRoleAssignment(group);
            // Role is the role definition's name as the tests pass it, for example Contribute or
            // Read.
            assignment.RoleDefinitionBindings.Add(Web.RoleDefinitions[Role]);
            // Adding the assignment to the web gives the group its role there. The tests later
            // find it with GetAssignmentByPrincipal.
            Web.RoleAssignments.Add(assignment);
            return group;
        }

        [Fact]
        public void GroupAndItsPermissionAreCreatedInAnotherSiteCollection()
        {
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            SPSite source = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org");
            SPSite target = app.Sites.Add("/sites/target", "DOMAIN\\owner", "owner@example.org");
            SPWeb sourceWeb = source.RootWeb;
            SPGroup group = groupWithRole(sourceWeb, "Project Members", "People on the project", "Contribute");
            TestHost host = new TestHost();
            ReplicatorWebEntity sourceWebEntity = rootWebEntity(source);
            ReplicatorWebEntity targetWebEntity = rootWebEntity(target);

            ReplicatorGroupEntity groupEntity = new ReplicatorGroupEntity();
            // Site groups belong to the site collection, so the group entity hangs under the
            // source web's parent site. Creation likewise uses the target web's parent site.
            groupEntity.SetSPGroup(sourceWebEntity.ParentSite, group);
            new GroupOperations(host).FillEntity(groupEntity, EntityFillLevel.Contents, ContentEntityFillLevel.Full, string.Empty);
            new GroupOperations(host).CreateEntity(groupEntity, groupEntity, targetWebEntity.ParentSite);

            // The permission is built from the group's assignment on the source web and is
            // parented to that web before the fill.
            ReplicatorPermissionEntity permission = new ReplicatorPermissionEntity() { PlatformEntity = sourceWeb.RoleAssignments.GetAssignmentByPrincipal(group) };
            permission.ParentEntity = sourceWebEntity;
            new PermissionOperations(host).FillEntity(permission, EntityFillLevel.Contents, ContentEntityFillLevel.Full, string.Empty);
            // Clearing the platform object after the fill makes CreateEntity work from the filled
            // data instead of the source's SPRoleAssignment.
            permission.PlatformEntity = null;
            new PermissionOperations(host).CreateEntity(permission, permission, targetWebEntity);

            SPGroup copy = target.RootWeb.SiteGroups["Project Members"];
            Assert.Equal("People on the project", copy.Description);
            SPRoleAssignment copyAssignment = target.RootWeb.RoleAssignments.GetAssignmentByPrincipal(copy);
            // Contribute is the single role groupWithRole bound, so it must be the first binding
            // on the target assignment.
            Assert.Equal("Contribute", copyAssignment.RoleDefinitionBindings[0].Name);
        }

        [Fact]
        public void PermissionIsFoundByItsNewEntityWhenThereIsNoOldOne()
        {
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            SPSite site = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org");
            SPWeb web = site.RootWeb;
            SPGroup group = groupWithRole(web, "Readers", "People who read", "Read");
            TestHost host = new TestHost();
            ReplicatorWebEntity webEntity = rootWebEntity(site);
            ReplicatorPermissionEntity permission = new ReplicatorPermissionEntity() { PlatformEntity = web.RoleAssignments.GetAssignmentByPrincipal(group) };
            permission.ParentEntity = webEntity;
            new PermissionOperations(host).FillEntity(permission, EntityFillLevel.Contents, ContentEntityFillLevel.Full, string.Empty);
            // With the platform object cleared and null passed as the old entity, FindEntity has
            // only the filled new entity to locate the web's assignment.
            permission.PlatformEntity = null;

            Assert.NotNull(new PermissionOperations(host).FindEntity(webEntity, null, permission));
        }

        [Fact]
        public void PermissionDeletedOnAListIsRemovedFromTheListOnly()
        {
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            SPSite site = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org");
            SPWeb web = site.RootWeb;
            SPGroup group = groupWithRole(web, "Readers", "People who read", "Read");
            SPList list = web.Lists[web.Lists.Add("Tasks", "", SPListTemplateType.GenericList)];
            // Passing true copies the web's role assignments onto the list, so the list gets its
            // own assignment for Readers while the web keeps its own.
            list.BreakRoleInheritance(true);
            ReplicatorListEntity listEntity = new ReplicatorListEntity();
            listEntity.SetSPList(rootWebEntity(site), list);
            TestHost host = new TestHost();
            ReplicatorPermissionEntity permission = new ReplicatorPermissionEntity() { PlatformEntity = list.RoleAssignments.GetAssignmentByPrincipal(group) };
            permission.ParentEntity = listEntity;
            // PlatformEntity stays set here, unlike in the other tests, and DeleteEntity receives
            // the permission as both of its arguments.
            new PermissionOperations(host).FillEntity(permission, EntityFillLevel.Contents, ContentEntityFillLevel.Full, string.Empty);

            new PermissionOperations(host).DeleteEntity(permission, permission);

            // GetAssignmentByPrincipal throws ArgumentException for a principal with no
            // assignment. The throw shows the list's copy is gone, and the next line shows the
            // web's copy remains.
            Assert.Throws<ArgumentException>(() => list.RoleAssignments.GetAssignmentByPrincipal(group));
            Assert.NotNull(web.RoleAssignments.GetAssignmentByPrincipal(group));
        }
    }
}
