using System;
using System.Data;
using System.Data.SqlClient;
using Brabefen.Entities;
using Lorvevex.Common.Databases;
using Lorvevex.Replicator.PerformanceCounters;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Rules.Actions;
using Lorvevex.Replicator.Rules.Conditions;
using Microsoft.ApplicationBlocks.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Npgsql;
using Xunit;

namespace Lorvevex.Replicator.Tests
{
    /// <summary>
    /// A connection's performance counters and a map's rules, through the product's classes on
    /// the replicator's configuration database (the engine fixture's).
    /// </summary>
    [Collection("Engine")]
    public class CountersAndRulesTests
    {
        public CountersAndRulesTests(EngineDatabaseFixture Fixture)
        {
            SqlServerStandIn.Start();
        }

        /// <summary>
        /// RecordCounters' custom snapshot returns the time it was taken; the Custom counter read
        /// back is the latest snapshot, with that time and the totals of then. The connection's
        /// current totals, which its stats (the monitor's History tab) read, count its completed
        /// packages though no snapshot of that type is ever taken, and its last package is its
        /// latest package's.
        /// </summary>
        [Fact]
        public void CustomSnapshotReturnsItsTimeAndTheConnectionsCurrentCounterIsFound()
        {
            Replicator replicator = new Replicator();
            Guid id = DataAccessFixture.SavePublishServer(replicator, replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            SqlHelper.ExecuteNonQuery(replicator.ReplicatorConnection.ReplicatorConfigDatabase.Connection, CommandType.Text,
                "INSERT INTO Servers (VirtualServerID, ServerID, Name, EnableOutbound, TypeName, AssemblyName) VALUES (@Id, 1, 'to-sp2', true, '', '')", new SqlParameter("@Id", id));
            PerformanceCounter.CreatePerformanceCounterSnapshot(replicator, 1, id, PerformanceCounterTypes.Custom);
            Guid package = Guid.NewGuid();
            SqlHelper.ExecuteNonQuery(replicator.ReplicatorConnection.ReplicatorConfigDatabase.Connection, CommandType.Text,
                "INSERT INTO ReplicationPackages (PackageID, VirtualServerID, Direction, EventCount, Status) VALUES (@Package, @Id, 0, 3, 1);" +
                "INSERT INTO PackageConnections (WebApplicationID, PackageID, ServerID) VALUES (@Id, @Package, 1)", new SqlParameter("@Package", package), new SqlParameter("@Id", id));

            DateTime taken = PerformanceCounter.CreatePerformanceCounterSnapshot(replicator, 1, id, PerformanceCounterTypes.Custom);

            Assert.Equal(DateTime.UtcNow, taken, TimeSpan.FromMinutes(1));
            PerformanceCounter custom = new PerformanceCounter(1, id, PerformanceCounterTypes.Custom);
            Assert.Equal(taken, custom.CreatedDate);
            Assert.Equal(1L, custom.TotalPackagesProcessedOutbound);
            Assert.Equal(3L, custom.TotalItemsProcessedOutbound);
            ServerStats stats = new Replicator().PublishServers.GetPublishServerByID(id).Servers[1].Stats;
            Assert.Equal(1L, stats.PerformanceCounterCurrent.TotalPackagesProcessedOutbound);
            Assert.Equal(3L, stats.PerformanceCounterCurrent.TotalItemsProcessedOutbound);
            // The connection's last package (the History tab's connection grid).
            Assert.Equal(DateTime.UtcNow, stats.LastPackageProcessingTime, TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// The History tab's time interval: a package created two hours ago is counted in the
        /// publish server's package stats for the last day and for all, not for the last hour.
        /// </summary>
        [Fact]
        public void PackageStatsCountThePackagesOfTheTimeInterval()
        {
            Replicator replicator = new Replicator();
            Guid id = DataAccessFixture.SavePublishServer(replicator, replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            SqlHelper.ExecuteNonQuery(replicator.ReplicatorConnection.ReplicatorConfigDatabase.Connection, CommandType.Text,
                "INSERT INTO ReplicationPackages (PackageID, VirtualServerID, Direction, EventCount, Status, CreatedDate) VALUES (@Package, @Id, 0, 1, 1, getutcdate() - interval '2 hours')",
                new SqlParameter("@Package", Guid.NewGuid()), new SqlParameter("@Id", id));
            PublishServerPackageProcessingStats stats = new Replicator().PublishServers.GetPublishServerByID(id).PackageProcessingStats;

            stats.PackageThreshold = 24;
            Assert.Equal(1, stats.OutboundCompletedPackageCount);
            stats.PackageThreshold = -1;
            Assert.Equal(1, stats.OutboundCompletedPackageCount);
            stats.PackageThreshold = 1;
            Assert.Equal(0, stats.OutboundCompletedPackageCount);
        }

        /// <summary>
        /// A rule saved with a condition and an action (as the rule wizard saves it) keeps both when
        /// its map's rules are read again.
        /// </summary>
        [Fact]
        public void RuleKeepsItsConditionAndActionWhenReadBackThroughItsMap()
        {
            withDocsFamily("lorvevex_rules_", (app, family) =>
            {
                ReplicationMap map = (ReplicationMap)family.RootReplicationMap;

                Rule rule = map.Rules.Add();
                rule.Name = "No text files";
                // The wizard's step reads the rule's conditions and actions (none yet) before it adds its own.
                Assert.Equal(0, rule.Conditions.Count + rule.Actions.Count);
                rule.Conditions.Add(new RuleCondition(Guid.NewGuid(), "Text files", new RuleConditionListItemFileExtension { Extensions = "txt" }));
                rule.Actions.Add(new RuleAction(Guid.NewGuid(), "Skip", new RuleActionSkipEvent()));
                rule.Update();

                ReplicationMap read = (ReplicationMap)((ReplicationMapFamily)new Replicator().PublishServers.GetPublishServerByID(app.Id).AllReplicationMapFamilies.GetMapFamilyByLocalId(family.LocalFamilyId)).RootReplicationMap;
                Rule saved = read.Rules.GetRuleByID(rule.RuleID);
                Assert.Equal(1, saved.Conditions.Count);
                Assert.Equal("txt", ((RuleConditionListItemFileExtension)saved.Conditions[0].Condition).Extensions);
                Assert.Equal(1, saved.Actions.Count);
                Assert.IsType<RuleActionSkipEvent>(saved.Actions[0].Action);
            });
        }

        /// <summary>
        /// Conditions given to a saved rule before its own were read (as a rule read from a
        /// package gets them) are the ones that its next save keeps.
        /// </summary>
        [Fact]
        public void RuleSavesTheConditionsGivenToItBeforeItsOwnWereRead()
        {
            withDocsFamily("lorvevex_rules2_", (app, family) =>
            {
                Rule rule = ((ReplicationMap)family.RootReplicationMap).Rules.Add();
                rule.Name = "No text files";
                rule.Conditions.Add(new RuleCondition(Guid.NewGuid(), "Text files", new RuleConditionListItemFileExtension { Extensions = "txt" }));
                rule.Update();
                Func<Rule> read = () => ((ReplicationMap)((ReplicationMapFamily)new Replicator().PublishServers.GetPublishServerByID(app.Id).AllReplicationMapFamilies.GetMapFamilyByLocalId(family.LocalFamilyId)).RootReplicationMap).Rules.GetRuleByID(rule.RuleID);

                Rule saved = read();
                RuleConditionCollection conditions = new RuleConditionCollection(saved.Replicator, saved);
                conditions.Add(new RuleCondition(Guid.NewGuid(), "Word files", new RuleConditionListItemFileExtension { Extensions = "docx" }));
                saved.Conditions = conditions;
                saved.Update();

                Assert.Equal("docx", ((RuleConditionListItemFileExtension)read().Conditions[0].Condition).Extensions);
            });
        }

        /// <summary>
        /// The web service's lookup of a web by its id (RetrieveMapID, BuildReplicationReport)
        /// finds the web and leaves its site on the SPSite it had.
        /// </summary>
        [Fact]
        public void WebFoundByItsIdLeavesItsSiteOnItsSPSite()
        {
            withDocsFamily("lorvevex_web_", (app, family) =>
            {
                SPSite spSite = app.Sites[0];
                string remaining;
                Site site = ((SPPublishServer)new Replicator().PublishServers.GetPublishServerByID(app.Id)).DetermineSite(spSite.Url, Guid.Empty, out remaining);
                SPSite before = site.SPSite;

                Assert.Equal(spSite.RootWeb.ID, site.DetermineWeb(remaining, spSite.RootWeb.ID).SPWeb.ID);
                Assert.Same(before, site.SPSite);
            });
        }

        /// <summary>
        /// A site collection deleted from the farm is no longer reported as existing.
        /// </summary>
        [Fact]
        public void DeletedSiteCollectionNoLongerExists()
        {
            withDocsFamily("lorvevex_gone_", (app, family) =>
            {
                string remaining;
                Site site = ((SPPublishServer)new Replicator().PublishServers.GetPublishServerByID(app.Id)).DetermineSite(app.Sites[0].Url, Guid.Empty, out remaining);
                Assert.True(site.ShareSiteExists);
                app.Sites[0].Delete();
                Assert.False(site.ShareSiteExists);
            });
        }

        /// <summary>
        /// An inbound package that has just come in without a connection yet waits for one: after
        /// a pass of package processing it still needs attention, for the next pass.
        /// </summary>
        [Fact]
        public void NewInboundPackageWithoutAConnectionStillNeedsAttentionAfterAPass()
        {
            withDocsFamily("lorvevex_inbound_", (app, family) =>
            {
                Replicator replicator = new Replicator();
                Guid package = Guid.NewGuid();
                // A package a remote farm cascades, as the web service creates it (Creating), just come in.
                SqlHelper.ExecuteNonQuery(replicator.ReplicatorConnection.ReplicatorConfigDatabase.Connection, CommandType.Text,
                    "INSERT INTO ReplicationPackages (PackageID, VirtualServerID, OriginalVirtualServerID, Direction, State, Status, StateDate, CreatedDate, NeedsAttention, NeedsAttentionDate," +
                    " FamilyId, LocalFamilyId, ReplicationObjectID, ClassificationId, SiteID, WebID, TargetID, PrevPackageID, MapName, GroupName, RepositoryId, StatusMessage, SpecificServer," +
                    " DestinationUrl, QueueSetName, EventsLocation, SequenceKey, ConflictCount, QueueItemCount, SourceServerID, SequenceNumber, PrevSequenceNumber, MapType, DataState," +
                    " NeededDataState, EventCount, Adaptive, SpecificServerSet, BitBucketData, ForceAdded)" +
                    " VALUES (@Package, @Id, @Id, 1, -4, 0, getutcdate(), getutcdate(), true, getutcdate(), @Empty, @Empty, @Empty, @Empty, @Empty, @Empty, @Empty, @Empty," +
                    " '', '', '', '', '', '', '', '', '', 0, 0, -1, 1, 0, -3, 0, 0, 1, false, false, false, false)",
                    new SqlParameter("@Package", package), new SqlParameter("@Id", app.Id), new SqlParameter("@Empty", Guid.Empty));

                PublishServer publishServer = replicator.PublishServers.GetPublishServerByID(app.Id);
                publishServer.Enabled = true;
                publishServer.ProcessPackages();

                Assert.True((bool)SqlHelper.ExecuteScalar(replicator.ReplicatorConnection.ReplicatorConfigDatabase.Connection, CommandType.Text,
                    "SELECT NeedsAttention FROM ReplicationPackages WHERE PackageID = @Package", new SqlParameter("@Package", package)));
            });
        }

        /// <summary>
        /// A connection that joins the family's group keeps the URL and the disabled state that the
        /// map's own entry for it already had.
        /// </summary>
        [Fact]
        public void ConnectionJoiningTheGroupKeepsTheMapsEntryForIt()
        {
            withDocsFamily("lorvevex_member_", (app, family) =>
            {
                Replicator replicator = new Replicator();
                SqlHelper.ExecuteNonQuery(replicator.ReplicatorConnection.ReplicatorConfigDatabase.Connection, CommandType.Text,
                    "INSERT INTO Servers (VirtualServerID, ServerID, RemoteVirtualServerID, Name, EnableOutbound, TypeName, AssemblyName) VALUES (@Id, 1, gen_random_uuid(), 'to-sp2', true, '', '')", new SqlParameter("@Id", app.Id));
                PublishServer publishServer = replicator.PublishServers.GetPublishServerByID(app.Id);
                Func<PublishServer, ReplicationMap> map = p => (ReplicationMap)((ReplicationMapFamily)p.AllReplicationMapFamilies.GetMapFamilyByLocalId(family.LocalFamilyId)).RootReplicationMap;
                ReplicationMapServer entry = map(publishServer).Servers.Add(publishServer.Servers[1], false);
                entry.URL = "/sites/other/Lists/Docs";
                entry.Enabled = false;
                map(publishServer).Update();

                publishServer.ReplicationGroups.DefaultReplicationGroup.Members.Add(publishServer.Servers[1]).Update();

                entry = map(new Replicator().PublishServers.GetPublishServerByID(app.Id)).Servers.GetReplicationMapServerByServerID(1);
                Assert.Equal("/sites/other/Lists/Docs", entry.URL);
                Assert.False(entry.Enabled);
            });
        }

        /// <summary>
        /// A web application whose content database (named from the prefix) has its replicator
        /// database, and the map family of its list "Docs" in the default replication group.
        /// </summary>
        private static void withDocsFamily(string contentPrefix, Action<SPWebApplication, ReplicationMapFamily> test)
        {
            Environment.SetEnvironmentVariable("SPSTUB_CONTENTDATABASENAME", contentPrefix + System.Diagnostics.Process.GetCurrentProcess().Id);
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            Environment.SetEnvironmentVariable("SPSTUB_CONTENTDATABASENAME", null);
            string content = (app.ContentDatabases[0].Name + "_lorvevex").ToLowerInvariant();
            DataAccessDatabase.adminScalar("CREATE DATABASE " + content, null);
            try
            {
                using (Database database = new Database(content, "127.0.0.1", false, 120))
                {
                    DataAccessFixture.MakeReplicatorDatabase(database);
                }
                SPSite site = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org");
                site.RootWeb.Lists.Add("Docs", "", SPListTemplateType.GenericList);
                PublishServer publishServer = new Replicator().PublishServers.Add(app);
                publishServer.Update();
                IEntity list = publishServer.Connection.FetchEntityByURL(null, site.Url + "/Lists/Docs", LogicalContainerType.List, true);
                ReplicationMapFamily family = (ReplicationMapFamily)publishServer.AllReplicationMapFamilies.Add(list);
                family.Name = "Docs";
                family.ReplicationGroup = publishServer.ReplicationGroups.DefaultReplicationGroup;
                family.Update(false);
                test(app, family);
            }
            finally
            {
                NpgsqlConnection.ClearAllPools();
                DataAccessDatabase.adminScalar("DROP DATABASE IF EXISTS " + content + " WITH (FORCE)", null);
            }
        }

        /// <summary>
        /// A list title ends with the rule's value when its last occurrence is at its end, though
        /// the value stands earlier in the title too; a shorter title does not end with it.
        /// </summary>
        [Fact]
        public void ListTitleEndsWithLooksAtTheTitlesEnd()
        {
            ListTitleProbe probe = new ListTitleProbe();
            Assert.True(probe.Compare(RuleConditionBase.ListTitleOperators.EndsWith, "Docs and Docs", "Docs"));
            Assert.False(probe.Compare(RuleConditionBase.ListTitleOperators.NotEndsWith, "Docs and Docs", "Docs"));
            Assert.True(probe.Compare(RuleConditionBase.ListTitleOperators.NotEndsWith, "Doc", "Docs"));
        }

        /// <summary>
        /// A list match saved with its title comparison off and no title is loaded back.
        /// </summary>
        [Fact]
        public void ListMatchWithoutTitleComparisonLoadsBack()
        {
            RuleConditionListMatch saved = new RuleConditionListMatch { ListTitleCompareEnabled = false };
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            RuleConditionListMatch loaded = new RuleConditionListMatch();
            loaded.LoadXML(saved.SaveToXML(doc, null, null, 0, true), true, null);
            Assert.False(loaded.ListTitleCompareEnabled);
        }

        private class ListTitleProbe : RuleConditionListMatch
        {
            public bool Compare(RuleConditionBase.ListTitleOperators Operator, string Title, string Value)
            {
                return compareListTitle(Operator, Title, Value);
            }
        }
    }
}
