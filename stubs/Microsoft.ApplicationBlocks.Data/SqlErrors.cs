// Stands in for Microsoft.ApplicationBlocks.Data: turns PostgreSQL errors into the SqlException the product catches.
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Npgsql;

namespace Microsoft.ApplicationBlocks.Data
{
    /// <summary>
    /// A PostgreSQL error becomes a SqlException whose Number is the SQL Server error number of the
    /// same kind (missing procedure 2812, missing database 4060, failed login 18456, deadlock 1205,
    /// duplicate key 2627, foreign key 547, raised error 50000), so the product's own error handling
    /// sees what it expects. SqlException has no public constructor: it is built as SqlClient builds it.
    /// </summary>
    internal static class SqlErrors
    {
        internal static int Number(NpgsqlException ex)
        {
            PostgresException pg = ex as PostgresException;
            if (pg == null)
            {
                return 53;
            }
            switch (pg.SqlState)
            {
                case "42883": return 2812;
                case "3D000": return 4060;
                case "28P01":
                case "28000": return 18456;
                case "40P01": return 1205;
                case "23505": return 2627;
                case "23503": return 547;
                case "42P01": return 208;
                case "42703": return 207;
                case "P0001": return 50000;
                default: return 50000;
            }
        }

        internal static Exception From(NpgsqlException ex)
        {
            try
            {
                PostgresException pg = ex as PostgresException;
                ConstructorInfo errorCtor = typeof(SqlError).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    .OrderBy(c => c.GetParameters().Length).First(c => c.GetParameters().Length >= 7);
                object[] args = new object[errorCtor.GetParameters().Length];
                args[0] = Number(ex);
                args[1] = (byte)1;
                args[2] = (byte)16;
                args[3] = "127.0.0.1";
                args[4] = ex.Message;
                args[5] = pg != null ? (pg.Routine ?? string.Empty) : string.Empty;
                args[6] = 0;
                for (int i = 7; i < args.Length; i++)
                {
                    Type t = errorCtor.GetParameters()[i].ParameterType;
                    args[i] = t == typeof(Exception) ? (object)ex : (t.IsValueType ? Activator.CreateInstance(t) : null);
                }
                SqlError error = (SqlError)errorCtor.Invoke(args);
                SqlErrorCollection errors = (SqlErrorCollection)Activator.CreateInstance(typeof(SqlErrorCollection), true);
                typeof(SqlErrorCollection).GetMethod("Add", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(SqlError) }, null).Invoke(errors, new object[] { error });
                MethodInfo create = typeof(SqlException).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                    .First(m => m.Name == "CreateException" && m.GetParameters().Length == 2);
                return (Exception)create.Invoke(null, new object[] { errors, "PostgreSQL" });
            }
            catch (Exception)
            {
                // SqlClient's internals differ from what is expected: hand on PostgreSQL's own error.
                return ex;
            }
        }
    }
}
