/*
 * Writes one row to LogsGeneric with a type, an optional member id, two numbers and free text,
 * then echoes the text to the console.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace PokerGameServer
{
    public static class LogGeneric
    {
        public static void Log(string text, GenericLogType type, int idMember = 0, long value1 = 0, long value2 = 0)
        {
            // Every exception is swallowed, so logging never fails the caller. If the insert
            // throws, the console line is skipped too.
            try
            {
                using (var conn = Sql.GetConnection())
                {
                    var comm = new SqlCommand("insert into LogsGeneric (idMember, type, value1, value2, text) values (@pidMember, @pType, @pvalue1, @pvalue2, @ptext)", conn);
                    comm.Parameters.Add("@pIdMember", SqlDbType.Int).Value = Sql.ToDbNull(idMember);
                    comm.Parameters.Add("@pType", SqlDbType.Int).Value = (int)type;
                    comm.Parameters.Add("@pvalue1", SqlDbType.BigInt).Value = Sql.ToDbNull(value1);
                    comm.Parameters.Add("@pvalue2", SqlDbType.BigInt).Value = Sql.ToDbNull(value2);
                    comm.Parameters.Add("@ptext", SqlDbType.NText).Value = Sql.ToDbNull(text);
                    comm.ExecuteNonQuery();
                }
                Console.WriteLine(text);
            }
            catch (Exception)
            {
            }
        }
    }
}
