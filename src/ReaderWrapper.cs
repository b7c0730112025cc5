/*
 * Reads columns of the current row of a data reader by name, giving null for database NULL.
 */
using System;
using System.Data;

namespace LordaTor.Dal.MSSQL
{
    public class ReaderWrapper
    {
        private readonly IDataReader _dataReader;

        public ReaderWrapper(IDataReader dataReader)
        {
            _dataReader = dataReader;
        }

        public object Read(string name)
        {
            var value = _dataReader[name];
            return value is DBNull ? null : value;
        }
    }
}
