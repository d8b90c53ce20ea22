using System;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Jobs;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Lorvevex.Replicator.Jobs.Tests
{
    public class CommandTests
    {
        static CommandTests()
        {
            Environment.SetEnvironmentVariable("SPSTUB_BUILDVERSION", "12.0.0.6421");
        }

        private static IJob job(params string[] args)
        {
            IJob job = Program.CreateJob(args);
            job.Output = new DefaultOutput();
            return job;
        }

        [Fact]
        public void ConsistencyCheckRunsThroughWithTheReplicatorDatabaseMissing()
        {
            // The replicator database is looked up over SQL Server only (Database.DatabaseExists),
            // which waits its 60 seconds here and reports it missing: the check has nothing to fix.
            IJob check = job("-o", "RepConsistencyCheck", "-Fix");

            check.PreExecuteStatus();
            check.Execute();

            Assert.Equal(string.Empty, check.PostExecuteStatus());
        }

        [Fact]
        public void DataFolderIsMandatory()
        {
            IJob update = job("-o", "UpdateDefaultReplicatorDataFolder");

            Exception ex = Assert.Throws<Exception>(() => update.Execute());
            Assert.Equal("Data Folder parameter is mandatory.", ex.Message);
        }

        [Fact]
        public void SiteCollectionTypeRefusesTheUrlOfASubsite()
        {
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = 30000 + new Random().Next(10000) }.Create();
            SPSite site = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org");
            SPWeb web = site.RootWeb.Webs.Add("projects", "Projects", "", 1033, "STS#0", false, false);

            IJob list = job("-o", "ListConnectionBindings", "-Url", web.Url, "-Type", "Site");

            Exception ex = Assert.Throws<Exception>(() => list.Execute());
            Assert.Equal("The specified url does not reference a valid site collection.", ex.Message);
        }
    }
}
