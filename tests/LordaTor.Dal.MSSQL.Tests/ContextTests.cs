/*
 * J4 to J12: the execution context from MsSqlExecutionContextFactory against the SQL Server
 * stand-in, one test a job, then the error paths grouped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using LordaTor.Dal.Abstract;
using LordaTor.Dal.MSSQL.Ambient;
using Xunit;
using static LordaTor.Dal.MSSQL.Tests.StandIn;

namespace LordaTor.Dal.MSSQL.Tests
{
    /// <summary>
    /// Each test takes its own context from the shared Factory and, when it needs data, its own
    /// People table from NewPeople, so no two tests touch the same rows.
    /// </summary>
    public class ContextTests
    {
        [Fact]
        public void CallersLogProviderReceivesTheSqlExceptionThatIsRethrown()
        {
            // Before any provider is installed, the default LogProvider.Current reports error
            // logging as off, which tells it apart from the recording provider.
            Assert.False(LogProvider.Current.IsErrorEnabled);
            // Assigning null to Current is refused with ArgumentNullException, so a null provider
            // cannot be installed this way.
            Assert.Throws<ArgumentNullException>(() => LogProvider.Current = null);
            var log = new RecordingLogProvider();
            // Current is process-wide, so the recording provider sees errors from every context
            // until the finally block resets it.
            LogProvider.Current = log;
            try
            {
                using (var context = Factory.Create())
                {
                    // The table Missing does not exist, so the server raises an error, and
                    // ExecuteNonQuery is expected both to log it and to rethrow it to the caller.
                    var e = Assert.Throws<SqlException>(() => context.ExecuteNonQuery(new Script("SELECT * FROM Missing")));
                    // Assert.Same checks identity and not only type: exactly one exception was
                    // logged, and it is the very object the caller caught, so nothing wrapped it.
                    Assert.Same(e, log.Errors.Single());
                    // Class 16 is the severity SQL Server gives to errors the user can correct,
                    // such as an unknown object name.
                    Assert.Equal(16, e.Class);
                }
            }
            finally
            {
                // Resetting inside finally keeps the recording provider from reaching later tests
                // even when an assertion above throws.
                LogProvider.ResetToDefault();
            }
            // After ResetToDefault, Current is a different instance from the recording provider.
            Assert.NotSame(log, LogProvider.Current);
        }

        [Fact]
        public void ContextsAreIndependentAndDisposeRollsBackAndCloses()
        {
            string table;
            // first is not in a using block because the test disposes it by hand, twice, partway
            // through.
            var first = Factory.Create();
            using (var second = Factory.Create())
            {
                Assert.NotSame(first, second);
                // A new context starts with its connection closed, and opening or closing first
                // leaves second's connection alone.
                Assert.True(first.IsConnectionClosed());
                first.Open();
                Assert.False(first.IsConnectionClosed());
                Assert.True(second.IsConnectionClosed());
                first.Close();
                Assert.True(first.IsConnectionClosed());

                // NewPeople runs after Close, so ExecuteNonQuery is expected to work from a closed
                // connection.
                table = NewPeople(first);
                // The table and its three rows were written before this transaction began, so only
                // the insert of row 4 is inside it.
                first.BeginTransaction();
                first.ExecuteNonQuery(new Script("INSERT INTO " + table + " VALUES (4, N'd')"));
                // Disposing with the transaction still open undoes row 4, and the second Dispose
                // must return quietly rather than throw.
                first.Dispose();
                first.Dispose();
                // Counted through second's separate connection: 3 rows means Dispose did not
                // commit row 4.
                Assert.Equal(3, Scalar(second, "SELECT COUNT(*) FROM " + table));

                // Close already ended the transaction, so the rollback in Dispose fails; Dispose
                // still completes.
                var closed = Factory.Create();
                // The transaction is begun on a connection that is already open, unlike the one
                // for first.
                closed.Open();
                closed.BeginTransaction();
                closed.ExecuteNonQuery(new Script("INSERT INTO " + table + " VALUES (5, N'e')"));
                // Row 5 is never committed, so the count through second must not see it either.
                closed.Close();
                closed.Dispose();
                // Once disposed, the context refuses Open with ObjectDisposedException instead of
                // reconnecting.
                Assert.Throws<ObjectDisposedException>(() => closed.Open());
                // Still 3: neither row 4 nor row 5 reached the table.
                Assert.Equal(3, Scalar(second, "SELECT COUNT(*) FROM " + table));
            }
        }

        [Fact]
        public void CommittedWorkStaysAndRolledBackWorkIsGone()
        {
            using (var context = Factory.Create())
            {
                var table = NewPeople(context);
                // Rows 1 to 3 were written before this, so this transaction holds only row 4.
                context.BeginTransaction();
                context.ExecuteNonQuery(new Script("INSERT INTO " + table + " VALUES (4, N'd')"));
                // @@TRANCOUNT of 1 shows that ExecuteScalar runs on the same connection and inside
                // the context's open transaction.
                Assert.Equal(1, Scalar(context, "SELECT @@TRANCOUNT"));
                // Commit makes row 4 permanent, so the table now holds 4 rows.
                context.Commit();
                context.BeginTransaction();
                // The delete removes all 4 rows, but only inside the second transaction.
                context.ExecuteNonQuery(new Script("DELETE FROM " + table));
                context.Rollback();
                // A second Rollback with no transaction open returns without throwing, unlike
                // Commit in ErrorPathsThrow.
                context.Rollback();
                // 4 rows: the committed insert stayed, and the rolled-back delete left nothing
                // behind.
                Assert.Equal(4, Scalar(context, "SELECT COUNT(*) FROM " + table));
            }
        }

        [Fact]
        public void ReadMapsFirstRowAllRowsAndOneListPerResultSet()
        {
            using (var context = Factory.Create())
            {
                var table = NewPeople(context);
                // Typed as Func<IDataReader, object> so they fit in the array that the
                // multi-result ReadAll overload takes.
                Func<IDataReader, object> id = r => r.GetInt32(0);
                Func<IDataReader, object> name = r => r.GetString(1);
                // Read maps only the first row, which is (1, a) when ordered by Id, so the result
                // is "a".
                Assert.Equal("a", context.Read(new Script("SELECT Id, Name FROM " + table + " ORDER BY Id"), r => r.GetString(1)));
                // No row has an Id above 9, so Read returns null instead of throwing.
                Assert.Null(context.Read(new Script("SELECT Name FROM " + table + " WHERE Id > 9"), r => r.GetString(0)));
                // ReadAll maps every row in order, giving 1, 2, 3.
                Assert.Equal(new[] { 1, 2, 3 }, context.ReadAll(new Script("SELECT Id FROM " + table + " ORDER BY Id"), r => r.GetInt32(0)));
                // Two result sets and two mappers: the mapper at index i is applied to every row
                // of result set i, giving one list per set.
                var sets = context.ReadAll(new Script("SELECT Id FROM " + table + " WHERE Id = 1; SELECT Id, Name FROM " + table + " WHERE Id > 1"),
                    new[] { id, name });
                // The first set has only Id 1, mapped by id.
                Assert.Equal(new object[] { 1 }, sets[0]);
                // The second set has Ids 2 and 3, mapped by name to "b" and "c".
                Assert.Equal(new object[] { "b", "c" }, sets[1]);

                // A procedure with OUTPUT parameters takes the context's own path and fills them.
                var procedure = Procedure("From" + table, 2);
                // From with @min 2 selects (2, b) and (3, c), and Read maps the first row to 2.
                Assert.Equal(2, context.Read(procedure, r => r.GetInt32(0)));
                // @count is filled in after the rows are read: Ids 2 and 3 give 2.
                Assert.Equal(2, Count(procedure));
                procedure = Procedure("From" + table, 3);
                // @min 3 leaves only (3, c), so there is one name and a count of 1.
                Assert.Equal(new[] { "c" }, context.ReadAll(procedure, r => r.GetString(1)));
                Assert.Equal(1, Count(procedure));
                procedure = Procedure("From" + table, 1);
                // An array of one mapper gives one list, and Single checks there is exactly one,
                // holding all three Ids for @min 1.
                Assert.Equal(new object[] { 1, 2, 3 }, context.ReadAll(procedure, new[] { id }).Single());
                // All 3 Ids are at or above 1.
                Assert.Equal(3, Count(procedure));
            }
        }

        [Fact]
        public void NonQueryGivesAffectedRowsAndScalarTheFirstValue()
        {
            using (var context = Factory.Create())
            {
                var table = NewPeople(context);
                // Ids 2 and 3 match the WHERE, so ExecuteNonQuery returns 2 affected rows.
                Assert.Equal(2, context.ExecuteNonQuery(new Script("UPDATE " + table + " SET Name = N'x' WHERE Id > 1")));
                // The command from CreateCommand is disposed by the test itself, not by the
                // Execute call.
                using (var command = context.CreateCommand("DELETE FROM " + table + " WHERE Id = 3"))
                {
                    // Only Id 3 matches, so one row is deleted.
                    Assert.Equal(1, context.ExecuteNonQuery(command));
                }
                // Row 2 kept the name set by the update.
                Assert.Equal("x", Scalar(context, "SELECT Name FROM " + table + " WHERE Id = 2"));
                using (var command = context.CreateCommand("SELECT MAX(Id) FROM " + table))
                {
                    // With Id 3 deleted the largest Id is 2, and ExecuteScalar returns that first
                    // value as an object that compares equal to the int 2.
                    Assert.Equal(2, context.ExecuteScalar(command));
                }

                var procedure = Procedure("Count" + table, 1);
                // Count{table} changes no rows, so ExecuteNonQuery returns 0, yet @count is still
                // filled in.
                Assert.Equal(0, context.ExecuteNonQuery(procedure));
                // Ids 1 and 2 remain after the delete, and both are at or above 1, so @count is 2.
                Assert.Equal(2, Count(procedure));
                procedure = Procedure("From" + table, 2);
                // ExecuteScalar takes the first value of the procedure's own result set, Id 2, not
                // an output value.
                Assert.Equal(2, context.ExecuteScalar(procedure));
                // Only Id 2 remains at or above 2, so @count is 1.
                Assert.Equal(1, Count(procedure));
            }
        }

        [Fact]
        public void ExecuteReaderGivesAnOpenReader()
        {
            using (var context = Factory.Create())
            {
                var table = NewPeople(context);
                // The reader comes back open and positioned before the first row, and the test
                // disposes it.
                using (var reader = context.ExecuteReader(new Script("SELECT Name FROM " + table + " ORDER BY Id")))
                {
                    // The first Read moves to Id 1, whose name is a.
                    Assert.True(reader.Read());
                    Assert.Equal("a", reader.GetString(0));
                }
                using (var command = context.CreateCommand("SELECT COUNT(*) FROM " + table))
                using (var reader = context.ExecuteReader(command))
                {
                    Assert.True(reader.Read());
                    // COUNT(*) over the three rows.
                    Assert.Equal(3, reader.GetInt32(0));
                }
            }
        }

        [Fact]
        public void DataTablesAndSetsHoldTheResultsAndProcedureOutputsAreMovedOut()
        {
            using (var context = Factory.Create())
            {
                var table = NewPeople(context);
                // ExecuteDataTable loads the first result set, which holds all three rows.
                Assert.Equal(3, context.ExecuteDataTable(new Script("SELECT * FROM " + table)).Rows.Count);
                // ExecuteDataSet makes one DataTable per result set, so two statements give two
                // tables.
                var set = context.ExecuteDataSet(new Script("SELECT * FROM " + table + "; SELECT Name FROM " + table + " WHERE Id = 2"));
                Assert.Equal(2, set.Tables.Count);
                // The second table holds only Id 2, named b.
                Assert.Equal("b", set.Tables[1].Rows[0]["Name"]);
                using (var command = context.CreateCommand("SELECT Id FROM " + table))
                {
                    Assert.Equal(3, context.ExecuteDataSet(command).Tables[0].Rows.Count);
                }

                var procedure = Procedure("From" + table, 2);
                // The procedure's own rows fill the DataTable, and the row of output values
                // selected after them is not among its rows.
                var data = context.ExecuteDataTable(procedure);
                // @min 2 gives b and c, in the Id order set by the procedure's ORDER BY.
                Assert.Equal(new[] { "b", "c" }, data.Rows.Cast<DataRow>().Select(r => (string)r["Name"]));
                // The output value was moved into @count: 2.
                Assert.Equal(2, Count(procedure));
                procedure = Procedure("From" + table, 3);
                set = context.ExecuteDataSet(procedure);
                // Single shows that the row of output values did not stay behind as an extra
                // table; the one table holds (3, c).
                Assert.Equal(3, set.Tables.Cast<DataTable>().Single().Rows[0]["Id"]);
                // Only Id 3 is at or above 3.
                Assert.Equal(1, Count(procedure));
            }
        }

        [Fact]
        public void CreateDataTableKeepsColumnsTypesAndNullability()
        {
            var structure = new DataTable();
            // AllowDBNull false must become NOT NULL in the created table, which the insert
            // without Id further down checks.
            structure.Columns.Add("Id", typeof(int)).AllowDBNull = false;
            structure.Columns.Add("Name", typeof(string)).MaxLength = 20;
            structure.Columns.Add("Price", typeof(double));
            structure.Columns.Add("At", typeof(DateTime));
            using (var context = Factory.Create())
            {
                // Builds the table from the DataTable's columns.
                context.CreateDataTable("Created1", structure);
                using (var reader = structure.CreateDataReader())
                {
                    // Builds a second table from the same schema through a reader, and the loop
                    // below holds both to the same checks.
                    context.CreateDataTable("Created2", reader);
                }
                foreach (var table in new[] { "Created1", "Created2" })
                {
                    // The read-back must equal these values exactly, including the .500
                    // milliseconds.
                    context.ExecuteNonQuery(new Script("INSERT INTO " + table + " VALUES (1, N'n', 2.5, '2024-01-02T03:04:05.500')"));
                    var row = context.ExecuteDataTable(new Script("SELECT * FROM " + table)).Rows[0];
                    // ItemArray returns int, string, double and DateTime, so each column kept its
                    // CLR type through creation.
                    Assert.Equal(new object[] { 1, "n", 2.5, new DateTime(2024, 1, 2, 3, 4, 5, 500) }, row.ItemArray);
                    // Leaving Id out puts NULL into the NOT NULL column, so the server raises an
                    // error.
                    Assert.Throws<SqlException>(() => context.ExecuteNonQuery(new Script("INSERT INTO " + table + " (Name) VALUES (N'x')")));
                }
            }
        }

        [Fact]
        public void BulkLoadStoresRowsInTheCurrentTransaction()
        {
            var rows = new DataTable("Loaded");
            rows.Columns.Add("Id", typeof(int)).AllowDBNull = false;
            rows.Columns.Add("Name", typeof(string)).MaxLength = 50;
            rows.Columns.Add("Price", typeof(double));
            rows.Rows.Add(1, "a", 1.25);
            // Nulls in Name and Price check that missing values survive the bulk load.
            rows.Rows.Add(2, null, null);
            using (var context = Factory.Create())
            {
                // This test never creates Loaded, so DataTableToServer must create it from the
                // DataTable's schema before loading both rows.
                context.DataTableToServer(rows, "Loaded");
                var stored = context.ExecuteDataTable(new Script("SELECT * FROM Loaded ORDER BY Id")).Rows;
                Assert.Equal(new object[] { 1, "a", 1.25 }, stored[0].ItemArray);
                // A null in the source row comes back as DBNull.Value.
                Assert.Equal(new object[] { 2, DBNull.Value, DBNull.Value }, stored[1].ItemArray);
                context.BeginTransaction();
                using (var reader = rows.CreateDataReader())
                {
                    // ReaderToServer appends the same two rows again, this time inside the open
                    // transaction.
                    context.ReaderToServer("Loaded", reader);
                }
                // 2 rows from the first load plus 2 now, read on the same context, so the
                // uncommitted rows are visible.
                Assert.Equal(4, Scalar(context, "SELECT COUNT(*) FROM Loaded"));
                context.Rollback();
                // Rollback removes only the two rows loaded in the transaction; the first load
                // happened outside any transaction and stays.
                Assert.Equal(2, Scalar(context, "SELECT COUNT(*) FROM Loaded"));
            }
        }

        [Fact]
        public void ErrorPathsThrow()
        {
            using (var context = Factory.Create())
            {
                var table = NewPeople(context);
                // ExecuteReader does not accept a procedure that has OUTPUT parameters and throws
                // NotSupportedException.
                Assert.Throws<NotSupportedException>(() => context.ExecuteReader(Procedure("From" + table, 1)));
                // Count{table} gives no result set before its outputs, so the outputs are missing.
                Assert.Throws<InvalidOperationException>(() => context.Read(Procedure("Count" + table, 1), r => r.GetValue(0)));
                // One result set but three mappers: ReadAll throws instead of returning empty
                // lists for the sets that are missing.
                Assert.Throws<InvalidOperationException>(() => context.ReadAll(new Script("SELECT 1"), new Func<IDataReader, object>[] { r => 1, r => 2, r => 3 }));
                // Commit with no transaction begun throws, unlike Rollback.
                Assert.Throws<InvalidOperationException>(() => context.Commit());
                // A DataTable whose name is a single space is rejected with
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => context.DataTableToServer(new DataTable(" "), "Blank"));
                // Disposed inside the using block, so the using's own Dispose at the end is a
                // second call, which must not throw.
                context.Dispose();
                // Any use after Dispose, opening or executing, gives ObjectDisposedException.
                Assert.Throws<ObjectDisposedException>(() => context.Open());
                Assert.Throws<ObjectDisposedException>(() => context.ExecuteScalar(new Script("SELECT 1")));
            }
        }
    }
}
