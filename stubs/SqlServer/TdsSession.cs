// Stands in for SQL Server: one SqlClient connection speaking TDS 7.4, whose commands run on PostgreSQL through Npgsql.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.ApplicationBlocks.Data;
using Npgsql;

namespace SqlServer
{
    /// <summary>
    /// PRELOGIN is answered without encryption; LOGIN7 opens the catalog's PostgreSQL database
    /// (lower case, as the SqlHelper stand-in maps it; SQL Server's error 4060 when it is
    /// missing); the sign-in itself (SQL login or SSPI) is taken as given. SQL batches and
    /// sp_executesql calls run there with their parameters; result sets come back as TDS rows,
    /// PostgreSQL's errors as SQL Server's error numbers. "use [db]" changes the database;
    /// transaction requests begin, commit and roll back a PostgreSQL transaction.
    /// </summary>
    internal class TdsSession
    {
        private const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TransactionRequest = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        // SQL_Latin1_General_CP1_CI_AS, SQL Server's default collation.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient _client;
        private readonly ushort _spid;
        private readonly MemoryStream _out = new MemoryStream();
        private readonly BinaryWriter _w;
        private Stream _stream;
        private int _packetSize = 4096;
        private NpgsqlConnection _pg;
        private NpgsqlTransaction _tran;
        private string _loginDatabase;
        private string _database;

        static TdsSession()
        {
            // SQL Server's datetime has no time zone, as in the SqlHelper stand-in.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        public TdsSession(TcpClient client, ushort spid)
        {
            _client = client;
            _spid = spid;
            _w = new BinaryWriter(_out, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                _stream = _client.GetStream();
                byte type, status;
                byte[] message;
                while ((message = read(out type, out status)) != null)
                {
                    // Status 0x08: the pooled connection is handed out again (sp_reset_connection).
                    if ((status & 0x08) != 0)
                    {
                        reset();
                    }
                    bool keep = true;
                    switch (type)
                    {
                        case PreLogin: preLogin(); break;
                        case Login7: keep = login(message); break;
                        case SqlBatch: batch(message); break;
                        case Rpc: rpc(message); break;
                        case TransactionRequest: transaction(message); break;
                        // An attention is only acknowledged with DONE and its attention bit:
                        // requests run to their end before the next packet is read, so nothing is
                        // cancelled, where SQL Server stops the running request.
                        case Attention: done(Done, DoneAttention, 0, 0); break;
                        default: return;
                    }
                    send();
                    if (!keep)
                    {
                        return;
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
            finally
            {
                if (_pg != null)
                {
                    _pg.Dispose();
                }
                _client.Close();
            }
        }

        #region Packets
        private byte[] read(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            type = 0;
            status = 0;
            byte[] header;
            do
            {
                header = readExactly(8);
                if (header == null)
                {
                    return null;
                }
                type = header[0];
                status |= header[1];
                byte[] body = readExactly(((header[2] << 8) | header[3]) - 8);
                if (body == null)
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private byte[] readExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        /// <summary>Sends what was written as a tabular result, in packets of the agreed size.</summary>
        private void send()
        {
            _w.Flush();
            byte[] data = _out.ToArray();
            _out.SetLength(0);
            int offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(_packetSize - 8, data.Length - offset);
                bool last = offset + n == data.Length;
                byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((n + 8) >> 8), (byte)(n + 8), (byte)(_spid >> 8), (byte)_spid, id++, 0 };
                _stream.Write(header, 0, 8);
                _stream.Write(data, offset, n);
                offset += n;
            }
            while (offset < data.Length);
            _stream.Flush();
        }
        #endregion

        #region Tokens
        private static void bVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        private static void usVarChar(BinaryWriter w, string s)
        {
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        private void token(byte type, Action<BinaryWriter> body)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms, Encoding.Unicode);
            body(w);
            w.Flush();
            _w.Write(type);
            _w.Write((ushort)ms.Length);
            _w.Write(ms.ToArray());
        }

        private void envChange(byte type, string newValue, string oldValue)
        {
            token(0xE3, w => { w.Write(type); bVarChar(w, newValue); bVarChar(w, oldValue); });
        }

        private void envChange(byte type, byte[] newValue, byte[] oldValue)
        {
            token(0xE3, w => { w.Write(type); w.Write((byte)newValue.Length); w.Write(newValue); w.Write((byte)oldValue.Length); w.Write(oldValue); });
        }

        private void error(int number, byte severity, string message)
        {
            token(0xAA, w =>
            {
                w.Write(number);
                w.Write((byte)1);
                w.Write(severity);
                usVarChar(w, message);
                bVarChar(w, "127.0.0.1");
                bVarChar(w, string.Empty);
                w.Write(1);
            });
        }

        private static string messageText(NpgsqlException ex)
        {
            PostgresException pg = ex as PostgresException;
            return pg != null ? pg.MessageText : ex.Message;
        }

        private void done(byte type, ushort status, ushort command, long rows)
        {
            _w.Write(type);
            _w.Write(status);
            _w.Write(command);
            _w.Write(rows);
        }
        #endregion

        #region Login
        /// <summary>
        /// Always reports encryption as not supported, so the session never switches to TLS, where
        /// SQL Server can encrypt the connection.
        /// </summary>
        private void preLogin()
        {
            // VERSION 15.0.2000, ENCRYPTION NOT_SUP, INSTOPT, MARS off.
            byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] options = { 0, 1, 2, 4 };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                _w.Write(options[i]);
                _w.Write(new byte[] { (byte)(offset >> 8), (byte)offset, 0, (byte)data[i].Length });
                offset += data[i].Length;
            }
            _w.Write((byte)0xFF);
            foreach (byte[] d in data)
            {
                _w.Write(d);
            }
        }

        private static string loginString(byte[] message, int position)
        {
            return Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, position), BitConverter.ToUInt16(message, position + 2) * 2);
        }

