// Stands in for SQL Server: its TDS data types, read from SqlClient's RPC parameters and written into result sets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServer
{
    /// <summary>
    /// Converts between TDS wire values and Npgsql. ReadParameter turns each SqlClient RPC
    /// parameter into an NpgsqlParameter, and Column picks a TDS type for each PostgreSQL result
    /// column, then writes that column's metadata and values. It covers only the types named in its
    /// constants, fewer than SQL Server supports.
    /// </summary>
    internal static class TdsValues
    {
        private const byte IntN = 0x26, BitN = 0x68, FloatN = 0x6D, MoneyN = 0x6E, DateTimeN = 0x6F, GuidN = 0x24,
            DecimalN = 0x6A, NumericN = 0x6C, DateN = 0x28, DateTime2N = 0x2A, NVarChar = 0xE7, NChar = 0xEF,
            VarChar = 0xA7, Char = 0xAF, VarBinary = 0xA5, Binary = 0xAD, NText = 0x63, Text = 0x23, Image = 0x22, Xml = 0xF1;
        private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);
        /// <summary>
        /// varchar, char and text values are all decoded with this one code page, whatever
        /// collation their TYPE_INFO carries, whereas SQL Server uses the code page of that
        /// collation.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        #region Parameters
        /// <summary>Reads one RPC parameter (name, status, TYPE_INFO, value) as an Npgsql parameter.</summary>
        internal static NpgsqlParameter ReadParameter(byte[] m, ref int pos)
        {
            string name = Encoding.Unicode.GetString(m, pos + 1, m[pos] * 2).TrimStart('@');
            pos += 1 + m[pos] * 2 + 1;
            byte type = m[pos++];
            object value = null;
            NpgsqlDbType dbType;
            int length = 0;
            switch (type)
            {
                case IntN:
                    length = m[pos + 1];
                    pos += 2;
                    dbType = length == 8 ? NpgsqlDbType.Bigint : (length == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Smallint);
                    if (length == 1) value = (short)m[pos];
                    if (length == 2) value = BitConverter.ToInt16(m, pos);
                    if (length == 4) value = BitConverter.ToInt32(m, pos);
                    if (length == 8) value = BitConverter.ToInt64(m, pos);
                    break;
                case BitN:
                    length = m[pos + 1];
                    pos += 2;
                    dbType = NpgsqlDbType.Boolean;
                    if (length > 0) value = m[pos] != 0;
                    break;
                case FloatN:
                    length = m[pos + 1];
                    pos += 2;
                    dbType = length == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double;
                    if (length == 4) value = BitConverter.ToSingle(m, pos);
                    if (length == 8) value = BitConverter.ToDouble(m, pos);
                    break;
                case MoneyN:
                    length = m[pos + 1];
                    pos += 2;
                    dbType = NpgsqlDbType.Numeric;
                    if (length == 4) value = BitConverter.ToInt32(m, pos) / 10000m;
                    if (length == 8) value = (((long)BitConverter.ToInt32(m, pos) << 32) | BitConverter.ToUInt32(m, pos + 4)) / 10000m;
                    break;
                case GuidN:
                    length = m[pos + 1];
                    pos += 2;
                    dbType = NpgsqlDbType.Uuid;
                    if (length == 16) value = new Guid(m.Skip(pos).Take(16).ToArray());
                    break;
                case DateTimeN:
                    length = m[pos + 1];
                    pos += 2;
                    dbType = NpgsqlDbType.Timestamp;
                    if (length == 4) value = SqlEpoch.AddDays(BitConverter.ToUInt16(m, pos)).AddMinutes(BitConverter.ToUInt16(m, pos + 2));
                    if (length == 8) value = SqlEpoch.AddDays(BitConverter.ToInt32(m, pos)).AddTicks((long)Math.Round(BitConverter.ToUInt32(m, pos + 4) * (TimeSpan.TicksPerSecond / 300.0)));
                    break;
                case DecimalN:
                case NumericN:
                    byte scale = m[pos + 2];
                    length = m[pos + 3];
                    pos += 4;
                    dbType = NpgsqlDbType.Numeric;
                    if (length > 0)
                    {
                        decimal d = (decimal)new BigInteger(m.Skip(pos + 1).Take(length - 1).Concat(new byte[] { 0 }).ToArray());
                        for (int i = 0; i < scale; i++) d /= 10;
                        value = m[pos] == 1 ? d : -d;
                    }
                    break;
                case DateN:
                    length = m[pos++];
                    dbType = NpgsqlDbType.Date;
                    if (length == 3) value = DateTime.MinValue.AddDays(m[pos] | m[pos + 1] << 8 | m[pos + 2] << 16);
                    break;
                case DateTime2N:
                    byte timeScale = m[pos];
                    length = m[pos + 1];
                    pos += 2;
                    dbType = NpgsqlDbType.Timestamp;
                    if (length > 0)
                    {
                        long time = 0;
                        for (int i = length - 4; i >= 0; i--) time = time << 8 | m[pos + i];
                        for (int i = timeScale; i < 7; i++) time *= 10;
                        value = DateTime.MinValue.AddDays(m[pos + length - 3] | m[pos + length - 2] << 8 | m[pos + length - 1] << 16).AddTicks(time);
                    }
                    break;
                case NVarChar:
                case NChar:
                case VarChar:
                case Char:
                case VarBinary:
                case Binary:
                case Xml:
                    bool binary = type == VarBinary || type == Binary;
                    ushort max = type == Xml ? (ushort)0xFFFF : BitConverter.ToUInt16(m, pos);
                    pos += type == Xml ? 1 : 2 + (binary ? 0 : 5);
                    byte[] bytes = max == 0xFFFF ? readPlp(m, ref pos) : readShort(m, ref pos);
                    dbType = binary ? NpgsqlDbType.Bytea : (type == Xml ? NpgsqlDbType.Xml : NpgsqlDbType.Text);
                    if (bytes != null) value = binary ? (object)bytes : (type == VarChar || type == Char ? Latin1 : Encoding.Unicode).GetString(bytes);
                    break;
                case NText:
                case Text:
                case Image:
                    pos += 4 + (type == Image ? 0 : 5);
                    length = BitConverter.ToInt32(m, pos);
                    pos += 4;
                    dbType = type == Image ? NpgsqlDbType.Bytea : NpgsqlDbType.Text;
                    if (length >= 0)
                    {
                        byte[] data = m.Skip(pos).Take(length).ToArray();
                        value = type == Image ? (object)data : (type == NText ? Encoding.Unicode : Latin1).GetString(data);
                        pos += length;
                    }
                    length = 0;
                    break;
                default:
                    // Any other type, such as a table-valued parameter or a time value, ends the
                    // read with this exception, where SQL Server would accept it.
                    throw new NotSupportedException("The stand-in takes no parameter of TDS type 0x" + type.ToString("X2") + " (@" + name + ").");
            }
            pos += length;
            NpgsqlParameter p = new NpgsqlParameter(name, dbType);
            p.Value = value ?? DBNull.Value;
            return p;
        }

        private static byte[] readShort(byte[] m, ref int pos)
        {
            ushort length = BitConverter.ToUInt16(m, pos);
            pos += 2;
            if (length == 0xFFFF)
            {
                return null;
            }
            byte[] data = m.Skip(pos).Take(length).ToArray();
            pos += length;
            return data;
        }

        private static byte[] readPlp(byte[] m, ref int pos)
        {
            ulong total = BitConverter.ToUInt64(m, pos);
            pos += 8;
            if (total == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream data = new MemoryStream();
            for (int chunk = BitConverter.ToInt32(m, pos); chunk != 0; chunk = BitConverter.ToInt32(m, pos))
            {
                data.Write(m, pos + 4, chunk);
                pos += 4 + chunk;
            }
            pos += 4;
            return data.ToArray();
        }
        #endregion

        #region Result columns
        /// <summary>A result column: the TDS type a PostgreSQL column's .NET type comes back as.</summary>
        internal class Column
        {
            private byte _type;
            private byte _length;
            private byte _scale;

            /// <summary>
            /// The TDS type comes from the .NET type of the column's values, not from a declared
            /// column type as SQL Server reports it. A byte comes back as a 2-byte smallint, every
            /// DateTime as datetime, and any type not listed as nvarchar(max) holding the value's
            /// invariant-culture text.
            /// </summary>
            internal static Column For(Type type, List<object[]> rows, int ordinal)
            {
                Column c = new Column();
                if (type == typeof(bool)) { c._type = BitN; c._length = 1; }
                else if (type == typeof(short) || type == typeof(byte)) { c._type = IntN; c._length = 2; }
                else if (type == typeof(int)) { c._type = IntN; c._length = 4; }
                else if (type == typeof(long)) { c._type = IntN; c._length = 8; }
                else if (type == typeof(float)) { c._type = FloatN; c._length = 4; }
                else if (type == typeof(double)) { c._type = FloatN; c._length = 8; }
                else if (type == typeof(Guid)) { c._type = GuidN; c._length = 16; }
                else if (type == typeof(DateTime)) { c._type = DateTimeN; c._length = 8; }
                else if (type == typeof(byte[])) { c._type = VarBinary; }
                else if (type == typeof(decimal))
                {
                    c._type = DecimalN;
                    c._length = 17;
                    c._scale = (byte)rows.Select(r => r[ordinal]).OfType<decimal>().Select(d => (decimal.GetBits(d)[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max();
                }
                else { c._type = NVarChar; }
                return c;
            }

            internal void WriteType(BinaryWriter w, byte[] collation)
            {
                w.Write(_type);
                switch (_type)
                {
                    case NVarChar:
                        w.Write((ushort)0xFFFF);
                        w.Write(collation);
                        break;
                    case VarBinary:
                        w.Write((ushort)0xFFFF);
                        break;
                    case DecimalN:
                        w.Write(_length);
                        // Precision is always 38, and scale is the largest scale among the rows'
                        // decimal values (0 if there are none), whereas SQL Server sends the
                        // column's declared precision and scale.
                        w.Write((byte)38);
                        w.Write(_scale);
                        break;
                    default:
                        w.Write(_length);
                        break;
                }
            }

            internal void WriteValue(BinaryWriter w, object value)
            {
                bool isNull = value == null || value == DBNull.Value;
                if (_type == NVarChar || _type == VarBinary)
                {
                    if (isNull)
                    {
                        w.Write(ulong.MaxValue);
                        return;
                    }
                    byte[] data = _type == VarBinary ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Write((ulong)data.Length);
                    if (data.Length > 0)
                    {
                        w.Write(data.Length);
                        w.Write(data);
                    }
                    w.Write(0);
                    return;
                }
                if (isNull)
                {
                    w.Write((byte)0);
                    return;
                }
                w.Write(_length);
                switch (_type)
                {
                    case BitN: w.Write((bool)value); break;
                    case IntN:
                        if (_length == 2) w.Write(Convert.ToInt16(value));
                        if (_length == 4) w.Write((int)value);
                        if (_length == 8) w.Write((long)value);
                        break;
                    case FloatN:
                        if (_length == 4) w.Write((float)value); else w.Write((double)value);
                        break;
                    case GuidN: w.Write(((Guid)value).ToByteArray()); break;
                    case DateTimeN:
                        DateTime time = (DateTime)value;
                        int days = (time.Date - SqlEpoch).Days;
                        uint ticks = (uint)Math.Min(Math.Round(time.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)), 25919999);
                        w.Write(days);
                        w.Write(ticks);
                        break;
                    case DecimalN:
                        decimal d = (decimal)value;
                        int[] bits = decimal.GetBits(d);
                        BigInteger mantissa = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
                        mantissa *= BigInteger.Pow(10, _scale - ((bits[3] >> 16) & 0xFF));
                        byte[] raw = mantissa.ToByteArray();
                        w.Write((byte)(d < 0 ? 0 : 1));
                        w.Write(raw.Concat(new byte[16]).Take(16).ToArray());
                        break;
                }
            }
        }
        #endregion
    }
}
