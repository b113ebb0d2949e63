/*
 * Drives the server's account flows the way a client would and checks both the answers and what
 * ends up stored. A message either goes straight through PokerEngine.ProcessClientMessage via
 * Send, or through the engine's non-public TCP handler via Frame, which reaches that handler by
 * reflection. Replies are read from the connection's _TestMsgArchive through Msgs. When a test
 * needs a real peer, Connect builds a loopback socket pair, and WaitFor polls what the client end
 * receives. Members made by NewMember are recorded in _created, and Cleanup drops them from
 * PokerEngine.Current.Members and clears the loopback failed-login counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PokerGameServer.UnitTests
{
    /// <summary>
    /// The account jobs as a client runs them: ClientMsg through PokerEngine.ProcessClientMessage, and
    /// the TCP login and MemberProfile frames through the handler the server hooks on each socket.
    /// </summary>
    [TestClass]
    public class AccountTests
    {
        /// <summary>
        /// The password every NewMember account is created with; the login and password-change
        /// tests check against it.
        /// </summary>
        const string Password = "secret1";
        /// <summary>
        /// Ids of the members NewMember created; Cleanup removes them from the engine's member
        /// table.
        /// </summary>
        readonly List<int> _created = new List<int>();

        [TestInitialize]
        public void Init()
        {
            PokerEngine.TestMode = true;
        }

        /// <summary>Logs out what the tests logged in and forgets their failed logins on loopback.</summary>
        [TestCleanup]
        public void Cleanup()
        {
            // Ids that were never logged in are simply not found by TryRemove, and the removed
            // connection is discarded.
            MemberConnection removed;
            foreach (var id in _created)
                PokerEngine.Current.Members.TryRemove(id, out removed);
            // The cache key is "IP" followed by the address text, the same form the wrong-password
            // test builds from protocol.IP, so this resets the failed-login count for 127.0.0.1.
            HttpRuntime.Cache.Remove("IP" + IPAddress.Loopback);
        }

        static string Unique(string prefix)
        {
            // Format "N" gives 32 hex digits without hyphens; the first 10 are appended, so each
            // name is the prefix plus ten hex characters and differs from run to run.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>
        /// Creates an account with a unique username, a matching e-mail and the shared Password;
        /// passing false leaves Activation off for the unconfirmed-login and security-code tests.
        /// The error text from CreateAccount is not checked.
        /// </summary>
        Member NewMember(bool activated = true)
        {
            var name = Unique("acc");
            string error;
            var member = Member.CreateAccount(new MemberProfile { Username = name, Email = name + "@example.com", Password = Password, Activation = activated }, "127.0.0.1", out error);
            _created.Add(member.Id);
            return member;
        }

        /// <summary>The TCP handler that PokerEngine hooks on each accepted socket.</summary>
        static void Frame(CustomMessageType type, object data, CommunicationProtocol protocol)
        {
            // The handler is non-public, so it is found by reflection and invoked on
            // PokerEngine.Current with the four arguments the receive event carries: type, data,
            // protocol, and 0 for the size.
            typeof(PokerEngine).GetMethod("protocol_OnDataReceive", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(PokerEngine.Current, new object[] { type, data, protocol, 0 });
        }

        /// <summary>A server-side protocol on a loopback socket; what it sends arrives in received.</summary>
        static CommunicationProtocol Connect(List<object> received)
        {
            // Port 0 lets the operating system pick a free port, read back below through
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // The connection completes against the listener's backlog, so AcceptSocket two lines
            // down returns at once; the listener is then stopped while the accepted socket stays
            // open.
            socket.Connect((IPEndPoint)listener.LocalEndpoint);
            var server = new CommunicationProtocol();
            server.SetSocket(listener.AcceptSocket());
            listener.Stop();
            var client = new CommunicationProtocol();
            // The lock is needed because this callback may run on another thread while WaitFor
            // reads the list on the test thread.
            client.OnDataReceive += (type, data, protocol, size) => { lock (received) received.Add(data); };
            client.SetSocket(socket);
            // Returns the server end; passing it to Frame makes the engine answer over the socket,
            // and those answers land in received.
            return server;
        }

        /// <summary>
        /// Checks up to 50 times, 100 ms apart (about five seconds), for the first ServerMsg of the
        /// given type inside any received List&lt;ServerMsg&gt;. Returns null on timeout, so the
        /// callers' ?.Value comparison fails.
        /// </summary>
        static ServerMsg WaitFor(List<object> received, ServerMsgType type)
        {
            for (int i = 0; i < 50; i++)
            {
                lock (received)
                {
                    var msg = received.OfType<List<ServerMsg>>().SelectMany(l => l).FirstOrDefault(m => m.Type == type);
                    if (msg != null)
                        return msg;
                }
                Thread.Sleep(100);
            }
            return null;
        }

        static List<ServerMsg> Msgs(MemberConnection member)
        {
            // A null archive counts as no messages, and only ServerMsg items are kept, so profiles
            // or gift lists sent alongside are left out.
            return (member._TestMsgArchive ?? new List<object>()).OfType<ServerMsg>().ToList();
        }

        static MemberConnection Send(MemberConnection member, ClientMsg msg)
        {
            // Clears the archive first so Msgs sees only the replies to this one message.
            member._TestMsgArchive = null;
            PokerEngine.Current.ProcessClientMessage(member, msg);
            return member;
        }

        static MemberConnection Anonymous()
        {
            // A connection with member id 0 on a protocol without a socket; the checks a client
            // can run before logging in use it.
            return MemberConnection.Select(0, new CommunicationProtocol());
        }

        static int NbReferals(int id)
        {
            // Reads the referral counter straight from the member table.
            return Sql.DbNullToInt(Sql.ExecuteScalar("select NbReferals from member where id = {0}", id));
        }

        [TestMethod]
        public void CreateAccountCountsReferralUpTheChainAndRefusesTakenUsername()
        {
            var agent = Unique("agent");
            // The agent row has type 1 and idparent 1; the test later expects member 1's counter
            // to rise as well, so the count climbs the chain agent, then 1.
            Sql.ExectSQL("insert into member (username, email, type, idparent, Activation) values ('{0}', '{0}@example.com', 1, 1, 1)", agent);
            var idAgent = Member.Select(agent).Id;
            var affiliate = Settings.All[Settings.DefaultAffiliateTag];
            // Points the default affiliate at the agent so the new account, which names no
            // sponsor, gets the agent as parent. The finally block restores the setting even if
            // Frame throws, because Settings.All is shared by every test.
            Settings.All[Settings.DefaultAffiliateTag] = agent;
            // Read before the creation so the check is a +1 relative to whatever earlier runs left
            // behind.
            var houseReferals = NbReferals(1);
            var protocol = new CommunicationProtocol();
            var name = Unique("new");
            try
            {
                // A MemberProfile frame without an Id, on a fresh protocol, takes the
                // account-creation path.
                Frame(CustomMessageType.MemberProfile, new MemberProfile { Username = name, Email = name + "@example.com", Password = Password }, protocol);
            }
            finally
            {
                Settings.All[Settings.DefaultAffiliateTag] = affiliate;
            }
            var created = Member.Select(name);
            Assert.IsNotNull(created);
            Assert.AreEqual(idAgent, created.IdParent);
            Assert.IsTrue(created.CheckPassword(Password));
            Assert.AreEqual(1, NbReferals(idAgent));
            Assert.AreEqual(houseReferals + 1, NbReferals(1));
            // A successful creation sends no ServerMsg; protocol.Tag holds the MemberConnection
            // the handler attached.
            Assert.AreEqual(0, Msgs((MemberConnection)protocol.Tag).Count);

            protocol = new CommunicationProtocol();
            // Same username with a new e-mail, so only the username check can refuse it.
            Frame(CustomMessageType.MemberProfile, new MemberProfile { Username = name, Email = Unique("other") + "@example.com", Password = Password }, protocol);
            var error = Msgs((MemberConnection)protocol.Tag).Single();
            Assert.AreEqual(ServerMsgType.Error, error.Type);
            Assert.AreEqual((int)Error.UsernameNotUnique, error.Value);
        }

        [TestMethod]
        public void CreateAccountRefusedByMemberIsAnswered()
        {
            // bitcoin mode takes any e-mail; one that is another member's username passes the
            // uniqueness checks and Member.CreateAccount refuses it
            var taken = NewMember();
            // _isBitcoin is a private static field; it is flipped by reflection and restored in
            // finally because other tests read the same static.
            var isBitcoin = typeof(Settings).GetField("_isBitcoin", BindingFlags.NonPublic | BindingFlags.Static);
            var saved = isBitcoin.GetValue(null);
            isBitcoin.SetValue(null, true);
            var protocol = new CommunicationProtocol();
            try
            {
                Frame(CustomMessageType.MemberProfile, new MemberProfile { Username = Unique("x"), Email = taken.Profile.Username, Password = Password }, protocol);
            }
            finally
            {
                isBitcoin.SetValue(null, saved);
            }
            var reply = Msgs((MemberConnection)protocol.Tag).Single();
            Assert.AreEqual(ServerMsgType.AccountUpdateResponse, reply.Type);
            // Value 0 is the refusal; the profile-update test expects 1 on success.
            Assert.AreEqual(0, reply.Value);
        }

        [TestMethod]
        public void ProfileUpdateSendsStoredProfile()
        {
            var member = NewMember();
            var protocol = new CommunicationProtocol();
            // Logs in first over the same protocol, so the MemberProfile frame carrying member.Id
            // is handled as an update for the logged-in connection in protocol.Tag.
            Frame(CustomMessageType.ClientMsg, ClientMsg.Connect(member.Profile.Username, Password, Unique("pc")), protocol);
            var connection = (MemberConnection)protocol.Tag;
            // Drops the login replies so the single MemberProfile and response checked below come
            // from the update.
            connection._TestMsgArchive = null;
            Frame(CustomMessageType.MemberProfile, new MemberProfile { Id = member.Id, Username = member.Profile.Username, Email = member.Profile.Email, City = "Lyon", Password = Password }, protocol);
            var sent = connection._TestMsgArchive.OfType<MemberProfile>().Single();
            Assert.AreEqual("Lyon", sent.City);
            // The profile echoed back carries the new City but never the password.
            Assert.IsNull(sent.Password);
            Assert.AreEqual(1, Msgs(connection).Single(m => m.Type == ServerMsgType.AccountUpdateResponse).Value);
        }

        [TestMethod]
        public void LoginSendsProfileBalancesAndGifts()
        {
            var member = NewMember();
            var protocol = new CommunicationProtocol();
            Frame(CustomMessageType.ClientMsg, ClientMsg.Connect(member.Profile.Username, Password, Unique("pc")), protocol);
            MemberConnection connection;
            // A successful login registers the connection under the member id.
            Assert.IsTrue(PokerEngine.Current.Members.TryGetValue(member.Id, out connection));
            var sent = connection._TestMsgArchive;
            Assert.AreEqual(member.Profile.Username, sent.OfType<MemberProfile>().Single().Username);
            Assert.IsTrue(sent.OfType<ServerMsg>().Any(m => m.Type == ServerMsgType.PlayerBalance && m.IdPlayer == member.Id));
            // Exactly one gift list is sent at login, whatever it holds.
            Assert.AreEqual(1, sent.OfType<List<Gift>>().Count());
        }

        [TestMethod]
        public void LoginWrongPasswordAnswersErrorAndCountsIpFailure()
        {
            var member = NewMember();
            var received = new List<object>();
            // A real socket supplies protocol.IP, from which the failure counter's key is built,
            // and carries the error back to received.
            var protocol = Connect(received);
            var key = "IP" + protocol.IP;
            // The counter may be absent; it is read as int? and taken as 0, so the +1 check holds
            // whether or not failures were cached before.
            var before = (int?)HttpRuntime.Cache[key] ?? 0;
            Frame(CustomMessageType.ClientMsg, ClientMsg.Connect(member.Profile.Username, "wrong", Unique("pc")), protocol);
            Assert.AreEqual((int)Error.LoginWrongPassword, WaitFor(received, ServerMsgType.Error)?.Value);
            Assert.AreEqual(before + 1, (int?)HttpRuntime.Cache[key]);
            Assert.IsFalse(PokerEngine.Current.Members.ContainsKey(member.Id));
        }

        [TestMethod]
        public void LoginWithStoredHashRefused()
        {
            var member = NewMember();
            var hash = Sql.DbNullToString(Sql.ExecuteScalar("select Password from member where id = {0}", member.Id));
            // The stored column is not the plain text: it is 88 characters long, while Password
            // has 7.
            Assert.AreEqual(88, hash.Length);
            var received = new List<object>();
            Frame(CustomMessageType.ClientMsg, ClientMsg.Connect(member.Profile.Username, hash, Unique("pc")), Connect(received));
            Assert.AreEqual((int)Error.LoginWrongPassword, WaitFor(received, ServerMsgType.Error)?.Value);
            Assert.IsFalse(PokerEngine.Current.Members.ContainsKey(member.Id));
            Assert.IsTrue(member.CheckPassword(Password));
        }

        [TestMethod]
        public void LoginLockedOrUnconfirmedRefused()
        {
            var locked = NewMember();
            // The lock is set directly in the database rather than through the server.
            Sql.ExectSQL("update member set IsLocked = 1 where id = {0}", locked.Id);
            var received = new List<object>();
            Frame(CustomMessageType.ClientMsg, ClientMsg.Connect(locked.Profile.Username, Password, Unique("pc")), Connect(received));
            Assert.AreEqual((int)Error.LoginAccountLocked, WaitFor(received, ServerMsgType.Error)?.Value);

            var unconfirmed = NewMember(false);
            received = new List<object>();
            // The unconfirmed member logs in with the e-mail rather than the username; the
            // expected answer is the e-mail-not-confirmed error, not a wrong-password one.
            Frame(CustomMessageType.ClientMsg, ClientMsg.Connect(unconfirmed.Profile.Email, Password, Unique("pc")), Connect(received));
            Assert.AreEqual((int)Error.LoginEmailNotConfirmed, WaitFor(received, ServerMsgType.Error)?.Value);
            Assert.IsFalse(PokerEngine.Current.Members.ContainsKey(locked.Id) || PokerEngine.Current.Members.ContainsKey(unconfirmed.Id));
        }

        [TestMethod]
        public void LogoutDisconnectsGracefully()
        {
            var member = MemberConnection.Select(NewMember().Id, new CommunicationProtocol());
            // Registers the connection as logged in without a socket login, so the logout acts on
            // a member the engine knows.
            PokerEngine.Current.LoginSuccess(member);
            Send(member, new ClientMsg { Type = ClientMsgType.PlayerLogout });
            Assert.IsTrue(member.UserGracefullyDisconnect);
            // Logout stamps the disconnection time as well as the graceful flag.
            Assert.AreNotEqual(DateTime.MinValue, member.DisconnectedSince);
        }

        [TestMethod]
        public void ChangePasswordChecksOldOne()
        {
            var member = MemberConnection.Select(NewMember().Id, new CommunicationProtocol());
            // Str1 is the new password and Str2 the old one; a wrong old password or a missing one
            // both answer PasswordWrong and change nothing.
            Assert.AreEqual((int)Error.PasswordWrong, Msgs(Send(member, new ClientMsg { Type = ClientMsgType.PlayerChangePassword, Str1 = "new1", Str2 = "wrong" })).Single().Value);
            Assert.AreEqual((int)Error.PasswordWrong, Msgs(Send(member, new ClientMsg { Type = ClientMsgType.PlayerChangePassword, Str1 = "new1" })).Single().Value);
            Assert.IsTrue(member.CheckPassword(Password));

            var reply = Msgs(Send(member, new ClientMsg { Type = ClientMsgType.PlayerChangePassword, Str1 = "new1", Str2 = Password })).Single();
            Assert.AreEqual(ServerMsgType.AccountPasswordChangeResponse, reply.Type);
            Assert.AreEqual(1, reply.Value);
            Assert.IsTrue(member.CheckPassword("new1"));
        }

        [TestMethod]
        public void SecurityCodeActivatesAccountThroughAdmin()
        {
            var member = NewMember(false);
            // The e-mail is sent in upper case; the test asserts only that the request raised no
            // UnknownException.
            var connection = Send(Anonymous(), new ClientMsg { Type = ClientMsgType.PlayerRequestSecurityCode, Str1 = member.Profile.Email.ToUpper() });
            Assert.IsFalse(Msgs(connection).Any(m => m.Value == (int)Error.UnknownException));
            var code = Sql.DbNullToString(Sql.ExecuteScalar("select SecurityCode from member where id = {0}", member.Id));
            // The request stored a six-character code on the member row, which the admin calls
            // below must match.
            Assert.AreEqual(6, code.Length);

            // the admin WebSocket handler, as the web site calls it with the code from the mail and
            // the username and password of a member of the admins setting
            var admin = typeof(WebSocketServerAdminRemote).GetMethod("OnMessage", BindingFlags.NonPublic | BindingFlags.Static);
            var site = NewMember();
            TestDatabase.AsAdmins(site.Profile.Username, () =>
            {
                var signed = "Username: '" + site.Profile.Username + "', Password: '" + Password + "', ";
                // The code with an "x" in front is wrong, so the account stays inactive; the exact
                // code on the next call activates it.
                admin.Invoke(null, new object[] { null, "{" + signed + "type: 'ActivateAccount', Email: '" + member.Profile.Email + "', SecurityCode: 'x" + code + "'}" });
                Assert.IsFalse(Member.Select(member.Id).Profile.Activation);
                admin.Invoke(null, new object[] { null, "{" + signed + "type: 'ActivateAccount', Email: '" + member.Profile.Email + "', SecurityCode: '" + code + "'}" });
                Assert.IsTrue(Member.Select(member.Id).Profile.Activation);
            });
            // Activation is pushed back to the anonymous connection that asked for the code, as
            // AccountSecurityCodeVerified with Value 1.
            Assert.AreEqual(1, Msgs(connection).Single(m => m.Type == ServerMsgType.AccountSecurityCodeVerified).Value);
            // The anonymous connection with id 0 never ends up in the member table.
            Assert.IsFalse(PokerEngine.Current.Members.ContainsKey(0));

            var unknown = Send(Anonymous(), new ClientMsg { Type = ClientMsgType.PlayerRequestSecurityCode, Str1 = Unique("nobody") + "@example.com" });
            // An e-mail that belongs to no member is answered with -1.
            Assert.AreEqual(-1, Msgs(unknown).Single(m => m.Type == ServerMsgType.AccountSecurityCodeVerified).Value);
        }

        [TestMethod]
        public void UsernameAndEmailUniqueness()
        {
            var member = NewMember();
            // Sends one message from a fresh anonymous connection and returns the Value of its
            // single reply: 1 means free, 0 means taken or refused.
            Func<ClientMsgType, string, long> check = (type, text) => Msgs(Send(Anonymous(), new ClientMsg { Type = type, Str1 = text })).Single().Value;
            Assert.AreEqual(1, check(ClientMsgType.PlayerCheckUsernameUniqueness, Unique("free")));
            Assert.AreEqual(0, check(ClientMsgType.PlayerCheckUsernameUniqueness, member.Profile.Username));
            Assert.AreEqual(1, check(ClientMsgType.PlayerCheckEmailUniqueness, Unique("free") + "@example.com"));
            Assert.AreEqual(0, check(ClientMsgType.PlayerCheckEmailUniqueness, member.Profile.Email));
            // An address with no top-level part after the @ is also answered 0.
            Assert.AreEqual(0, check(ClientMsgType.PlayerCheckEmailUniqueness, Unique("bad") + "@example"));
        }

        [TestMethod]
        public void SponsorshipNamesAnAgent()
        {
            var agent = Unique("agent");
            Sql.ExectSQL("insert into member (username, email, type, idparent, Activation) values ('{0}', '{0}@example.com', 1, 1, 1)", agent);
            // Sponsorship is answered with PlayerUsernameExist: 1 for the type-1 agent, -2 for an
            // ordinary member, and 0 for an unknown name.
            Func<string, long> check = name => Msgs(Send(Anonymous(), new ClientMsg { Type = ClientMsgType.PlayerCheckSponsorship, Str1 = name })).Single(m => m.Type == ServerMsgType.PlayerUsernameExist).Value;
            Assert.AreEqual(1, check(agent));
            Assert.AreEqual(-2, check(NewMember().Profile.Username));
            Assert.AreEqual(0, check(Unique("nobody")));
        }

        [TestMethod]
        public void RunItTwiceOnProfile()
        {
            var member = MemberConnection.Select(NewMember().Id, new CommunicationProtocol());
            // Value 1 turns the option on; the updated profile is sent back and also stored.
            Send(member, new ClientMsg { Type = ClientMsgType.PlayerChangeTwiceStatus, Value = 1 });
            Assert.IsTrue(member._TestMsgArchive.OfType<MemberProfile>().Single().RunItTwice);
            Assert.IsTrue(Member.Select(member.Id).Profile.RunItTwice);

            // a table that does not exist changes nothing
            Send(member, new ClientMsg { Type = ClientMsgType.PlayerChangeTwiceStatus, Value = 0, IdTable = -99 });
            Assert.IsTrue(Member.Select(member.Id).Profile.RunItTwice);
            // Send cleared the archive, so null here means nothing at all was sent for the unknown
            // table.
            Assert.IsNull(member._TestMsgArchive);
        }
    }
}
