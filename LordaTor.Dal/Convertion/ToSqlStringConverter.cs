/*
 * Renders a CLR value as a T-SQL literal: NULL for null and DBNull, N'...' for text with quotes
 * doubled, 1/0 for booleans, invariant-culture numbers, quoted ISO 8601 dates and times that the
 * server reads whatever its language, quoted GUIDs and 0x... for byte arrays.
 */
using System;
using System.Globalization;
using System.Text;

namespace LordaTor.Dal.Convertion
{
    public static class ToSqlStringConverter
    {
        /// <summary>
        /// Converts the value to the given CLR type first (Nullable is unwrapped), then renders it.
        /// </summary>
        public static string Convert(Type type, object value)
        {
            if (value == null || value is DBNull)
            {
                return Convert(value);
            }
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (!target.IsInstanceOfType(value))
            {
                value = target == typeof(Guid)
                    ? Guid.Parse(value.ToString())
                    : System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            }
            return Convert(value);
        }

        public static string Convert(object value)
        {
            if (value == null || value is DBNull)
            {
                return @"NULL";
            }
            if (value is string || value is char)
            {
                return @"N'" + value.ToString().Replace(@"'", @"''") + @"'";
            }
            if (value is bool)
            {
                return (bool)value ? @"1" : @"0";
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString(@"\'yyyy-MM-ddTHH:mm:ss.fff\'", CultureInfo.InvariantCulture);
            }
            if (value is DateTimeOffset)
            {
                return ((DateTimeOffset)value).ToString(@"\'yyyy-MM-ddTHH:mm:ss.fffffffzzz\'", CultureInfo.InvariantCulture);
            }
            if (value is TimeSpan)
            {
                return ((TimeSpan)value).ToString(@"\'hh\:mm\:ss\.fffffff\'", CultureInfo.InvariantCulture);
            }
            if (value is Guid)
            {
                return @"'" + value + @"'";
            }
            var bytes = value as byte[];
            if (bytes != null)
            {
                var hex = new StringBuilder(@"0x", 2 + bytes.Length * 2);
                foreach (var b in bytes)
                {
                    hex.Append(b.ToString(@"X2", CultureInfo.InvariantCulture));
                }
                return hex.ToString();
            }
            if (value.GetType().IsPrimitive || value is decimal)
            {
                return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            }
            throw new NotSupportedException(string.Format(@"Тип {0} не поддерживается.", value.GetType()));
        }
    }
}
