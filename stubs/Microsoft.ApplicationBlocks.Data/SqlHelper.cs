// Stands in for Microsoft.ApplicationBlocks.Data.SqlHelper (Data Access Application Block): each call goes to PostgreSQL through Npgsql.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Npgsql;

namespace Microsoft.ApplicationBlocks.Data
{
    /// <summary>
    /// The SqlHelper calls the product makes. A stored procedure is a PostgreSQL function of the
    /// same name (names are folded to lower case); its IN/INOUT arguments take the callers'
    /// parameters by name (without "@"), its OUT arguments fill the callers' output parameters,
    /// and a function returning SETOF refcursor hands back several result sets in order.
    /// </summary>
    public sealed class SqlHelper
    {
        private SqlHelper()
        {
        }

        /// <summary>
        /// The switch is process-wide, so it changes timestamp handling for every Npgsql use in the
        /// process, not only for the calls made here.
        /// </summary>
        static SqlHelper()
        {
            // SQL Server's datetime has no time zone: keep DateTime values as they are.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        #region ExecuteNonQuery
        public static int ExecuteNonQuery(SqlConnection connection, CommandType commandType, string commandText)
        {
            return ExecuteNonQuery(connection, commandType, commandText, (SqlParameter[])null);
        }

        public static int ExecuteNonQuery(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            int affected = -1;
            run(connection, commandType, commandText, commandParameters, (cmd, proc) =>
            {
                if (proc == null)
                {
                    affected = cmd.ExecuteNonQuery();
                    return;
                }
                // For a stored procedure, the count is the function's first result column when
                // that is a short, int or long, and -1 otherwise; output parameters are filled
                // from the result row's columns by name. SqlClient's ExecuteNonQuery reports rows
                // affected instead.
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    object scalar = readOutputs(reader, proc, commandParameters);
                    if (scalar is int || scalar is long || scalar is short)
                    {
                        affected = Convert.ToInt32(scalar);
                    }
                }
            });
            return affected;
        }

        public static int ExecuteNonQuery(SqlConnection connection, string spName, params object[] parameterValues)
        {
            return ExecuteNonQuery(connection, CommandType.StoredProcedure, spName, positional(connection, spName, parameterValues));
        }
        #endregion

        #region ExecuteScalar
        public static object ExecuteScalar(SqlConnection connection, CommandType commandType, string commandText)
        {
            return ExecuteScalar(connection, commandType, commandText, (SqlParameter[])null);
        }

        public static object ExecuteScalar(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            object result = null;
            run(connection, commandType, commandText, commandParameters, (cmd, proc) =>
            {
                if (proc == null)
                {
                    result = cmd.ExecuteScalar();
                    return;
                }
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    result = readOutputs(reader, proc, commandParameters);
                }
            });
            return result;
        }

        public static object ExecuteScalar(SqlConnection connection, string spName, params object[] parameterValues)
        {
            return ExecuteScalar(connection, CommandType.StoredProcedure, spName, positional(connection, spName, parameterValues));
        }
        #endregion

        #region ExecuteReader
        public static SqlDataReader ExecuteReader(SqlConnection connection, CommandType commandType, string commandText)
        {
            return ExecuteReader(connection, commandType, commandText, (SqlParameter[])null);
        }

        /// <summary>
        /// The result sets are read into memory and handed back through a SqlDataReader that reads
        /// them (see <see cref="BufferedSqlDataReader"/>).
        /// </summary>
        public static SqlDataReader ExecuteReader(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            // The real helper returns a live reader on the open connection; here every result set
            // is read into memory first, and the PostgreSQL connection is already closed when the
            // reader comes back.
            DataSet ds = ExecuteDataset(connection, commandType, commandText, commandParameters);
            return BufferedSqlDataReader.Create(ds.CreateDataReader(ds.Tables.Cast<DataTable>().ToArray()));
        }

