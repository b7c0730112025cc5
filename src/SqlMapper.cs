/*
 * Maps CLR types to SQL Server types and back: int Int, long BigInt, short SmallInt, byte TinyInt,
 * bool Bit, decimal Decimal, double Float, float Real, string NVarChar, char NChar, DateTime
 * DateTime, DateTimeOffset DateTimeOffset, TimeSpan Time, Guid UniqueIdentifier, byte[] VarBinary.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace LordaTor.Dal.MSSQL
{
    public static class SqlMapper
    {
        private static readonly Dictionary<Type, SqlDbType> SqlTypes = new Dictionary<Type, SqlDbType>
        {
            { typeof(int), SqlDbType.Int },
            { typeof(long), SqlDbType.BigInt },
            { typeof(short), SqlDbType.SmallInt },
            { typeof(byte), SqlDbType.TinyInt },
            { typeof(bool), SqlDbType.Bit },
            { typeof(decimal), SqlDbType.Decimal },
            { typeof(double), SqlDbType.Float },
            { typeof(float), SqlDbType.Real },
            { typeof(string), SqlDbType.NVarChar },
            { typeof(char), SqlDbType.NChar },
            { typeof(DateTime), SqlDbType.DateTime },
            { typeof(DateTimeOffset), SqlDbType.DateTimeOffset },
            { typeof(TimeSpan), SqlDbType.Time },
            { typeof(Guid), SqlDbType.UniqueIdentifier },
            { typeof(byte[]), SqlDbType.VarBinary },
        };

        /// <summary>
        /// The SQL type of T, Nullable unwrapped; for object the runtime value decides.
        /// </summary>
        public static SqlDbType Convert<T>(T value)
        {
            return typeof(T) == typeof(object) ? Convert((object)value) : ToSqlDbType(typeof(T));
        }

        /// <summary>
        /// The SQL type of the runtime value; null has none and is refused.
        /// </summary>
        public static SqlDbType Convert(object value)
        {
            if (value == null || value is DBNull)
            {
                throw new NotSupportedException(@"Тип SQL нельзя определить по значению NULL, задайте его явно.");
            }
            return ToSqlDbType(value.GetType());
        }

        public static SqlDbType ToSqlDbType(Type type)
        {
            SqlDbType result;
            if (!SqlTypes.TryGetValue(Nullable.GetUnderlyingType(type) ?? type, out result))
            {
                throw new NotSupportedException(string.Format(@"Тип {0} не поддерживается.", type));
            }
            return result;
        }

        /// <summary>
        /// The CLR type that holds values of the SQL type; value types become Nullable when
        /// isNullable is set.
        /// </summary>
        public static Type ToClrType(SqlDbType type, bool isNullable)
        {
            Type result;
            switch (type)
            {
                case SqlDbType.BigInt: result = typeof(long); break;
                case SqlDbType.Int: result = typeof(int); break;
                case SqlDbType.SmallInt: result = typeof(short); break;
                case SqlDbType.TinyInt: result = typeof(byte); break;
                case SqlDbType.Bit: result = typeof(bool); break;
                case SqlDbType.Decimal:
                case SqlDbType.Money:
                case SqlDbType.SmallMoney: result = typeof(decimal); break;
                case SqlDbType.Float: result = typeof(double); break;
                case SqlDbType.Real: result = typeof(float); break;
                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.VarChar:
                case SqlDbType.NVarChar:
                case SqlDbType.Text:
                case SqlDbType.NText:
                case SqlDbType.Xml: result = typeof(string); break;
                case SqlDbType.Date:
                case SqlDbType.DateTime:
                case SqlDbType.DateTime2:
                case SqlDbType.SmallDateTime: result = typeof(DateTime); break;
                case SqlDbType.DateTimeOffset: result = typeof(DateTimeOffset); break;
                case SqlDbType.Time: result = typeof(TimeSpan); break;
                case SqlDbType.UniqueIdentifier: result = typeof(Guid); break;
                case SqlDbType.Binary:
                case SqlDbType.VarBinary:
                case SqlDbType.Image:
                case SqlDbType.Timestamp: result = typeof(byte[]); break;
                default: result = typeof(object); break;
            }
            return isNullable && result.IsValueType ? typeof(Nullable<>).MakeGenericType(result) : result;
        }
    }
}
