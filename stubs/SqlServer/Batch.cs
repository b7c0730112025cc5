/*
 * Part of the SQL Server stand-in: runs a T-SQL batch statement by statement. DECLARE, SET, EXEC
 * and CREATE PROCEDURE are handled here; SELECT, INSERT, UPDATE, DELETE, CREATE TABLE and DROP
 * TABLE go on to SQLite after N'...' strings, 0x... binaries, (MAX) lengths, @@TRANCOUNT and the
 * dbo schema are translated, with the batch's variables bound as parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    public sealed class Variable
    {
        public Column Type;
        public object Value;
    }

    public sealed class Variables : Dictionary<string, Variable>
    {
        public Variables() : base(StringComparer.OrdinalIgnoreCase) { }

        public Variable Find(string name)
        {
            Variable variable;
            if (!TryGetValue(name, out variable))
            {
                throw new InvalidOperationException("Must declare the scalar variable \"" + name + "\".");
            }
            return variable;
        }
    }

    public sealed partial class Session
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex Hidden = new Regex(@"'(?:[^']|'')*'|\[[^\]]*\]", Options);
        private static readonly Regex Comment = new Regex(@"('(?:[^']|'')*')|--[^\n]*|/\*.*?\*/", Options);
        private static readonly Regex NextStatement = new Regex(@"\G\s*(DECLARE|SET|EXEC|EXECUTE|SELECT|INSERT|UPDATE|DELETE|CREATE|DROP)\b(\s*@)?", Options);
        private static readonly Regex Continued = new Regex(@"(^CREATE\s+PROC)|\b(UNION|ALL|EXCEPT|INTERSECT)$", Options);
        private static readonly Regex Declare = new Regex(@"^DECLARE\s+(@\w+)\s+(?:AS\s+)?(.+)$", Options);
        private static readonly Regex Set = new Regex(@"^SET\s+(@\w+)\s*=\s*(.+)$", Options);
        private static readonly Regex Exec = new Regex(@"^EXEC(?:UTE)?\s+([^\s,;]+)(.*)$", Options);
        private static readonly Regex CreateProcedure = new Regex(@"^CREATE\s+PROC(?:EDURE)?\s+([^\s(]+)\s*(\((.*)\)|.*?)\s+AS\s+(.*)$", Options);
        private static readonly Regex Parameter = new Regex(@"^\s*(@\w+)\s+(?:AS\s+)?(.+?)(?:\s*=\s*(.+?))?(\s+OUT(?:PUT)?)?\s*$", Options);
        private static readonly Regex Argument = new Regex(@"^\s*(?:(@\w+)\s*=\s*)?(.+?)(\s+OUT(?:PUT)?)?\s*$", Options);
        private static readonly Regex SelectVariable = new Regex(@"^\s*(@\w+)(?:\s+(?:AS\s+)?\S+)?\s*$", Options);
        private static readonly Regex Translated = new Regex(
            @"(?<str>(?:(?<!\w)N)?'(?:[^']|'')*')|\[[^\]]*\]|(?<hex>\b0x[0-9A-F]*)|(?<max>\(\s*MAX\s*\))|(?<tc>@@TRANCOUNT\b)|(?<dbo>(?:\[dbo\]|\bdbo)\.)|(?<var>@\w+)", Options);

        private void Run(string text, Variables variables, Tokens reply)
        {
            foreach (var statement in SplitStatements(Comment.Replace(text, m => m.Groups[1].Success ? m.Value : " ")))
            {
                Statement(statement.Trim(), variables, reply);
            }
        }

        private void Statement(string s, Variables variables, Tokens reply)
        {
            Match m;
            if (s.Length == 0)
            {
                return;
            }
            if ((m = Declare.Match(s)).Success)
            {
                variables[m.Groups[1].Value] = new Variable { Type = Column.Parse(m.Groups[1].Value.TrimStart('@'), m.Groups[2].Value) };
            }
            else if ((m = Set.Match(s)).Success)
            {
                var variable = variables.Find(m.Groups[1].Value);
                variable.Value = variable.Type.ToSqlite(Scalar(m.Groups[2].Value, variables));
            }
            else if ((m = Exec.Match(s)).Success)
            {
                Execute(Unquote(m.Groups[1].Value), m.Groups[2].Value, variables, reply);
            }
            else if ((m = CreateProcedure.Match(s)).Success)
            {
                // Statements ahead of CREATE PROCEDURE in the same batch run here, whereas SQL
                // Server refuses a batch in which CREATE PROCEDURE is not the first statement.
                using (var command = _db.CreateCommand())
                {
                    command.CommandText = "INSERT INTO __procedures (name, parameters, body) VALUES (@name, @parameters, @body)";
                    command.Parameters.AddWithValue("@name", Unquote(m.Groups[1].Value));
                    command.Parameters.AddWithValue("@parameters", m.Groups[3].Success ? m.Groups[3].Value : m.Groups[2].Value);
                    command.Parameters.AddWithValue("@body", m.Groups[4].Value);
                    command.ExecuteNonQuery();
                }
            }
            else if (Regex.IsMatch(s, @"^SELECT\b", Options))
            {
                Select(s, variables, reply);
            }
            else if (Regex.IsMatch(s, @"^(INSERT|UPDATE|DELETE)\b", Options))
            {
                using (var command = Command(s, variables))
                {
                    reply.Done(0x11, 0xC3, command.ExecuteNonQuery());
                }
            }
            else if (Regex.IsMatch(s, @"^(CREATE|DROP)\s+TABLE\b", Options))
            {
                using (var command = Command(s, variables))
                {
                    command.ExecuteNonQuery();
                }
            }
            else
            {
                // Any other statement is refused here, SET NOCOUNT ON and BEGIN TRANSACTION
                // included, although SQL Server runs both.
                throw new NotSupportedException("The SQL Server stand-in does not support this statement: " + s);
            }
        }

        /// <summary>
        /// A SELECT answers a result set; a column's type comes from its declared type, from the
        /// variable it selects, or from the storage class of its values.
        /// </summary>
        private void Select(string s, Variables variables, Tokens reply)
        {
            using (var command = Command(s, variables))
            {
                var rows = new List<object[]>();
                string[] names;
                using (var reader = command.ExecuteReader())
                {
                    names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
                var declared = DeclaredTypes(command.CommandText);
                var items = Regex.IsMatch(Hide(s), @"\bFROM\b", Options) ? new List<string>() : SplitTopLevel(s.Substring(6));
                var columns = new Column[names.Length];
                for (var i = 0; i < names.Length; i++)
                {
                    var item = items.Count == names.Length ? SelectVariable.Match(items[i]) : Match.Empty;
                    Variable variable;
                    if (declared[i] != null)
                    {
                        columns[i] = Column.Parse(names[i], declared[i]);
                    }
                    else if (item.Success && variables.TryGetValue(item.Groups[1].Value, out variable))
                    {
                        columns[i] = variable.Type.Named(names[i]);
                    }
                    else
                    {
                        // A computed column takes its type from the values it returned, whereas
                        // SQL Server types the expression itself.
                        columns[i] = Column.Infer(names[i], rows, i);
                    }
                }
                reply.Result(columns, rows);
            }
        }

        /// <summary>
        /// Runs a stored procedure: its parameters become variables of the body, set from the
        /// arguments (positional or @name = value), and OUTPUT arguments are copied back.
        /// </summary>
        private void Execute(string name, string argumentText, Variables variables, Tokens reply)
        {
            string parameterText, body;
            using (var command = _db.CreateCommand())
            {
                command.CommandText = "SELECT parameters, body FROM __procedures WHERE name = @name";
                command.Parameters.AddWithValue("@name", name);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
                    }
                    parameterText = reader.GetString(0);
                    body = reader.GetString(1);
                }
            }
            var parameters = SplitTopLevel(parameterText).Where(p => p.Trim().Length > 0).Select(p => Parameter.Match(p)).ToList();
            var local = new Variables();
            foreach (var p in parameters)
            {
                var type = Column.Parse(p.Groups[1].Value.TrimStart('@'), p.Groups[2].Value);
                // A parameter without a default starts as NULL when no argument names it, whereas
                // SQL Server refuses a call that leaves such a parameter out.
                local[p.Groups[1].Value] = new Variable { Type = type, Value = p.Groups[3].Success ? type.ToSqlite(Scalar(p.Groups[3].Value, variables)) : null };
            }
            var outputs = new List<KeyValuePair<string, string>>();
            var arguments = argumentText.Trim().Length == 0 ? new List<string>() : SplitTopLevel(argumentText);
            for (var i = 0; i < arguments.Count; i++)
            {
                var a = Argument.Match(arguments[i]);
                var target = a.Groups[1].Success ? a.Groups[1].Value : i < parameters.Count ? parameters[i].Groups[1].Value : "#" + (i + 1);
                Variable parameter;
                if (!local.TryGetValue(target, out parameter))
                {
                    throw new InvalidOperationException("Procedure " + name + " has no parameter " + target + ".");
                }
                parameter.Value = parameter.Type.ToSqlite(Scalar(a.Groups[2].Value, variables));
                if (a.Groups[3].Success)
                {
                    outputs.Add(new KeyValuePair<string, string>(target, a.Groups[2].Value.Trim()));
                }
            }
            Run(body, local, reply);
            foreach (var output in outputs)
            {
                var variable = variables.Find(output.Value);
                variable.Value = variable.Type.ToSqlite(local[output.Key].Value);
            }
        }

        private object Scalar(string expression, Variables variables)
        {
            using (var command = Command("SELECT " + expression, variables))
            {
                return command.ExecuteScalar();
            }
        }

        private void Execute(string sql)
        {
            using (var command = _db.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A SQLite command for a T-SQL statement, with the variables it names bound.
        /// </summary>
        private SqliteCommand Command(string s, Variables variables)
        {
            var command = _db.CreateCommand();
            command.CommandText = Translated.Replace(s, m =>
            {
                if (m.Groups["str"].Success) return m.Value.TrimStart('N', 'n');
                if (m.Groups["hex"].Success) return "X'" + m.Value.Substring(2) + "'";
                if (m.Groups["max"].Success) return "(-1)";
                // @@TRANCOUNT only ever reads 0 or 1 here, while SQL Server counts each nested
                // BEGIN TRANSACTION.
                if (m.Groups["tc"].Success) return _transactionId == 0 ? "0" : "1";
                if (m.Groups["dbo"].Success) return "";
                if (m.Groups["var"].Success && !command.Parameters.Contains(m.Value))
                {
                    command.Parameters.AddWithValue(m.Value, variables.Find(m.Value).Value ?? DBNull.Value);
                }
                return m.Value;
            });
            return command;
        }

        /// <summary>
        /// The declared type of each result column, or null for an expression.
        /// </summary>
        private string[] DeclaredTypes(string sql)
        {
            sqlite3_stmt statement;
            raw.sqlite3_prepare_v2(_db.Handle, sql, out statement);
            using (statement)
            {
                return Enumerable.Range(0, raw.sqlite3_column_count(statement))
                    .Select(i => raw.sqlite3_column_decltype(statement, i).utf8_to_string()).ToArray();
            }
        }

        private List<Column> TableColumns(string table)
        {
            var columns = new List<Column>();
            using (var command = _db.CreateCommand())
            {
                command.CommandText = "SELECT name, type, \"notnull\" FROM pragma_table_info(@table)";
                command.Parameters.AddWithValue("@table", table);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var column = Column.Parse(reader.GetString(0), reader.GetString(1));
                        column.Nullable = reader.GetInt64(2) == 0;
                        columns.Add(column);
                    }
                }
            }
            if (columns.Count == 0)
            {
                throw new InvalidOperationException("Invalid object name '" + table + "'.");
            }
            return columns;
        }

        /// <summary>
        /// Statements end at a semicolon, or at a line break before a statement keyword, outside
        /// strings, brackets and parentheses; a CREATE PROCEDURE takes the rest of the batch.
        /// </summary>
        private static List<string> SplitStatements(string text)
        {
            return Split(text, (hidden, start, i) =>
            {
                if ((hidden[i] != ';' && hidden[i] != '\n') || Continued.IsMatch(hidden.Substring(start, i - start).Trim()))
                {
                    return false;
                }
                var next = NextStatement.Match(hidden, i + 1);
                var updateSet = hidden.Substring(start, i - start).TrimStart().StartsWith("UPDATE", StringComparison.OrdinalIgnoreCase)
                                && next.Groups[1].Value.Equals("SET", StringComparison.OrdinalIgnoreCase) && !next.Groups[2].Success;
                return hidden[i] == ';' || (next.Success && !updateSet);
            });
        }

        /// <summary>
        /// Splits at commas outside strings, brackets and parentheses.
        /// </summary>
        private static List<string> SplitTopLevel(string text)
        {
            return Split(text, (hidden, start, i) => hidden[i] == ',');
        }

        private static List<string> Split(string text, Func<string, int, int, bool> endsAt)
        {
            var hidden = Hide(text);
            var result = new List<string>();
            int start = 0, depth = 0;
            for (var i = 0; i < hidden.Length; i++)
            {
                depth += hidden[i] == '(' ? 1 : hidden[i] == ')' ? -1 : 0;
                if (depth == 0 && endsAt(hidden, start, i))
                {
                    result.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            result.Add(text.Substring(start));
            return result;
        }

        private static string Hide(string text)
        {
            return Hidden.Replace(text, m => new string('_', m.Length));
        }

        private static string Unquote(string name)
        {
            return name.Trim().Split('.').Last().Trim('[', ']');
        }
    }
}
