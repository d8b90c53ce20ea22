// Stands in for SQL Server: listens for SqlClient's TDS connections and serves each on PostgreSQL.
using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServer
{
    /// <summary>
    /// Listens on the address of the first argument, else of the setting "SqlServer.Address"
    /// (environment SQLSERVER_ADDRESS, else appSettings), by default 127.0.0.1:1433, and serves
    /// each connection on its own thread.
    /// </summary>
    public static class TdsListener
    {
        public const string DefaultAddress = "127.0.0.1:1433";

        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SQLSERVER_ADDRESS");
            if (string.IsNullOrEmpty(address))
            {
                address = ConfigurationManager.AppSettings["SqlServer.Address"] ?? DefaultAddress;
            }
            int colon = address.LastIndexOf(':');
            TcpListener listener = new TcpListener(IPAddress.Parse(address.Substring(0, colon)), int.Parse(address.Substring(colon + 1)));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening at " + address);
            int spid = 51;
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                TdsSession session = new TdsSession(client, (ushort)Interlocked.Increment(ref spid));
                Thread thread = new Thread(session.Run);
                thread.IsBackground = true;
                thread.Start();
            }
        }
    }
}
