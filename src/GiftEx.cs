/*
 * Extension and static methods that store and read the gifts table, where each gift is an amount
 * credited to one member with a type, currency, optional expiration and providers text. Create
 * inserts a gift whose remaining amount equals its total and adds that total to the member's
 * aggregates, and SetNewBalance later overwrites the remaining amount. Select, Find and Delete
 * load or remove rows, with Hydrate turning each reader row into a Gift. GetTransactionType picks
 * the transaction line type that matches a gift's type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace PokerGameServer
{
    public static class GiftEx
    {
        /// <summary>
        /// Gift types without their own case here map to GiftOther.
        /// </summary>
        public static TransactionLineType GetTransactionType(this Gift gift)
        {
            switch (gift.Type)
            {
                case GiftType.OnSignup:
                    return TransactionLineType.GiftSignupBonus;
                case GiftType.OnDeposit:
                    return TransactionLineType.GiftDepositBonus;
                case GiftType.OnRakeBack:
                    return TransactionLineType.GiftRakeBackBonus;
                case GiftType.GrantDailyFreeRollFromProviderIdSkin:
                    return TransactionLineType.GiftFreeRolls;
                case GiftType.ForTournamentSatellite:
                    return TransactionLineType.TournamentSatellite;
                default:
                    return TransactionLineType.GiftOther;
            }
        }

        /// <summary>
        /// Create a new gift using this member information (it does NOT create the transaction or update the member's balance)
        /// </summary>
        /// <param name="gift"></param>
        public static void Create(this Gift gift)
        {
            // Both the object and the new row start fully unspent, since the same @pamount
            // parameter fills amountTotal and AmountRemaining.
            gift.AmountRemaining = gift.AmountTotal;
            using (var conn = Sql.GetConnection())
            {
                var comm = new SqlCommand(@"insert into gifts (idMember, type, data, currency, amountTotal, AmountRemaining, Expiration, Providers)
        values (@pidMember, @ptype, @pdata, @pcurrency, @pamount, @pamount, @pExpiration, @pProviders); select @@identity", conn);
                comm.Parameters.Add("@pIdMember", SqlDbType.Int).Value = gift.IdMember;
                comm.Parameters.Add("@pType", SqlDbType.Int).Value = gift.Type;
                comm.Parameters.Add("@pData", SqlDbType.Int).Value = gift.Data;
                comm.Parameters.Add("@pCurrency", SqlDbType.Int).Value = gift.Currency;
                comm.Parameters.Add("@pAmount", SqlDbType.BigInt).Value = gift.AmountTotal;
                comm.Parameters.Add("@pExpiration", SqlDbType.DateTime).Value = Sql.ToDbNull(gift.Expiration);
                comm.Parameters.Add("@pProviders", SqlDbType.VarChar).Value = gift.ProvidersStr;
                // The new id comes from @@identity in the same batch.
                gift.Id = Sql.DbNullToInt(comm.ExecuteScalar());
            }

            // The amount is also added to the member's aggregate totals. The counter depends on
            // the gift type, with GiftValueReceived as the fallback.
            AggregateType agg;
            switch (gift.Type)
            {
                case GiftType.OnRakeBack:
                    agg = AggregateType.GiftRakeBackReceived;
                    break;
                case GiftType.ForTournamentSatellite:
                    agg = AggregateType.TokenValueReceived;
                    break;
                default:
                    agg = AggregateType.GiftValueReceived;
                    break;
            }

            // This runs only after the insert returns, so a failed insert throws before any
            // aggregate is added.
            AggregateData.Add(gift.IdMember, agg, gift.AmountTotal, gift.Currency);
        }

        /// <summary>
        /// Only AmountRemaining changes: the caller supplies the new value, and the total stays as
        /// created.
        /// </summary>
        public static void SetNewBalance(this Gift gift, long newBalance)
        {
            using (var conn = Sql.GetConnection())
            {
                var comm = new SqlCommand("update gifts set  AmountRemaining = @pamount where id = @pId", conn);
                comm.Parameters.Add("@pAmount", SqlDbType.BigInt).Value = newBalance;
                comm.Parameters.Add("@pId", SqlDbType.Int).Value = gift.Id;
                comm.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns null when no row has this id.
        /// </summary>
        public static Gift Select(int idGift)
        {
            using (var conn = Sql.GetConnection())
            {
                var comm = new SqlCommand("select * from gifts (nolock) where id = @pId", conn);
                comm.Parameters.Add("@pId", SqlDbType.Int).Value = idGift;

                using (var dr = comm.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        var gift = new Gift();
                        gift.Hydrate(dr);
                        return gift;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Only gifts with something left to spend are returned, so gifts with AmountRemaining of 0
        /// are skipped.
        /// </summary>
        public static IEnumerable<Gift> Find(int idMember)
        {
            var gifts = new List<Gift>();
            
            using (var conn = Sql.GetConnection())
            {
                var comm = new SqlCommand("select * from gifts (nolock) where idmember = @pIdMember and AmountRemaining > 0", conn);
                comm.Parameters.Add("@pIdMember", SqlDbType.Int).Value = idMember;

                using (var dr = comm.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var gift = new Gift();
                        gift.Hydrate(dr);
                        gifts.Add(gift);
                    }
                }
            }

            return gifts;
        }

        /// <summary>
        /// A null Data or Expiration is read back as 0 or DateTime.MinValue (Create stores a
        /// MinValue expiration as null).
        /// </summary>
        private static void Hydrate(this Gift gift, SqlDataReader dr)
        {
            // Id, member, amounts, type, providers and currency are cast directly, so those
            // columns must be non-null.
            gift.Id = (int)dr["Id"];
            gift.IdMember = (int)dr["IdMember"];
            gift.AmountTotal = (long)dr["AmountTotal"];
            gift.AmountRemaining = (long)dr["AmountRemaining"];
            gift.Type = (GiftType)(int)dr["Type"];
            gift.ProvidersStr = (string)dr["Providers"];
            gift.Currency = (Currency)(int)dr["currency"];
            gift.Data = Sql.DbNullToInt(dr["data"]);
            gift.Expiration = Sql.DbNullToDateTime(dr["Expiration"]);
        }

        /// <summary>
        /// Writes the gift's text to deletedgift.txt under the web root before deleting. Any error
        /// in that step, including the lack of a current HTTP context, is logged through
        /// ExceptionLog, and the delete still runs.
        /// </summary>
        public static bool Delete(int idGift)
        {
            try
            {
                var gift = Select(idGift);
                if (gift != null)
                {
                    System.IO.File.AppendAllText(System.Web.HttpContext.Current.Server.MapPath("/deletedgift.txt"), string.Format("Bonus #{0} deleted for {1}" + Environment.NewLine, idGift, gift));
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("cannot log detail for deletion of gift #" + idGift, ex, false);
            }
            // Returns true when the delete removed at least one row, as reported by @@rowcount.
            return (int)Sql.ExecuteScalar("delete from gifts where id = {0}; select @@rowcount;", idGift) > 0;
        }
    }
}
