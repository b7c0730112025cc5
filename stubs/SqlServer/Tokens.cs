/*
 * Part of the SQL Server stand-in: writes the TDS reply tokens (COLMETADATA, ROW, DONE, ERROR,
 * ENVCHANGE, LOGINACK) of one reply message into a buffer.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Accumulates the tokens of one TDS reply in a memory buffer that ToArray hands back: Result
    /// writes column metadata, one ROW token per row and a DONE carrying the row count, Error
    /// writes an ERROR token followed by a DONE, and EnvChange and LoginAck write their own tokens.
    /// </summary>
    public sealed class Tokens
    {
        public static readonly byte[] CollationBytes = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream _buffer = new MemoryStream();
        private readonly BinaryWriter _w;

        public Tokens()
        {
            _w = new BinaryWriter(_buffer);
        }

        public byte[] ToArray()
        {
            return _buffer.ToArray();
        }

        /// <summary>
        /// A result set: its columns, its rows, and a DONE with the row count.
        /// </summary>
        public void Result(IList<Column> columns, IEnumerable<object[]> rows, bool more = true)
        {
            _w.Write((byte)0x81);
            _w.Write((ushort)columns.Count);
            foreach (var column in columns)
            {
                _w.Write(0);
                _w.Write((ushort)(column.Nullable ? 0x09 : 0x08));
                column.WriteTypeInfo(_w);
                BVarChar(_w, column.Name);
            }
            var count = 0;
            foreach (var row in rows)
            {
                _w.Write((byte)0xD1);
                for (var i = 0; i < columns.Count; i++)
                {
                    columns[i].WriteValue(_w, row[i]);
                }
                count++;
            }
            Done(more ? 0x11 : 0x10, 0xC1, count);
        }

        public void Done(int status, int command, long count)
        {
            _w.Write((byte)0xFD);
            _w.Write((ushort)status);
            _w.Write((ushort)command);
            _w.Write(count);
        }

        /// <summary>
        /// An error of severity 16 that ends the batch; the client throws SqlException.
        /// </summary>
        public void Error(string message)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            // Every error carries the fixed number 50000 and state 1, whatever went wrong, unlike
            // SQL Server, which reports the number and state of the actual error.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(w, "stand-in");
            BVarChar(w, "");
            w.Write(1);
            _w.Write((byte)0xAA);
            _w.Write((ushort)body.Length);
            _w.Write(body.ToArray());
            Done(0x02, 0, 0);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            EnvChange(type, Encoding.Unicode.GetBytes(newValue), Encoding.Unicode.GetBytes(oldValue), 2);
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue, int unit = 1)
        {
            _w.Write((byte)0xE3);
            _w.Write((ushort)(3 + newValue.Length + oldValue.Length));
            _w.Write(type);
            _w.Write((byte)(newValue.Length / unit));
            _w.Write(newValue);
            _w.Write((byte)(oldValue.Length / unit));
            _w.Write(oldValue);
        }

        public void LoginAck(string program)
        {
            _w.Write((byte)0xAD);
            _w.Write((ushort)(10 + program.Length * 2));
            _w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            BVarChar(_w, program);
            _w.Write(new byte[] { 16, 0, 0, 0 });
        }

        private static void BVarChar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }
    }
}
