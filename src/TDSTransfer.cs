/*
 * Works out the tax retained on a member's transfer, stores transfer records and reads them back
 * for a date range. ComputeRetainedAmount must run before Save, since Save writes whatever
 * AmountRetained holds; Find turns each row into an object through Hydrate.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
namespace PokerGameServer
{
  public class TDSTransfer
  {
    public int Id { get; set; }
    public int IdMember { get; set; }
    public DateTime Date { get; set; }
    public long AmountTransfer { get; set; }
    public long AmountRetained { get; set; }

    /// <summary>
    /// Does nothing for a zero or negative transfer. Otherwise it finds the member's latest row
    /// with a positive transfer and sums the transfers of rows after it; by that filter, those rows
    /// all hold zero or less.
    /// </summary>
    public void ComputeRetainedAmount()
    {
      if (AmountTransfer > 0)
      {
        var id = Sql.DbNullToInt(Sql.ExecuteScalar(string.Format("select top 1 id from TDSTransfer where  idMember = {0} and AmountTransfer > 0 order by id desc", IdMember)));
        var previousTransfers = Sql.DbNullToInt64(Sql.ExecuteScalar(string.Format("select sum(AmountTransfer)  from TDSTransfer where idMember = {0} and id > {1}", IdMember, id)));
        //we cannot deduce more than what we transferred
        AmountRetained = ComputeAmountToRetained(AmountTransfer + previousTransfers);
        // Example: a transfer of 1000 plus a later sum of -200 gives 800; at a percentage of 0.3
        // that is 240 before rounding, and Math.Min keeps the result at most equal to the 1000
        // transferred.
        if (AmountRetained > 0)
          AmountRetained = Math.Min(AmountRetained, AmountTransfer);
      }
    }

    /// <summary>
    /// Totals under Settings.TDSTaxFree give 0; from that point the whole total is taxed at
    /// Settings.TDSTaxPercentage, truncated to long, then rounded by Formatting.GameRounding in
    /// INR.
    /// </summary>
    public static long ComputeAmountToRetained(long totalTransfer)
    {
      if (totalTransfer < Settings.TDSTaxFree)
        return 0;
      return Formatting.GameRounding(Currency.INR, false, (long)(totalTransfer * Settings.TDSTaxPercentage));
    }
    private void Hydrate(SqlDataReader dr)
    {
      Id = (int)dr["Id"];
      IdMember = (int)dr["IdMember"];
      AmountTransfer = (long)dr["AmountTransfer"];
      AmountRetained = (long)dr["AmountRetained"];
      Date = Sql.DbNullToDateTime(dr["date"]);
    }

    public void Save()
    {
      using (var conn = Sql.GetConnection())
      {
        var cmd = new SqlCommand("insert into TDSTransfer (idMember, AmountTransfer, AmountRetained) values (@pIdMember, @pAmountTransfer, @pAmountRetained); select @@identity", conn);
        cmd.Parameters.Add("@pIdMember", SqlDbType.Int).Value = IdMember;
        cmd.Parameters.Add("@pAmountTransfer", SqlDbType.BigInt).Value = AmountTransfer;
        cmd.Parameters.Add("@pAmountRetained", SqlDbType.BigInt).Value = AmountRetained;
        Id = Sql.DbNullToInt(cmd.ExecuteScalar());
      }
    }

    public static List<TDSTransfer> Find(DateTime from, DateTime to)
    {
      var res = new List<TDSTransfer>();
      using (var conn = Sql.GetConnection())
      {
        var cmd = new SqlCommand("Select * from TDSTransfer where date > @pfrom and date < @pto", conn);
        cmd.Parameters.Add("@pFrom", SqlDbType.DateTime).Value = from;
        cmd.Parameters.Add("@pTo", SqlDbType.DateTime).Value = to;
        using (var dr = cmd.ExecuteReader())
        {
          while (dr.Read())
          {
            var record = new TDSTransfer();
            record.Hydrate(dr);
            res.Add(record);
          }
        }
      }
      return res;
    }
  }
}
