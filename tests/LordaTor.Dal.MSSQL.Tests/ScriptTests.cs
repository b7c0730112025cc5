/*
 * J1 to J3: parameter rendering, stored-procedure scripts and reading output values back, with the
 * converter, type mapping and table-generation rules they rest on. No database is needed.
 */
using System;
using System.Data;
using System.Globalization;
using LordaTor.Dal.Convertion;
using LordaTor.Dal.MSSQL;
using Xunit;

namespace LordaTor.Dal.MSSQL.Tests
{
    /// <summary>
    /// None of these tests opens a connection; every assertion compares rendered text or a type
    /// mapping.
    /// </summary>
    public class ScriptTests
    {
        /// <summary>
        /// Procedure scripts join their parts with Environment.NewLine, so the expected strings use
        /// NL, while the DECLARE and SET of a single parameter are joined by a fixed "\r\n".
        /// </summary>
        private static readonly string NL = Environment.NewLine;

        [Fact]
        public void QueryParameterRendersValueAssignDeclareAndSelect()
        {
            var p = new SqlQueryParameter<int>(5, name: "@n");
            // The value is rendered as an SQL literal through the converter.
            Assert.Equal("5", p.ToValueString());
            Assert.Equal("@n = 5", p.ToAssignString());
            Assert.Equal("DECLARE @n AS INT", p.ToDeclareString());
            // ToSelectString aliases the variable by its name without the @, which is the form
            // used to read output values back in a SELECT.
            Assert.Equal("@n AS n", p.ToSelectString());
            // The generic form takes the type from T even when the value is null.
            Assert.Equal("DECLARE @s AS NVARCHAR(50)", new SqlQueryParameter<string>(null, name: "@s", fieldSize: 50).ToDeclareString());
            // A string with no size given is declared as NVARCHAR(MAX).
            Assert.Equal("DECLARE @s AS NVARCHAR(MAX)", new SqlQueryParameter("x", name: "@s").ToDeclareString());
            // Fixed-length types take no MAX, so without a size they keep the server's default.
            Assert.Equal("DECLARE @c AS NCHAR", new SqlQueryParameter('x', name: "@c").ToDeclareString());
            // An explicit SqlDbType overrides the type that int would map to.
            Assert.Equal("DECLARE @b AS BIGINT", new SqlQueryParameter(7, SqlDbType.BigInt, name: "@b").ToDeclareString());
            // A given type converts the value through its CLR type, and a nameless one is positional.
            Assert.Equal("42", new SqlQueryParameter("42", SqlDbType.Int).ToAssignString());
        }

        [Fact]
        public void QueryParameterRefusesNullWhenNotNullableAndNamelessDeclareOrSelect()
        {
            // A null value with isNullable false is refused with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new SqlQueryParameter(null, SqlDbType.Int, isNullable: false).ToValueString());
            Assert.Throws<InvalidOperationException>(() => new SqlQueryParameter<string>(null, isNullable: false, name: "@s").ToAssignString());
            // DBNull.Value renders as the literal NULL.
            Assert.Equal("NULL", new SqlQueryParameter(DBNull.Value).ToValueString());
            // Without a name there is no variable to declare or select, so both of these throw,
            // while ToAssignString of a nameless parameter gives only the value.
            Assert.Throws<InvalidOperationException>(() => new SqlQueryParameter<int>(1).ToDeclareString());
            Assert.Throws<InvalidOperationException>(() => new SqlQueryParameter(1).ToSelectString());
        }

