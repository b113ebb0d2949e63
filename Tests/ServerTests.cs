/*
 * Runs the poker engine once for the whole class on a port derived from the process id, then
 * checks it end to end over each client transport. Long polling is driven by raw HTTP posts
 * through Post, where an empty body reads one queued reply. WebSocket and TCP replies are gathered
 * by event handlers into blocking collections and read in arrival order through Next, which waits
 * at most ten seconds. The lobby and admin tests call the engine directly with a
 * LongPoolingConnection, whose queue is read without waiting. Each test turns the engine's static
 * test mode off and restores it afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Web;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Newtonsoft.Json.Linq;

namespace PokerGameServer.UnitTests
{
    /// <summary>
    /// The server as its clients reach it: PokerEngine.Current.Start() on the test database, then a
    /// member logs in over long polling, WebSocket and TCP, and the admin WebSocket is driven through
    /// PokerEngineCommunication.
    /// </summary>
    [TestClass]
    public class ServerTests
    {
        /// <summary>
        /// Password given to every member NewMember creates; the login tests send it back as Str2.
        /// </summary>
        const string Password = "secret1";
        /// <summary>
        /// Milliseconds: the limit for each reply, socket open, socket close and HTTP request
        /// waited on below.
        /// </summary>
        const int Wait = 10000;
        /// <summary>
        /// Port setting read before the class started; RestorePort puts it back.
        /// </summary>
        static string _oldPort;
        /// <summary>
        /// PokerEngine.TestMode is static and shared with other test classes, so its value is kept
        /// here and restored in Cleanup.
        /// </summary>
        bool _oldTestMode;

        [ClassInitialize]
        public static void StartServer(TestContext context)
        {
            _oldPort = Settings.Get("Port");
            // The port depends on the process id, so runs in different processes rarely collide.
            // Process 31234 gives 20000 + 11234 = 31234, and process 45000 gives 20000 + 5000 =
            // 25000. Every value lies between 20000 and 39999. The setting is changed before
            // Start() is called.
            Settings.Update("Port", (20000 + Process.GetCurrentProcess().Id % 20000).ToString());
            PokerEngine.Current.Start();
        }

        [ClassCleanup]
        public static void RestorePort()
        {
            Settings.Update("Port", _oldPort);
        }

        [TestInitialize]
        public void Init()
        {
            _oldTestMode = PokerEngine.TestMode;
            // These tests read replies from real connections and sockets, not from the test-mode
            // archive that TournamentTests uses.
            PokerEngine.TestMode = false;
        }

        [TestCleanup]
        public void Cleanup()
        {
            PokerEngine.TestMode = _oldTestMode;
            // Failed logins count under this key for every transport (WsServer.FailedLogin).
            HttpRuntime.Cache.Remove("IP127.0.0.1");
        }

        static Member NewMember(bool activated = true)
        {
            // Ten hex digits of a new Guid keep usernames and e-mail addresses unique across tests
            // that share one database.
            var name = "srv" + Guid.NewGuid().ToString("N").Substring(0, 10);
            string error;
            return Member.CreateAccount(new MemberProfile { Username = name, Email = name + "@example.com", Password = Password, Activation = activated }, "127.0.0.1", out error);
        }

        static T Next<T>(BlockingCollection<T> received)
        {
            T item;
            // TryTake blocks for up to Wait milliseconds. If nothing arrives in that time, the
            // test fails with "no reply" instead of hanging.
            Assert.IsTrue(received.TryTake(out item, Wait), "no reply");
            return item;
        }

        [TestMethod]
        public void StartReachesOnline()
        {
            Assert.AreEqual(ServerStatus.Online, PokerEngine.Current.Status);
            Assert.AreEqual(ServerStatus.Running, PokerEngine.Current.Status);
        }

        static string Post(string body, string session, int timeout = Wait)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Settings.PortLongPolling + "/");
            request.Method = "POST";
            // Timeout bounds the wait for the response. LongPollingPollWithNothingToReadIsAnswered
            // raises it so that the server's answer to an idle poll can arrive first.
            request.Timeout = timeout;
            // Only the GET_SESSION request goes without this header; every later command or poll
            // carries the session it was given.
            if (session != null)
                request.Headers["X-Session"] = session;
            var bytes = Encoding.UTF8.GetBytes(body);
            // The length is the UTF-8 byte count, not the character count: a 5-character body with
            // one two-byte character needs 6.
            request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);
            // Each call reads one whole response. A poll returns one queued reply, so tests post
            // an empty body once for each message they expect.
            using (var response = request.GetResponse())
                return new StreamReader(response.GetResponseStream()).ReadToEnd();
        }

        static string LongPollingSession()
        {
            // The session id comes back in the X-Session field of a JSON reply.
            return (string)JObject.Parse(Post("GET_SESSION", null))["X-Session"];
        }

        [TestMethod]
        public void LongPollingLoginGetsProfileAndBalances()
        {
            var member = NewMember();
            var session = LongPollingSession();
            // The reply to the connect command is not read. The empty polls that follow fetch the
            // login results one per post, in the order the server queued them: profile, balances,
            // gifts.
            Post("{\"Type\":\"UserConnect\",\"Str1\":\"" + member.Profile.Username + "\",\"Str2\":\"" + Password + "\",\"Str3\":\"lp\"}", session);
            Assert.AreEqual(member.Id, (int)JObject.Parse(Post("", session))["MemberProfile"]["Id"]);
            Assert.AreEqual((int)ServerMsgType.PlayerBalance, (int)JObject.Parse(Post("", session))["ServerMessage"][0]["MsgType"]);
            Assert.AreEqual("Gifts", (string)JObject.Parse(Post("", session))["Response"]);
            // Value2 is echoed in the ServerAlive reply, so 7 identifies this answer.
            Post("{\"Type\":\"PlayerAlive\",\"Value2\":7}", session);
            var alive = JObject.Parse(Post("", session))["ServerMessage"][0];
            Assert.AreEqual((int)ServerMsgType.ServerAlive, (int)alive["MsgType"]);
            Assert.AreEqual(7, (int)alive["Value2"]);

            // The wrong-password attempt runs in a fresh session, so the first session's login is
            // left alone.
            var refused = LongPollingSession();
            Post("{\"Type\":\"UserConnect\",\"Str1\":\"" + member.Profile.Username + "\",\"Str2\":\"wrong\",\"Str3\":\"lp\"}", refused);
            var error = JObject.Parse(Post("", refused));
            // A refused login comes back as a bare message object with MsgType and Value at the
            // top level, not wrapped in a ServerMessage list.
            Assert.AreEqual((int)ServerMsgType.Error, (int)error["MsgType"]);
            Assert.AreEqual((int)Error.LoginWrongPassword, (int)error["Value"]);
        }

        [TestMethod]
        public void LongPollingPollWithNothingToReadIsAnswered()
        {
            var session = LongPollingSession();
            // The client waits up to 40 s, four times Wait, so the server's empty-object answer to
            // an idle poll arrives before the request times out.
            Assert.AreEqual("{}", Post("", session, 4 * Wait));
        }

        static WebSocket4Net.WebSocket OpenWebSocket(int port, BlockingCollection<JObject> received)
        {
            var ws = new WebSocket4Net.WebSocket("ws://127.0.0.1:" + port);
            // The handler is attached before Open, so no message sent right after the handshake is
            // lost. Each message is parsed as one JSON object.
            ws.MessageReceived += (sender, e) => received.Add(JObject.Parse(e.Message));
            ws.Open();
            var watch = Stopwatch.StartNew();
            // The state is polled every 20 ms for up to Wait ms and then asserted to be open.
            while (ws.State != WebSocket4Net.WebSocketState.Open && watch.ElapsedMilliseconds < Wait)
                System.Threading.Thread.Sleep(20);
            Assert.AreEqual(WebSocket4Net.WebSocketState.Open, ws.State);
            return ws;
        }

        [TestMethod]
        public void WebSocketLoginGetsProfileAndBalances()
        {
            var member = NewMember();
            var received = new BlockingCollection<JObject>();
            var ws = OpenWebSocket(Settings.PortWebSocket, received);
            // The current WebSocket port names its commands by string, here CmdConnect; the legacy
            // port below takes the numeric Type 1.
            ws.Send("{\"Type\":\"CmdConnect\",\"Str1\":\"" + member.Profile.Username + "\",\"Str2\":\"" + Password + "\",\"Str3\":\"ws\"}");
            Assert.AreEqual(member.Id, (int)Next(received)["MemberProfile"]["Id"]);
            Assert.AreEqual((int)ServerMsgType.PlayerBalance, (int)Next(received)["ServerMessage"][0]["MsgType"]);
            Assert.AreEqual("Gifts", (string)Next(received)["Response"]);
            // Reflection reads the static _current server and its _hashSocketToMember collection
            // to count the sockets the server holds.
            var current = typeof(WsServer).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var sockets = (System.Collections.ICollection)typeof(WsServer).GetField("_hashSocketToMember", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(current);
            int open = sockets.Count;
            ws.Close();
            var watch = Stopwatch.StartNew();
            // The count is polled until it changes or Wait elapses. The closed socket must lower
            // it by exactly one.
            while (sockets.Count == open && watch.ElapsedMilliseconds < Wait)
                System.Threading.Thread.Sleep(20);
            Assert.AreEqual(open - 1, sockets.Count, "the closed socket is forgotten");

            var refused = new BlockingCollection<JObject>();
            var legacy = OpenWebSocket(Settings.PortWebSocketLegacy, refused);
            legacy.Send("{\"Type\":1,\"Str1\":\"" + member.Profile.Username + "\",\"Str2\":\"wrong\",\"Str3\":\"ws\"}");
            Assert.AreEqual((int)Error.LoginWrongPassword, (int)Next(refused)["Value"]);
            legacy.Close();
        }

        class Client : CommunicationProtocol
        {
            /// <summary>
            /// Every decoded object the server sends, in arrival order: profiles, message lists and
            /// gift lists.
            /// </summary>
            public readonly BlockingCollection<object> Received = new BlockingCollection<object>();

            public Client()
            {
                // Subscribed before ConnectSocket, so the frame the server sends at connect is not
                // missed.
                OnDataReceive += (type, data, protocol, size) => Received.Add(data);
                ConnectSocket("127.0.0.1", Settings.PortSocket);
            }

            /// <summary>The next List of ServerMsg, past other frames.</summary>
            public ServerMsg NextMsg()
            {
                object data;
                // Objects that are not message lists, such as profiles and gift lists, are
                // skipped. Each take is bounded by Wait, so the loop fails instead of spinning
                // when nothing more arrives.
                while (!((data = Next(Received)) is List<ServerMsg>))
                {
                }
                // Only the first message of the list is returned; the rest are dropped.
                return ((List<ServerMsg>)data)[0];
            }
        }

        [TestMethod]
        public void TcpLoginGetsProfileAndBalances()
        {
            var member = NewMember();
            var client = new Client();
            // The server's first frame after connect, before any login, is a ServerTickServer
            // message.
            Assert.AreEqual(ServerMsgType.ServerTickServer, client.NextMsg().Type);
            client.Send(new ClientMsg { Type = ClientMsgType.PlayerConnection, Str1 = member.Profile.Username, Str2 = Password, Str3 = "tcp" });
            // The profile arrives as a bare MemberProfile, not inside a message list, so it is
            // taken with Next directly.
            Assert.AreEqual(member.Id, ((MemberProfile)Next(client.Received)).Id);
            Assert.AreEqual(ServerMsgType.PlayerBalance, client.NextMsg().Type);
            // Gifts arrive as a List<Gift>; only the type is checked, not the contents.
            Assert.IsInstanceOfType(Next(client.Received), typeof(List<Gift>));
            client.Send(new ClientMsg { Type = ClientMsgType.PlayerAlive, Value2 = 9 });
            var alive = client.NextMsg();
            Assert.AreEqual(ServerMsgType.ServerAlive, alive.Type);
            Assert.AreEqual(9, alive.Value2);
            client.Disconnect();

            var refused = new Client();
            // Skips the tick sent at connect.
            refused.NextMsg();
            refused.Send(new ClientMsg { Type = ClientMsgType.PlayerConnection, Str1 = member.Profile.Username, Str2 = "wrong", Str3 = "tcp" });
            var error = refused.NextMsg();
            Assert.AreEqual(ServerMsgType.Error, error.Type);
            // ServerMsg.Value is a long, so the enum is cast to long for the comparison.
            Assert.AreEqual((long)Error.LoginWrongPassword, error.Value);
            refused.Disconnect();
        }

        static byte[] BinaryFrame(object data)
        {
            var payload = new MemoryStream();
            new BinaryFormatter().Serialize(payload, data);
            // Three header bytes come before the payload: two for its length and one for the
            // message type. A 500-byte payload gives a 503-byte frame, with 500 in bytes 0–1 and
            // the Binary type in byte 2.
            var frame = new byte[payload.Length + 3];
            // The length is cast to ushort, so payloads must stay under 65536 bytes. BitConverter
            // writes the length in the machine's byte order.
            BitConverter.GetBytes((ushort)payload.Length).CopyTo(frame, 0);
            frame[2] = (byte)CustomMessageType.Binary;
            payload.ToArray().CopyTo(frame, 3);
            return frame;
        }

        /// <summary>
        /// The TCP frames themselves: a binary frame carries this program's types and no other, a
        /// frame that fails drops the connection (socket closed, listeners told), and a logged
        /// connect or change-password message shows no password.
        /// </summary>
        [TestMethod]
        public void TcpFramesAndDisconnect()
        {
            // Port 0 lets the system pick a free loopback port, which is read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // ReceiveTimeout bounds the final Receive, which would otherwise block if the
                // server kept the socket open.
                var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = Wait };
                client.Connect((IPEndPoint)listener.LocalEndpoint);
                var server = new CommunicationProtocol();
                var received = new BlockingCollection<object>();
                var disconnected = new BlockingCollection<CommunicationProtocol>();
                // Both handlers are attached before SetSocket, so the first frame and the
                // disconnect are both seen.
                server.OnDataReceive += (type, data, protocol, size) => received.Add(data);
                server.OnDisconnect += (ex, protocol) => disconnected.Add(protocol);
                server.SetSocket(listener.AcceptSocket());

                client.Send(BinaryFrame(new MemberProfile { Username = "binary" }));
                Assert.AreEqual("binary", ((MemberProfile)Next(received)).Username);
                // Version is a framework type, not one of this program's types, so its frame is
                // refused. The connection drops, OnDisconnect reports this protocol, and nothing
                // reaches OnDataReceive.
                client.Send(BinaryFrame(new Version(1, 2)));
                Assert.AreSame(server, Next(disconnected));
                Assert.AreEqual(0, received.Count);
                // Receive returns 0 bytes when the server has closed its end. A socket still open
                // would instead time out and throw.
                Assert.AreEqual(0, client.Receive(new byte[1]), "closed");
            }
            finally
            {
                listener.Stop();
            }

            // The string forms of the connect and change-password messages, as a log would show
            // them.
            var logged = ClientMsg.Connect("srvlog", Password, "pc") + " " + ClientMsg.AccountChangePassword("new1", "old1");
            StringAssert.Contains(logged, "srvlog");
            // On failure, the assert message shows the whole logged text.
            Assert.IsFalse(logged.Contains(Password) || logged.Contains("new1") || logged.Contains("old1"), logged);
        }

        [TestMethod]
        public void TcpLoginOfAnUnknownUserMakesNoAccount()
        {
            var name = "srv" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var client = new Client();
            client.NextMsg();
            // A username that was never created; the login must fail without creating it.
            client.Send(new ClientMsg { Type = ClientMsgType.PlayerConnection, Str1 = name, Str2 = "stress", Str3 = "tcp" });
            var error = client.NextMsg();
            Assert.AreEqual(ServerMsgType.Error, error.Type);
            Assert.AreEqual((long)Error.LoginUserNotFound, error.Value);
            // Member.Select returns null for a username with no account.
            Assert.IsNull(Member.Select(name));
            client.Disconnect();
        }

        static JObject Dequeue(LongPoolingConnection connection)
        {
            string json;
            // TryDequeue does not wait, so the engine must have queued the reply before
            // ProcessClientMessage returned.
            Assert.IsTrue(connection.Msgs.TryDequeue(out json), "no reply");
            return JObject.Parse(json);
        }

        [TestMethod]
        public void LobbyMessagesNeedNoTable()
        {
            // A settings row under a key that SendSettings also fills from the skin.
            Settings.Update("Banner1", "from the table");
            try
            {
                // A long-polling connection with no HTTP request behind it: replies collect in
                // Msgs as JSON strings.
                var lp = new LongPoolingConnection(IPAddress.Loopback);
                var member = MemberConnection.Select(NewMember().Id, lp);
                // LoginSuccess queues the usual login replies. Draining them lets each Dequeue
                // below read the answer to exactly one command.
                PokerEngine.Current.LoginSuccess(member);
                while (lp.Msgs.TryDequeue(out _))
                {
                }
                // The answer is a reinstall message followed by the settings, sent as a
                // Configuration object.
                PokerEngine.Current.ProcessClientMessage(member, new ClientMsg { Type = ClientMsgType.PlayerConnectionWindows });
                Assert.AreEqual((int)ServerMsgType.PlayerConnectionReinstall, (int)Dequeue(lp)["ServerMessage"][0]["MsgType"]);
                var settings = Dequeue(lp)["Configuration"];
                Assert.AreEqual(Settings.PortSocket.ToString(), (string)settings["Port"]);
                // Banner1 is filled both from the table and from the skin; the test checks only
                // that it is present.
                Assert.IsNotNull(settings["Banner1"]);

                PokerEngine.Current.ProcessClientMessage(member, new ClientMsg { Type = ClientMsgType.PlayerPoolPlayers });
                Assert.AreEqual((int)ServerMsgType.StatsPlayerOnlineResponse, (int)Dequeue(lp)["ServerMessage"][0]["MsgType"]);
                PokerEngine.Current.ProcessClientMessage(member, new ClientMsg { Type = ClientMsgType.AdminMessage, Value = 1400, Str1 = "hello" });
                // A non-admin sender gets no reply at all, so the queue stays empty.
                Assert.IsFalse(lp.Msgs.TryDequeue(out _), "a player sends no admin message");
                // The same message is sent again while the admins setting names this member;
                // AsAdmins removes the setting afterwards.
                TestDatabase.AsAdmins(member.Profile.Username, () =>
                    PokerEngine.Current.ProcessClientMessage(member, new ClientMsg { Type = ClientMsgType.AdminMessage, Value = 1400, Str1 = "hello" }));
                var admin = Dequeue(lp)["ServerMessage"][0];
                Assert.AreEqual((int)ServerMsgType.AdminMsg, (int)admin["MsgType"]);
                Assert.AreEqual("hello", (string)admin["Text"]);
            }
            finally
            {
                // Deletes the test row and clears the settings cache, so later tests no longer see
                // Banner1.
                Sql.ExectSQL("delete from settings where [key] = 'Banner1'");
                Settings.CacheRemove();
            }
        }

        [TestMethod]
        public void AdminCommandsThroughPokerEngineCommunication()
        {
            var member = NewMember();
            // The member is logged in over a long-polling connection, so WhosOn below has an
            // online player to list.
            var connection = MemberConnection.Select(member.Id, new LongPoolingConnection(IPAddress.Loopback));
            PokerEngine.Current.LoginSuccess(connection);
            // The GameWebSocket app settings. The commands carry the username and password of
            // GameWebSocketUsername and GameWebSocketPassword.
            TestDatabase.SetAppSetting("GameWebSocket", "ws://127.0.0.1");
            TestDatabase.SetAppSetting("GameWebSocketUsername", member.Profile.Username);
            TestDatabase.SetAppSetting("GameWebSocketPassword", Password);
            // Created only after all three app settings are in place.
            var admin = new PokerEngineCommunication();
            // Only a member of the admins setting, with his password, commands the server.
            Assert.AreEqual("Not authorized", (string)admin.Send(WebSocketMessagesType.SetStatus, "Status", (int)ServerStatus.Recovery, true)["Error"]);
            TestDatabase.AsAdmins(member.Profile.Username, () =>
            {
                var wrong = new Dictionary<string, object> { { "Username", member.Profile.Username }, { "Password", "wrong" }, { "Status", (int)ServerStatus.Recovery } };
                // The dictionary form sends its fields as given: here the right username with a
                // wrong password.
                Assert.AreEqual("Not authorized", (string)admin.Send(WebSocketMessagesType.SetStatus, wrong, true)["Error"]);
                // The refused command changes nothing; the status is still Online.
                Assert.AreEqual(ServerStatus.Online, PokerEngine.Current.Status);

                // WhosOn lists online players in Data, and the member logged in above must appear
                // by IdPlayer.
                var whosOn = admin.Send(WebSocketMessagesType.WhosOn, "Currency", 0, true);
                Assert.IsTrue(whosOn["Data"].Any(info => (int)info["IdPlayer"] == member.Id));
                var info2 = admin.Send(WebSocketMessagesType.GetServerInfo, null, true);
                Assert.AreEqual((int)ServerStatus.Online, (int)info2["Status"]);

                // Status goes to Recovery and then back to Online, so the shared engine is left as
                // it was for later tests.
                Assert.IsNotNull(admin.Send(WebSocketMessagesType.SetStatus, "Status", (int)ServerStatus.Recovery, true));
                Assert.AreEqual(ServerStatus.Recovery, PokerEngine.Current.Status);
                admin.Send(WebSocketMessagesType.SetStatus, "Status", (int)ServerStatus.Online, true);
                Assert.AreEqual(ServerStatus.Online, PokerEngine.Current.Status);

                var inactive = NewMember(false);
                string code;
                // A security code is issued for the inactive account's e-mail, and ActivateAccount
                // then sends both.
                Assert.IsTrue(Member.SetSecurityCode(inactive.Profile.Email, out code));
                var activated = admin.Send(WebSocketMessagesType.ActivateAccount, new Dictionary<string, object> { { "Email", inactive.Profile.Email }, { "SecurityCode", code } }, true);
                Assert.IsTrue((bool)activated["Data"]);
                Assert.IsTrue(Member.Select(inactive.Id).Profile.Activation);
                // Reflection reads _rpcPending; once every reply is in, it must hold no entries.
                var pending = (System.Collections.ICollection)typeof(PokerEngineCommunication).GetField("_rpcPending", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(admin);
                Assert.AreEqual(0, pending.Count, "answered requests are not kept");
            });
        }
    }
}
