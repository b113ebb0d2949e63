/*
 * Runs an administration WebSocket endpoint with Fleck, using TLS when a configured certificate
 * file exists. Each incoming message is JSON carrying a type, which is parsed into
 * WebSocketMessagesType. The sender must then log in with Username and Password as a master admin
 * before the command is dispatched. Commands refresh caches, push data to connected members,
 * change server status, reload templates or report who is online. Replies are JSON objects that
 * echo the request's ReqId. Sockets that ask for balance notifications are stored with a skin id
 * in a shared static dictionary, which BroadcastNotifyBalance reads and which is cleared when the
 * socket closes.
 */
using Fleck;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PokerGameServer
{
    public class WebSocketServerAdminRemote
    {
        /// <summary>
        /// This maps an admin socket to the skin id whose balance updates it wants. Entries are
        /// added by NotifyBalance and removed in OnClose, and the dictionary is shared by every
        /// socket.
        /// </summary>
        private static readonly ConcurrentDictionary<IWebSocketConnection, int> SocketConnectionNotify = new ConcurrentDictionary<IWebSocketConnection, int>();

        /// <summary>
        /// Used by administration web site to control server
        /// </summary>
        public static void StartWebSocketServer()
        {
            int port = Settings.PortWebSocketAdmin;
            WebSocketServer wss;
            // The secure wss scheme is used only when this setting is non-blank and names an
            // existing file; otherwise the server uses plain ws. Either way it listens on every
            // interface.
            string file = ConfigurationManager.AppSettings["certificateFile"];
            if (!string.IsNullOrWhiteSpace(file) && File.Exists(file))
            {
                wss = new WebSocketServer("wss://0.0.0.0:" + port);
                // The certificate password comes from the certificatePassword application setting.
                wss.Certificate = new X509Certificate2(file, ConfigurationManager.AppSettings["certificatePassword"]);
                Console.WriteLine("Starting websocking using certificate " + file);
            }
            else
                wss = new WebSocketServer("ws://0.0.0.0:" + port);
            Console.WriteLine("Admin Websocket started on port " + port);
            wss.Start(
                socket =>
                {
                    socket.OnOpen = () => Console.WriteLine("Open!");
                    // Removing the socket on close stops balance broadcasts from targeting a
                    // closed connection.
                    socket.OnClose = () =>
                    {
                        Console.WriteLine("Close!");
                        int notify;
                        SocketConnectionNotify.TryRemove(socket, out notify);
                    };

                    // Each message is handled by OnMessage on the callback that delivered it.
                    socket.OnMessage = message => OnMessage(socket, message);
                });
        }

        static void OnMessage(IWebSocketConnection socket, string message)
        {
            try
            {
                // Invalid JSON throws here and falls through to the outer catch, which logs the
                // error and sends no reply.
                JObject request = JObject.Parse(message);
                Console.WriteLine("Received command " + request["type"]);
                WebSocketMessagesType command;
                // A type that does not match the enum gets a plain text answer rather than a JSON
                // reply.
                if (Enum.TryParse(request["type"].ToString(), out command))
                {
                    // ReqId is optional; when present, it is copied into the reply so the caller
                    // can match answers to requests.
                    string reqId = request.Value<string>("ReqId");
                    // Every command carries the username and password of a member listed in the admins setting
                    Error error = Error.NoError;
                    // Credentials are checked on every command, not once per socket.
                    Member admin = Member.Login(request.Value<string>("Username"), request.Value<string>("Password"), null, null, Member.LoginSource.Website, null, ref error);
                    // A failed login or a non-master-admin account gets a JSON error and nothing
                    // is executed.
                    if (admin == null || !admin.IsMasterAdmin)
                    {
                        SendReply(new { Error = "Not authorized" }, reqId, socket);
                        return;
                    }
                    switch (command)
                    {
                        case WebSocketMessagesType.RefreshMember:
                            {
                                // A missing or invalid idMember becomes 0.
                                int idMember = Util.ToInt(request["idMember"], 0);
                                Member member = Member.Cache(idMember);
                                if (member != null)
                                    member.RefreshData();
                                // The reply is sent whether or not the member was found in the
                                // cache.
                                SendReply(null, reqId, socket);
                            }
                            break;
                        case WebSocketMessagesType.SettingsCacheRemove:
                            Settings.CacheRemove();
                            SendReply(null, reqId, socket);
                            break;
                        case WebSocketMessagesType.CollusionCacheRemove:
                            Collusion.CacheRemove();
                            SendReply(null, reqId, socket);
                            break;

                        case WebSocketMessagesType.RefreshGifts:
                            {
                                int idmember = Util.ToInt(request["idMember"], 0);
                                // Only members with a live connection are sent their gifts.
                                MemberConnection member = PokerEngine.Current.GetMember(idmember);
                                if (member != null)
                                    member.SendGifts();
                                SendReply(null, reqId, socket);
                            }
                            break;

                        case WebSocketMessagesType.RefreshBalance:
                            {
                                int idmember = Util.ToInt(request["idMember"], 0);
                                MemberConnection member = PokerEngine.Current.GetMember(idmember);
                                if (member != null)
                                {
                                    // Broadcast balance to client, balances are from data base
                                    member.SendBalances();
                                    // Besides the member's own client, every admin socket
                                    // registered for that member's skin also receives the new
                                    // balances.
                                    BroadcastNotifyBalance(member);
                                }
                                SendReply(null, reqId, socket);
                            }
                            break;

                        case WebSocketMessagesType.NotifyBalance:
                            // Any balance updated event for a member will be sent to that client. 
                            {
                                // A skin id of 0 does not register the socket. TryAdd keeps the
                                // first skin if the socket is already registered.
                                int idSkin = Util.ToInt(request["idSkin"], 0);
                                // Notification is not specific to a member but a skin, too high a bandwidth usage to send back a confirmation every member concerned
                                if (idSkin != 0)
                                    SocketConnectionNotify.TryAdd(socket, idSkin);
                                SendReply(null, reqId, socket);
                            }
                            break;

                        case WebSocketMessagesType.RefreshBalancesForCurrency:
                            {
                                int idSkin;
                                // An unregistered socket leaves idSkin at 0, and that value is
                                // passed to GetBalances.
                                SocketConnectionNotify.TryGetValue(socket, out idSkin);
                                // Each matching account is sent as a separate JSON message, and no
                                // ReqId reply follows.
                                foreach (Account account in Account.GetBalances((Currency)Util.ToInt(request["currency"], 0), idSkin))
                                    if (account.Type == AccountType.MoneyReal || account.Type == AccountType.MoneyInPlay)
                                        socket.Send(JsonConvert.SerializeObject(account));
                                // No return reply; too much data in dev environment
                            }
                            break;

                        case WebSocketMessagesType.GetServerInfo:
                            {
                                // Tables still in the Registering state are left out of the count.
                                int nbTable = PokerEngine.Current.Tables.Values.Count(t => t.Status != GameStatus.Registering);
                                SendReply(new { Status = PokerEngine.Current.Status, nbMembers = PokerEngine.Current.Members.Count, nbTable }, reqId, socket);
                            }
                            break;

                        case WebSocketMessagesType.SetStatus:
                            // The raw integer is cast to ServerStatus. Switching to ShuttingDown
                            // also broadcasts a shutdown message to every member.
                            PokerEngine.Current.Status = (ServerStatus)request.Value<int>("Status");
                            if (PokerEngine.Current.Status == ServerStatus.ShuttingDown)
                                PokerEngine.Current.BroadcastMessage(ServerMsg.ShutDown("Update, will be back shortly."));
                            SendReply(null, reqId, socket);
                            break;

                        case WebSocketMessagesType.ActivateAccount:
                            {
                                string email = request.Value<string>("Email");
                                string code = request.Value<string>("SecurityCode");
                                bool activated = Member.CheckSecurityCode(email, code);
                                MemberConnection memberHandShakeDone;
                                // The waiting list is looked up by the lower-cased email, and only
                                // after the security code has been accepted.
                                if (activated && PokerEngine.Current.MembersWaitingActivation.TryGetValue(email.ToLower(), out memberHandShakeDone))
                                {
                                    // Failures while notifying the waiting member are swallowed,
                                    // so the admin still receives the activation result.
                                    try
                                    {
                                        memberHandShakeDone.Send(ServerMsg.AccountSecurityCodeVerified(true, null));
                                        // Login is completed only for a connection that already
                                        // carries a member id.
                                        if (memberHandShakeDone.Id != 0)
                                            PokerEngine.Current.LoginSuccess(memberHandShakeDone);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                SendReply(new { Data = activated }, reqId, socket);
                            }
                            break;

                        case WebSocketMessagesType.SkinUpdated:
                            SkinUpdated(request);
                            SendReply(null, reqId, socket);
                            break;

                        // Templates are reloaded before tables and tournaments are created from
                        // them.
                        case WebSocketMessagesType.ReloadTemplates:
                            PokerEngine.Current.LoadTemplate();
                            PokerEngine.Current.CreateTablesAndTournaments();
                            SendReply(null, reqId, socket);
                            break;

                        case WebSocketMessagesType.WhosOn:
                            WhosOn(request, reqId, socket);
                            break;

                        // No reply is sent in any branch of this command.
                        case WebSocketMessagesType.BroadcastMessage:
                            BroadcastMessage entity = BroadcastMessage.Load(request.Value<int>("Id"));
                            if (entity == null)
                                break;
                            // An instant message is sent once, then marked inactive and saved, so
                            // repeating the command does not resend it; a message that is already
                            // inactive is skipped.
                            if (entity.IsInstant)
                            {
                                if (!entity.Active)
                                    break;
                                BroadcastMessageUtil.Send(entity);
                                entity.Active = false;
                                entity.Save();
                            }
                            else
                            {
                                // Messages that are not instant are handed to Pulse instead of
                                // being sent directly.
                                BroadcastMessageUtil.Pulse();
                            }
                            break;

                    }
                }
                else
                    socket.Send($"Unknown request type {request["type"]}");
            }
            catch (Exception ex)
            {
                // Every failure, including unexpected JSON fields, is logged only; the caller
                // receives no reply.
                ExceptionLog.Log("Error on websocket message", ex);
            }
        }

        static void WhosOn(JObject obj, string reqId, IWebSocketConnection socket)
        {
            // The currency chooses which session gain is reported for each member.
            var currency = (Currency)obj.Value<int>("Currency");
            // The dictionary is keyed by member id, so two connected entries with the same id
            // would make Add throw, and OnMessage's catch would log it.
            System.Collections.Generic.Dictionary<int, WhoOnInfo> dictionary = new System.Collections.Generic.Dictionary<int, WhoOnInfo>();
            foreach (MemberConnection member in PokerEngine.Current.Members.Values)
            {
                // Disconnected members are left out of the list.
                if (!member.IsConnected) continue;
                var data = new WhoOnInfo
                {
                    IdPlayer = member.Id,
                    PlayerName = member.Profile.Username,
                    LastAction = member.DateLastMessageReceive,
                    LastLogin = member.ConnectedSince,
                    IP = member.IP.ToString(),
                    UniqueKey = member.ComputerName,
                    NbHands = member.NbHandPlayedCurrentSession,
                    Version = member.Version
                };
                long gain;
                // A member with no gain in that currency reports 0.
                member.GainThisSession.TryGetValue(currency, out gain);
                data.Gain = gain;

                dictionary.Add(data.IdPlayer, data);
            }
            // The list is sent under Data, with ReqId added.
            SendReplyArray(dictionary.Values.ToList(), reqId, socket);
        }

        static void SkinUpdated(JObject obj)
        {
            // Both the skin cache and the settings cache are cleared before any member is resent
            // settings.
            int idSkin = obj.Value<int>("IdSkin");
            Skin.RemoveCache(idSkin);
            Settings.CacheRemove();
            PokerEngine engine = PokerEngine.Current;
            foreach (MemberConnection member in engine.Members.Values)
            {
                // When the id equals Settings.HouseId, every member is resent settings; otherwise
                // only members of that skin are.
                if (idSkin == Settings.HouseId || member.IdSkin == idSkin)
                    engine.SendSettings(member, null);
            }
        }

        static void SendReply(object reply, string reqId, IWebSocketConnection socket)
        {
            // A null reply produces an object that holds only ReqId, or an empty object when ReqId
            // is also missing.
            JObject j = reply == null ? new JObject() : JObject.FromObject(reply);
            if (reqId != null)
                j["ReqId"] = reqId;
            socket.Send(j.ToString());
        }

        /// <summary>
        /// Arrays are wrapped in an object under Data, because JObject cannot hold a bare array.
        /// </summary>
        static void SendReplyArray(System.Collections.Generic.IEnumerable<object> array, string reqId, IWebSocketConnection socket)
        {
            JObject j = new JObject();
            j["Data"] = JArray.FromObject(array);
            if (reqId != null)
                j["ReqId"] = reqId;
            socket.Send(j.ToString());
        }

        public static void BroadcastNotifyBalance(Member member)
        {
            try
            {
                // Locked members and members who are not players never trigger notifications.
                if (member.IsLocked || member.Type != MemberType.Player)
                    return;
                // The lock keeps concurrent broadcasts from interleaving their sends.
                lock (SocketConnectionNotify)
                {
                    // The balance query is skipped when no admin socket is registered.
                    if (SocketConnectionNotify.Any())
                    {
                        foreach (Account account in Account.GetBalances(member.Id, Settings.RealMoney))
                        {
                            if (account.Type == AccountType.MoneyReal || account.Type == AccountType.MoneyInPlay)
                            {
                                string reply = JsonConvert.SerializeObject(account);
                                foreach (var item in SocketConnectionNotify)
                                {
                                    // Each balance goes only to the sockets registered for the
                                    // member's skin.
                                    if (member.IdSkin == item.Value)
                                        item.Key.Send(reply);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so callers such as the RefreshBalance
                // command still send their reply.
                ExceptionLog.Log("Error notifying balance", ex);
            }
        }
    }
}
