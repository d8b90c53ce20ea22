/*
 * Builds replicator jobs from command-line style arguments through Program.CreateJob and checks
 * four operations end to end: the consistency check's status, the entries of the DumpInfo archive,
 * the argument check of the data-folder update and the refusal of a subsite URL by the binding
 * listing. The static constructor sets process-wide environment variables before any test here
 * runs, so they are in place for every job built afterwards, with a configuration database name
 * that differs from one test process to the next.
 */
using System;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Xml;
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
            // A configuration database of this run's own, whose replicator database is not made: the
            // setup's shared one holds what other farms' runs put there.
            Environment.SetEnvironmentVariable("SPSTUB_CONFIGDATABASENAME", "lorvevex_jobs_" + System.Diagnostics.Process.GetCurrentProcess().Id);
        }

        /// <summary>
        /// CreateJob turns the argument list into a job, and the job is given a DefaultOutput
        /// before the caller runs any of its methods.
        /// </summary>
        private static IJob job(params string[] args)
        {
            IJob job = Program.CreateJob(args);
            job.Output = new DefaultOutput();
            return job;
        }

        [Fact]
        public void ConsistencyCheckRunsThroughWithTheReplicatorDatabaseMissing()
        {
            // The replicator database is looked up through SQL Server (Database.DatabaseExists, on the
            // SQL Server stand-in) and reported missing: the check has nothing to fix.
            IJob check = job("-o", "RepConsistencyCheck", "-Fix");

            check.PreExecuteStatus();
            check.Execute();

            // An empty status after execution means the check reported nothing, and any message at
            // all fails the equality.
            Assert.Equal(string.Empty, check.PostExecuteStatus());
        }

        [Fact]
        public void DumpInfoZipsLicenceSettingsAndPackageData()
        {
            // The GUID in "N" form (32 hex digits, no hyphens) gives each run a directory of its
            // own, so runs do not meet each other's files.
            string dir = Path.Combine(Path.GetTempPath(), "dumpinfo-" + Guid.NewGuid().ToString("N"));
            // DumpInfo ends the export directory with a backslash (a Windows path) before it names its files.
            string zipPath = dir + "\\BrabefenReplicatorStats.zip";
            try
            {
                IJob dump = job("-o", "DumpInfo", "-ExportPath", dir);

                dump.Execute();

                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    string licence = new StreamReader(zip.GetEntry("LicenseKey.txt").Open()).ReadToEnd();
                    Assert.Contains("Farm ID: " + SPFarm.Local.Id, licence);

                    XmlDocument packages = new XmlDocument();
                    packages.Load(zip.GetEntry("PackageData.txt").Open());
                    Assert.Equal("PackageData", packages.DocumentElement.Name);

                    // Single fails when no entry ends with this name and when more than one does,
                    // so the archive must hold exactly one settings file, whatever folder it sits
                    // under.
                    ZipArchiveEntry settings = zip.Entries.Single(e => e.FullName.EndsWith("ReplicatorSettings.xml"));
                    XmlDocument export = new XmlDocument();
                    export.Load(settings.Open());
                    Assert.Equal("Farm", export.DocumentElement.FirstChild.LocalName);
                }
            }
            finally
            {
                // The zip is deleted by its own path because, where '/' is the separator, the
                // backslash makes it a file beside dir rather than inside it, and removing the
                // directory would miss it.
                File.Delete(zipPath);
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        [Fact]
        public void DataFolderIsMandatory()
        {
            IJob update = job("-o", "UpdateDefaultReplicatorDataFolder");

            // Assert.Throws matches the exact type, so a subclass of Exception fails this test
            // just as a different message would.
            Exception ex = Assert.Throws<Exception>(() => update.Execute());
            Assert.Equal("Data Folder parameter is mandatory.", ex.Message);
        }

        [Fact]
        public void SiteCollectionTypeRefusesTheUrlOfASubsite()
        {
            // A web application on a port of its own from TestPorts, with a root site collection
            // and a subsite "projects" under it.
            SPWebApplication app = new SPWebApplicationBuilder(SPFarm.Local) { Port = TestPorts.Next() }.Create();
            SPSite site = app.Sites.Add("/", "DOMAIN\\owner", "owner@example.org");
            SPWeb web = site.RootWeb.Webs.Add("projects", "Projects", "", 1033, "STS#0", false, false);

            // The subsite's URL is not the root of a site collection, so asking for bindings of
            // type Site must be refused.
            IJob list = job("-o", "ListConnectionBindings", "-Url", web.Url, "-Type", "Site");

            Exception ex = Assert.Throws<Exception>(() => list.Execute());
            Assert.Equal("The specified url does not reference a valid site collection.", ex.Message);
        }
    }
}
