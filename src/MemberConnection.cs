/*
 * Binds a member record to one live client transport and sends it server data. The member is
 * loaded from SQL by id, or left blank for id 0, and a Select overload then attaches a
 * CommunicationProtocol socket, a Fleck WebSocket or a long-polling connection. Send<T> infers a
 * CustomMessageType from the compile-time type. It sends only while IsConnected holds: the socket
 * receives the object with its type, and the other transports receive a JSON envelope. GiftUnlock
 * validates a gift under a process-wide lock, builds balanced transaction lines, processes them,
 * and then pushes fresh balances and gifts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtoBuf;

namespace PokerGameServer
{
    public class MemberConnection : Member
    {
        public readonly ConcurrentDictionary<Currency, Int64> GainThisSession = new ConcurrentDictionary<Currency, Int64>();

        /// <summary>
        /// Created lazily by Send in test mode; a List&lt;ServerMsg&gt; is flattened into
        /// individual messages here, while any other payload is stored as one entry.
        /// </summary>
        public List<Object> _TestMsgArchive;
        /// <summary>
        /// Each Select overload sets exactly one of these three transport fields; IP, IsConnected
        /// and Send check whichever ones are non-null.
        /// </summary>
        private CommunicationProtocol _communicationSocket;
        private IWebSocketConnection _communicationWebSocket;
        private LongPoolingConnection _LongPoolingConnection;
        /// <summary>
        /// Null unless the member was attached through the CommunicationProtocol overload.
        /// </summary>
        public string Version => _communicationSocket?.Version;

        /// <summary>
        /// Also stores the member in protocol.Tag so the socket can reach its owner; the id must be
        /// 0 or an existing member row, because SelectInternal returns null otherwise.
        /// </summary>
        public static MemberConnection Select(int id, CommunicationProtocol protocol)
        {
            MemberConnection m = SelectInternal(id);
            m._communicationSocket = protocol;
            protocol.Tag = m;
            return m;
        }

        public static MemberConnection Select(int id, IWebSocketConnection protocol)
        {
            MemberConnection m = SelectInternal(id);
            m._communicationWebSocket = protocol;
            return m;
        }

        public static MemberConnection Select(int id, LongPoolingConnection protocol)
        {
            MemberConnection m = SelectInternal(id);
            m._LongPoolingConnection = protocol;
            return m;
        }

        /// <summary>
        /// Id 0 returns an empty instance without touching the database; otherwise it reads the
        /// first matching row with a nolock hint (SQL Server reads without shared locks) and
        /// returns null when no row exists.
        /// </summary>
        public static MemberConnection SelectInternal(int id)
        {
            if (id == 0)
            {
                return new MemberConnection();
            }

            // Select from database
            using (SqlConnection cnn = Sql.GetConnection())
            {
                // create a select query
                SqlCommand cmd = new SqlCommand("select top 1 * from member (nolock) where id = @pid", cnn);
                cmd.Parameters.Add("@pid", System.Data.SqlDbType.Int).Value = id;

                // load datatable
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Found ?
                    if (dr.Read())
                    {
                        MemberConnection m = new MemberConnection();
                        m.Hydrate(dr);
                        return m;
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Builds the full, non-anonymous profile from the cached member.
        /// </summary>
        public static Player CreatePlayerProfile(int idMember)
        {
            return CreatePlayerProfile(Member.Cache(idMember), false);
        }
        /// <summary>
        /// Anonymous profiles omit name, avatar, country, city and mark but still carry Id,
        /// RunItTwice and the starting time bank; IP and ComputerName are filled only when the
        /// engine currently holds a connection for this member, with a null ComputerName sent as an
        /// empty string.
        /// </summary>
        public static Player CreatePlayerProfile(Member member, bool anonymous)
        {
            var res = new Player();
            res.Id = member.Id;
            if (!anonymous)
            {
                res.Name = member.Profile.Username;
                res.Avatar = member.Profile.Avatar;
                res.Country = Globalization.IPCountryTable.Current.GetCountryName(member.Profile.Country);
                res.City = member.Profile.City;
                res.Mark = member.Mark;
            }
            res.RunItTwice = member.Profile.RunItTwice;
            res.TimeBank = Settings.TimeBankStart;
            MemberConnection m = PokerEngine.Current.GetMember(member.Id);
            if (m != null)
            {
                res.IP = m.IP;
                res.ComputerName = m.ComputerName ?? String.Empty;
            }
            return res;
        }


        public DateTime DisconnectedSince { get; set; }
        public DateTime ConnectedSince { get; set; }
        public DateTime DateLastMessageReceive { get; set; }
        public bool UserGracefullyDisconnect { get; set; }
        public string ComputerName { get; set; }
        /// <summary>
        /// Resets session state; DisconnectedSince is set to DateTime.MinValue, which IsConnected
        /// treats as meaning that no disconnect time has been recorded yet.
        /// </summary>
        public void Connected()
        {
            this.DisconnectedSince = DateTime.MinValue;
            this.ConnectedSince = DateTime.UtcNow;
            this.NbHandPlayedCurrentSession = 0;
            this.UserGracefullyDisconnect = false;
        }
        /// <summary>
        /// Closes whichever transports are attached and stamps the disconnect time unconditionally,
        /// overwriting any earlier stamp.
        /// </summary>
        public void Disconnect()
        {
            _communicationSocket?.Disconnect();
            _communicationWebSocket?.Close();
            _LongPoolingConnection?.Close();
            this.DisconnectedSince = DateTime.UtcNow;
        }

        /// <summary>
        /// Precedence is WebSocket, then socket, then long polling; test mode always reports
        /// loopback, and IPAddress.Any means no transport is attached. IPAddress.Parse throws if
        /// the WebSocket's client address string is not a valid IP.
        /// </summary>
        public System.Net.IPAddress IP
        {
            get
            {
                if (PokerEngine.TestMode)
                {
                    return System.Net.IPAddress.Loopback;
                }
                if (_communicationWebSocket != null)
                {
                    return System.Net.IPAddress.Parse(_communicationWebSocket.ConnectionInfo.ClientIpAddress);
                }
                if (_communicationSocket != null)
                {
                    return _communicationSocket.IP;
                }
                if (_LongPoolingConnection != null)
                {
                    return _LongPoolingConnection.IP;
                }
                // Unknow
                return System.Net.IPAddress.Any;
            }
        }
        /// <summary>
        /// Reading this property has a side effect: the first read that finds no live transport
        /// while DisconnectedSince is MinValue records the current time, and later reads keep that
        /// first timestamp until Connected resets it.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (PokerEngine.TestMode)
                {
                    return true;
                }
                bool isConnected = ((_communicationWebSocket != null && _communicationWebSocket.IsAvailable) || (_communicationSocket != null && _communicationSocket.IsConnected) || (_LongPoolingConnection != null && _LongPoolingConnection.Active));
                if (!isConnected && DisconnectedSince == DateTime.MinValue) DisconnectedSince = DateTime.UtcNow;
                return isConnected;
            }
        }
        /// <summary>
        /// True when either JSON-based transport is attached, regardless of whether it is still
        /// live.
        /// </summary>
        public bool IsHtml5Client => (_communicationWebSocket != null || _LongPoolingConnection != null);

        public static string SerializedAsJson(ServerMsg msg)
        {
            return SerializedAsJson(new List<ServerMsg> {msg});
        }
        /// <summary>
        /// Produces an envelope keyed by the enum name, e.g.
        /// {"ServerMessage":[...],"Response":"ServerMessage"}, the same shape Send builds for
        /// non-socket transports.
        /// </summary>
        public static string SerializedAsJson(List<ServerMsg> msgs)
        {
            JObject root = new JObject();
            CustomMessageType type = CustomMessageType.ServerMessage;
            root[type.ToString()] = JToken.FromObject(msgs);
            root["Response"] = type.ToString();
            return root.ToString();
        }
        public static byte[] SerializedAsProtoBuf(ServerMsg msg)
        {
            return SerializedAsProtoBuf(new List<ServerMsg> { msg });
        }
        /// <summary>
        /// The binary form is produced by Encryptor as a ServerMessage payload; the single-message
        /// overload above wraps its argument in a one-item list first.
        /// </summary>
        public static byte[] SerializedAsProtoBuf(List<ServerMsg> msgs)
        {
            return Encryptor.Instance.Encrypt(msgs, CustomMessageType.ServerMessage);
        }

        /// <summary>
        /// Wrapping the message in a list makes overload resolution pick Send&lt;T&gt; with T =
        /// List&lt;ServerMsg&gt;, which maps to ServerMessage.
        /// </summary>
        public bool Send(ServerMsg msg)
        {
            return Send(new List<ServerMsg> { msg});
        }
        /// <summary>
        /// The mapping compares typeof(T) exactly, so it depends on the compile-time type: a
        /// List&lt;ServerMsg&gt; passed as object, a subclass, or any unlisted type falls through
        /// to NotRecognized.
        /// </summary>
        public bool Send<T>(T data)
        {
            CustomMessageType type = CustomMessageType.NotRecognized;
            var objectType = typeof(T);
            if (objectType == typeof(List<ServerMsg>))
            {
                type = CustomMessageType.ServerMessage;
            }
            else if (objectType == typeof(ClientMsg))
            {
                type = CustomMessageType.ClientMessage;
            }
            else if (objectType == typeof(MemberProfile))
            {
                type = CustomMessageType.MemberProfile;
            }
            else if (objectType == typeof(TableSummary))
            {
                type = CustomMessageType.TableSummary;
            }
            else if (objectType == typeof(List<TournamentSummary>))
            {
                type = CustomMessageType.TournamentSummaries;
            }
            else if (objectType == typeof(List<TableSummary>))
            {
                type = CustomMessageType.TableSummaries;
            }
            else if (objectType == typeof(TournamentSummary))
            {
                type = CustomMessageType.TournamentSummary;
            }
            else if (objectType == typeof(List<Gift>))
            {
                type = CustomMessageType.Gifts;
            }
            else if (objectType == typeof(Dictionary<string,string>))
            {
                type = CustomMessageType.Configuration;
            }
            return Send(data, type);
        }
        /// <summary>
        /// Returns false without sending when IsConnected is false. In test mode the payload is
        /// archived instead of sent. Exceptions are logged with the payload type name and rethrown,
        /// so callers still see them.
        /// </summary>
        public bool Send<T>(T data, CustomMessageType msgType)
        {
            if (IsConnected)
            {
                try
                {
                    if (PokerEngine.TestMode)
                    {
                        if (_TestMsgArchive == null) _TestMsgArchive = new List<Object>();
                        if (data.GetType() == typeof(List<ServerMsg>))
                            _TestMsgArchive.AddRange(data as List<ServerMsg>);
                        else
                            _TestMsgArchive.Add(data);
                        return true;
                    }
                    if (_communicationSocket != null)
                    {
                        _communicationSocket.Send(data, msgType);
                    }
                    else
                    {
                        // Same envelope shape as SerializedAsJson, but keyed by msgType; both JSON
                        // transports receive it if both happen to be attached.
                        string dataInJson = JsonConvert.SerializeObject(new JObject {[msgType.ToString()] = JToken.FromObject(data), ["Response"] = msgType.ToString()});
                        _communicationWebSocket?.Send(dataInJson);
                        _LongPoolingConnection?.Send(dataInJson);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    ExceptionLog.Log("Error sending data of type " + typeof(T).Name, ex);
                    throw;
                }
            }
            return false;
        }
        /// <summary>
        /// Takes a payload already serialized in both forms; each attached transport receives the
        /// form it uses. Unlike Send, this method does not check IsConnected.
        /// </summary>
        public void SendRaw(CustomMessageType msgType, byte[] dataInBytes, string dataInJson)
        {
            _communicationSocket?.SendBytes(msgType, dataInBytes);
            _communicationWebSocket?.Send(dataInJson);
            _LongPoolingConnection?.Send(dataInJson);
        }

        public void SendBalances()
        {
            // Runs on the thread pool and returns at once, so the caller never sees an exception
            // thrown by AddBalances or Send inside the task.
            Task.Run(() =>
                     {
                         List<ServerMsg> msgs = new List<ServerMsg>();
                         AddBalances(msgs);
                         Send(msgs);
                     });
        }
        public void SendBalances(Currency currency)
        {
            // Same as above but limited to one currency.
            Task.Run(() =>
                     {
                         List<ServerMsg> msgs = new List<ServerMsg>();
                         AddBalances(msgs, currency);
                         Send(msgs);
                     });
        }
        public void SendGifts()
        {
            // Only gifts with something left to unlock are sent; List<Gift> maps to the Gifts
            // message type.
            Send(GiftEx.Find(Id).Where(g => g.AmountRemaining > 0).ToList());
        }
        /// <summary>
        /// Static, so every unlock on every MemberConnection in the process is serialized, which
        /// keeps the read of AmountRemaining and the later SetNewBalance from interleaving between
        /// two unlocks.
        /// </summary>
        private readonly static object LockGift = new object();
        /// <summary>
        /// Every validation failure sends a TransactionError tagged with idGift and returns. The
        /// checks run in this order: gift exists, gift can be unlocked, gift is owned by this
        /// member, amount is positive.
        /// </summary>
        public void GiftUnlock(int idGift, Int64 amount)
        {
            lock (LockGift)
            {
                // First check the gift
                Gift g = GiftEx.Select(idGift);
                if (g == null)
                {
                    Send(ServerMsg.Error(Error.TransactionError, idGift, string.Format("The gift #{0} is not found", idGift)));
                    return;
                }
                if (!g.CanBeUnlocked)
                {
                    Send(ServerMsg.Error(Error.TransactionError, idGift, string.Format("The gift #{0} cannot be unlock", idGift)));
                    return;
                }
                if (g.IdMember != Id)
                {
                    Send(ServerMsg.Error(Error.TransactionError, idGift, "The gift doesn't belong to you"));
                    return;
                }
                if (amount <= 0)
                {
                    Send(ServerMsg.Error(Error.TransactionError, idGift, "The amount to unlock must be positive"));
                    return;
                }
                // Reduce the amount
                if (g.AmountRemaining < amount)
                {
                    // An oversized request is capped, e.g. 300 remaining with 500 requested
                    // unlocks 300.
                    amount = g.AmountRemaining;
                }

                Int64 pointsCost;
                if (g.Type == GiftType.FreeCoins)
                {
                    // In this case, we don't change the gift not "pay" with point. The gift become again spendable
                    pointsCost = 0;
                }
                else
                {
                    // A partial unlock below PointExchangeRateValue is refused, but the full
                    // remainder can always be taken. For example, with a value of 100 and 250
                    // remaining, 50 is refused while 250 is accepted.
                    if (g.AmountRemaining != amount && amount < Settings.PointExchangeRateValue)
                    {
                        Send(ServerMsg.Error(Error.TransactionError, idGift, string.Format("You must exchange at least {0} points", Settings.PointExchangeRatePoints)));
                        return;
                    }
                    // Check we have enougth points
                    var points = this.Balance(g.Currency, AccountType.Point);
                    // Integer math multiplies before dividing and truncates. For example, with 10
                    // points per 100: amount 250 costs 2500/100 = 25 points, and amount 55 costs
                    // 550/100 = 5.
                    pointsCost = amount * Settings.PointExchangeRatePoints / Settings.PointExchangeRateValue;
                    if (points < pointsCost)
                    {
                        Send(ServerMsg.Error(Error.TransactionError, idGift, "You don't have enought points"));
                        return;
                    }
                }

                // Unlock the gift now
                LogGeneric.Log(string.Format("Unlock Gift #{0} by {1}", idGift, GetUsername(g.IdMember)), GenericLogType.Gift, g.IdMember, amount, pointsCost);
                // Generate Transactions
                List<TransactionLine> tl = new List<TransactionLine>();
                // User received
                TransactionLine t = new TransactionLine();
                t.IdMember = Id;
                // The unlocked amount is credited to the member's WCoins account in the gift's
                // currency.
                t.IdAccount = Account.Select(Id, g.Currency, AccountType.WCoins).Id;
                t.IdTrust = this.IdTrust;
                t.Type = g.GetTransactionType();
                t.Amount = amount;
                t.Data = g.Id;
                tl.Add(t);
                // Agregate
                var aggregateType = AggregateType.UnlockBonus;
                switch (g.Type)
                {
                    case GiftType.Endowment:
                        aggregateType = AggregateType.UnlockEndowment;
                        break;
                    case GiftType.FreeCoins:
                        aggregateType = AggregateType.UnlockFreeCoin;
                        break;
                }
                AggregateData.Add(Id, aggregateType, amount, g.Currency);

                if (g.Provider == GiftProviderType.System)
                {
                    // User received
                    t = new TransactionLine();
                    t.IdMember = Id;
                    // System-provided gifts are funded by a single debit from the member's
                    // GameGift account, which offsets the WCoins credit above.
                    t.IdAccount = Account.Select(Id, g.Currency, AccountType.GameGift).Id;
                    t.IdTrust = this.IdTrust;
                    t.Type = g.GetTransactionType();
                    t.Amount = -amount;
                    t.Data = g.Id;
                    tl.Add(t);
                }
                else
                {
                    // Here, it can generate a complex multiline transaction using many account with the gift
                    Transaction.SplitAmount(Id, -amount, g.GetTransactionType(), g.Currency, g.Id, tl);
                }

                // Free-coin gifts always have pointsCost set to zero, so they book no point
                // lines.
                if (pointsCost != 0)
                {
                    // User real money
                    t = new TransactionLine();
                    t.IdMember = Id;
                    // The point cost is debited from the member's Point account.
                    t.IdAccount = Account.Select(Id, g.Currency, AccountType.Point).Id;
                    t.IdTrust = this.IdTrust;
                    t.Type = g.GetTransactionType();
                    t.Amount = -pointsCost;
                    t.Data = g.Id;
                    tl.Add(t);
                    // TRUST

                    var trustLine = new TransactionLine();
                    trustLine.IdMember = Id;
                    // The account belongs to IdTrust while IdMember stays this member's id.
                    trustLine.IdAccount = Account.Select(IdTrust, g.Currency, AccountType.Point).Id;
                    trustLine.IdTrust = this.IdTrust;
                    trustLine.Type = g.GetTransactionType();
                    // The trust line mirrors the member's point debit. For example, 25 points
                    // leave the member and 25 arrive in the trust's Point account, so the point
                    // lines sum to zero.
                    trustLine.Amount = -t.Amount;
                    trustLine.Data = g.Id;
                    tl.Add(trustLine);
                }

                try
                {
                    // Process runs before SetNewBalance, so a throw from Process leaves the gift
                    // balance unchanged.
                    Transaction.Process(tl, g.Currency, g.GetTransactionType(), g.Id);
                    g.SetNewBalance(g.AmountRemaining - amount);
                    // Balances are pushed asynchronously through the Task-based SendBalances,
                    // while the gift list is sent synchronously.
                    SendBalances(g.Currency);
                    SendGifts();
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown; the client receives its message text inside
                    // the error.
                    Send(ServerMsg.Error(Error.TransactionError, idGift, string.Format("Error while unlocking gift #{0}. {1}", g.Id, ex.Message)));
                }
            }

        }
   }

    /// <summary>
    /// Plain counters for hands played and won and for chip totals bet and won, with no behaviour
    /// of its own.
    /// </summary>
    public class PlayStatistics
    {
        public int NbHandsPlayed { get; set; }
        public int NbHandsWon { get; set; }
        public Int64 TotalBet { get; set; }
        public Int64 TotalWon { get; set; }
    }
}
