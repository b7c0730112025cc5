/*
 * The operations a caller runs against one database connection and its optional transaction:
 * connection and transaction control, mapped reads, non-query and scalar calls, readers, tables
 * and sets, bulk load and table creation. Disposing the context rolls back and releases it.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace LordaTor.Dal.Abstract
{
    public interface IExecutionContext : IDisposable
    {
        void Open();
        void Close();
        bool IsConnectionClosed();

        void BeginTransaction();
        void Commit();
        void Rollback();

        T Read<T>(IScript script, Func<IDataReader, T> mapFunc);
        IList<T> ReadAll<T>(IScript script, Func<IDataReader, T> mapFunc);
        IList<IList<object>> ReadAll(IScript script, IEnumerable<Func<IDataReader, object>> mapFuncs);

        void ReaderToServer(string tableName, IDataReader dataReader);
        void CreateDataTable(string tableName, DataTable dataTable);
        void CreateDataTable(string tableName, IDataReader dataReader);
        void DataTableToServer(DataTable dataTable, string tableName);

        int ExecuteNonQuery(IScript script);
        int ExecuteNonQuery(IDbCommand command);
        object ExecuteScalar(IScript script);
        object ExecuteScalar(IDbCommand command);
        IDataReader ExecuteReader(IScript script);
        IDataReader ExecuteReader(IDbCommand command);
        DataTable ExecuteDataTable(IScript script);
        DataSet ExecuteDataSet(IScript script);
        DataSet ExecuteDataSet(IDbCommand command);

        IDbCommand CreateCommand(string script);
    }
}
