/*
 * A query argument as SqlScriptHelper renders it: its value, SQL type, nullability, name and
 * size, and the four script fragments built from them. The generic form adds a typed Value over
 * the same stored object.
 */
using System.Data;

namespace LordaTor.Dal.MSSQL.Abstract
{
    public interface ISqlQueryParameter
    {
        object Value { get; set; }
        SqlDbType? Type { get; }
        bool IsNullable { get; }
        string Name { get; }
        int? FieldSize { get; }

        string ToDeclareString();
        string ToAssignString();
        string ToSelectString();
        string ToValueString();
    }

    public interface ISqlQueryParameter<T> : ISqlQueryParameter
    {
        new T Value { get; set; }
    }
}
