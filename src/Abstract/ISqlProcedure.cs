/*
 * A stored-procedure script whose parameters are of type T. The execution context asks it whether
 * it has output parameters and hands it the output row to read them back.
 */
using System.Data;
using LordaTor.Dal.Abstract;

namespace LordaTor.Dal.MSSQL.Abstract
{
    public interface ISqlProcedure<T> : IScript
    {
        bool HasOutputParameters { get; }

        void SetOutputData(IDataReader dataReader);
    }
}
