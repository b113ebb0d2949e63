/*
 * Records which affiliate referred each IP address and posts double-entry money movements between
 * member accounts: chips buy and sell, tournament fees and refunds, deposits, withdrawals, member
 * transfers, TDS transfers, and rake or fee splits up a member's parent chain. Most operations
 * build a list of TransactionLine entries whose amounts offset each other and hand it to Process.
 * Process forces the list to sum to zero and works out a net amount per trust when the lines span
 * several trusts. Then, under one shared lock, it moves the trust money and writes every nonzero
 * line in a single SQL transaction. SplitAmount only appends lines to a caller's collection, and
 * TDSTransfer posts its lines directly under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient; 
using System.Linq;

namespace PokerGameServer
{
    public static class Tracking
    {
        /// <summary>
        /// Returns the stored referral for an IP only when it is not blank and Member.Select finds
        /// a member by that name; otherwise it returns null, so callers never get a name that has
        /// no member.
        /// </summary>
        public static string GetReferalOfIfValid(string ipAddress)
        {
            string affiliate = GetReferalOf(ipAddress);
            if (string.IsNullOrWhiteSpace(affiliate))
                return null;

            if (Member.Select(affiliate) == null)
                return null;

            return affiliate;
        }

        /// <summary>
        /// Returns the affiliate stored for an IP in AffiliateReferer. Blank input and the IPv4
        /// loopback address return null without touching the database; "top 1" without an ORDER BY
        /// picks an unspecified row if several match.
        /// </summary>
        public static string GetReferalOf(string ipAddress)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
                return null;

            // do not register loopback
            if (ipAddress == "127.0.0.1")
                return null;

            using (SqlConnection conn = Sql.GetConnection())
            {
                SqlCommand cmd = new SqlCommand("select top 1 affiliate from [AffiliateReferer] where ip = @pId", conn);
                cmd.Parameters.Add("@pId", System.Data.SqlDbType.VarChar).Value = ipAddress;

                return Sql.DbNullToString(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Stores the referral for an IP. A blank IP or referral name is reported through error
        /// instead of an exception, and nothing is written; on success error stays null. The batch
        /// deletes any earlier row for the IP before inserting, so a later call replaces the
        /// earlier referral.
        /// </summary>
        public static void Track(string ipAddress, string referalName, string referalUrl, string data, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                error = "ipAddress not supplied";
                return;
            }

            if (string.IsNullOrWhiteSpace(referalName))
            {
                error = "referalName not supplied";
                return;
            }

            using (SqlConnection conn = Sql.GetConnection())
            {
                SqlCommand cmd = new SqlCommand("delete from AffiliateReferer where ip = @pip" +
                    ";  INSERT into AffiliateReferer (ip, ipreverse, Affiliate, Referer, idMember, data)\r\n" +
                    "\t\tVALUES(@pip, @pipreverse, @pAffiliate, @pReferer, @pIdMember, @pData);", conn);

                cmd.Parameters.Add("@pIP", System.Data.SqlDbType.VarChar).Value = ipAddress;
                cmd.Parameters.Add("@pIpReverse", System.Data.SqlDbType.VarChar).Value = Sql.ToDbNull(Util.GetReverseIp(ipAddress));
                cmd.Parameters.Add("@pAffiliate", System.Data.SqlDbType.VarChar).Value = Sql.ToDbNull(referalName);
                cmd.Parameters.Add("@pReferer", System.Data.SqlDbType.VarChar).Value = Sql.ToDbNull(referalUrl);

                // When the referral name is not a member, 0 is handed to Sql.ToDbNull in place of
                // a member id.
                int idMember = 0;
                Member member = Member.Select(referalName);
                if (member != null)
                    idMember = member.Id;

                cmd.Parameters.Add("@pIdMember", System.Data.SqlDbType.Int).Value = Sql.ToDbNull(idMember);
                cmd.Parameters.Add("@pData", System.Data.SqlDbType.NVarChar).Value = Sql.ToDbNull(data);

                cmd.ExecuteNonQuery();
            }
        }
    }

    public static class Transaction
    {
        /// <summary>
        /// Lock object for all posting in this class: Process and TDSTransfer both take it around
        /// their writes, so postings don't interleave within this process.
        /// </summary>
        private const string LockTransaction = "LockTransaction";

        /// <summary>
        /// Moves amount from the member's Funds account to its Chips account in the same currency,
        /// with idTable stored as the line data. It returns false and posts nothing when Funds
        /// holds less than amount.
        /// </summary>
        public static bool ChipsBuy(Member member, int idTable, Currency currency, long amount, TransactionLineType type)
        {
            Account account = Account.Select(member.Id, currency, AccountType.Funds, true);
            if (account.AmountWithFraction < amount)
                return false;

            MoveMoney(member, account.Id, Account.GetIdAccount(member.Id, currency, AccountType.Chips), amount, type,
                idTable, currency);
            return true;
        }

        /// <summary>
        /// Moves chips back to Funds, capping the request at the chips balance. For example,
        /// holding 300 and asking for 500 moves 300; it returns false only when the capped amount
        /// is 0.
        /// </summary>
        public static bool ChipsSell(Member member, int idTable, Currency currency, long amount, TransactionLineType type)
        {
            Account account = Account.Select(member.Id, currency, AccountType.Chips, true);
            amount = Math.Min(account.AmountWithFraction, amount);
            if (amount == 0)
                return false;

            MoveMoney(member, account.Id, Account.GetIdAccount(member.Id, currency, AccountType.Funds), amount, type,
                idTable, currency);
            return true;
        }

        /// <summary>
        /// Same flow as ChipsBuy, but the type is always TournamentEntryFee and the line data is
        /// the tournament id.
        /// </summary>
        public static bool TournamentEntryFee(Member member, int idTournament, Currency currency, long entryFeeWithHouseFee)
        {
            // there is some cash?
            Account account = Account.Select(member.Id, currency, AccountType.Funds, true);
            if (account.AmountWithFraction < entryFeeWithHouseFee)
                return false;

            MoveMoney(member, account.Id, Account.GetIdAccount(member.Id, currency, AccountType.Chips), entryFeeWithHouseFee, TransactionLineType.TournamentEntryFee,
                idTournament, currency);

            return true;
        }

        /// <summary>
        /// Reverses an entry fee from Chips back to Funds. When chips hold less than the full fee
        /// it returns without posting anything, so there is no partial refund.
        /// </summary>
        public static void TournamentEntryFeeRefund(Member member, int idTournament, Currency currency, long entryFeeWithHouseFee, TransactionLineType type)
        {
            // is there chips to remove from?
            Account account = Account.Select(member.Id, currency, AccountType.Chips, true);
            if (account.AmountWithFraction < entryFeeWithHouseFee)
                return;

            MoveMoney(member, account.Id, Account.GetIdAccount(member.Id, currency, AccountType.Funds), entryFeeWithHouseFee, type,
                idTournament, currency);
        }

        /// <summary>
        /// A Trust member's creditor is its parent; any other member's creditor is its trust.
        /// Withdraw and Deposit post the opposite side of the member's line to this account.
        /// </summary>
        private static Member GetCreditorOf(Member member)
        {
            return Member.Cache(member.Type == MemberType.Trust ? member.IdParent : member.IdTrust);
        }

        /// <summary>
        /// Validates the member, amount and balance, then records a withdrawal row with the negated
        /// amount. It posts two lines: the creditor's account of type accType gains amount, and the
        /// member's loses it. The returned withdrawal id is also each line's data and Process's
        /// reference. Count and amount aggregates are kept only for Funds withdrawals.
        /// </summary>
        public static long Withdraw(int idMember, long amount, Currency currency, string gatewayId, string gatewayName, AccountType accType = AccountType.Funds)
        {
            var line = new List<TransactionLine>();

            Member member = Member.Cache(idMember);
            if (member == null)
                throw new Exception(string.Format("Cannot withdraw to member {0}; the user is not found", idMember));

            if (amount < 0)
                throw new Exception(string.Format("Cannot withdraw negative amount: {0}", Formatting.FormatNumberWithUnit(amount, currency)));

            // The balance is checked on the account of type accType, the one debited below.
            Account account = Account.Select(idMember, currency, accType, true);
            if (account.AmountWithFraction < amount)
                throw new Exception(string.Format("Insuficient funds [Available:{0}] [Requested:{1}]", Formatting.FormatNumberWithUnit(account.Amount, currency),
                    Formatting.FormatNumberWithUnit(amount, currency)));

            // The withdrawal row is written through its own call before the lines are posted, so
            // it is outside their SQL transaction.
            long idDeposit = DepositAndWithdraw.Insert(idMember, -amount, currency, gatewayId, gatewayName);

            Member creditor = GetCreditorOf(member);

            TransactionLine tl = new TransactionLine();
            tl.Amount = amount;
            tl.Type = TransactionLineType.Withdraw;
            tl.IdAccount = Account.GetIdAccount(creditor.Id, currency, accType);
            tl.IdMember = idMember;
            tl.IdTrust = creditor.IdTrust;
            tl.Data = idDeposit;
            line.Add(tl);

            tl = new TransactionLine();
            tl.Amount = -amount;
            tl.Type = TransactionLineType.Withdraw;
            tl.IdAccount = Account.GetIdAccount(idMember, currency, accType);
            tl.IdMember = idMember;
            tl.IdTrust = member.IdTrust;
            tl.Data = idDeposit;
            line.Add(tl);

            Process(line, currency, TransactionLineType.Withdraw, idDeposit);
            if (accType == AccountType.Funds)
            {
                AggregateData.Add(member.Id, AggregateType.WithdrawalNb, 1, currency);
                AggregateData.Add(member.Id, AggregateType.WithdrawalAmt, amount, currency);
            }
            return idDeposit;
        }

        /// <summary>
        /// Mirror of Withdraw: the creditor's account is debited and the member's credited. When
        /// both gateway id and gateway name are given, a deposit already stored for that pair
        /// returns its id with nothing posted, so a repeated call is a no-op. When either is blank
        /// there is no such check, and each call posts again.
        /// </summary>
        public static long Deposit(int idMember, long amount, Currency currency, string gatewayId, string gatewayName, AccountType accType = AccountType.Funds)
        {
            var line = new List<TransactionLine>();

            Member member = Member.Cache(idMember);
            if (member == null)
                throw new Exception(string.Format("Cannot deposit to member {0}; the user is not found", idMember));

            // deposit already done?
            if (!string.IsNullOrWhiteSpace(gatewayId) && !string.IsNullOrWhiteSpace(gatewayName))
            {
                using (SqlConnection conn = Sql.GetConnection())
                {
                    SqlCommand cmd = new SqlCommand("select id from deposits where GatewayId = @pGatewayId and Gateway = @pGateway", conn);
                    cmd.Parameters.Add("@pGatewayId", System.Data.SqlDbType.NVarChar).Value = gatewayId;
                    cmd.Parameters.Add("@pGateway", System.Data.SqlDbType.NVarChar).Value = gatewayName;

                    // A result of 0, which is what comes back when no row matches, means no
                    // earlier deposit exists.
                    long id = Sql.DbNullToInt64(cmd.ExecuteScalar());
                    // yep already done
                    if (id != 0)
                        return id;
                }
            }

            long idDeposit = DepositAndWithdraw.Insert(idMember, amount, currency, gatewayId, gatewayName);

            Member creditor = GetCreditorOf(member);

            TransactionLine tl = new TransactionLine();
            tl.Amount = -amount;
            tl.Type = TransactionLineType.Deposit;
            tl.IdAccount = Account.GetIdAccount(creditor.Id, currency, accType);
            tl.IdMember = idMember;
            tl.IdTrust = creditor.IdTrust;
            tl.Data = idDeposit;
            line.Add(tl);

            tl = new TransactionLine();
            tl.Amount = amount;
            tl.Type = TransactionLineType.Deposit;
            tl.IdAccount = Account.GetIdAccount(idMember, currency, accType);
            tl.IdMember = idMember;
            tl.IdTrust = member.IdTrust;
            tl.Data = idDeposit;
            line.Add(tl);

            Process(line, currency, TransactionLineType.Deposit, idDeposit);

            if (accType == AccountType.Funds)
            {
                AggregateData.Add(member.Id, AggregateType.DepositNb, 1, currency);
                AggregateData.Add(member.Id, AggregateType.DepositAmt, amount, currency);
            }
            return idDeposit;
        }

        /// <summary>
        /// A transfer is allowed when either side's type sorts above Agent in the enum, when one is
        /// the other's parent, when both share a parent, or when either is a super agent. For
        /// example, two agents under the same parent may transfer; two agents with different
        /// parents and no super agent may not.
        /// </summary>
        public static bool IsP2PTransferAllowed(Member from, Member to)
        {
            if (from.Type > MemberType.Agent || to.Type > MemberType.Agent)
                return true;

            if (from.IdParent == to.Id || to.IdParent == from.Id || from.IdParent == to.IdParent)
                return true;

            if (from.IsSuperAgent || to.IsSuperAgent)
                return true;

            return false;
        }

        /// <summary>
        /// Checks run in the order written, so a zero amount throws before the null checks. The
        /// sender's Funds balance must cover the amount. Each line's data holds the other party's
        /// id, the transfer record id is the Process reference, and the sender's balance read after
        /// posting is returned.
        /// </summary>
        public static long Transfer(Member from, Member to, long amount, Currency currency, string note = null)
        {
            if (amount == 0)
                throw new Exception("Cannot transfer a 0 amount");

            if (from == null)
                throw new Exception("Sender not found");

            if (to == null)
                throw new Exception("Receiver not found");

            if (from.Id == to.Id)
                throw new Exception("Cannot transfer to yourself");

            if (amount < 0)
                throw new Exception("Cannot transfer negative amount");

            // transferts between master/agent
            if (!IsP2PTransferAllowed(from, to))
                throw new Exception("Transfer to this player has been rejected because of server policy");

            Account fromAccount = Account.Select(from.Id, currency, AccountType.Funds, true);
            if (fromAccount.AmountWithFraction < amount)
                throw new Exception("Insuficient funds");

            var lst = new List<TransactionLine>();

            TransactionLine sender = new TransactionLine();
            sender.Amount = -amount;
            sender.Type = TransactionLineType.Transfer;
            sender.IdAccount = fromAccount.Id;
            sender.IdTrust = from.IdTrust;
            sender.IdMember = from.Id;
            sender.Data = to.Id;
            lst.Add(sender);

            TransactionLine receiver = new TransactionLine();
            receiver.Amount = amount;
            receiver.Type = TransactionLineType.Transfer;
            receiver.IdAccount = Account.Select(to.Id, currency, AccountType.Funds, true).Id;
            receiver.IdTrust = to.IdTrust;
            receiver.IdMember = to.Id;
            receiver.Data = from.Id;
            lst.Add(receiver);

            var idTransfer = PokerGameServer.Transfer.AddTransfer(from.Id, to.Id, amount, currency, note);

            Process(lst, currency, TransactionLineType.Transfer, idTransfer);
            // The balance is read right after posting and before the aggregate updates, and every
            // return path below gives back this same value.
            long balance = from.Balance(currency);
            // aggregate data should record master/agent transfer
            if (from.IsSuperAgent || to.IsSuperAgent)
            {
                // Transfers involving a super agent are counted as special transfers and also as a
                // deposit for the receiver (super agent sending) or a withdrawal for the sender
                // (super agent receiving). Either branch returns early, so the ordinary
                // TransferFrom and TransferTo aggregates are skipped. When both are super agents,
                // the sender branch wins.
                AggregateData.Add(from.Id, AggregateType.TransferSpecialFrom, amount, currency);
                AggregateData.Add(to.Id, AggregateType.TransferSpecialTo, amount, currency);

                // refresh deposit/withdraw for trust

                if (from.IsSuperAgent)
                {
                    AggregateData.Add(to.Id, AggregateType.DepositNb, 1, currency);
                    AggregateData.Add(to.Id, AggregateType.DepositAmt, amount, currency);
                    // The counterpart's display name and "Transfer" fill the gatewayId and
                    // gatewayName positions of the deposit row.
                    DepositAndWithdraw.Insert(to.Id, amount, currency, from.Profile.NameOrUsername, "Transfer");
                    return balance;
                }
                else if (to.IsSuperAgent)
                {
                    AggregateData.Add(from.Id, AggregateType.WithdrawalNb, 1, currency);
                    AggregateData.Add(from.Id, AggregateType.WithdrawalAmt, amount, currency);
                    DepositAndWithdraw.Insert(from.Id, -amount, currency, to.Profile.NameOrUsername, "Transfer");
                    return balance;
                }
            }

            AggregateData.Add(from.Id, AggregateType.TransferFrom, amount, currency);
            AggregateData.Add(to.Id, AggregateType.TransferTo, amount, currency);

            return balance;
        }

        /// <summary>
        /// Resolves both accounts by type and posts through the id-based overload. It returns false
        /// for a zero or negative amount or when either account is missing. An insufficient balance
        /// also returns false unless forceTransfer is set, which skips only that check.
        /// </summary>
        public static bool MoveMoney(Member member, AccountType accountFrom, AccountType accountTo, long amount, TransactionLineType type, int data,
            Currency currency, bool forceTransfer = false)
        {
            if (amount <= 0)
                return false;

            Account account = Account.Select(member.Id, currency, accountFrom, false);
            if (account == null)
                return false;

            if (!forceTransfer)
            {
                if (account.AmountWithFraction < amount)
                    return false;
            }

            Account account2 = Account.Select(member.Id, currency, accountTo, false);
            if (account2 == null)
                return false;

            MoveMoney(member, account.Id, account2.Id, amount, type, data, currency);

            return true;
        }

        /// <summary>
        /// Posts a two-line move: amount debited from one account and credited to the other, both
        /// tagged with the member and its trust. Because both lines share one IdTrust, Process
        /// makes no trust transfer. The Process reference is the member id, not data.
        /// </summary>
        public static void MoveMoney(Member member, int idAccountFrom, int idAccountTo, long amount, TransactionLineType type, int data, Currency currency)
        {
            var line = new List<TransactionLine>();

            TransactionLine tl = new TransactionLine();
            tl.Amount = -amount;
            tl.Type = type;
            tl.IdAccount = idAccountFrom;
            tl.IdMember = member.Id;
            tl.IdTrust = member.IdTrust;
            tl.Data = data;
            line.Add(tl);

            tl = new TransactionLine();
            tl.Amount = amount;
            tl.Type = type;
            tl.IdAccount = idAccountTo;
            tl.IdMember = member.Id;
            tl.IdTrust = member.IdTrust;
            tl.Data = data;
            line.Add(tl);

            Process(line, currency, type, member.Id);
        }

        /// <summary>
        /// A positive amount moves money from the member's TDSFunds account to its TDSCashout
        /// account, less the retained amount; a negative amount moves the absolute value back in
        /// full. Zero returns TDSAmountZero. Any exception is logged and turned into
        /// TransactionInternalError, so callers see an Error value rather than an exception.
        /// </summary>
        public static Error TDSTransfer(int idMember, long amount)
        {
            try
            {
                Account accountFunds = Account.Select(idMember, Currency.TDSFunds, AccountType.Funds, true);
                Account accountCashout = Account.Select(idMember, Currency.TDSCashout, AccountType.Funds, true);

                var accountFundsHaveMoney = accountFunds.Amount >= amount;
                // For a negative request, -amount is the quantity needed in cashout. For example,
                // -200 requires a cashout balance of at least 200. These checks use Amount, not
                // AmountWithFraction.
                var accountCashoutHaveMoney = accountCashout.Amount >= (-amount);
                if (amount > 0)
                {
                    if (!accountFundsHaveMoney)
                        return Error.TDSAccountInsuficient;
                }
                else if (amount < 0)
                {
                    if (!accountCashoutHaveMoney)
                        return Error.TDSAccountInsuficient;
                }
                else
                    return Error.TDSAmountZero;

                TDSTransfer tdsObj = new TDSTransfer();
                tdsObj.IdMember = idMember;
                tdsObj.AmountTransfer = amount;

                // AmountRetained is read after this call to size the lines, and the record is
                // saved before any line is posted.
                tdsObj.ComputeRetainedAmount();

                tdsObj.Save();

                var lst = new List<TransactionLine>();

                TransactionLine trLineFrom = new TransactionLine() { Type = TransactionLineType.TDSTransfer, IdMember = idMember };
                TransactionLine trLineTo = new TransactionLine() { Type = TransactionLineType.TDSTransfer, IdMember = idMember };
                if (amount > 0)
                {
                    // Worked example: amount 1000 with 100 retained gives -900 on funds and +900
                    // on cashout. The retain line below adds -100 on funds, so funds fall by 1000
                    // and cashout rises by 900.
                    trLineFrom.Amount = -amount + tdsObj.AmountRetained;
                    trLineFrom.IdAccount = accountFunds.Id;
                    trLineTo.Amount = amount - tdsObj.AmountRetained;
                    trLineTo.IdAccount = accountCashout.Id;
                }
                else
                {
                    trLineFrom.Amount = amount;
                    trLineFrom.IdAccount = accountCashout.Id;
                    trLineTo.Amount = -amount;
                    trLineTo.IdAccount = accountFunds.Id;
                }

                lst.Add(trLineFrom);
                lst.Add(trLineTo);

                if (tdsObj.AmountRetained > 0)
                {
                    // The retain line goes on whichever account the source line uses: funds for a
                    // positive amount, cashout for a negative one.
                    lst.Add(new TransactionLine() { Type = TransactionLineType.TDSTransferRetain, IdAccount = trLineFrom.IdAccount, IdMember = idMember, Amount = -tdsObj.AmountRetained });
                }

                // This goes straight to the posting step, under the same lock as Process: there is
                // no zero-sum adjustment and no trust transfer here, and the lines are unbalanced by
                // the retained amount.
                lock (LockTransaction)
                    ProcessTransactionLines(lst);

                // The retained total is recorded under the TDSFunds currency whatever the
                // direction.
                if (tdsObj.AmountRetained > 0)
                    AggregateData.Add(idMember, AggregateType.TDSRetained, tdsObj.AmountRetained, Currency.TDSFunds);

                return Error.NoError;
            }
            catch (Exception ex)
            {
                ExceptionLog.Log(String.Format("Failed to do a TDS idMember:{0} amount:{1}", idMember, amount), ex);
                return Error.TransactionInternalError;
            }
        }

        /// <summary>
        /// Appends to lst the lines that share amount among the member's parent chain; the caller
        /// posts them. The type chooses the line types and aggregates. A zero amount, GiftFreeRolls
        /// or any type not listed adds nothing. When points are enabled, a positive amount first
        /// adds a points credit and its offset. The chain is then walked upward and its lines are
        /// written top-down.
        /// </summary>
        public static void SplitAmount(int idMember, long amount, TransactionLineType type, Currency currency, long data, ICollection<TransactionLine> lst, bool html5Client = false)
        {
            if (amount == 0) return;

            TransactionLineType typeReceive;
            TransactionLineType typeGive;
            // Only Rake and TournamentHouseFee set a points type. For the other handled types,
            // points lines keep Undefined.
            TransactionLineType typePoints = TransactionLineType.Undefined;

            AggregateType receiveAggregate, giveAggregate;
            switch (type)
            {
                case TransactionLineType.Rake:
                    typeReceive = TransactionLineType.Rake;
                    typeGive = TransactionLineType.RakeExpense;
                    typePoints = TransactionLineType.RakePoints;
                    receiveAggregate = AggregateType.RingRakeReceive;
                    giveAggregate = AggregateType.RingRakeShare;
                    break;

                case TransactionLineType.TournamentHouseFee:
                    typeReceive = TransactionLineType.TournamentHouseFee;
                    typeGive = TransactionLineType.TournamentHouseFeeExpense;
                    typePoints = TransactionLineType.TournamentHouseFeePoints;
                    receiveAggregate = AggregateType.TourFeesReceive;
                    giveAggregate = AggregateType.TourFeesShare;
                    break;

                // Both gift bonus types post and aggregate as GiftDepositBonus.
                case TransactionLineType.GiftSignupBonus:
                case TransactionLineType.GiftDepositBonus:
                    typeReceive = typeGive = TransactionLineType.GiftDepositBonus;
                    receiveAggregate = giveAggregate = AggregateType.GiftValueRedeemCost;
                    break;

                case TransactionLineType.GiftRakeBackBonus:
                    typeReceive = typeGive = TransactionLineType.GiftRakeBackBonus;
                    receiveAggregate = giveAggregate = AggregateType.GiftRakeBackRedeemCost;
                    break;

                case TransactionLineType.TournamentEntryFee:
                    typeReceive = typeGive = TransactionLineType.TournamentEntryFee;
                    receiveAggregate = giveAggregate = AggregateType.TokenValueRedeemCost;
                    break;

                case TransactionLineType.TournamentFreeRoll:
                    typeReceive = typeGive = TransactionLineType.TournamentFreeRoll;
                    receiveAggregate = giveAggregate = AggregateType.TourFreeRollCost;
                    break;

                case TransactionLineType.TournamentGuaranteed:
                    typeReceive = typeGive = TransactionLineType.TournamentGuaranteed;
                    receiveAggregate = giveAggregate = AggregateType.TourGuaranteedCost;
                    break;

                case TransactionLineType.GiftFreeRolls:
                    return;

                default:
                    return;
            }

            Member me = Member.Cache(idMember);
            
            // deal with points
            if (amount > 0 && Settings.EnablePoints)
            {
                TransactionLine points = new TransactionLine();
                Skin skin = Skin.Cache(me.IdSkin);
                // Points equal amount times PointExchangeRatePoints, divided by
                // PointExchangeRateValue, times the skin's percentage, truncated to long. For
                // example, 1000 at rates 2 and 10 with 0.25 gives 1000*2/10 = 200, then 50.
                points.Amount = (long)(((((amount * Settings.PointExchangeRatePoints)) / Settings.PointExchangeRateValue) * skin.PointRakeBackPercentage));
                points.IdTrust = me.IdTrust;
                points.IdMember = me.Id;
                points.Type = typePoints;
                points.Data = data;
                points.IdAccount = Account.GetIdAccount(me.Id, currency, AccountType.Points);
                lst.Add(points);

                // The clone keeps the member, type and data and negates the amount on the trust's
                // Points account, so the two points lines cancel.
                TransactionLine debtor = Utility.Clone(points);
                debtor.Amount = -debtor.Amount;

                // the (negative) balance of the trust should be adjusted : the trust pays this conversion cost
                debtor.IdAccount = Account.GetIdAccount(me.IdTrust, currency, AccountType.Points);
                lst.Add(debtor);
                AggregateData.Add(me.Id, AggregateType.BonusGiven, points.Amount, currency);
            }

            // generate percentage distribution
            List<PercentageDistribution> pd = new List<PercentageDistribution>();

            // With EnableTrust off, the climb stops at the house member; with it on, it runs until
            // a Network member or the top of the chain.
            bool legacy = Settings.EnableTrust;
            Member next = me;

            // Climbs from the member through IdParent until Member.Cache returns null. Members
            // with zero or negative percentage are skipped but still climbed through, and the
            // Network and house stops are checked only for members that were added.
            do
            {
                // skip 0 percentage members
                if (next.Profile.Percentage > 0)
                {
                    PercentageDistribution p = new PercentageDistribution();
                    p.Member = next;
                    p.PercentageReceive = next.Profile.Percentage;
                    // Each entry's amount is floored from its own percentage, and it records the
                    // previously added (lower) member's amount as what it gives back. For example,
                    // 100 with the member at 0.3 and the parent at 0.5 gives +30 to the member,
                    // and +50 and -30 to the parent, so the parent keeps 20.
                    p.AmountReceive = ((long)Math.Floor((amount * next.Profile.Percentage)));

                    PercentageDistribution up = pd.LastOrDefault();
                    if (up != null)
                    {
                        p.AffiliateReceive = up.Member;
                        p.AmountGiveBackToAffiliate = up.AmountReceive;
                        p.AffiliatePercentage = up.PercentageReceive;
                    }

                    pd.Add(p);

                    // predate version : don't go all the way up
                    if (!legacy && next.Id == Settings.HouseId)
                        break;

                    if (next.Type == MemberType.Network)
                        break;
                }

                next = Member.Cache(next.IdParent);
            } while (next != null);

            // Reversing puts the top of the chain first, so lines and aggregates are appended from
            // the top down.
            pd.Reverse();

            foreach (PercentageDistribution p in pd)
            {
                // When a member gives back exactly what it receives (the same percentage as the
                // member below), its net is zero and both lines are left out; its aggregates are
                // still recorded.
                bool skipAccounting = p.AffiliateReceive != null && p.AmountGiveBackToAffiliate == p.AmountReceive;

                // a transaction line is requestd only in case the received amount is different from what you give back (skip 0 amount transactions)
                if (!skipAccounting)
                {
                    // transaction
                    TransactionLine tl = new TransactionLine();
                    tl.Amount = p.AmountReceive;
                    tl.Type = typeReceive;
                    tl.IdAccount = Account.GetIdAccount(p.Member.Id, currency, AccountType.Affiliate);
                    tl.IdMember = me.Id;
                    tl.IdTrust = p.Member.IdTrust;
                    tl.Data = data;
                    lst.Add(tl);
                }

                // aggregate data
                AggregateData.Add(p.Member.Id, receiveAggregate, p.AmountReceive, currency);

                // HTML5 clients get an extra rake or fee receive aggregate, whose type is the
                // receive type shifted by OffsetForHtml5AggregateDataType.
                if (html5Client)
                {
                    if (receiveAggregate == AggregateType.RingRakeReceive || receiveAggregate == AggregateType.TourFeesReceive)
                    {
                        AggregateData.Add(p.Member.Id, (AggregateType)(((int)receiveAggregate) + AggregateData.OffsetForHtml5AggregateDataType), p.AmountReceive, currency); 
                    }
                }
                // only referrers will give-back to their affiliate
                if (p.AffiliateReceive != null)
                {
                    if (!skipAccounting)
                    {
                        TransactionLine tlGive = new TransactionLine();
                        tlGive.Amount = -p.AmountGiveBackToAffiliate;
                        tlGive.Type = typeGive;
                        tlGive.IdAccount = Account.GetIdAccount(p.Member.Id, currency, AccountType.Affiliate);
                        tlGive.IdMember = me.Id;
                        tlGive.IdTrust = p.Member.IdTrust;
                        tlGive.Data = data;
                        lst.Add(tlGive);
                    }

                    // aggregate data
                    if (giveAggregate == receiveAggregate)
                    {
                        p.AmountGiveBackToAffiliate = -p.AmountGiveBackToAffiliate;
                    }
                    AggregateData.Add(p.Member.Id, giveAggregate, p.AmountGiveBackToAffiliate, currency);
                }
            }
        }

        /// <summary>
        /// One entry per chain member with a positive percentage. AffiliateReceive is the
        /// previously added member below it, and AmountGiveBackToAffiliate is that member's
        /// AmountReceive.
        /// </summary>
        class PercentageDistribution
        {
            public Member Member;
            public decimal PercentageReceive;
            public long AmountReceive;
            public long AmountGiveBackToAffiliate;
            public Member AffiliateReceive;
            public decimal AffiliatePercentage;
        }

        /// <summary>
        /// Forces the lines to sum to zero, nets each trust's share when lines span more than one
        /// trust, then, under the shared lock, calls Trust.TransferMoney for each net and writes
        /// all lines. An empty or null list does nothing.
        /// </summary>
        public static void Process(List<TransactionLine> lst, Currency currency, TransactionLineType type, long reference, DateTime? date = null)
        {
            if (lst == null || lst.Count == 0)
                return;

            // balance the account to 0
            long sum = lst.Sum(l => l.Amount);
            if (sum != 0)
            {
                // Any imbalance is absorbed by the first Rake line, or else the first line. For
                // example, lines +100 and -90 leave 10, so that line is reduced by 10. This runs
                // before the trust nets, so they use the adjusted amounts.
                TransactionLine adjust = lst.FirstOrDefault(t => t.Type == TransactionLineType.Rake) ?? lst.First();
                adjust.Amount -= sum;
            }

            // do the trust
            var trustBalances = new Dictionary<int, long>();
            // Trust nets are computed only when lines carry different IdTrust values; trust 0 and
            // zero nets are skipped. For example, trust 5 lines totalling +100 and trust 7 lines
            // totalling -100 lead to TransferMoney calls with +100 and -100.
            int idTrustFirst = lst.First().IdTrust;
            if (lst.Any(t => t.IdTrust != idTrustFirst))
            {
                foreach (int idTrust in lst.Select(l => l.IdTrust).Distinct().Where(id => id != 0))
                {
                    var amountTrust = lst.Where(l => l.IdTrust == idTrust).Sum(l => l.Amount);
                    if (amountTrust != 0)
                        trustBalances.Add(idTrust, amountTrust);
                }
            }

            // do all the transaction line atomically
            lock (LockTransaction)
            {
                // credit all the trusts
                foreach (int idTrust in trustBalances.Keys)
                {
                    // These trust transfers run inside the lock but outside the SQL transaction
                    // opened for the lines.
                    var amount = trustBalances[idTrust];
                    Trust.TransferMoney(idTrust, currency, amount, type, reference);
                }
                ProcessTransactionLines(lst, date);
            }
        }

        /// <summary>
        /// Writes the lines in one SQL transaction on one connection. Zero-amount lines are skipped
        /// and keep their Id. Any exception rolls back every line, is logged and is rethrown.
        /// </summary>
        private static void ProcessTransactionLines(IEnumerable<TransactionLine> lst, DateTime? date = null)
        {
            using (SqlConnection conn = Sql.GetConnection())
            {
                using (SqlTransaction tran = conn.BeginTransaction())
                {
                    try
                    {
                        // now save
                        foreach (TransactionLine transactionLine in lst)
                        {
                            if (transactionLine.Amount != 0)
                            {
                                // Each statement reads the account amount, adds the line amount,
                                // writes the result back, and inserts a transactions row holding
                                // the new balance. That balance is not copied onto the
                                // TransactionLine object.
                                SqlCommand cmd = new SqlCommand(@"
-- get the balance first
declare @balance bigint;
declare @idAccount int;

select @balance = amount from accounts where id = @pIdAccount;
set @balance = @balance + @pAmount;

-- update the account itself              
update accounts set amount = @balance where id = @pidAccount
              
insert into transactions (idTrust, idAccount, Amount, Balance, Type, idMember, data, date) 
values (@pidTrust, @pidAccount, @pAmount, @Balance, @pType, @pidMember, @pData, @pDate); select @@identity;", conn, tran);

                                cmd.Parameters.Add("@pidTrust", System.Data.SqlDbType.Int).Value = Sql.ToDbNull(transactionLine.IdTrust);
                                cmd.Parameters.Add("@pidAccount", System.Data.SqlDbType.Int).Value = transactionLine.IdAccount;
                                cmd.Parameters.Add("@pAmount", System.Data.SqlDbType.BigInt).Value = transactionLine.Amount;
                                cmd.Parameters.Add("@pType", System.Data.SqlDbType.Int).Value = (int)transactionLine.Type;
                                cmd.Parameters.Add("@pidMember", System.Data.SqlDbType.Int).Value = transactionLine.IdMember;
                                cmd.Parameters.Add("@pData", System.Data.SqlDbType.BigInt).Value = transactionLine.Data;
                                // Without a date, each line takes the UTC time at which it is
                                // written, so lines in one batch can differ slightly.
                                cmd.Parameters.Add("@pDate", System.Data.SqlDbType.DateTime).Value = date.HasValue ? date.Value : DateTime.UtcNow;

                                // @@identity returns the last identity value made on this
                                // connection; it is stored back on the caller's line object.
                                transactionLine.Id = Sql.DbNullToInt64(cmd.ExecuteScalar());
                            }
                        }

                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        tran.Rollback();
                        ExceptionLog.Log("Error in transaction ", ex);
                        throw;
                    }
                }
            }
        }
    }

    /// <summary>
    /// One posted or loaded ledger row. Amount is signed, and Data carries a reference whose
    /// meaning depends on the type, such as a deposit id, table id or counterpart member id.
    /// </summary>
    [Serializable]
    public class TransactionLine
    {
        public long Id { get; set; }
        public int IdTrust { get; set; }
        public int IdAccount { get; set; }
        public long Amount { get; set; }
        public long Balance { get; set; }
        public TransactionLineType Type { get; set; }
        public int IdMember { get; set; }
        public long Data { get; set; }
        public DateTime Date { get; set; }

        /// <summary>
        /// Fills the line from a reader row. The id, idAccount, Amount, Balance and type columns
        /// are unboxed directly, so each must be non-null and of the exact CLR type; otherwise an
        /// InvalidCastException is thrown. idTrust, idMember, Data and date go through the Sql null
        /// helpers.
        /// </summary>
        public void Hydrate(SqlDataReader dr)
        {
            Id = (long) dr["id"];
            IdTrust = Sql.DbNullToInt(dr["idTrust"]);
            IdAccount = (int)dr["idAccount"];
            Amount = (long)dr["Amount"];
            Balance = (long)dr["Balance"];
            Type = (TransactionLineType)(int)dr["type"];
            IdMember = Sql.DbNullToInt(dr["idMember"]);
            Data = Sql.DbNullToInt64(dr["Data"]);
            Date = Sql.DbNullToDateTime(dr["date"]);
        }

        /// <summary>
        /// Formats the type, account id and signed amount; Id, member, trust and data are left out.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} Account:{1} Amount:{2}", Type, IdAccount, Amount);
        }
    }
}
