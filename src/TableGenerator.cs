/*
 * Builds the CREATE TABLE command for the structure of a DataTable or of a data reader's result:
 * one bracketed column per field, its SQL type from SqlMapper (text and binary with their length,
 * or MAX), and NULL or NOT NULL as the field allows. The command is not bound to a connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace LordaTor.Dal.MSSQL
{
    public static class TableGenerator
    {
        public static SqlCommand CreateDataTable(string tableName, DataTable dataTable)
        {
            var columns = new List<string>();
            foreach (DataColumn column in dataTable.Columns)
            {
                columns.Add(ToColumnString(column.ColumnName, column.DataType, column.MaxLength, column.AllowDBNull));
            }
            return ToCreateCommand(tableName, columns);
        }

        public static SqlCommand CreateDataTable(string tableName, IDataReader dataReader)
        {
            var columns = new List<string>();
            foreach (DataRow row in dataReader.GetSchemaTable().Rows)
            {
                columns.Add(ToColumnString((string)row["ColumnName"], (Type)row["DataType"]
                    , Convert.ToInt32(row["ColumnSize"]), !(row["AllowDBNull"] is false)));
            }
            return ToCreateCommand(tableName, columns);
        }

        private static SqlCommand ToCreateCommand(string tableName, IEnumerable<string> columns)
        {
            return new SqlCommand(@"CREATE TABLE " + tableName + @" (" + string.Join(@", ", columns) + @")");
        }

        private static string ToColumnString(string name, Type dataType, int size, bool allowNull)
        {
            var type = SqlMapper.ToSqlDbType(dataType);
            var result = @"[" + name.Replace(@"]", @"]]") + @"] " + type.ToString().ToUpper();
            if (type == SqlDbType.NVarChar || type == SqlDbType.VarBinary)
            {
                result += size > 0 && size <= 4000 ? string.Format(@"({0})", size) : @"(MAX)";
            }
            return result + (allowNull ? @" NULL" : @" NOT NULL");
        }
    }
}
