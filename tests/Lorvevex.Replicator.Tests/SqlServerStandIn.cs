using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Lorvevex.Replicator.Tests
{
    /// <summary>
    /// The SQL Server stand-in (stubs/SqlServer) on 127.0.0.1:1433, started in this process when
    /// nothing listens there yet, and the NTLM_USER_FILE that Mono's SqlClient needs for the code's
    /// integrated security when the run gives none.
    /// </summary>
    internal static class SqlServerStandIn
    {
        internal static void Start()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NTLM_USER_FILE")))
            {
                string file = Path.Combine(Path.GetTempPath(), "lorvevex-ntlm-user");
                File.WriteAllText(file, "WORKGROUP:lorvevex:lorvevex\n");
                Environment.SetEnvironmentVariable("NTLM_USER_FILE", file);
            }
            try
            {
                using (new TcpClient("127.0.0.1", 1433)) { }
            }
            catch (SocketException)
            {
                Thread listener = new Thread(() => SqlServer.TdsListener.Main(new[] { "127.0.0.1:1433" }));
                listener.IsBackground = true;
                listener.Start();
                Thread.Sleep(500);
            }
        }
    }
}
