/*
 * Tests ring-table play end to end by feeding client messages into the shared PokerEngine.Current
 * and checking the server messages archived on each member connection, along with seat, account
 * and pot state. Helpers create a table registered straight into the engine and members with
 * real-money deposits. They seat players and buy chips while game logic is held, then start the
 * game and drive a hand by answering each bid turn seen by one watching member. Polling with
 * WaitUntil bridges to the game logic that runs after the start, while seating and lobby calls are
 * checked right after Send returns. All tables, deposits and balance checks use one currency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PokerGameServer.UnitTests
{
    /// <summary>
    /// Ring tables played through PokerEngine.ProcessClientMessage as a client sends the messages.
    /// </summary>
    [TestClass]
    public class RingTableTests
    {
        /// <summary>
        /// Currency for every table built by NewTable, every deposit and every balance assertion;
        /// the Euro lobby request relies on tables being in this currency only.
        /// </summary>
        const Currency Cur = Currency.USD;
        /// <summary>
        /// Decremented with Interlocked before use, so each NewTable gets a distinct template id:
        /// the first is -701, the next -702.
        /// </summary>
        static int _nextTemplate = -700;

        [TestInitialize]
        public void Init()
        {
            PokerEngine.TestMode = true;
            PokerEngine.Current.Status = ServerStatus.Running;
            Settings.All["_IpNotRestricted"] = IPAddress.Loopback.ToString();
        }

        /// <summary>
        /// Minimum ring buy-in as 200 times the RingBuyInMinBb setting; BuyChipsWithinTheBuyInRange
        /// builds the maximum the same way from RingBuyInMaxBb. With a setting of 20 this would be
        /// 4000.
        /// </summary>
        static long MinBuyIn => 200 * Settings.RingBuyInMinBb;

        static Table NewTable(int seats = 6, string password = null, VariantType variant = VariantType.TexasHoldEm)
        {
            // The template is not saved; the table only becomes reachable through its registration
            // in Tables below, keyed by the id that Send places in IdTable.
            var template = new TableTemplate { IdTemplate = Interlocked.Decrement(ref _nextTemplate), Type = TableType.Ring, Blind = 100, Currency = Cur, MaxPlayers = seats, Limit = LimitType.NoLimit, Variant = variant, Password = password };
            var table = new Table(template, 1) { __RemoveDelay = true };
            PokerEngine.Current.Tables[table.Id] = table;
            return table;
        }

        static MemberConnection NewMember(long deposit)
        {
            // Twelve hex characters of a new GUID give each test member a distinct username, and
            // the email is derived from it.
            var profile = new MemberProfile { Username = "Ring" + Guid.NewGuid().ToString("N").Substring(0, 12) };
            profile.Email = profile.Username + "@example.com";
            string error;
            Member m = Member.CreateAccount(profile, "127.0.0.1", out error);
            var member = MemberConnection.Select(m.Id, new CommunicationProtocol());
            // A non-null archive makes the connection record what the server sends; Msgs and the
            // lobby tests read it back in arrival order.
            member._TestMsgArchive = new List<object>();
            PokerEngine.Current.Members[m.Id] = member;
            // A zero result from Deposit fails the test here, so every member starts with exactly
            // the deposit as real-money balance.
            Assert.IsTrue(Transaction.Deposit(m.Id, deposit, Cur, profile.Username, string.Empty, AccountType.Real) != 0);
            return member;
        }

        static void Send(MemberConnection member, ClientMsgType type, Table table, long value = 0, long value2 = 0, string str1 = null, long value3 = 0)
        {
            // HandNumber is read from the table when the message is built, so a bid carries the
            // number of the hand running at that moment. Value2 holds the seat, the buy-in amount,
            // the bid or the status, depending on the message type.
            PokerEngine.Current.ProcessClientMessage(member, new ClientMsg { Type = type, IdTable = table.Id, Value = value, Value2 = value2, Value3 = value3, Str1 = str1, HandNumber = table.HandNumber });
        }

        /// <summary>
        /// Builds a new array from the archive on each call, so a polling loop sees messages that
        /// arrived since its last check.
        /// </summary>
        static ServerMsg[] Msgs(MemberConnection member, ServerMsgType type) => TestArchive.ServerMessages(member).Where(m => m.Type == type).ToArray();

        static bool HasError(MemberConnection member, Error code) => Msgs(member, ServerMsgType.Error).Any(m => m.Value == (int)code);

        /// <summary>
        /// Polls every 20 ms and fails the test with the given description once 60 seconds pass
        /// without the condition holding.
        /// </summary>
        static void WaitUntil(Func<bool> done, string what)
        {
            DateTime limit = DateTime.UtcNow.AddSeconds(60);
            while (!done())
            {
                Assert.IsTrue(DateTime.UtcNow < limit, "Timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        /// <summary>Joins as a viewer, takes the seat and buys chips.</summary>
        static void SitAndBuy(MemberConnection member, Table table, int seat, long chips)
        {
            // Order matters: a member must view the table before taking a seat, and must be seated
            // before the buy goes to that seat. The assertion requires the deposit to cover the
            // chips.
            Send(member, ClientMsgType.PlayerJoinTable, table);
            Send(member, ClientMsgType.PlayerTakeSeat, table, 0, seat);
            Send(member, ClientMsgType.PlayerBuyRebuy, table, 0, chips);
            Assert.AreEqual(chips, table.Seats[seat].Money);
        }

        /// <summary>
        /// Seats two new members with the minimum buy-in at seats 0 and 1, runs beforeStart while
        /// the game is held, then starts it.
        /// </summary>
        static MemberConnection[] SeatTwoAndStart(Table table, Action beforeStart = null)
        {
            var members = new[] { NewMember(MinBuyIn), NewMember(MinBuyIn) };
            // Holding the game logic keeps a hand from starting before both players are seated and
            // beforeStart has run. The update call then starts play without waiting.
            table.__SuspendGameLogic = true;
            SitAndBuy(members[0], table, 0, MinBuyIn);
            SitAndBuy(members[1], table, 1, MinBuyIn);
            beforeStart?.Invoke();
            table.__SuspendGameLogic = false;
            table.CheckGameStatusUpdateNow();
            return members;
        }

        /// <summary>
        /// Plays one hand: each player on turn goes all-in (or calls when he can't raise) unless
        /// fold is set, which folds the first player to act. Returns when the hand has ended.
        /// </summary>
        static void PlayHand(Table table, MemberConnection[] members, bool fold)
        {
            // Only members[0] is polled; the turn and status broadcasts it receives identify which
            // member must act.
            var watcher = members[0];
            int turnsDone = 0;
            WaitUntil(() =>
            {
                // A GameStatus None message ends the wait. Because the whole archive is searched,
                // the watcher must not have seen an earlier hand end, so this helper is used once
                // per set of members.
                var ended = Msgs(watcher, ServerMsgType.GameStatus).Any(m => m.Value == (int)GameStatus.None);
                if (ended) return true;
                var turns = Msgs(watcher, ServerMsgType.BidTurn);
                // turnsDone counts BidTurn messages already answered, so each turn gets exactly
                // one bid and only the newest one is answered.
                if (turns.Length > turnsDone)
                {
                    turnsDone = turns.Length;
                    ServerMsg turn = turns.Last();
                    var member = members.First(m => m.Id == turn.IdPlayer);
                    long allIn = turn.Values[0] + turn.Values[1];
                    // Fold sends -1. Otherwise, a non-zero Value3 is sent as is, a Value of -1
                    // sends the sum of Values[0] and Values[1], and any other Value is sent
                    // unchanged. For example, Value3 = 0, Value = -1 and Values = {1500, 2500}
                    // give a bid of 4000.
                    long bid = fold ? -1 : turn.Value3 != 0 ? turn.Value3 : turn.Value == -1 ? allIn : turn.Value;
                    Send(member, ClientMsgType.PlayerBid, table, 0, bid);
                }
                return false;
            }, "the end of the hand");
        }

        [TestMethod]
        public void LobbyListsTablesByFilter()
        {
            var open = NewTable(6);
            var locked = NewTable(6, "pwd");
            var member = NewMember(1000);
            var any = RefreshTableOption.TypeRing | RefreshTableOption.LimitAny | RefreshTableOption.StakeAny | RefreshTableOption.SpeedAny | RefreshTableOption.VariantAny;

            // Value carries the currency, Value2 the filter flags and Value3 the seat count. Each
            // request archives one List<TableSummary>, so the four calls give four lists in this
            // order.
            Send(member, ClientMsgType.PlayerPoolTables, open, (long)Cur, (long)any, value3: (long)NumberOfSeats.P6);
            Send(member, ClientMsgType.PlayerPoolTables, open, (long)Cur, (long)(any | RefreshTableOption.ShowPrivate), value3: (long)NumberOfSeats.P6);
            Send(member, ClientMsgType.PlayerPoolTables, open, (long)Cur, (long)any, value3: (long)NumberOfSeats.P2);
            Send(member, ClientMsgType.PlayerPoolTables, open, (long)Currency.Euro, (long)any, value3: (long)NumberOfSeats.P6);

            var lists = member._TestMsgArchive.OfType<List<TableSummary>>().Select(l => l.Select(s => s.Id).ToList()).ToList();
            Assert.AreEqual(4, lists.Count);
            // The plain filter lists the open table without the password one. ShowPrivate reverses
            // this, and a two-seat filter or Euro currency excludes the six-seat USD table.
            CollectionAssert.Contains(lists[0], open.Id);
            CollectionAssert.DoesNotContain(lists[0], locked.Id);
            CollectionAssert.Contains(lists[1], locked.Id);
            CollectionAssert.DoesNotContain(lists[1], open.Id);
            CollectionAssert.DoesNotContain(lists[2], open.Id);
            CollectionAssert.DoesNotContain(lists[3], open.Id);
        }

        [TestMethod]
        public void RingListOfAllCurrenciesHasNoTournamentTable()
        {
            var ring = NewTable(6);
            // The sit-n-go template is saved and loaded so that CreateTablesAndTournaments makes a
            // registering tournament from it. With MaxPlayers 2, the two registrations below put
            // it at a table.
            var template = new TableTemplate { Name = "Sng " + Guid.NewGuid().ToString("N").Substring(0, 8), Type = TableType.SitnGo, Currency = Cur, Limit = LimitType.NL, MinPlayers = 2, MaxPlayers = 2, PeriodDuration = 5, NbChips = 1000 };
            template.Save();
            PokerEngine.Current.LoadTemplate();
            PokerEngine.Current.CreateTablesAndTournaments();
            var sng = PokerEngine.Current.Tournaments.Values.Single(t => t.IdTemplate == template.IdTemplate && t.Summary.Status == TournamentStatus.Registering);
            var players = new[] { NewMember(1000), NewMember(1000) };
            foreach (var player in players)
                PokerEngine.Current.ProcessClientMessage(player, ClientMsg.MTTRegister(sng.Id, true));
            Assert.IsTrue(PokerEngine.Current.Tables.Values.Any(t => t.Tournament == sng), "the sit-n-go plays at a table");

            var any = RefreshTableOption.TypeRing | RefreshTableOption.LimitAny | RefreshTableOption.StakeAny | RefreshTableOption.SpeedAny | RefreshTableOption.VariantAny;
            // A currency of -1 with NumberOfSeats.All is the broadest ring request. The list must
            // still contain the ring table and only ring tables, although a tournament table now
            // exists.
            Send(players[0], ClientMsgType.PlayerPoolTables, ring, -1, (long)any, value3: (long)NumberOfSeats.All);
            var list = players[0]._TestMsgArchive.OfType<List<TableSummary>>().Single();
            CollectionAssert.Contains(list.Select(s => s.Id).ToList(), ring.Id);
            Assert.IsTrue(list.All(s => PokerEngine.Current.Tables[s.Id].Type == TableType.Ring));
        }

        [TestMethod]
        public void PrivateTableNeedsItsPassword()
        {
            var table = NewTable(6, "secret");
            var member = NewMember(1000);

            // The wrong password gives PasswordResult 0, and joining with it raises
            // PasswordMismatch and leaves the member out of Viewers.
            Send(member, ClientMsgType.PlayerPassword, table, 0, 0, "wrong");
            Send(member, ClientMsgType.PlayerJoinTable, table, 0, 0, "wrong");
            Assert.AreEqual(0, Msgs(member, ServerMsgType.PasswordResult).Single().Value);
            Assert.IsTrue(HasError(member, Error.PasswordMismatch));
            Assert.IsFalse(table.Viewers.ContainsKey(member.Id));

            Send(member, ClientMsgType.PlayerPassword, table, 0, 0, "secret");
            Send(member, ClientMsgType.PlayerJoinTable, table, 0, 0, "secret");
            Assert.AreEqual(1, Msgs(member, ServerMsgType.PasswordResult).Last().Value);
            // Exactly one TableInfo confirms that only the join with the right password was
            // accepted.
            Assert.AreEqual(1, Msgs(member, ServerMsgType.TableInfo).Length);
            Assert.IsTrue(table.Viewers.ContainsKey(member.Id));
            // The empty seats travel as null slots, which FixMe keeps empty.
            var info = Msgs(member, ServerMsgType.TableInfo).Single().Info;
            info.FixMe();
            // The info holds 10 player slots although the table has six seats, all null because no
            // one is seated.
            Assert.IsTrue(info.Players.Count == 10 && info.Players.All(p => p == null));
        }

        [TestMethod]
        public void TakeSeatRefusesATakenSeat()
        {
            var table = NewTable();
            var first = NewMember(1000);
            var second = NewMember(1000);
            Send(first, ClientMsgType.PlayerJoinTable, table);
            Send(second, ClientMsgType.PlayerJoinTable, table);

            Send(first, ClientMsgType.PlayerTakeSeat, table, 0, 2);
            Send(second, ClientMsgType.PlayerTakeSeat, table, 0, 2);
            Assert.AreEqual(first.Id, table.Seats[2].Id);
            // Seated without chips, the player has status PlayerMustLeave.
            Assert.AreEqual(PlayerStatus.PlayerMustLeave, table.Seats[2].Status);
            // The second request for the same seat fails with FullTable and leaves the member
            // unseated.
            Assert.IsTrue(HasError(second, Error.FullTable));
            Assert.IsNull(table.GetPlayer(second.Id));

            // Seats are numbered from 0, so seat 6 is out of range at a six-seat table.
            Send(second, ClientMsgType.PlayerTakeSeat, table, 0, 6);
            Assert.IsTrue(HasError(second, Error.RankTooHighForNumberOfSeat));
            Send(second, ClientMsgType.PlayerTakeSeat, table, 0, 3);
            Assert.AreEqual(second.Id, table.Seats[3].Id);
            Assert.AreEqual(2, table.SummaryRing.PlayerCount);
            Assert.IsTrue(Msgs(first, ServerMsgType.PlayerJoinTable).Any(m => m.IdPlayer == second.Id));
        }

        [TestMethod]
        public void BuyChipsWithinTheBuyInRange()
        {
            var table = NewTable();
            var member = NewMember(100 * MinBuyIn);
            Send(member, ClientMsgType.PlayerJoinTable, table);
            Send(member, ClientMsgType.PlayerTakeSeat, table, 0, 0);
            Player player = table.GetPlayer(member.Id);

            // Both out-of-range buys are refused with their own errors and move no money: the
            // stack stays 0 and the real balance is untouched.
            Send(member, ClientMsgType.PlayerBuyRebuy, table, 0, MinBuyIn - 1);
            Assert.IsTrue(HasError(member, Error.NotEnoughMoney));
            Send(member, ClientMsgType.PlayerBuyRebuy, table, 0, 200 * Settings.RingBuyInMaxBb + 1);
            Assert.IsTrue(HasError(member, Error.ReachMaximumRebuy));
            Assert.AreEqual(0, player.Money);
            Assert.AreEqual(100 * MinBuyIn, member.Balance(Cur, AccountType.Real));

            Send(member, ClientMsgType.PlayerBuyRebuy, table, 0, MinBuyIn);
            Assert.AreEqual(MinBuyIn, player.Money);
            Assert.AreEqual(PlayerStatus.Normal, player.Status);
            // A valid buy moves the amount from the Real account to the Chips account, here from
            // 100 to 99 buy-ins real and 1 in chips.
            Assert.AreEqual(99 * MinBuyIn, member.Balance(Cur, AccountType.Real));
            Assert.AreEqual(MinBuyIn, member.Balance(Cur, AccountType.Chips));
            Assert.AreEqual(MinBuyIn, Msgs(member, ServerMsgType.PlayerRebuy).Single().Value);
        }

        [TestMethod]
        public void HandToShowdownWithSidePotBalancesAfterCashOut()
        {
            var table = NewTable();
            // Each stack is 3000 above the previous one, and each member deposits 1000 more than
            // he buys, so everyone can afford the buy-in.
            long[] stacks = { MinBuyIn, MinBuyIn + 3000, MinBuyIn + 6000 };
            var members = stacks.Select(s => NewMember(s + 1000)).ToArray();
            long before = members.Sum(m => m.Balance(Cur, AccountType.Real));
            table.__SuspendGameLogic = true;
            for (int i = 0; i < members.Length; i++) SitAndBuy(members[i], table, i, stacks[i]);
            table.__SuspendGameLogic = false;
            table.CheckGameStatusUpdateNow();

            PlayHand(table, members, false);

            var pots = Msgs(members[0], ServerMsgType.Pot).Select(m => m.Pot).ToArray();
            Assert.AreEqual(2, pots.Length, "main pot and side pot");
            Assert.AreEqual(3, pots[0].NbPlayer);
            Assert.AreEqual(2, pots[1].NbPlayer);
            // With everyone all-in, the main pot is three times the smallest stack and the side
            // pot is 2 × 3000 between the two larger stacks. The largest stack's last 3000 is
            // matched by no one and belongs to neither pot, so the chips at the table still sum to
            // the three buy-ins.
            Assert.AreEqual(3 * stacks[0], pots[0].Winners.Sum(w => w.MoneyWin));
            Assert.AreEqual(2 * (stacks[1] - stacks[0]), pots[1].Winners.Sum(w => w.MoneyWin));
            Assert.AreEqual(stacks.Sum(), table.Seats.Where(p => p != null).Sum(p => p.Money));

            // Leaving cashes each stack out, so the real balances return to their total before the
            // hand and every Chips account is back to 0.
            foreach (var m in members) Send(m, ClientMsgType.PlayerLeaveTable, table);
            Assert.AreEqual(0, table.SummaryRing.PlayerCount);
            Assert.AreEqual(before, members.Sum(m => m.Balance(Cur, AccountType.Real)));
            Assert.IsTrue(members.All(m => m.Balance(Cur, AccountType.Chips) == 0));
        }

        [TestMethod]
        public void OneVisibleCardHandBroadcastsEveryStreet()
        {
            var table = NewTable(6, null, VariantType.HoldEmOneCardVisible);
            var members = SeatTwoAndStart(table);

            PlayHand(table, members, false);

            // The GameStatus broadcasts must include PreRiver and PreEighthStreet for this
            // variant.
            var streets = Msgs(members[0], ServerMsgType.GameStatus).Select(m => (GameStatus)m.Value).ToList();
            CollectionAssert.Contains(streets, GameStatus.PreRiver);
            CollectionAssert.Contains(streets, GameStatus.PreEighthStreet);
        }

        [TestMethod]
        public void SittingOutPlayerIsActedForWithoutHisTimebank()
        {
            var table = NewTable();
            var members = SeatTwoAndStart(table, () =>
            {
                // Runs while the game is held, so both players start the hand with a timebank of
                // 3.
                foreach (var p in table.Seats.Where(p => p != null)) p.TimeBank = 3;
            });

            WaitUntil(() => Msgs(members[0], ServerMsgType.BidTurn).Any(), "the first turn");
            ServerMsg turn = Msgs(members[0], ServerMsgType.BidTurn).First();
            var first = members.First(m => m.Id == turn.IdPlayer);
            var other = members.First(m => m.Id != turn.IdPlayer);
            // The second player sits out before the first one acts, so his turn comes while he is
            // sitting out.
            Send(other, ClientMsgType.PlayerStatus, table, 0, (long)PlayerStatus.SittingOut);
            Send(first, ClientMsgType.PlayerBid, table, 0, turn.Value);

            // The server acts for the sitting-out player with a check. No UsingTimebank message is
            // sent, and his timebank stays at 3.
            WaitUntil(() => Msgs(first, ServerMsgType.PlayerCheck).Any(m => m.IdPlayer == other.Id), "the check made for the sitting-out player");
            Assert.IsFalse(Msgs(first, ServerMsgType.UsingTimebank).Any(), "no timebank for a sitting-out player");
            Assert.AreEqual(3, table.GetPlayer(other.Id).TimeBank);
        }

        [TestMethod]
        public void SitOutAndComeBack()
        {
            var table = NewTable();
            // With game logic held no hand starts, so DeterminePlayerReadyToPlay reflects only
            // seat status: 2, then 1 while sitting out, then 2 again.
            table.__SuspendGameLogic = true;
            var first = NewMember(MinBuyIn);
            var second = NewMember(MinBuyIn);
            SitAndBuy(first, table, 0, MinBuyIn);
            SitAndBuy(second, table, 1, MinBuyIn);
            Assert.AreEqual(2, table.DeterminePlayerReadyToPlay().Count);

            Send(second, ClientMsgType.PlayerStatus, table, 0, (long)PlayerStatus.SittingOut);
            Assert.AreEqual(PlayerStatus.SittingOut, table.Seats[1].Status);
            Assert.IsTrue(Msgs(first, ServerMsgType.PlayerChangeStatus).Any(m => m.IdPlayer == second.Id && m.Value == (int)PlayerStatus.SittingOut));
            Assert.AreEqual(1, table.DeterminePlayerReadyToPlay().Count);

            Send(second, ClientMsgType.PlayerStatus, table, 0, (long)PlayerStatus.Normal);
            Assert.AreEqual(PlayerStatus.Normal, table.Seats[1].Status);
            Assert.AreEqual(2, table.DeterminePlayerReadyToPlay().Count);
        }

        [TestMethod]
        public void WaitingListTakesTheFreedSeat()
        {
            var table = NewTable(2);
            table.__SuspendGameLogic = true;
            var first = NewMember(MinBuyIn);
            var second = NewMember(MinBuyIn);
            var waiting = NewMember(MinBuyIn);
            SitAndBuy(first, table, 0, MinBuyIn);
            SitAndBuy(second, table, 1, MinBuyIn);
            Send(waiting, ClientMsgType.PlayerJoinTable, table);

            // The table's two seats are full, so the viewer enters the waiting list. Both the
            // summary count and the broadcast to seated players show 1.
            Send(waiting, ClientMsgType.PlayerWaitingReserveRequest, table, 0, 1);
            Assert.AreEqual(1, table.SummaryRing.WaitingList);
            Assert.IsTrue(Msgs(first, ServerMsgType.JoiningWaitingList).Any(m => m.IdPlayer == waiting.Id && m.Value == 1));

            Send(first, ClientMsgType.PlayerLeaveTable, table);
            // Leaving frees seat 0, which goes to the waiting member and empties the list. The
            // leaver's whole buy-in returns to his real balance.
            Assert.AreEqual(waiting.Id, table.Seats[0].Id);
            Assert.AreEqual(0, table.SummaryRing.WaitingList);
            Assert.AreEqual(MinBuyIn, first.Balance(Cur, AccountType.Real));
        }

        [TestMethod]
        public void ReplayOfAFinishedHand()
        {
            var table = NewTable();
            var outsider = NewMember(1000);
            var members = SeatTwoAndStart(table);
            PlayHand(table, members, true);
            // Read after the folded hand has ended, so it is the number of that finished hand.
            long hand = table.HandNumber;
            // The cheating analysis reads the log right after the hand: until then it is in use.
            WaitUntil(() => !Util.IsFileLocked(Util.GetLogHand(hand)), "the hand log");

            // Three requests: a player of the hand, an outsider with the number, and an outsider
            // without any Value. The last two each produce their own error.
            PokerEngine.Current.ProcessClientMessage(members[0], new ClientMsg { Type = ClientMsgType.PlayerReplayHand, Value = hand });
            PokerEngine.Current.ProcessClientMessage(outsider, new ClientMsg { Type = ClientMsgType.PlayerReplayHand, Value = hand });
            PokerEngine.Current.ProcessClientMessage(outsider, new ClientMsg { Type = ClientMsgType.PlayerReplayHand });

            string text = Msgs(members[0], ServerMsgType.HandReplayResponse).Single().Text;
            // The replay text holds one JSON object per line. It shows the opponent's player info
            // and the requester's own private cards, but never the opponent's private cards.
            var lines = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(Newtonsoft.Json.Linq.JObject.Parse).ToList();
            Assert.IsTrue(lines.Any(l => (int)l["MsgType"] == (int)ServerMsgType.InfoPlayer && (int)l["PlayerData"]["Id"] == members[1].Id));
            Assert.IsTrue(lines.Any(l => (int)l["MsgType"] == (int)ServerMsgType.PrivateCards && (int)l["IdPlayer"] == members[0].Id));
            Assert.IsFalse(lines.Any(l => (int)l["MsgType"] == (int)ServerMsgType.PrivateCards && (int)l["IdPlayer"] == members[1].Id));
            Assert.IsTrue(HasError(outsider, Error.HandReplayUnauthorized));
            Assert.IsTrue(HasError(outsider, Error.HandReplayMissingNumberInRequest));
        }
    }
}
