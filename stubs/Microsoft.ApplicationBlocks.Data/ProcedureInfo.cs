// Stands in for Microsoft.ApplicationBlocks.Data: what SqlHelper's parameter cache learnt from SQL Server, read here from PostgreSQL's catalog.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Npgsql;

namespace Microsoft.ApplicationBlocks.Data
{
    /// <summary>
    /// A stored procedure as a PostgreSQL function: its arguments (name, mode, type) in order and
    /// what it returns.
    /// </summary>
    internal class ProcedureInfo
    {
        internal class Argument
        {
            internal string Name;
            /// <summary>'i' in, 'o' out, 'b' in and out (pg_proc.proargmodes).</summary>
            internal char Mode;
            internal string Type;
        }

        internal string Name;
        internal List<Argument> Arguments = new List<Argument>();
        internal bool ReturnsCursors;
        internal bool ReturnsVoid;

        internal static string FunctionName(string spName)
        {
            string name = spName.Trim();
            // Any schema or database prefix is dropped, so "a.proc" and "b.proc" reach the same
            // function, which Read finds through the search path, whereas SQL Server honours the
            // prefix.
            int dot = name.LastIndexOf('.');
            if (dot >= 0)
            {
                name = name.Substring(dot + 1);
            }
            name = name.Trim('[', ']', '"').ToLowerInvariant();
            // PostgreSQL keeps the first 63 bytes of a longer name.
            return name.Length > 63 ? name.Substring(0, 63) : name;
        }

        internal static ProcedureInfo Read(NpgsqlConnection connection, string spName)
        {
            ProcedureInfo info = new ProcedureInfo();
            info.Name = FunctionName(spName);
            const string query =
                "SELECT coalesce(p.proargnames, '{}'::text[]), coalesce(p.proargmodes::text[], '{}'::text[]), " +
                "array(SELECT format_type(t.oid, NULL) FROM unnest(coalesce(p.proallargtypes, p.proargtypes::oid[])) WITH ORDINALITY AS t(oid, n) ORDER BY t.n), " +
                "format_type(p.prorettype, NULL) " +
                "FROM pg_proc p JOIN pg_namespace s ON s.oid = p.pronamespace " +
                "WHERE p.proname = @name AND s.nspname = ANY (current_schemas(false)) ORDER BY p.oid LIMIT 1";
            using (NpgsqlCommand cmd = new NpgsqlCommand(query, connection))
            {
                cmd.Parameters.AddWithValue("name", info.Name);
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    // Only the first function of that name by oid is read, so among several
                    // functions of one name the others are never called.
                    if (!reader.Read())
                    {
                        throw SqlErrors.From(new PostgresException("Could not find stored procedure '" + spName + "'.", "ERROR", "ERROR", "42883"));
                    }
                    string[] names = (string[])reader.GetValue(0);
                    string[] modes = (string[])reader.GetValue(1);
                    string[] types = (string[])reader.GetValue(2);
                    string returns = reader.GetString(3);
                    for (int i = 0; i < types.Length; i++)
                    {
                        char mode = i < modes.Length ? modes[i][0] : 'i';
                        if (mode == 't')
                        {
                            // RETURNS TABLE columns: result columns, not parameters.
                            continue;
                        }
                        info.Arguments.Add(new Argument { Name = i < names.Length ? names[i] : "$" + (i + 1), Mode = mode, Type = types[i] });
                    }
                    info.ReturnsCursors = returns == "refcursor";
                    info.ReturnsVoid = returns == "void";
                }
            }
            return info;
        }

        /// <summary>
        /// "SELECT * FROM fn(arg => @arg::type, ...)" with the callers' input parameters added to
        /// the command; arguments the caller leaves out take the function's defaults.
        /// </summary>
        internal string CallText(SqlParameter[] commandParameters, NpgsqlParameterCollection target)
        {
            StringBuilder sb = new StringBuilder("SELECT * FROM ").Append(Name).Append('(');
            bool first = true;
            if (commandParameters != null)
            {
                foreach (SqlParameter p in commandParameters)
                {
                    if (p == null || p.Direction == ParameterDirection.ReturnValue)
                    {
                        continue;
                    }
                    string name = SqlHelper.bareName(p.ParameterName);
                    Argument arg = Arguments.Find(a => a.Name != null && SqlHelper.bareName(a.Name) == name);
                    if (arg == null)
                    {
                        throw SqlErrors.From(new PostgresException("Procedure or function " + Name + " has no parameter @" + name + ".", "ERROR", "ERROR", "42883"));
                    }
                    if (arg.Mode == 'o')
                    {
                        continue;
                    }
                    string pgName = "p" + target.Count;
                    target.Add(new NpgsqlParameter(pgName, SqlHelper.toPgValue(p.Value)));
                    if (!first)
                    {
                        sb.Append(", ");
                    }
                    first = false;
                    sb.Append('"').Append(arg.Name).Append("\" => @").Append(pgName).Append("::").Append(arg.Type);
                }
            }
            sb.Append(')');
            return sb.ToString();
        }
    }
}
