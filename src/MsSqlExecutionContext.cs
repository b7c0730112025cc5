/*
 * Runs scripts and commands against a single SQL Server connection and an optional transaction,
 * both held by each instance, on top of the shared ExecutionContext base. Each public operation
 * first checks the disposed flag. Commands then go through Prepare, which opens the connection on
 * demand and attaches the current connection, transaction and timeout. Stored procedures that
 * report output parameters take their own path: their data result sets are read here, and a last
 * result set with one row of output values is passed to SetOutputData, while all other scripts
 * fall back to the base implementation. Bulk loading and table creation use the same connection
 * and transaction, so they commit or roll back with the other work. Dispose rolls back a pending
 * transaction and releases the connection, after which the calls that reach CheckIfDisposed throw
 * ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using LordaTor.Dal.Abstract;
using LordaTor.Dal.MSSQL.Abstract;
using LordaTor.Dal.MSSQL.Ambient;

namespace LordaTor.Dal.MSSQL
{
    /// <summary>
    /// MsSql execution context.
    /// </summary>
    public class MsSqlExecutionContext : ExecutionContext
    {
        // The Connection
        private SqlConnection _connection;

        // The Transaction
        private SqlTransaction _transaction;

        // Flag to see if the connection is closed.
        private bool _isConnectionClosed;

        // Flag to see if the explicit dispose was performed.
        private bool _disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="MsSqlExecutionContext"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        public MsSqlExecutionContext(string connectionString) : base(TimeSpan.FromSeconds(300))
        {
            // A null string is rejected here, before SqlConnection sees it. The connection object
            // is created but not opened, so no server is contacted until Open or the first
            // prepared command.
            if (connectionString == null)
            {
                throw new ArgumentNullException("connectionString");
            }

            // This constructor always hands the base a fixed 300-second timeout; use the other
            // overload to choose a different one.
            _connection = new SqlConnection(connectionString);
            _transaction = null;
            // Only Open and Close change this flag, while OpenConnectionIfClosed looks at the live
            // connection state instead.
            _isConnectionClosed = true;
            _disposed = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MsSqlExecutionContext"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="timeout">The execution timeout.</param>
        public MsSqlExecutionContext(string connectionString, TimeSpan timeout) : base(timeout)
        {
            // Same setup as the other constructor; only the timeout given to the base differs.
            if (connectionString == null)
            {
                throw new ArgumentNullException("connectionString");
            }

            _connection = new SqlConnection(connectionString);
            _transaction = null;
            _isConnectionClosed = true;
            _disposed = false;
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        /// <remarks>
        /// The connection and the transaction are managed objects that may already be finalized, so
        /// they are not touched here. The connection pool reclaims an abandoned connection, and the
        /// server rolls back its pending transaction when that connection is reset.
        /// </remarks>
        ~MsSqlExecutionContext()
        {
        }

        /// <summary>
        /// Rollbacks opened transaction.
        /// Closes and releases a connection.
        /// </summary>
        public override void Dispose()
        {
            // Check explicit dispose
            if (_disposed)
            {
                // Second and later calls do nothing because of this flag.
                return;
            }

            // Ensure all transactions are committed or rolled back
            if (_transaction != null)
            {
                // A transaction still pending at disposal is always rolled back and never
                // committed, so work is kept only after an explicit Commit. A failed rollback, as
                // when the connection or the server has already ended the transaction, is logged
                // as a warning and does not stop the connection from being released.
                try
                {
                    _transaction.Rollback();
                }
                catch (Exception ex)
                {
                    LogProvider.Current.Warn("Ошибка отката транзакции при удалении её в методе Dispose().", ex);
                }

                _transaction.Dispose();
            }

            // Close the connection
            if (_connection != null)
            {
                try
                {
                    // Close and pool clearing are guarded, so a failure in either is logged as a
                    // warning and does not stop the connection from being disposed and the flag
                    // from being set.
                    _connection.Close();
                    // ClearPool empties the whole pool that belongs to this connection's
                    // connection string, not just this one connection.
                    SqlConnection.ClearPool(_connection);
                }
                catch (Exception ex)
                {
                    LogProvider.Current.Warn("Ошибка закрытия соединения при удалении его в методе Dispose().", ex);
                }

                _connection.Dispose();
                _connection = null;
            }

            _disposed = true;
        }

        /// <summary>
        /// Checks if the connection is closed.
        /// </summary>
        /// <returns>True if the connection is closed, otherwise - false.</returns>
        public override bool IsConnectionClosed()
        {
            CheckIfDisposed();

            // Reports the flag kept by Open and Close; OpenConnectionIfClosed goes through Open,
            // so implicit opens are reflected too.
            return _isConnectionClosed;
        }

        /// <summary>
        /// Opens the connection.
        /// </summary>
        public override void Open()
        {
            CheckIfDisposed();

            // SqlConnection.Open throws if the connection is already open. Callers that may call
            // it again should rely on the prepared paths, which open only when needed.
            _connection.Open();
            _isConnectionClosed = false;
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public override void Close()
        {
            CheckIfDisposed();

            // Closing leaves the SqlTransaction object in _transaction; only Commit, Rollback and
            // Dispose clear it.
            _connection.Close();
            _isConnectionClosed = true;
        }

        /// <summary>
        /// Begins transaction.
        /// </summary>
        public override void BeginTransaction()
        {
            CheckIfDisposed();

            // The connection must already be open here, because nothing on this path opens it.
            // Every command prepared after this point is enlisted in this transaction through
            // PrepareCommand.
            _transaction = _connection.BeginTransaction();
        }

        /// <summary>
        /// Commits transaction.
        /// </summary>
        public override void Commit()
        {
            CheckIfDisposed();

            // Commit requires a pending transaction and throws without one, unlike Rollback, which
            // quietly does nothing.
            if (_transaction == null)
            {
                throw new InvalidOperationException("Нет открытой транзакции.");
            }

            _transaction.Commit();
            _transaction.Dispose();
            // Clearing the field makes later commands run without a transaction and lets
            // BeginTransaction start a new one.
            _transaction = null;
        }

        /// <summary>
        /// Rollbacks transtaction.
        /// </summary>
        public override void Rollback()
        {
            CheckIfDisposed();

            // Having no pending transaction is not an error, so Rollback can be called
            // unconditionally in cleanup code.
            if (_transaction == null)
            {
                return;
            }

            _transaction.Rollback();
            _transaction.Dispose();
            _transaction = null;
        }

        /// <summary>
        /// Reads only first record returned. Other records wouldn't be shown. Mapping done through mapFunc function.
        /// </summary>
        /// <param name="script">The script that would be executed and would result in a table to read.</param>
        /// <param name="mapFunc">The maping function to get data from table.</param>
        /// <typeparam name="T">Type of elements returned in result.</typeparam>
        /// <returns>Object that was mapped from a table provided by the executed script.</returns>
        public override T Read<T>(IScript script, Func<IDataReader, T> mapFunc)
        {
            CheckIfDisposed();

            if (script == null)
            {
                throw new ArgumentNullException("script");
            }

            // Only stored procedures that report output parameters are handled here. Plain scripts
            // and procedures without outputs go to the base implementation, and the same split is
            // used by every script overload below.
            var sqlProcedure = script as ISqlProcedure<ISqlProcedureParameter>;
            if ((sqlProcedure == null) || !sqlProcedure.HasOutputParameters)
            {
                return base.Read(script, mapFunc);
            }

            T result = default(T);

            // The command gets its connection, transaction and timeout inside
            // ExecuteReader(IDbCommand), via Prepare.
            using (var command = CreateCommand(script.GetScript()))
            {
                using (var reader = ExecuteReader(command))
                {
                    // Only the first row is mapped. If the first result set is empty, the result
                    // stays default(T), for example null for a reference type or 0 for int.
                    if (reader.Read())
                    {
                        result = mapFunc(reader);
                    }

                    // NextResult skips any rows left in the data set and moves to the next result
                    // set, which must hold the procedure's output values. If that set is missing,
                    // the call throws even though a row may already have been mapped.
                    if (!reader.NextResult())
                    {
                        throw new InvalidOperationException("Ожидается таблица с данными для OUTPUT полей процедуры, но она не была предоставлена.");
                    }

                    // Positions the reader on the single output row before SetOutputData reads
                    // from it.
                    reader.Read();
                    sqlProcedure.SetOutputData(reader);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads all records. Mapping done through mapFunc function.
        /// </summary>
        /// <param name="script">The script that would be executed and would result in a table to read.</param>
        /// <param name="mapFunc">The maping function to get data from table.</param>
        /// <typeparam name="T">Type of elements returned in result.</typeparam>
        /// <returns>List of objects that were mapped from a table provided by the executed script.</returns>
        public override IList<T> ReadAll<T>(IScript script, Func<IDataReader, T> mapFunc)
        {
            CheckIfDisposed();

            if (script == null)
            {
                throw new ArgumentNullException("script");
            }

            var sqlProcedure = script as ISqlProcedure<ISqlProcedureParameter>;
            if ((sqlProcedure == null) || !sqlProcedure.HasOutputParameters)
            {
                return base.ReadAll(script, mapFunc);
            }

            var list = new List<T>();

            using (var command = CreateCommand(script.GetScript()))
            {
                using (var reader = ExecuteReader(command))
                {
                    // Every row of the first result set is mapped in order; an empty set gives an
                    // empty list, not null.
                    while (reader.Read())
                    {
                        list.Add(mapFunc(reader));
                    }

                    // The output values are expected in the result set right after the data. For
                    // example, a procedure that returns three rows and then its output row yields
                    // three mapped items and fills the outputs.
                    if (!reader.NextResult())
                    {
                        throw new InvalidOperationException("Ожидается таблица с данными для OUTPUT полей процедуры, но она не была предоставлена.");
                    }

                    reader.Read();
                    sqlProcedure.SetOutputData(reader);
                }
            }

            return list;
        }

        /// <summary>
        /// Reads several tables separately.
        /// </summary>
        /// <param name="script">The script that would be executed and would result in result sets got from select operators.</param>
        /// <param name="mapFuncs">Mapping functions to get data from tables collected by select operators.</param>
        /// <returns>Several lists of elements.</returns>
        public override IList<IList<object>> ReadAll(IScript script, IEnumerable<Func<IDataReader, object>> mapFuncs)
        {
            CheckIfDisposed();

            if (script == null)
            {
                throw new ArgumentNullException("script");
            }

            var sqlProcedure = script as ISqlProcedure<ISqlProcedureParameter>;
            if ((sqlProcedure == null) || !sqlProcedure.HasOutputParameters)
            {
                return base.ReadAll(script, mapFuncs);
            }

            var result = new List<IList<object>>();

            using (var command = CreateCommand(script.GetScript()))
            {
                using (var reader = ExecuteReader(command))
                {
                    var areDataAvailable = true;

                    // Each mapping function consumes one result set in turn, so the lists in the
                    // result follow the order of mapFuncs.
                    foreach (var mapFunc in mapFuncs)
                    {
                        // Running out of result sets is detected only at the start of the next
                        // function, so the last function may use the final set without error.
                        if (!areDataAvailable)
                        {
                            throw new InvalidOperationException("Результаты были исчерпаны раньше, чем были выполнены все функции мэппинга.");
                        }

                        var list = new List<object>();

                        // An empty result set still adds an empty list, which keeps the positions
                        // aligned with mapFuncs.
                        while (reader.Read())
                        {
                            list.Add(mapFunc(reader));
                        }

                        result.Add(list);

                        if (!reader.NextResult())
                        {
                            areDataAvailable = false;
                        }
                    }

                    // After all mapping functions have run, the last NextResult has already moved to
                    // the result set that must hold the output values, and its first row is passed
                    // to SetOutputData.
                    if (!areDataAvailable)
                    {
                        throw new InvalidOperationException("Ожидается таблица с данными для OUTPUT полей процедуры, но она не была предоставлена.");
                    }

                    reader.Read();
                    sqlProcedure.SetOutputData(reader);
                }
            }

            return result;
        }

        /// <summary>
        /// Inserts data into the table using .Net IDataReader.
        /// </summary>
        /// <param name="tableName">Name of the table to insert data into.</param>
        /// <param name="dataReader">The data reader with data to insert.</param>
        public override void ReaderToServer(string tableName, IDataReader dataReader)
        {
            CheckIfDisposed();

            if (tableName == null)
            {
                throw new ArgumentNullException("tableName");
            }

            if (dataReader == null)
            {
                throw new ArgumentNullException("dataReader");
            }

            // Bulk copy needs an open connection. The current transaction is passed along, so the
            // loaded rows commit or roll back with the rest of the work.
            OpenConnectionIfClosed();

            using (var bulkCopy = new SqlBulkCopy(_connection, SqlBulkCopyOptions.Default, _transaction))
            {
                bulkCopy.DestinationTableName = tableName;
                // Rows go to the server in batches of 500; for example, 1,200 rows are sent as
                // 500, 500 and 200.
                bulkCopy.BatchSize = 500;
                // Reads dataReader to its end but does not dispose it, so the caller keeps
                // ownership of the reader.
                bulkCopy.WriteToServer(dataReader);
            }
        }

        /// <summary>
        /// Creates data table based on DataTable.
        /// </summary>
        /// <param name="tableName">Name of the table to be created.</param>
        /// <param name="dataTable">DataTable that defines structure of a table to be created.</param>
        public override void CreateDataTable(string tableName, DataTable dataTable)
        {
            CheckIfDisposed();

            if (dataTable == null)
            {
                throw new ArgumentNullException("dataTable");
            }

            if (tableName == null)
            {
                throw new ArgumentNullException("tableName");
            }

            // The command that TableGenerator builds from the name and the table structure is run
            // through ExecuteNonQuery(IDbCommand). That method prepares the command, and logs any
            // SqlException before rethrowing it.
            using (var cmd = TableGenerator.CreateDataTable(tableName, dataTable))
            {
                ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Creates data table based on IDataReader.
        /// </summary>
        /// <param name="tableName">Name of the table to be created.</param>
        /// <param name="dataReader">IDataReader that defines structure of a table to be created.</param>
        public override void CreateDataTable(string tableName, IDataReader dataReader)
        {
            CheckIfDisposed();

            if (dataReader == null)
            {
                throw new ArgumentNullException("dataReader");
            }

            if (tableName == null)
            {
                throw new ArgumentNullException("tableName");
            }

            // Works like the DataTable overload, but the structure comes from the reader; only the
            // generated command is executed and no rows are copied.
            using (var cmd = TableGenerator.CreateDataTable(tableName, dataReader))
            {
                ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Saves data from a .Net DataTable object into a DataBase.
        /// </summary>
        /// <param name="dataTable">The data to be saved.</param>
        /// <param name="tableName">Name of the table to save data to.</param>
        public override void DataTableToServer(DataTable dataTable, string tableName)
        {
            CheckIfDisposed();

            if (dataTable == null)
            {
                throw new ArgumentNullException("dataTable");
            }

            if (tableName == null)
            {
                throw new ArgumentNullException("tableName");
            }

            // The connection is opened first because the table command below is bound with
            // PrepareCommand, which does not open it.
            OpenConnectionIfClosed();

            // The DataTable itself must have a non-blank TableName. When this check throws, the
            // connection has already been opened.
            if (string.IsNullOrWhiteSpace(dataTable.TableName))
            {
                throw new InvalidOperationException("Не задано имя таблицы.");
            }

            // The table is created and then filled on the same connection and transaction, so a
            // rollback undoes both the creation and the load.
            using (var cmd = TableGenerator.CreateDataTable(tableName, dataTable))
            {
                PrepareCommand(cmd);

                // This runs directly rather than through ExecuteNonQuery(IDbCommand), so a
                // SqlException here is not logged by this class.
                cmd.ExecuteNonQuery();

                using (var bulkCopy = new SqlBulkCopy(_connection, SqlBulkCopyOptions.Default, _transaction))
                {
                    bulkCopy.DestinationTableName = tableName;
                    bulkCopy.BatchSize = 500;

                    // A reader over the in-memory rows feeds the bulk copy in 500-row batches, as
                    // in ReaderToServer.
                    using (var dr = dataTable.CreateDataReader())
                    {
                        bulkCopy.WriteToServer(dr);
                    }
                }
            }
        }

        /// <summary>
        /// Executes non-query command.
        /// </summary>
        /// <param name="script">The script to execute.</param>
        public override int ExecuteNonQuery(IScript script)
        {
            CheckIfDisposed();

            if (script == null)
            {
                throw new ArgumentNullException("script");
            }

            var sqlProcedure = script as ISqlProcedure<ISqlProcedureParameter>;
            if ((sqlProcedure == null) || !sqlProcedure.HasOutputParameters)
            {
                return base.ExecuteNonQuery(script);
            }

            // By definition all MsSql procedures may contain OUTPUT parameters
            int result = 0;

            // On this path the count of affected rows is not read, and the method returns 0. The
            // first row of the first result set is taken as the output values.
            using (var command = CreateCommand(script.GetScript()))
            {
                using (var reader = ExecuteReader(command))
                {
                    // An empty result means the procedure produced no output row, which is treated
                    // as an error.
                    if (!reader.Read())
                    {
                        throw new InvalidOperationException("Ожидается таблица с данными для OUTPUT полей процедуры, но она не была предоставлена.");
                    }

                    sqlProcedure.SetOutputData(reader);
                }
            }

            return result;
        }

        /// <summary>
        /// Executes non-query command.
        /// </summary>
        /// <param name="command">Command, which contains script to execute.</param>
        public override int ExecuteNonQuery(IDbCommand command)
        {
            // Prepare checks for disposal, opens the connection if needed, and attaches the
            // connection, transaction and timeout before the command runs.
            Prepare(command);

            try
            {
                return command.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                // Only SqlException is logged, and it is rethrown with its stack intact; other
                // exception types pass through without logging.
                LogProvider.Current.Error("Ошибка обращения к MsSql.", ex);

                throw;
            }
        }

        /// <summary>
        /// Executes scalar value query.
        /// </summary>
        /// <param name="script">The script to execute.</param>
        /// <returns>Scalar value returned by a query.</returns>
        public override object ExecuteScalar(IScript script)
        {
            CheckIfDisposed();

            if (script == null)
            {
                throw new ArgumentNullException("script");
            }

            var sqlProcedure = script as ISqlProcedure<ISqlProcedureParameter>;
            if ((sqlProcedure == null) || !sqlProcedure.HasOutputParameters)
            {
                return base.ExecuteScalar(script);
            }

            // By definition all MsSql procedures may contain OUTPUT parameters
            object result;

            // The scalar is column 0 of the first row of the first result set. A separate result
            // set with the output values must follow it.
            using (var command = CreateCommand(script.GetScript()))
            {
                using (var reader = ExecuteReader(command))
                {
                    if (!reader.Read())
                    {
                        throw new InvalidOperationException("Ожидаются данные для скалярного значения, но они не были предоставлены.");
                    }

                    // A database NULL comes back here as DBNull.Value, not as null.
                    result = reader.GetValue(0);

                    if (!reader.NextResult())
                    {
                        throw new InvalidOperationException("Ожидается таблица с данными для OUTPUT полей процедуры, но она не была предоставлена.");
                    }

                    reader.Read();

                    sqlProcedure.SetOutputData(reader);
                }
            }

            return result;
        }

        /// <summary>
        /// Executes scalar value query.
        /// </summary>
        /// <param name="command">Command, which contains script to execute.</param>
        /// <returns>Scalar value returned by a query.</returns>
        public override object ExecuteScalar(IDbCommand command)
        {
            Prepare(command);

            try
            {
                // SqlCommand.ExecuteScalar returns the first column of the first row, or null when
                // there are no rows.
                return command.ExecuteScalar();
            }
            catch (SqlException ex)
            {
                LogProvider.Current.Error("Ошибка обращения к MsSql.", ex);

                throw;
            }
        }

        /// <summary>
        /// Creates a command and retrieves the data reader after executing a query.
        /// </summary>
        /// <param name="script">The script to execute.</param>
        /// <returns>DataReader object.</returns>
        public override IDataReader ExecuteReader(IScript script)
        {
            CheckIfDisposed();

            if (script == null)
            {
                throw new ArgumentNullException("script");
            }

            var sqlProcedure = script as ISqlProcedure<ISqlProcedureParameter>;
            if ((sqlProcedure == null) || !sqlProcedure.HasOutputParameters)
            {
                return base.ExecuteReader(script);
            }

            // The procedure has OUTPUT parameters
            // To get access to OUTPUT parameters data reader should always be closed
            // But closing a DataReader is only possible while using DataTable
            // Thus this is impossible and an exception is thrown.
            throw new NotSupportedException("Вариант с хранимой процедурой, которая имеет OUTPUT параметры и возвращает DataReader не поддерживается. " +
                                            "Попробуйте вернуть таблицу и взять DataReader уже от неё.");
        }

        /// <summary>
        /// Creates a command and retrieves the data reader after executing a query.
        /// </summary>
        /// <param name="command">Command, which contains script to execute.</param>
        /// <returns>DataReader object.</returns>
        public override IDataReader ExecuteReader(IDbCommand command)
        {
            Prepare(command);

            try
            {
                // The returned reader keeps the connection busy until the caller disposes it; the
                // command is not disposed here either.
                return command.ExecuteReader();
            }
            catch (SqlException ex)
            {
                LogProvider.Current.Error("Ошибка обращения к MsSql.", ex);

                throw;
            }
        }

        /// <summary>
        /// Creates a command and retrieves the .Net DataTable after executing a query.
        /// </summary>
        /// <param name="script">The script to execute.</param>
        /// <returns>DataTable object.</returns>
        public override DataTable ExecuteDataTable(IScript script)
        {
            CheckIfDisposed();

            if (script == null)
            {
                throw new ArgumentNullException("script");
            }

            var sqlProcedure = script as ISqlProcedure<ISqlProcedureParameter>;
            if ((sqlProcedure == null) || !sqlProcedure.HasOutputParameters)
            {
                return base.ExecuteDataTable(script);
            }

            // By definition all MsSql procedures may contain OUTPUT parameters
            var dataSet = base.ExecuteDataSet(script);
            // The procedure's data is expected in the first table and its output row in the
            // second. A DataSet with fewer than two tables makes this indexing throw.
            var dataTable = dataSet.Tables[0];

            using (var dr = dataSet.Tables[1].CreateDataReader())
            {
                // Moves to the first row of the output table before SetOutputData reads it.
                dr.Read();
                sqlProcedure.SetOutputData(dr);
            }

            return dataTable;
        }

        /// <summary>
        /// Creates a command and retrieves the .Net DataSet after executing a query.
        /// </summary>
        /// <param name="script">The script to execute.</param>
        /// <returns>DataSet object.</returns>
        public override DataSet ExecuteDataSet(IScript script)
        {
            CheckIfDisposed();

            if (script == null)
            {
                throw new ArgumentNullException("script");
            }

            var sqlProcedure = script as ISqlProcedure<ISqlProcedureParameter>;
            if ((sqlProcedure == null) || !sqlProcedure.HasOutputParameters)
            {
                return base.ExecuteDataSet(script);
            }

            // By definition all MsSql procedures may contain OUTPUT parameters
            var dataSet = base.ExecuteDataSet(script);

            // Here the output row is taken from the last table. For example, with three tables,
            // tables 0 and 1 are data and table 2 holds the outputs.
            using (var dr = dataSet.Tables[dataSet.Tables.Count - 1].CreateDataReader())
            {
                dr.Read();
                sqlProcedure.SetOutputData(dr);
            }

            // The output table is removed so the caller sees only data tables, two in the example
            // above.
            dataSet.Tables.Remove(dataSet.Tables[dataSet.Tables.Count - 1]);

            return dataSet;
        }

        /// <summary>
        /// Creates a command and retrieves the .Net DataSet after executing a query.
        /// </summary>
        /// <param name="command">Command, which contains script to execute.</param>
        /// <returns>DataSet object.</returns>
        public override DataSet ExecuteDataSet(IDbCommand command)
        {
            // Prepare opens the connection first, so the adapter finds it open and leaves it open
            // after Fill.
            Prepare(command);

            var dataSet = new DataSet();

            // The cast requires a SqlCommand; a command from another provider raises
            // InvalidCastException.
            using (var adapter = new SqlDataAdapter((SqlCommand)command))
            {
                adapter.Fill(dataSet);
            }

            // Each result set becomes one table, in the order the script returns them.
            return dataSet;
        }

        /// <summary>
        /// Creates IDbCommand.
        /// </summary>
        /// <param name="script">The string to be set as script in IDbCommand.</param>
        /// <returns>Command.</returns>
        public override IDbCommand CreateCommand(string script)
        {
            // Returned command is intended to be disposed of subsequently by caller
            return new SqlCommand(script);
        }

        /// <summary>
        /// Prepares command to be executed by setting connection, transaction and timeout.
        /// </summary>
        /// <param name="command">Command to prepare.</param>
        protected override void Prepare(IDbCommand command)
        {
            CheckIfDisposed();

            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            // Every IDbCommand overload goes through here, so a command from CreateCommand is
            // bound to the connection only when it is executed.
            OpenConnectionIfClosed();
            PrepareCommand(command);
        }

        /// <summary>
        /// Sets connection, transaction and timeout of a command.
        /// </summary>
        /// <param name="command">Command to prepare.</param>
        protected override void PrepareCommand(IDbCommand command)
        {
            command.Connection = _connection;
            // This is set on every prepared command because SqlClient refuses to run a command on
            // a connection with a pending transaction unless the command carries that transaction.
            command.Transaction = _transaction;
            // RealTimeout comes from the base class and is applied in seconds, the unit
            // CommandTimeout expects.
            command.CommandTimeout = RealTimeout;
        }

        /// <summary>
        /// Opens the connection if the connection is closed.
        /// </summary>
        protected override void OpenConnectionIfClosed()
        {
            // Checks the live connection state rather than the flag. A connection that is not open
            // is reopened through Open, which also updates the flag.
            if (_connection.State != ConnectionState.Open)
            {
                Open();
            }
        }

        /// <summary>
        /// Checks if the object was disposed using Dispose() method.
        /// </summary>
        protected override void CheckIfDisposed()
        {
            if (_disposed)
            {
                // The exception carries the full type name so the disposed object can be
                // identified.
                throw new ObjectDisposedException(GetType().FullName);
            }
        }
    }
}
