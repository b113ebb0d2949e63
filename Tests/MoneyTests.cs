/*
 * Exercises deposits, transfers, withdrawals, gifts, rake, trusts, tracking and reports, either
 * through PokerEngine.ProcessClientMessage or through direct library calls. With TestMode on, each
 * ServerMsg a member is sent is kept in its _TestMsgArchive. Process clears that archive, runs one
 * client message and returns the last reply of the wanted type. NewAffiliate records a referral
 * for an IP, so members that NewMember later creates from that IP belong to the affiliate.
 * Aggregates and file moves finish on other threads, so assertions on them poll through WaitFor.
 * Settings.All changes persist between tests unless a test restores them in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PokerGameServer.UnitTests
{
    /// <summary>
    /// Money jobs through PokerEngine.ProcessClientMessage (test mode archives what each member is
    /// sent) or the library calls the web site makes.
    /// </summary>
    [TestClass]
    public class MoneyTests
    {
        [TestInitialize]
        public void Init()
        {
            // Runs before each test method; MailTests turns test mode off, so it is switched on
            // again here.
            PokerEngine.TestMode = true;
        }

        static MemberConnection NewMember(string ip = "127.0.0.1")
        {
            // Ten hex characters of a GUID keep the name unique. The IP passed to CreateAccount is
            // what tracking matches against referrals.
            string name = "money" + Guid.NewGuid().ToString("N").Substring(0, 10);
            string error;
            Member m = Member.CreateAccount(new MemberProfile { Username = name, Email = name + "@example.com", Password = "pw" }, ip, out error);
            Assert.IsNotNull(m, error);
            // The protocol has no socket; with test mode on, the replies are read from the archive
            // instead.
            return MemberConnection.Select(m.Id, new CommunicationProtocol());
        }

        /// <summary>An affiliate of the given type and percentage; players created from ip are tracked to it.</summary>
        static Member NewAffiliate(string ip, MemberType type, decimal percentage)
        {
            Member m = NewMember();
            // Type and percentage are written by SQL. A skin also gets a first-deposit bonus of
            // 50%, at most 100000 and at least 1000.
            Sql.ExectSQL("update member set type = {0}, Percentage = {1} where id = {2}", (int)type, percentage, m.Id);
            if (type == MemberType.Skin)
                Sql.ExectSQL("insert into skins (id, FirstDepositBonusPercentage, FirstDepositBonusMax, FirstDepositBonusMin) values ({0}, 0.5, 100000, 1000)", m.Id);
            string error;
            // From now on, players created from this IP are tracked to this member.
            Tracking.Track(ip, m.Profile.Username, "http://referer.example/", null, out error);
            Assert.IsNull(error);
            // Selected again, so the returned object carries the type and percentage written by
            // SQL.
            return Member.Select(m.Id);
        }

        static void Fund(Member member, long amount, Currency currency)
        {
            // A fresh reference string for each call keeps every deposit distinct.
            Transaction.Deposit(member.Id, amount, currency, Guid.NewGuid().ToString("N"), "test");
        }

        static ServerMsg Process(MemberConnection member, ClientMsg msg, ServerMsgType replyType)
        {
            // Clearing first means LastOrDefault sees only replies to this message. The result is
            // null when no reply of that type arrived.
            member._TestMsgArchive?.Clear();
            PokerEngine.Current.ProcessClientMessage(member, msg);
            return member._TestMsgArchive?.ToArray().OfType<ServerMsg>().LastOrDefault(m => m.Type == replyType);
        }

        /// <summary>Waits (at most 10 s) until the condition holds: aggregates and file moves run on other threads.</summary>
        static bool WaitFor(Func<bool> condition)
        {
            // Up to 200 checks 50 ms apart, which is 10 s. The final call returns the condition's
            // value as it stands when time runs out.
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        [TestMethod]
        public void SendMoneyToAnotherPlayer()
        {
            // Limit 500000: 100000 is sent, leaving 200000. Then 250000 exceeds the balance. Then
            // 450000 would bring the day to 550000, and the assertions expect the limit error
            // rather than a funds error, with no transfer reply.
            Settings.All["_TransferP2PDailyLimit"] = "500000";
            MemberConnection from = NewMember(), to = NewMember();
            Fund(from, 300000, Currency.USD);
            Func<string, long, ServerMsg> send = (user, amount) => Process(from, new ClientMsg
            {
                Type = ClientMsgType.PlayerSendMoney, Str1 = user, Value = amount, Value2 = (int)Currency.USD, Str2 = "thanks"
            }, ServerMsgType.TransferError);

            // A transfer reply with Value 0 means the transfer went through.
            Assert.AreEqual(0, send(to.Profile.Username, 100000).Value);
            Assert.AreEqual(200000, from.Balance(Currency.USD));
            Assert.AreEqual(100000, to.Balance(Currency.USD));
            Assert.AreEqual("thanks", Transfer.Find(Currency.USD, to.Id).Single().Note);

            Assert.AreEqual("Cannot transfer to yourself", send(from.Profile.Username, 1000).Text);
            Assert.AreEqual("Insuficient funds", send(to.Profile.Username, 250000).Text);
            Assert.IsNull(send(to.Profile.Username, 450000), "over the daily limit: no transfer reply");
            Assert.AreEqual((long)Error.TransferDailyLimit, from._TestMsgArchive.OfType<ServerMsg>().Single(m => m.Type == ServerMsgType.Error).Value);
            Assert.AreEqual(200000, from.Balance(Currency.USD));
            // Only the first transfer was booked, and the balance did not move after it.
            Assert.AreEqual(1, Transfer.Find(Currency.USD, from.Id).Count);
        }

        [TestMethod]
        public void TdsTransferAndPreview()
        {
            // At 10%, a 20000 transfer retains 2000. 18000 reaches TDSCashout, and TDSFunds drops
            // from 50000 to 30000. The later 40000 request exceeds the 30000 left.
            Settings.All["_TDSTaxPercentageTag"] = "0.1";
            Settings.All["_TDSTaxFreeTag"] = "10000";
            MemberConnection member = NewMember();
            Fund(member, 50000, Currency.TDSFunds);

            // PlayerTransferCalc only reports the retained amount; the balance is still 50000 when
            // the real transfer starts.
            ServerMsg preview = Process(member, new ClientMsg { Type = ClientMsgType.PlayerTransferCalc, Value = 20000 }, ServerMsgType.PlayerTransferCalc);
            Assert.AreEqual(2000, preview.Value2);
            ServerMsg done = Process(member, new ClientMsg { Type = ClientMsgType.PlayerTransferError, Value = 20000 }, ServerMsgType.PlayerTransferError);
            Assert.AreEqual(Error.NoError, done.ErrorCode);
            Assert.AreEqual(30000, member.Balance(Currency.TDSFunds));
            Assert.AreEqual(18000, member.Balance(Currency.TDSCashout));
            Assert.AreEqual(2000, TDSTransfer.Find(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1)).Single(t => t.IdMember == member.Id).AmountRetained);
            Assert.AreEqual(Error.TDSAccountInsuficient, Process(member, new ClientMsg { Type = ClientMsgType.PlayerTransferError, Value = 40000 }, ServerMsgType.PlayerTransferError).ErrorCode);
        }

        [TestMethod]
        public void BitcoinWithdrawalBooksTheAddress()
        {
            MemberConnection member = NewMember();
            Fund(member, 5000000, Currency.Bitcoin);
            // Withdrawing 2000000 of 5000000 leaves 3000000. The reply's Value is the Id of the
            // booked row, and its Text is null on success.
            ServerMsg reply = Process(member, new ClientMsg
            {
                Type = ClientMsgType.PlayerRequestWithdraw, Value = 2000000, Value2 = (int)Currency.Bitcoin, Str1 = "1BoatSLRHtKNngkdXEeobR76b53LETtpyT"
            }, ServerMsgType.WithdrawCompleted);

            Assert.IsTrue(reply.Value > 0, reply.Text);
            Assert.IsNull(reply.Text);
            Assert.AreEqual(3000000, member.Balance(Currency.Bitcoin));
            DepositAndWithdraw row = DepositAndWithdraw.Find(member.Id, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), Currency.Bitcoin).Single(d => d.Id == reply.Value);
            Assert.AreEqual(-2000000, row.Amount);
            // The row is a negative amount, and the address sent in Str1 is stored as its gateway
            // id.
            Assert.AreEqual("1BoatSLRHtKNngkdXEeobR76b53LETtpyT", row.GatewayId);

            // A withdrawal of exactly the fee is refused with Value 0. A USD withdrawal is refused
            // with the text shown.
            reply = Process(member, new ClientMsg { Type = ClientMsgType.PlayerRequestWithdraw, Value = Settings.BitcoinFee, Value2 = (int)Currency.Bitcoin, Str1 = "x" }, ServerMsgType.WithdrawCompleted);
            Assert.AreEqual(0, reply.Value);
            Assert.AreEqual("Currency not supported for withdraw", Process(member, new ClientMsg { Type = ClientMsgType.PlayerRequestWithdraw, Value = 2000000, Value2 = (int)Currency.USD }, ServerMsgType.WithdrawCompleted).Text);
        }

        [TestMethod]
        public void PlayMoneyOnRequestAndAtLogin()
        {
            MemberConnection member = NewMember();
            // The Error reply type only serves Process; the return value is ignored, and the
            // balance shows the outcome.
            Process(member, new ClientMsg { Type = ClientMsgType.PlayerRequestPlayMoney }, ServerMsgType.Error);
            Assert.AreEqual(Settings.PlayMoneyGiven, member.Balance(Currency.PlayMoney));
            Process(member, new ClientMsg { Type = ClientMsgType.PlayerRequestPlayMoney }, ServerMsgType.Error);
            Assert.AreEqual(Settings.PlayMoneyGiven, member.Balance(Currency.PlayMoney), "nothing more while the balance is full");
            Assert.AreEqual("freemoney", DepositAndWithdraw.Find(member.Id, DateTime.MinValue, DateTime.MinValue, Currency.PlayMoney).Single().Gateway);

            MemberConnection login = NewMember();
            // Logging in refills play money without any request and books it under a different
            // gateway name.
            PokerEngine.Current.LoginSuccess(login);
            Assert.AreEqual(Settings.PlayMoneyGiven, login.Balance(Currency.PlayMoney));
            Assert.AreEqual("autorefill", DepositAndWithdraw.Find(login.Id, DateTime.MinValue, DateTime.MinValue, Currency.PlayMoney).Single().Gateway);
        }

        [TestMethod]
        public void FirstDepositBonusUnlockedAgainstPoints()
        {
            // 100 points per 1000 of value. A 50000 first deposit at 50% gives a 25000 gift.
            Settings.All["PointExchangeRatePoints"] = "100";
            Settings.All["PointExchangeRateValue"] = "1000";
            Member skin = NewAffiliate("127.0.2.1", MemberType.Skin, 1);
            MemberConnection member = NewMember("127.0.2.1");
            Assert.AreEqual(skin.Id, member.IdParent, "tracked by ip");
            Assert.AreEqual(skin.Id, member.IdSkin);

            TransferExternal.Deposit(member, 50000, Currency.USD, Guid.NewGuid().ToString("N"), "test");
            // Two deposits, but Single requires exactly one first-deposit gift.
            TransferExternal.Deposit(member, 50000, Currency.USD, Guid.NewGuid().ToString("N"), "test");
            Gift gift = GiftEx.Find(member.Id).Single();
            Assert.AreEqual(GiftType.FirstDeposit, gift.Type);
            Assert.AreEqual(25000, gift.AmountTotal);
            Assert.IsTrue(WaitFor(() => AggregateData.Find(AggregateType.GiftValueReceived, Currency.USD, member.Id) == 25000), "a bonus is a gift value");

            Transaction.Deposit(member.Id, 1000, Currency.USD, Guid.NewGuid().ToString("N"), "test", AccountType.Points);
            Process(member, new ClientMsg { Type = ClientMsgType.PlayerGiftUnlock, Value = gift.Id, Value2 = 5000 }, ServerMsgType.Error);
            Assert.IsFalse(member._TestMsgArchive.OfType<ServerMsg>().Any(m => m.Type == ServerMsgType.Error));
            Assert.AreEqual(105000, member.Balance(Currency.USD));
            // Unlocking 5000 costs 500 of the 1000 points. The balance becomes 100000 deposited
            // plus 5000, and 20000 of the gift stays locked.
            Assert.AreEqual(500, member.Balance(Currency.USD, AccountType.Points), "5000 unlocked at 100 points per 1000");
            Assert.AreEqual(20000, GiftEx.Select(gift.Id).AmountRemaining);
            Assert.AreEqual(-5000, Account.Select(skin.Id, Currency.USD, AccountType.Affiliate).Amount, "the skin pays the bonus");

            // 10000 would cost 1000 points while only 500 remain, so it is refused and the gift is
            // unchanged.
            ServerMsg refused = Process(member, new ClientMsg { Type = ClientMsgType.PlayerGiftUnlock, Value = gift.Id, Value2 = 10000 }, ServerMsgType.Error);
            Assert.AreEqual("You don't have enought points", refused.Text);
            Assert.AreEqual(20000, GiftEx.Select(gift.Id).AmountRemaining);
        }

        [TestMethod]
        public void SystemGiftUnlockBookedAndCountedOnce()
        {
            Settings.All["PointExchangeRatePoints"] = "100";
            Settings.All["PointExchangeRateValue"] = "1000";
            MemberConnection member = NewMember();
            // A system-provided signup bonus of 10000. The 1000 points deposited next are exactly
            // enough to unlock all of it.
            var gift = new Gift { Type = GiftType.SignupBonus, Currency = Currency.USD, AmountTotal = 10000, IdMember = member.Id, Provider = GiftProviderType.System };
            GiftEx.Create(gift);
            Transaction.Deposit(member.Id, 1000, Currency.USD, Guid.NewGuid().ToString("N"), "test", AccountType.Points);

            Process(member, new ClientMsg { Type = ClientMsgType.PlayerGiftUnlock, Value = gift.Id, Value2 = 10000 }, ServerMsgType.Error);
            Assert.AreEqual(10000, member.Balance(Currency.USD));
            Assert.AreEqual(-10000, member.Balance(Currency.USD, AccountType.GameGift));
            Assert.AreEqual(0, member.Balance(Currency.USD, AccountType.Points));
            Assert.IsTrue(WaitFor(() => AggregateData.Find(AggregateType.UnlockBonus, Currency.USD, member.Id) >= 10000));
            // The pause gives a second booking time to appear, so the exact check proves the
            // aggregate counted the unlock once.
            Thread.Sleep(500);
            Assert.AreEqual(10000, AggregateData.Find(AggregateType.UnlockBonus, Currency.USD, member.Id));
        }

        [TestMethod]
        public void BitcoinDepositFileCreditedOnceForgedNot()
        {
            MemberConnection member = NewMember();
            // The deposit address is the local part of the member's e-mail, and deposits written
            // to it credit this member.
            string address = member.Profile.Email.Substring(0, member.Profile.Email.IndexOf('@'));
            // Each run gets its own temporary folder, so files from other runs don't mix in.
            Settings.BitcoinFolderTransactions = Path.Combine(Path.GetTempPath(), "money-btc-" + Guid.NewGuid().ToString("N"));
            string deposits = Settings.BitcoinFolderTransactionsDeposits;
            Directory.CreateDirectory(deposits);
            Action<string, string, long, string> file = (name, hash, value, to) => File.WriteAllText(Path.Combine(deposits, name),
                string.Format("transaction_hash: {0}\nvalue: {1}\naddress: {2}\n", hash, value, to));
            // paid and paid-again share tx1 and must be credited once (150000). forged claims more
            // than the chain reports. unknown names another address. short lacks the value and
            // address lines.
            file("paid.txt", "tx1", 150000, address);
            file("paid-again.txt", "tx1", 150000, address);
            file("forged.txt", "tx2", 900000, address);
            file("unknown.txt", "tx3", 5000, "nobody" + address);
            File.WriteAllText(Path.Combine(deposits, "short.txt"), "transaction_hash: tx4\n");

            string url = "http://127.0.0.1:" + FreePort() + "/";
            // AddTransaction sets what the chain reports for each hash. The watcher compares the
            // files against it, so tx2 reports only 1000 against the file's 900000.
            using (var blockchain = new Blockchain.BlockchainStandIn(url))
            {
                blockchain.AddTransaction("tx1", address, 150000);
                blockchain.AddTransaction("tx2", address, 1000);
                blockchain.AddTransaction("tx3", "nobody" + address, 5000);
                Settings.All["_BlockchainUrl"] = url;

                // A file still held open by its writer is read once the writer has closed it.
                blockchain.AddTransaction("tx6", address, 30000);
                // FileShare.None holds the file exclusively while the watcher starts. The rest is
                // written after 2 s, and the file is closed at the end of the using block.
                using (var writer = new StreamWriter(new FileStream(Path.Combine(deposits, "slow.txt"), FileMode.CreateNew, FileAccess.Write, FileShare.None)))
                {
                    writer.Write("transaction_hash: tx6\n");
                    writer.Flush();
                    new Thread(BitcoinManager.StartWatchThread) { IsBackground = true }.Start();
                    Thread.Sleep(2000);
                    writer.Write(string.Format("value: 30000\naddress: {0}\n", address));
                }
                Assert.IsTrue(WaitFor(() => Directory.GetFiles(deposits).Length == 0), "every file moved");
                // 150000 from tx1 plus 30000 from the slow file gives 180000.
                Assert.IsTrue(WaitFor(() => member.Balance(Currency.Bitcoin) == 180000), "the open file credited once the writer has closed it");

                // A file arriving later is seen by the watcher.
                blockchain.AddTransaction("tx5", address, 20000);
                // The pause makes sure the watcher is already running when the file appears.
                // 180000 plus 20000 gives 200000.
                Thread.Sleep(2000);
                file("later.txt", "tx5", 20000, address);
                Assert.IsTrue(WaitFor(() => member.Balance(Currency.Bitcoin) == 200000), "the later deposit is credited");
            }
            // processed holds paid, paid-again, slow and later. The other three files each went to
            // the folder that names their problem.
            Assert.AreEqual(4, Directory.GetFiles(Path.Combine(deposits, "processed")).Length);
            Assert.IsTrue(File.Exists(Path.Combine(deposits, "forgedtx", "forged.txt")));
            Assert.IsTrue(File.Exists(Path.Combine(deposits, "notfound", "unknown.txt")));
            Assert.IsTrue(File.Exists(Path.Combine(deposits, "dataerror", "short.txt")));
        }

        [TestMethod]
        public void BitcoinAutomaticWithdrawalRunsWithoutDepositFolder()
        {
            MemberConnection member = NewMember();
            Fund(member, 50000, Currency.Bitcoin);
            // Last logout 48 hours ago, with no deposit folder configured. The watcher must still
            // withdraw the whole balance to the e-mail's local part.
            Sql.ExectSQL("update member set DateLastLogout = DATEADD(hh, -48, GETUTCDATE()) where id = {0}", member.Id);
            Settings.BitcoinFolderTransactions = null;
            new Thread(BitcoinManager.StartWatchThread) { IsBackground = true }.Start();
            Assert.IsTrue(WaitFor(() => member.Balance(Currency.Bitcoin) == 0), "the inactive member's coins are withdrawn");
            Assert.AreEqual(member.Profile.Email.Substring(0, member.Profile.Email.IndexOf('@')), DepositAndWithdraw.Find(member.Id, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), Currency.Bitcoin).Single(d => d.Amount < 0).GatewayId);
        }

        [TestMethod]
        public void NetTellerDepositPaidOnlyWhenTheServiceSaysSo()
        {
            MemberConnection member = NewMember();
            string url = "http://127.0.0.1:" + FreePort() + "/netteller/";
            Settings.All["_NetTellerUrl"] = url;
            var deposit = new ClientMsg { Type = ClientMsgType.PlayerTeller, Value = 20000, Value2 = 1234, Str1 = "acct", Str2 = "note" };
            using (var netTeller = new NetTeller.NetTellerStandIn(url))
            {
                // While the service reports unpaid, the reply is -1 and nothing is credited. Once
                // Paid is set, the reply is 1, and the request carried Str1 as AccountId.
                Assert.AreEqual(-1, Process(member, deposit, ServerMsgType.DepositNetTellerResponse).Value);
                Assert.AreEqual(0, member.Balance(Settings.RealMoney));

                netTeller.Paid = true;
                Assert.AreEqual(1, Process(member, deposit, ServerMsgType.DepositNetTellerResponse).Value);
                Assert.AreEqual("acct", (string)netTeller.LastRequest["AccountId"]);
            }
            Assert.AreEqual(20000, member.Balance(Settings.RealMoney));
            // Only the paid attempt booked a row and credited the 20000.
            Assert.AreEqual("NetTeller", DepositAndWithdraw.Find(member.Id, DateTime.MinValue, DateTime.MinValue, Settings.RealMoney).Single().Gateway);
        }

        [TestMethod]
        public void RingRakeReachesTheAffiliateAndTheBooksSumToZero()
        {
            // The engine must be running, and loopback must be free of IP restriction so both
            // players can sit. The micro-stakes rake becomes 5% with no stake ceiling and a high
            // cap; it is restored in finally.
            PokerEngine.Current.Status = ServerStatus.Running;
            Settings.All["_IpNotRestricted"] = "127.0.0.1";
            RakeSchedule rakes = Settings.Rakes;
            long oldMax = rakes.StakeMaxMicro, oldCap = rakes.Cap2Micro;
            double oldRate = rakes.PercentageMicro;
            rakes.StakeMaxMicro = long.MaxValue;
            rakes.PercentageMicro = 0.05;
            rakes.Cap2Micro = 1000000;
            var members = new List<MemberConnection>();
            try
            {
                Member skin = NewAffiliate("127.0.3.1", MemberType.Skin, 1);
                // Game logic stays suspended, so the test steps the table round by round.
                var table = new Table(new TableTemplate { IdTemplate = -1, Type = TableType.Regular, Blind = 1000, Currency = Currency.USD, MaxPlayers = 10 }, 1) { __SuspendGameLogic = true };
                // The house's affiliate balance before the hand, so its share can be checked as an
                // increase.
                long houseRake = Account.Select(Settings.HouseId, Currency.USD, AccountType.Affiliate).AmountWithFraction;
                for (int rank = 0; rank < 2; rank++)
                {
                    // One player is the skin's, the other the house's.
                    MemberConnection member = NewMember(rank == 0 ? "127.0.3.1" : "127.0.0.1");
                    Fund(member, 200000, Currency.USD);
                    PokerEngine.Current.Members[member.Id] = member;
                    table.TakeSeatRing(rank, member, new List<ServerMsg>());
                    table.Seats[rank].PlayLastRound = true;
                    // 100000 of each player's 200000 becomes chips at the table.
                    Assert.IsTrue(table.BuyChipsRing(table.Seats[rank], 100000, member, TransactionLineType.SitIn));
                    table.JoinTable(member, null);
                    members.Add(member);
                }
                // Clears the first player's archive, lets game logic run, and waits until the
                // table waits again and that player was told whose turn it is. Then it suspends
                // the logic once more.
                Action nextRound = () =>
                {
                    members[0]._TestMsgArchive.Clear();
                    table.__SuspendGameLogic = false;
                    table.CheckGameStatusUpdateNow();
                    Assert.IsTrue(WaitFor(() => table.IsWaiting && TestArchive.ServerMessages(members[0]).Any(m => m.Type == ServerMsgType.PlayerTurnChange)));
                    table.__SuspendGameLogic = true;
                };
                // The dealer calls the big blind, the big blind checks, then both check to the showdown.
                nextRound();
                long hand = table.HandNumber;
                // Each player ends up with 2000 in the pot, 4000 in all. A bid of 0 is a check.
                table.Bid(members[0], 2000);
                table.Bid(members[1], 2000);
                for (int street = 0; street < 3; street++)
                {
                    nextRound();
                    table.Bid(members[1], 0);
                    table.Bid(members[0], 0);
                }
                nextRound();

                string players = members[0].Id + "," + members[1].Id;
                // Sums the amounts of one transaction type for this hand, matched by the data
                // column, over both players.
                Func<TransactionLineType, long> booked = type => Sql.DbNullToInt64(Sql.ExecuteScalar(
                    "select sum(amount) from transactions where data = {0} and type = {1} and idMember in ({2})", hand, (int)type, players));
                // 5% of 4000 is 200 of rake. Each player's share is 100, so the skin gets 100 from
                // its player and the house 100 from the other. The winner gets 3800.
                Assert.AreEqual(100, Account.Select(skin.Id, Currency.USD, AccountType.Affiliate).AmountWithFraction, "5% of its player's 2000");
                Assert.AreEqual(houseRake + 100, Account.Select(Settings.HouseId, Currency.USD, AccountType.Affiliate).AmountWithFraction);
                long rake = booked(TransactionLineType.Rake);
                Assert.AreEqual(200, rake);
                Assert.AreEqual(-4000, booked(TransactionLineType.HandBet), "each bettor is debited the whole bet");
                Assert.AreEqual(4000 - rake, booked(TransactionLineType.HandWon));
                // The smallest bet row is -2000, so each bettor is debited in one row, not in
                // pieces.
                Assert.AreEqual(-2000, Sql.DbNullToInt64(Sql.ExecuteScalar("select min(amount) from transactions where data = {0} and type = {1} and idMember in ({2})", hand, (int)TransactionLineType.HandBet, players)));
            }
            finally
            {
                rakes.StakeMaxMicro = oldMax;
                rakes.PercentageMicro = oldRate;
                rakes.Cap2Micro = oldCap;
                MemberConnection removed;
                members.ForEach(m => PokerEngine.Current.Members.TryRemove(m.Id, out removed));
            }
        }

        [TestMethod]
        public void TrustDepositsChipsAndWithdrawals()
        {
            // The old value is kept so finally can restore it.
            string oldEnableTrust = Settings.Get("_EnableTrust");
            Settings.All["_EnableTrust"] = "true";
            try
            {
                Member trustMember = NewMember();
                // The trust member is its own trust, with a USD trusts row that sets ratio bounds
                // of 25 and 40.
                Sql.ExectSQL("update member set type = {0}, idTrust = {1} where id = {1}", (int)MemberType.Trust, trustMember.Id);
                Sql.ExectSQL("insert into trusts (idMember, currency, balance, minRatio, maxRatio) values ({0}, {1}, 0, 25, 40)", trustMember.Id, (int)Currency.USD);
                Member chips = NewMember();
                // A skin under the trust, which receives the chips the trust issues.
                Sql.ExectSQL("update member set type = {0}, idparent = {1}, idTrust = {1} where id = {2}", (int)MemberType.Skin, trustMember.Id, chips.Id);

                Trust.Select(trustMember.Id, Currency.USD).AddDeposits(100000, "wire");
                // Selected again after the deposit, so the totals include it.
                Trust trust = Trust.Select(trustMember.Id, Currency.USD);
                Assert.AreEqual(100000, trust.CashReserveAmt);
                Assert.AreEqual(100000, trust.DepositsAmt);

                string error;
                trust.IssueChips(500000, "issue", out error);
                // 500000 in chips is refused with the ratio message, while 50000 passes and
                // reaches the skin's balance.
                StringAssert.StartsWith(error, "The ratio must be above 25% after chips are purchase");
                trust.IssueChips(50000, "issue", out error);
                Assert.IsNull(error);
                Assert.AreEqual(50000, chips.Balance(Currency.USD));
                // Returning 80000 is more than the 50000 issued and is refused. Returning 20000
                // leaves 30000 in chips.
                trust.ReturnedChips(80000, "return", out error);
                Assert.IsNotNull(error, "more than the chips issued");
                trust.ReturnedChips(20000, "return", out error);
                Assert.IsNull(error);
                Assert.AreEqual(30000, trust.SkinChipsAvailableAmt);

                trust.AddWithdraw(30000, "wire-out");
                // Selected again to read the totals after the withdrawal. Reserve goes from 100000
                // to 70000, and chips stay at 30000.
                trust = Trust.Select(trustMember.Id, Currency.USD);
                Assert.AreEqual(70000, trust.CashReserveAmt);
                Assert.AreEqual(-30000, trust.WithdrawalsAmt);
                Assert.AreEqual(30000, trust.SkinChipsAvailableAmt);
                Assert.IsTrue(Trust.Find(Currency.USD).Any(t => t.Id == trustMember.Id));
            }
            finally
            {
                Settings.All["_EnableTrust"] = oldEnableTrust;
            }
        }

        [TestMethod]
        public void TrustFindUsesRequestedCurrency()
        {
            Member trustMember = NewMember();
            Sql.ExectSQL("update member set type = {0}, idTrust = {1} where id = {1}", (int)MemberType.Trust, trustMember.Id);
            Sql.ExectSQL("insert into trusts (idMember, currency, balance, minRatio, maxRatio) values ({0}, {1}, 0, 25, 40)", trustMember.Id, (int)Currency.IndianRupee);
            Trust found = Trust.Find(Currency.IndianRupee).Single(t => t.Id == trustMember.Id);
            // The trust's required reserve must be the minimum balance parsed for rupees, and the
            // same as the one Select reports.
            Assert.AreEqual(Formatting.ParseNumber(Trust.MinBalance, Currency.IndianRupee), found.RequiredCashReserveAmt);
            Assert.AreEqual(Trust.Select(trustMember.Id, Currency.IndianRupee).RequiredCashReserve, found.RequiredCashReserve);
        }

        [TestMethod]
        public void WithdrawChecksTheDebitedAccount()
        {
            MemberConnection member = NewMember();
            Fund(member, 50000, Currency.USD);
            // The Chips account holds nothing, so the withdrawal throws and neither account
            // changes.
            Assert.ThrowsException<Exception>(() => Transaction.Withdraw(member.Id, 20000, Currency.USD, "out", "test", AccountType.Chips));
            Assert.AreEqual(0, member.Balance(Currency.USD, AccountType.Chips));
            Assert.AreEqual(50000, member.Balance(Currency.USD));
        }

        [TestMethod]
        public void AffiliateTrackedByIp()
        {
            Member first = NewAffiliate("127.0.4.1", MemberType.Agent, 0), second = NewAffiliate("127.0.4.2", MemberType.Agent, 0);
            string error;
            Tracking.Track("127.0.4.1", second.Profile.Username, null, null, out error);
            Assert.AreEqual(second.Profile.Username, Tracking.GetReferalOfIfValid("127.0.4.1"), "the last referral wins");
            Assert.AreEqual(second.Id, NewMember("127.0.4.1").IdParent);

            // A referral to a name that is no member gives null. Loopback is not tracked. An empty
            // IP gives an error text.
            Tracking.Track("127.0.4.2", "nobody-" + Guid.NewGuid().ToString("N"), null, null, out error);
            Assert.IsNull(Tracking.GetReferalOfIfValid("127.0.4.2"), "a referral that is no member");
            Tracking.Track("127.0.0.1", first.Profile.Username, null, null, out error);
            Assert.IsNull(Tracking.GetReferalOf("127.0.0.1"), "loopback is never referred");
            Tracking.Track("", first.Profile.Username, null, null, out error);
            Assert.AreEqual("ipAddress not supplied", error);
        }

        [TestMethod]
        public void ReportsReturnTheBookedRows()
        {
            Member affiliate = NewAffiliate("127.0.5.1", MemberType.Agent, 0);
            MemberConnection member = NewMember("127.0.5.1");
            Fund(member, 70000, Currency.USD);
            // A deposit of 70000 and a withdrawal of 20000, with their aggregates awaited because
            // they are written on another thread.
            Transaction.Withdraw(member.Id, 20000, Currency.USD, "out", "test");
            Assert.IsTrue(WaitFor(() => AggregateData.Find(AggregateType.WithdrawalAmt, Currency.USD, member.Id) == 20000
                && AggregateData.Find(AggregateType.DepositAmt, Currency.USD, member.Id) == 70000));

            Assert.AreEqual(70000, AggregateData.FindRecursive(AggregateType.DepositAmt, Currency.USD, affiliate.Id, 1));
            // One distinct member had deposits or withdrawals under this affiliate.
            Assert.AreEqual(1, AggregateData.FindCountDistinct(Currency.USD, affiliate.Id, null, null, AggregateType.DepositNb, AggregateType.WithdrawalNb));
            Assert.AreEqual(70000, AggregateData.FindByCustomer(Currency.USD, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1), AggregateType.DepositAmt)[member.Id]);
            Assert.AreEqual(70000, AggregateData.GetByDate(AggregateType.DepositAmt, affiliate.Id, Currency.USD).Values.Sum());

            var summary = new AccountSummaryData(Currency.USD, affiliate.Id);
            StringAssert.Contains(summary.GetDataRow(AggregateType.DepositAmt), "<td>" + Formatting.FormatNumberWithUnit(70000, Currency.USD) + "</td>");
            StringAssert.Contains(summary.GetDataRow(AggregateType.DepositNb), "<td>1</td>");

            var rows = DepositAndWithdraw.Find(0, DateTime.MinValue, DateTime.MinValue, Currency.USD, 0, affiliate.Id).ToList();
            // Both of the member's rows come back when searching by affiliate, in any order.
            CollectionAssert.AreEquivalent(new long[] { 70000, -20000 }, rows.Select(r => r.Amount).ToList());
            Assert.AreEqual(2, DepositAndWithdraw.Find(Currency.USD).Count(r => r.IdMember == member.Id));
        }

        /// <summary>
        /// Lets the system pick an unused loopback port and releases it for a local service the
        /// test starts next.
        /// </summary>
        static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
