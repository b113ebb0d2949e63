/*
 * Records and queries member-to-member transfers, and models a per-currency trust reserve whose
 * figures compare the trust's own cash balance with what its players hold. AddTransfer inserts
 * transfer rows, and Transfer.Find reads them back through a where clause built from optional
 * filters. Trust.Select and Trust.Find both load rows through the shared SqlSelect query. Select
 * also loads summed history from TrustTransfers and the balance of the skin chip account.
 * IssueChips and ReturnedChips move chips on that account. AddDeposits and AddWithdraw log each
 * movement through TransferMoney, which records the prior balance before changing it.
 */
namespace PokerGameServer
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;

    /// <summary>
    /// One row of the transfers table: an Amount in one Currency moved from IdMemberFrom to
    /// IdMemberTo.
    /// </summary>
    public class Transfer
    {
        public int Id { get; set; }
        public int IdMemberFrom { get; set; }
        public int IdMemberTo { get; set; }
        public long Amount { get; set; }
        public Currency Currency { get; set; }
        public string Note { get; set; }
        public DateTime Date { get; set; }

        /// <summary>
        /// Copies the current reader row into the properties. Id, both member ids, Amount and
        /// currency are cast directly, so those columns must hold values. Note and Date go through
        /// the DbNull helpers instead.
        /// </summary>
        private void Hydrate(SqlDataReader dr)
        {
            this.Id = (int)dr["Id"];
            this.IdMemberFrom = (int)dr["IdMemberFrom"];
            this.IdMemberTo = (int)dr["IdMemberTo"];
            this.Amount = (long)dr["Amount"];
            this.Currency = (Currency)(int)dr["currency"];

            this.Note = Sql.DbNullToString(dr["Note"]);
            this.Date = Sql.DbNullToDateTime(dr["Date"]);
        }

        internal static int AddTransfer(int idMemberFrom, int idMemberTo, long amount, Currency currency, string note)
        {
            using (var conn = Sql.GetConnection())
            {
                SqlCommand cmd = new SqlCommand("insert into transfers (idMemberFrom, idMemberTo, amount, currency, note) values (@pIdMemberFrom, @pIdMemberTo, @pAmount, @pCurrency, @pNote); select @@identity", conn);
                cmd.Parameters.Add("@pIdMemberFrom", System.Data.SqlDbType.Int).Value = idMemberFrom;
                cmd.Parameters.Add("@pIdMemberTo", System.Data.SqlDbType.Int).Value = idMemberTo;
                cmd.Parameters.Add("@pAmount", System.Data.SqlDbType.BigInt).Value = amount;
                cmd.Parameters.Add("@pCurrency", System.Data.SqlDbType.Int).Value = (int)currency;
                cmd.Parameters.Add("@pNote", System.Data.SqlDbType.NVarChar).Value = Sql.ToDbNull(note);

                return Sql.DbNullToInt(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Each argument left at a non-default value adds one condition and its parameter, and all
        /// conditions are joined with "and". Currency.All, zero ids and null dates add nothing.
        /// idPointOfView is only used when idMember is 0. At most 2000 rows come back, highest id
        /// first.
        /// </summary>
        public static List<Transfer> Find(Currency currency, int idMember = 0, DateTime? dateFrom = null, DateTime? dateTo = null, int idPointOfView = 0)
        {
            using (var conn = Sql.GetConnection())
            {
                var filters = new List<string>();
                var cmd = new SqlCommand();
                cmd.Connection = conn;

                if (currency != Currency.All)
                {
                    filters.Add("currency = @pCurrency");
                    cmd.Parameters.Add("@pCurrency", System.Data.SqlDbType.Int).Value = (int)currency;
                }


                if (idMember != 0)
                {
                    filters.Add("(idMemberFrom = @pIdMember or idMemberTo = @pIdMember)");
                    cmd.Parameters.Add("@pIdMember", System.Data.SqlDbType.Int).Value = idMember;
                }
                else if (idPointOfView != 0)
                { 
                    // Matches transfers where either side belongs to the member set named by
                    // Member.GetPointOfViewTmpDb. That name is placed into the SQL text rather
                    // than bound as a parameter.
                    filters.Add("(idMemberFrom in (select id from " + Member.GetPointOfViewTmpDb(idPointOfView) + ") or idMemberTo in (select id from " + Member.GetPointOfViewTmpDb(idPointOfView) + "))");
                }

                if (dateFrom != null)
                {
                   // Both date bounds are strict, so a transfer dated exactly at dateFrom or
                   // dateTo is not returned.
                   filters.Add("date > @pDateFrom");
                    cmd.Parameters.Add("@pDateFrom", System.Data.SqlDbType.DateTime).Value = dateFrom.Value;
                }

                if (dateTo != null)
                {
                   filters.Add("date < @pDateTo");
                    cmd.Parameters.Add("@pDateTo", System.Data.SqlDbType.DateTime).Value = dateTo.Value;
                }

                // Keeps the "where" keyword valid when nothing was filtered; Find(Currency.All)
                // runs "where 1 = 1".
                if (filters.Count == 0) filters.Add("1 = 1");

                // Example: Find(c, idMember: 5) runs "select top 2000 * ... where currency =
                // @pCurrency and (idMemberFrom = @pIdMember or idMemberTo = @pIdMember) order by
                // id desc".
                cmd.CommandText = "select top 2000 * from transfers (nolock) where " + string.Join(" and ", filters) + " order by id desc";

                var transfers = new List<Transfer>();

                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var p = new Transfer();
                        p.Hydrate(dr);
                        transfers.Add(p);
                    }
                }

                return transfers;
            }
        }

    }

    /// <summary>
    /// Represent a right trust monitored account created per skin
    /// </summary>
    public class Trust
    {
        /// <summary>
        /// Floor passed through Formatting.ParseNumber with the trust's currency. It is compared
        /// with the Amt values in RequiredCashReserveAmt and WithdrawalAvailableAmt.
        /// </summary>
        public const int MinBalance = 500; // absolute min balance in cash?
        /// <summary>
        /// Output mode for most string properties below; WithdrawalThreshold uses URL mode instead.
        /// </summary>
        public const FormatingMode Format = FormatingMode.Export;

        private const string SqlSelect = @"select member.id, member.username, member.NbReferals, trusts.balance, trusts.minRatio, trusts.maxRatio,
(select sum(accounts.amount) from accounts where accounts.idMember in (select id from member where idTrust = trusts.idmember and type <= 16) and currency = @pCurrency and accounts.type <= 16) as PlayersBalance
 from member 
 left join trusts on trusts.idmember = member.id  and trusts.currency = @pCurrency";


        /// <summary>
        /// Id of the association in the DB
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public int Id { get; private set; }

        [System.Xml.Serialization.XmlIgnore]
        public string Username { get; private set; }

        /// <summary>
        /// Currency used
        /// </summary>
        private Currency Currency { get; set; }

        /// <summary>
        /// Total held by this trust's players, taken from the PlayersBalance subquery.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public long PlayersBalanceAmt { get; private set; } // old CurrentNumbers->PlayerBalance
        /// <summary>
        /// The trust's own balance, read from trusts.balance.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public long CashReserveAmt { get; set; }

        /// <summary>
        /// Min -  in %
        /// </summary>
        private int MinRatio { get; set; }

        /// <summary>
        /// Max - in %
        /// </summary>
        private int MaxRatio { get; set; }
        /// <summary>
        /// Set by Hydrate to NbReferals minus one.
        /// </summary>
        public int NbPlayers { get; set; }

        /// <summary>
        /// Amount of SkinChipsAmt (own money)
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public long SkinChipsAvailableAmt { get; set; }
        /// <summary>
        /// Can be null of not enought access right
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Member ChipAccount { get; private set; }


        #region Stats
        [System.Xml.Serialization.XmlIgnore]
        public long DepositsAmt { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public long WithdrawalsAmt { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public long BetWithOtherPlayersAmt { get; set; }

        #endregion


        /// <summary>
        /// The larger of the MinBalance floor and MinRatio percent of the players' balance. The
        /// multiplication happens before the integer division, so for players 100000 and MinRatio
        /// 20 the ratio term is 100000*20/100 = 20000, and the floor wins only if it is larger.
        /// </summary>
        public long RequiredCashReserveAmt { get { return Math.Max(Formatting.ParseNumber(MinBalance, Currency), this.PlayersBalanceAmt * this.MinRatio / 100); } }

        /// <summary>
        /// How much money can trust make to reach the required ratio
        /// </summary>
        public long CashReceivableAmt { get { return this.RequiredCashReserveAmt - this.CashReserveAmt; } }  // old: getRatio


        /// <summary>
        /// CashReserve as double %
        /// </summary>
        public double ReserveRatioAmt
        {
            // A fraction rather than a percent: a reserve of 30000 against players holding 100000
            // gives 0.3. With no player balance it returns 1, so the ratio checks in IssueChips
            // pass for any MinRatio up to 100.
            get
            {
                if (this.PlayersBalanceAmt == 0)
                {
                    return 1;
                }
                return (double)this.CashReserveAmt / (double)this.PlayersBalanceAmt;
            }
        }

        /// <summary>
        /// The reserve above the greater of WithdrawalThresholdAmt and the MinBalance floor,
        /// clamped at zero. For example, reserve 60000, players 100000 and MaxRatio 50 give a
        /// threshold of 50000, leaving 10000 if the floor is lower.
        /// </summary>
        public long WithdrawalAvailableAmt { get { var available = this.CashReserveAmt - (Math.Max(this.WithdrawalThresholdAmt, Formatting.ParseNumber(MinBalance, Currency))); if (available < 0) available = 0; return available; } }

        /// <summary>
        /// Min amount in trust before the txHM trust can work normally.
        /// </summary>
        public long WithdrawalThresholdAmt { get { return this.PlayersBalanceAmt * this.MaxRatio / 100; } }//(modified, old: getCurrent)

        #region Printed stuff in Xml (see AgentManager8-->GetTrusts)

        /// <summary>
        /// The empty setters make these computed strings public read/write properties, which
        /// XmlSerializer requires to write them out; any value assigned on deserialization is
        /// discarded.
        /// </summary>
        public string PlayersBalance
        {
            get { return Formatting.FormatNumber(this.PlayersBalanceAmt, Currency, Trust.Format); }
            set { }
        }
        /// <summary>
        /// The players' balance minus the chips on the skin chip account. SkinChipsAvailableAmt is
        /// only filled by Select, so trusts from Find show the full balance here.
        /// </summary>
        public string YourPlayersBalance
        {
            get { return Formatting.FormatNumber(this.PlayersBalanceAmt - this.SkinChipsAvailableAmt, Currency, Trust.Format); }
            set { }
        }

        public string CashReserve
        {
            get { return Formatting.FormatNumber(this.CashReserveAmt, this.Currency, Trust.Format); }
            set { }
        }

        public string RequiredCashReserve
        {
            get { return Formatting.FormatNumber(this.RequiredCashReserveAmt, this.Currency, Trust.Format); }
            set { }
        }

        public string Deposits
        {
            get { return  Formatting.FormatNumber(this.DepositsAmt, this.Currency, Trust.Format); }
            set { }
        }


        public string Withdrawals
        {
            // Withdrawals are logged as negative amounts (AddWithdraw passes -amount), so negating
            // the sum prints a positive figure.
            get { return Formatting.FormatNumber(-this.WithdrawalsAmt, this.Currency, Trust.Format); }
            set { }
        }


        public string PlayersWinLoss
        {
            get { return Formatting.FormatNumber(this.BetWithOtherPlayersAmt, this.Currency, Trust.Format); }
            set { }
        }

        public string CashReceivable
        {
            get { return Formatting.FormatNumber(this.CashReceivableAmt, this.Currency, Trust.Format); }
            set { }
        }

        public string WithdrawalAvailable
        {
            get { return Formatting.FormatNumber(this.WithdrawalAvailableAmt, this.Currency, Trust.Format); }
            set { }
        }

        public string WithdrawalThreshold
        {
            get { return Formatting.FormatNumber(this.WithdrawalThresholdAmt, this.Currency, FormatingMode.URL); }
            set { }
        }

        public string SkinChipsAvailable
        {
            get { return Formatting.FormatNumber(this.SkinChipsAvailableAmt, this.Currency, Trust.Format); }
            set { }
        }

        public string ReserveRatio
        {
            // "p2" shows the fraction as a percent with two decimals in the current culture, so
            // 0.3 becomes 30.00 percent.
            get { return this.ReserveRatioAmt.ToString("p2"); }
            set { }
        }

        #endregion


        /// <summary>
        /// Set once the history query and chip-account lookup have run, so later calls on the same
        /// instance skip both.
        /// </summary>
        private bool _extendedStatsInit;
        // should be moved to hydrate if the forecast is no longer required
        private void EnsureExtendedStatsAreLoaded() // history of transactions
        {
            if (this._extendedStatsInit) return;
            using (var conn = Sql.GetConnection())
            {
                // Returns one summed row per data type for this trust and currency.
                SqlCommand cmd = new SqlCommand(@"select datatype, sum(amountTransfer) amt from trusttransfers where idTrust = @pId and currency = @pCurrency group by datatype", conn);

                cmd.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = this.Id;
                cmd.Parameters.Add("@pCurrency", System.Data.SqlDbType.Int).Value = (int)this.Currency;

                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        TransactionLineType type = (TransactionLineType)(int)dr["dataType"];
                        Int64 amt = Sql.DbNullToInt64(dr["amt"]);

                        switch (type)
                        {
                            // PokerStatement and BetOnOtherSkin both add into
                            // BetWithOtherPlayersAmt. Deposit and Withdraw are assigned, because
                            // grouping yields one row per type. Other types are ignored.
                            case TransactionLineType.PokerStatement: this.BetWithOtherPlayersAmt += amt; break;
                            case TransactionLineType.Deposit: this.DepositsAmt = amt; break;
                            case TransactionLineType.Withdraw: this.WithdrawalsAmt = amt; break;
                            case TransactionLineType.BetOnOtherSkin: this.BetWithOtherPlayersAmt += amt; break;
                        }
                    }

                }
            }

            // ChipAccount is the first child member of type Skin. If there is none it stays null,
            // and LoadChipAccountBalance then leaves SkinChipsAvailableAmt unchanged.
            var children = Member.FindByParent(this.Id);
            this.ChipAccount = children.FirstOrDefault(m => m.Type == MemberType.Skin);
            this.LoadChipAccountBalance();

            this._extendedStatsInit = true;
        }

        /// <summary>
        /// Sums AmountWithFraction over the chip account's balances in the trust's currency whose
        /// type is up to Bonus. It is rerun after each chip issue or return so the next check sees
        /// the new figure.
        /// </summary>
        private void LoadChipAccountBalance()
        {
            if (this.ChipAccount != null)
                this.SkinChipsAvailableAmt = Account.GetBalances(this.ChipAccount.Id, this.Currency).Where(a => a.Type <= AccountType.Bonus).Sum(a => a.AmountWithFraction);
        }

        /// <summary>
        /// Load reserve info to make it readable
        /// </summary>
        /// <param name="idTrust">Id of the reserve</param>
        public static Trust Select(int idTrust, Currency currency)
        {
            // Returns null when no trusts row exists for this member and currency, because the
            // where clause filters on the joined Trusts.idMember.
            using (var conn = Sql.GetConnection())
            using (SqlCommand cmd = new SqlCommand(SqlSelect + @" where  Trusts.idMember = @pId ", conn))
            {
                cmd.Parameters.Add("@pCurrency", System.Data.SqlDbType.Int).Value = (int)currency;
                cmd.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = idTrust;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        var trust = new Trust();
                        trust.Hydrate(dr);
                        // Currency is set before the extended stats load, because that query and
                        // the MinBalance conversion both use it.
                        trust.Currency = currency;
                        trust.EnsureExtendedStatsAreLoaded();
                        return trust;
                    }

                }
            }
            return null;
        }

        private void Hydrate(SqlDataReader dr)
        {
            this.Id = (int)dr["id"];
            this.Username = Sql.DbNullToString(dr["username"]);

            this.CashReserveAmt = Sql.DbNullToInt64(dr["balance"]);
            this.PlayersBalanceAmt = Sql.DbNullToInt64(dr["PlayersBalance"]);
            this.MinRatio = Sql.DbNullToInt(dr["MinRatio"]);
            this.MaxRatio = Sql.DbNullToInt(dr["MaxRatio"]);
            // For example, NbReferals 5 gives NbPlayers 4.
            this.NbPlayers = Sql.DbNullToInt(dr["NbReferals"]) - 1;
        }

        /// <summary>
        /// Loads every member of type Trusted without extended stats, so ChipAccount stays null and
        /// the stats and chip totals stay 0.
        /// </summary>
        public static IEnumerable<Trust> Find(Currency currency )
        {
            var list = new List<Trust>();
            using (var conn = Sql.GetConnection())
            {
                SqlCommand cmd = new SqlCommand(SqlSelect + " where type = " + (int)MemberType.Trusted, conn);
                cmd.Parameters.Add("@pCurrency", System.Data.SqlDbType.Int).Value = (int)currency;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var trust = new Trust();
                        trust.Hydrate(dr);
                        trust.Currency = currency;
                        list.Add(trust);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// A user want to add cash to his/her skin
        /// </summary>
        /// <param name="nbChips">number of chips</param>
        public void IssueChips(long nbChips, string gateway, out string err)
        {
            err = null;
            // Errors come back through err rather than exceptions, and null means the chips were
            // issued. The percent check runs before and after adding nbChips to the players'
            // balance. Example: reserve 30000, players 100000, MinRatio 20. Issuing 50000 gives
            // 30000/150000 = 20% and passes; issuing 60000 gives 18.75% and is refused without any
            // deposit.
            if (this.ReserveRatioAmt*100 < this.MinRatio)
            {
                err = string.Format("The \"Reserve Ratio\" must be above {1}%. Currently at {0:p1},", this.ReserveRatioAmt, this.MinRatio);
                return;
            }
            var r = (double)this.CashReserveAmt / (double)(this.PlayersBalanceAmt + nbChips);

            if (r*100 < this.MinRatio)
            {
                err = string.Format("The ratio must be above {1}% after chips are purchase. Would dropped at {0:p1},", r, this.MinRatio);
                return;
            }
            // On success the chips are deposited to the skin chip account and its balance is
            // reloaded.
            Transaction.Deposit(this.ChipAccount.Id, nbChips, this.Currency, gateway, gateway, AccountType.Real);
            LoadChipAccountBalance();
        }

        public void ReturnedChips(long nbChips, string gateway, out string err)
        {
            err = null;
            // Returning exactly the available amount is allowed; only more than
            // SkinChipsAvailableAmt is refused.
            if (this.SkinChipsAvailableAmt < nbChips)
            {
                err = string.Format("Cannot return {0} because you have only {1} available.", Formatting.FormatNumber(nbChips, Currency,false), Formatting.FormatNumber(this.SkinChipsAvailableAmt, Currency, false));
                return;
            }
            Transaction.Withdraw(this.ChipAccount.Id, nbChips, this.Currency, gateway, gateway, AccountType.Real);
            LoadChipAccountBalance();
        }

        public void AddDeposits(long amount, string gateway)
        {
            // The id of the new deposit row becomes the DataInfo reference of the TrustTransfers
            // log line.
            var idDeposit = DepositAndWithdraw.Insert(this.Id, amount, this.Currency, gateway, gateway);
            TransferMoney(this.Id, this.Currency, amount, TransactionLineType.Deposit, idDeposit);
        }

        public void AddWithdraw(long amount, string gateway)
        {
            // Both the deposit row and the log line carry the amount negated, so withdrawals sum
            // as negatives in the extended stats.
            var idWithdraw = DepositAndWithdraw.Insert(this.Id, -amount, this.Currency, gateway, gateway);
            TransferMoney(this.Id, this.Currency, -amount, TransactionLineType.Withdraw, idWithdraw);
        }

        /// <summary>
        /// Reads the balance first so the log row stores it as PreviousBalance. The balance itself
        /// only changes when Settings.EnableTrust is on; otherwise the log row is written and the
        /// balance stays the same.
        /// </summary>
        public static void TransferMoney(int idTrust, Currency currency, long amtToTransfer, TransactionLineType type, long reference)
        {
            var previousBalance = Sql.DbNullToInt64(Sql.ExecuteScalar("select balance from trusts where idMember = {0} and currency = {1}", idTrust, (int)currency));

            using (var conn = Sql.GetConnection())
            {
                var cmd = new SqlCommand(@"insert into TrustTransfers (idTrust, Currency, AmountTransfer, PreviousBalance, DataType, DataInfo)
            values (@pidTrust, @pCurrency, @pAmountTransfer, @pPreviousBalance, @pDataType, @pDataInfo)", conn);

                cmd.Parameters.Add("@pIdTrust", System.Data.SqlDbType.Int).Value = idTrust;
                cmd.Parameters.Add("@pCurrency", System.Data.SqlDbType.Int).Value = (int)currency;
                cmd.Parameters.Add("@pAmountTransfer", System.Data.SqlDbType.BigInt).Value = amtToTransfer;
                cmd.Parameters.Add("@pPreviousBalance", System.Data.SqlDbType.BigInt).Value = previousBalance;
                cmd.Parameters.Add("@pDataType", System.Data.SqlDbType.Int).Value = (int)type;
                cmd.Parameters.Add("@pDataInfo", System.Data.SqlDbType.BigInt).Value = reference;
                cmd.ExecuteNonQuery();
            }

            if (Settings.EnableTrust) // so agent is affected by trust
                Sql.ExectSQL("update trusts set balance = balance + {2} where idMember = {0} and currency = {1}", idTrust, (int)currency, amtToTransfer);
        }
    }
}
