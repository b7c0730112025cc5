/*
 * Shared base of the execution contexts. It keeps the command timeout and runs every IScript
 * overload the same way: a command is built with CreateCommand from the script text and handed to
 * the matching IDbCommand overload, so a provider's preparation and logging apply. Everything that
 * touches the connection is left to the provider.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace LordaTor.Dal.Abstract
{
    public abstract class ExecutionContext : IExecutionContext
    {
        private readonly TimeSpan _timeout;

        protected ExecutionContext(TimeSpan timeout)
        {
            _timeout = timeout;
        }

        /// <summary>
        /// The timeout in whole seconds, the unit IDbCommand.CommandTimeout takes.
        /// </summary>
        protected int RealTimeout
        {
            get { return (int)_timeout.TotalSeconds; }
        }

        public abstract void Dispose();
        public abstract void Open();
        public abstract void Close();
        public abstract bool IsConnectionClosed();
        public abstract void BeginTransaction();
        public abstract void Commit();
        public abstract void Rollback();

        /// <summary>
        /// Maps the first row of the first result set, or gives default(T) when it is empty.
        /// </summary>
        public virtual T Read<T>(IScript script, Func<IDataReader, T> mapFunc)
        {
            using (var command = CreateCommand(script.GetScript()))
            using (var reader = ExecuteReader(command))
            {
                return reader.Read() ? mapFunc(reader) : default(T);
            }
        }

        /// <summary>
        /// Maps every row of the first result set.
        /// </summary>
        public virtual IList<T> ReadAll<T>(IScript script, Func<IDataReader, T> mapFunc)
        {
            var list = new List<T>();
            using (var command = CreateCommand(script.GetScript()))
            using (var reader = ExecuteReader(command))
            {
                while (reader.Read())
                {
                    list.Add(mapFunc(reader));
                }
            }
            return list;
        }

        /// <summary>
        /// Gives one list per mapping function, each from its own result set in order.
        /// </summary>
        public virtual IList<IList<object>> ReadAll(IScript script, IEnumerable<Func<IDataReader, object>> mapFuncs)
        {
            var result = new List<IList<object>>();
            using (var command = CreateCommand(script.GetScript()))
            using (var reader = ExecuteReader(command))
            {
                var areDataAvailable = true;
                foreach (var mapFunc in mapFuncs)
                {
                    if (!areDataAvailable)
                    {
                        throw new InvalidOperationException("Результаты были исчерпаны раньше, чем были выполнены все функции мэппинга.");
                    }
                    var list = new List<object>();
                    while (reader.Read())
                    {
                        list.Add(mapFunc(reader));
                    }
                    result.Add(list);
                    areDataAvailable = reader.NextResult();
                }
            }
            return result;
        }

        public abstract void ReaderToServer(string tableName, IDataReader dataReader);
        public abstract void CreateDataTable(string tableName, DataTable dataTable);
        public abstract void CreateDataTable(string tableName, IDataReader dataReader);
        public abstract void DataTableToServer(DataTable dataTable, string tableName);

        public virtual int ExecuteNonQuery(IScript script)
        {
            using (var command = CreateCommand(script.GetScript()))
            {
                return ExecuteNonQuery(command);
            }
        }

        public abstract int ExecuteNonQuery(IDbCommand command);

        public virtual object ExecuteScalar(IScript script)
        {
            using (var command = CreateCommand(script.GetScript()))
            {
                return ExecuteScalar(command);
            }
        }

        public abstract object ExecuteScalar(IDbCommand command);

        /// <summary>
        /// The reader stays open for the caller, who disposes it.
        /// </summary>
        public virtual IDataReader ExecuteReader(IScript script)
        {
            return ExecuteReader(CreateCommand(script.GetScript()));
        }

        public abstract IDataReader ExecuteReader(IDbCommand command);

        public virtual DataTable ExecuteDataTable(IScript script)
        {
            return ExecuteDataSet(script).Tables[0];
        }

        public virtual DataSet ExecuteDataSet(IScript script)
        {
            using (var command = CreateCommand(script.GetScript()))
            {
                return ExecuteDataSet(command);
            }
        }

        public abstract DataSet ExecuteDataSet(IDbCommand command);
        public abstract IDbCommand CreateCommand(string script);

        protected abstract void Prepare(IDbCommand command);
        protected abstract void PrepareCommand(IDbCommand command);
        protected abstract void OpenConnectionIfClosed();
        protected abstract void CheckIfDisposed();
    }
}
