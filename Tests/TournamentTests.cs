/*
 * Drives sit-n-gos and scheduled tournaments the way clients do, by passing ClientMsg objects to
 * PokerEngine.Current.ProcessClientMessage in test mode. The tests check registration, blinds,
 * breaks, rebuys, recovery and payouts against the shared test database. NewMember creates a
 * funded member, adds its connection to the engine and gives it a message archive; NewTournament
 * saves a template and lets the engine open its registering instance. Replies are read from each
 * member's archive through TestArchive, and balances from the accounts table. Tests that need
 * hands played skip the start wait and call BidMost for every member in a loop, while tests that
 * only need a started tournament hold its tables with __SuspendGameLogic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PokerGameServer.UnitTests
{
    /// <summary>
    /// Sit-n-gos and scheduled tournaments, driven as clients drive them: through
    /// PokerEngine.Current.ProcessClientMessage in test mode, against the shared test database.
    /// </summary>
    [TestClass]
    public class TournamentTests
    {
        /// <summary>
        /// Every member, deposit and template here uses USD, and balances and totals are read in
        /// it.
        /// </summary>
        const Currency Cur = Currency.USD;
        /// <summary>
        /// Entry fee of every template unless a test overrides it. With the 5000 deposit, one entry
        /// leaves 4000 in funds.
        /// </summary>
        const long Fee = 1000;
        const long Deposit = 5000;

        [TestInitialize]
        public void Init()
        {
            // In test mode each member's messages are archived in _TestMsgArchive, which the
            // assertions read.
            PokerEngine.TestMode = true;
            // The engine is shared with other test classes, so each test sets its status again.
            PokerEngine.Current.Status = ServerStatus.Running;
        }

        static MemberConnection NewMember(long deposit = Deposit)
        {
            var name = "tourn" + Guid.NewGuid().ToString("N").Substring(0, 12);
            string error;
            // No password is given. If the account is not created, the assert shows the error
            // text.
            var member = Member.CreateAccount(new MemberProfile { Username = name, Email = name + "@example.com" }, IPAddress.Loopback.ToString(), out error);
            Assert.IsNotNull(member, error);
            // A CommunicationProtocol with no socket behind it; the member is reached only through
            // the engine and the archive.
            var mc = MemberConnection.Select(member.Id, new CommunicationProtocol());
            // Added to the engine's Members map, so the engine finds the connection by member id.
            PokerEngine.Current.Members[member.Id] = mc;
            if (deposit > 0)
                Transaction.Deposit(member.Id, deposit, Cur, name, string.Empty);
            // A fresh archive list, so messages from other tests never reach this member's reads.
            mc._TestMsgArchive = new List<object>();
            return mc;
        }

        /// <summary>Saves a template and lets the engine load it and open its instance, as at start.</summary>
        static Tournament NewTournament(TableType type, int minPlayers, int maxPlayers, Action<TableTemplate> setup = null)
        {
            // PeriodDuration 5 gives the five-minute blind periods the clock tests rely on.
            // NbChips 1000 is each player's starting stack.
            var template = new TableTemplate
            {
                Name = "Tourn " + Guid.NewGuid().ToString("N").Substring(0, 8),
                Type = type,
                Currency = Cur,
                Limit = LimitType.NL,
                Fee = Fee,
                MinPlayers = minPlayers,
                MaxPlayers = maxPlayers,
                PeriodDuration = 5,
                NbChips = 1000,
            };
            // Overrides are applied before Save, so they are stored with the template the engine
            // reloads.
            setup?.Invoke(template);
            template.Save();
            // The engine reloads templates and opens their tournaments, as it does when it starts.
            PokerEngine.Current.LoadTemplate();
            PokerEngine.Current.CreateTablesAndTournaments();
            return OpenInstance(template.IdTemplate);
        }

        static Tournament OpenInstance(int idTemplate)
        {
            // Single fails when the template has no registering instance, or more than one.
            return PokerEngine.Current.Tournaments.Values.Single(t => t.IdTemplate == idTemplate && t.Summary.Status == TournamentStatus.Registering);
        }

        static void Send(MemberConnection mc, ClientMsg msg)
        {
            PokerEngine.Current.ProcessClientMessage(mc, msg);
        }

        static List<ServerMsg> Messages(MemberConnection mc)
        {
            return TestArchive.ServerMessages(mc);
        }

        static Error LastError(MemberConnection mc)
        {
            var error = Messages(mc).LastOrDefault(m => m.Type == ServerMsgType.Error);
            // With no error message the result is Success. Otherwise the message's long Value is
            // cast through int to the Error enum.
            return error == null ? Error.Success : (Error)(int)error.Value;
        }

        static long Balance(MemberConnection mc, AccountType type = AccountType.Funds)
        {
            return Account.Select(mc.Id, Cur, type, true).AmountWithFraction;
        }

        static long TotalOfAllAccounts()
        {
            // Sum of every USD account, across all members and account types. Tests compare two
            // such sums to check that money only moved between accounts.
            return Sql.DbNullToInt64(Sql.ExecuteScalar("select sum(amount) from accounts where currency = " + (int)Cur));
        }

        /// <summary>Tables wait 30 s before the first hand of a tournament: the test skips that wait.</summary>
        static void SkipStartWait(Table table)
        {
            // Reflection clears the private pause deadline, and CheckGameStatusUpdateNow makes the
            // table act on that right away.
            typeof(Table).GetField("_timeoutPause", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(table, null);
            table.CheckGameStatusUpdateNow();
        }

        static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < deadline)
                Thread.Sleep(50);
            // The condition is checked once more after the loop, so one that turned true at the
            // deadline still counts.
            return condition();
        }

        /// <summary>A started heads-up sit-n-go whose blind clock started minutesAgo minutes ago.</summary>
        static Tournament StartedHeadsUp(MemberConnection[] members, int minutesAgo, Action<TableTemplate> setup = null)
        {
            var t = NewTournament(TableType.SitnGo, 2, 2, setup);
            foreach (var mc in members)
                Send(mc, ClientMsg.MTTRegister(t.Id, true));
            Assert.AreEqual(TournamentStatus.Started, t.Summary.Status);
            // Moving DateStarting back sets the blind clock. With five-minute periods, 21 minutes
            // ago is four whole periods, the level BlindsRiseWithTheClock expects.
            t.Summary.DateStarting = DateTime.UtcNow.AddMinutes(-minutesAgo);
            return t;
        }

        /// <summary>
        /// On his turn, a player bets the most his last turn message allows (all-in, or as much as
        /// the others can cover), else calls.
        /// </summary>
        static void BidMost(Table table, MemberConnection mc)
        {
            var p = table.GetPlayer(mc.Id);
            var turn = Messages(mc).LastOrDefault(m => m.Type == ServerMsgType.BidTurn && m.IdTable == table.Id);
            if (p != null && p.Status != PlayerStatus.Normal) // back after a timeout, else the table acts for him from now on
                Send(mc, new ClientMsg { Type = ClientMsgType.PlayerStatus, IdTable = table.Id, Value2 = (int)PlayerStatus.Normal });
            // Nothing to do unless he still has chips and his last BidTurn on this table names
            // him.
            if (p == null || p.Money == 0 || turn == null || turn.IdPlayer != mc.Id)
                return;
            // The bid comes from the turn message. With Value2 above 0 it is Value3. Otherwise a
            // Value of -1 means all-in, his stack plus what he has already bid (800 + 200 = 1000),
            // and any other Value is bid as it is.
            long bid = turn.Value2 > 0 ? turn.Value3 : turn.Value == -1 ? p.Money + p.MoneyBid : turn.Value;
            // HandNumber ties the bid to the current hand.
            Send(mc, new ClientMsg { Type = ClientMsgType.PlayerBid, IdTable = table.Id, HandNumber = table.HandNumber, Value2 = bid });
        }

        /// <summary>Every player bets the most he can whenever it is his turn, until the tournament ends (4 min at most).</summary>
        static void PlayAllInUntilEnd(Tournament t, IList<MemberConnection> members)
        {
            // Without this, every table would first wait 30 s.
            foreach (var table in t.GetTables())
                SkipStartWait(table);
            var deadline = DateTime.UtcNow.AddMinutes(4);
            while (t.Summary.Status != TournamentStatus.Completed && DateTime.UtcNow < deadline)
            {
                // The loop walks a copy of the table list, since tables can be merged while it
                // runs.
                foreach (var table in t.GetTables().ToList())
                    foreach (var mc in members)
                        BidMost(table, mc);
                Thread.Sleep(50);
            }
            // The failure message counts archived messages with the text timeout across all
            // members.
            Assert.AreEqual(TournamentStatus.Completed, t.Summary.Status, "the tournament should end within 4 minutes; timeouts: " + members.Sum(mc => Messages(mc).Count(m => m.Text == "timeout")));
        }

        [TestMethod]
        public void SitnGoRegisterPlayPayout()
        {
            var t = NewTournament(TableType.SitnGo, 3, 3);
            // Taken before the members are created and funded, so the final comparison covers
            // deposits, fees and payouts together.
            long total = TotalOfAllAccounts();
            var members = new List<MemberConnection> { NewMember(), NewMember(), NewMember() };

            foreach (var mc in members)
                Send(mc, ClientMsg.MTTRegister(t.Id, true));

            // MinPlayers equals MaxPlayers, so the third registration starts the sit-n-go at once.
            Assert.AreEqual(TournamentStatus.Started, t.Summary.Status);
            Assert.AreEqual(3, t.Summary.NbPlayerRegistered);
            foreach (var mc in members)
            {
                // 5000 deposit less the 1000 fee; the fee sits in the Chips account while the
                // tournament runs.
                Assert.AreEqual(Deposit - Fee, Balance(mc), "fee charged");
                Assert.AreEqual(Fee, Balance(mc, AccountType.Chips));
            }
            // Once this instance starts, the engine opens another registering instance of the same
            // template.
            Assert.AreNotEqual(t.Id, OpenInstance(t.IdTemplate).Id, "a new instance opens");

            PlayAllInUntilEnd(t, members);

            var winner = t.RegisteredPlayers.Values.Single(p => p.EndingPosition == 1);
            CollectionAssert.AreEquivalent(new[] { 1, 2, 3 }, t.RegisteredPlayers.Values.Select(p => p.EndingPosition).ToArray());
            foreach (var mc in members)
            {
                // The winner takes all three fees: 4000 + 3000 = 7000. The others stay at 4000.
                Assert.AreEqual(mc.Id == winner.Id ? Deposit - Fee + 3 * Fee : Deposit - Fee, Balance(mc));
                Assert.AreEqual(0, Balance(mc, AccountType.Chips));
            }
            Assert.AreEqual(total, TotalOfAllAccounts(), "every balance adds up");
            // The winner is also recorded in the tournaments row.
            Assert.AreEqual(winner.Id, Sql.DbNullToInt(Sql.ExecuteScalar("select idMemberWinner from tournaments where id = " + t.Id)));
        }

        [TestMethod]
        public void RegisterAndUnregisterRefunds()
        {
            var t = NewTournament(TableType.SitnGo, 3, 3);
            var mc = NewMember();

            // The member views the tournament first; after registering, his archive must hold an
            // MTTPlayerRegister message naming him.
            Send(mc, ClientMsg.MTTView(t.Id, true));
            Send(mc, ClientMsg.MTTRegister(t.Id, true));
            Assert.AreEqual(Deposit - Fee, Balance(mc));
            Assert.IsTrue(Messages(mc).Any(m => m.Type == ServerMsgType.MTTPlayerRegister && m.IdPlayer == mc.Id));

            // Unregistering before the start refunds the fee in full and empties the Chips
            // account.
            Send(mc, ClientMsg.MTTRegister(t.Id, false));
            Assert.AreEqual(Deposit, Balance(mc));
            Assert.AreEqual(0, Balance(mc, AccountType.Chips));
            Assert.AreEqual(0, t.Summary.NbPlayerRegistered);
        }

        [TestMethod]
        public void RegistrationRefusals()
        {
            var t = NewTournament(TableType.SitnGo, 2, 2);
            var first = NewMember();
            var poor = NewMember(Fee - 1);

            Send(first, ClientMsg.MTTRegister(t.Id, true));
            // A second registration by the same member is refused, without a second charge.
            Send(first, ClientMsg.MTTRegister(t.Id, true));
            Assert.AreEqual(1, t.Summary.NbPlayerRegistered, "registering twice");
            Assert.AreEqual(Deposit - Fee, Balance(first), "charged once");

            // 999 is one short of the fee. The registration is refused with a transfer error, and
            // the balance stays at 999.
            Send(poor, ClientMsg.MTTRegister(t.Id, true));
            Assert.AreEqual(Error.TournamentEntryFeeUnableToTransferMoney, LastError(poor));
            Assert.AreEqual(Fee - 1, Balance(poor));

            var second = NewMember();
            Send(second, ClientMsg.MTTRegister(t.Id, true));
            // The second registrant fills both seats, which starts the sit-n-go.
            Assert.AreEqual(TournamentStatus.Started, t.Summary.Status);
            // The tables are held, so no hand runs while the rest of the test checks
            // registrations.
            foreach (var table in t.GetTables())
                table.__SuspendGameLogic = true;

            var late = NewMember();
            // After the start, a new registration is refused and nothing is charged.
            Send(late, ClientMsg.MTTRegister(t.Id, true));
            Assert.AreEqual(Error.TournamentRegistrationClosed, LastError(late), "register after the start");
            Assert.AreEqual(Deposit, Balance(late));

            // After the start, unregistering has no effect: the member stays registered and stays
            // charged.
            Send(first, ClientMsg.MTTRegister(t.Id, false));
            Assert.IsTrue(t.RegisteredPlayers.ContainsKey(first.Id), "unregister after the start");
            Assert.AreEqual(Deposit - Fee, Balance(first));
        }

        [TestMethod]
        public void DepositOnlyAndRakeOnlyChecks()
        {
            // Five seats, so three registrations never start it. Both the deposit rule and the
            // rake rule are on.
            var t = NewTournament(TableType.SitnGo, 5, 5, tt => { tt.PlayersWithDepositOnly = true; tt.RestrictionOnlyPlayerWhoPaidRake = true; });
            var noDeposit = NewMember(0);
            var noRake = NewMember();
            var ok = NewMember();
            // Rake of the required amount is recorded for ok only; noRake has a deposit but has
            // paid no rake.
            AggregateData.Add(ok.Id, AggregateType.RakePaid, Settings.RestrictionRakeAmount, Cur);
            var deadline = DateTime.UtcNow.AddSeconds(10); // aggregates are written in the background
            while (DateTime.UtcNow < deadline && (new[] { noRake, ok }.Any(m => AggregateData.Find(AggregateType.DepositAmt, Cur, m.Id) == 0) || AggregateData.Find(AggregateType.RakePaid, Cur, ok.Id) == 0))
                Thread.Sleep(50);

            // noDeposit fails the deposit rule, noRake fails the rake rule, and ok passes both.
            Send(noDeposit, ClientMsg.MTTRegister(t.Id, true));
            Assert.AreEqual(Error.TournamentPlayerMustHaveMadeCashDepositToRegister, LastError(noDeposit));
            Send(noRake, ClientMsg.MTTRegister(t.Id, true));
            Assert.AreEqual(Error.TournamentPlayerMustHavePaidRear, LastError(noRake));
            Send(ok, ClientMsg.MTTRegister(t.Id, true));
            Assert.AreEqual(Error.Success, LastError(ok));
            CollectionAssert.AreEqual(new[] { ok.Id }, t.RegisteredPlayers.Keys.ToArray());
        }

        [TestMethod]
        public void LobbyListsTournaments()
        {
            var t = NewTournament(TableType.SitnGo, 4, 4);
            // soon starts in one hour and is shown two hours before its start; later starts in
            // three hours, outside that window.
            var soon = NewTournament(TableType.Scheduled, 2, 10, tt => { tt.Day = (DayOfWeek)(-2); tt.DateOnce = DateTime.UtcNow.AddHours(1); tt.TimeBeforeShow = 2; });
            var later = NewTournament(TableType.Scheduled, 2, 10, tt => { tt.Day = (DayOfWeek)(-2); tt.DateOnce = DateTime.UtcNow.AddHours(3); tt.TimeBeforeShow = 2; });
            var mc = NewMember();
            Send(mc, ClientMsg.MTTRegister(t.Id, true));
            // These flags let every type, limit, stake, speed and variant through; only the seat
            // filter changes between the two requests.
            var filter = RefreshTableOption.TypeSitnGo | RefreshTableOption.TypeTournament | RefreshTableOption.LimitAny | RefreshTableOption.StakeAny | RefreshTableOption.SpeedAny | RefreshTableOption.VariantAny;

            // Value carries the currency, Value2 the filter and Value3 the seat count.
            Send(mc, new ClientMsg { Type = ClientMsgType.PlayerPoolTables, Value = (int)Cur, Value2 = (int)filter, Value3 = (int)NumberOfSeats.All });
            // The list reply is archived as a List<TournamentSummary>; the last one is the answer
            // to this request.
            var listed = mc._TestMsgArchive.OfType<List<TournamentSummary>>().Last();
            // ImSitOnTheTable marks the tournament the requester is registered in.
            Assert.IsTrue(listed.Single(s => s.Id == t.Id).ImSitOnTheTable);
            Assert.AreEqual(1, listed.Single(s => s.Id == t.Id).NbPlayerRegistered);
            Assert.IsTrue(listed.Any(s => s.Id == soon.Id), "shown TimeBeforeShow hours before its start");
            Assert.IsFalse(listed.Any(s => s.Id == later.Id), "not shown earlier");

            Send(mc, new ClientMsg { Type = ClientMsgType.PlayerPoolTables, Value = (int)Cur, Value2 = (int)filter, Value3 = (int)NumberOfSeats.Heads_Up });
            // The four-seat sit-n-go is left out when only heads-up tables are asked for.
            Assert.IsFalse(mc._TestMsgArchive.OfType<List<TournamentSummary>>().Last().Any(s => s.Id == t.Id), "4 seats, not heads-up");

            Send(mc, ClientMsg.GetTournamentSummary(t.Id));
            // The archived reply is the tournament's own Summary object, not a copy.
            Assert.AreSame(t.Summary, mc._TestMsgArchive.Last());
        }

        [TestMethod]
        public void ViewingAPrivateTournamentNeedsItsPassword()
        {
            var t = NewTournament(TableType.SitnGo, 3, 3, tt => tt.Password = "secret");
            var registered = NewMember();
            var viewer = NewMember();
            Send(registered, ClientMsg.MTTRegister(t.Id, true));

            // A wrong password is refused, and the member is not added as a viewer.
            Send(viewer, ClientMsg.MTTView(t.Id, true, "wrong"));
            Assert.AreEqual(Error.TournamentWrongPassword, LastError(viewer));
            Assert.IsFalse(t.Viewers.ContainsKey(viewer.Id));

            // The right password adds him as a viewer and sends him the tournament's data.
            Send(viewer, ClientMsg.MTTView(t.Id, true, "secret"));
            Assert.IsTrue(t.Viewers.ContainsKey(viewer.Id));
            Assert.IsTrue(Messages(viewer).Any(m => m.Type == ServerMsgType.MTTData));

            Send(viewer, ClientMsg.MTTView(t.Id, false));
            Assert.IsFalse(t.Viewers.ContainsKey(viewer.Id));
        }

        [TestMethod]
        public void ScheduledWithTooFewPlayersIsCancelledAndRefunded()
        {
            // It needs three players but gets two, and it is due 3 s from now.
            var t = NewTournament(TableType.Scheduled, 3, 10, tt => { tt.Day = (DayOfWeek)(-2); tt.DateOnce = DateTime.UtcNow.AddSeconds(3); tt.TimeBeforeRegistration = 1; });
            var members = new[] { NewMember(), NewMember() };
            foreach (var mc in members)
            {
                Send(mc, ClientMsg.MTTView(t.Id, true));
                Send(mc, ClientMsg.MTTRegister(t.Id, true));
            }
            Assert.AreEqual(2, t.Summary.NbPlayerRegistered);

            var deadline = DateTime.UtcNow.AddSeconds(30);
            // Polls for up to 30 s until the engine, having cancelled the tournament, removes it.
            while (PokerEngine.Current.Tournaments.ContainsKey(t.Id) && DateTime.UtcNow < deadline)
                Thread.Sleep(100);

            Assert.IsFalse(PokerEngine.Current.Tournaments.ContainsKey(t.Id), "cancelled at its time and taken off");
            foreach (var mc in members)
            {
                // Each member gets the full 5000 back, and a TournamentCancelled message.
                Assert.AreEqual(Deposit, Balance(mc));
                Assert.AreEqual(0, Balance(mc, AccountType.Chips));
                Assert.IsTrue(Messages(mc).Any(m => m.Type == ServerMsgType.TournamentCancelled));
            }
        }

        [TestMethod]
        public void BlindsRiseWithTheClock()
        {
            var members = new[] { NewMember(), NewMember() };
            var t = StartedHeadsUp(members, 21); // 5 min periods: level 4
            var table = t.GetTables().Single();
            SkipStartWait(table);

            Assert.IsTrue(WaitFor(() => Messages(members[0]).Any(m => m.Type == ServerMsgType.PlayerBigBlind)), "the first hand starts");
            var msgs = Messages(members[0]);
            Assert.AreEqual(4, msgs.Single(m => m.Type == ServerMsgType.BlindLevel).Value);
            // Level 4 blinds are 50 small and 100 big, with an ante of 10 from each of the two
            // players.
            Assert.AreEqual(50, msgs.Single(m => m.Type == ServerMsgType.PlayerSmallBlind).Value);
            Assert.AreEqual(100, msgs.Single(m => m.Type == ServerMsgType.PlayerBigBlind).Value);
            Assert.AreEqual(2, msgs.Count(m => m.Type == ServerMsgType.PlayerAnte && m.Value == 10));
            // Held so the table stops dealing once the test ends.
            table.__SuspendGameLogic = true;
        }

        [TestMethod]
        public void BreakPausesTheTableAndOffersAddOn()
        {
            var members = new[] { NewMember(), NewMember() };
            var t = StartedHeadsUp(members, 62, tt => { tt.AddOnNb = 1; tt.AddOnPeriod = 1; }); // 60 min of play, then a 5 min break
            var table = t.GetTables().Single();
            SkipStartWait(table);

            // During the break the table pauses and offers an add-on, and no blinds are posted.
            Assert.IsTrue(WaitFor(() => Messages(members[0]).Any(m => m.Type == ServerMsgType.AskAddOn)), "add-on offered during the break");
            Assert.IsTrue(Messages(members[0]).Any(m => m.Type == ServerMsgType.GamePause));
            Assert.IsFalse(Messages(members[0]).Any(m => m.Type == ServerMsgType.PlayerSmallBlind), "no hand during the break");

            var buy = new ClientMsg { Type = ClientMsgType.PlayerBuyRebuy, IdTable = table.Id, Value2 = 1 };
            Send(members[0], buy);
            // A 1000 starting stack plus 2000 add-on chips makes 3000. The add-on costs one more
            // fee, leaving 5000 − 2000 = 3000 in funds.
            Assert.AreEqual(3000, table.GetPlayer(members[0].Id).Money, "an add-on gives twice the startup chips");
            Assert.AreEqual(Deposit - 2 * Fee, Balance(members[0]));
            Assert.AreEqual(1, t.Summary.NbAddonUsed);

            Send(members[0], buy);
            // AddOnNb 1 allows a single add-on; the second is refused and not charged.
            Assert.AreEqual(Error.TournamentAddOnReachedLimit, LastError(members[0]));
            Assert.AreEqual(Deposit - 2 * Fee, Balance(members[0]));
            table.__SuspendGameLogic = true;
        }

        [TestMethod]
        public void RebuyAfterBustOutCountsInThePrizePool()
        {
            PlayWithOneRebuy(false);
        }

        [TestMethod]
        public void FreerollRebuyIsChargedAtTheEnd()
        {
            PlayWithOneRebuy(true);
        }

        static void PlayWithOneRebuy(bool freeroll)
        {
            var members = new[] { NewMember(), NewMember() };
            long total = TotalOfAllAccounts();
            // One rebuy is allowed in the first ten minutes. A freeroll costs nothing to enter and
            // guarantees 5000.
            var t = StartedHeadsUp(members, 0, tt => { tt.ReBuyNb = 1; tt.ReBuyPeriod = 10; tt.Freeroll = freeroll; tt.PrizeGuaranteed = freeroll ? 5 * Fee : 0; });
            // The pool is two entries plus one rebuy, 3 × 1000 = 3000; in the freeroll it is the
            // 5000 guarantee.
            long entry = freeroll ? 0 : Fee, pool = freeroll ? 5 * Fee : 3 * Fee;
            var table = t.GetTables().Single();
            SkipStartWait(table);

            var deadline = DateTime.UtcNow.AddMinutes(2);
            while (t.Summary.NbRebuyUsed == 0 && DateTime.UtcNow < deadline)
            {
                foreach (var mc in members)
                {
                    var p = table.GetPlayer(mc.Id);
                    if (p == null) continue;
                    // A player named in a PlayerOutOfMoney message buys back in; the others keep
                    // betting all they can.
                    if (Messages(mc).Any(m => m.Type == ServerMsgType.PlayerOutOfMoney && m.Values.Contains(mc.Id)))
                        Send(mc, new ClientMsg { Type = ClientMsgType.PlayerBuyRebuy, IdTable = table.Id, Value2 = 1 });
                    else
                        BidMost(table, mc);
                }
                Thread.Sleep(50);
            }
            Assert.AreEqual(1, t.Summary.NbRebuyUsed, "one player busted and bought back in");
            // Single fails unless exactly one player has used his rebuy.
            var rebuyer = members.Single(mc => table.GetPlayer(mc.Id).NbRebuy == 1);
            // The rebuy costs one fee at once: 5000 − 1000 − 1000 = 3000, or 4000 in the freeroll.
            Assert.AreEqual(Deposit - entry - Fee, Balance(rebuyer));

            PlayAllInUntilEnd(t, members);
            var winner = t.RegisteredPlayers.Values.Single(p => p.EndingPosition == 1);
            // The winner takes the whole pool.
            Assert.AreEqual(pool, winner.EndingPrize);
            foreach (var mc in members)
            {
                long paid = entry + (mc.Id == rebuyer.Id ? Fee : 0);
                // Without freeroll, a winner who did not rebuy ends at 5000 − 1000 + 3000 = 7000,
                // and the rebuyer at 5000 − 2000 = 3000.
                Assert.AreEqual(Deposit - paid + (mc.Id == winner.Id ? pool : 0), Balance(mc));
                Assert.AreEqual(0, Balance(mc, AccountType.Chips), "nothing left in chips");
            }
            // The total was taken after the members were funded, so only fees, rebuys and prizes
            // enter this check.
            Assert.AreEqual(total, TotalOfAllAccounts());
        }

        [TestMethod]
        public void RecoveryAtStartKeepsRegisteringAndEndsStarted()
        {
            // Due in one hour, so it is still registering when the engine recovers it.
            var waiting = NewTournament(TableType.Scheduled, 2, 10, tt => { tt.Day = (DayOfWeek)(-2); tt.DateOnce = DateTime.UtcNow.AddHours(1); tt.TimeBeforeRegistration = 2; });
            var early = NewMember();
            Send(early, ClientMsg.MTTRegister(waiting.Id, true));
            var players = new[] { NewMember(), NewMember() };
            long total = TotalOfAllAccounts();
            var started = StartedHeadsUp(players, 0);
            var table = started.GetTables().Single();
            table.__SuspendGameLogic = true;
            // Recovery works from saved states, so the test waits until both tournaments have one,
            // with the started one marked started.
            Assert.IsTrue(WaitFor(() => TournamentState.FindAll().Any(s => s.Summary.Id == waiting.Id) &&
                TournamentState.FindAll().Any(s => s.Summary.Id == started.Id && s.Summary.Started)), "states saved");

            // What a restart leaves: the saved states only.
            Tournament gone;
            // Removing both tournaments and the table from the engine leaves only the saved
            // states, as after a restart.
            PokerEngine.Current.Tournaments.TryRemove(waiting.Id, out gone);
            PokerEngine.Current.Tournaments.TryRemove(started.Id, out gone);
            Table goneTable;
            PokerEngine.Current.Tables.TryRemove(table.Id, out goneTable);
            // The private RecoveryTournaments is invoked by reflection.
            typeof(PokerEngine).GetMethod("RecoveryTournaments", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(PokerEngine.Current, null);

            var recovered = PokerEngine.Current.Tournaments[waiting.Id];
            // A new Tournament object is built from the saved state. The registered member is kept
            // and not marked out, and his fee is not refunded.
            Assert.AreNotSame(waiting, recovered);
            Assert.AreEqual(TournamentStatus.Registering, recovered.Summary.Status);
            CollectionAssert.AreEqual(new[] { early.Id }, recovered.RegisteredPlayers.Keys.ToArray());
            Assert.AreEqual(0, recovered.RegisteredPlayers[early.Id].EndingPosition, "not out");
            Assert.AreEqual(Deposit - Fee, Balance(early), "still charged");

            Assert.IsFalse(PokerEngine.Current.Tournaments.ContainsKey(started.Id));
            // The started tournament is not restored: its row gets an end date, its saved state is
            // deleted, and its players are paid out.
            Assert.AreNotEqual(DateTime.MinValue, Sql.DbNullToDateTime(Sql.ExecuteScalar("select DateEnd from tournaments where id = " + started.Id)));
            Assert.IsFalse(TournamentState.FindAll().Any(s => s.Summary.Id == started.Id));
            // Both 1000 fees go to one player, so the balances end at 4000 and 6000, in either
            // order.
            CollectionAssert.AreEquivalent(new[] { Deposit - Fee, Deposit + Fee }, players.Select(mc => Balance(mc)).ToArray(), "paid by chip count");
            Assert.AreEqual(0, players.Sum(mc => Balance(mc, AccountType.Chips)));
            Assert.AreEqual(total, TotalOfAllAccounts());
        }

        /// <summary>Runs the action with one registration per address (restriction mode 2, no address exempt).</summary>
        static void SameAddressRestricted(Action action)
        {
            // Settings.All is changed in place, not in the database; the earlier values are kept
            // so they can be put back.
            var settings = Settings.All;
            string mode, notRestricted;
            settings.TryGetValue("_IpRestrictionModeTournament", out mode);
            settings.TryGetValue("_IpNotRestricted", out notRestricted);
            try
            {
                // Mode 2 with no exempt address allows one registration per address.
                settings["_IpRestrictionModeTournament"] = "2";
                settings["_IpNotRestricted"] = "";
                action();
            }
            finally
            {
                // A key that was absent before is removed, not left empty.
                if (mode == null) settings.Remove("_IpRestrictionModeTournament"); else settings["_IpRestrictionModeTournament"] = mode;
                if (notRestricted == null) settings.Remove("_IpNotRestricted"); else settings["_IpNotRestricted"] = notRestricted;
            }
        }

        [TestMethod]
        public void RegistrationNextToARecoveredPlayerOfUnknownAddress()
        {
            var t = NewTournament(TableType.Scheduled, 2, 10, tt => { tt.Day = (DayOfWeek)(-2); tt.DateOnce = DateTime.UtcNow.AddHours(1); tt.TimeBeforeRegistration = 2; });
            var early = NewMember();
            var next = NewMember();
            Send(early, ClientMsg.MTTRegister(t.Id, true));
            // At a restart the registered member is not connected yet: his address is unknown.
            MemberConnection offline;
            PokerEngine.Current.Members.TryRemove(early.Id, out offline);
            // Recovered from a state that holds only the player's id, with no address for him.
            var recovered = Tournament.Recovery(new TournamentState { IdTemplate = t.IdTemplate, Summary = t.Summary, Players = new List<PlayerState> { new PlayerState { Id = early.Id } } });
            // With the restriction on, another member can still register next to a player whose
            // address is unknown.
            SameAddressRestricted(() => Assert.IsTrue(recovered.RegisterMember(next, null)));
            Assert.AreEqual(2, recovered.RegisteredPlayers.Count);
        }

        [TestMethod]
        public void FullAndSameComputerRefused()
        {
            // Only two seats.
            var t = NewTournament(TableType.Scheduled, 2, 2, tt => { tt.Day = (DayOfWeek)(-2); tt.DateOnce = DateTime.UtcNow.AddHours(1); tt.TimeBeforeRegistration = 2; });
            var members = new[] { NewMember(), NewMember(), NewMember() };
            SameAddressRestricted(() =>
            {
                Send(members[0], ClientMsg.MTTRegister(t.Id, true));
                Send(members[1], ClientMsg.MTTRegister(t.Id, true));
                // NewMember gives every member the loopback address, so the second registration
                // comes from the same address.
                Assert.AreEqual(Error.TournamentMemberFromThisComputerAlreadyRegistered, LastError(members[1]), "second entry from the same address");
            });
            // Outside the restriction the second member registers, which fills both seats.
            Send(members[1], ClientMsg.MTTRegister(t.Id, true));
            Send(members[2], ClientMsg.MTTRegister(t.Id, true));
            // The tournament is full: the third member is refused and not charged.
            Assert.AreEqual(Error.TournamentMaxPlayerReached, LastError(members[2]));
            Assert.AreEqual(Deposit, Balance(members[2]));
            Assert.AreEqual(2, t.Summary.NbPlayerRegistered);
        }

        [TestMethod]
        public void SatelliteStartsAtItsTimeAndItsTicketPaysTheNextEntry()
        {
            var members = new[] { NewMember(), NewMember() };
            // Due in 3 s. Its winner gets a 2000 ticket (SatelliteAmount) instead of cash.
            var sat = NewTournament(TableType.Scheduled, 2, 10, tt => { tt.Day = (DayOfWeek)(-2); tt.DateOnce = DateTime.UtcNow.AddSeconds(3); tt.TimeBeforeRegistration = 1; tt.SatelliteAmount = 2 * Fee; });
            foreach (var mc in members)
                Send(mc, ClientMsg.MTTRegister(sat.Id, true));
            Assert.IsTrue(WaitFor(() => Messages(members[0]).Any(m => m.Type == ServerMsgType.MTTStarted)), "starts at its time");

            PlayAllInUntilEnd(sat, members);
            var winner = members.Single(mc => sat.RegisteredPlayers[mc.Id].EndingPosition == 1);
            // The win goes to the Satellite account as 2000, while funds stay at 4000 after the
            // entry fee.
            Assert.AreEqual(2 * Fee, Balance(winner, AccountType.Satellite));
            Assert.AreEqual(Deposit - Fee, Balance(winner));
            // A SatelliteWin gift holds the same 2000 as a ticket.
            var ticket = GiftEx.Find(winner.Id).Single(g => g.Type == GiftType.SatelliteWin);
            Assert.AreEqual(2 * Fee, ticket.AmountRemaining);

            var main = NewTournament(TableType.Scheduled, 2, 10, tt => { tt.Day = (DayOfWeek)(-2); tt.DateOnce = DateTime.UtcNow.AddHours(1); tt.TimeBeforeRegistration = 2; tt.Fee = 2 * Fee; });
            Send(winner, ClientMsg.MTTRegister(main.Id, true));
            // The main tournament costs 2000, which the ticket pays in full: the entry records the
            // ticket id, the ticket drops to 0, and funds stay at 4000.
            Assert.AreEqual(ticket.Id, main.RegisteredPlayers[winner.Id].EntryWithTokenId);
            Assert.AreEqual(0, GiftEx.Select(ticket.Id).AmountRemaining);
            Assert.AreEqual(Deposit - Fee, Balance(winner), "the ticket paid");

            Send(winner, ClientMsg.MTTRegister(main.Id, false));
            // Unregistering puts the 2000 back on the ticket.
            Assert.AreEqual(2 * Fee, GiftEx.Select(ticket.Id).AmountRemaining, "ticket given back");
        }

        [TestMethod]
        public void FreerollIsFreeAndTheHousePaysTheGuarantee()
        {
            // Free entry, with 5000 guaranteed.
            var t = NewTournament(TableType.SitnGo, 2, 2, tt => { tt.Freeroll = true; tt.PrizeGuaranteed = 5 * Fee; });
            var members = new[] { NewMember(), NewMember() };
            long total = TotalOfAllAccounts();
            foreach (var mc in members)
                Send(mc, ClientMsg.MTTRegister(t.Id, true));
            Assert.AreEqual(TournamentStatus.Started, t.Summary.Status);
            // A freeroll charges nothing at registration.
            Assert.IsTrue(members.All(mc => Balance(mc) == Deposit), "nothing charged");

            PlayAllInUntilEnd(t, members);
            // The winner gets the 5000 guarantee, so the balances end at 5000 and 10000.
            CollectionAssert.AreEquivalent(new[] { Deposit, Deposit + 5 * Fee }, members.Select(mc => Balance(mc)).ToArray());
            // The totals still match, so the prize was paid from another account.
            Assert.AreEqual(total, TotalOfAllAccounts(), "the house paid the prize");
        }

        /// <summary>Two of the members start a one-table tournament that takes late registrations; its game is held.</summary>
        static Tournament StartedWithLateRegistration(MemberConnection[] members, out Table table)
        {
            // Due in 2 s, with late registration open for one period after the start.
            var t = NewTournament(TableType.Scheduled, 2, 10, tt => { tt.Day = (DayOfWeek)(-2); tt.DateOnce = DateTime.UtcNow.AddSeconds(2); tt.TimeBeforeRegistration = 1; tt.LateRegistrationPeriod = 1; });
            Send(members[0], ClientMsg.MTTRegister(t.Id, true));
            Send(members[1], ClientMsg.MTTRegister(t.Id, true));
            Assert.IsTrue(WaitFor(() => Messages(members[0]).Any(m => m.Type == ServerMsgType.MTTStarted)));
            table = t.GetTables().Single();
            // Held so no hand is played while late registration is checked.
            table.__SuspendGameLogic = true;
            return t;
        }

        [TestMethod]
        public void LateRegistrationTakesAFreeSeat()
        {
            var members = new[] { NewMember(), NewMember(), NewMember() };
            Table table;
            var t = StartedWithLateRegistration(members, out table);

            // A late registrant who finds a free seat is seated at once and charged.
            Send(members[2], ClientMsg.MTTRegister(t.Id, true));
            Assert.IsNotNull(table.GetPlayer(members[2].Id), "seated at once");
            Assert.AreEqual(Deposit - Fee, Balance(members[2]));
            Assert.AreEqual(3, t.Summary.NbPlayerRegistered);
            // With three registered, the next player out finishes third.
            Assert.AreEqual(3, t.PlayerEndingWithPosition, "the first one out finishes third");
        }

        [TestMethod]
        public void LateRegistrantBeatenToTheLastSeatIsQueued()
        {
            var members = new[] { NewMember(), NewMember(), NewMember() };
            Table table;
            var t = StartedWithLateRegistration(members, out table);

            // Other joins take the free seats while the late registrant waits to be seated.
            var late = new Thread(() => Send(members[2], ClientMsg.MTTRegister(t.Id, true)));
            // Holding the Seats lock keeps the registering thread from seating its player while
            // the test fills the seats.
            lock (table.Seats)
            {
                late.Start();
                // Waits until the thread has registered the member and is blocked.
                Assert.IsTrue(WaitFor(() => t.RegisteredPlayers.ContainsKey(members[2].Id) && late.ThreadState == ThreadState.WaitSleepJoin), "waits for the seats");
                Thread.Sleep(200);
                // Every empty seat gets a fake player with a negative id (−1 for seat 0, −2 for
                // seat 1) before the lock is released.
                for (int i = 0; i < table.NbSeats; i++)
                    if (table.Seats[i] == null) table.Seats[i] = new Player { Id = -1 - i, IdTable = table.Id };
            }
            // Once the lock is free, the thread finds no seat and ends.
            late.Join();
            Assert.IsNull(table.GetPlayer(members[2].Id));
            // Reflection reads the private waiting list, where the late registrant must now be.
            var queue = (IEnumerable<Player>)typeof(Tournament).GetField("_lateRegisterWaitingList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(t);
            Assert.IsTrue(queue.Any(p => p.Id == members[2].Id), "waits for the next free seat");
            // The fake players are removed, found by their negative ids.
            for (int i = 0; i < table.NbSeats; i++)
                if (table.Seats[i] != null && table.Seats[i].Id < 0) table.Seats[i] = null;
        }

        [TestMethod]
        public void ScheduledOnTwoTablesCollapsesToOneAndPaysThreePlaces()
        {
            // The members are created and funded before the total is summed, so the check covers
            // fees and prizes only.
            var members = Enumerable.Range(0, 11).Select(i => NewMember()).ToList();
            long total = TotalOfAllAccounts();
            // Up to 20 players. It starts 8 s from now, leaving time for eleven registrations.
            var t = NewTournament(TableType.Scheduled, 2, 20, tt => { tt.Day = (DayOfWeek)(-2); tt.DateOnce = DateTime.UtcNow.AddSeconds(8); tt.TimeBeforeRegistration = 1; });
            foreach (var mc in members)
                Send(mc, ClientMsg.MTTRegister(t.Id, true));
            Assert.IsTrue(WaitFor(() => Messages(members[0]).Any(m => m.Type == ServerMsgType.MTTStarted)), "starts at its time");
            // Eleven players are split over two tables of five and six.
            CollectionAssert.AreEquivalent(new[] { 5, 6 }, t.GetTables().Select(table => table.NbSeatsWithPlayer).ToArray());

            PlayAllInUntilEnd(t, members);
            // As players go out, the tables merge until one is left.
            Assert.AreEqual(1, t.GetTables().Count, "a table collapsed");
            CollectionAssert.AreEquivalent(Enumerable.Range(1, 11).ToArray(), t.RegisteredPlayers.Values.Select(p => p.EndingPosition).ToArray());
            var prizes = t.RegisteredPlayers.Values.OrderBy(p => p.EndingPosition).Select(p => p.EndingPrize).Take(4).ToArray();
            // Only three places are paid from the 11000 pool: 50% = 5500, 30% = 3300 and 20% =
            // 2200; fourth place gets 0.
            CollectionAssert.AreEqual(new[] { 11 * Fee / 2, 11 * Fee * 3 / 10, 11 * Fee / 5, 0 }, prizes);
            // The net change across all members is zero: every fee came back as prizes.
            Assert.AreEqual(0, members.Sum(mc => Balance(mc) - Deposit), "the pool is paid out whole");
            Assert.AreEqual(total, TotalOfAllAccounts());
        }
    }
}