        [Fact]
        public void ConverterWritesInvariantLiterals()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so running under it shows that the converter
            // does not follow the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Strings become N-prefixed Unicode literals, with each quote doubled.
                Assert.Equal("N'O''Brien'", ToSqlStringConverter.Convert("O'Brien"));
                Assert.Equal("N'x'", ToSqlStringConverter.Convert('x'));
                // bool becomes 1 or 0.
                Assert.Equal("1", ToSqlStringConverter.Convert(true));
                Assert.Equal("12.5", ToSqlStringConverter.Convert(12.5m));
                Assert.Equal("-0.25", ToSqlStringConverter.Convert(-0.25d));
                // A quoted ISO 8601 form with milliseconds, read the same way whatever the
                // session's language or date format.
                Assert.Equal("'2024-01-02T13:04:05.006'", ToSqlStringConverter.Convert(new DateTime(2024, 1, 2, 13, 4, 5, 6)));
                Assert.Equal("'6f9619ff-8b86-d011-b42d-00c04fc964ff'", ToSqlStringConverter.Convert(Guid.Parse("6F9619FF-8B86-D011-B42D-00C04FC964FF")));
                // Byte arrays become hex literals: 10 is 0A and 255 is FF.
                Assert.Equal("0x0AFF", ToSqlStringConverter.Convert(new byte[] { 10, 255 }));
                // With a target type the string is parsed first: "False" read as bool? renders as
                // 0.
                Assert.Equal("0", ToSqlStringConverter.Convert(typeof(bool?), "False"));
                Assert.Equal("3.5", ToSqlStringConverter.Convert(typeof(decimal), "3.5"));
                // A type the converter has no rule for throws NotSupportedException.
                Assert.Throws<NotSupportedException>(() => ToSqlStringConverter.Convert(new object()));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void MapperPairsClrAndSqlTypes()
        {
            // The generic form maps from T, so a null int? still gives Int.
            Assert.Equal(SqlDbType.Int, SqlMapper.Convert<int?>(null));
            // Convert<object> looks at the runtime value: 5L is a long, so BigInt.
            Assert.Equal(SqlDbType.BigInt, SqlMapper.Convert<object>(5L));
            Assert.Equal(SqlDbType.DateTime, SqlMapper.Convert((object)DateTime.Now));
            Assert.Equal(SqlDbType.VarBinary, SqlMapper.Convert(new byte[0]));
            // The flag picks the nullable form for value types, while string is nullable already
            // and stays string.
            Assert.Equal(typeof(int?), SqlMapper.ToClrType(SqlDbType.Int, true));
            Assert.Equal(typeof(int), SqlMapper.ToClrType(SqlDbType.Int, false));
            Assert.Equal(typeof(string), SqlMapper.ToClrType(SqlDbType.NVarChar, true));
            // A null passed as object has no runtime type to map, so Convert throws.
            Assert.Throws<NotSupportedException>(() => SqlMapper.Convert((object)null));
        }

        [Fact]
        public void ProcedureScriptDeclaresExecutesAndSelectsOutputs()
        {
            // The 1 becomes the first, positional argument of the EXEC.
            var procedure = new SqlProcedure("dbo.MyProc", 1);
            // A null SqlDbType lets the type come from the value, here a string.
            procedure.AddWithValue("a", null, name: "@a");
            procedure.AddWithValue<int?>(null, null, name: "@Total", inputType: ParameterDirection.Output);
            procedure.AddWithValue(2.5m, SqlDbType.Decimal, name: "@Io", inputType: ParameterDirection.InputOutput);
            // True here because of @Total and @Io.
            Assert.True(procedure.HasOutputParameters);
            // Trace: each Output or InputOutput parameter gets a DECLARE and a SET with its
            // starting value; the EXEC passes 1, then @a as a literal, then the outputs marked
            // OUTPUT; a final SELECT returns the outputs aliased without @. The input @a is never
            // declared.
            Assert.Equal("DECLARE @Total AS INT\r\nSET @Total = NULL" + NL + "DECLARE @Io AS DECIMAL\r\nSET @Io = 2.5" + NL + NL
                         + "EXEC dbo.MyProc 1, @a = N'a', @Total = @Total OUTPUT, @Io = @Io OUTPUT" + NL + NL
                         + "SELECT @Total AS Total, @Io AS Io", procedure.GetScript());
            // ToString returns the same text as GetScript.
            Assert.Equal(procedure.GetScript(), procedure.ToString());

            // AddWithValues builds nameless parameters from plain values, and SetParameters
            // replaces the whole list, so the outputs and the leading 1 are gone from the script.
            procedure.SetParameters(procedure.AddWithValues("x", 3));
            Assert.Equal(2, procedure.GetParameters().Count);
            Assert.False(procedure.HasOutputParameters);
            // Nameless parameters are written as positional literals.
            Assert.Equal("EXEC dbo.MyProc N'x', 3", procedure.GetScript());
            procedure.ClearParameters();
            // With no parameters left, only the bare EXEC remains.
            Assert.Equal("EXEC dbo.MyProc", procedure.GetScript());
        }

