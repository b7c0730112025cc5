/*
 * Collects the parameters for one stored-procedure call and renders them into a single batch:
 * declarations of output variables, the EXEC with its arguments, and a SELECT of the output
 * variables. After the batch runs, SetOutputData copies the selected columns back into the Value
 * of the output parameters, so the reader it receives must be positioned on that SELECT's row. The
 * instance owns the parameter list but hands it out live through GetParameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LordaTor.Dal.MSSQL.Abstract;

namespace LordaTor.Dal.MSSQL
{
    public class SqlProcedure : ISqlProcedure<ISqlProcedureParameter>
    {
        private readonly IList<ISqlProcedureParameter> _sqlProcedureParameters;

        /// <summary>
        /// Every extra argument becomes an unnamed input parameter, in order.
        /// </summary>
        public SqlProcedure(string scriptTemplate = null, params object[] @params)
        {
            ScriptTemplate = scriptTemplate;
            _sqlProcedureParameters = new List<ISqlProcedureParameter>();
            if (@params != null)
            {
                // ToArray forces the lazy Select to run; without it no parameter would be added.
                @params.Select(AddWithValue).ToArray();
            }
        }

        public bool HasOutputParameters
        {
            get
            {
                return _sqlProcedureParameters.Any(o => o.InputType == System.Data.ParameterDirection.Output
                                                        || o.InputType == System.Data.ParameterDirection.InputOutput);
            }
        }

        /// <summary>
        /// Text placed verbatim after EXEC; GetScript throws InvalidOperationException when it is
        /// null or empty.
        /// </summary>
        public string ScriptTemplate { get; set; }

        public string GetScript()
        {
            if (string.IsNullOrEmpty(ScriptTemplate))
            {
                throw new InvalidOperationException("Для процедуры не задано название");
            }
            // For an input @a, an output int @b and ScriptTemplate "MyProc", the script is
            // "DECLARE @b AS INT", "SET @b = X", a blank line, "EXEC MyProc @a = Y, @b = @b
            // OUTPUT", a blank line and "SELECT @b AS b".
            var script = new System.Text.StringBuilder(string.Empty);
            var declareString = _sqlProcedureParameters == null
                ? string.Empty
                : _sqlProcedureParameters.ToDeclareString();
            var assignString = _sqlProcedureParameters == null
                ? string.Empty
                : _sqlProcedureParameters.ToAssignString();
            var selectString = _sqlProcedureParameters == null
                ? string.Empty
                : _sqlProcedureParameters.ToSelectString();
            if (declareString.Length > 0)
            {
                script.AppendLine(declareString);
                script.AppendLine();
            }

            script.AppendFormat(@"EXEC {0}", ScriptTemplate);
            if (assignString.Length > 0)
            {
                script.Append(@" ");
                script.Append(assignString);
            }

            if (selectString.Length > 0)
            {
                script.AppendLine();
                script.AppendLine();
                script.Append(selectString);
            }
            return script.ToString();
        }

        /// <summary>
        /// Null is refused; the same instance is returned so the caller can keep it and read its
        /// Value after SetOutputData.
        /// </summary>
        public ISqlProcedureParameter Add(ISqlProcedureParameter queryParameter)
        {
            if (queryParameter == null)
            {
                throw new ArgumentNullException("queryParameter");
            }
            _sqlProcedureParameters.Add(queryParameter);
            return queryParameter;
        }

        /// <summary>
        /// Creates an untyped parameter, so a missing SQL type is later derived from the runtime
        /// value.
        /// </summary>
        public ISqlProcedureParameter AddWithValue(object value)
        {
            return AddWithValue(value, null);
        }

        /// <summary>
        /// Resolves to the generic overload with TVal, producing a typed parameter whose SQL type
        /// can be taken from TVal.
        /// </summary>
        public ISqlProcedureParameter AddWithValue<TVal>(TVal value)
        {
            return AddWithValue(value, null);
        }

        public ISqlProcedureParameter AddWithValue(object value
            , System.Data.SqlDbType? type
            , bool isNullable = true
            , string name = null
            , System.Data.ParameterDirection inputType = System.Data.ParameterDirection.Input
            , int? fieldSize = null)
        {
            var sqlProcedureParameter = new SqlProcedureParameter(value
                , type
                , isNullable
                , name
                , inputType
                , fieldSize);
            return this.Add(sqlProcedureParameter);
        }

        public ISqlProcedureParameter AddWithValue<TVal>(TVal value
            , System.Data.SqlDbType? type
            , bool isNullable = true
            , string name = null
            , System.Data.ParameterDirection inputType = System.Data.ParameterDirection.Input
            , int? fieldSize = null)
        {
            var sqlProcedureParameter = new SqlProcedureParameter<TVal>(value
                , type
                , isNullable
                , name
                , inputType
                , fieldSize);
            return this.Add(sqlProcedureParameter);
        }

        /// <summary>
        /// Throws on a null array; each value is added as an unnamed input parameter, and the
        /// created parameters are returned in order.
        /// </summary>
        public IList<ISqlProcedureParameter> AddWithValues(params object[] @params)
        {
            if (@params == null)
            {
                throw new ArgumentNullException("params");
            }

            return @params.Select(AddWithValue).ToList();
        }

        /// <summary>
        /// Returns the internal list itself, so changes made through it alter later scripts.
        /// </summary>
        public IList<ISqlProcedureParameter> GetParameters()
        {
            return _sqlProcedureParameters;
        }

        public void SetParameters(IEnumerable<ISqlProcedureParameter> parameters)
        {
            _sqlProcedureParameters.Clear();
            foreach (var parameter in parameters)
            {
                _sqlProcedureParameters.Add(parameter);
            }
        }

        public void ClearParameters()
        {
            _sqlProcedureParameters.Clear();
        }

        /// <summary>
        /// Does nothing when there is no output parameter; otherwise each output or input-output
        /// parameter's Value is overwritten by the column named after it without leading spaces or
        /// '@', matching the alias from ToSelectString.
        /// </summary>
        public void SetOutputData(System.Data.IDataReader dataReader)
        {
            if (dataReader == null)
            {
                throw new ArgumentNullException("dataReader");
            }
            if (!HasOutputParameters)
            {
                return;
            }
            var safeReader = new ReaderWrapper(dataReader);
            foreach (var parameter in _sqlProcedureParameters)
            {
                if (
                    parameter.InputType == System.Data.ParameterDirection.InputOutput
                    || parameter.InputType == System.Data.ParameterDirection.Output
                    )
                {
                    parameter.Value = safeReader.Read(parameter.Name.TrimStart(new[] { ' ', '@' }));
                }
            }
        }

        /// <summary>
        /// Never throws: when the script cannot be built, the type name is returned followed by the
        /// exception message.
        /// </summary>
        public override string ToString()
        {
            try
            {
                return GetScript();
            }
            catch (Exception e)
            {
                return base.ToString() + @" " + e.Message;
            }
        }
    }
}
