// Stand-in for System.Data.SqlClient over SQLite (Mono.Data.Sqlite): a transaction that really commits or rolls back.
namespace System.Data.SqlClient
{
    public sealed class SqlTransaction : IDisposable
    {
        private SqlConnection _connection;

        internal SqlTransaction(SqlConnection connection)
        {
            _connection = connection;
        }

        public void Commit()
        {
            TSql.CommitTran(Done(), true);
            _connection = null;
        }

        public void Rollback()
        {
            TSql.RollbackTran(Done());
            _connection = null;
        }

        private SqlConnection Done()
        {
            if (_connection == null || _connection.TranCount == 0)
                throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
            return _connection;
        }

        public void Dispose()
        {
            if (_connection != null && _connection.TranCount > 0 && _connection.Db != null)
                Rollback();
        }
    }
}
