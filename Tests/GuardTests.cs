/*
 * Exercises three guards: collusion groups that keep listed players from sitting at the same
 * table, the cheating analysis run on a hand's log file, and automatic IP blocking after repeated
 * wrong passwords. CreateMember makes uniquely named members, and Connect registers a connection
 * without a socket in PokerEngine.Current.Members. The blocking test logs in over real loopback
 * sockets bound to chosen local addresses through Login, which wraps the engine's non-public
 * receive handler so the test can wait until each message is handled; AssertError then drains the
 * replies for the expected error. Listener must be started before Login and is stopped in that
 * test's finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PokerGameServer.UnitTests
{
    /// <summary>
    /// Collusion groups at the table, cheating analysis of a hand log, auto-blocking on login.
    /// </summary>
    [TestClass]
    public class GuardTests
    {
        private static Member CreateMember(string name, string password = null)
        {
            string error;
            // Eight hex digits of a new GUID keep the username unique across runs.
            var username = "Guard" + name + Guid.NewGuid().ToString("N").Substring(0, 8);
            var profile = new MemberProfile { Username = username, Email = username + "@example.com", Password = password, Activation = true };
            // No IP address is given; the password may be null for members that never log in.
            return Member.CreateAccount(profile, null, out error);
        }

        private static MemberConnection Connect(Member member)
        {
            var connection = MemberConnection.Select(member.Id, new CommunicationProtocol());
            // The indexer replaces any connection already stored under this id.
            PokerEngine.Current.Members[member.Id] = connection;
            return connection;
        }

        [TestMethod]
        public void CollusionGroupRefusesSeatBesidePartner()
        {
            PokerEngine.TestMode = true;
            PokerEngine.Current.Status = ServerStatus.Running;
            // The blind comes from Collusion.FilterOnlyFromMinBlind, so the table's stake is one
            // at which the test expects the filter to act.
            var template = new TableTemplate { IdTemplate = -1, Type = TableType.Regular, Blind = Collusion.FilterOnlyFromMinBlind(), MaxPlayers = 10 };
            var table = new Table(template, 1) { __SuspendGameLogic = true };
            var elsewhere = new Table(template, 2) { __SuspendGameLogic = true };
            var partner = Connect(CreateMember("Partner"));
            var member = Connect(CreateMember("Member"));
            var group = new Collusion { Name = "guard" + member.Id };
            group.Players.Add(partner.Id);
            group.Players.Add(member.Id);
            // The group is saved before any seating so the seat check can find it, and deleted at
            // the end of the test.
            group.Save();

            table.TakeSeatRing(0, partner, new List<ServerMsg>());
            table.TakeSeatRing(1, member, new List<ServerMsg>());
            // Seat 1 stays empty and the member gets the collusion-filter error.
            Assert.IsNull(table.Seats[1], "refused beside his partner");
            Assert.IsTrue(member._TestMsgArchive.OfType<ServerMsg>().Any(m => m.Type == ServerMsgType.Error && m.Value == (long)Error.CannotJoinBecauseCollusionFilter));

            // The same member sits at another table, so the refusal depends on the partner sharing
            // the table.
            elsewhere.TakeSeatRing(1, member, new List<ServerMsg>());
            Assert.AreEqual(member.Id, elsewhere.Seats[1].Id, "sits at another table");
            group.Delete();
        }

        [TestMethod]
        public void CheatingAnalysisScoresHeadsUpAllInPreflop()
        {
            // Inserts a hand row and reads its identity back, which names the log file.
            var hand = Sql.DbNullToInt64(Sql.ExecuteScalar("insert into hand (NbPlayers) values (2); select @@identity"));
            var file = Util.GetLogHand(hand);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Written as Table.LogToHandFile writes it: a new line, then the message as JSON.
            var serializer = new DataContractJsonSerializer(typeof(ServerMsg));
            using (var writer = new StreamWriter(file))
            {
                // A heads-up hand: 11 posts 100 and goes all in for 100000, 12 folds after posting
                // 200, and 11 takes 100000 + 200 = 100200 without a showdown.
                foreach (var msg in new[]
                {
                    new ServerMsg { Type = ServerMsgType.InfoRing, Value = 10000, Value2 = 1 },
                    new ServerMsg { Type = ServerMsgType.InfoPlayer, PlayerData = new Player { Id = 11, Money = 100000 } },
                    new ServerMsg { Type = ServerMsgType.InfoPlayer, PlayerData = new Player { Id = 12, Money = 100000 } },
                    new ServerMsg(ServerMsgType.HandNumber, 0, hand, 2),
                    new ServerMsg(ServerMsgType.GameStatus, 0, (int)GameStatus.PreFlop, 0),
                    new ServerMsg(ServerMsgType.PlayerSmallBlind, 11, 100, 99900),
                    new ServerMsg(ServerMsgType.PlayerBigBlind, 12, 200, 99800),
                    new ServerMsg(ServerMsgType.PlayerAllIn, 11, 100000, 0),
                    new ServerMsg(ServerMsgType.PlayerFold, 12, 200, 99800),
                    new ServerMsg(ServerMsgType.MoveMoneyToPots, 0, 0, 0) { Values = new List<long> { 100200 } },
                    new ServerMsg(ServerMsgType.MoveMoneyToStakeNoShowdown, 11, 100200, 100200),
                })
                {
                    // Each message is a newline followed by its JSON. The writer is flushed before
                    // the serializer writes straight to BaseStream, so the newline and the JSON
                    // bytes reach the file in order.
                    writer.WriteLine();
                    writer.Flush();
                    msg.Date = Util.DateTimeToStringAjax(DateTime.UtcNow);
                    serializer.WriteObject(writer.BaseStream, msg);
                    writer.BaseStream.Flush();
                }
            }

            // As Table does after each hand.
            var analysis = new CheatingAnalysis(Settings.CheatingAnalysisSetting);
            // Compute fills the hand row's cheatScore and cheat columns, read back below.
            analysis.Compute(hand);

            Assert.AreEqual(100, Sql.DbNullToInt(Sql.ExecuteScalar("select cheatScore from hand where id = {0}", hand)));
            StringAssert.Contains(Sql.DbNullToString(Sql.ExecuteScalar("select cheat from hand where id = {0}", hand)), "\"RaiseAndFold\":true");
            // The score must also reach the threshold at which an e-mail is due.
            Assert.IsTrue(analysis.Score >= Settings.CheatingAnalysisSetting.MinScoreEmail);
        }

        /// <summary>
        /// One listener on a free loopback port serves every Login; the blocking test starts and
        /// stops it.
        /// </summary>
        private static readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>
        /// Logs in over TCP from the given local address, the server end wired as PokerEngine's
        /// AcceptCallback wires it; returns the server end once the engine has handled the message.
        /// </summary>
        private static CommunicationProtocol Login(string from, Member member, string password, BlockingCollection<ServerMsg> replies)
        {
            var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Bind(new IPEndPoint(IPAddress.Parse(from), 0));
            client.Connect((IPEndPoint)Listener.LocalEndpoint);
            var server = new CommunicationProtocol();
            // Builds a delegate of the receive-event type bound to PokerEngine.Current for the
            // non-public handler.
            var handler = (CommunicationProtocol.OnDataTransferHandler)Delegate.CreateDelegate(typeof(CommunicationProtocol.OnDataTransferHandler), PokerEngine.Current,
                typeof(PokerEngine).GetMethod("protocol_OnDataReceive", BindingFlags.NonPublic | BindingFlags.Instance));
            var handled = new ManualResetEventSlim();
            // handled is set only after the engine's handler returns, so Login returns once the
            // login message has been processed.
            server.OnDataReceive += (type, data, protocol, size) => { handler(type, data, protocol, size); handled.Set(); };
            server.SetSocket(Listener.AcceptSocket());
            var clientProtocol = new CommunicationProtocol();
            // Collects the ServerMsg items of each List<ServerMsg> frame; frames of any other
            // shape add nothing.
            clientProtocol.OnDataReceive += (type, data, protocol, size) => { foreach (var msg in data as List<ServerMsg> ?? new List<ServerMsg>()) replies.Add(msg); };
            clientProtocol.SetSocket(client);
            // Str1 carries the username, Str2 the password and Str3 a fixed label.
            clientProtocol.Send(new ClientMsg { Type = ClientMsgType.PlayerConnection, Str1 = member.Profile.Username, Str2 = password, Str3 = "guard" });
            Assert.IsTrue(handled.Wait(TimeSpan.FromSeconds(20)), "login handled");
            return server;
        }

        private static void AssertError(BlockingCollection<ServerMsg> replies, Error error)
        {
            ServerMsg msg;
            // Waits up to 10 seconds for each next reply and skips the ones that don't match, so
            // the test fails once no expected error arrives within 10 seconds of the last reply.
            while (replies.TryTake(out msg, TimeSpan.FromSeconds(10)))
                if (msg.Type == ServerMsgType.Error && msg.Value == (long)error) return;
            Assert.Fail("no error " + error);
        }

        [TestMethod]
        public void AutoBlockingBlocksIpAfterWrongPasswordsForTwoUsernames()
        {
            // Auto-blocking is switched on for this test and set back to "False" in finally.
            Settings.Update(Settings.AutoBlockingIpGameEnableTag, "True");
            Listener.Start();
            try
            {
                var first = CreateMember("First", "secret");
                var second = CreateMember("Second", "secret");
                foreach (var member in new[] { first, first, first, second, second })
                {
                    var replies = new BlockingCollection<ServerMsg>();
                    Login("127.0.0.2", member, "wrong", replies);
                    AssertError(replies, Error.LoginWrongPassword);
                }
                var blocking = new BlockingCollection<ServerMsg>();
                Login("127.0.0.2", second, "wrong", blocking);
                // The next wrong attempt from the same address is answered with the blacklist
                // error.
                AssertError(blocking, Error.LoginBlacklist);

                var blocked = new BlockingCollection<ServerMsg>();
                // Once blocked, the address is refused even with the correct password, and the
                // member is not registered.
                Login("127.0.0.2", first, "secret", blocked);
                AssertError(blocked, Error.LoginBlacklist);
                Assert.IsFalse(PokerEngine.Current.Members.ContainsKey(first.Id), "blocked on the next login");

                var other = Login("127.0.0.3", first, "secret", new BlockingCollection<ServerMsg>());
                Assert.AreSame(other.Tag, PokerEngine.Current.Members[first.Id], "a correct password from another address logs in");
            }
            finally
            {
                Listener.Stop();
                Settings.Update(Settings.AutoBlockingIpGameEnableTag, "False");
            }
        }
    }
}
