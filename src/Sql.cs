/*
 * Static helpers for SQL Server access that open connections from a lazily resolved connection
 * string, run formatted ad-hoc commands, and convert between CLR values and DBNull. The ToDbNull
 * overloads turn 0, empty strings and DateTime.MinValue into DBNull for parameters. Most DbNullTo
 * readers turn DBNull back into those same defaults, so such values round-trip.
 * ExecuteNonQueryAsync and AsyncCloseConnection connect through the command passed as async state.
 * WaitForSqlReady polls until a connection opens or an hour passes.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;

namespace PokerGameServer
{
    public static class Sql
    {
        /// <summary>
        /// Removes every space, square bracket and percent sign, and returns null for null. For
        /// example, "a b[c]%" becomes "abc".
        /// </summary>
        public static string SqlSafe(string input)
        {
            if (input == null) return null;
            return input.Replace(" ", "").Replace("[", "").Replace("]", "").Replace("%", "");
        }

        /// <summary>
        /// Stays null until the property is first read or explicitly set.
        /// </summary>
        static string _sqlConnectionString;

        /// <summary>
        /// Resolved once, from the configuration entry named SqlServer or else a local default with
        /// integrated security, which is announced on the console. The setter replaces it for all
        /// later connections.
        /// </summary>
        public static string SqlConnectionString
        {
            get
            {
                if (_sqlConnectionString == null)
                {
                    var connection = ConfigurationManager.ConnectionStrings["SqlServer"];
                    if (connection == null)
                    {
                        _sqlConnectionString = "server=localhost;database=top;Integrated Security=True";
                        Console.WriteLine("No connection string found, using default");
                    }
                    else
                        _sqlConnectionString = connection.ConnectionString;
                }

                return _sqlConnectionString;
            }
            set { _sqlConnectionString = value; }
        }

        /// <summary>
        /// The returned connection is already open. The caller owns it, and every caller in this
        /// file disposes it with using.
        /// </summary>
        public static SqlConnection GetConnection()
        {
            var connection = new SqlConnection(SqlConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Opens the connection before returning. The appended Async=true enables the Begin/End
        /// asynchronous command methods used by ExecuteNonQueryAsync.
        /// </summary>
        public static SqlConnection GetConnectionAsync()
        {
            var connection = new SqlConnection(SqlConnectionString + ";Async=true");
            connection.Open();
            return connection;
        }

        /// <summary>
        /// The args are placed into the query text with string.Format, so literal braces in the
        /// query must be doubled. Returns the affected row count. For example, "delete from t where
        /// id = {0}" with 5 runs "delete from t where id = 5".
        /// </summary>
        public static int ExectSQL(string query, params object[] args)
        {
            using (var cn = GetConnection())
            {
                var cm = new SqlCommand(string.Format(query, args), cn);
                return cm.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Formats the query the same way and returns the first column of the first row. The
        /// connection is disposed before the caller sees the value.
        /// </summary>
        public static object ExecuteScalar(string query, params object[] args)
        {
            using (var cn = GetConnection())
            {
                var cm = new SqlCommand(string.Format(query, args), cn);
                return cm.ExecuteScalar();
            }
        }

        /// <summary>
        /// Completion callback whose AsyncState must be the SqlCommand itself. EndExecuteNonQuery
        /// runs only while the connection is still open, and then the connection is closed. Any
        /// exception, including one raised by the command, is logged and not rethrown.
        /// </summary>
        public static void AsyncCloseConnection(IAsyncResult result)
        {
            try
            {
                var command = (SqlCommand)result.AsyncState;
                if (command.Connection != null && command.Connection.State == System.Data.ConnectionState.Open)
                {
                    command.EndExecuteNonQuery(result);
                }

                command.Connection?.Close();
            }
            catch (Exception e)
            {
                ExceptionLog.Log("SQL.AsyncCloseConnection", e, false);
            }
        }

        /// <summary>
        /// Returns without waiting. The command's connection must already be open, and
        /// AsyncCloseConnection closes it when the command finishes.
        /// </summary>
        public static void ExecuteNonQueryAsync(SqlCommand cm)
        {
            cm.BeginExecuteNonQuery(AsyncCloseConnection, cm);
        }

        /// <summary>
        /// Cached Type objects used for exact runtime-type comparisons in the DbNullTo readers.
        /// </summary>
        public static System.Type TypeOfInt32 = typeof(Int32);
        public static System.Type TypeOfDouble = typeof(Double);
        public static System.Type TypeOfDecimal = typeof(Decimal);
        public static System.Type TypeOfInt16 = typeof(Int16);
        public static System.Type TypeOfByte = typeof(Byte);

        /// <summary>
        /// A missing value becomes DBNull; otherwise the MinValue rule of the next overload
        /// applies.
        /// </summary>
        public static object ToDbNull(DateTime? dt)
        {
            if (!dt.HasValue) return DBNull.Value;

            return ToDbNull(dt.Value);
        }

        public static object ToDbNull(DateTime dt)
        {
            if (dt == DateTime.MinValue) return DBNull.Value;
            return dt;
        }

        /// <summary>
        /// Zero is sent as NULL, and any other value is passed through boxed. The long overload
        /// follows the same rule.
        /// </summary>
        public static object ToDbNull(int value)
        {
            if (value == 0) return DBNull.Value;
            return value;
        }

        public static object ToDbNull(long value)
        {
            if (value == 0) return DBNull.Value;
            return value;
        }

        /// <summary>
        /// Null and empty strings become NULL, while whitespace-only strings are kept.
        /// </summary>
        public static object ToDbNull(string value)
        {
            if (string.IsNullOrEmpty(value)) return DBNull.Value;
            return value;
        }

        /// <summary>
        /// NULL reads as 0.0 and a boxed decimal is converted. Any other type must be a boxed
        /// double for the final unboxing cast.
        /// </summary>
        public static double DbNullToDouble(object value)
        {
            if (value == null) return 0.0;
            if (value == DBNull.Value) return 0.0;
            if (value.GetType() == TypeOfDecimal) return (double)((decimal)value);

            return (double)value;
        }

        /// <summary>
        /// Extension on object that accepts int, double, decimal, short and byte boxes. Fractions
        /// truncate toward zero, so decimal 3.9 gives 3 and double -2.7 gives -2. Any other type
        /// goes through its ToString text into Int32.Parse.
        /// </summary>
        public static int DbNullToInt(this object value)
        {
            if (value == null) return 0;
            if (value == DBNull.Value) return 0;
            var type = value.GetType();
            if (type == TypeOfInt32) return (int)value;
            if (type == TypeOfDouble) return (int)((double)value);
            if (type == TypeOfDecimal) return (int)((decimal)value);
            if (type == TypeOfInt16) return (Int16)value;
            if (type == TypeOfByte) return (Byte)value;
            return Int32.Parse(value.ToString());
        }

        /// <summary>
        /// Accepts decimal, truncated toward zero, plus int and long boxes. Other types must unbox
        /// as long in the final cast.
        /// </summary>
        public static long DbNullToInt64(this object value)
        {
            if (value == null) return 0;
            if (value == DBNull.Value) return 0;
            var type = value.GetType();
            if (type == TypeOfDecimal) return (long)((decimal)value);
            if (type == TypeOfInt32) return (long)((int)value);

            return (long)value;
        }

        /// <summary>
        /// A byte is widened; otherwise the value must be a boxed short.
        /// </summary>
        public static Int16 DbNullToInt16(object value)
        {
            if (value == DBNull.Value) return 0;

            if (value.GetType() == TypeOfByte) return (Byte)value;

            return (Int16)value;
        }

        /// <summary>
        /// NULL becomes DateTime.MinValue, matching ToDbNull. Only the Kind is set to Utc; the
        /// clock value is unchanged.
        /// </summary>
        public static DateTime DbNullToDateTime(object value)
        {
            if (value == DBNull.Value || value == null) return DateTime.MinValue;
            return DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc);
        }

        /// <summary>
        /// Returns the first character, or a space for NULL or an empty string.
        /// </summary>
        public static char DbNullToChar(object value)
        {
            if (value == DBNull.Value)
                return ' ';

            string s = (string)value;

            if (s.Length >= 1)
                return s[0];
            else
                return ' ';
        }

        /// <summary>
        /// NULL becomes an empty string, the reverse of ToDbNull(string).
        /// </summary>
        public static string DbNullToString(object value)
        {
            if (value == DBNull.Value)
                return string.Empty;

            return (string)value;
        }

        public static bool DbNullToBool(object value)
        {
            if (value == DBNull.Value)
                return false;

            return (bool)value;
        }

        public static Decimal DbNullToDecimal(object value)
        {
            if (value == DBNull.Value)
                return Decimal.Zero;

            return (decimal)value;
        }

        public static Guid DbNullToGuid(object value)
        {
            if (value == DBNull.Value)
                return Guid.Empty;

            return (Guid)value;
        }

        public static TimeSpan DbNullToTimeSpan(object value)
        {
            if (value == DBNull.Value)
                return TimeSpan.Zero;

            return (TimeSpan)value;
        }

        /// <summary>
        /// Blocks the calling thread, retrying every two minutes until a connection opens. After an
        /// hour of failures it logs a critical entry and returns normally, so the caller carries on
        /// without any successful connection.
        /// </summary>
        public static void WaitForSqlReady()
        {
            DateTime startTime = DateTime.UtcNow;
            while (true)
            {
                Console.WriteLine("Connecting to the database...");

                // The hour is checked before each attempt, so an attempt can start just under an
                // hour in, and the method returns on the following pass.
                if (DateTime.UtcNow > startTime.AddHours(1))
                {
                    ExceptionLog.Log("Cannot connect to SQL in the last hour... critical failure!", new Exception(), false);
                    return;
                }

                try
                {
                    using (var cn = Sql.GetConnection())
                    {
                        // Leaving the using block disposes the test connection as the loop exits.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error to connect to the database: " + ex.Message);

                    System.Threading.Thread.Sleep(TimeSpan.FromMinutes(2));
                }
            }
        }
    }
}
