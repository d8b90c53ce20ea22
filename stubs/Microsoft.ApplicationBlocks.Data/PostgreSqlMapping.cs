// Stands in for Microsoft.ApplicationBlocks.Data: maps the SQL Server connection string the product builds onto this machine's PostgreSQL.
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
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

        private static readonly Regex _literal = new Regex(@"\G('[^']*'?|""[^""]*""?|--[^\n]*|/\*.*?(\*/|$)|(\$[A-Za-z_]*\$).*?(\3|$))", RegexOptions.Singleline);

        /// <summary>
        /// The T-SQL spellings given SQL uses that PostgreSQL reads otherwise, outside quoted text,
        /// comments and $-quoted bodies: [name] is the identifier name (quoted when it is not a
        /// plain one), db..table is the table in db's default schema (public), and COUNT(...) is
        /// an int, as SQL Server's COUNT is.
        /// </summary>
        internal static string Text(string sql)
        {
            StringBuilder result = new StringBuilder(sql.Length);
            int code = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                Match literal = _literal.Match(sql, i);
                if (literal.Success)
                {
                    result.Append(codeText(sql.Substring(code, i - code))).Append(literal.Value);
                    code = i + literal.Length;
                    i = code - 1;
                }
            }
            return result.Append(codeText(sql.Substring(code))).ToString();
        }

        private static string codeText(string code)
        {
            code = Regex.Replace(code, @"(?<![\w\])])\[((?:[^\]]|\]\])+)\]", m =>
            {
                string name = m.Groups[1].Value.Replace("]]", "]");
                return Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$") ? name : "\"" + name.Replace("\"", "\"\"") + "\"";
            });
            code = Regex.Replace(code, @"\b([A-Za-z_][A-Za-z0-9_]*)\.\.", "$1.public.");
            return Regex.Replace(code, @"\bcount\s*\(([^()]*)\)(?!\s*filter\b)", "CAST(COUNT($1) AS int)", RegexOptions.IgnoreCase);
        }
    }
}
