/*
 * Renders parameters as SQL Server script text: value literals, name = value assignments, DECLARE
 * statements with optional SET initialisers, and name AS column select items. A declaration uses
 * the given SqlDbType or one derived by SqlMapper. The select column gets the same trimmed name
 * that output values are later read back by.
 */
using System;
using System.Data;
using LordaTor.Dal.Convertion;
using LordaTor.Dal.MSSQL.Abstract;

namespace LordaTor.Dal.MSSQL
{
    public static class SqlScriptHelper
    {
        private static readonly char[] InvalidChars = new[] {' ', '@'};

        public static string ToValueString(ISqlQueryParameter parameter)
        {
            // With a Type set, the value is converted through the CLR type that SqlMapper maps
            // that SQL type to; without one, the converter works from the value alone.
            string result = parameter.Type == null
                ? ToSqlStringConverter.Convert(parameter.Value)
                : ToSqlStringConverter.Convert(
                    SqlMapper.ToClrType(parameter.Type.Value, parameter.IsNullable), parameter.Value);
            // A non-nullable parameter whose rendered literal is the text null, in any letter
            // case, is refused with InvalidOperationException rather than sent.
            var isNullError = !parameter.IsNullable
                              && string.Compare(result, "null"
                                  , StringComparison.InvariantCultureIgnoreCase) == 0;
            if (isNullError)
            {
                throw new InvalidOperationException(@"Значение не может быть NULL, однако это не так.");
            }

            return result;
        }

        public static string ToSelectString(ISqlQueryParameter parameter)
        {
            if (string.IsNullOrEmpty(parameter.Name))
            {
                throw new InvalidOperationException(@"Не задано имя параметра, в этом случае он не может" +
                                                    @" использоваться для выборки результата присвоения переменной.");
            }
            // A name like "@Total" yields "@Total AS Total", the column that SetOutputData later
            // reads by the same trimmed name.
            return parameter.Name + @" AS " + parameter.Name.TrimStart(InvalidChars);
        }

        public static string ToAssignString(ISqlQueryParameter parameter)
        {
            // Without a name only the literal is emitted, so the argument is bound by position in
            // the EXEC list.
            if (string.IsNullOrEmpty(parameter.Name))
            {
                return ToValueString(parameter);
            }
            return parameter.Name + @" = " + ToValueString(parameter);
        }

        public static string ToAssignString(ISqlProcedureParameter parameter)
        {
            if (string.IsNullOrEmpty(parameter.Name))
            {
                return ToValueString(parameter);
            }
            // Output and input-output variables are passed by reference as "@x = @x OUTPUT"; their
            // value is set in the DECLARE block, so that block must come before the EXEC.
            if (parameter.InputType == ParameterDirection.InputOutput ||
                parameter.InputType == ParameterDirection.Output
                )
            {
                return parameter.Name + @" = " + parameter.Name + @" OUTPUT";
            }
            return parameter.Name + @" = " + ToValueString(parameter);
        }

        /// <summary>
        /// Generic overload: when Type is null, the SQL type is derived from T rather than from the
        /// runtime value.
        /// </summary>
        public static string ToDeclareString<T>(ISqlQueryParameter<T> parameter)
        {
            var type = parameter.Type ?? SqlMapper.Convert<T>(parameter.Value);
            return ToDeclareStringInner(parameter, type);
        }

        public static string ToDeclareString(ISqlQueryParameter parameter)
        {
            var type = parameter.Type ?? SqlMapper.Convert(parameter.Value);
            return ToDeclareStringInner(parameter, type);
        }

        private static string ToDeclareStringInner(ISqlQueryParameter parameter, SqlDbType type)
        {
            if (string.IsNullOrEmpty(parameter.Name))
            {
                throw new InvalidOperationException(
                    @"Не задано имя параметра, в этом случае он не может" +
                    @" использоваться для объявления переменной.");
            }
            // The SqlDbType name is upper-cased, so SqlDbType.NVarChar becomes "NVARCHAR".
            var result = @"DECLARE " + parameter.Name + @" AS " + type.ToString().ToUpper();
            switch (type)
            {
                case SqlDbType.Binary:
                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.NVarChar:
                case SqlDbType.VarBinary:
                case SqlDbType.VarChar:
                    // Length-bearing types get the size when FieldSize is set, so NVarChar with
                    // FieldSize 50 gives "DECLARE @Name AS NVARCHAR(50)". Without it the variable
                    // ones get "(MAX)", and Binary, Char and NChar, which take no MAX, get no length
                    // and so SQL Server's default of 1; all other types get no length.
                    if (parameter.FieldSize == null)
                    {
                        if (type != SqlDbType.Binary && type != SqlDbType.Char && type != SqlDbType.NChar)
                        {
                            result += @"(MAX)";
                        }
                    }
                    else
                    {
                        result += string.Format(@"({0})", parameter.FieldSize.Value);
                    }
                    break;
            }
            return result;
        }

        public static string ToDeclareString<T>(ISqlProcedureParameter<T> parameter)
        {
            var result = ToDeclareString((ISqlQueryParameter<T>)parameter);
            if (parameter.InputType == ParameterDirection.InputOutput ||
                parameter.InputType == ParameterDirection.Output)
            {
                // Output and input-output variables get a SET to the current value right after
                // their DECLARE, so an input-output argument carries its value into the call.
                result += "\r\nSET " + parameter.Name + @" = " + ToValueString(parameter);
            }
            return result;
        }

        public static string ToDeclareString(ISqlProcedureParameter parameter)
        {
            var result = ToDeclareString((ISqlQueryParameter)parameter);
            if (parameter.InputType == ParameterDirection.InputOutput ||
                parameter.InputType == ParameterDirection.Output)
            {
                result += "\r\nSET " + parameter.Name + @" = " + ToValueString(parameter);
            }
            return result;
        }
    }
}
