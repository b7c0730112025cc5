/*
 * Part of the SQL Server stand-in: a result or table column, its TDS type taken from a T-SQL type
 * name or from the SQLite values it holds, and the conversion of values between SQLite storage,
 * typed CLR values and the TDS wire form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public enum Kind { Int, Bit, Float, Decimal, Text, DateTime, Guid, Binary, Collation }

    public sealed class Column
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        private static readonly Regex TypeName = new Regex(@"^\s*(\w+)(?:\s*\(\s*(-?\d+|\w+)\s*(?:,\s*(\d+)\s*)?\))?");

        public string Name;
        public Kind Kind;
        public int Size;
        public byte Precision;
        public byte Scale;
        public bool Nullable = true;

        /// <summary>
        /// The column of a declared T-SQL type such as INT, DECIMAL(18,2) or NVARCHAR(MAX).
        /// </summary>
        public static Column Parse(string name, string declared)
        {
            var m = TypeName.Match(declared ?? "");
            int size;
            var hasSize = int.TryParse(m.Groups[2].Value, out size) && size > 0;
            // Any type name not listed below, VARCHAR and CHAR among them, becomes a Unicode text
            // column sent as NVARCHAR, and MAX or a length past 4000 becomes 8000 bytes; SQL
            // Server sends VARCHAR as a non-Unicode type and MAX columns as unlimited-length ones.
            var column = new Column { Name = name, Kind = Kind.Text, Size = hasSize && size <= 4000 ? size * 2 : 8000 };
            switch (m.Groups[1].Value.ToUpperInvariant())
            {
                case "INT": column.Kind = Kind.Int; column.Size = 4; break;
                // INTEGER is taken here as an 8-byte integer, unlike SQL Server, where it is a
                // synonym of the 4-byte INT.
                case "INTEGER":
                case "BIGINT": column.Kind = Kind.Int; column.Size = 8; break;
                case "SMALLINT": column.Kind = Kind.Int; column.Size = 2; break;
                case "TINYINT": column.Kind = Kind.Int; column.Size = 1; break;
                case "BIT": column.Kind = Kind.Bit; break;
                case "FLOAT": column.Kind = Kind.Float; column.Size = 8; break;
                case "REAL": column.Kind = Kind.Float; column.Size = 4; break;
                case "DECIMAL":
                case "NUMERIC":
                    column.Kind = Kind.Decimal;
                    column.Precision = (byte)(hasSize ? Math.Min(size, 38) : 18);
                    column.Scale = m.Groups[3].Success ? byte.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : (byte)0;
                    break;
                // MONEY and SMALLMONEY are sent as DECIMAL(19,4) here, while SQL Server sends them
                // with its own money types.
                case "MONEY":
                case "SMALLMONEY": column.Kind = Kind.Decimal; column.Precision = 19; column.Scale = 4; break;
                // DATE, DATETIME2 and SMALLDATETIME all become DATETIME here, with its
                // 1/300-second steps; SQL Server keeps their own types and precision.
                case "DATE":
                case "DATETIME":
                case "DATETIME2":
                case "SMALLDATETIME": column.Kind = Kind.DateTime; break;
                case "UNIQUEIDENTIFIER": column.Kind = Kind.Guid; break;
                case "BINARY":
                case "VARBINARY":
                case "IMAGE":
                case "BLOB": column.Kind = Kind.Binary; break;
            }
            return column;
        }

        public Column Named(string name)
        {
            var column = (Column)MemberwiseClone();
            column.Name = name;
            return column;
        }

        /// <summary>
        /// The column of an expression without a declared type, from the storage class of its
        /// values: integers as INT (BIGINT past its range), reals as FLOAT, text, blobs.
        /// </summary>
        public static Column Infer(string name, IList<object[]> rows, int index)
        {
            var values = rows.Select(r => r[index]).Where(v => !(v is DBNull)).ToList();
            var first = values.FirstOrDefault();
            if (values.Any(v => v is double))
            {
                return Parse(name, "FLOAT");
            }
            if (first is string)
            {
                return Parse(name, "NVARCHAR");
            }
            if (first is byte[])
            {
                return Parse(name, "VARBINARY");
            }
            return Parse(name, values.All(v => v is long && (long)v >= int.MinValue && (long)v <= int.MaxValue) ? "INT" : "BIGINT");
        }

        /// <summary>
        /// The typed CLR value of a SQLite or CLR value for this column; null for NULL.
        /// </summary>
        public object Typed(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            var culture = CultureInfo.InvariantCulture;
            switch (Kind)
            {
                case Kind.Int: return Convert.ToInt64(value, culture);
                case Kind.Bit: return Convert.ToDecimal(value, culture) != 0;
                case Kind.Float: return Convert.ToDouble(value, culture);
                case Kind.Decimal: return Convert.ToDecimal(value, culture);
                case Kind.DateTime: return value is DateTime ? value : DateTime.Parse(Convert.ToString(value, culture), culture);
                case Kind.Guid: return value is Guid ? value : Guid.Parse(Convert.ToString(value, culture));
                case Kind.Binary:
                case Kind.Collation: return value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, culture));
                default: return value as string ?? Convert.ToString(value, culture);
            }
        }

        /// <summary>
        /// A value as SQLite stores it for this column: integers, reals, decimals, text or blobs.
        /// </summary>
        public object ToSqlite(object value)
        {
            return Bindable(Typed(value));
        }

        public static object Bindable(object value)
        {
            if (value is bool)
            {
                return (bool)value ? 1L : 0L;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            return value is Guid ? value.ToString().ToUpperInvariant() : value;
        }

        public void WriteTypeInfo(BinaryWriter w)
        {
            switch (Kind)
            {
                case Kind.Int: w.Write((byte)0x26); w.Write((byte)Size); break;
                case Kind.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                case Kind.Float: w.Write((byte)0x6D); w.Write((byte)Size); break;
                // The decimal type is always given 17 bytes, where SQL Server uses 5, 9, 13 or 17
                // bytes by precision.
                case Kind.Decimal: w.Write(new byte[] { 0x6A, 17, Precision, Scale }); break;
                case Kind.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                case Kind.Guid: w.Write((byte)0x24); w.Write((byte)16); break;
                // Binary columns are always declared with a length of 8000 whatever length was
                // declared, where SQL Server reports the declared length.
                case Kind.Binary: w.Write((byte)0xA5); w.Write((ushort)8000); break;
                case Kind.Collation: w.Write((byte)0xAD); w.Write((ushort)5); break;
                default: w.Write((byte)0xE7); w.Write((ushort)Size); w.Write(Tokens.CollationBytes); break;
            }
        }

        public void WriteValue(BinaryWriter w, object value)
        {
            var v = Typed(value);
            if (v == null)
            {
                if (Kind == Kind.Text || Kind == Kind.Binary || Kind == Kind.Collation)
                {
                    w.Write((ushort)0xFFFF);
                }
                else
                {
                    w.Write((byte)0);
                }
                return;
            }
            switch (Kind)
            {
                case Kind.Int:
                    w.Write((byte)Size);
                    var l = (long)v;
                    if (Size == 1) w.Write((byte)l);
                    else if (Size == 2) w.Write((short)l);
                    else if (Size == 4) w.Write((int)l);
                    else w.Write(l);
                    break;
                case Kind.Bit: w.Write((byte)1); w.Write((bool)v ? (byte)1 : (byte)0); break;
                case Kind.Float:
                    w.Write((byte)Size);
                    if (Size == 4) w.Write((float)(double)v); else w.Write((double)v);
                    break;
                case Kind.Decimal:
                    var d = Math.Round((decimal)v, Scale);
                    var bits = decimal.GetBits(decimal.Truncate(d * (decimal)Math.Pow(10, Scale)));
                    w.Write((byte)17);
                    w.Write(d < 0 ? (byte)0 : (byte)1);
                    w.Write(bits[0]); w.Write(bits[1]); w.Write(bits[2]); w.Write(0);
                    break;
                case Kind.DateTime:
                    var t = (DateTime)v;
                    var days = (t.Date - Epoch).Days;
                    var ticks = (long)Math.Round(t.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                    if (ticks >= 300L * 86400)
                    {
                        days++;
                        ticks = 0;
                    }
                    w.Write((byte)8); w.Write(days); w.Write((uint)ticks);
                    break;
                case Kind.Guid: w.Write((byte)16); w.Write(((Guid)v).ToByteArray()); break;
                default:
                    var bytes = v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                    w.Write((ushort)bytes.Length); w.Write(bytes);
                    break;
            }
        }

        /// <summary>
        /// Reads one value of a bulk-load row, whose column has the TDS type given.
        /// </summary>
        public static object ReadValue(BinaryReader r, byte type, byte scale)
        {
            int length;
            switch (type)
            {
                case 0x30: case 0x32: length = 1; break;           // INT1, BIT
                case 0x34: length = 2; break;                      // INT2
                case 0x38: case 0x3B: length = 4; break;           // INT4, FLT4
                case 0x7F: case 0x3E: case 0x3D: length = 8; break; // INT8, FLT8, DATETIME
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
                    length = r.ReadUInt16();
                    if (length == 0xFFFF) return null;
                    break;
                default:
                    length = r.ReadByte();
                    if (length == 0) return null;
                    break;
            }
            var b = r.ReadBytes(length);
            switch (type)
            {
                case 0x30: case 0x34: case 0x38: case 0x7F: case 0x26:
                    return length == 1 ? b[0] : length == 2 ? BitConverter.ToInt16(b, 0)
                        : length == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                case 0x32: case 0x68: return b[0] != 0;
                case 0x3B: case 0x3E: case 0x6D: return length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                case 0x3D: case 0x6F:
                    return Epoch.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0));
                case 0x6A: case 0x6C:
                    Array.Resize(ref b, 17);
                    return new decimal(BitConverter.ToInt32(b, 1), BitConverter.ToInt32(b, 5), BitConverter.ToInt32(b, 9), b[0] == 0, scale);
                case 0x24: return new Guid(b);
                case 0xE7: case 0xEF: return Encoding.Unicode.GetString(b);
                case 0xA7: case 0xAF: return Encoding.Latin1.GetString(b);
                default: return b;
            }
        }
    }
}
