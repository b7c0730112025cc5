/*
 * Part of the SQL Server stand-in: one client connection with its own SQLite connection. Reads
 * TDS messages, answers pre-login, login, transaction-manager and bulk-load requests, and hands
 * SQL batches to the batch runner in Batch.cs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed partial class Session
    {
        // VERSION and ENCRYPTION options; encryption 0x02 (not supported) keeps TLS off.
        private static readonly byte[] PreLoginReply =
            { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x10, 0x00, 0x10, 0x00, 0x00, 0x00, 0x02 };

        private static readonly Regex BulkMetadataBatch = new Regex(
            @"^\s*select @@trancount;\s*SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF exec \S*sp_tablecollations", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex InsertBulkBatch = new Regex(@"^\s*insert bulk (.+?)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static long _lastTransactionId;

        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly SqliteConnection _db;
        private long _transactionId;
        private string _bulkTable;
        private byte _packetId;

        public Session(TcpClient client, string databaseFile)
        {
            _client = client;
            _stream = client.GetStream();
            _db = Open(databaseFile);
        }

        public static void CreateDatabase(string databaseFile)
        {
            using (var db = Open(databaseFile))
            using (var command = db.CreateCommand())
            {
                command.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, parameters TEXT, body TEXT)";
                command.ExecuteNonQuery();
            }
        }

        private static SqliteConnection Open(string databaseFile)
        {
            var db = new SqliteConnection("Data Source=" + databaseFile + ";Pooling=False");
            db.Open();
            return db;
        }

        public void Run()
        {
            try
            {
                using (_client)
                using (_db)
                {
                    byte type;
                    byte[] data;
                    while (ReadMessage(out type, out data))
                    {
                        if (type == 0x12)
                        {
                            Send(PreLoginReply);
                            continue;
                        }
                        var reply = new Tokens();
                        try
                        {
                            Answer(type, data, reply);
                        }
                        catch (Exception e)
                        {
                            reply.Error(e.Message);
                        }
                        Send(reply.ToArray());
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
        }

        private void Answer(byte type, byte[] data, Tokens reply)
        {
            switch (type)
            {
                // Any login is accepted without checking user or password, and the database is
                // always reported as master; SQL Server refuses a failed login and switches to the
                // database the login names.
                case 0x10:
                    reply.EnvChange(1, "standin", "master");
                    reply.EnvChange(2, "us_english", "");
                    reply.EnvChange(7, Tokens.CollationBytes, new byte[0]);
                    // The packet size is reported as 4096 whatever the login asked for, and Send
                    // splits replies to that size; SQL Server grants the size the client requests.
                    reply.EnvChange(4, "4096", "4096");
                    reply.LoginAck("SQL Server stand-in");
                    reply.Done(0, 0, 0);
                    break;
                case 0x01:
                    var headers = BitConverter.ToInt32(data, 0);
                    Batch(Encoding.Unicode.GetString(data, headers, data.Length - headers), reply);
                    break;
                case 0x0E:
                    Transaction(BitConverter.ToUInt16(data, BitConverter.ToInt32(data, 0)), reply);
                    break;
                case 0x07:
                    BulkLoad(data, reply);
                    break;
                case 0x06:
                    reply.Done(0x20, 0, 0);
                    break;
                default:
                    throw new NotSupportedException("The SQL Server stand-in does not support TDS message type " + type + ".");
            }
        }

        private void Batch(string text, Tokens reply)
        {
            var bulk = BulkMetadataBatch.Match(text);
            if (bulk.Success)
            {
                BulkMetadata(Unquote(bulk.Groups[1].Value), reply);
                return;
            }
            bulk = InsertBulkBatch.Match(text);
            if (bulk.Success)
            {
                _bulkTable = Unquote(bulk.Groups[1].Value);
            }
            else
            {
                Run(text, new Variables(), reply);
            }
            reply.Done(0, 0, 0);
        }

        /// <summary>
        /// Begin (5), commit (7) and rollback (8) map to SQLite; the descriptor comes back in an
        /// ENVCHANGE as the client expects.
        /// </summary>
        private void Transaction(ushort request, Tokens reply)
        {
            switch (request)
            {
                case 5:
                    Execute("BEGIN");
                    _transactionId = Interlocked.Increment(ref _lastTransactionId);
                    reply.EnvChange(8, BitConverter.GetBytes(_transactionId), new byte[0]);
                    break;
                case 7:
                case 8:
                    Execute(request == 7 ? "COMMIT" : "ROLLBACK");
                    reply.EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], BitConverter.GetBytes(_transactionId));
                    _transactionId = 0;
                    break;
                default:
                    throw new NotSupportedException("The SQL Server stand-in does not support transaction request " + request + ".");
            }
            reply.Done(0, 0, 0);
        }

        /// <summary>
        /// SqlBulkCopy's first batch: @@TRANCOUNT, the target's columns, and one collation row a
        /// column (no collation names, so its insert bulk has no COLLATE).
        /// </summary>
        private void BulkMetadata(string table, Tokens reply)
        {
            var columns = TableColumns(table);
            // @@TRANCOUNT is answered as 0 or 1 only, where SQL Server counts nested transactions.
            reply.Result(new[] { Column.Parse("", "INT") }, new[] { new object[] { _transactionId == 0 ? 0 : 1 } });
            reply.Result(columns, new object[0][]);
            var info = new[] { Column.Parse("colid", "INT"), Column.Parse("name", "NVARCHAR(128)"),
                new Column { Name = "tds_collation", Kind = Kind.Collation }, Column.Parse("collation_name", "NVARCHAR(128)") };
            reply.Result(info, columns.Select((c, i) => new object[] { i + 1, c.Name, null, null }), false);
        }

        /// <summary>
        /// The bulk-load message: COLMETADATA as the client echoes it, then ROWs, each inserted
        /// into the table named by the last insert bulk, with bound parameters.
        /// </summary>
        private void BulkLoad(byte[] data, Tokens reply)
        {
            var r = new BinaryReader(new MemoryStream(data));
            if (_bulkTable == null || r.ReadByte() != 0x81)
            {
                throw new InvalidOperationException("Bulk load data without insert bulk.");
            }
            var count = r.ReadUInt16();
            var types = new byte[count];
            var scales = new byte[count];
            var names = new string[count];
            for (var i = 0; i < count; i++)
            {
                r.ReadBytes(6);
                types[i] = r.ReadByte();
                switch (types[i])
                {
                    case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: r.ReadByte(); break;
                    case 0x6A: case 0x6C: r.ReadBytes(2); scales[i] = r.ReadByte(); break;
                    case 0xE7: case 0xA7: case 0xEF: case 0xAF: r.ReadBytes(7); break;
                    case 0xA5: case 0xAD: r.ReadUInt16(); break;
                }
                names[i] = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            }
            long rows = 0;
            using (var command = _db.CreateCommand())
            {
                command.CommandText = "INSERT INTO [" + _bulkTable + "] (" + string.Join(", ", names.Select(n => "[" + n + "]"))
                                      + ") VALUES (" + string.Join(", ", names.Select((n, i) => "@p" + i)) + ")";
                for (var i = 0; i < count; i++)
                {
                    command.Parameters.Add(new SqliteParameter("@p" + i, null));
                }
                while (r.ReadByte() == 0xD1)
                {
                    for (var i = 0; i < count; i++)
                    {
                        command.Parameters[i].Value = Column.Bindable(Column.ReadValue(r, types[i], scales[i])) ?? DBNull.Value;
                    }
                    command.ExecuteNonQuery();
                    rows++;
                }
            }
            reply.Done(0x10, 0, rows);
        }

        private bool ReadMessage(out byte type, out byte[] data)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            data = null;
            while (true)
            {
                if (_stream.ReadAtLeast(header, 8, false) < 8)
                {
                    return false;
                }
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                _stream.ReadExactly(body);
                message.Write(body, 0, body.Length);
                // Only the end-of-message bit of the status byte is read, and the reset-connection
                // bit, on which SQL Server resets the session, is ignored, so fields such as the
                // transaction descriptor and the pending bulk table stay as they were.
                if ((header[1] & 0x01) != 0)
                {
                    data = message.ToArray();
                    return true;
                }
            }
        }

        private void Send(byte[] message)
        {
            var offset = 0;
            do
            {
                var length = Math.Min(4088, message.Length - offset);
                var last = offset + length >= message.Length;
                // The session id in the header is always zero, where SQL Server sends the id of
                // the session.
                var header = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, ++_packetId, 0 };
                _stream.Write(header, 0, 8);
                _stream.Write(message, offset, length);
                offset += length;
            }
            while (offset < message.Length);
        }
    }
}
