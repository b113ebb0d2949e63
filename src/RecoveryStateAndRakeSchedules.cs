/*
 * Defines the snapshots that let a ring table and its seated players be restored after the game
 * loop fails, plus two rate schedules. RingTableState is serialized with protobuf-net into the
 * RecoveryRing table, keyed by Summary.Id. SaveToDatabase upserts the blob, FindAll reads back
 * every stored table, and Delete removes one. The DataMember Order values serve as protobuf field
 * numbers, so changing them makes blobs already stored decode wrongly. RakeSchedule maps a stake
 * and a table size to a rake percentage and a cap.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Runtime.Serialization;
using ProtoBuf;
using System.IO;

namespace PokerGameServer
{
  /// <summary>
  /// player state to recover after game loop crash
  /// </summary>
  [DataContract]
  public class PlayerState
  {
    [DataMember(Order = 1)]
    public int Id { get; set; }
    [DataMember(Order = 2)]
    public long Chips { get; set; }
    [DataMember(Order = 3)]
    public int EntryWithTokenId { get; set; }
    [DataMember(Order = 4)]
    public int NbRebuy { get; set; }
    [DataMember(Order = 5)]
    public int NbAddOn { get; set; }
    [DataMember(Order = 6)]
    public int EndingPosition { get; set; }
    [DataMember(Order = 7)]
    public long EndingPrize { get; set; }
    [DataMember(Order = 8)]
    public DateTime DateOut { get; set; }
    [DataMember(Order = 9)]
    public byte Rank { get; set; }
  }

  /// <summary>
  /// Each of Bronze, Silver and Gold has a max amount, and there are four percentages, the fourth
  /// being Platinum. The Order numbers jump from 3 to 10 between the two groups.
  /// </summary>
  [DataContract]
  public class RakebackSchedule
  {
    [DataMember(Order = 1)]
    public long BronzeMax { get; set; }

    [DataMember(Order = 2)]
    public long SilverMax { get; set; }

    [DataMember(Order = 3)]
    public long GoldMax { get; set; }

    [DataMember(Order = 10)]
    public decimal BronzePercentage { get; set; }
    [DataMember(Order = 11)]
    public decimal SilverPercentage { get; set; }

    [DataMember(Order = 12)]
    public decimal GoldPercentage { get; set; }

    [DataMember(Order = 13)]
    public decimal PlatinumPercentage { get; set; }
  }

  [DataContract]
  public class RakeSchedule
  {
    /// <summary>
    /// Bounds of the player-count buckets: 2 or fewer players, 3 to 4 players, and 5 or more.
    /// </summary>
    const int Player2 = 2;
    const int Player5 = 5;

    [DataMember]
    public long StakeMaxMicro { get; set; }

    [DataMember]
    public long StakeMaxSmall { get; set; }

    [DataMember]
    public long StakeMaxMed { get; set; }

    [DataMember]
    public double PercentageMicro { get; set; }

    [DataMember]
    public double PercentageSmall { get; set; }

    [DataMember]
    public double PercentageMed { get; set; }

    [DataMember]
    public double PercentageHigh { get; set; }

    [DataMember]
    public long Cap2Micro { get; set; }

    [DataMember]
    public long Cap2Small { get; set; }

    [DataMember]
    public long Cap2Med { get; set; }

    [DataMember]
    public long Cap2High { get; set; }

    [DataMember]
    public long Cap3Micro { get; set; }

    [DataMember]
    public long Cap3Small { get; set; }

    [DataMember]
    public long Cap3Med { get; set; }

    [DataMember]
    public long Cap3High { get; set; }

    [DataMember]
    public long Cap5Micro { get; set; }

    [DataMember]
    public long Cap5Small { get; set; }

    [DataMember]
    public long Cap5Med { get; set; }

    [DataMember]
    public long Cap5High { get; set; }

    /// <summary>
    /// Picks a stake tier by testing the small blind against StakeMaxMicro, StakeMaxSmall and
    /// StakeMaxMed in that order with a strict less-than, and falls back to High. It then picks the
    /// cap for the player bucket within that tier. The thresholds must ascend, or a later tier can
    /// never be reached. Example: with StakeMaxMicro 10 and StakeMaxSmall 50, a blind of 10 at a
    /// 4-player table skips Micro and matches Small, so cap becomes Cap3Small and the method
    /// returns PercentageSmall.
    /// </summary>
    public double GetRakePercentage(long stakeSmallBlind, int nbPlayer, out long cap)
    {
      if (stakeSmallBlind < StakeMaxMicro)
      {
        if (nbPlayer <= Player2)
        {
          cap = Cap2Micro;
        }
        else if (nbPlayer < Player5)
        {
          cap = Cap3Micro;
        }
        else
        {
          cap = Cap5Micro;
        }

        return PercentageMicro;
      }

      if (stakeSmallBlind < StakeMaxSmall)
      {
        if (nbPlayer <= Player2)
        {
          cap = Cap2Small;
        }
        else if (nbPlayer < Player5)
        {
          cap = Cap3Small;
        }
        else
        {
          cap = Cap5Small;
        }

        return PercentageSmall;
      }

      if (stakeSmallBlind < StakeMaxMed)
      {
        if (nbPlayer <= Player2)
        {
          cap = Cap2Med;
        }
        else if (nbPlayer < Player5)
        {
          cap = Cap3Med;
        }
        else
        {
          cap = Cap5Med;
        }

        return PercentageMed;
      }

      // Reached only when the blind is at least StakeMaxMed.
      if (nbPlayer <= Player2)
      {
        cap = Cap2High;
      }
      else if (nbPlayer < Player5)
      {
        cap = Cap3High;
      }
      else
      {
        cap = Cap5High;
      }

      return PercentageHigh;
    }
  }

  /// <summary>
  /// table state to recover after game loop crash
  /// </summary>
  [DataContract]
  public class RingTableState
  {
    [DataMember(Order = 3)]
    public int IdTemplate { get; set; }

    [DataMember(Order = 1)]
    public TableSummary Summary { get; set; }

    [DataMember(Order = 2)]
    public List<PlayerState> Players { get; set; }

    public void Delete()
    {
      // Uses Summary.Id as the row key, the same key SaveToDatabase writes, so Summary must be
      // set.
      Delete(Summary.Id);
    }

    public static void Delete(int id)
    {
      Sql.ExectSQL("delete from RecoveryRing where id = " + id);
    }

    /// <summary>
    /// Deserializes every stored row into the list. A blob that cannot be read throws and aborts
    /// the whole load.
    /// </summary>
    public static IEnumerable<RingTableState> FindAll()
    {
      List<RingTableState> tables = new List<RingTableState>();
      using (SqlConnection dbConn = Sql.GetConnection())
      {
        SqlCommand commandSelect = new SqlCommand("select data from RecoveryRing", dbConn);
        using (var dr = commandSelect.ExecuteReader())
        {
          while (dr.Read())
          {
            MemoryStream stream = new MemoryStream((byte[])dr[0]);
            tables.Add(Serializer.Deserialize<RingTableState>(stream));
          }
        }
      }
      return tables;
    }

    public void SaveToDatabase()
    {
      using (SqlConnection dbConn = Sql.GetConnection())
      {
        // Updates first and inserts only when no row changed, so a table saved repeatedly keeps a
        // single row.
        SqlCommand commandSelect = new SqlCommand(
@"update RecoveryRing set data = @pData where id = @pId; 
        if @@rowcount = 0
          insert into recoveryRing (id, data) values (@pId, @pData)", dbConn);

        commandSelect.Parameters.Add("@pId", SqlDbType.Int).Value = Summary.Id;

        MemoryStream stream = new MemoryStream();
        // Serializes the whole object, including Summary and Players, into the buffer whose bytes
        // become the data column.
        ProtoBuf.Serializer.Serialize(stream, this);
        commandSelect.Parameters.Add("@pData", SqlDbType.VarBinary).Value = stream.ToArray();

        commandSelect.ExecuteNonQuery();
      }
    }
  }
}
