// Stand-in for System.Data.SqlClient over SQLite (Mono.Data.Sqlite): parameters, matched by name without regard to case.
using System.Collections.Generic;

namespace System.Data.SqlClient
{
    public sealed class SqlParameter
    {
        public string ParameterName { get; set; }
        public SqlDbType SqlDbType { get; set; }
        public object Value { get; set; }
        internal bool HasType;
    }

    public sealed class SqlParameterCollection
    {
        internal readonly List<SqlParameter> Items = new List<SqlParameter>();

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            var p = new SqlParameter { ParameterName = parameterName, SqlDbType = sqlDbType, HasType = true };
            Items.Add(p);
            return p;
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            var p = new SqlParameter { ParameterName = parameterName, Value = value };
            Items.Add(p);
            return p;
        }

        internal SqlParameter Find(string name)
        {
            name = name.TrimStart('@');
            return Items.Find(p => string.Equals(p.ParameterName.TrimStart('@'), name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