        public static SqlDataReader ExecuteReader(SqlConnection connection, string spName, params object[] parameterValues)
        {
            return ExecuteReader(connection, CommandType.StoredProcedure, spName, positional(connection, spName, parameterValues));
        }
        #endregion

        #region ExecuteDataset / FillDataset
        public static DataSet ExecuteDataset(SqlConnection connection, CommandType commandType, string commandText)
        {
            return ExecuteDataset(connection, commandType, commandText, (SqlParameter[])null);
        }

        public static DataSet ExecuteDataset(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            DataSet ds = new DataSet();
            fill(connection, commandType, commandText, ds, null, commandParameters);
            return ds;
        }

        public static DataSet ExecuteDataset(SqlConnection connection, string spName, params object[] parameterValues)
        {
            return ExecuteDataset(connection, CommandType.StoredProcedure, spName, positional(connection, spName, parameterValues));
        }

        public static void FillDataset(SqlConnection connection, CommandType commandType, string commandText, DataSet dataSet, string[] tableNames)
        {
            fill(connection, commandType, commandText, dataSet, tableNames, null);
        }

        public static void FillDataset(SqlConnection connection, CommandType commandType, string commandText, DataSet dataSet, string[] tableNames, params SqlParameter[] commandParameters)
        {
            fill(connection, commandType, commandText, dataSet, tableNames, commandParameters);
        }

        public static void FillDataset(SqlConnection connection, string spName, DataSet dataSet, string[] tableNames, params object[] parameterValues)
        {
            fill(connection, CommandType.StoredProcedure, spName, dataSet, tableNames, positional(connection, spName, parameterValues));
        }

