// Stands in for Microsoft.ApplicationBlocks.Data: maps the SQL Server connection string the product builds onto this machine's PostgreSQL.
using System;
using System.Configuration;
using System.Data.SqlClient;
using Npgsql;

namespace Microsoft.ApplicationBlocks.Data
{
    /// <summary>
    /// The product builds "data source=SERVER;initial catalog=DB;...". The server is replaced by
    /// the PostgreSQL server of the setting "Lorvevex.PostgreSQL" (environment variable
    /// LORVEVEX_POSTGRESQL, else appSettings), which points at this machine; the catalog becomes
    /// the PostgreSQL database of the same name in lower case.
    /// </summary>
    internal static class PostgreSqlMapping
    {
        internal const string SettingName = "Lorvevex.PostgreSQL";
        internal const string EnvironmentName = "LORVEVEX_POSTGRESQL";
        internal const string DefaultServer = "Host=127.0.0.1;Port=5432;Username=lorvevex;Password=lorvevex";

        internal static string ServerSetting
        {
            get
            {
                string value = Environment.GetEnvironmentVariable(EnvironmentName);
                if (string.IsNullOrEmpty(value))
                {
                    try
                    {
                        value = ConfigurationManager.AppSettings[SettingName];
                    }
                    catch (ConfigurationErrorsException)
                    {
                        value = null;
                    }
                }
                return string.IsNullOrEmpty(value) ? DefaultServer : value;
            }
        }

        internal static string ConnectionString(SqlConnection connection)
        {
            SqlConnectionStringBuilder sql = new SqlConnectionStringBuilder(connection.ConnectionString);
            NpgsqlConnectionStringBuilder pg = new NpgsqlConnectionStringBuilder(ServerSetting);
            if (!string.IsNullOrEmpty(sql.InitialCatalog))
            {
                pg.Database = sql.InitialCatalog.ToLowerInvariant();
            }
            if (sql.ConnectTimeout > 0)
            {
                pg.Timeout = Math.Min(sql.ConnectTimeout, 1024);
            }
            pg.Pooling = sql.Pooling;
            pg.Enlist = false;
            pg.Timezone = "UTC";
            return pg.ConnectionString;
        }

        internal static NpgsqlConnection Open(SqlConnection connection)
        {
            NpgsqlConnection pg = new NpgsqlConnection(ConnectionString(connection));
            try
            {
                pg.Open();
            }
            catch (NpgsqlException ex)
            {
                pg.Dispose();
                throw SqlErrors.From(ex);
            }
            return pg;
        }
    }
}
