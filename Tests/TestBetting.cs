/*
 * Plays poker hands on one in-memory table and checks the bet limits and messages the table sends
 * to connected members. Init builds a table from a template with its game logic suspended.
 * ConnectedPlayer seats accounts one by one, buys them chips, makes them viewers and adds them to
 * _members. Each test then alternates synchronous Bid calls with GameLoop, which lets the table's
 * own thread advance to the next point where it waits for input and then suspends it again.
 * Assertions read each member's _TestMsgArchive through the Find helpers, which are cleared before
 * each Bid and each GameLoop so that only fresh messages are seen.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace PokerGameServer.UnitTests
{
    /// <summary>
    /// Per-test state (_rankInTable, _members, _table) lives in instance fields, and MSTest creates
    /// a new instance for each test method. Member accounts are looked up by username, so they are
    /// reused from earlier tests and runs.
    /// </summary>
    [TestClass]
    public class TestBetting
    { 
        /// <summary>
        /// Index of the next seat to fill. ConnectedPlayer post-increments it, so seats follow call
        /// order and not the id argument. TestIncompleteBetOnBb passes ids 3, 1, 2 and gets seats
        /// 0, 1, 2.
        /// </summary>
        byte _rankInTable = 0;
        /// <summary>
        /// Kept as a field so tests can compare amounts against _template.Blind.
        /// </summary>
        TableTemplate _template;
        /// <summary>
        /// The single table every test drives. It is created suspended in Init and is re-suspended
        /// at the end of each GameLoop.
        /// </summary>
        Table _table;
        const string UnitTestTag = "UnitTest";
        /// <summary>
        /// The same currency is passed to the template, the balance check and the deposit, so the
        /// top-up and the buy-in draw on one balance.
        /// </summary>
        Currency _currency;
        /// <summary>
        /// Template blind. The tests expect the small blind to post this 100 and the big blind to
        /// post BigBlind (200).
        /// </summary>
        const long Blind = 100;
        const long BigBlind = 200;
        /// <summary>
        /// Twice the big blind: the minimum raise total expected when the bet to face is 200.
        /// </summary>
        const long BigBlind2 = 400;
        /// <summary>
        /// Chips bought by every seated player. Many tests overwrite player.Money right after
        /// ConnectedPlayer to set up short or deep stacks.
        /// </summary>
        const long StartupChips = 10000;

        /// <summary>
        /// Runs before each test. TestMode and the Running status are set before the table is
        /// constructed, and the template is capped at ten seats.
        /// </summary>
        [TestInitialize]
        public void Init()
        {
            PokerEngine.TestMode = true;
            PokerEngine.Current.Status = ServerStatus.Running;

            _template = new TableTemplate
            {
                IdTemplate = -1,
                Type = TableType.Regular,
                Blind = Blind,
                Currency = _currency,
                MaxPlayers = 10
            };
            // The table id is 1. Suspending the game logic here means seating and buying chips
            // cannot start a hand until a test calls GameLoop.
            _table = new Table(_template, 1)
            {
                __SuspendGameLogic = true
            };

            // Registers the loopback address under the not-restricted setting. ConnectedPlayer
            // creates accounts and connections from that same address and asserts that the
            // connection reports it.
            Settings.All[Settings.IpNotRestrictedTag] = IpAddress;
        }

        /// <summary>
        /// Returns a seated, chip-holding, viewing player. Order matters: TakeSeatRing leaves the
        /// player ToBeConnected with 0 money, BuyChipsRing turns it ToPlay with StartupChips, and
        /// JoinTable makes it a viewer. Each call takes the next seat index, so a seventh call or
        /// more would go past the template's MaxPlayers of 10 only after ten calls; the tests use
        /// at most six.
        /// </summary>
        void ConnectedPlayer(int id, Table table, out Player player, out MemberConnection member)
        {
            MemberProfile profile = new MemberProfile()
            {
                Username = "UnitTest #" + id.ToString()
            };
            profile.Email = string.Format("{0}{1}@example.com", UnitTestTag, id);

            // An existing account with this username is reused, and a new one is created only when
            // Select returns null. This lets repeated runs share accounts.
            Member memberDb = Member.Select(profile.Username);
            List<ServerMsg> messages;
            int idRank;
            string error;
            if (memberDb == null)
            {
                memberDb = Member.CreateAccount(profile, IpAddress, out error);
            }

            // Opens a connection for the account over a fresh protocol object and asserts it is
            // connected from IpAddress.
            member = MemberConnection.Select(memberDb.Id, new CommunicationProtocol());
            Assert.IsTrue(member.IsConnected, "Member should be connected");
            Assert.AreEqual(IpAddress, member.IP.ToString(), "Must have a specific ip address");
            // Stores the connection in the engine's member map under the account id, replacing any
            // earlier entry for that id.
            PokerEngine.Current.Members[memberDb.Id] = member;

            // Tops the real balance up by 100000 whenever it is below 100000. Reused accounts
            // therefore always have enough for the 10000 buy-in. Deposit must return a non-zero
            // result.
            if (member.Balance(_currency, AccountType.Real) < 100000)
            {
                Assert.IsTrue(Transaction.Deposit(member.Id, 100000, _currency, profile.Username, string.Empty, AccountType.Real) != 0);
                Assert.IsTrue(member.Balance(_currency, AccountType.Real) >= 100000);
            }

            //Put player to a rank
            messages = new List<ServerMsg>();
            // Takes the current seat index and then advances it, so the first call in a test uses
            // seat 0.
            idRank = _rankInTable++;
            table.TakeSeatRing(idRank, member, messages);
            player = table.Seats[idRank];
            Assert.IsNotNull(player, "Player should be seat there");
            Assert.AreEqual(idRank, (int)player.Rank);
            Assert.AreEqual(table.Id, player.IdTable);
            Assert.AreEqual(PlayerStatus.ToBeConnected, player.Status);
            // Set before the buy-in. TestHand7746127CardDealAfterFold later clears it for one
            // player together with AgreeToPayBBToPlayNow.
            player.PlayLastRound = true;
            Assert.AreEqual(0, player.Money);

            //Give some chips to player
            Assert.IsTrue(table.BuyChipsRing(player, StartupChips, member, TransactionLineType.SitIn));
            // The buy-in must land exactly, and it moves the status from ToBeConnected to ToPlay.
            Assert.AreEqual(StartupChips, player.Money);
            Assert.AreEqual(PlayerStatus.ToPlay, player.Status);

            //Join the table
            Assert.IsFalse(_table.Viewers.ContainsKey(member.Id));
            // Joining uses _table rather than the table argument. Every test passes _table, so
            // both are the same object.
            _table.JoinTable(member, null);
            Assert.IsTrue(_table.Viewers.ContainsKey(member.Id), "Should be a viewer");

            // Registers the connection so ClearMessages wipes its archive, and so the member-less
            // Find helpers can pick it via _members.First().
            _members.Add(member);
        }

        /// <summary>
        /// Clears every registered member's archive and then places the bid, so lookups afterwards
        /// see only what this bid caused. Amounts are the player's total for the current betting
        /// round rather than an increment: a player with 100 posted calls 200 by bidding 200. -1
        /// folds and 0 checks. Tests that call _table.Bid directly keep older messages, and
        /// FindServerMessage then returns the newest of a type.
        /// </summary>
        void Bid(MemberConnection member, long amount)
        {
            ClearMessages();
            _table.Bid(member, amount);
        }
        /// <summary>
        /// Precondition: the table must be suspended, or the first assert fails. The archive is
        /// cleared, the logic is unsuspended and the table is prompted to re-check its status. The
        /// method then waits until IsWaiting and suspends the table again, so later Bid calls run
        /// with the hand frozen at that decision point. It fails the test if two minutes pass
        /// without the table waiting.
        /// </summary>
        void GameLoop()
        {
            ClearMessages();

            Assert.IsTrue(_table.__SuspendGameLogic);
            _table.__SuspendGameLogic = false;
            _table.CheckGameStatusUpdateNow();

            // The table logic runs on its own thread once it is unsuspended. This polls every 10
            // ms until the table reports it is waiting for input, for at most two minutes.
            DateTime limit = DateTime.UtcNow.AddMinutes(2);
            do
            {
                Thread.Sleep(10);
            } while (!_table.IsWaiting && DateTime.UtcNow < limit);
            Assert.IsTrue(_table.IsWaiting);
            // Re-suspending here is what lets the next GameLoop pass its precondition assert.
            _table.__SuspendGameLogic = true;
        }

        /// <summary>
        /// Only connections in _members are cleared. Messages queued for anyone else are left
        /// untouched.
        /// </summary>
        private void ClearMessages()
        {
            foreach (var member in _members)
            {
                member._TestMsgArchive.Clear();
            }
       }

        /// <summary>
        /// Heads-up hand played through the flop and turn, checking the exact message after each
        /// action. Player1 at seat 0 acts first pre-flop and last after the flop.
        /// </summary>
        [TestMethod]
        public void TestNormalHand()
        {
            // Both flags must be off before anyone sits, showing that the suspended table has not
            // started its thread yet.
            Assert.IsTrue(_table.__SuspendGameLogic);
            Assert.IsFalse(_table.IsThreadRunning);

            //Player 1, will be dealer
            Player player1;
            MemberConnection member1;
            ConnectedPlayer(1, _table, out player1, out member1);

            Player player2;
            MemberConnection member2;
            ConnectedPlayer(2, _table, out player2, out member2);

            // The first GameLoop deals pocket cards and posts blinds, then stops at player1's
            // first decision.
            GameLoop();

            Assert.IsNotNull(FindServerMessage(ServerMsgType.DealPocketCards), "the cards are send to the player");
            Assert.IsNull(FindServerMessage(ServerMsgType.DistributeMoney), "the pot should be send as they didn't bet yet");

            ServerMsg turn = FindServerMessage(ServerMsgType.BidTurn);
            // FindServerMessage without a member reads the first registered member, here member1.
            Assert.AreEqual(player1.Id, turn.IdPlayer);

            AssertMessageIsPresent(member1, ServerMsgType.BidMsg, player1.Id);
            // A turn message's Value, Value2 and Value3 are the amount to reach, the minimum raise
            // total and the maximum. Here they are 200 to call, 400 to raise and all 10000 chips.
            AssertMessageIsPresent(member1, ServerMsgType.BidTurn, player1.Id, BigBlind, BigBlind2, StartupChips);

            //Player 1 bet the blind
            _table.Bid(member1, turn.Value);
            // member1's archive was not cleared after the turn check, so these lookups take the
            // newest BidCall and BidTurn. The newest BidTurn now names player2.
            AssertMessageIsPresent(member1, ServerMsgType.BidCall, player1.Id, BigBlind);
            AssertMessageIsPresent(member1, ServerMsgType.BidTurn, player2.Id, BigBlind, BigBlind2, StartupChips);

            //Player 2 bet the blind
            ClearMessages();
            // Player2 already has 200 posted, so bidding 200 is reported as a check. The absent
            // BidTurn shows the pre-flop round closed.
            _table.Bid(member2, BigBlind);
            AssertMessageIsPresent(member1, ServerMsgType.BidCheck, player2.Id, BigBlind);
            Assert.IsNull(FindServerMessage(ServerMsgType.BidTurn));

            //Should go to flop
            GameLoop();
            ServerMsg potMoney = AssertMessageIsPresent(member1, ServerMsgType.DistributeMoney, 0);
            // Both players put 200 in: the pot is 400.
            Assert.AreEqual(400, potMoney.Values[0]);
            // Flop limits for player2: nothing to call, minimum bet 200, maximum 9800 (10000 minus
            // the 200 put in pre-flop).
            AssertMessageIsPresent(member1, ServerMsgType.BidTurn, player2.Id, 0, BigBlind, StartupChips - BigBlind);
            // DealCards Value marks the street. 3 is the flop with three cards, 4 the turn with
            // one card. Later tests also expect 5 for the river and 6 at showdown.
            Assert.AreEqual(3, AssertMessageIsPresent(member1, ServerMsgType.DealCards, 0, 3).Cards.Count);
            AssertMessageIsPresent(member1, ServerMsgType.BidTurn, player2.Id, 0, BigBlind, StartupChips - BigBlind);

            //Player2 check
            _table.Bid(member2, 0);
            AssertMessageIsPresent(member1, ServerMsgType.BidCheck, player2.Id, 0);
            AssertMessageIsPresent(member1, ServerMsgType.BidTurn, player1.Id, 0, BigBlind, StartupChips - BigBlind);

            //Player1 bet 800
            _table.Bid(member1, 800);
            AssertMessageIsPresent(member1, ServerMsgType.BidBet, player1.Id, 800);
            // After an 800 bet, player2 may call 800 or raise to at least 1600, which is 800 plus
            // the 800 bet size.
            AssertMessageIsPresent(member1, ServerMsgType.BidTurn, player2.Id, 800, 1600, StartupChips - BigBlind);

            //Player2 call 800
            ClearMessages();
            _table.Bid(member2, 800);
            AssertMessageIsPresent(member1, ServerMsgType.BidCall, player2.Id, 800);
            // An equal call ends the flop round, so no further turn is sent.
            Assert.IsNull(FindServerMessage(ServerMsgType.BidTurn));

            //Should go to turn
            GameLoop();
            potMoney = AssertMessageIsPresent(member1, ServerMsgType.DistributeMoney, 0);
            // Pot after the flop: 400 from pre-flop plus 800 from each player gives 2000.
            Assert.AreEqual(2000, potMoney.Values[0]);
            Assert.AreEqual(1, AssertMessageIsPresent(member1, ServerMsgType.DealCards, 0, 4).Cards.Count);
            // Each player now has 10000 − 200 − 800 = 9000.
            AssertMessageIsPresent(member1, ServerMsgType.BidTurn, player2.Id, 0, BigBlind, 9000);

            //Player2 bet 200
            _table.Bid(member2, BigBlind);
            AssertMessageIsPresent(member1, ServerMsgType.BidBet, player2.Id, BigBlind);
            AssertMessageIsPresent(member1, ServerMsgType.BidTurn, player1.Id, BigBlind, BigBlind2, 9000);

            //Player1 raise 400
            _table.Bid(member1, BigBlind2);
            AssertMessageIsPresent(member1, ServerMsgType.BidRaise, player1.Id, BigBlind2);
            // Player1 raised 200 to 400, so the next minimum raise is 400 + 200 = 600.
            AssertMessageIsPresent(member1, ServerMsgType.BidTurn, player2.Id, BigBlind2, 600, 9000);

            //Player2 all in 9000
            _table.Bid(member2, 9000);
            AssertMessageIsPresent(member1, ServerMsgType.BidAllIn, player2.Id, 9000);
            // Player2 moved all 9000 in. Player1 holds exactly 9000, so the call amount is 9000,
            // no raise is possible (0) and the maximum is 9000.
            AssertMessageIsPresent(member1, ServerMsgType.BidTurn, player1.Id, 9000, 0, 9000);

            //Player1 fold, player2 wins
            _table.Bid(member1, -1);
            // The fold is reported with 400, the amount player1 had put in during this round.
            AssertMessageIsPresent(member1, ServerMsgType.BidFold, player1.Id, BigBlind2);
            
        }

        /// <summary>
        /// Three players with 700, 900 and 10000 end up all-in for different amounts. The test
        /// expects a main pot and one side pot. Player1 at seat 0 acts first pre-flop, player2
        /// posts the small blind and player3 the big blind.
        /// </summary>
        [TestMethod]
        public void Test2AllIn()
        {
            //Player 1, will be dealer
            Player player1;
            MemberConnection member1;
            ConnectedPlayer(1, _table, out player1, out member1);
            long player1StartMoney = player1.Money = 700;

            Player player2;
            MemberConnection member2;
            ConnectedPlayer(2, _table, out player2, out member2);
            long player2StartMoney = player2.Money = 900;

            Player player3;
            MemberConnection member3;
            ConnectedPlayer(3, _table, out player3, out member3);
            long player3StartMoney = StartupChips;

            GameLoop();

            // The last argument is Values[3], the pot figure the turn message reports, which is
            // checked only when it is supplied.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1, 
                BigBlind, BigBlind2, player1StartMoney, player1StartMoney, 0, 700);

            //Player1 small blind
            Bid(member1, BigBlind);
            // After player1 calls 200, player2 has 100 posted and 800 behind, and faces 200 with a
            // 400 minimum raise.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                BigBlind, BigBlind2, player2StartMoney, player2StartMoney - Blind, Blind, 800);

            //Player2 big blind
            Bid(member2, BigBlind2);
            // Player2 raised to 400, so player3, with 200 posted, faces 400. The minimum raise is
            // 600 (400 plus the 200 raise).
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player3,
                BigBlind2, 600, player3StartMoney, player3StartMoney - BigBlind, BigBlind, 1400);

            //Player3 blind
            Bid(member3, BigBlind2);
            // Player3 called 400. Player1 has 200 in and 500 behind and faces 400.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1,
                BigBlind2, 600, player1StartMoney, player1StartMoney - BigBlind, BigBlind, 1600);

            //Player1 re-raise 400
            Bid(member1, BigBlind2);
            // Player1's call to 400 leaves all three at 400, which closes the pre-flop round.
            Assert.IsNull(FindServerMessage(ServerMsgType.BidTurn), "Nobody turn to play, it's flop");

            GameLoop();
            // Stacks going to the flop: 300, 500 and 9600.
            long p1Money = player1StartMoney - BigBlind2;
            long p2Money = player2StartMoney - BigBlind2;
            long p3Money = player3StartMoney - BigBlind2;
            Assert.IsNotNull(FindServerMessage(ServerMsgType.DealCards), "Flop cards");

            //Player2 check
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                0, BigBlind, p2Money, p2Money, 0, 1200, BigBlind2);
            // Player2 acts first after the flop and checks.
            Bid(member2, 0);

            //Player3 bet 400
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player3,
                0, BigBlind, p3Money, p3Money, 0, 1200, BigBlind2);
            // Player3 bets 400. The next expected turn shows that player1's 300 cannot cover it:
            // Value is -1, the minimum raise 0 and the maximum his whole 300. These are the values
            // these tests expect whenever the call exceeds a player's stack.
            Bid(member3, BigBlind2);

            //Player1 can call all
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1,
                -1, 0,  p1Money, p1Money, 0, 2400, BigBlind2);
            // Player1 goes all-in for 300.
            Bid(member1, p1Money);

            //Player2 call his current money
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                BigBlind2, 0, p2Money, p2Money, 0, 2700, BigBlind2);
            // Player2 can cover the 400 with 500 behind but cannot make a full raise, so the
            // minimum raise is 0 and the maximum 500. He bids all 500.
            Bid(member2, p2Money);

            //Player3 all in
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player3,
                p2Money, 0, 0, p3Money - BigBlind2, BigBlind2, 3000, BigBlind2);
            // Player3 faces 500 with a maximum raise of 0, because both others are all-in. He
            // calls 500.
            Bid(member3, p2Money);

            //Everybody is all in, player2 has little money, start double the pot
            Assert.IsNull(FindServerMessage(ServerMsgType.BidTurn), "Nobody turn to play, it's over!");

            GameLoop();
            // Player1 is capped at 300 a player and players 2 and 3 both reach 500. The hand
            // therefore splits into a main pot for all three and one side pot of the extra 200
            // each from players 2 and 3, giving two WinPot messages.
            var pots = FindServerMessages(member1, ServerMsgType.WinPot);
            Assert.AreEqual(2, pots.Count(), "2 pots");
        }

        /// <summary>
        /// Heads-up all-in where the caller is shorter. Player1 (4000) posts the small blind and
        /// acts first pre-flop.
        /// </summary>
        [TestMethod]
        public void TestAllIn()
        {
            //Player 1, will be dealer
            Player player1;
            MemberConnection member1;
            ConnectedPlayer(1, _table, out player1, out member1);
            long player1StartMoney = player1.Money = 4000;

            Player player2;
            MemberConnection member2;
            ConnectedPlayer(2, _table, out player2, out member2);
            long player2StartMoney = player2.Money = 2800;
            
            GameLoop();

            // Player1 has 100 posted and 3900 behind and faces 200 with a 400 minimum raise.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1,
                BigBlind, BigBlind2, player1StartMoney, player1StartMoney-Blind, Blind, 600);

            //Player1 all in
            Bid(member1, player1StartMoney);
            // Facing 4000 with only 2800, player2 gets -1 with no raise option, a 2800 maximum,
            // 2600 behind and 200 posted. He then bids 4000, and the test only checks that no turn
            // follows.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                -1, 0, player2StartMoney, player2StartMoney - BigBlind, BigBlind);

            //Player2 all in
            Bid(member2, player1StartMoney);

            //Everybody is all in, player2 has little money, start double the pot
            Assert.IsNull(FindServerMessage(ServerMsgType.BidTurn), "Nobody turn to play, it's flop");

        }

        /// <summary>
        /// Mirror of TestAllIn: here the player who shoves (2800) is the shorter one.
        /// </summary>
        [TestMethod]
        public void TestAllIn2()
        {
            //Player 1, will be dealer
            Player player1;
            MemberConnection member1;
            ConnectedPlayer(1, _table, out player1, out member1);
            long player1StartMoney = player1.Money = 2800;

            Player player2;
            MemberConnection member2;
            ConnectedPlayer(2, _table, out player2, out member2);
            long player2StartMoney = player2.Money = 4000;


            GameLoop();

            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1,
                BigBlind, BigBlind2, player1StartMoney, player1StartMoney - Blind, Blind, 600);

            //Player1 all in
            Bid(member1, player1StartMoney);
            // Player2 (4000) can cover the 2800 shove. The raise minimum and maximum are 0 and
            // 2800, since the opponent has nothing left to call a raise with.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                player1StartMoney, 0, player1StartMoney, player2StartMoney - BigBlind, BigBlind);

            //Player2 all in
            Bid(member2, player1StartMoney);

            //Everybody is all in, player2 has little money, start double the pot
            Assert.IsNull(FindServerMessage(ServerMsgType.BidTurn), "Nobody turn to play, it's flop");

        }

        /// <summary>
        /// Pot-limit heads-up hand with stacks of 22000 and 16800. The maximum in each turn message
        /// follows the pot-limit rule: current bet plus the pot after calling.
        /// </summary>
        [TestMethod]
        public void TestHand7732944()
        {
            //Player 1, will be dealer
            Player player1;
            MemberConnection member1;
            ConnectedPlayer(1, _table, out player1, out member1);

            long player1StartMoney = player1.Money = 22000;
            Player player2;
            MemberConnection member2;
            ConnectedPlayer(2, _table, out player2, out member2);
            long player2StartMoney = player2.Money = 16800;
            // The limit is switched to pot-limit after seating and before the first GameLoop, so
            // the first hand already uses it.
            _table.SummaryRing.Limit = LimitType.PotLimit;

            GameLoop();

            // Pre-flop pot is 300. Calling to 200 adds 100, making 400, so the maximum is 200 +
            // 400 = 600. The minimum raise is 400.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1,
                BigBlind, BigBlind2, 600, player1StartMoney - Blind, Blind);

            Bid(member1, 600);
            // Player1 raised to 600, and player2 (200 in) faces it. The minimum raise is 600 + 400
            // = 1000. For the maximum, the pot of 800 plus a 400 call gives 1200, so 600 + 1200 =
            // 1800.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                600, 1000, 1800, player2StartMoney - BigBlind, BigBlind);

            Bid(member2, 1800);
            // Against 1800 with 600 in, the minimum raise is 1800 + 1200 = 3000. For the maximum,
            // the pot of 2400 plus a 1200 call gives 3600, so 1800 + 3600 = 5400.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1,
                1800, 3000, 5400, player1StartMoney - 600, 600);

            Bid(member1, 5400);
            // Against 5400 with 1800 in, the minimum raise is 5400 + 3600 = 9000. For the maximum,
            // the pot of 7200 plus a 3600 call gives 10800, so 5400 + 10800 = 16200.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                5400, 9000, 16200, player2StartMoney - 1800, 1800);

            Bid(member2, 5400);
            // Player2's call to 5400 closes pre-flop with 10800 in the pot.
            Assert.IsNull(FindServerMessage(ServerMsgType.BidTurn), "Nobody turn to play, it's flop");

            GameLoop();
            // The flop pot-limit maximum for an opening bet equals the pot, 10800.
            long p2Bet = 5400 * 2;
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                0, BigBlind, p2Bet, player2StartMoney - 5400, 0, null, 5400);

            Bid(member2, p2Bet);
            long p1Bet = player1StartMoney - 5400;
            // Player1 faces 10800 with 16600 behind. The expected minimum raise is 0 and the
            // maximum his whole 16600.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1,
                p2Bet, 0, p1Bet, player1StartMoney - 5400, 0, null, 5400);

            // Player1 moves all 16600 in. Player2 has only 600 left after his 10800 bet, so the
            // next turn shows -1, no raise, and 11400 as the maximum (his stack at the start of
            // the round).
            Bid(member1, p1Bet);
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                -1, 0, player2StartMoney - 5400, player2StartMoney - 5400 - p2Bet, p2Bet, null, 5400);
        }

        /// <summary>
        /// Six-handed no-limit hand at blinds 200/400. Two players end up on the flop, one folds to
        /// a raise there, and the next GameLoop must report the showdown stage.
        /// </summary>
        [TestMethod]
        public void TestHand7746127CardDealAfterFold()
        {
            Player player1;
            MemberConnection member1;
            ConnectedPlayer(1, _table, out player1, out member1);
            long player1StartMoney = player1.Money = 24080;
            Player player2;
            MemberConnection member2;
            ConnectedPlayer(2, _table, out player2, out member2);
            long player2StartMoney = player2.Money = 31600;
            Player player3;
            MemberConnection member3;
            ConnectedPlayer(3, _table, out player3, out member3);
            long player3StartMoney = player3.Money = 32100;
            Player player4;
            MemberConnection member4;
            ConnectedPlayer(4, _table, out player4, out member4);
            long player4StartMoney = player4.Money = 40000;
            Player player5;
            MemberConnection member5;
            ConnectedPlayer(5, _table, out player5, out member5);
            long player5StartMoney = player5.Money = 19200;
            Player player6;
            MemberConnection member6;
            ConnectedPlayer(6, _table, out player6, out member6);
            // wait for next hand
            long player6StartMoney = player6.Money = 35000;

            // Set here and in other multi-player tests before the first GameLoop, alongside the
            // game settings below.
            _table.__RemoveDelay = true;

            _table.SummaryRing.Variant = VariantType.TexasHoldem;
            _table.SummaryRing.Limit = LimitType.NoLimit;
            // Sets the small blind to 200, so the big blind is 400. The first turn below
            // accordingly shows 400 to call and an 800 minimum raise.
            _table.SummaryRing.Blind = BigBlind;

            player6.AgreeToPayBBToPlayNow = true;
            player6.PlayLastRound = false;
            GameLoop();

            // Player4 at seat 3 is the first to act, with no chips posted.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player4,
                BigBlind*2, BigBlind*4, player4StartMoney, player4StartMoney, 0);

            //Player4 raise
            long player4Bet = 1600;
            Bid(member4, player4Bet);

            // After player4's raise to 1600 (a 1200 raise), player5 faces 1600 with a minimum
            // raise of 2800.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player5,
                player4Bet, 2800, player5StartMoney, player5StartMoney, 0);

            // Remaining pre-flop action: player5 calls, player6 folds, player1 raises to 5200,
            // players 2 and 3 fold, player4 calls and player5 folds. Only players 1 and 4 remain.
            Bid(member5, player4Bet);
            Bid(member6, -1);
            long player1Bet = 5200;
            Bid(member1, player1Bet);
            Bid(member2, -1);
            Bid(member3, -1);
            Bid(member4, player1Bet);
            Bid(member5, -1);

            Assert.IsNull(FindServerMessage(ServerMsgType.BidTurn), "Nobody turn to play, it's flop");

            GameLoop();

            long player4Remaining = player4StartMoney - player1Bet;
            // On the flop player4 acts first with 40000 − 5200 behind, and the minimum bet is 400.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player4,
                0, BigBlind2, player4Remaining, player4Remaining, 0, null, player1Bet);
            Bid(member4, 0);
            long player1Remaining = player1StartMoney - player1Bet;
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1,
                0, BigBlind2, player1Remaining, player1Remaining, 0, null, player1Bet);
            long player1Bet2 = 6400;
            Bid(member1, player1Bet2);
            // Player1 bet 6400, so player4's minimum raise is 12800.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player4,
                player1Bet2, 12800, player4Remaining, player4Remaining, 0, null, player1Bet);
            long player4Bet2 = 12800;
            Bid(member4, player4Bet2);
            // Player1 has 18880 − 6400 behind and faces 12800. A full raise to 19200 exceeds his
            // 18880 stack, so the minimum raise is 0 and the maximum his stack.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1,
                player4Bet2, 0,
                player1Remaining, player1Remaining - player1Bet2, player1Bet2, null, player1Bet);
            Bid(member1, -1);

            Assert.IsNull(FindServerMessage(ServerMsgType.BidTurn), "Nobody turn to play, it's flop");

            GameLoop();
            // FindFirstServerMessage takes the oldest DealCards after the last GameLoop. The test
            // expects it to carry 6, the value the showdown assertions use, rather than the next
            // street.
            Assert.AreEqual(6, FindFirstServerMessage(ServerMsgType.DealCards).Value, "Should be at showdown");
        }

        /// <summary>
        /// Five-handed no-limit hand at blinds 2000/4000 that reaches a river all-in. The variable
        /// suffixes do not match the ids or seats: seats 0 to 4 hold player0, player1, player4,
        /// player3 and player2 in that order.
        /// </summary>
        [TestMethod]
        public void TestHand8205453NoBettingOption()
        {
            Player player0;
            MemberConnection member0;
            ConnectedPlayer(1, _table, out player0, out member0);
            long player0StartMoney = player0.Money = 427200;
            Player player1;
            MemberConnection member1;
            ConnectedPlayer(2, _table, out player1, out member1);
            long player1StartMoney = player1.Money = 58700;
            Player player4;
            MemberConnection member4;
            ConnectedPlayer(3, _table, out player4, out member4);
            var player4StartMoney = player4.Money = 318200;
            Player player3;
            MemberConnection member3;
            ConnectedPlayer(4, _table, out player3, out member3);
            long player3StartMoney = player3.Money = 644800;
            Player player2;
            MemberConnection member2;
            ConnectedPlayer(5, _table, out player2, out member2);
            long player2StartMoney = player2.Money = 404500;


            _table.__RemoveDelay = true;
            _table.SummaryRing.Variant = VariantType.TexasHoldem;
            _table.SummaryRing.Limit = LimitType.NoLimit;
            // The chained assignment sets the table's small blind and keeps it for the expected
            // values. The big blind is therefore 4000 and the first minimum raise 8000.
            long highBlind = _table.SummaryRing.Blind = 2000;
            
            GameLoop();

            // Seat 3 (player3) opens pre-flop and folds. Seat 4 (player2) then acts.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player3,
                highBlind * 2, highBlind * 4, player3StartMoney, player3StartMoney, 0);

            Bid(member3, -1);

            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                highBlind * 2, highBlind * 4, player2StartMoney, player2StartMoney, 0);
            long player2Bet = 12000;
            Bid(member2, player2Bet);
            // Player2 raised to 12000, an 8000 raise over 4000, so player0's minimum raise is
            // 12000 + 8000 = 20000.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player0,
                player2Bet, player2Bet+ highBlind * 4, player0StartMoney, player0StartMoney, 0);
            // Player0 folds, player1 calls 12000 and player4 folds, leaving player1 and player2.
            Bid(member0, -1);
            Bid(member1, player2Bet);
            Bid(member4, -1);

            Assert.IsNull(FindServerMessage(ServerMsgType.BidTurn), "Nobody turn to play, it's flop");

            GameLoop();
            // Post-flop, player1 acts first with 58700 − 12000 behind. The minimum bet is 4000,
            // and 12000 is already recorded as the previous rounds' total.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1,
                0, highBlind * 2, player1StartMoney - player2Bet, player1StartMoney - player2Bet, 0, null, player2Bet);
            Bid(member1, 0);
            long player2Remaining = player2StartMoney - player2Bet;
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                0, highBlind * 2, player2Remaining , player2Remaining, 0, null, player2Bet);

            // On the flop player2 bets 15300 and player1 calls, so each has 27300 in from earlier
            // rounds on the turn.
            long player2Bet2 = 15300;
            Bid(member2, player2Bet2);
            Bid(member1, player2Bet2);

            Assert.IsNull(FindServerMessage(ServerMsgType.BidTurn), "Nobody turn to play, it's flop");

            GameLoop();
            long previousBets = player2Bet + player2Bet2;
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1,
                0, highBlind * 2, player1StartMoney - previousBets, player1StartMoney - previousBets, 0, null, previousBets);
            Bid(member1, 0);
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                0, highBlind * 2, player2StartMoney - previousBets, player2StartMoney - previousBets, 0, null, previousBets);

            long player2Bet3 = 27800;
            Bid(member2, player2Bet3);
            // Player1 has 31400 behind and faces 27800. A full raise to 55600 is out of reach, so
            // the minimum raise is 0 and the maximum 31400.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1,
                player2Bet3, 0, player1StartMoney - previousBets, player1StartMoney - previousBets, 0, null, previousBets);
            long player2Bet4 = player1StartMoney - previousBets;
            Bid(member1, player2Bet4);
            // Player1 shoves 31400. Player2 may call it but cannot raise, since nobody is left to
            // act against a raise.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                player2Bet4, 0, 0, player2StartMoney - previousBets - player2Bet3, player2Bet3, null, previousBets);
        }

        /// <summary>
        /// Three-handed raise war pre-flop. The minimum raise is the current bet plus the last
        /// raise size.
        /// </summary>
        [TestMethod]
        public void TestRaise()
        {
            //Player 1, will be dealer
            Player player1;
            MemberConnection member1;
            ConnectedPlayer(1, _table, out player1, out member1);
            long player1StartMoney = player1.Money = 20000;

            Player player2;
            MemberConnection member2;
            ConnectedPlayer(2, _table, out player2, out member2);
            long player2StartMoney = player2.Money = 7000;

            Player player3;
            MemberConnection member3;
            ConnectedPlayer(3, _table, out player3, out member3);
            long player3StartMoney = player3.Money = 38000;

            GameLoop();

            // Player1 opens at seat 0 with nothing posted. This test passes the previous-rounds
            // value 0 explicitly.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1,
                BigBlind, BigBlind2, player1StartMoney, player1StartMoney, 0, 700, 0);

            //Player1 small blind
            long player1Bet = 700;
            Bid(member1, player1Bet);
            // Player1 opened to 700, a 500 raise over 200, so player2 (100 posted) has a minimum
            // raise of 1200.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                player1Bet, 1200, player2StartMoney, player2StartMoney - Blind, Blind, 2300, 0);

            //Player2 big blind
            long player2Bet = 1200;
            Bid(member2, player2Bet);
            // Player2 raised to 1200, again a 500 raise, so player3 (200 posted) has a minimum
            // raise of 1700.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player3,
                player2Bet, 1700, player3StartMoney, player3StartMoney - BigBlind, BigBlind, 4300, 0);

            //Player3 raise
            long player3Bet = 4300;
            Bid(member3, player3Bet);
            // Player3 raised to 4300, a 3100 raise, so player1 (700 in) has a minimum raise of
            // 7400.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1,
                player3Bet,
                7400,
                player1StartMoney, player1StartMoney - player1Bet, player1Bet, 14100, 0);

            long player1Bet2 = 14100;
            Bid(member1, player1Bet2);
            // Player2 holds only 7000 against 14100, so the expected turn has -1 and no raise,
            // with 6800 behind and 1200 posted.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                -1, 0, player2StartMoney, player2StartMoney - player2Bet, player2Bet, 46600, 0);
        }

        /// <summary>
        /// Asserts every field of a BidTurn message. Value is the amount to reach, Value2 the
        /// minimum raise total and Value3 the maximum. Values[0] to Values[2] are the player's
        /// stack behind, chips posted this round and chips put in earlier rounds. The pot in
        /// Values[3] is compared only when potValue is given, and the previous-rounds value
        /// defaults to 0 as in pre-flop.
        /// </summary>
        void CheckPlayerTurnMessage(ServerMsg msg, Player playerToPlay, long minBet, long minRaise, long maxRaise, long playerBalance, long playerCurrentBet, long? potValue = null, long playerBetPreviousRound = 0)
        {
            // A null msg fails here with a clear message, before any field access.
            Assert.IsNotNull(msg, "The player turn message is not received");
            Assert.AreEqual(ServerMsgType.BidTurn, msg.Type, "wrong message type");
            Assert.AreEqual(playerToPlay.Id, msg.IdPlayer, "wrong player to play");
            Assert.AreEqual(minBet, msg.Value, "min bet");
            Assert.AreEqual(minRaise, msg.Value2, "min raise");
            Assert.AreEqual(maxRaise, msg.Value3, "max raise");
            Assert.AreEqual(playerBalance, msg.Values[0], "player balance");
            Assert.AreEqual(playerCurrentBet, msg.Values[1], "player current bet");
            Assert.AreEqual(playerBetPreviousRound, msg.Values[2], "player bet previous round");
            if (potValue.HasValue)
            {
                Assert.AreEqual(potValue, (long?)msg.Values[3], "pot value");
            }
        }

        /// <summary>
        /// Heads-up all-in that runs the board twice. The test toggles player flags to probe
        /// CanR2T, then lets the table finish the hand and counts the streets dealt.
        /// </summary>
        public void TestRunningItTwice()
        {
            //Player 1, will be dealer
            Player player0;
            MemberConnection member0;
            ConnectedPlayer(1, _table, out player0, out member0);

            Player player1;
            MemberConnection member1;
            ConnectedPlayer(2, _table, out player1, out member1);
            player1.Money = 900;
            // Player1 is cut to 900 after buying in, so he can only partly match player0's 10000.
            GameLoop();

            Assert.IsNotNull(FindServerMessage(ServerMsgType.DealPocketCards), "the cards are send to the player");
            // After the first GameLoop the blinds are posted (100 and 200), but neither player
            // counts as having bid this round yet.
            Assert.AreEqual(player0.MoneyBid, Blind);
            Assert.AreEqual(player1.MoneyBid, BigBlind);
            Assert.IsFalse(player0.HasBidThisRound);
            Assert.IsFalse(player1.HasBidThisRound);

            ServerMsg turn = FindServerMessage(ServerMsgType.BidTurn);
            Assert.AreEqual(player0.Id, turn.IdPlayer, "player 1 should be first to bet");

            // Player0 shoves all 10000. Player1 then calls with all 900, and each bid is followed
            // by a GameLoop.
            _table.Bid(member0, StartupChips);
            GameLoop();
            Assert.AreEqual(StartupChips, player0.MoneyBid);

            _table.Bid(member1, 900);
            GameLoop();
            Assert.AreEqual(900, player1.MoneyBid);
            Assert.IsFalse(_table.CanR2T());

            // The asserts show CanR2T needs both players flagged for RunItTwice. It is false for
            // Omaha, false when a player has folded, and false while neither player is all-in.
            player0.RunItTwice = true;
            Assert.IsFalse(_table.CanR2T());

            player1.RunItTwice = true;
            Assert.IsTrue(_table.CanR2T());

            _table.SummaryRing.Variant = VariantType.Omaha;
            
            Assert.IsFalse(_table.CanR2T());

            _table.SummaryRing.Variant = VariantType.TexasHoldem;

            Assert.IsTrue(_table.CanR2T());

            player1.MoneyBid = 40;
            player1.HasFold = true;

            Assert.IsFalse(_table.CanR2T());

            player1.HasFold = false;

            // Leaves both players with chips behind and 40 posted, so neither reports IsAllIn.
            player1.Money = 900 - player1.MoneyBid;
            player0.MoneyBid = 40;
            player0.Money = StartupChips - player0.MoneyBid;
            Assert.IsFalse(player0.IsAllIn);
            Assert.IsFalse(player1.IsAllIn);

            Assert.IsFalse(_table.CanR2T());

            // Restores both all-in amounts, which makes CanR2T true again before the hand is
            // released.
            player1.MoneyBid = 900;
            player1.Money = 0;
            player0.MoneyBid = StartupChips;
            player0.Money = 0;
            Assert.IsTrue(_table.CanR2T());

            // Unsuspends the table without polling for IsWaiting. The fixed sleep is what gives
            // the thread time to finish.
            _table.__SuspendGameLogic = false;

            //Wait for the end of the game
            Thread.Sleep(15000);

            // Running it twice is expected to produce two end-of-game messages and two flops,
            // turns and rivers, but only one showdown.
            Assert.AreEqual(2, FindServerMessages(member1, ServerMsgType.OnEndGame).Count(), "the game should be over");
            Assert.AreEqual(2, FindServerMessages(member1, ServerMsgType.DealCards).Count(m => m.Value == 3), "the game should have 2 Flop");
            Assert.AreEqual(2, FindServerMessages(member1, ServerMsgType.DealCards).Count(m => m.Value == 4), "the game should have 2 Turn");
            Assert.AreEqual(2, FindServerMessages(member1, ServerMsgType.DealCards).Count(m => m.Value == 5), "the game should have 2 River");
            Assert.AreEqual(1, FindServerMessages(member1, ServerMsgType.DealCards).Count(m => m.Value == 6), "the game should have 1 Showdown");
            Assert.AreEqual(1, FindServerMessages(member1, ServerMsgType.ShowdownHand).Count(), "the game should have 1 Showdown");
        }

        /// <summary>
        /// Three-handed run-it-twice. The hand is started directly with StartHand and an explicit
        /// dealer, without GameLoop, so no archive is cleared before the bids.
        /// </summary>
        public void TestRunningItTwiceWith3Players()
        {
            //Player 1, will be dealer
            Player playerSB;
            MemberConnection memberSB;
            ConnectedPlayer(1, _table, out playerSB, out memberSB);

            Player playerBB;
            MemberConnection memberBB;
            ConnectedPlayer(2, _table, out playerBB, out memberBB);
            playerBB.Money = 900;

            Player playerDealer;
            MemberConnection memberDealer;
            ConnectedPlayer(3, _table, out playerDealer, out memberDealer);

            // The player list and the dealer are passed directly. The dealer is expected to act
            // first.
            _table.StartHand(new List<Player> { playerSB, playerBB, playerDealer }, playerDealer);

            ServerMsg turn = FindServerMessage(memberDealer, ServerMsgType.BidTurn);
            Assert.AreEqual(playerDealer.Id, turn.IdPlayer, "player 3 should be the first player to bet");

            // The dealer calls 200, the small blind shoves 10000 and the big blind calls with all
            // 900.
            _table.Bid(memberDealer, BigBlind);
            _table.Bid(memberSB, StartupChips);
            Assert.AreEqual(StartupChips, playerSB.MoneyBid);

            _table.Bid(memberBB, 900);
            Assert.AreEqual(900, playerBB.MoneyBid);
            Assert.IsFalse(_table.CanR2T());

            playerSB.RunItTwice = true;
            playerBB.RunItTwice = true;
            playerDealer.RunItTwice = true;
            // With all three flagged, CanR2T stays false while the dealer still has chips and has
            // not folded.
            Assert.IsFalse(_table.CanR2T());

            // Once the dealer folds, only the two all-in players remain and CanR2T becomes true.
            _table.Bid(memberDealer, -1);
            Assert.IsTrue(_table.CanR2T());

            //Wait for the end of the game
            Thread.Sleep(15000);

            // The big blind's OnEndGame Value is expected to equal the table blind plus 900.
            Assert.AreEqual(_table.SummaryRing.Blind + 900, FindServerMessage(memberBB, ServerMsgType.OnEndGame).Value);
        }

        /// <summary>
        /// DeterminePlayerReadyToPlay returns 0 with nobody seated and 1 after one player has
        /// bought in. Giving that player cards drops it back to 0.
        /// </summary>
        [TestMethod]
        public void TestDeterminePlayerReadyToPlay()
        {
            Assert.AreEqual(0, _table.DeterminePlayerReadyToPlay().Count);
            //Player 1, will be dealer
            Player player0;
            MemberConnection member0;
            ConnectedPlayer(1, _table, out player0, out member0);
            Assert.AreEqual(1, _table.DeterminePlayerReadyToPlay().Count);
            player0.Cards = new List<Card>(new Card[] { new Card { Number = 2, Suit = CardSuit.Club }, 
                                                        new Card { Number = 2, Suit = CardSuit.Diamond } });
            Assert.AreEqual(0, _table.DeterminePlayerReadyToPlay().Count);
        }

        /// <summary>
        /// Three-handed, where the player in the big blind position holds only 100, the size of the
        /// small blind.
        /// </summary>
        [TestMethod]
        public void TestBigBingBlindNotEnoughtMoney()
        {
            //Player 0, will be dealer
            Player player0;
            MemberConnection member0;
            ConnectedPlayer(1, _table, out player0, out member0);

            Player player1;
            MemberConnection member1;
            ConnectedPlayer(2, _table, out player1, out member1);

            //Player 2, will be small blind
            Player player2;
            MemberConnection member2;
            ConnectedPlayer(3, _table, out player2, out member2);
            // Player2 at seat 2 is left with exactly the template blind, 100.
            player2.Money = _template.Blind;

            GameLoop();
            // The dealer posts nothing. Player1 posts 100 from its 10000. Player2 posts all of its
            // 100.
            Assert.AreEqual(StartupChips, player0.Money);
            Assert.AreEqual(0, player0.MoneyBid);
            Assert.AreEqual(StartupChips - _template.Blind, player1.Money);
            Assert.AreEqual(_template.Blind, player1.MoneyBid);
            Assert.AreEqual(0, player2.Money);
            Assert.AreEqual(_template.Blind, player2.MoneyBid);

            // Both blind messages carry 100, since the big blind could only post 100.
            Assert.AreEqual(_template.Blind, FindServerMessage(ServerMsgType.BidSmallBlind).Value);
            Assert.AreEqual(_template.Blind, FindServerMessage(ServerMsgType.BidBigBlind).Value);

            // The dealer still faces the full 200 with a 400 minimum raise, despite the short big
            // blind.
            ServerMsg turn = FindServerMessage(member2, ServerMsgType.BidTurn);
            Assert.AreEqual(player0.Id, turn.IdPlayer);
            Assert.AreEqual(BigBlind, turn.Value);
            Assert.AreEqual(BigBlind2, turn.Value2);
        }



        /// <summary>
        /// A short stack's all-in raise pre-flop does not reopen raising for a player who has
        /// already acted. Calls to ConnectedPlayer use ids 3, 1 and 2 but fill seats 0, 1 and 2.
        /// </summary>
        [TestMethod]
        public void TestIncompleteBetOnBb()
        {
            //Player 0, will be dealer
            Player player0;
            MemberConnection member0;
            ConnectedPlayer(3, _table, out player0, out member0);

            Player player1;
            MemberConnection member1;
            ConnectedPlayer(1, _table, out player1, out member1);
            // Player1 at seat 1 keeps 300. He posts the 100 small blind and the next player posts
            // 200.
            player1.Money = 300;

            //Player 2, will be small blind
            Player player2;
            MemberConnection member2;
            ConnectedPlayer(2, _table, out player2, out member2);

            GameLoop();

            Assert.AreEqual(300 - _template.Blind, player1.Money);
            Assert.AreEqual(_template.Blind, player1.MoneyBid);
            Assert.AreEqual(StartupChips - BigBlind, player2.Money);
            Assert.AreEqual(BigBlind, player2.MoneyBid);
            Assert.AreEqual(StartupChips, player0.Money);
            Assert.AreEqual(0, player0.MoneyBid);
            
            // The dealer calls 200 pre-flop.
            _table.Bid(member0, BigBlind);
            ServerMsg turn = FindServerMessage(ServerMsgType.BidTurn);
            Assert.AreEqual(player1.Id, turn.IdPlayer);
            Assert.AreEqual(BigBlind, turn.Value);
            // The amount to reach, 200, is also exactly what player1 has behind (300 − 100), and
            // the maximum is his full 300.
            Assert.AreEqual(300 - _template.Blind, turn.Value);
            Assert.AreEqual(0, turn.Value2);
            Assert.AreEqual(300, turn.Value3);

            // Player1's 300 all-in is only 100 over 200. Player2 still gets a full raise option:
            // minimum 500, maximum 10000.
            _table.Bid(member1, 300);
            turn = FindServerMessage(member2, ServerMsgType.BidTurn);
            Assert.AreEqual(player2.Id, turn.IdPlayer);
            Assert.AreEqual(300, turn.Value);
            Assert.AreEqual(500, turn.Value2);
            Assert.AreEqual(StartupChips, turn.Value3);
            _table.Bid(member2, 300);

            // After player2 calls 300, the dealer, who already acted, may only call 300: both
            // raise limits are 0.
            turn = FindServerMessage(member0, ServerMsgType.BidTurn);
            Assert.AreEqual(player0.Id, turn.IdPlayer);
            Assert.AreEqual(300, turn.Value);
            Assert.AreEqual(0, turn.Value2);
            Assert.AreEqual(0, turn.Value3);
        }



        /// <summary>
        /// After an all-in that is short of a full raise, the next player's minimum raise is based
        /// on the last full raise.
        /// </summary>
        [TestMethod]
        public void TestIncompleteBetMinRaise()
        {
            //Player 0, will be dealer
            Player player0;
            MemberConnection member0;
            ConnectedPlayer(1, _table, out player0, out member0);

            Player player1;
            MemberConnection member1;
            ConnectedPlayer(2, _table, out player1, out member1);

            Player player2;
            MemberConnection member2;
            ConnectedPlayer(3, _table, out player2, out member2);
            // The chained assignment sets player2's stack and records it. After the 200 pre-flop
            // call it has 1600 left.
            long incompleteMoney = player2.Money = 1800;

            GameLoop();
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player0, BigBlind, BigBlind2, StartupChips, StartupChips, 0);

            Bid(member0, BigBlind);
            Bid(member1, BigBlind);
            Bid(member2, BigBlind);

            // All three limped for 200. On the flop player1 at seat 1 acts first with a 200
            // minimum bet.
            GameLoop();
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1, 0, BigBlind, StartupChips - BigBlind, StartupChips - BigBlind, 0, null, BigBlind);

            //Incomple raise on 2nd round
            Bid(member1, 1000);
            // Player1 bets 1000. Player2 cannot reach a full raise to 2000 with 1600, so the
            // minimum raise is 0 and the maximum 1600.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                1000, 0, incompleteMoney - BigBlind, incompleteMoney - BigBlind, 0, null, BigBlind);

            Bid(member2, 1600);
            // Player2's 1600 all-in adds only 600. The dealer's minimum raise is 1600 + 1000 =
            // 2600, using the last full bet of 1000.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player0,
                 1600, 2600, StartupChips - BigBlind, StartupChips - BigBlind, 0, null, BigBlind);





        }

        /// <summary>
        /// Same line as TestIncompleteBetMinRaise with a 1500 stack, so the all-in adds only 300 to
        /// the 1000 bet.
        /// </summary>
        [TestMethod]
        public void TestIncompleteBetMinRaise2()
        {
            //Player 0, will be dealer
            Player player0;
            MemberConnection member0;
            ConnectedPlayer(1, _table, out player0, out member0);

            Player player1;
            MemberConnection member1;
            ConnectedPlayer(2, _table, out player1, out member1);

            Player player2;
            MemberConnection member2;
            ConnectedPlayer(3, _table, out player2, out member2);
            long incompleteMoney = player2.Money = 1500;

            GameLoop();
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player0, BigBlind, BigBlind2, StartupChips, StartupChips, 0);

            Bid(member0, BigBlind);
            Bid(member1, BigBlind);
            Bid(member2, BigBlind);

            GameLoop();
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player1, 0, BigBlind, StartupChips - BigBlind, StartupChips - BigBlind, 0, null, BigBlind);

            //Incomplete raise on 2nd round
            Bid(member1, 1000);
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player2,
                1000, 0, incompleteMoney - BigBlind, incompleteMoney - BigBlind, 0, null, BigBlind);

            Bid(member2, 1300);
            // Here the dealer's expected minimum raise is 2000, twice the full 1000 bet, rather
            // than 1300 plus 1000.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), player0,
                 1300, 2000, StartupChips - BigBlind, StartupChips - BigBlind, 0, null, BigBlind);


        }

        /// <summary>
        /// Heads-up where the player who must post the big blind has 90, less than the 100 small
        /// blind. The expected result is that the hand ends without any turn and a Rebalance
        /// message returns money.
        /// </summary>
        [TestMethod]
        public void TestSbBiggerThanBB()
        {
            //Player BB, will be dealer
            Player playerBB;
            MemberConnection memberBB;
            ConnectedPlayer(1, _table, out playerBB, out memberBB);
            long moneyBB = playerBB.Money;

            Player playerSB;
            MemberConnection memberSB;
            ConnectedPlayer(2, _table, out playerSB, out memberSB);
            // Seat 1 gets 90 chips (template blind minus 10).
            playerSB.Money = _template.Blind - 10;
            // No next hand after this one: its turns would be found below.
            _table.__RemoveDelay = true;

            GameLoop();
            //Should ended the game and return money to player
            Assert.IsNull(FindServerMessage(ServerMsgType.BidTurn));
            Assert.IsNotNull(FindServerMessage(ServerMsgType.Rebalance), "Should have a return money message");

        }

        [TestMethod]
        public void TestSbBiggerThanBB3players()
        {
            //Player Button, will be dealer
            Player playerButton;
            MemberConnection memberButton;
            // Three-handed version. The button is seated first at seat 0 and the big blind at seat
            // 2 is left with 90.
            ConnectedPlayer(3, _table, out playerButton, out memberButton);
            long moneyButton = playerButton.Money;

            //Player SB
            Player playerSB;
            MemberConnection memberSB;
            ConnectedPlayer(1, _table, out playerSB, out memberSB);
            long moneySB = playerSB.Money;

            //Player BB
            Player playerBB;
            MemberConnection memberBB;
            ConnectedPlayer(2, _table, out playerBB, out memberBB);
            playerBB.Money = _template.Blind - 10;
            _table.__RemoveDelay = true;

            GameLoop();
            // The button is expected to act first, and folds.
            Assert.AreEqual(playerButton.Id, FindServerMessage(ServerMsgType.BidTurn).IdPlayer );
            //Button Fold
            Bid(memberButton, -1);

            //BB and SB will have ended with no more player to play
            Assert.IsNull(FindServerMessage(ServerMsgType.BidTurn));
            // The game loop moves the bids to the pot and returns the excess.
            GameLoop();
            // The Rebalance message is checked only after the extra GameLoop.
            Assert.IsNotNull(FindServerMessage(ServerMsgType.Rebalance), "Should have a return money message");
        }

        /// <summary>
        /// Heads-up: the first player calls 200, then the big blind, who has the option, folds. No
        /// further turn may follow.
        /// </summary>
        [TestMethod]
        public void TestForceFold()
        {
            Player firstPlayer;
            MemberConnection firstMember;
            ConnectedPlayer(1, _table, out firstPlayer, out firstMember);

            Player secondPlayer;
            MemberConnection secondMember;
            ConnectedPlayer(2, _table, out secondPlayer, out secondMember);

            GameLoop();

            //Fist player has to bet
            Bid(firstMember, BigBlind);
            // The big blind faces 200 with 200 posted: a 400 minimum raise and a 10000 maximum.
            CheckPlayerTurnMessage(FindServerMessage(ServerMsgType.BidTurn), secondPlayer, 
                BigBlind, BigBlind2, StartupChips, StartupChips-BigBlind, BigBlind);

            //Second player must fold
            Bid(secondMember, -1);
            Assert.IsNull(FindServerMessage(ServerMsgType.BidTurn));

        }

        /// <summary>
        /// Same non-reopening rule as TestIncompleteBetOnBb, but on the flop. Player1 ends the
        /// pre-flop round with 300 behind.
        /// </summary>
        [TestMethod]
        public void TestIncompleteBetAfterFlop()
        {
            //Player 0, will be dealer
            Player player0;
            MemberConnection member0;
            ConnectedPlayer(1, _table, out player0, out member0);

            Player player1;
            MemberConnection member1;
            ConnectedPlayer(2, _table, out player1, out member1);
            player1.Money = 700;

            Player player2;
            MemberConnection member2;
            ConnectedPlayer(3, _table, out player2, out member2);

            GameLoop();

            // Pre-flop action: player0 and player1 call 200, player2 raises to 400, and player0
            // and player1 call 400.
            _table.Bid(member0, BigBlind);
            _table.Bid(member1, BigBlind);
            _table.Bid(member2, BigBlind2);
            _table.Bid(member0, BigBlind2);
            _table.Bid(member1, BigBlind2);

            Assert.AreEqual(BigBlind2, player0.MoneyBid);
            Assert.AreEqual(BigBlind2, player1.MoneyBid);
            Assert.AreEqual(BigBlind2, player2.MoneyBid);
            Assert.AreEqual(StartupChips - BigBlind2, player0.Money);
            Assert.AreEqual(700 - BigBlind2, player1.Money);
            Assert.AreEqual(StartupChips - BigBlind2, player2.Money);

            // Player1 at seat 1 acts first on the flop. Players 1 and 2 check and player0 bets
            // 200.
            GameLoop();

            ServerMsg turn = FindServerMessage(ServerMsgType.BidTurn);
            Assert.AreEqual(player1.Id, turn.IdPlayer);
                        
            _table.Bid(member1, 0);
            
            _table.Bid(member2, 0);
            _table.Bid(member0, BigBlind);
            // The archive was not cleared since the flop started, so the newest BidTurn is taken.
            // Player1 can call 200 but cannot reach a full raise, so his maximum is his 300.
            turn = FindServerMessage(member2, ServerMsgType.BidTurn);
            Assert.AreEqual(player1.Id, turn.IdPlayer);
            Assert.AreEqual(BigBlind, turn.Value);
            Assert.AreEqual(0, turn.Value2);
            Assert.AreEqual(700 - BigBlind2, turn.Value3);

            // Player1's 300 all-in is a raise of 100. Player2 still gets a full raise option: 500
            // minimum, 9600 maximum.
            _table.Bid(member1, 700 - BigBlind2);
            turn = FindServerMessage(member2, ServerMsgType.BidTurn);
            Assert.AreEqual(player2.Id, turn.IdPlayer);
            Assert.AreEqual(300, turn.Value);
            Assert.AreEqual(500, turn.Value2);
            Assert.AreEqual(StartupChips - BigBlind2, turn.Value3);
            _table.Bid(member2, 300);

            // After player2 calls 300, the bettor player0 may only call: both raise limits are 0.
            turn = FindServerMessage(ServerMsgType.BidTurn);
            Assert.AreEqual(player0.Id, turn.IdPlayer);
            Assert.AreEqual(300, turn.Value);
            Assert.AreEqual(0, turn.Value2);
            Assert.AreEqual(0, turn.Value3);

            _table.Bid(member0, 300);
        }

        /// <summary>
        /// Four players, two of them with 6 chips. StartHand is called directly with player3 as
        /// dealer, and the test checks partial blind posting.
        /// </summary>
        public void TestSmallBingBlindNotEnoughtMoney()
        {
            //Player 0, will be dealer
            Player player0;
            MemberConnection member0;
            ConnectedPlayer(1, _table, out player0, out member0);
            player0.Money = 6;

            //Player 1, will be Big blind
            Player player1;
            MemberConnection member1;
            ConnectedPlayer(2, _table, out player1, out member1);

            Player player2;
            MemberConnection member2;
            ConnectedPlayer(3, _table, out player2, out member2);
            player2.Money = 6;

            //Player 2, will be small blind
            Player player3;
            MemberConnection member3;
            ConnectedPlayer(4, _table, out player3, out member3);

            // Starts the hand directly and names player3 as dealer.
            _table.StartHand(new List<Player> { player0, player1, player2, player3 }, player3);

            // Player0 posts all 6 as the small blind, player1 posts the full 200, and player2
            // posts nothing.
            Assert.AreEqual(0, player0.Money);
            Assert.AreEqual(6, player0.MoneyBid);
            Assert.AreEqual(9800, player1.Money);
            Assert.AreEqual(BigBlind, player1.MoneyBid);
            Assert.AreEqual(6, player2.Money);
            Assert.AreEqual(0, player2.MoneyBid);

            Assert.AreEqual(6, FindServerMessage(ServerMsgType.BidSmallBlind).Value);
            Assert.AreEqual(BigBlind, FindServerMessage(ServerMsgType.BidBigBlind).Value);

            // Player2 faces 200 with only 6: no raise is possible and the maximum is his 6.
            ServerMsg turn = FindServerMessage(member2, ServerMsgType.BidTurn);
            Assert.AreEqual(player2.Id, turn.IdPlayer);
            Assert.AreEqual(BigBlind, turn.Value);
            Assert.AreEqual(0, turn.Value2);
            Assert.AreEqual(6, turn.Value3);

            // Only member1's archive is cleared before the next bid, and the later turn lookups
            // read member1.
            member1._TestMsgArchive.Clear();
            _table.Bid(member2, player2.Money);

            // After player2's 6 all-in, player3 faces 200 with a 400 minimum raise.
            turn = FindServerMessage(member1, ServerMsgType.BidTurn);
            Assert.AreEqual(player3.Id, turn.IdPlayer);
            Assert.AreEqual(BigBlind, turn.Value);
            Assert.AreEqual(BigBlind2, turn.Value2);

            _table.Bid(member3, BigBlind);

            // When player3 calls 200, the big blind gets the option to check at 200 or raise to
            // 400, up to 10000.
            turn = FindServerMessage(member1, ServerMsgType.BidTurn);
            Assert.AreEqual(player1.Id, turn.IdPlayer);
            Assert.AreEqual(BigBlind, turn.Value);
            Assert.AreEqual(player1.MoneyBid, turn.Value);
            Assert.AreEqual(BigBlind2, turn.Value2);
            Assert.AreEqual(StartupChips, turn.Value3);
        }

        /// <summary>
        /// Uses the first element of _members, so it throws if no player has connected yet.
        /// </summary>
        ServerMsg FindFirstServerMessage(ServerMsgType type)
        {
            var member = _members.First();
            return FindFirstServerMessage(member, type);
        }

        ServerMsg FindFirstServerMessage(MemberConnection member, ServerMsgType type)
        {
            // Keeps only entries whose runtime type is exactly ServerMsg, skipping other types and
            // subclasses, and returns the oldest one of the requested type, or null.
            return member._TestMsgArchive.Where(msg => msg.GetType() == typeof(ServerMsg)).Cast<ServerMsg>().FirstOrDefault(msg => msg.Type == type);
        }


        /// <summary>
        /// Same member choice as FindFirstServerMessage, but returns the newest match.
        /// </summary>
        ServerMsg FindServerMessage(ServerMsgType type)
        {
            var member = _members.First();
            return FindServerMessage(member, type);
        }

        ServerMsg FindServerMessage(MemberConnection member, ServerMsgType type)
        {
            // LastOrDefault returns the newest message of the type since the archive was last
            // cleared, or null when there is none.
            return member._TestMsgArchive.Where(msg => msg.GetType() == typeof(ServerMsg)).Cast<ServerMsg>().LastOrDefault(msg => msg.Type == type);
        }
        /// <summary>
        /// Fails unless the member's newest message of the type exists and names idPlayer. Each of
        /// the value arguments is compared only when it is supplied. The message is returned so
        /// callers can check Values or Cards.
        /// </summary>
        ServerMsg AssertMessageIsPresent(MemberConnection member, ServerMsgType type, int idPlayer, long? value = null, long? value2 = null, long? value3 = null)
        {
            ServerMsg msg = FindServerMessage(member, type);
            Assert.IsNotNull(msg, string.Format("Message {0} not found", type));
            Assert.AreEqual(idPlayer, msg.IdPlayer);
            if (value.HasValue)
            {
                Assert.AreEqual(value.Value, msg.Value);
            }
            if (value2.HasValue)
            {
                Assert.AreEqual(value2.Value, msg.Value2);
            }
            if (value3.HasValue)
            {
                Assert.AreEqual(value3.Value, msg.Value3);
            }
            return msg;
        }

        IEnumerable<ServerMsg> FindServerMessages(MemberConnection member, ServerMsgType type)
        {
            // Lazily filtered on every enumeration, so Count() sees the archive as it is when it
            // is called.
            return member._TestMsgArchive.Where(msg => msg.GetType() == typeof(ServerMsg)).Cast<ServerMsg>().Where(msg => msg.Type == type);
        }

        /// <summary>
        /// The set of connections whose archives ClearMessages wipes. The member-less Find helpers
        /// read whichever element the set enumerates first.
        /// </summary>
        HashSet<MemberConnection> _members = new HashSet<MemberConnection>();
        /// <summary>
        /// Loopback address string, used for account creation, for the connection check and for the
        /// not-restricted setting in Init.
        /// </summary>
        string IpAddress = IPAddress.Loopback.ToString();
    }
}
