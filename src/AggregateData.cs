/*
 * Records and reads per-day totals in the AggregateData table, one row per member, type, day and,
 * when given, currency. Add folds an amount into that day's row on a background task, updating the
 * row or inserting it when none exists. The read methods build a list of WHERE conditions and
 * parameters. They then sum amounts, count distinct members, or group the sums by date or by
 * member. A member id filters either on that member alone or on every id in the table that
 * Member.GetPointOfViewTmpDb names for it. TypeDescription, GetUrl and GetLink turn a type into a
 * label and, where a page exists, an HTML link.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace PokerGameServer
{
	public static class AggregateData
	{
		private static readonly object LockAggregateDataInsert = new object();

		public const int OffsetForHtml5AggregateDataType = 1000;

		/// <summary>
		/// Zero amounts are dropped before any work is done. A missing date defaults to the current
		/// UTC time, which passes through DateTimeToLocalTime and is sent as a SQL date, so the
		/// time of day is lost. Every amount for the same member, type and day (and currency, if
		/// given) therefore accumulates into one row.
		/// </summary>
		public static void Add(int idMember, AggregateType type, long amt, Currency? currency = null,
			DateTime? date = null)
		{
			if (amt == 0)
				return;
			if (!date.HasValue)
				date = DateTime.UtcNow;
			// The write runs on a thread-pool task with its own connection; Add returns before it
			// runs, and the caller never sees its outcome or any error it raises.
			Task.Run(() =>
			{
				using (var conn = Sql.GetConnection())
				{
					var cmdUpdate = new SqlCommand();
					cmdUpdate.Connection = conn;
					// The serializable hint keeps the update's key-range lock until commit, so a
					// concurrent add for the same key waits rather than also inserting a row.
					// Without a currency, the update matches on member, type and date only, and
					// the insert leaves currency unset.
					if (!currency.HasValue)
						cmdUpdate.CommandText = @"
	begin tran 
		update AggregateData with (serializable) set amount = amount + @pamount where idMember = @pIdMember and type = @pType and date = @pDate;
		if @@rowcount = 0
		    insert into AggregateData (idmember, date, type, amount) values (@pIdMember, @pDate, @pType, @pAmount)
	commit tran";
					else
						cmdUpdate.CommandText = @"
	begin tran 
		update AggregateData with (serializable) set amount = amount + @pamount where idMember = @pIdMember and type = @pType and date = @pDate and currency = @pCurrency;
		if @@rowcount = 0
		    insert into AggregateData (idmember, date, type, amount, currency) values (@pIdMember, @pDate, @pType, @pAmount, @pCurrency)
	commit tran";
					cmdUpdate.Parameters.Add("@pIdMember", SqlDbType.Int).Value = idMember;
					cmdUpdate.Parameters.Add("@pDate", SqlDbType.Date).Value = date.Value.DateTimeToLocalTime();
					cmdUpdate.Parameters.Add("@pType", SqlDbType.Int).Value = (int) type;
					cmdUpdate.Parameters.Add("@pAmount", SqlDbType.BigInt).Value = amt;
					cmdUpdate.Parameters.Add("@pCurrency", SqlDbType.Int)
						.Value = !currency.HasValue ? DBNull.Value : (object) (int) currency;
					cmdUpdate.ExecuteNonQuery();
				}
			});
		}

		/// <summary>
		/// Returns summed amounts per day for one type. For the types listed in differentByPlayer,
		/// only rows under the point-of-view member's own id are read. For every other type, rows
		/// of all ids in that member's point-of-view table are summed. Currency filters unless it
		/// is null or the type is currency independent.
		/// </summary>
		public static Dictionary<DateTime, long> GetByDate(AggregateType type, int idPointOfView, Currency? currency = null)
		{
			var differentByPlayer = type == AggregateType.RingRakeReceive || type == AggregateType.RingRakeShare ||
			                        type == AggregateType.TourFeesReceive || type == AggregateType.TourFeesShare ||
			                        type == AggregateType.GiftValueRedeemCost || type == AggregateType.GiftRakeBackRedeemCost ||
			                        type == AggregateType.TokenValueRedeemCost || type == AggregateType.TourFreeRollCost ||
			                        type == AggregateType.TourGuaranteedCost;

			var results = new Dictionary<DateTime, long>();
			using (var conn = Sql.GetConnection())
			{
				var cmd = new SqlCommand(null, conn);
				var where = new List<string>();
				where.Add("type = @pType");
				cmd.Parameters.Add("@pType", SqlDbType.Int).Value = (int) type;
				if (currency != null && !CurrencyIndependent(type))
				{
					where.Add("currency = @pCurrency");
					cmd.Parameters.Add("@pCurrency", SqlDbType.Int).Value = (int) currency;
				}

				if (!differentByPlayer)
					where.Add(string.Format("idMember in (select id from {0} (nolock))",
						Member.GetPointOfViewTmpDb(idPointOfView)));
				else
				{
					where.Add("idMember = @pIdMember");
					cmd.Parameters.Add("@pIdMember", SqlDbType.Int).Value = idPointOfView;
				}
				// Grouping by date makes each date appear once, so results.Add below never meets a
				// duplicate key; for example, rows (day1, 5) and (day1, 3) give day1 → 8.
				cmd.CommandText = string.Format(@"SELECT date, sum(amount) as amount
  FROM [AggregateData] (nolock) where {0}
  group by date", string.Join(" and ", where));
				using (var rd = cmd.ExecuteReader())
					while (rd.Read())
					{
						var d = (long) rd["amount"];
						// The free-roll cost sum is returned negated, so a summed 8 becomes -8.
						if (type == AggregateType.TourFreeRollCost)
							d = -d;
						results.Add((DateTime) rd["date"], d);
					}
			}
			return results;
		}

		/// <summary>
		/// Login and registration counts are read across all currencies even when a currency is
		/// passed to GetByDate or _Find.
		/// </summary>
		private static bool CurrencyIndependent(AggregateType type)
		{
			return type == AggregateType.LoginNb || type == AggregateType.NewMemberNb;
		}

		public static string GetLink(AggregateType type)
		{
			return GetLink(type, TypeDescription(type));
		}

		/// <summary>
		/// Returns null for blank text, the bare text when the type has no page, and otherwise an
		/// anchor wrapping the text.
		/// </summary>
		private static string GetLink(AggregateType type, string text)
		{
			if (string.IsNullOrWhiteSpace(text))
				return null;
			var url = GetUrl(type);
			if (string.IsNullOrWhiteSpace(url))
				return text;
			return string.Format("<a href=\"{0}\">{1}</a>", url, text);
		}

		/// <summary>
		/// Maps a type to a relative page path. Transaction pages carry the TransactionLineType
		/// number in transType. Types without a case return null, which GetLink turns into plain
		/// text.
		/// </summary>
		private static string GetUrl(AggregateType type)
		{
			switch (type)
			{
				case AggregateType.DepositNb:
				case AggregateType.DepositAmt:
				case AggregateType.WithdrawalNb:
				case AggregateType.WithdrawalAmt:
					return "/deposits/";
				case AggregateType.LoginNb:
					return "/login-history/";
				case AggregateType.NewMemberNb:
					return "/players/";
				case AggregateType.RingHandPlayerNb:
				case AggregateType.RingBetAmt:
				case AggregateType.RingWinLoss:
				case AggregateType.RingRakePaid:
					return "/hands-played/?type=1";
				case AggregateType.TourHandPlayerNb:
					return "/hands-played/?type=2";
				case AggregateType.TourFreeRollCost:
					return "/transactions/?transType=" + (int) TransactionLineType.CostFreeRoll;
				case AggregateType.TourGuaranteedCost:
					return "/transactions/?transType=" + (int) TransactionLineType.TourGuaranteedCost;
				case AggregateType.TourNb:
				case AggregateType.TourFeesPaid:
				case AggregateType.TourBuyInAmt:
					return "/tournaments/";
				case AggregateType.RingRakeReceive:
				case AggregateType.RingRakeShare:
				case AggregateType.TourFeesReceive:
				case AggregateType.TourFeesShare:
					return "/income/";
				case AggregateType.TokenValueReceived:
				case AggregateType.TokenValueRedeemCost:
					return "/transactions/?transType=" + (int) TransactionLineType.TokenValueBuyOut;
				case AggregateType.TokenValueRedeemed:
					return "/transactions/?transType=" + (int) TransactionLineType.TokenValueBuyIn;
				case AggregateType.GiftValueReceived:
				case AggregateType.GiftValueRedeemCost:
				case AggregateType.GiftValueRedeemed:
					return "/transactions/?transType=" + (int) TransactionLineType.GiftValueBuyIn;
				case AggregateType.GiftRakeBackReceived:
				case AggregateType.GiftRakeBackRedeemCost:
				case AggregateType.GiftRakeBackRedeemed:
					return "/transactions/?transType=" + (int) TransactionLineType.GiftRakeBackBuyIn;
				default:
					return null;
			}
		}

		/// <summary>
		/// Unlisted types fall back to the enum name, so the result is never blank and
		/// GetLink(type) always has text to show.
		/// </summary>
		public static string TypeDescription(AggregateType type)
		{
			switch (type)
			{
				case AggregateType.DepositNb:
					return "Number of deposits";
				case AggregateType.DepositAmt:
					return "Deposits amount";
				case AggregateType.WithdrawalNb:
					return "Number of withdrawals";
				case AggregateType.WithdrawalAmt:
					return "Withdrawal Amount";
				case AggregateType.NewMemberNb:
					return "New registrations";
				case AggregateType.LoginNb:
					return "Number of Logins";
				case AggregateType.RingHandPlayerNb:
					return "Number of player-hand (ring)";
				case AggregateType.RingBetAmt:
					return "Amount bet (ring)";
				case AggregateType.RingRakePaid:
					return "Amount paid in rake (ring)";
				case AggregateType.RingRakeReceive:
					return "Rake received (ring)";
				case AggregateType.RingRakeShare:
					return "Rake given to agents (ring)";
				case AggregateType.RingWinLoss:
					return "Player profit or loss (ring)";
				case AggregateType.TourNb:
					return "Number of tournaments";
				case AggregateType.TourHandPlayerNb:
					return "Number of Hands (tournaments)";
				case AggregateType.TourWinLoss:
					return "Profit and Loss in tournament";
				case AggregateType.TourFeesPaid:
					return "Fees paid for tournaments";
				case AggregateType.TourFeesReceive:
					return "Fees received from tournaments";
				case AggregateType.TourFeesShare:
					return "Tournament fees given to agents";
				case AggregateType.TourFreeRollCost:
					return "House fees to run the freeroll";
				case AggregateType.TourGuaranteedCost:
					return "House fees to run the guarantied";
				case AggregateType.TourBuyInAmt:
					return "Tournaments buy-in";
				case AggregateType.GiftValueReceived:
					return "Bonuses received by a player";
				case AggregateType.GiftValueRedeemCost:
					return "Bonuses redeemed (use)";
				case AggregateType.GiftValueRedeemed:
					return "Bonuses used by the player";
				case AggregateType.GiftRakeBackReceived:
					return "Rakeback bonuses given to a player";
				case AggregateType.GiftRakeBackRedeemCost:
					return "Rakeback bonus redeemed (converted)";
				case AggregateType.GiftRakeBackRedeemed:
					return "Rakeback bonuses used by the player";
				case AggregateType.TokenValueReceived:
					return "Token received by a player";
				case AggregateType.TokenValueRedeemCost:
					return "Token redeemed (use)";
				case AggregateType.TokenValueRedeemed:
					return "Token used";
				default:
					return type.ToString();
			}
		}

		/// <summary>
		/// nbDays becomes an inclusive lower bound through GetSince, with no upper bound. Recursive
		/// means idMember selects every id in its point-of-view table rather than the member alone.
		/// </summary>
		public static long FindRecursive(AggregateType type, Currency? currency, int idMember, int nbDays)
		{
			return FindRecursive(type, currency, idMember, GetSince(nbDays));
		}

		public static long FindRecursive(AggregateType type, Currency? currency, int idMember,
			DateTime? from = null, DateTime? to = null)
		{
			return _Find(type, currency, idMember, from, to, true);
		}

		public static long Find(AggregateType type, Currency? currency, int idMember, int nbDays)
		{
			return Find(type, currency, idMember, GetSince(nbDays));
		}

		/// <summary>
		/// idMember 0 means all members; a null from or to leaves that side of the date range open.
		/// </summary>
		public static long Find(AggregateType type, Currency? currency = null, int idMember = 0, DateTime? from = null, DateTime? to = null)
		{
			return _Find(type, currency, idMember, from, to, false);
		}

		/// <summary>
		/// Counts distinct members having rows of any of the given types. Passing type 0 makes
		/// _Find build an OR list from types, and recursive is set, so a nonzero idMember covers
		/// its whole point-of-view table.
		/// </summary>
		public static long FindCountDistinct(Currency? currency = null, int idMember = 0, DateTime? @from = null, DateTime? to = null, params AggregateType[] types)
		{
			return _Find((AggregateType) 0, currency, idMember, from, to, true, true, types);
		}

		private static long _Find(AggregateType type, Currency? currency = null, int idMember = 0,
			DateTime? from = null, DateTime? to = null, bool recursive = false,
			bool returnCountDistinct = false, params AggregateType[] types)
		{
			using (var conn = Sql.GetConnection())
			{
				var cmd = new SqlCommand(String.Empty, conn);
				var where = new List<string>();
				// Type 0 means no single type: the condition becomes an OR over the types array,
				// with the values written into the SQL text rather than as parameters. For types
				// with values 3 and 5 this gives ( type = 3 or  type = 5).
				if ((int) type != 0)
				{
					where.Add("type = @pType");
					cmd.Parameters.Add("@pType", SqlDbType.Int).Value = (int) type;
				}
				else
					where.Add(string.Format("({0})",
						string.Join(" or ", types.Select(t => " type = " + (int) t))));

				// With type 0, CurrencyIndependent is false, so a given currency is always applied
				// in the list form.
				if (currency != null && !CurrencyIndependent(type))
				{
					where.Add("currency = @pCurrency");
					cmd.Parameters.Add("@pCurrency", SqlDbType.Int).Value = (int) currency;
				}
				if (idMember != 0)
				{
					if (recursive)
						where.Add(string.Format("idmember in (select id from {0})",
							Member.GetPointOfViewTmpDb(idMember)));
					else
					{
						where.Add("idMember = @pIdMember");
						cmd.Parameters.Add("@pIdMember", SqlDbType.Int).Value = idMember;
					}
				}
				// Both date bounds are inclusive and are compared as SQL dates, so any time of day
				// in from or to is dropped.
				if (from != null)
				{
					where.Add("date >= @pDateFrom");
					cmd.Parameters.Add("@pDateFrom", SqlDbType.Date).Value = from.Value;
				}
				if (to != null)
				{
					where.Add("date <= @pDateTo");
					cmd.Parameters.Add("@pDateTo", SqlDbType.Date).Value = to.Value;
				}
				// Count mode counts members, not rows, so a member with many days or types in
				// range counts once.
				if (returnCountDistinct)
					cmd.CommandText = "select count(distinct(idMember))";
				else
					cmd.CommandText = "select sum(amount)";
				cmd.CommandText += " from AggregateData (nolock) where " + string.Join(" and ",
					where);
				// A sum over no rows is DBNull, so it goes through DbNullToInt64.
				return cmd.ExecuteScalar().DbNullToInt64();
			}
		}

		/// <summary>
		/// Totals amounts per member for the listed types, one currency and an inclusive date
		/// range. Grouping by idmember gives one row per member, so the dictionary keys never
		/// collide. Members with no matching rows are absent from the result rather than mapped to
		/// zero.
		/// </summary>
		public static Dictionary<int, long> FindByCustomer(Currency currency, DateTime from, DateTime to,
			params AggregateType[] types)
		{
			using (var conn = Sql.GetConnection())
			{
				var cmd = new SqlCommand(String.Empty, conn);
				var where = new List<string>();
				
				where.Add(string.Format("({0})",
						string.Join(" or ", types.Select(t => " type = " + (int)t))));
				where.Add("currency = @pCurrency");
				cmd.Parameters.Add("@pCurrency", SqlDbType.Int).Value = (int)currency;
				where.Add("date >= @pDateFrom");
				cmd.Parameters.Add("@pDateFrom", SqlDbType.Date).Value = @from;
				where.Add("date <= @pDateTo");
				cmd.Parameters.Add("@pDateTo", SqlDbType.Date).Value = to;
				cmd.CommandText = " select idMember, sum(amount) as total from AggregateData (nolock) where " + string.Join(" and ",
					where) + " group by idmember";

                var playerTotal = new Dictionary<int, long>();

                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        playerTotal.Add(rd[0].DbNullToInt(), rd[1].DbNullToInt64());
                return playerTotal;
            }
		}



		/// <summary>
		/// Zero means no lower bound. Otherwise the range ends today inclusive, counting back from
		/// Util.DateNowLocal: nbDays 1 gives today only, and nbDays 7 gives today and the six days
		/// before.
		/// </summary>
		private static DateTime? GetSince(int nbDays)
		{
			if (nbDays == 0)
				return null;
			return  Util.DateNowLocal.AddDays(-(nbDays-1));

		}
	}
}
