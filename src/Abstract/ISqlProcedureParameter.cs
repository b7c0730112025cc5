/*
 * A stored-procedure argument: a query parameter with a direction. The generic form joins it with
 * the typed query parameter, so SqlScriptHelper's generic overloads are chosen for it.
 */
using System.Data;

namespace LordaTor.Dal.MSSQL.Abstract
{
    public interface ISqlProcedureParameter : ISqlQueryParameter
    {
        ParameterDirection InputType { get; }
    }

    public interface ISqlProcedureParameter<T> : ISqlProcedureParameter, ISqlQueryParameter<T>
    {
    }
}
