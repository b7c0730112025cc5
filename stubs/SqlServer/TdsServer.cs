/*
 * Stand-in for SQL Server, for the tests and the example only: SQL Server is a whole engine and is
 * not rebuilt here. It listens on 127.0.0.1 and speaks enough TDS 7.4 for System.Data.SqlClient
 * 4.9.1 without TLS: pre-login, login (any login is accepted), SQL batches, transaction-manager
 * requests and SqlBulkCopy. The data lives in one temporary SQLite database for the process, with
 * one SQLite connection per client connection. Batches are split into statements (semicolons, or
 * line breaks before a statement keyword); SELECT, INSERT, UPDATE, DELETE, CREATE TABLE and DROP
 * TABLE go on to SQLite with T-SQL literals and names translated, while DECLARE, SET, EXEC and
 * CREATE PROCEDURE are run here, with variables bound as SQLite parameters. Anything else, and
 * RPC requests, answer an error saying the stand-in does not support them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        private readonly TcpListener _listener;

        /// <summary>
        /// Listens on 127.0.0.1 at the port given, or at a free one for port 0.
        /// </summary>
        public TdsServer(int port)
        {
            DatabaseFile = Path.Combine(Path.GetTempPath(), "sqlserver-stand-in-" + Guid.NewGuid().ToString("N") + ".db");
            Session.CreateDatabase(DatabaseFile);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public string DatabaseFile { get; }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public string ConnectionString
        {
            get { return "Server=127.0.0.1," + Port + ";User ID=sa;Password=stand-in;Encrypt=False"; }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    client.NoDelay = true;
                    new Thread(() => new Session(client, DatabaseFile).Run()) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 1433;
            using (var server = new TdsServer(port))
            {
                Console.WriteLine(server.ConnectionString);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
