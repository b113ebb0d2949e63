using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PokerGameServer
{
    public class WsServer
    {
        #region Attributes
        // Map to get the MemberConnection from a websocket connection
        ConcurrentDictionary<IWebSocketConnection, MemberConnection> _hashSocketToMember = new ConcurrentDictionary<IWebSocketConnection, MemberConnection>();
        static WsServer _current;
        #endregion

        #region Public methods
        public static void StartWebSocketServer()
        {
            _current = new WsServer();
            _current.Init();
        }

        void Init()
        {
            Init(Settings.PortWebSocket);
            Init(Settings.PortWebSocketLegacy);
        }

        void Init(int port)
        {
            string certificateFile = ConfigurationManager.AppSettings["certificateFile"];
            WebSocketServer server;
            if (!string.IsNullOrWhiteSpace(certificateFile) && File.Exists(certificateFile))
            {
                server = new WebSocketServer("wss://0.0.0.0:" + port);
                server.Certificate = new X509Certificate2(certificateFile, ConfigurationManager.AppSettings["certificatePassword"]);
                Console.WriteLine("Starting websocking using certificate " + certificateFile);
            }
            else
                server = new WebSocketServer("ws://0.0.0.0:" + port);
            Console.WriteLine("Websocket started on port " + port);
            server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    Console.WriteLine("Open!");
                };
                socket.OnClose = () =>
                {
                    Console.WriteLine("Close!");
                    MemberConnection connection;
                    _hashSocketToMember.TryRemove(socket, out connection);
                };
                socket.OnMessage = message => OnMessage(socket, message);
            });
        }

        public void Broadcast(JObject json)
        {
            foreach (IWebSocketConnection webSocketConnection in _hashSocketToMember.Keys)
            {
                Send(webSocketConnection, json);
            }
        }

        public void Send(IWebSocketConnection connection, JObject msg)
        {
            connection.Send(msg.ToString(Newtonsoft.Json.Formatting.None));
        }
        #endregion

        #region Private methods

        void OnMessage(IWebSocketConnection socket, string message)
        {
            ClientMsg clientMessage;
            try
            {
                clientMessage = JsonConvert.DeserializeObject<ClientMsg>(message);
            }
            catch (Exception)
            {
                socket.Send("Invalid message format. Check the ClientMsg data structure");
                return;
            }

            MemberConnection connection;
            _hashSocketToMember.TryGetValue(socket, out connection);
            if (connection == null && PokerEngine.MessageTypeThatRequiredNoConnection.Contains(clientMessage.Type))
            {
                connection = MemberConnection.Select(0, socket);
            }
            else if (connection == null)
            {
                socket.Send(JsonConvert.SerializeObject(ServerMsg.Error(Error.NoLogged, string.Format("You need to log before doing a {0} request", clientMessage.Type))));
                return;
            }

            if (clientMessage.Type == ClientMsgType.CmdConnect)
            {
                UserConnect(clientMessage.Str1, clientMessage.Str2, clientMessage.Str3, socket);
                return;
            }

            PokerEngine.Current.ProcessClientMessage(connection, clientMessage);
        }

        void UserConnect(string usernameOrEmail, string password, string computerNameOrDisplayName, IWebSocketConnection protocol)
        {
            Error error = Error.NotConnected;
#if DEBUG
            computerNameOrDisplayName = "Desktop";
#endif

            string clientIp = protocol.ConnectionInfo.ClientIpAddress;
            int pos = clientIp.LastIndexOf(':');
            if (pos != -1)
                clientIp = clientIp.Substring(pos + 1);
            // Blocked ?
            if (AutoBlocking.IsBlocked(AutoBlocking.Vault.IpWeb, clientIp))
            {
                protocol.Send(JsonConvert.SerializeObject(ServerMsg.Error(Error.AutoBlocked, null)));
                return;
            }
            Member member = Member.Login(usernameOrEmail, password, clientIp, computerNameOrDisplayName, Member.LoginSource.Website, null, ref error);
            if (member != null)
            {
                MemberConnection m = MemberConnection.Select(member.Id, protocol);
                m.ComputerName = computerNameOrDisplayName;
                _hashSocketToMember[protocol] = m;
                PokerEngine.Current.LoginSuccess(m);
                Console.WriteLine("User connected {0}", m);
            }
            else
            {
                //  Log failed logon request
                FailedLogin(protocol.ConnectionInfo.ClientIpAddress);
                //  Send back error message
                protocol.Send(JsonConvert.SerializeObject(ServerMsg.Error(error, null)));
                // Send AutoBlock After failed logon
                if (error == Error.WrongIdentification && AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, clientIp, usernameOrEmail))
                    protocol.Send(JsonConvert.SerializeObject(ServerMsg.Error(Error.AutoBlocked, null)));
            }
        }

        public static void FailedLogin(string ip)
        {
            string cacheObj = "IP" + ip;
            Int32? waitSecond = HttpRuntime.Cache[cacheObj] as Int32?;
            if (waitSecond == null)
            {
                waitSecond = 1;
                HttpRuntime.Cache.Add(cacheObj,
                                  waitSecond,
                                  null,
                                  System.Web.Caching.Cache.NoAbsoluteExpiration,
                                  TimeSpan.FromHours(1),
                                  System.Web.Caching.CacheItemPriority.Normal, null);
            }
            else
            {
                waitSecond = waitSecond + 1;
                HttpRuntime.Cache[cacheObj] = waitSecond;
            }
            Thread.Sleep(1000 * (int)waitSecond);
        }

        #endregion
    }
}