        [Fact]
        public void ProcedureRefusesEmptyNameAndReturnValue()
        {
            // GetScript of a procedure with no name throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new SqlProcedure().GetScript());
            // ToString of a procedure with an empty name returns a message instead of throwing.
            Assert.Contains("Для процедуры не задано название", new SqlProcedure("").ToString());
            // ReturnValue direction is refused as soon as the parameter is built.
            Assert.Throws<NotSupportedException>(() => new SqlProcedureParameter(inputType: ParameterDirection.ReturnValue));
            // Add rejects a null parameter with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new SqlProcedure("p").Add(null));
        }

        [Fact]
        public void SetOutputDataReadsOutputColumnsByNameWithDbNullAsNull()
        {
            var procedure = new SqlProcedure("p");
            // The returned parameter objects are kept so their values can be checked after
            // SetOutputData.
            var input = procedure.AddWithValue(7, null, name: "@In");
            var total = (SqlProcedureParameter<int?>)procedure.AddWithValue<int?>(null, null, name: "@Total", inputType: ParameterDirection.Output);
            var io = procedure.AddWithValue("old", null, name: "@Io", inputType: ParameterDirection.InputOutput);
            var table = new DataTable();
            // The columns are in the opposite order to the parameters, so they must be matched by
            // name, without the @, and not by position.
            table.Columns.Add("Io", typeof(string));
            table.Columns.Add("Total", typeof(int));
            table.Rows.Add(DBNull.Value, 5);
            using (var reader = table.CreateDataReader())
            {
                // SetOutputData reads the current row, so the reader is moved onto it first.
                reader.Read();
                procedure.SetOutputData(reader);
            }
            Assert.Equal(5, total.Value);
            // DBNull is stored as null, replacing "old".
            Assert.Null(io.Value);
            // Input parameters are left alone: @In has no column and keeps 7.
            Assert.Equal(7, input.Value);
        }

        [Fact]
        public void TableGeneratorWritesColumnsTypesAndNullability()
        {
            var table = new DataTable("T");
            table.Columns.Add("Id", typeof(int)).AllowDBNull = false;
            table.Columns.Add("Name", typeof(string)).MaxLength = 50;
            table.Columns.Add("Note", typeof(string));
            table.Columns.Add("Price", typeof(decimal));
            table.Columns.Add("Data", typeof(byte[]));
            // Names are bracketed; NOT NULL appears only where AllowDBNull is false; MaxLength 50
            // gives NVARCHAR(50) and the unset length gives MAX; DECIMAL has no size; byte[]
            // becomes VARBINARY(MAX).
            const string expected = "CREATE TABLE T ([Id] INT NOT NULL, [Name] NVARCHAR(50) NULL, [Note] NVARCHAR(MAX) NULL, [Price] DECIMAL NULL, [Data] VARBINARY(MAX) NULL)";
            Assert.Equal(expected, TableGenerator.CreateDataTable("T", table).CommandText);
            using (var reader = table.CreateDataReader())
            {
                // The reader overload must produce exactly the same text.
                Assert.Equal(expected, TableGenerator.CreateDataTable("T", reader).CommandText);
            }
        }
    }
}
