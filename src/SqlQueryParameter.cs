/*
 * Describes a named or positional query argument that has no direction and renders it through
 * SqlScriptHelper, in plain and typed forms that share one stored value.
 */
using System.Data;
using LordaTor.Dal.MSSQL.Abstract;

namespace LordaTor.Dal.MSSQL
{
    /// <summary>
    /// Type, IsNullable and FieldSize shape how SqlScriptHelper renders the value and the DECLARE;
    /// a null Name makes the value positional and forbids declaring or selecting it.
    /// </summary>
    public class SqlQueryParameter : ISqlQueryParameter
    {
        public SqlQueryParameter(object value = null
            , SqlDbType? type = null
            , bool isNullable = true
            , string name = null
            , int? fieldSize = null)
        {
            Value = value;
            Type = type;
            IsNullable = isNullable;
            Name = name;
            FieldSize = fieldSize;
        }

        public object Value { get; set; }
        public SqlDbType? Type { get; set; }
        public bool IsNullable { get; set; }
        public string Name { get; set; }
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

    public class SqlQueryParameter<T> : SqlQueryParameter, ISqlQueryParameter<T>
    {
        public SqlQueryParameter(T value = default(T)
            , SqlDbType? type = null
            , bool isNullable = true
            , string name = null
            , int? fieldSize = null)
            : base(value, type, isNullable, name, fieldSize) { }

        /// <summary>
        /// Typed view over the base Value: both properties read and write one stored object, and
        /// the getter casts it back to T.
        /// </summary>
        public new T Value
        {
            get { return (T)base.Value; }
            set { base.Value = value; }
        }

        /// <summary>
        /// The overrides pass the generic static type to SqlScriptHelper, so the generic
        /// declaration overload can take the SQL type from T when Type is null.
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
}
