/*
 * Test helpers for the database jobs: the SQL Server stand-in started once in this process on a
 * free port, a factory over it, a plain script, sample data, and a log provider that records.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using LordaTor.Dal.Abstract;
using LordaTor.Dal.MSSQL.Ambient;
using SqlServerStandIn;
using Xunit;

// One SQLite file backs the stand-in, so the database tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LordaTor.Dal.MSSQL.Tests
{
    /// <summary>
    /// Server and Factory are static, so one server instance and one factory serve every database
    /// test.
    /// </summary>
    internal static class StandIn
    {
        /// <summary>
        /// Must stay above Factory, because static fields initialize in textual order and Factory
        /// reads Server.ConnectionString.
        /// </summary>
        private static readonly TdsServer Server = new TdsServer(0);
        /// <summary>
        /// Counter behind the table names, shared by all tests.
        /// </summary>
        private static int _last;

        /// <summary>
        /// Each Create call gives a new, independent context, all using a 30-second timeout.
        /// </summary>
        public static readonly IExecutionContextFactory Factory =
            new MsSqlExecutionContextFactory(Server.ConnectionString, TimeSpan.FromSeconds(30));

        /// <summary>
        /// A new table People{n} with rows (1, a), (2, b), (3, c), and two procedures over it, each
        /// with @min INT and @count INT OUTPUT: From{table} selects Id and Name from @min on, and
        /// Count{table} only counts.
        /// </summary>
        public static string NewPeople(IExecutionContext context)
        {
            // Interlocked gives each call its own number, so the first call makes People1 and no
            // two tests share a table.
            var table = "People" + Interlocked.Increment(ref _last);
            // The table and its rows are created in one batch, separated by a newline.
            context.ExecuteNonQuery(new Script("CREATE TABLE " + table + " (Id INT NOT NULL, Name NVARCHAR(50) NULL)\n"
                                               + "INSERT INTO " + table + " VALUES (1, N'a'), (2, N'b'), (3, N'c')"));
            // {0} is filled with the table name by string.Format; this is the body both procedures
            // share for setting @count.
            const string count = "SET @count = (SELECT COUNT(*) FROM {0} WHERE Id >= @min)";
            // CREATE PROCEDURE must be the only statement in its batch, so each procedure gets its
            // own ExecuteNonQuery.
            context.ExecuteNonQuery(new Script(string.Format("CREATE PROCEDURE From{0} @min INT, @count INT OUTPUT AS\n" + count
                                                             + "\nSELECT Id, Name FROM {0} WHERE Id >= @min ORDER BY Id", table)));
            // Count{table} is the same body without the SELECT, so it returns no rows.
            context.ExecuteNonQuery(new Script(string.Format("CREATE PROCEDURE Count{0} @min INT, @count INT OUTPUT AS\n" + count, table)));
            return table;
        }

        public static SqlProcedure Procedure(string name, int min)
        {
            // The order of the additions matters: Count reads @count by its index, 1.
            var procedure = new SqlProcedure(name);
            procedure.AddWithValue(min, null, name: "@min");
            // @count starts as null and is filled from the procedure's output after execution.
            procedure.AddWithValue<int?>(null, null, name: "@count", inputType: ParameterDirection.Output);
            return procedure;
        }

        public static object Count(SqlProcedure procedure)
        {
            // Index 1 is @count as added by Procedure, holding whatever the context wrote back.
            return procedure.GetParameters()[1].Value;
        }

        public static object Scalar(IExecutionContext context, string sql)
        {
            return context.ExecuteScalar(new Script(sql));
        }
    }

    /// <summary>
    /// An IScript that returns its text unchanged, for plain SQL with no parameters.
    /// </summary>
    internal class Script : IScript
    {
        private readonly string _text;

        public Script(string text)
        {
            _text = text;
        }

        public string GetScript()
        {
            return _text;
        }
    }

    /// <summary>
    /// Keeps the exceptions given to Error and Warn; every other call is dropped.
    /// </summary>
    internal class RecordingLogProvider : LogProvider
    {
        /// <summary>
        /// Public so that tests can check which exceptions were logged.
        /// </summary>
        public readonly List<Exception> Errors = new List<Exception>();

        /// <summary>
        /// Every level reports enabled, so a caller that checks these flags still reaches Error and
        /// Warn.
        /// </summary>
        public override bool IsTraceEnabled { get { return true; } }
        public override bool IsDebugEnabled { get { return true; } }
        public override bool IsErrorEnabled { get { return true; } }
        public override bool IsFatalEnabled { get { return true; } }
        public override bool IsInfoEnabled { get { return true; } }
        public override bool IsWarnEnabled { get { return true; } }
        /// <summary>
        /// Each logger request returns this same instance, so errors from any named or typed logger
        /// land in one list.
        /// </summary>
        public override LogProvider GetLogger() { return this; }
        public override LogProvider GetLogger(Type type) { return this; }
        public override LogProvider GetLogger(string name) { return this; }
        /// <summary>
        /// Only the exception is kept; the message is dropped.
        /// </summary>
        public override void Error(object message, Exception exception) { Errors.Add(exception); }
        public override void Warn(object message, Exception exception) { Errors.Add(exception); }
        /// <summary>
        /// The remaining overloads do nothing, including Error and Warn without an exception.
        /// </summary>
        public override void Trace(object message) { }
        public override void Trace(object message, Exception exception) { }
        public override void TraceFormat(string format, params object[] args) { }
        public override void TraceFormat(IFormatProvider provider, string format, params object[] args) { }
        public override void TraceFormat(IFormatProvider provider, string format, Exception exception, params object[] args) { }
        public override void TraceFormat(string format, Exception exception, params object[] args) { }
        public override void Debug(object message) { }
        public override void Debug(object message, Exception exception) { }
        public override void DebugFormat(string format, params object[] args) { }
        public override void DebugFormat(IFormatProvider provider, string format, params object[] args) { }
        public override void DebugFormat(IFormatProvider provider, string format, Exception exception, params object[] args) { }
        public override void DebugFormat(string format, Exception exception, params object[] args) { }
        public override void Error(object message) { }
        public override void ErrorFormat(string format, params object[] args) { }
        public override void ErrorFormat(IFormatProvider provider, string format, params object[] args) { }
        public override void ErrorFormat(IFormatProvider provider, string format, Exception exception, params object[] args) { }
        public override void ErrorFormat(string format, Exception exception, params object[] args) { }
        public override void Fatal(object message) { }
        public override void Fatal(object message, Exception exception) { }
        public override void FatalFormat(string format, params object[] args) { }
        public override void FatalFormat(IFormatProvider provider, string format, params object[] args) { }
        public override void FatalFormat(IFormatProvider provider, string format, Exception exception, params object[] args) { }
        public override void FatalFormat(string format, Exception exception, params object[] args) { }
        public override void Info(object message) { }
        public override void Info(object message, Exception exception) { }
        public override void InfoFormat(string format, params object[] args) { }
        public override void InfoFormat(IFormatProvider provider, string format, params object[] args) { }
        public override void InfoFormat(IFormatProvider provider, string format, Exception exception, params object[] args) { }
        public override void InfoFormat(string format, Exception exception, params object[] args) { }
        public override void Warn(object message) { }
        public override void WarnFormat(string format, params object[] args) { }
        public override void WarnFormat(IFormatProvider provider, string format, params object[] args) { }
        public override void WarnFormat(IFormatProvider provider, string format, Exception exception, params object[] args) { }
        public override void WarnFormat(string format, Exception exception, params object[] args) { }
    }
}
