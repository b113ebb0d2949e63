/*
 * Drives mail, broadcasts, skins, logging, session messages and translations end to end, with
 * local listeners in place of outside services. FakeSocket keeps what the server sends to a
 * WebSocket connection in a queue that WaitFor drains. SmtpSink accepts SMTP on loopback and hands
 * each mail, base64 body decoded, to Next. StartMailServices points the template, site and
 * smart-host settings at those listeners. Tests that change shared state, such as engine members,
 * HttpContext.Current, settings or the translation file, put it back in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.SessionState;
using Fleck;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using WebSite;

namespace PokerGameServer.UnitTests
{
    /// <summary>
    /// E-mail, broadcast messages, skins, logs and the web site's helpers.
    /// </summary>
    [TestClass]
    public class MailTests
    {
        /// <summary>
        /// Runs before each test method, so mails here really go to the SMTP settings that
        /// StartMailServices writes.
        /// </summary>
        [TestInitialize]
        public void Init()
        {
            // Other test classes leave the engine in test mode, where Send only archives.
            PokerEngine.TestMode = false;
        }

        /// <summary>A transport that keeps what the server sends; also the admin web site's socket.</summary>
        class FakeSocket : IWebSocketConnection, IWebSocketConnectionInfo
        {
            /// <summary>
            /// A blocking queue lets the test thread wait for messages that engine threads send at
            /// any time.
            /// </summary>
            public readonly BlockingCollection<string> Sent = new BlockingCollection<string>();
            public Action OnOpen { get; set; }
            public Action OnClose { get; set; }
            public Action<string> OnMessage { get; set; }
            public bool IsAvailable => true;
            /// <summary>
            /// The connection describes itself, so every FakeSocket reports the loopback client
            /// address.
            /// </summary>
            public IWebSocketConnectionInfo ConnectionInfo => this;
            public string ClientIpAddress => "127.0.0.1";
            public void Send(string message) => Sent.Add(message);
            public void Close() { }

            /// <summary>
            /// Takes messages in arrival order until one contains the text. Non-matching messages
            /// are dropped, so a later WaitFor cannot see them. The timeout is one deadline for the
            /// whole call, and null means nothing matched in time.
            /// </summary>
            public string WaitFor(string text, int seconds = 10)
            {
                string s;
                var end = DateTime.UtcNow.AddSeconds(seconds);
                // The wait left is recomputed on every pass: with seconds = 10 and 3 s gone,
                // TryTake waits at most about 7000 ms. Math.Max keeps it at 0 once the deadline
                // has passed.
                while (Sent.TryTake(out s, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
                    if (s.Contains(text))
                        return s;
                return null;
            }
        }

        /// <summary>An SMTP server that accepts every mail and keeps its DATA (body decoded).</summary>
        class SmtpSink : IDisposable
        {
            /// <summary>
            /// The listener is on loopback only. With port 0 the system picks the port, and Port
            /// reads back the one it chose.
            /// </summary>
            readonly TcpListener _listener;
            readonly BlockingCollection<string> _mails = new BlockingCollection<string>();
            public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

            public SmtpSink(int port = 0)
            {
                _listener = new TcpListener(IPAddress.Loopback, port);
                _listener.Start();
                // Clients are served one at a time on a pool thread. Stop in Dispose makes
                // AcceptTcpClient throw, and the empty catch ends the loop quietly.
                Task.Run(() =>
                {
                    try { while (true) Serve(_listener.AcceptTcpClient()); }
                    catch (Exception) { }
                });
            }

            void Serve(TcpClient client)
            {
                using (client)
                {
                    // A read on a silent client waits at most 10 s.
                    client.ReceiveTimeout = 10000;
                    var reader = new StreamReader(client.GetStream());
                    // SMTP lines end in CRLF. AutoFlush sends each reply at once, so the client
                    // gets it before it writes its next command.
                    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    writer.WriteLine("220 sink");
                    var data = new StringBuilder();
                    bool inData = false;
                    // A minimal dialogue: a 220 greeting, 250 for any other command, 354 after
                    // DATA, a queued mail at the lone dot, and 221 at QUIT, which closes the
                    // connection.
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        // A line holding only a dot ends the DATA section. The mail is decoded and
                        // made available to Next before the client gets its 250.
                        if (inData && line == ".")
                        {
                            inData = false;
                            _mails.Add(Decode(data.ToString()));
                            writer.WriteLine("250 queued");
                        }
                        else if (inData)
                            data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                        else if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                        {
                            inData = true;
                            writer.WriteLine("354 go on");
                        }
                        else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                        {
                            writer.WriteLine("221 bye");
                            break;
                        }
                        else
                            writer.WriteLine("250 ok");
                    }
                }
            }

            /// <summary>
            /// Splits the headers from the body at the first blank line. When the headers declare
            /// base64 transfer encoding, the body is decoded as UTF-8, so tests can search the
            /// body's plain text. The headers are returned unchanged.
            /// </summary>
            static string Decode(string mail)
            {
                int split = mail.IndexOf("\r\n\r\n");
                string body = mail.Substring(split + 4);
                if (mail.Substring(0, split).IndexOf("Content-Transfer-Encoding: base64", StringComparison.OrdinalIgnoreCase) >= 0)
                    body = Encoding.UTF8.GetString(Convert.FromBase64String(body));
                return mail.Substring(0, split + 4) + body;
            }

            public string Next()
            {
                string mail;
                // Each call takes exactly one mail, so a test that expects two mails calls this
                // twice. After 10 s with no mail, the test fails with the message given.
                Assert.IsTrue(_mails.TryTake(out mail, 10000), "The SMTP sink got no mail");
                return mail;
            }

            public void Dispose() => _listener.Stop();
        }

        /// <summary>
        /// Lets the system pick an unused loopback port, then releases it so a server started by
        /// the test can bind it.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static Member NewMember(string name, string emailTag = "", bool activated = false)
        {
            string unique = name + Guid.NewGuid().ToString("N").Substring(0, 8), error;
            var member = Member.CreateAccount(new MemberProfile { Username = unique, Email = unique + emailTag + "@mail.example", FirstName = name, Password = "pw", Activation = activated }, "127.0.0.1", out error);
            // The creation error becomes the assertion's message, so a failed account creation
            // explains itself.
            Assert.IsNotNull(member, error);
            return member;
        }

        static MemberConnection Connect(Member member, FakeSocket socket)
        {
            // Entering the connection in the engine's Members makes broadcasts and settings reach
            // this FakeSocket. Tests that connect members remove them again in finally.
            var connection = MemberConnection.Select(member.Id, socket);
            PokerEngine.Current.Members[member.Id] = connection;
            return connection;
        }

        /// <summary>A command from the admin web site, as the admin WebSocket hands it on, with the username and password of an admin.</summary>
        static void Admin(string json, FakeSocket socket)
        {
            var admin = NewMember("Admin");
            // Each call creates a fresh admin and activates it directly in the database.
            Sql.ExectSQL("update member set Activation = 1 where id = {0}", admin.Id);
            // Substring(1) drops the command's opening brace, so the credentials become its first
            // fields. For example, {"type":"X"} becomes
            // {"Username":"…","Password":"pw","type":"X"}. The command must therefore start with a
            // brace.
            json = "{\"Username\":\"" + admin.Profile.Username + "\",\"Password\":\"pw\"," + json.Substring(1);
            // The handler is private and static. Reflection calls it with the same socket and text
            // the admin WebSocket would pass, while AsAdmins lets this username count as an admin.
            TestDatabase.AsAdmins(admin.Profile.Username, () =>
                typeof(WebSocketServerAdminRemote).GetMethod("OnMessage", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { socket, json }));
        }

        /// <summary>Points EmailTemplates, WebSite and the smart host at local stand-ins.</summary>
        static WebSiteStandIn StartMailServices(SmtpSink sink)
        {
            // EmailTemplates gets the site address without its trailing slash and WebSite gets it
            // with the slash. Callers dispose the returned site object with a using block.
            string site = "http://127.0.0.1:" + FreePort() + "/";
            Settings.Update("EmailTemplates", site.TrimEnd('/'));
            Settings.Update("WebSite", site);
            Settings.Update("_SmtpSmartHost", "127.0.0.1:" + sink.Port);
            return new WebSiteStandIn(site);
        }

        [TestMethod]
        public void SecurityCodeRequestMailsCodeAndName()
        {
            var member = NewMember("Alice");
            var socket = new FakeSocket();
            using (var sink = new SmtpSink())
            using (StartMailServices(sink))
            {
                // The request comes over a connection selected with member id 0 and names the
                // account only by the e-mail address in Str1.
                PokerEngine.Current.ProcessClientMessage(MemberConnection.Select(0, socket), new ClientMsg { Type = ClientMsgType.PlayerRequestSecurityCode, Str1 = member.Profile.Email });

                string mail = sink.Next();
                StringAssert.Contains(mail, "n: Alice");
                // The lazy match takes the code from after "c: " up to the first closing paragraph
                // tag, and CheckSecurityCode must accept it for this address.
                string code = System.Text.RegularExpressions.Regex.Match(mail, "c: (.+?)</p>").Groups[1].Value;
                Assert.IsTrue(Member.CheckSecurityCode(member.Profile.Email, code), "the mail holds the stored code");
                StringAssert.Contains(mail, member.Profile.Email);
                // Any message containing "Error" within one second would fail the test.
                Assert.IsNull(socket.WaitFor("Error", 1), "no MailSendFailed");
            }
        }

        [TestMethod]
        public void SecurityCodeMailsKeepPlusInAddress()
        {
            using (var sink = new SmtpSink())
            using (StartMailServices(sink))
            {
                // One member is not activated and one is, so both mail kinds are covered:
                // activation and password reset. In each, the plus sign must survive in the mailed
                // address.
                foreach (var member in new[] { NewMember("Ivy", "+tag"), NewMember("Jon", "+tag", true) })
                {
                    var socket = new FakeSocket();
                    PokerEngine.Current.ProcessClientMessage(MemberConnection.Select(0, socket), new ClientMsg { Type = ClientMsgType.PlayerRequestSecurityCode, Str1 = member.Profile.Email });
                    StringAssert.Contains(sink.Next(), "e: " + member.Profile.Email + "</p>", member.Profile.Activation ? "password reset" : "activation");
                }
            }
        }

        [TestMethod]
        public void BccAdminSendsTheAdminACopy()
        {
            SmtpSink sink;
            // This sink needs port 25. When that port is busy, the test ends as inconclusive
            // instead of failed.
            try { sink = new SmtpSink(25); }
            catch (SocketException) { Assert.Inconclusive("port 25 is taken"); return; }
            TestDatabase.SetAppSetting("AdminEmail", "admin@mail.example");
            var member = NewMember("Kim");
            string error;
            using (sink)
            using (StartMailServices(sink))
            {
                // The final true asks for the admin's copy, so two mails are expected and Next is
                // called twice.
                Assert.AreEqual(SendMailStatus.Ok, SendEmail.SendToMember("/emails/News.aspx?k=copy", member, out error, true));
                StringAssert.Contains(sink.Next(), "k: copy");
                StringAssert.Contains(sink.Next(), "k: copy", "the admin's blind copy");
            }
        }

        [TestMethod]
        public void TemplateImagesGetTheWebSitePrefix()
        {
            var member = NewMember("Bob");
            string error;
            using (var sink = new SmtpSink())
            using (StartMailServices(sink))
            {
                Assert.AreEqual(SendMailStatus.Ok, SendEmail.SendToMember("/emails/News.aspx?img=pic.png", member, out error));
                StringAssert.Contains(sink.Next(), "src=\"" + Settings.WebSite + "pic.png\"");
            }
        }

        [TestMethod]
        public void SmtpServerSettingReportsSentMailAsSent()
        {
            SmtpSink sink;
            try { sink = new SmtpSink(25); }
            catch (SocketException) { Assert.Inconclusive("port 25 is taken"); return; }
            using (sink)
            {
                // The server setting names only a host, and the sink listens on port 25. The
                // setting is cleared in finally so later tests send through the smart host again.
                Settings.Update("_SmtpServer", "127.0.0.1");
                try
                {
                    string msg;
                    var mail = new MailMessage("house@mail.example", "carol@mail.example", "Hello", "Body of the mail");
                    Assert.AreEqual(SendMailStatus.Ok, SendEmail.Send(mail, out msg));
                    StringAssert.Contains(sink.Next(), "Body of the mail");
                }
                finally
                {
                    Settings.Update("_SmtpServer", "");
                }
            }
        }

        [TestMethod]
        public void AdminInstantBroadcastReachesTwoMembers()
        {
            FakeSocket first = new FakeSocket(), second = new FakeSocket();
            var members = new[] { Connect(NewMember("Dan"), first), Connect(NewMember("Eve"), second) };
            try
            {
                // A GUID in the text keeps WaitFor from matching messages left over from other
                // tests.
                var text = "Instant " + Guid.NewGuid();
                var message = new BroadcastMessage { Message = text, IsInstant = true, Active = true };
                message.Save();
                // The admin command names the saved message only by its Id. The admin's own socket
                // is a fresh one that nobody reads.
                Admin("{\"type\":\"BroadcastMessage\",\"Id\":" + message.Id + "}", new FakeSocket());

                Assert.IsNotNull(first.WaitFor(text));
                Assert.IsNotNull(second.WaitFor(text));
                // Load reads the row again, so Active shows what the broadcast wrote back after
                // sending.
                Assert.IsFalse(BroadcastMessage.Load(message.Id).Active, "an instant message goes once");
            }
            finally
            {
                MemberConnection gone;
                foreach (var m in members)
                    PokerEngine.Current.Members.TryRemove(m.Id, out gone);
            }
        }

        [TestMethod]
        public void ScheduledBroadcastArrivesAtItsTime()
        {
            var socket = new FakeSocket();
            var member = Connect(NewMember("Fay"), socket);
            try
            {
                var text = "Scheduled " + Guid.NewGuid();
                // The message is due to run once, two seconds from now, and StartThread starts the
                // scheduler that picks it up.
                var message = new BroadcastMessage { Message = text, Active = true, Day = BroadcastMessage.ScheduledRunOnce, Date = DateTime.UtcNow.AddSeconds(2) };
                message.Save();
                BroadcastMessageUtil.StartThread();

                // Fifteen seconds covers the two-second delay plus the scheduler's own timing.
                Assert.IsNotNull(socket.WaitFor(text, 15));
                Assert.IsTrue(DateTime.UtcNow >= message.Date, "not before its time");
                // The flag is cleared after delivery on another thread, so it is polled 50 times
                // at 100 ms, for up to 5 s.
                for (int i = 0; i < 50 && BroadcastMessage.Load(message.Id).Active; i++)
                    Thread.Sleep(100);
                Assert.IsFalse(BroadcastMessage.Load(message.Id).Active, "a run-once message goes once");
            }
            finally
            {
                MemberConnection gone;
                PokerEngine.Current.Members.TryRemove(member.Id, out gone);
            }
        }

        [TestMethod]
        public void SkinLogoReachesClientFromItsReferral()
        {
            var owner = NewMember("Skin");
            // The owner becomes a skin by direct SQL. The following Cache call is the first use,
            // which the assertion expects to create the skin row.
            Sql.ExectSQL("update member set type = {0} where id = {1}", (int)MemberType.Skin, owner.Id);
            var skin = Skin.Cache(owner.Id);
            Assert.AreEqual(owner.Id, skin.Id, "a skin row is created on first use");
            skin.UrlLogo = "http://logo.example/" + owner.Id + ".png";
            skin.SaveConfiguration();
            // Dropping the cached copy makes the next read load the logo that was just saved.
            Skin.RemoveCache(owner.Id);
            string error;
            Tracking.Track("127.0.0.4", owner.Profile.Username, null, null, out error);

            int port = FreePort();
            string oldPort = Settings.All["Port"];
            // The Port setting is swapped only around the private BindIps call, reached by
            // reflection. The engine then listens on a free loopback port, and the stored value
            // goes back to what it was.
            Settings.All["Port"] = port.ToString();
            typeof(PokerEngine).GetMethod("BindIps", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(PokerEngine.Current, new object[] { new[] { IPAddress.Loopback } });
            Settings.All["Port"] = oldPort;

            var received = new BlockingCollection<ServerMsg>();
            var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.4"), 0));
            client.Connect(IPAddress.Loopback, port);
            var protocol = new CommunicationProtocol();
            // Only lists of ServerMsg are queued. Any other payload fails the cast and is ignored.
            protocol.OnDataReceive += (type, data, p, size) => (data as List<ServerMsg>)?.ForEach(received.Add);
            protocol.SetSocket(client);
            try
            {
                ServerMsg msg;
                // Messages are skipped until ServerSetSkin arrives. If 10 s pass with no message,
                // msg ends up null and the assertion compares the logo with null.
                while (received.TryTake(out msg, 10000))
                    if (msg.Type == ServerMsgType.ServerSetSkin)
                        break;
                Assert.AreEqual(skin.UrlLogo, msg?.Text);
            }
            finally
            {
                protocol.Disconnect();
            }
        }

        [TestMethod]
        public void SkinUpdatedSendsTheEditedSettings()
        {
            var socket = new FakeSocket();
            var member = Connect(NewMember("Gus"), socket);
            try
            {
                var banner = "banner-" + Guid.NewGuid();
                // A unique banner in the house skin's saved configuration. The next assertion
                // shows the engine still sends its cached copy after the save.
                var house = new Skin(Settings.HouseId) { Banner1 = banner };
                house.SaveConfiguration();
                PokerEngine.Current.SendSettings(member);
                Assert.IsNull(socket.WaitFor(banner, 1), "the skin is cached");

                // After SkinUpdated names the house skin, the connected member must get a
                // Configuration message that carries the new banner.
                Admin("{\"type\":\"SkinUpdated\",\"IdSkin\":" + Settings.HouseId + "}", new FakeSocket());
                StringAssert.Contains(socket.WaitFor("Configuration"), banner);
            }
            finally
            {
                MemberConnection gone;
                PokerEngine.Current.Members.TryRemove(member.Id, out gone);
            }
        }

        [TestMethod]
        public void ExceptionLogKeepsMessagesWithBraces()
        {
            var tag = Guid.NewGuid().ToString("N");
            // Both the message and the exception text contain braces, which a format call would
            // reject or rewrite. Both must reach the log word for word.
            ExceptionLog.Log("json {\"id\":\"" + tag + "\"}", new InvalidOperationException("bad {0} value"));

            // ReadWrite sharing lets the test open the log while the logger may still hold it open
            // for writing.
            using (var file = File.Open(AppDomain.CurrentDomain.BaseDirectory + "log.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                string log = new StreamReader(file).ReadToEnd();
                StringAssert.Contains(log, "json {\"id\":\"" + tag + "\"}");
                StringAssert.Contains(log, "bad {0} value");
            }
        }

        [TestMethod]
        public void UserMessageQueuedInSessionIsWrittenOnce()
        {
            // A bare request context with an in-process session, set as the current context, so
            // UserMessage has a session to queue messages in.
            var context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("s1", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = context;
            try
            {
                // The first message has a title, which is written bold before the text. The second
                // has a link and its caption.
                UserMessage.AddMessage(default(MsgCategory), "Profile saved", "Done");
                UserMessage.AddMessage(default(MsgCategory), "Check your mail", null, "/mail", "Open");

                string html = UserMessage.Write();
                StringAssert.Contains(html, "<b>Done</b><br>Profile saved");
                StringAssert.Contains(html, "Check your mail<br><a href=\"/mail\">Open</a>");
                // Write empties the queue, so a second call has nothing and returns null.
                Assert.IsNull(UserMessage.Write(), "written once");
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        [TestMethod]
        public void TranslationFileChangesFormatting()
        {
            // Before the file exists, the built-in currency name is returned.
            Assert.AreEqual("United State Dollars", Formatting.FormatCurrency(Currency.USD));
            Directory.CreateDirectory("Resources");
            // Tab-separated columns with a header row of Code, Note and en. The quoted value comes
            // back without its quotes, as the Order assertion checks.
            File.WriteAllText("Resources/translation.txt", "Code\tNote\ten\nCurrencyUSD\t\tUS dollars\nPayoutFirst\t\t\"1st place\"\n");
            try
            {
                Assert.AreEqual("US dollars", Formatting.FormatCurrency(Currency.USD));
                Assert.AreEqual("1st place", Formatting.Order(1));
            }
            finally
            {
                File.Delete("Resources/translation.txt");
                // Dic keeps the table it read; a language it lacks makes it give codes back, as with no file.
                PokerGame.Dic.LangOverride = "none";
            }
        }
    }
}
