/*
 * Example: stores a DataTable, reads it back through a plain script, calls a procedure with an
 * OUTPUT parameter, and shows that rows written in a rolled-back transaction are gone. Takes the
 * connection string as its argument.
 */
using System;
using System.Data;
using LordaTor.Dal.Abstract;
using LordaTor.Dal.MSSQL;

namespace LordaTor.Dal.MSSQL.Example
{
    /// <summary>
    /// The caller's own script: plain SQL text.
    /// </summary>
    public class Script : IScript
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

    public static class Program
    {
        public static void Main(string[] args)
        {
            // The 30-second timeout reaches each command as 30, because
            // ExecutionContext.RealTimeout keeps whole seconds only.
            var factory = new MsSqlExecutionContextFactory(args[0], TimeSpan.FromSeconds(30));
            using (var context = factory.Create())
            {
                var people = new DataTable("People");
                // With Id set to NOT NULL and Name limited to 50, TableGenerator.CreateDataTable
                // renders these columns as [Id] INT NOT NULL, [Name] NVARCHAR(50) NULL, since Name
                // keeps the default that allows nulls.
                people.Columns.Add("Id", typeof(int)).AllowDBNull = false;
                people.Columns.Add("Name", typeof(string)).MaxLength = 50;
                people.Rows.Add(1, "Alice");
                people.Rows.Add(2, "Bob");
                context.DataTableToServer(people, "People");
                Console.WriteLine("Stored {0} rows in People", people.Rows.Count);

                // ReadAll maps every row of the first result set with the lambda, which reads
                // column 0 as text, so ORDER BY Id lists Alice, then Bob.
                foreach (var name in context.ReadAll(new Script("SELECT Name FROM People ORDER BY Id"), r => r.GetString(0)))
                {
                    Console.WriteLine("Read: {0}", name);
                }

                context.ExecuteNonQuery(new Script("CREATE PROCEDURE CountPeople @total INT OUTPUT AS SET @total = (SELECT COUNT(*) FROM People)"));
                var procedure = new SqlProcedure("CountPeople");
                // The value comes from the procedure's OUTPUT parameter, so total.Value is read
                // only after the procedure has run below.
                var total = procedure.AddWithValue<int?>(null, null, name: "@total", inputType: ParameterDirection.Output);
                context.ExecuteNonQuery(procedure);
                Console.WriteLine("{0} gives @total = {1}", procedure.ScriptTemplate, total.Value);

                context.BeginTransaction();
                context.ExecuteNonQuery(new Script("INSERT INTO People (Id, Name) VALUES (3, N'Carol')"));
                // If People held only the two stored rows, the insert makes this count 3, and the
                // rollback brings the count below back to 2.
                Console.WriteLine("In the transaction: {0} rows", context.ExecuteScalar(new Script("SELECT COUNT(*) FROM People")));
                context.Rollback();
                Console.WriteLine("After rollback: {0} rows", context.ExecuteScalar(new Script("SELECT COUNT(*) FROM People")));
            }
        }
    }
}
