/*
 * Stores a connection string and a timeout and builds a new MsSqlExecutionContext from them on
 * each Create call. Each context therefore owns its own connection and transaction, and the caller
 * must dispose it.
 */
using System;
using LordaTor.Dal.Abstract;

namespace LordaTor.Dal.MSSQL
{
    /// <summary>
    /// Execution context factory for <see cref="MsSqlExecutionContext"/>.
    /// </summary>
    [Serializable]
    public class MsSqlExecutionContextFactory : IExecutionContextFactory
    {
        /// <summary>
        /// ConnectionString for <see cref="MsSqlExecutionContext"/>.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Timeout for <see cref="MsSqlExecutionContext"/>.
        /// </summary>
        private readonly TimeSpan _timeout;

        /// <summary>
        /// Initializes a new instance of the <see cref="MsSqlExecutionContextFactory"/> class.
        /// </summary>
        /// <param name="connectionString">The string used to open the database connection.</param>
        /// <param name="timeout">The execution timeout.</param>
        public MsSqlExecutionContextFactory(string connectionString, TimeSpan timeout)
        {
            // A null string is rejected when the factory is built, so Create never passes one on.
            if (connectionString == null)
            {
                throw new ArgumentNullException("connectionString");
            }

            _connectionString = connectionString;
            _timeout = timeout;
        }

        /// <summary>
        /// Creates <see cref="MsSqlExecutionContext"/>.
        /// </summary>
        /// <returns>Execution context.</returns>
        public IExecutionContext Create()
        {
            // Nothing is cached or shared: two calls give two independent contexts with separate
            // connections.
            return new MsSqlExecutionContext(_connectionString, _timeout);
        }
    }
}
