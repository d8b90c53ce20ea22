using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.ApplicationBlocks.Data;
using Xunit;

// The tests of this assembly set the stand-in farm's settings for the whole process, one class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorvevex.Replicator.Service.Tests
{
    /// <summary>
    /// The replication path between two stand-in farms, A and B, made as the README makes them: each its farm folder and
    /// replicator databases (setup-postgresql.sh, examples/TwoFarms), its sites served by the web host and its replicator
    /// service run under mono-service, each program with its farm's settings.
    /// </summary>
    public class ReplicationPathTests : IDisposable
    {
        private static readonly string Name = "lorvevex_path_" + Process.GetCurrentProcess().Id;
        private const string Account = "lorvevexpath", Password = "Path-Pass1";
        private readonly bool _madeAccount;
        private readonly List<Process> _services = new List<Process>();
        // A's packages that have no connection, or one that B hasn't reported applied.
        private const string Unapplied = "SELECT count(*) FROM ReplicationPackages p WHERE NOT EXISTS (SELECT 1 FROM PackageConnections c WHERE c.PackageID = p.PackageID)"
            + " OR EXISTS (SELECT 1 FROM PackageConnections c WHERE c.PackageID = p.PackageID AND NOT (c.RemoteState = 7 AND c.RemoteStatus = 1))";

        public ReplicationPathTests()
        {
            run("bash", Path.Combine(repositoryRoot(), "011_Lorvevex", "DBScripts", "setup-postgresql.sh") + " " + Name + "_a_config " + Name + "_a_content " + Name + "_b_config " + Name + "_b_content", 'A');
            // The local account each farm signs in to the other with.
            this._madeAccount = exitCode("id", Account) != 0;
            if (this._madeAccount)
            {
                run("useradd", "-M -N -s /usr/sbin/nologin " + Account, 'A');
                run("bash", "-c \"echo " + Account + ":" + Password + " | chpasswd\"", 'A');
            }
        }

        private static string farmFolder(char farm)
        {
            return Path.Combine(Path.GetTempPath(), Name + "_" + farm);
        }

        /// <summary>A farm's settings (README): A's web application at 127.0.0.1:8203, B's at 8204.</summary>
        private static Dictionary<string, string> settings(char farm)
        {
            string id = char.ToLower(farm).ToString();
            return new Dictionary<string, string>
            {
                { "SPSTUB_FARMFOLDER", farmFolder(farm) },
                { "SPSTUB_WEBAPPLICATIONS", "http://127.0.0.1:820" + (farm == 'A' ? 3 : 4) },
                { "SPSTUB_CENTRALADMINURL", "http://127.0.0.1:821" + (farm == 'A' ? 3 : 4) },
                { "SPSTUB_CONFIGDATABASENAME", Name + "_" + id + "_config" },
                { "SPSTUB_CONTENTDATABASENAME", Name + "_" + id + "_content" },
                { "SPSTUB_BUILDVERSION", "12.0.0.6421" },
                { "WEBHOST_FASTCGIOFFSET", "60" }
            };
        }

        private static string repositoryRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "011_Lorvevex"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }

        private static ProcessStartInfo startInfo(string program, string arguments, char farm)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (KeyValuePair<string, string> setting in settings(farm)) start.EnvironmentVariables[setting.Key] = setting.Value;
            return start;
        }

        private static int exitCode(string program, string arguments, char farm = 'A')
        {
            using (Process process = Process.Start(startInfo(program, arguments, farm)))
            {
                process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static void run(string program, string arguments, char farm)
        {
            using (Process process = Process.Start(startInfo(program, arguments, farm)))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, program + " " + arguments + ": " + output);
            }
        }

        private static void example(char farm, string arguments)
        {
            run("mono", Path.Combine(repositoryRoot(), "examples", "TwoFarms", "bin", "Debug", "TwoFarms.exe") + " " + arguments, farm);
        }

        private static void webHost(char farm, string command)
        {
            run("bash", Path.Combine(repositoryRoot(), "stubs", "WebHost", "webhost.sh") + " " + command + " " + farmFolder(farm), farm);
        }

        /// <summary>The farm's service under mono-service, from the folder given, with its own lock file.</summary>
        private void startService(char farm, string bin)
        {
            ProcessStartInfo start = startInfo("mono-service", "--debug -l:" + Path.Combine(farmFolder(farm), "service.lock") + " -d:" + bin + " Lorvevex.Replicator.Service.exe", farm);
            start.RedirectStandardOutput = start.RedirectStandardError = false;
            this._services.Add(Process.Start(start));
        }

        private static object scalar(string database, string sql)
        {
            using (SqlConnection connection = new SqlConnection("data source=127.0.0.1;initial catalog=" + Name + database + "_Lorvevex;integrated security=SSPI"))
            {
                return SqlHelper.ExecuteScalar(connection, CommandType.Text, sql);
            }
        }

        /// <summary>Whether the farm's list Shared holds an item of that title (the stand-in farm's store).</summary>
        private static bool listHolds(char farm, string title)
        {
            string path = Path.Combine(farmFolder(farm), "farm.xml");
            try
            {
                return File.Exists(path) && XDocument.Load(path).Descendants("List").Where(l => (string)l.Attribute("Title") == "Shared")
                    .Descendants("Item").Any(i => i.Elements("V").Any(v => (string)v.Attribute("k") == "Title" && v.Value == title));
            }
            catch (Exception e) when (e is IOException || e is System.Xml.XmlException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            foreach (Process service in this._services)
            {
                if (!service.HasExited) service.Kill();
                service.WaitForExit();
            }
            foreach (char farm in "AB")
            {
                try { webHost(farm, "stop"); } catch { }
            }
            if (this._madeAccount) exitCode("userdel", Account);
            Npgsql.NpgsqlConnection.ClearAllPools();
            string server = Environment.GetEnvironmentVariable("LORVEVEX_POSTGRESQL");
            Npgsql.NpgsqlConnectionStringBuilder admin = new Npgsql.NpgsqlConnectionStringBuilder(string.IsNullOrEmpty(server) ? "Host=127.0.0.1;Port=5432;Username=lorvevex;Password=lorvevex" : server);
            admin.Database = "postgres";
            using (Npgsql.NpgsqlConnection connection = new Npgsql.NpgsqlConnection(admin.ConnectionString))
            {
                connection.Open();
                foreach (string db in new[] { "_a_config", "_a_content", "_b_config", "_b_content" })
                    new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS " + Name + db + "_lorvevex WITH (FORCE)", connection).ExecuteNonQuery();
            }
            foreach (char farm in "AB")
                if (Directory.Exists(farmFolder(farm))) Directory.Delete(farmFolder(farm), true);
        }

        /// <summary>
        /// An item a user adds to farm A's mapped list is found in A's change log, recorded, matched to the list's map and
        /// packaged; B fetches the package through A's web host and applies it, so that B's list holds the item with its
        /// title; the apply's own changes to B's list are not recorded (they would go back to A), and B reports the applied
        /// package to A, whose history and connection say so.
        /// </summary>
        [Fact]
        public void ItemAddedOnAArrivesOnBAndAIsToldItWasApplied()
        {
            foreach (char farm in "AB") example(farm, "enable");
            foreach (char farm in "AB")
            {
                webHost(farm, "make");
                webHost(farm, "start");
            }
            example('A', "connect FarmB 127.0.0.1 8204 " + Account + " " + Password);
            example('B', "connect FarmA 127.0.0.1 8203 " + Account + " " + Password);
            example('A', "map http://127.0.0.1:8203/Lists/Shared");
            example('A', "additem http://127.0.0.1:8203/Lists/Shared \"Hello from A\"");

            // A's service from 017's folder; B's from a copy whose configuration gives it its own port for the BITS notifications.
            string bin = Path.Combine(repositoryRoot(), "017_LorvevexReplicatorService", "bin", "Debug");
            string binB = Path.Combine(farmFolder('B'), "service");
            Directory.CreateDirectory(binB);
            foreach (string file in Directory.GetFiles(bin)) File.Copy(file, Path.Combine(binB, Path.GetFileName(file)));
            string config = Path.Combine(binB, "Lorvevex.Replicator.Service.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("<Replicator>", "<Replicator><Service ReplicationPort=\"7369\" />"));
            startService('A', bin);
            startService('B', binB);

            DateTime until = DateTime.UtcNow.AddMinutes(4);
            while ((!listHolds('B', "Hello from A") || Convert.ToInt64(scalar("_a_config", Unapplied)) != 0) && DateTime.UtcNow < until)
            {
                System.Threading.Thread.Sleep(1000);
            }

            Assert.Equal(1L, Convert.ToInt64(scalar("_a_content", "SELECT count(*) FROM SharePointEvents WHERE Event = 0 AND Processed AND ReplicationObjectID IS NOT NULL")));
            Assert.True(listHolds('B', "Hello from A"));
            Assert.Equal(0L, Convert.ToInt64(scalar("_b_content", "SELECT count(*) FROM SharePointEvents")));
            // A's packages (the item's add and the map's family update, 911, one package or two) reported Applied (7) and
            // Completed (1) by B, each with a received notification (2) of the status Completed in A's package history.
            Assert.Equal(0L, Convert.ToInt64(scalar("_a_config", Unapplied)));
            Assert.Equal(Convert.ToInt64(scalar("_a_config", "SELECT count(*) FROM ReplicationPackages")),
                Convert.ToInt64(scalar("_a_config", "SELECT count(DISTINCT PackageID) FROM PackageHistory WHERE HistoryEvent = 2 AND PackageStatus = 1")));
        }
    }
}