        /// <summary>
        /// Result set i goes into table tableNames[i] ("Table", "Table1", ... when no names are
        /// given). Rows are matched on the table's primary key as a data adapter's Fill does.
        /// </summary>
        private static void fill(SqlConnection connection, CommandType commandType, string commandText, DataSet dataSet, string[] tableNames, SqlParameter[] commandParameters)
        {
            if (dataSet == null)
            {
                throw new ArgumentNullException("dataSet");
            }
            run(connection, commandType, commandText, commandParameters, (cmd, proc) =>
            {
                int index = 0;
                Action<NpgsqlDataReader> load = reader =>
                {
                    do
                    {
                        string name = (tableNames != null && index < tableNames.Length) ? tableNames[index] : (index == 0 ? "Table" : "Table" + index);
                        loadTable(dataSet, name, reader);
                        index++;
                    }
                    while (reader.NextResult());
                };

                if (proc != null && proc.ReturnsCursors)
                {
                    List<string> cursors = new List<string>();
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            cursors.Add(reader.GetString(0));
                        }
                    }
                    foreach (string cursor in cursors)
                    {
                        using (NpgsqlCommand fetch = new NpgsqlCommand("FETCH ALL FROM \"" + cursor.Replace("\"", "\"\"") + "\"", cmd.Connection, cmd.Transaction))
                        using (NpgsqlDataReader reader = fetch.ExecuteReader())
                        {
                            load(reader);
                        }
                    }
                }
                else
                {
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        load(reader);
                    }
                }
            });
        }

        private static void loadTable(DataSet dataSet, string tableName, NpgsqlDataReader reader)
        {
            DataTable table = dataSet.Tables.Contains(tableName) ? dataSet.Tables[tableName] : dataSet.Tables.Add(tableName);
            if (reader.FieldCount == 0)
            {
                return;
            }
            DataColumn[] columns = new DataColumn[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                columns[i] = table.Columns.Contains(name) ? table.Columns[name] : table.Columns.Add(name, reader.GetFieldType(i));
            }
            table.BeginLoadData();
            try
            {
                while (reader.Read())
                {
                    object[] values = new object[table.Columns.Count];
                    for (int i = 0; i < values.Length; i++)
                    {
                        values[i] = null;
                    }
                    for (int i = 0; i < columns.Length; i++)
                    {
                        values[columns[i].Ordinal] = toColumnValue(reader.GetValue(i), columns[i].DataType);
                    }
                    table.LoadDataRow(values, true);
                }
            }
            finally
            {
                table.EndLoadData();
            }
        }
        #endregion

        #region UpdateDataset / CreateCommand
        /// <summary>
        /// Sends each added, changed and deleted row of the table through the insert, update and
        /// delete command. Parameters take their row values from their SourceColumn; a result row
        /// or output parameters the function returns are written back into the row. Returns true
        /// when rows of the table are left marked with an error (the callers' ErrorsFound).
        /// </summary>
        public static bool UpdateDataset(SqlCommand insertCommand, SqlCommand deleteCommand, SqlCommand updateCommand, DataSet dataSet, string tableName)
        {
            if (dataSet == null)
            {
                throw new ArgumentNullException("dataSet");
            }
            DataTable table = dataSet.Tables[tableName];
            if (table == null)
            {
                throw new ArgumentException("No table " + tableName + " in the data set.", "tableName");
            }
            UpdateDataset(insertCommand, deleteCommand, updateCommand, table.Rows.Cast<DataRow>().ToArray());
            return table.HasErrors;
        }

        /// <summary>
        /// Sends the given rows by their state; returns true when at least one row was sent.
        /// </summary>
        public static bool UpdateDataset(SqlCommand insertCommand, SqlCommand deleteCommand, SqlCommand updateCommand, DataRow[] dataRows)
        {
            bool sent = false;
            foreach (DataRow row in dataRows)
            {
                SqlCommand command;
                DataRowVersion version = DataRowVersion.Current;
                switch (row.RowState)
                {
                    case DataRowState.Added:
                        command = insertCommand;
                        break;
                    case DataRowState.Modified:
                        command = updateCommand;
                        break;
                    case DataRowState.Deleted:
                        command = deleteCommand;
                        version = DataRowVersion.Original;
                        break;
                    default:
                        continue;
                }
                if (command == null)
                {
                    throw new InvalidOperationException("No command for a " + row.RowState + " row.");
                }
                foreach (SqlParameter p in command.Parameters)
                {
                    if (!string.IsNullOrEmpty(p.SourceColumn) && p.Direction != ParameterDirection.Output && p.Direction != ParameterDirection.ReturnValue)
                    {
                        p.Value = row[p.SourceColumn, version];
                    }
                }
                SqlParameter[] parameters = command.Parameters.Cast<SqlParameter>().ToArray();
                command.Parameters.Clear();
                try
                {
                    run(command.Connection, command.CommandType, command.CommandText, parameters, (cmd, proc) =>
                    {
                        if (proc == null)
                        {
                            cmd.ExecuteNonQuery();
                            return;
                        }
                        using (NpgsqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (row.RowState != DataRowState.Deleted && reader.FieldCount > 0 && reader.Read())
                            {
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    string name = reader.GetName(i);
                                    SqlParameter output = parameters.FirstOrDefault(p => p.Direction != ParameterDirection.Input && bareName(p.ParameterName) == bareName(name));
                                    if (output != null)
                                    {
                                        output.Value = reader.GetValue(i);
                                    }
                                    DataColumn dc = output != null && !string.IsNullOrEmpty(output.SourceColumn) && row.Table.Columns.Contains(output.SourceColumn)
                                        ? row.Table.Columns[output.SourceColumn]
                                        : row.Table.Columns.Cast<DataColumn>().FirstOrDefault(c => bareName(c.ColumnName) == bareName(name));
                                    if (dc != null)
                                    {
                                        bool wasReadOnly = dc.ReadOnly;
                                        dc.ReadOnly = false;
                                        row[dc] = toColumnValue(reader.GetValue(i), dc.DataType) ?? DBNull.Value;
                                        dc.ReadOnly = wasReadOnly;
                                    }
                                }
                            }
                        }
                    });
                }
                finally
                {
                    command.Parameters.AddRange(parameters);
                }
                // Each row is accepted whatever the command reports. A data adapter's Update would
                // instead throw DBConcurrencyException when an update or delete affects no rows.
                row.AcceptChanges();
                sent = true;
            }
            return sent;
        }

        /// <summary>
        /// A stored procedure command whose parameters are the function's arguments in order, the
        /// i-th taking its value from sourceColumns[i].
        /// </summary>
        public static SqlCommand CreateCommand(SqlConnection connection, string spName, params string[] sourceColumns)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            if (string.IsNullOrEmpty(spName))
            {
                throw new ArgumentNullException("spName");
            }
            SqlCommand cmd = new SqlCommand(spName, connection);
            cmd.CommandType = CommandType.StoredProcedure;
            int i = 0;
            foreach (ProcedureInfo.Argument arg in procedure(connection, spName).Arguments)
            {
                SqlParameter p = new SqlParameter("@" + arg.Name, null);
                p.Direction = arg.Mode == 'o' ? ParameterDirection.Output : (arg.Mode == 'b' ? ParameterDirection.InputOutput : ParameterDirection.Input);
                // Like SQL Server's parameters, every argument (output ones too) takes the next
                // source column.
                if (sourceColumns != null && i < sourceColumns.Length)
                {
                    p.SourceColumn = sourceColumns[i++];
                }
                cmd.Parameters.Add(p);
            }
            return cmd;
        }
        #endregion

        #region Running a command on PostgreSQL
        private static void run(SqlConnection connection, CommandType commandType, string commandText, SqlParameter[] commandParameters, Action<NpgsqlCommand, ProcedureInfo> body)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            if (string.IsNullOrEmpty(commandText))
            {
                throw new ArgumentNullException("commandText");
            }
            // Each call opens its own PostgreSQL connection from the SqlConnection's connection
            // string and runs in one transaction, committed only when body returns without error.
            // The SqlConnection itself is never opened or used, unlike the real helper, which runs
            // the command on it.
            using (NpgsqlConnection pg = PostgreSqlMapping.Open(connection))
            using (NpgsqlTransaction tran = pg.BeginTransaction())
            using (NpgsqlCommand cmd = new NpgsqlCommand())
            {
                cmd.Connection = pg;
                cmd.Transaction = tran;
                // 0 means no time limit, where SqlCommand's default is 30 seconds.
                cmd.CommandTimeout = 0;
                ProcedureInfo proc = null;
                if (commandType == CommandType.StoredProcedure)
                {
                    proc = procedure(connection, commandText);
                    cmd.CommandText = proc.CallText(commandParameters, cmd.Parameters);
                }
                else
                {
                    cmd.CommandText = PostgreSqlMapping.Text(commandText);
                    if (commandParameters != null)
                    {
                        foreach (SqlParameter p in commandParameters)
                        {
                            if (p != null)
                            {
                                cmd.Parameters.Add(new NpgsqlParameter(plainName(p.ParameterName), toPgValue(p.Value)));
                            }
                        }
                    }
                }
                try
                {
                    body(cmd, proc);
                    tran.Commit();
                }
                catch (NpgsqlException ex)
                {
                    throw SqlErrors.From(ex);
                }
            }
        }

        /// <summary>
        /// Reads the function's one result row into the callers' output parameters; returns the
        /// first column of that row (the scalar result), or null when there is none.
        /// </summary>
        private static object readOutputs(NpgsqlDataReader reader, ProcedureInfo proc, SqlParameter[] commandParameters)
        {
            object scalar = null;
            if (reader.FieldCount > 0 && reader.Read())
            {
                scalar = reader.GetValue(0);
                if (commandParameters != null)
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = reader.GetName(i);
                        foreach (SqlParameter p in commandParameters)
                        {
                            if (p != null && p.Direction != ParameterDirection.Input && bareName(p.ParameterName) == bareName(name))
                            {
                                p.Value = reader.GetValue(i);
                            }
                        }
                    }
                }
                if (scalar is Array && !(scalar is byte[]))
                {
                    scalar = DBNull.Value;
                }
            }
            while (reader.Read())
            {
            }
            return scalar == DBNull.Value && proc.ReturnsVoid ? null : scalar;
        }

        private static SqlParameter[] positional(SqlConnection connection, string spName, object[] parameterValues)
        {
            if (parameterValues == null || parameterValues.Length == 0)
            {
                return null;
            }
            List<SqlParameter> parameters = new List<SqlParameter>();
            int i = 0;
            // Unlike the real helper, which throws whenever the value count differs from the
            // parameter count, OUT arguments take no value here, and fewer values than IN/INOUT
            // arguments are allowed; only surplus values throw. Example: for a function (p_a in,
            // p_b out, p_c in), the values {1} give the one parameter @p_a = 1, while {1, 2, 3}
            // throw.
            foreach (ProcedureInfo.Argument arg in procedure(connection, spName).Arguments)
            {
                if (arg.Mode == 'o')
                {
                    continue;
                }
                if (i >= parameterValues.Length)
                {
                    break;
                }
                object value = parameterValues[i++];
                IDataParameter dp = value as IDataParameter;
                parameters.Add(new SqlParameter("@" + arg.Name, dp != null ? dp.Value : (value ?? DBNull.Value)));
            }
            if (i < parameterValues.Length)
            {
                throw new ArgumentException("Parameter count does not match Parameter Value count.");
            }
            return parameters.ToArray();
        }

        private static readonly Dictionary<string, ProcedureInfo> _procedures = new Dictionary<string, ProcedureInfo>();

        private static ProcedureInfo procedure(SqlConnection connection, string spName)
        {
            string key = PostgreSqlMapping.ConnectionString(connection) + "|" + spName.ToLowerInvariant();
            lock (_procedures)
            {
                ProcedureInfo info;
                if (_procedures.TryGetValue(key, out info))
                {
                    return info;
                }
            }
            ProcedureInfo read;
            using (NpgsqlConnection pg = PostgreSqlMapping.Open(connection))
            {
                read = ProcedureInfo.Read(pg, spName);
            }
            lock (_procedures)
            {
                _procedures[key] = read;
            }
            return read;
        }

        internal static string plainName(string parameterName)
        {
            return (parameterName ?? string.Empty).TrimStart('@').ToLowerInvariant();
        }

        /// <summary>
        /// A parameter, argument or result column name without "@" and without the "p_" that the
        /// functions' own argument names carry (so that they never clash with column names).
        /// </summary>
        internal static string bareName(string name)
        {
            string plain = plainName(name);
            return plain.StartsWith("p_") ? plain.Substring(2) : plain;
        }

        internal static object toPgValue(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            if (value is Enum)
            {
                return Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
            }
            if (value is System.Data.SqlTypes.INullable)
            {
                if (((System.Data.SqlTypes.INullable)value).IsNull)
                {
                    return DBNull.Value;
                }
                return value.GetType().GetProperty("Value").GetValue(value, null);
            }
            if (value is char)
            {
                return value.ToString();
            }
            if (value is uint)
            {
                return (long)(uint)value;
            }
            if (value is ushort)
            {
                return (int)(ushort)value;
            }
            if (value is byte)
            {
                return (short)(byte)value;
            }
            return value;
        }

        private static object toColumnValue(object value, Type columnType)
        {
            if (value == null || value == DBNull.Value)
            {
                return DBNull.Value;
            }
            if (columnType.IsInstanceOfType(value))
            {
                return value;
            }
            if (columnType == typeof(Guid))
            {
                return new Guid(value.ToString());
            }
            if (columnType == typeof(string))
            {
                return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            if (columnType == typeof(object))
            {
                return value;
            }
            if (columnType == typeof(TimeSpan) && value is TimeSpan)
            {
                return value;
            }
            return Convert.ChangeType(value, columnType, System.Globalization.CultureInfo.InvariantCulture);
        }
        #endregion
    }
}
