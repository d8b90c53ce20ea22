using System;
using Lorvevex.Replicator.Features;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Lorvevex.Replicator.Features.Tests
{
    public class ReplicationStatusTests
    {
        static ReplicationStatusTests()
        {
            Environment.SetEnvironmentVariable("SPSTUB_BUILDVERSION", "12.0.0.6421");
        }

        /// <summary>
        /// The replication status receiver, registered on a list as the feature does, stamps a
        /// changed item with the web application, web, list and item it belongs to.
        /// </summary>
        [Fact]
        public void ChangedItemIsStampedWithItsIds()
        {
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            SPWeb web = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org").RootWeb;
            SPList list = web.Lists[web.Lists.Add("Tasks", "", SPListTemplateType.Tasks)];
            SPListItem item = list.Items.Add();
            item["Title"] = "Plan";
            item.Update();

            list.EventReceivers.Add(SPEventReceiverType.ItemUpdating, typeof(ReplicationStatusEventReceivers).Assembly.FullName, typeof(ReplicationStatusEventReceivers).FullName);
            item["Title"] = "Plan again";
            item.Update();

            Assert.Equal(app.Id + ";" + web.ID + ";" + list.ID + ";" + item.ID, item["ReplicationStatusColumn"]);
        }
    }
}
