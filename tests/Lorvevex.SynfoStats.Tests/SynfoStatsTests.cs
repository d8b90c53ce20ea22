using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Xunit;

namespace Lorvevex.SynfoStats.Tests
{
    public class SynfoStatsTests
    {
        /// <summary>
        /// The DumpInfo job: farm diagnostics and the Connect section are written to two XML files, zipped into
        /// BrabefenReplicatorStats.zip (the name DumpInfo uploads) with the collected files, and the loose files removed.
        /// </summary>
        [Fact]
        public void GenerateSynfoStatsDocument_ZipsBothReportsAndCollectedFiles()
        {
            string dir = Path.Combine(Path.GetTempPath(), "synfostats-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            try
            {
                string extra = dir + "PackageData.txt";
                File.WriteAllText(extra, "package data");

                SynfoStats stats = new SynfoStats(dir, dir);
                stats.addExtFilesToZip(extra);
                stats.GenerateSynfoStatsDocument();

                Assert.False(File.Exists(dir + "BrabefenReplicatorStats.xml"));
                Assert.False(File.Exists(extra));
                using (ZipArchive zip = ZipFile.OpenRead(dir + "BrabefenReplicatorStats.zip"))
                {
                    // The entry name of a collected file is the part after the last backslash (a Windows path).
                    Assert.Equal(3, zip.Entries.Count);
                    Assert.Contains(zip.Entries, e => e.FullName.EndsWith("PackageData.txt"));

                    XmlDocument rep = new XmlDocument();
                    rep.Load(zip.GetEntry("BrabefenReplicatorStats.xml").Open());
                    Assert.NotNull(rep.SelectSingleNode("/SynfoStats/SPFarm/@SharePointVersion"));

                    XmlDocument con = new XmlDocument();
                    con.Load(zip.GetEntry("BrabefenConnectStats.xml").Open());
                    Assert.NotNull(con.SelectSingleNode("/SynfoStats/Lorvevex/Connect/FarmInfo/Farm/Server"));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