        /// <summary>
        /// The user name, password or SSPI data of LOGIN7 are never read, so any sign-in is
        /// accepted, where SQL Server checks them and fails with error 18456; the version in
        /// LOGINACK is fixed at 15.0.2000.
        /// </summary>
        private bool login(byte[] message)
        {
            int packetSize = BitConverter.ToInt32(message, 8);
            string database = loginString(message, 68);
            if (database.Length == 0)
            {
                database = "master";
            }
            try
            {
                _pg = open(database);
            }
            catch (NpgsqlException ex)
            {
                int number = SqlErrors.Number(ex);
                error(number, 11, number == 4060 ? "Cannot open database \"" + database + "\" requested by the login. The login failed." : messageText(ex));
                done(Done, DoneError, 0, 0);
                return false;
            }
            _loginDatabase = _database = database;
            envChange(1, database, "master");
            envChange(7, Collation, new byte[0]);
            if (packetSize >= 512 && packetSize <= 32767)
            {
                envChange(4, packetSize.ToString(), _packetSize.ToString());
            }
            token(0xAD, w =>
            {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                bVarChar(w, "Microsoft SQL Server");
                w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            done(Done, 0, 0, 0);
            if (packetSize >= 512 && packetSize <= 32767)
            {
                _packetSize = packetSize;
            }
            return true;
        }

        private static NpgsqlConnection open(string database)
        {
            NpgsqlConnectionStringBuilder pg = new NpgsqlConnectionStringBuilder(PostgreSqlMapping.ServerSetting);
            pg.Database = database.ToLowerInvariant();
            pg.Pooling = false;
            pg.Enlist = false;
            pg.Timezone = "UTC";
            NpgsqlConnection connection = new NpgsqlConnection(pg.ConnectionString);
            try
            {
                connection.Open();
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }

        /// <summary>
        /// Resets only the open transaction and the database, back to the login's; SQL Server's
        /// sp_reset_connection also drops temporary tables and resets SET options and other session
        /// state.
        /// </summary>
        private void reset()
        {
            if (_tran != null)
            {
                _tran.Dispose();
                _tran = null;
            }
            if (!string.Equals(_database, _loginDatabase, StringComparison.OrdinalIgnoreCase))
            {
                _pg.Dispose();
                _pg = open(_loginDatabase);
                _database = _loginDatabase;
            }
        }
        #endregion

        #region Requests
        private void batch(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
            // Only a batch that is a single use statement changes the database here; a use inside
            // a longer batch goes to PostgreSQL as text, while SQL Server applies it anywhere in a
            // batch.
            Match use = Regex.Match(sql, @"^\s*use\s+(\[(?:[^\]]|\]\])+\]|\S+?)\s*;?\s*$", RegexOptions.IgnoreCase);
            if (use.Success)
            {
                changeDatabase(PostgreSqlMapping.Text(use.Groups[1].Value).Trim('"'));
                return;
            }
            execute(sql, new List<NpgsqlParameter>(), Done, Done);
        }

        private void changeDatabase(string database)
        {
            NpgsqlConnection pg;
            try
            {
                pg = open(database);
            }
            catch (NpgsqlException ex)
            {
                int number = SqlErrors.Number(ex);
                error(number == 4060 ? 911 : number, 16, number == 4060 ? "Database '" + database + "' does not exist. Make sure that the name is entered correctly." : messageText(ex));
                done(Done, DoneError, 0, 0);
                return;
            }
            _pg.Dispose();
            _pg = pg;
            envChange(1, database, _database);
            _database = database;
            done(Done, 0, 0, 0);
        }

        /// <summary>
        /// Runs the text; each result set ends with a DONE token of the given statement type that
        /// counts its rows, the whole with the final one, counting the rows changed.
        /// </summary>
        private void execute(string sql, List<NpgsqlParameter> parameters, byte statementDone, byte finalDone)
        {
            try
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand(PostgreSqlMapping.Text(sql), _pg, _tran))
                {
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddRange(parameters.ToArray());
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                done(statementDone, DoneMore | DoneCount, 0xC1, results(reader));
                            }
                        }
                        while (reader.NextResult());
                        if (statementDone != finalDone && reader.RecordsAffected >= 0)
                        {
                            done(statementDone, DoneMore | DoneCount, 0, reader.RecordsAffected);
                        }
                        if (finalDone == DoneProc)
                        {
                            _w.Write((byte)0x79);
                            _w.Write(0);
                            done(finalDone, 0, 0, 0);
                        }
                        else
                        {
                            done(finalDone, (ushort)(reader.RecordsAffected >= 0 ? DoneCount : 0), 0, Math.Max(reader.RecordsAffected, 0));
                        }
                    }
                }
            }
            catch (NpgsqlException ex)
            {
                error(SqlErrors.Number(ex), 16, messageText(ex));
                done(finalDone, DoneError, 0, 0);
            }
        }

        private void rpc(byte[] message)
        {
            int pos = BitConverter.ToInt32(message, 0);
            ushort nameLength = BitConverter.ToUInt16(message, pos);
            pos += 2;
            string procedure;
            if (nameLength == 0xFFFF)
            {
                ushort id = BitConverter.ToUInt16(message, pos);
                pos += 2;
                procedure = id == 10 ? "sp_executesql" : "#" + id;
            }
            else
            {
                procedure = Encoding.Unicode.GetString(message, pos, nameLength * 2);
                pos += nameLength * 2;
            }
            pos += 2;
            List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
            try
            {
                // Reads only the first call: parameters stop at a batch flag (0x80 or 0xFF) and
                // any later RPC of the request is not run, where SQL Server runs each call in
                // turn.
                while (pos < message.Length && message[pos] != 0x80 && message[pos] != 0xFF)
                {
                    parameters.Add(TdsValues.ReadParameter(message, ref pos));
                }
            }
            catch (NotSupportedException ex)
            {
                error(8016, 16, ex.Message);
                done(DoneProc, DoneError, 0, 0);
                return;
            }
            // Only sp_executesql is served, by name or by procedure id 10; every other procedure,
            // such as sp_prepare or sp_execute, gives error 2812.
            if (procedure != "sp_executesql" || parameters.Count == 0)
            {
                error(2812, 16, "Could not find stored procedure '" + procedure + "'.");
                done(DoneProc, DoneError, 0, 0);
                return;
            }
            // @stmt, then the declaration of the parameters (@params), then their values.
            string sql = Convert.ToString(parameters[0].Value);
            execute(sql, parameters.GetRange(Math.Min(2, parameters.Count), Math.Max(parameters.Count - 2, 0)), DoneInProc, DoneProc);
        }

        private void transaction(byte[] message)
        {
            int pos = BitConverter.ToInt32(message, 0);
            ushort request = BitConverter.ToUInt16(message, pos);
            byte[] descriptor = BitConverter.GetBytes((long)_spid);
            try
            {
                switch (request)
                {
                    case 5:
                        _tran = _pg.BeginTransaction();
                        envChange(8, descriptor, new byte[0]);
                        break;
                    case 7:
                    case 8:
                        if (_tran != null)
                        {
                            if (request == 7)
                            {
                                _tran.Commit();
                            }
                            else
                            {
                                _tran.Rollback();
                            }
                            _tran.Dispose();
                            _tran = null;
                        }
                        envChange((byte)(request == 7 ? 9 : 10), new byte[0], descriptor);
                        break;
                    // Only begin (5), commit (7) and rollback (8) are served; promotion and save
                    // points, which SQL Server accepts, are refused with error 8525.
                    default:
                        error(8525, 16, "Distributed transactions are not supported.");
                        done(Done, DoneError, 0, 0);
                        return;
                }
            }
            catch (NpgsqlException ex)
            {
                error(SqlErrors.Number(ex), 16, messageText(ex));
                done(Done, DoneError, 0, 0);
                return;
            }
            done(Done, 0, 0, 0);
        }
        #endregion

        #region Results
        /// <summary>Writes the result set (COLMETADATA and its ROWs); returns the number of rows.</summary>
        private long results(NpgsqlDataReader reader)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            TdsValues.Column[] columns = new TdsValues.Column[reader.FieldCount];
            _w.Write((byte)0x81);
            _w.Write((ushort)columns.Length);
            for (int i = 0; i < columns.Length; i++)
            {
                columns[i] = TdsValues.Column.For(reader.GetFieldType(i), rows, i);
                // Each column goes out with user type 0 and flagged nullable whatever it really
                // is, where SQL Server sends the column's own flags.
                _w.Write(0u);
                _w.Write((ushort)0x0001);
                columns[i].WriteType(_w, Collation);
                bVarChar(_w, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                _w.Write((byte)0xD1);
                for (int i = 0; i < columns.Length; i++)
                {
                    columns[i].WriteValue(_w, row[i]);
                }
            }
            return rows.Count;
        }
        #endregion
    }
}
