/*
 * Describes one stored-procedure argument and turns a list of them into the three script fragments
 * an EXEC needs: DECLARE/SET lines for output variables, the comma-separated argument list, and a
 * trailing SELECT that returns output values. Each parameter hands its own text off to
 * SqlScriptHelper, and the extension methods only join those pieces. The generic subclass keeps
 * the value in the base property and exposes it typed as T. All three fragments must come from the
 * same parameter list, because output variables declared first are referenced by name in the EXEC
 * and read back by the SELECT.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LordaTor.Dal.MSSQL.Abstract;

namespace LordaTor.Dal.MSSQL
{
    public class SqlProcedureParameter : ISqlProcedureParameter
    {
        public SqlProcedureParameter(object value = null
            , SqlDbType? type = null
            , bool isNullable = true
            , string name = null
            , ParameterDirection inputType = ParameterDirection.Input
            , int? fieldSize = null)
        {
            // The script builders only handle input, output and input-output directions, so a
            // return-value parameter is refused before any property is set.
            if (inputType == ParameterDirection.ReturnValue) 
            {
                throw new NotSupportedException("Тип параметра 'возвращаемое значение' не поддерживается.");
            }
            Value = value;
            Type = type;
            IsNullable = isNullable;
            Name = name;
            InputType = inputType;
            FieldSize = fieldSize;
        }

        public object Value { get; set; }
        public SqlDbType? Type { get; set; }
        public bool IsNullable { get; set; }
        public string Name { get; set; }
        public ParameterDirection InputType { get; set; }
        public int? FieldSize { get; set; }

        public virtual string ToDeclareString()
        {
            return SqlScriptHelper.ToDeclareString(this);
        }

        public virtual string ToAssignString()
        {
            return SqlScriptHelper.ToAssignString(this);
        }

        public virtual string ToSelectString()
        {
            return SqlScriptHelper.ToSelectString(this);
        }

        public virtual string ToValueString()
        {
            return SqlScriptHelper.ToValueString(this);
        }
    }

    public class SqlProcedureParameter<T> : SqlProcedureParameter, ISqlProcedureParameter<T>
    {
        public SqlProcedureParameter(T value = default(T)
            , SqlDbType? type = null
            , bool isNullable = true
            , string name = null
            , ParameterDirection inputType = ParameterDirection.Input
            , int? fieldSize = null)
            : base(value, type, isNullable, name, inputType, fieldSize) { }

        /// <summary>
        /// Hides the base Value with a typed view; both views read and write the same stored
        /// object, so a value set through either is seen by the other, and the getter casts the
        /// stored object back to T.
        /// </summary>
        public new T Value
        {
            get { return (T)base.Value; }
            set { base.Value = value; }
        }

        /// <summary>
        /// Overridden so SqlScriptHelper is called with the generic static type, which lets
        /// overload resolution pick the generic helpers; for declarations those derive a missing
        /// SQL type from T instead of from the stored value.
        /// </summary>
        public override string ToDeclareString()
        {
            return SqlScriptHelper.ToDeclareString(this);
        }

        public override string ToAssignString()
        {
            return SqlScriptHelper.ToAssignString(this);
        }

        public override string ToSelectString()
        {
            return SqlScriptHelper.ToSelectString(this);
        }

        public override string ToValueString()
        {
            return SqlScriptHelper.ToValueString(this);
        }
    }

    public static class SqlProcedureParameterExtension
    {
        /// <summary>
        /// Returns an empty string when no parameter is output or input-output, which GetScript
        /// treats as no DECLARE block; input parameters are never declared, since their values are
        /// written inline in the argument list.
        /// </summary>
        public static string ToDeclareString(this IEnumerable<ISqlProcedureParameter> sqlProcedureParameters)
        {
            // Materialised once because the sequence is walked twice, first by Any and then by the
            // loop.
            var listOfSqlProcedureParameters = sqlProcedureParameters as IList<ISqlProcedureParameter> ?? sqlProcedureParameters.ToList();
            var hasOutputParams = listOfSqlProcedureParameters.Any(IsOutputSqlProcedureParameter);
            if (!hasOutputParams)
            {
                return string.Empty;
            }
            var declareString = new System.Text.StringBuilder(string.Empty);
            foreach (var sqlProcedureParameter in listOfSqlProcedureParameters)
            {
                if (declareString.Length > 0)
                {
                    declareString.AppendLine();
                }
                if (IsOutputSqlProcedureParameter(sqlProcedureParameter))
                {
                    declareString.Append(sqlProcedureParameter.ToDeclareString());
                }
            }
            return declareString.ToString();
        }

        public static string ToAssignString(this IEnumerable<ISqlProcedureParameter> sqlProcedureParameters)
        {
            var assignString = new System.Text.StringBuilder(string.Empty);
            foreach (var p in sqlProcedureParameters)
            {
                assignString.Append(p.ToAssignString());
                assignString.Append(", ");
            }
            if (assignString.Length > 0)
            {
                assignString.Remove(assignString.Length - 2, 2);
            }
            return assignString.ToString();
        }

        public static string ToSelectString(this IEnumerable<ISqlProcedureParameter> sqlProcedureParameters)
        {
            var listOfSqlProcedureParameters = sqlProcedureParameters as IList<ISqlProcedureParameter> ?? sqlProcedureParameters.ToList();
            var hasOutputParams = listOfSqlProcedureParameters.Any(IsOutputSqlProcedureParameter);
            if (!hasOutputParams)
            {
                return string.Empty;
            }
            var selectString = new System.Text.StringBuilder(@"SELECT ");
            IEnumerable<ISqlProcedureParameter> outputSqlProcedureParameters =
                listOfSqlProcedureParameters.Where(IsOutputSqlProcedureParameter);
            foreach (var p in outputSqlProcedureParameters)
            {
                selectString.Append(p.ToSelectString());
                selectString.Append(", ");
            }
            // Cutting the trailing ", " is safe because the early return guarantees at least one
            // output parameter was appended; outputs @x and @y give "SELECT @x AS x, @y AS y".
            selectString.Remove(selectString.Length - 2, 2);
            return selectString.ToString();
        }

        /// <summary>
        /// Null is rejected with ArgumentNullException, so a null element makes ToDeclareString and
        /// ToSelectString throw.
        /// </summary>
        public static bool IsOutputSqlProcedureParameter(ISqlProcedureParameter sqlProcedureParameter)
        {
            if (sqlProcedureParameter == null)
            {
                throw new ArgumentNullException("sqlProcedureParameter");
            }
            return sqlProcedureParameter.InputType == ParameterDirection.InputOutput ||
                   sqlProcedureParameter.InputType == ParameterDirection.Output;
        }
    }
}
