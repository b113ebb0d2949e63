// Stand-in for System.Data.SqlClient over SQLite (Mono.Data.Sqlite): the connection; "Data Source=" names the database file.
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        internal SqliteConnection Db;
        internal readonly string DataSource;
        /// <summary>Open transactions (SqlTransaction and batch "begin tran").</summary>
        internal int TranCount;
        /// <summary>@@identity of this session.</summary>
        internal object LastIdentity = DBNull.Value;

        public SqlConnection(string connectionString)
        {
            foreach (var part in (connectionString ?? "").Split(';'))
            {
                var kv = part.Split(new[] { '=' }, 2);
                var key = kv[0].Replace(" ", "").Trim().ToLowerInvariant();
                if (kv.Length == 2 && key == "datasource")
                    DataSource = kv[1].Trim();
            }
        }

        public ConnectionState State => Db == null ? ConnectionState.Closed : ConnectionState.Open;

        public void Open()
        {
            if (string.IsNullOrEmpty(DataSource) || !File.Exists(DataSource))
                throw new InvalidOperationException("Cannot open the database: no file \"" + DataSource + "\" (connection string Data Source)");
            // WAL lets readers run during a write (Mono.Data.Sqlite would set the journal mode back to
            // Delete on every open); the busy timeout makes concurrent threads wait for a lock.
            Db = new SqliteConnection("Data Source=" + DataSource + ";Journal Mode=WAL");
            Db.Open();
            TSql.Raw(this, "PRAGMA busy_timeout = 30000");
        }

        public SqlTransaction BeginTransaction()
        {
            TSql.BeginTran(this);
            return new SqlTransaction(this);
        }

        public void Close()
        {
            if (Db == null) return;
            if (TranCount > 0)
            {
                TranCount = 0;
                try { TSql.Raw(this, "ROLLBACK"); } catch (SqliteException) { }
            }
            Db.Dispose();
            Db = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
