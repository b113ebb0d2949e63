// Stand-in for System.Data.SqlClient over SQLite (Mono.Data.Sqlite): a reader over the rows of the batch's first result set.
namespace System.Data.SqlClient
{
    public sealed class SqlDataReader : IDisposable
    {
        private readonly TSql.ResultSet _set;
        private int _row = -1;

        internal SqlDataReader(TSql.ResultSet set)
        {
            _set = set;
        }

        public bool Read()
        {
            return _set != null && ++_row < _set.Rows.Count;
        }

        public object this[int i]
        {
            get
            {
                if (_set == null || _row < 0 || _row >= _set.Rows.Count)
                    throw new InvalidOperationException("Invalid attempt to read when no data is present.");
                return _set.Rows[_row][i];
            }
        }

        public object this[string name]
        {
            get
            {
                for (int i = 0; i < _set.Names.Length; i++)
                    if (string.Equals(_set.Names[i], name, StringComparison.OrdinalIgnoreCase))
                        return this[i];
                throw new IndexOutOfRangeException(name);
            }
        }

        /// <summary>
        /// Does nothing here because the rows are already in memory, whereas a real SqlDataReader
        /// closes its open result stream.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
