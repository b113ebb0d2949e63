// Stand-in for System.Data.SqlClient over SQLite (Mono.Data.Sqlite): a command running its T-SQL batch through TSql.
using System.Threading.Tasks;

namespace System.Data.SqlClient
{
    public sealed class SqlCommand : IDisposable
    {
        public SqlCommand()
        {
        }

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction) : this(cmdText, connection)
        {
        }

        public string CommandText { get; set; }
        public SqlConnection Connection { get; set; }
        public int CommandTimeout { get; set; } = 30;
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        /// <summary>Rows changed by the batch's insert/update/delete statements; -1 when it has none.</summary>
        public int ExecuteNonQuery()
        {
            return TSql.Run(this).RowsAffected;
        }

        /// <summary>First column of the first row of the first result set; null when there is none.</summary>
        public object ExecuteScalar()
        {
            var set = TSql.Run(this).First;
            return set == null || set.Rows.Count == 0 ? null : set.Rows[0][0];
        }

        public SqlDataReader ExecuteReader()
        {
            return new SqlDataReader(TSql.Run(this).First);
        }

        public IAsyncResult BeginExecuteNonQuery(AsyncCallback callback, object stateObject)
        {
            var task = Task.Factory.StartNew(s => ExecuteNonQuery(), stateObject);
            if (callback != null)
                task.ContinueWith(t => callback(t));
            return task;
        }

        public int EndExecuteNonQuery(IAsyncResult asyncResult)
        {
            return ((Task<int>)asyncResult).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
        }
    }
}
