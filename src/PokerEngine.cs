/*
 * Runs a single poker game server: it rebuilds saved state at startup, accepts client connections,
 * and sends each client message to the table, tournament, account or payment code that handles it.
 * Start fixes the startup order: serializers, database wait, templates, recovery of ring tables
 * and tournaments, new instances, then the listeners. Each accepted socket becomes a
 * CommunicationProtocol whose data events go to protocol_OnDataReceive. That method either logs
 * the user in through UserConnect or passes the message to ProcessClientMessage. The shared
 * registries Members, Tables, Tournaments, _templates and _hashSocketToMember link these paths,
 * and a one-minute cleanup timer prunes them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Web.Caching;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using Timer = System.Timers.Timer;

namespace PokerGameServer
{
    public class PokerEngine
    {
        /// <summary>
        /// Threshold for the failed-login counter kept in HttpRuntime.Cache under "IP" plus the
        /// address. UserConnect increments the counter and disconnects at this value, and
        /// AcceptCallback drops new connections from an address whose counter has reached it.
        /// </summary>
        private const int MaxNumberLoginAttempt = 5;
        /// <summary>
        /// Settings key whose value, when non-empty, acts as a shared password: UserConnect creates
        /// any unknown username that logs in with it. The leading underscore also keeps it out of
        /// SendSettings, which skips keys starting with "_".
        /// </summary>
        private const string BotPasswordTag = "_BotPassword";
        /// <summary>
        /// One-shot timer: AutoReset is false and the elapsed handler restarts it in its finally
        /// block, so cleanup passes never overlap even when one takes longer than the interval.
        /// </summary>
        private Timer _tCleanup;
        public ServerStatus Status { get; set; }
        /// <summary>
        /// Static lock taken around every CreateOrUpdateAccount call, so the uniqueness checks and
        /// the account creation of one profile message finish before those of another begin.
        /// </summary>
        private static readonly object LockCreateAccount = new object();
        public static bool TestMode;
        private static PokerEngine _current;
        /// <summary>
        /// Time of the last alert mail. MinValue lets the first exception mail at once; later mails
        /// are throttled to one per two minutes.
        /// </summary>
        private DateTime _lastEmail = DateTime.MinValue;

        public static PokerEngine Current
        {
            get
            {
                // Lazily creates the single instance on first access; the private constructor
                // leaves this property as the only way to obtain an engine.
                return _current ?? (_current = new PokerEngine());
            }
        }

        /// <summary>
        /// Keyed by member id. Entries stay after a socket drops until _tCleanup_Elapsed removes
        /// them five minutes after disconnection. RecoveryRing also fills it for seated players who
        /// are not connected yet, and LoginSuccess replaces the entry when the same id logs in
        /// again.
        /// </summary>
        public readonly ConcurrentDictionary<int, MemberConnection> Members =
            new ConcurrentDictionary<int, MemberConnection>();

        /// <summary>
        /// Keyed by lowercased email and written by ProcessAccountRequestSecurityCode; a newer
        /// request for the same email overwrites the stored connection.
        /// </summary>
        public readonly ConcurrentDictionary<string, MemberConnection> MembersWaitingActivation =
            new ConcurrentDictionary<string, MemberConnection>();

        /// <summary>
        /// Plain Dictionary keyed by IdTemplate and written only by LoadTemplate. A template whose
        /// row becomes deleted stays in it; a row already deleted on first load is never added.
        /// </summary>
        private readonly Dictionary<int, TableTemplate> _templates = new Dictionary<int, TableTemplate>();
        /// <summary>
        /// Keyed by table id; GetTable treats id 0 as "no table" before looking here.
        /// </summary>
        public readonly ConcurrentDictionary<int, Table> Tables = new ConcurrentDictionary<int, Table>();

        /// <summary>
        /// Keyed by tournament id; entries leave through RemoveTournamentAndCreateNewOneIfNeeded,
        /// either immediately for empty completed tournaments or twelve hours after completion.
        /// </summary>
        public readonly ConcurrentDictionary<int, Tournament> Tournaments =
            new ConcurrentDictionary<int, Tournament>();

        /// <summary>
        /// Maps a socket wrapper to its logged-in member. It gets an entry only after a successful
        /// UserConnect and loses it on disconnect, so a missing entry is what marks a connection as
        /// anonymous in protocol_OnDataReceive.
        /// </summary>
        private readonly ConcurrentDictionary<CommunicationProtocol, MemberConnection> _hashSocketToMember =
            new ConcurrentDictionary<CommunicationProtocol, MemberConnection>();

        /// <summary>
        ///     HashSet of all the messages type that doesn't need a member connection
        /// </summary>
        public static readonly HashSet<ClientMsgType> MessageTypeThatRequiredNoConnection = new HashSet<ClientMsgType>
        {
            ClientMsgType.PlayerConnectionWindows,
            ClientMsgType.PlayerConnection,
            ClientMsgType.PlayerLogout,
            ClientMsgType.PlayerChangePassword,
            ClientMsgType.PlayerRequestSecurityCode,
            ClientMsgType.PlayerCheckEmailUniqueness,
            ClientMsgType.PlayerCheckUsernameUniqueness,
            ClientMsgType.PlayerCheckSponsorship
        };

        #region Initialization

        /// <summary>
        /// Private so instances come only through Current.
        /// </summary>
        private PokerEngine()
        {
        }

        public void Start()
        {
            try
            {
                // Handlers are attached first so that any failure in the remaining startup steps
                // is logged and, through ExceptionLog_OnException, mailed.
                AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
                ExceptionLog.OnException += ExceptionLog_OnException;

                Console.WriteLine("Serializer prepared...");
                // Serializers for the persisted tournament and ring-table states are prepared
                // before Recovery reads those states back.
                Serializer.PrepareSerializer<TournamentState>();
                Serializer.PrepareSerializer<RingTableState>();
                Utility.PrepareSerializer();
                // Blocks until the database answers; every later step queries it.
                Sql.WaitForSqlReady();
                // Recovery stays the status while state is rebuilt; Online is set only after all
                // steps below succeed.
                Status = ServerStatus.Recovery;
                Console.WriteLine("Create tables...");
                TableTemplateBase.CreateSitnGoTables();
                Console.WriteLine("Load template...");
                // Templates must be in memory before Recovery, which attaches recovered tables and
                // tournaments to their template and cancels tournaments whose template is gone.
                LoadTemplate();
                Console.WriteLine("Recovery...");
                Recovery();
                Console.WriteLine("Create tournaments...");
                // Runs after recovery, so recovered instances are already registered on their
                // templates when each template decides whether it needs a new one.
                CreateTablesAndTournaments();
                Console.WriteLine("Bindings...");
                // Binds the loopback addresses and then the host's own addresses on the same port.
                // An address that fails to bind, including one present in both lists, is only
                // logged and the others still listen.
                BindIps(Dns.GetHostEntry("localhost").AddressList);
                BindIps(Dns.GetHostEntry(Dns.GetHostName()).AddressList);

                // In Bitcoin mode a missing guid or password returns early. Status then stays
                // Recovery and the cleanup timer, web servers and broadcast thread are not
                // started, while the TCP sockets bound above keep accepting.
                if (Settings.IsBitcoin)
                {
                    if (string.IsNullOrWhiteSpace(Settings.BitcoinGuid))
                    {
                        Console.WriteLine("Missing settings BitcoinGuid");
                        return;
                    }
                    if (string.IsNullOrWhiteSpace(Settings.BitcoinPassword))
                    {
                        Console.WriteLine("Missing settings BitcoinPassword");
                        return;
                    }
                    Console.WriteLine("Process deposits...");
                    // The deposit watcher runs on a thread-pool task, so Start continues without
                    // waiting for it.
                    Task.Factory.StartNew(BitcoinManager.StartWatchThread);
                }

                Status = ServerStatus.Online;
                Console.WriteLine("Online");
                // 60000 ms interval; the first cleanup pass runs one minute after going online.
                _tCleanup = new Timer(60000);
                _tCleanup.AutoReset = false;
                _tCleanup.Elapsed += _tCleanup_Elapsed;
                _tCleanup.Start();
                WebSocketServerAdminRemote.StartWebSocketServer();
                WsServer.StartWebSocketServer();
                HtmlLongPoolingServer.Start();
                BroadcastMessageUtil.StartThread();
            }
            catch (Exception exception)
            {
                ExceptionLog.Log("Error in startup", exception, false);
                // Logged, then rethrown, so the caller of Start sees the startup failure.
                throw;
            }
        }

        private void ExceptionLog_OnException(string msg, Exception ex, bool critical)
        {
            try
            {
                // Throttle window: if the last mail went out at minute 0, an exception at minute
                // 1.5 is dropped and one at minute 2.1 is mailed. The timestamp is set before
                // sending, so a failed send also starts a new window.
                if (_lastEmail.AddMinutes(2) > DateTime.UtcNow)
                    return;
                _lastEmail = DateTime.UtcNow;
                var mail = new SmtpClient("localhost");
                // The body is msg followed directly by the exception message, and the subject
                // depends on the critical flag. Send failures fall into the empty catch, so
                // alerting never throws back into the logger.
                mail.Send("error@" + Settings.DomainName, "alerts@ops.example", critical ? "critical error" : "error", msg + ex.Message);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens one listening TCP socket per address on Settings.PortSocket with the largest
        /// backlog, then starts that socket's accept loop, which AcceptCallback keeps alive.
        /// </summary>
        private void BindIps(IEnumerable<IPAddress> ipAddresses)
        {
            var port = Settings.PortSocket;
            foreach (var address in ipAddresses)
            {
                Socket serverSocket = null;
                try
                {
                    serverSocket = new Socket(address.AddressFamily,
                    SocketType.Stream, ProtocolType.Tcp);
                    // If Bind or Listen throws, the catch closes the half-built socket and moves
                    // on to the next address.
                    serverSocket.Bind(new IPEndPoint(address, port));
                    serverSocket.Listen(int.MaxValue);
                    Console.WriteLine("Listening on IP " + address);
                    serverSocket.BeginAccept(AcceptCallback, serverSocket);
                }
                catch (Exception ex)
                {
                    serverSocket?.Close();
                    Console.WriteLine(string.Format("Cannot bind ip {0} with port {1}: {2}", address, port, ex.Message));
                }
            }

            Console.WriteLine("  on port " + port);
        }

        /// <summary>
        /// Completes one accept, wraps the new socket, and hooks the data and disconnect events
        /// before anything is sent on it. Cache and database work is moved to a task so this
        /// callback returns quickly.
        /// </summary>
        private void AcceptCallback(IAsyncResult result)
        {
            var serverSocket = (Socket)result.AsyncState;
            try
            {
                var protocol = new CommunicationProtocol();
                protocol.SetSocket(serverSocket.EndAccept(result));
                protocol.OnDataReceive += protocol_OnDataReceive;
                protocol.OnDisconnect += protocol_OnDisconnect;

                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        var ip = protocol.IP.ToString();
                        var key = "IP" + ip;
                        // The counter written by UserConnect after failed logins; the cast gives
                        // null when the key is absent or has expired after 15 idle seconds.
                        var ipAttempt = (int?)HttpRuntime.Cache[key];
                        // With MaxNumberLoginAttempt at 5, an address with five recent failures is
                        // sent an error and disconnected before any login is possible.
                        if (ipAttempt != null && ipAttempt >= MaxNumberLoginAttempt)
                        {
                            Console.WriteLine(string.Format("kick connection {0}", ip));
                            // this means much to much attempts, we kick
                            protocol.Send(ServerMsg.Error(Error.UnknownException, "Wait a few minutes before another retry"));
                            protocol.Disconnect(null);
                        }
                        else
                        {
                            Console.WriteLine(string.Format("accept connection {0}", ip));
                            // The first message on an accepted connection carries the server's
                            // current UTC ticks.
                            protocol.Send(new ServerMsg
                            {
                                Type =
                                    ServerMsgType.ServerTickServer,
                                Value = DateTime.UtcNow.Ticks
                            });
                            // The referral recorded for this IP picks a skin. Only a referrer of
                            // type Skin whose cached skin has a non-blank logo URL produces a
                            // ServerSetSkin message.
                            var referral = Tracking.GetReferalOf(string.Format("{0}", ip));
                            var member = Member.Select(referral);
                            if (member != null && member.Type == MemberType.Skin)
                            {
                                var skin = Skin.Cache(member.Id);
                                if (!string.IsNullOrWhiteSpace(skin?.UrlLogo))
                                {
                                    protocol.Send(new ServerMsg { Type = ServerMsgType.ServerSetSkin, Text = skin.UrlLogo });
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        ExceptionLog.Log("Error in connection", exception, false);
                    }
                });
            }
            catch (SocketException e)
            {
                Console.WriteLine("AcceptCallback Socket exception: " + e.SocketErrorCode + e.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e);
            }
            finally
            {
                // Re-arms the accept in finally, so the loop continues after socket errors or
                // exceptions in this callback.
                serverSocket.BeginAccept(AcceptCallback, result.AsyncState);
            }
        }

        /// <summary>
        /// Sends a "Shutting down" chat line to every entry in Members; sockets, timers and tables
        /// are left as they are.
        /// </summary>
        internal void Stop()
        {
            BroadcastMessage(new ServerMsg(ServerMsgType.ChatText)
            {
                Text = "Shutting down"
            });
        }

        /// <summary>
        /// Public and able to run again: the first call fills _templates, and later calls update
        /// templates already in memory and leave the stored objects in place.
        /// </summary>
        public void LoadTemplate()
        {
            Console.WriteLine("Load templates...");
            using (var conn = Sql.GetConnection())
            {
                var cmd = new SqlCommand("select * from tableTemplate", conn);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        var item = new TableTemplate();
                        // Each row becomes a fresh TableTemplate; for a known id the fresh object
                        // is used only to pass its data to the stored template and its instances.
                        item.Hydrate(reader);
                        if (_templates.ContainsKey(item.IdTemplate))
                        {
                            // update
                            var existing = _templates[item.IdTemplate];
                            // The existing object stays in _templates, so tables and tournaments
                            // that refer to it keep the same template.
                            item.CopyData(existing);

                            // update all instances
                            foreach (
                                var tournament in
                                    existing.InstancesTournament.Where(t => !t.Summary.Started)
                                )
                            {
                                // Only tournaments that have not started get the new template
                                // data; running ones keep the values they started with.
                                item.CopyDataToSummary(tournament.Summary);
                            }
                            foreach (var table in existing.InstancesTable)
                            {
                                // Every ring-table instance gets the new data in its summary,
                                // whatever its state.
                                item.CopyDataToSummary(table.SummaryRing);
                            }
                            if (!item.Deleted)
                            {
                                if (existing.Type == TableType.MTT)
                                {
                                    // One next run date is computed from the updated row and given
                                    // to every still-registering MTT instance, so all of them move
                                    // to the same start time.
                                    var newDate = item.CalculateNextDateRunUtc();
                                    foreach (
                                        var tournament in
                                            existing.InstancesTournament.Where(t => t.Summary.Status == TournamentStatus.Registering)
                                    )
                                    {
                                        tournament.SetStartDateTime(newDate);
                                    }
                                }
                            }
                        }
                        else if (!item.Deleted)
                        {
                            _templates.Add(item.IdTemplate, item);
                        }
                    }
            }
            Console.WriteLine("Load templates completed...");
        }

        private void Recovery()
        {
            // Ring tables are recovered before tournaments; both depend on _templates being
            // loaded.
            RecoveryRing();
            RecoveryTournaments();
        }

        private void RecoveryRing()
        {
            Console.WriteLine("Check for recovery ring tables...");

            foreach (var recovery in RingTableState.FindAll())
            {
                var table = Table.ReadRecoveryFromState(recovery);
                // The indexer overwrites any table with the same id. A table whose template is
                // unknown is still kept and initialised, just not attached to a template.
                Tables[table.Id] = table;
                TableTemplate template;
                if (_templates.TryGetValue(table.IdTemplate, out template)) template.AddTableFromRecovery(table);
                table.Init();

                foreach (var player in table.Seats)
                {
                    if (player != null)
                    {
                        // Seated players get their table id back, and each gets a MemberConnection
                        // in Members even though not connected. _tCleanup_Elapsed frees ring seats
                        // only for ids missing from Members, so these seats last until the
                        // five-minute disconnection rule removes the members.
                        player.IdTable = table.Id;
                        if (!Members.ContainsKey(player.Id))
                            Members.TryAdd(player.Id, MemberConnection.SelectInternal(player.Id));
                    }
                }
            }
        }

        private void RecoveryTournaments()
        {
            foreach (var recovery in TournamentState.FindAll())
            {
                var tournament = Tournament.Recovery(recovery);
                // Each tournament is examined under its own LockThread. One of four outcomes
                // applies: already ended in the database, not started and cancellable, not started
                // and resumed, or started and closed.
                lock (tournament.LockThread)
                {
                    Console.WriteLine("   Tournament #" + tournament.Id);
                    // A non-MinValue DateEnd means the database already recorded the end, so only
                    // the persisted state is deleted and nothing else is touched.
                    if (Sql.DbNullToDateTime(Sql.ExecuteScalar("select DateEnd from tournaments where id = " + tournament.Id)) !=
                        DateTime.MinValue)
                    {
                        Console.WriteLine("     Tournament #" + tournament.Id + " already ended");
                        TournamentState.Delete(tournament.Id);
                        continue;
                    }
                    if (!tournament.Summary.Started)
                    {
                        // A Sit and Go that had not started, or any tournament whose start time
                        // has passed, is cancelled rather than resumed.
                        if (tournament.Summary.Type == TableType.SitnGo || tournament.Summary.DateStarting < DateTime.UtcNow)
                        {
                            tournament.Cancel();
                            recovery.Delete();
                        }
                        else
                        {
                            TableTemplate template;
                            if (_templates.TryGetValue(tournament.IdTemplate, out template))
                            {
                                template.AddTournamentFromRecovery(tournament);

                                // they are already charged
                                var amount = tournament.Summary.EntryFeeWithHouseFee;
                                foreach (var player in tournament.RegisteredPlayers.Values)
                                {
                                    // Token entries and free tournaments are skipped. For example,
                                    // a member registered in two resumed tournaments of one
                                    // currency with fees 100 and 50 ends with 150 under that
                                    // member's key.
                                    if (player.EntryWithTokenId == 0 && amount > 0)
                                    {
                                        var key = RecoveryKey(player.Id, tournament.Summary.Currency);
                                        long current;
                                        if (_recoveryMoneyExpectedOnTable.TryGetValue(key, out current))
                                            _recoveryMoneyExpectedOnTable[key] = current + amount;
                                        else
                                            _recoveryMoneyExpectedOnTable.Add(key, amount);
                                    }
                                }
                            }
                            else
                            {
                                // this tournament is not available anymore
                                // we cancel
                                tournament.Cancel();
                                recovery.Delete();
                            }
                        }
                    }
                    else
                    {
                        // tournament was started
                        // we close it
                        TransactionUtil.TournamentEnd(tournament);
                        recovery.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// Totals, per member and currency, the fees already paid for resumed tournaments that have
        /// not started; RecoveryTournaments fills it once during startup.
        /// </summary>
        private readonly Dictionary<string, long> _recoveryMoneyExpectedOnTable = new Dictionary<string, long>();

        private string RecoveryKey(int idMember, Currency currency)
        {
            // Joins id and currency name with a space; member 42 in Bitcoin gives "42 Bitcoin".
            return string.Format("{0} {1}", idMember, currency);
        }

        public void CreateTablesAndTournaments()
        {
            foreach (var template in _templates.Values)
            {
                // Lets each template add instances; called once at startup after recovery.
                template.AddNewInstanceIfNeeded();
            }
        }

        #endregion

        #region Server

        public MemberConnection GetMember(int idMember)
        {
            // Returns null when the member has no entry, which also covers members removed by
            // cleanup.
            MemberConnection o;
            Members.TryGetValue(idMember, out o);
            return o;
        }

        private Table GetTable(int id)
        {
            // Id 0 means the message carries no table, so the dictionary lookup is skipped.
            if (id == 0) return null;
            Table table;
            Tables.TryGetValue(id, out table);
            return table;
        }

        private Tournament GetTournament(int id)
        {
            // Same convention as GetTable: 0 means no tournament.
            if (id == 0)
                return null;
            Tournament tournament;
            Tournaments.TryGetValue(id, out tournament);
            return tournament;
        }

        /// <summary>
        /// Streams a finished hand's JSON log back to the client after several checks. A zero
        /// number, a missing file, or a file still locked (hand in play) each gets its own error.
        /// Private lines are then filtered by role and age.
        /// </summary>
        private void ProcessHandReplayRequest(MemberConnection currentMember, long handRequest)
        {
            if (handRequest == 0)
            {
                currentMember.Send(ServerMsg.Error(Error.HandReplayMissingNumberInRequest, 0,
                    "The hand number is not specified"));
                return;
            }
            var file = Util.GetLogHand(handRequest);
            if (!File.Exists(file))
            {
                currentMember.Send(ServerMsg.Error(Error.HandReplayNotFound, handRequest,
                    string.Format("The hand number #{0} is not found on the server", handRequest)));
                return;
            }
            if (Util.IsFileLocked(file))
            {
                currentMember.Send(ServerMsg.Error(Error.HandReplayStillBeingPlayed, handRequest,
                    string.Format("The hand #{0} is still getting played", handRequest)));
                return;
            }
            bool? hasBeenEnded = null;
            var playerIdsPlaying = new HashSet<int>();
            var msgReplay = new StringBuilder();
            // Each non-blank line is one JSON object; a line that is not valid JSON throws into
            // ProcessClientMessage's catch, which replies with the error text.
            foreach (var line in File.ReadLines(file, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                var jsonLine = JObject.Parse(line);
                // Decided once from the first line. Non-admins always get filtering. A master
                // admin gets every line unfiltered while the hand's first line is under two hours
                // old, and filtered output after that.
                if (hasBeenEnded == null)
                    hasBeenEnded = !currentMember.IsMasterAdmin ||
                                   jsonLine.Value<DateTime>("Date").AddHours(2) < DateTime.UtcNow;
                var msgType = jsonLine.Value<int>("MsgType");
                if (msgType == (int)ServerMsgType.ProfileChange)
                {
                    // ProfileChange lines list the hand's players; the set grows as lines are
                    // read.
                    playerIdsPlaying.Add(jsonLine["PlayerData"].Value<int>("Id"));
                }
                // A non-admin is refused once the HandEnd line is reached if no earlier
                // ProfileChange named them. The partial replay is discarded and only the error is
                // sent.
                if (!currentMember.IsMasterAdmin
                    && msgType == (int)ServerMsgType.HandEnd
                    && !playerIdsPlaying.Contains(currentMember.Id))
                {
                    currentMember.Send(ServerMsg.Error(Error.HandReplayUnauthorized, handRequest,
                        string.Format("You didn't play the hand #{0} and you don't have access to view it", handRequest)));
                    return;
                }
                // The requester's own PrivateCards line is added even when private lines are
                // filtered.
                if (msgType == (int)ServerMsgType.PrivateCards && jsonLine.Value<int>("IdPlayer") == currentMember.Id)
                {
                    msgReplay.AppendLine(line);
                }
                // Example: an admin asking for a hand that started an hour ago gets every line,
                // private ones included; three hours after, private lines are dropped except the
                // admin's own cards.
                if (!hasBeenEnded.Value || !jsonLine.Value<bool>("IsPrivate"))
                {
                    msgReplay.AppendLine(line);
                }
            }
            currentMember.Send(new ServerMsg
            {
                Type = ServerMsgType.HandReplayResponse,
                Value = handRequest,
                Text = msgReplay.ToString()
            });
        }

        /// <summary>
        /// Central dispatcher for client messages, both from logged-in members and from the
        /// temporary id-0 connections created for anonymous requests. Exceptions from any handler
        /// are logged and the message text is sent back as UnknownException.
        /// </summary>
        public void ProcessClientMessage(MemberConnection currentMember, ClientMsg msg)
        {
            try
            {
                // Keep-alive and polling messages do not update the last-activity time; every
                // other type does.
                if (msg.Type != ClientMsgType.PlayerAlive && msg.Type != ClientMsgType.PlayerPoolPlayers &&
                    msg.Type != ClientMsgType.PlayerPoolTable && msg.Type != ClientMsgType.PlayerPoolTables)
                    currentMember.DateLastMessageReceive = DateTime.UtcNow;
                // Resolved once for all cases; each is null when the id is 0 or unknown, and the
                // cases below check that before use.
                var table = GetTable(msg.IdTable);
                var tournament = GetTournament(msg.IdTournement);
                switch (msg.Type)
                {
                    case ClientMsgType.PlayerSetTakeProfitRate:
                        if (table != null)
                            table.PlayStatisticReset(currentMember.Id);
                        break;
                    case ClientMsgType.PlayerTransferError:
                        // Amount comes from Value; the reply echoes it with the error code, and
                        // balances are resent only on success.
                        var errorCode = Transaction.TDSTransfer(currentMember.Id, msg.Value);
                        currentMember.Send(new ServerMsg
                        {
                            Type = ServerMsgType.PlayerTransferError,
                            Value = msg.Value,
                            ErrorCode = errorCode
                        });
                        if (errorCode == Error.Success)
                            currentMember.SendBalances();
                        break;
                    // Builds a TDSTransfer only to compute the retained part of Value and reply
                    // with it; no transfer call is made here.
                    case ClientMsgType.PlayerTransferCalc:
                        var tds = new TDSTransfer();
                        tds.IdMember = currentMember.Id;
                        tds.AmountTransfer = msg.Value;
                        tds.ComputeRetainedAmount();

                        currentMember.Send(new ServerMsg
                        {
                            Type = ServerMsgType.PlayerTransferCalc,
                            Value = msg.Value,
                            Value2 = tds.AmountRetained
                        });
                        break;
                    case ClientMsgType.PlayerCheckSponsorship:
                        var userName = msg.Str1;
                        var member = Member.Select(userName);
                        string errorResponse = null;
                        int response = 0;
                        // Reply codes in Value: 0 not found, -1 locked, -2 a plain player account,
                        // 1 an account that can sponsor, with an error text for all but 1.
                        if (member == null)
                        {
                            response = 0;
                            errorResponse = "Not found";
                        }
                        else if (member.IsLocked)
                        {
                            response = -1;
                            errorResponse = "Account is locked";
                        }
                        else if (member.Type == MemberType.Player)
                        {
                            response = -2;
                            errorResponse = "Account is not an agent";
                        }
                        else
                        {
                            response = 1;
                        }
                        currentMember.Send(new ServerMsg
                        {
                            Type = ServerMsgType.PlayerUsernameExist,
                            Value = response,
                            Text = errorResponse
                        });
                        break;
                    case ClientMsgType.PlayerReplayHand:
                        ProcessHandReplayRequest(currentMember, msg.Value);
                        break;
                    case ClientMsgType.PlayerRequestWithdraw:
                        ProcessWithdrawRequest(msg, currentMember);
                        break;
                    case ClientMsgType.PlayerAlive:
                        // Value2 is echoed unchanged next to the server's UTC ticks.
                        currentMember.Send(new ServerMsg { Type = ServerMsgType.ServerAlive, Value = DateTime.UtcNow.Ticks, Value2 = msg.Value2});
                        break;
                    case ClientMsgType.PlayerConnectionWindows:
                        // A reinstall prompt is sent when Str3 is blank, or when the ticks in
                        // Value, read as UTC, fall before Settings.ReinstallDate. Settings are
                        // sent in every case.
                        var reinstall = string.IsNullOrWhiteSpace(msg.Str3);
                        if (!reinstall)
                        {
                            var d = Settings.ReinstallDate;
                            if (d != null)
                            {
                                var old = new DateTime(msg.Value, DateTimeKind.Utc);
                                if (old < d)
                                {
                                    reinstall = true;
                                }
                            }
                        }
                        if (reinstall)
                        {
                            currentMember.Send(new ServerMsg
                            {
                                Type = ServerMsgType.PlayerConnectionReinstall,
                                Text = Settings.Get("ReinstallUrl", null)
                            });
                        }
                        SendSettings(currentMember);
                        break;
                    case ClientMsgType.PlayerGiftUnlock:
                        // Value is narrowed to int for the first argument; Value2 passes
                        // unchanged.
                        currentMember.GiftUnlock((int)msg.Value, msg.Value2);
                        break;
                    case ClientMsgType.PlayerMttViewCloseTable:
                        // Value2 non-zero opens the tournament view and zero closes it; Str1
                        // carries the tournament password.
                        ProcessMttView(msg.IdTournement, msg.Value2 != 0, msg.Str1, currentMember);
                        break;
                    case ClientMsgType.PlayerMttRegister:
                        // Value2 non-zero registers and zero unregisters.
                        ProcessMttRegister(msg.IdTournement, msg.Value2 != 0, currentMember);
                        break;
                    case ClientMsgType.PlayerPayBBToPlayNow:
                        if (table != null)
                        {
                            var p = table.GetPlayer(currentMember.Id);
                            if (p != null)
                                p.AgreeToPayBBToPlayNow = msg.Value == 0;
                        }
                        break;
                    case ClientMsgType.PlayerSitOut:
                        if (table != null)
                        {
                            var p = table.GetPlayer(currentMember.Id);
                            if (p != null)
                                p.SitOutNextBb = msg.Value != 0;
                        }
                        break;
                    case ClientMsgType.PlayerChangeTwiceStatus:
                        // Table id 0 changes the member-wide run-it-twice preference and resends
                        // the profile. Otherwise only the seated player changes, and the table
                        // hears about it. An unknown table returns with no reply.
                        if (msg.IdTable == 0)
                        {
                            currentMember.SetRunItTwice(msg.Value == 1);
                            currentMember.Send(currentMember.Profile);
                        }
                        else
                        {
                            if (table == null) return;
                            var p = table.GetPlayer(currentMember.Id);
                            if (p != null)
                            {
                                p.RunItTwice = msg.Value == 1;
                                table.BroadcastMessage(new ServerMsg(ServerMsgType.RunItTwiceChanged,
                                    p.Id, msg.Value, 0)
                                {
                                    IdTable = msg.IdTable
                                });
                            }
                        }
                        break;
                    case ClientMsgType.PlayerWaitingReserveRequest:
                        if (table != null)
                            table.UpdateWaitingList(currentMember.Id, msg.Value2 == 1, false);
                        break;
                    case ClientMsgType.PlayerPoolPlayers:
                        // Example: Members {1,2,3,4}, member 2 registered in an active tournament,
                        // member 3 playing a ring table. The reply is total 4, table 1, tournament
                        // 1, lobby 2. A member in both a table and a tournament is counted in
                        // each, so the parts can exceed the total.
                        var inTournament = new HashSet<int>();
                        foreach (var t in Tournaments.Values.Where(t => t.Summary.Status == TournamentStatus.IsActive || t.Summary.Status == TournamentStatus.Registering))
                        {
                            inTournament.UnionWith(t.RegisteredPlayers.Keys.Intersect(Members.Keys));
                        }
                        var intable = new HashSet<int>();
                        foreach (var t in Tables.Values.Where(t => t.Type == TableType.Ring))
                        {
                            intable.UnionWith(t.PlayersPlaying.Select(p => p.Id).Intersect(Members.Keys));
                        }
                        // Members still holds disconnected members for up to five minutes, so they
                        // count as online and in the lobby until cleanup removes them.
                        var inlobby = new HashSet<int>(Members.Keys);
                        inlobby.ExceptWith(inTournament);
                        inlobby.ExceptWith(intable);
                        currentMember.Send(ServerMsg.StatsPlayerOnlineResponse(
                            Members.Count, intable.Count, inTournament.Count, inlobby.Count));
                        break;
                    case ClientMsgType.PlayerTeller:
                        Gateway.NetTeller(msg, currentMember);
                        break;
                    case ClientMsgType.PlayerLogout:
                        if (currentMember.IsConnected)
                        {
                            // The graceful flag is set before Disconnect so it is already visible
                            // while the disconnect runs.
                            currentMember.UserGracefullyDisconnect = true;
                            currentMember.Disconnect();
                        }
                        break;
                    case ClientMsgType.PlayerPoolTables:
                        // Value, Value2 and Value3 carry the currency, the refresh flags and the
                        // seat filter as integers.
                        GetTables((Currency)(int)msg.Value, (RefreshTableOption)(int)msg.Value2,
                            (NumberOfSeats)(int)msg.Value3, currentMember);
                        break;
                    case ClientMsgType.PlayerPoolTable:
                        if (table != null)
                            currentMember.Send(table.SummaryRing);
                        break;
                    case ClientMsgType.PlayerPoolTourney:
                        // An unknown tournament gets an explicit error, whereas PlayerPoolTable
                        // above stays silent for an unknown table.
                        if (tournament != null)
                            currentMember.Send(tournament.Summary);
                        else
                            currentMember.Send(ServerMsg.ErrorTournament(Error.TournamentUnknown, msg.IdTournement));
                        break;
                    case ClientMsgType.PlayerMyTable:
                        if (table == null)
                        {
                            currentMember.Send(ServerMsg.Error(Error.TableUnknown, msg.IdTable, "Table no longer exist"));
                            return;
                        }
                        table.SendTableInfoToMember(currentMember);
                        break;
                    case ClientMsgType.PlayerChat:
                        Chat(msg.IdTable, msg.Str1, currentMember);
                        break;
                    case ClientMsgType.PlayerJoinTable:
                        JoinTable(msg.IdTable, msg.Str1, currentMember);
                        break;
                    case ClientMsgType.PlayerLeaveTable:
                        LeaveTable(msg.IdTable, currentMember);
                        break;
                    case ClientMsgType.PlayerPassword:
                        // Plain string comparison, answering 1 or 0. A table id takes precedence
                        // over a tournament id, and no reply is sent when neither resolves.
                        if (table != null)
                            currentMember.Send(new ServerMsg
                            {
                                Type = ServerMsgType.PasswordResult,
                                Value = table.SummaryRing.Password == msg.Str1 ? 1 : 0
                            });
                        else if (tournament != null)
                            currentMember.Send(new ServerMsg
                            {
                                Type = ServerMsgType.PasswordResult,
                                Value = tournament.Summary.Password == msg.Str1 ? 1 : 0
                            });
                        break;
                    case ClientMsgType.PlayerTakeSeat:
                        // Seat position travels in Value2.
                        TakeSeatRing(msg.IdTable, (int)msg.Value2, currentMember);
                        break;
                    case ClientMsgType.PlayerStatus:
                        ChangeStatus(msg.IdTable, (PlayerStatus)(int)msg.Value2, currentMember);
                        break;
                    case ClientMsgType.PlayerBuyRebuy:
                        if (table != null)
                        {
                            // Tournament tables and ring tables buy chips through different paths;
                            // Value2 is the amount in both.
                            if (table.IsTournament)
                            {
                                table.TournamentBuyChips(msg.Value2, currentMember);
                            }
                            else
                            {
                                table.BuyChipsRing(table.GetPlayer(currentMember.Id), msg.Value2, currentMember, TransactionLineType.BuyInChips);
                            }
                        }
                        break;
                    case ClientMsgType.PlayerBid:
                        // The hand number must equal the table's current one, so a bid sent for a
                        // hand that has already ended is dropped without reply.
                        if (table != null && table.HandNumber == msg.HandNumber)
                            table.Bid(currentMember, msg.Value2);
                        break;
                    case ClientMsgType.AdminMessage:
                        // Admin commands are ignored silently for everyone but master admins.
                        if (currentMember.IsMasterAdmin)
                            ProcessAdminMessage(msg);
                        break;
                    case ClientMsgType.PlayerMuck:
                        if (table != null && table.HandNumber == msg.HandNumber)
                        {
                            table.Muck(currentMember, msg.Value2 == 1);
                        }
                        break;
                    case ClientMsgType.PlayerCheckUsernameUniqueness:
                        // The current profile is passed along so the check can take the member's
                        // own account into account.
                        currentMember.Send(ServerMsg.UsernameUniqueness(msg.Str1,
                            MemberUtil.UsernameUniqueness(msg.Str1, currentMember.Profile)));
                        break;
                    case ClientMsgType.PlayerCheckEmailUniqueness:
                        currentMember.Send(ServerMsg.EmailUniqueness(msg.Str1,
                            MemberUtil.EmailUniqueness(msg.Str1, currentMember.Profile)));
                        break;
                    case ClientMsgType.PlayerRequestSecurityCode:
                        ProcessAccountRequestSecurityCode(msg.Str1, currentMember);
                        break;
                    case ClientMsgType.PlayerChangePassword:
                        ProcessAccountChangePassword(msg.Str1, msg.Str2, currentMember);
                        break;
                    case ClientMsgType.PlayerRequestPlayMoney:
                        var balance = currentMember.Balance(Currency.HideCurrency, AccountType.Normal);
                        var requiredPlayMoney = Settings.PlayMoneyGiven;
                        // Tops the normal play-money balance up to PlayMoneyGiven: with 10000
                        // configured and 2500 held, 7500 is deposited; at 10000 or more nothing
                        // happens.
                        if (balance < requiredPlayMoney)
                        {
                            TransferExternal.Deposit(currentMember, requiredPlayMoney - balance, Currency.HideCurrency,
                                string.Empty,
                                "freemoney");
                            currentMember.SendBalances();
                        }
                        break;
                    case ClientMsgType.PlayerSendMoney:
                        var toMember = Member.Select(msg.Str1);
                        var error = 0;
                        string errorResponse1 = null;
                        if (toMember == null)
                        {
                            error = (int)Error.UsernameNotFound;
                            errorResponse1 = string.Format("User {0} is not found", msg.Str1);
                        }
                        else
                        {
                            try
                            {
                                var currencySel = (Currency)(int)msg.Value2;
                                // The daily limit applies only between two player accounts; a
                                // transfer involving an agent or skin account skips it.
                                if (currentMember.Type == MemberType.Player &&
                                    toMember.Type == MemberType.Player)
                                {
                                    var limitP2P = Settings.TransferP2PDailyLimit;
                                    // A limit of 0 disables player transfers, a negative limit
                                    // means no limit, and a positive one caps the last 24 hours.
                                    if (limitP2P == 0)
                                    {
                                        currentMember.Send(ServerMsg.Error(Error.TransferDisabled, "Transfer between player has been disabled"));
                                        return;
                                    }
                                    if (limitP2P > 0)
                                    {
                                        var transfers = Transfer.Find(currencySel, currentMember.Id, DateTime.UtcNow.AddDays(-1), null, 0);
                                        // Transfers to super agents do not count towards the cap.
                                        var amountSentToday = transfers.Where(t => t.IdMemberFrom == currentMember.Id && !Settings.IsSuperAgent(t.IdMemberTo)).Sum(t => t.Amount);
                                        // Example with limit 1000 and 800 already sent: 300 more
                                        // is refused (1100 > 1000), 200 is allowed (exactly 1000).
                                        // The refusal carries the limit in Value2 and the sent
                                        // amount in Value3, and no TransferError reply follows.
                                        if (amountSentToday + msg.Value > limitP2P)
                                        {
                                            var errorTransferMsg = string.Format("There is a limit of {0} per day and you already send {1}.",
                                                Formatting.FormatNumberWithUnit(limitP2P, currencySel, FormatingMode.WithXXX),
                                                Formatting.FormatNumberWithUnit(amountSentToday, currencySel, FormatingMode.WithoutUnit)
                                                );
                                            var errorMsg = ServerMsg.Error(Error.TransferDailyLimit, errorTransferMsg);
                                            errorMsg.Value2 = limitP2P;
                                            errorMsg.Value3 = amountSentToday;
                                            currentMember.Send(errorMsg);
                                            return;
                                        }
                                    }
                                }

                                // Str2 is passed as the transfer's text. Both sides get fresh
                                // balances, the receiver only if present in Members.
                                Transaction.Transfer(currentMember, toMember, msg.Value, currencySel, msg.Str2);
                                currentMember.SendBalances(currencySel);
                                var toMemberConnection = GetMember(toMember.Id);
                                if (toMemberConnection != null)
                                    toMemberConnection.SendBalances(currencySel);
                            }
                            catch (Exception exception)
                            {
                                // A failing transfer is reported in the TransferError reply rather
                                // than through the outer catch.
                                error = (int)Error.UnknownException;
                                errorResponse1 = exception.Message;
                            }
                        }
                        currentMember.Send(new ServerMsg
                        {
                            Type = ServerMsgType.TransferError,
                            Value = error,
                            Text = errorResponse1
                        });
                        break;
                    case ClientMsgType.PlayerSetAutoReload:
                        if (table != null)
                            ProcessSetAutoReload(table, msg.Value2 == 1, currentMember);
                        break;
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("error in processing message from client", ex, false);
                currentMember.Send(ServerMsg.Error(Error.UnknownException, ex.Message));
            }
        }

        // ReSharper disable once InconsistentNaming
        private void protocol_OnDataReceive(CustomMessageType msgType, object data, CommunicationProtocol protocol,
            int size)
        {
            // Entry point for every decoded message from a socket. Client messages from sockets
            // that are not logged in are refused unless their type is listed in
            // MessageTypeThatRequiredNoConnection. Allowed ones run with a temporary id-0
            // MemberConnection that is not stored anywhere.
            try
            {
                MemberConnection member;
                _hashSocketToMember.TryGetValue(protocol, out member);
                if (msgType == CustomMessageType.ClientMsg)
                {
                    var msg = data as ClientMsg;
                    if (member == null && !MessageTypeThatRequiredNoConnection.Contains(msg.Type))
                    {
                        protocol.Send(ServerMsg.Error(Error.NeedToLog,
                            string.Format("You need to log before doing a {0} request", msg.Type)));
                        return;
                    }
                    if (member == null)
                        member = MemberConnection.Select(0, protocol);
                    // Login messages carry user in Str1, password in Str2 and computer name in
                    // Str3; they go straight to UserConnect and never reach the dispatcher.
                    if (msg.Type == ClientMsgType.PlayerConnection)
                    {
                        UserConnect(msg.Str1, msg.Str2, msg.Str3, protocol);
                    }
                    else
                    {
                        if (msg.Type == ClientMsgType.PlayerConnectionWindows)
                            protocol.Version = msg.Str3;
                        ProcessClientMessage(member, msg);
                    }
                }
                else if (msgType == CustomMessageType.Profile)
                {
                    if (member == null)
                        member = MemberConnection.Select(0, protocol);
                    // Profile messages create or update accounts one at a time under the static
                    // lock; other data types fall through without action.
                    lock (LockCreateAccount)
                    {
                        CreateOrUpdateAccount(data as MemberProfile, member);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("OnDataReceive", ex, false);
            }
        }

        private void protocol_OnDisconnect(Exception ex, CommunicationProtocol protocol)
        {
            MemberConnection member;
            // Only the socket mapping is dropped here; the member stays in Members, marked
            // disconnected, until the timed cleanup.
            _hashSocketToMember.TryRemove(protocol, out member);
        }

        private void ProcessWithdrawRequest(ClientMsg msg, MemberConnection currentMember)
        {
            // Only the Bitcoin currency is accepted; the amount is in Value and the destination in
            // Str1.
            var curToWithdraw = (Currency)(int)msg.Value2;
            var errorWithdraw = " internal error";
            var result = 0L;
            if (curToWithdraw != Currency.Bitcoin)
            {
                errorWithdraw = "Currency not supported for withdraw";

            }
            else
            {
                try
                {
                    // errorWithdraw goes in by ref with a default text, so the reply carries
                    // whatever text the manager leaves, or the exception message.
                    result = BitcoinManager.WithdrawAndSendMoneyToBitcoin(currentMember, msg.Value, msg.Str1, ref errorWithdraw);
                }
                catch (Exception ex)
                {
                    errorWithdraw = ex.Message;
                }
            }
            currentMember.Send(new ServerMsg
            {
                Type = ServerMsgType.WithdrawCompleted,
                Value = result,
                Text = errorWithdraw
            });
            // A positive result means money left the account, so only then is the balance for that
            // currency resent.
            if (result > 0)
                currentMember.SendBalances(curToWithdraw);
        }

        public void SendSettings(MemberConnection member, string skinName = null)
        {
            // A skin member selects its own skin and any other member selects its IdSkin; a blank
            // or unknown name leaves 0.
            var idSkinRequested = 0;
            if (!string.IsNullOrWhiteSpace(skinName))
            {
                var s = Member.Select(skinName);
                if (s != null)
                {
                    idSkinRequested = s.Type == MemberType.Skin ? s.Id : s.IdSkin;
                }
            }
            var houseSkin = Skin.Cache(Settings.HouseId);
            var requestedSkin = Skin.Cache(idSkinRequested);
            var all = new Dictionary<string, string>();
            foreach (var kvp in Settings.All)
            {
                // Settings whose key starts with "_" are withheld from clients.
                if (!kvp.Key.StartsWith("_"))
                    all.Add(kvp.Key, kvp.Value);
            }

            // Each skin field uses the requested skin's value when non-blank and falls back to the
            // house skin otherwise, one field at a time.
            if (!string.IsNullOrWhiteSpace(requestedSkin?.Banner1)) all["Banner1"] = requestedSkin.Banner1; else all["Banner1"] = houseSkin.Banner1;
            if (!string.IsNullOrWhiteSpace(requestedSkin?.Banner2)) all["Banner2"] = requestedSkin.Banner2; else all["Banner2"] = houseSkin.Banner2;
            if (!string.IsNullOrWhiteSpace(requestedSkin?.BannerMobile)) all["BannerMobile"] = requestedSkin.BannerMobile; else all["BannerMobile"] = houseSkin.BannerMobile;
            if (!string.IsNullOrWhiteSpace(requestedSkin?.AddText)) all["AddText"] = requestedSkin.AddText; else all["AddText"] = houseSkin.AddText;
            if (!string.IsNullOrWhiteSpace(requestedSkin?.AddLink)) all["AddLink"] = requestedSkin.AddLink; else all["AddLink"] = houseSkin.AddLink;
            if (!string.IsNullOrWhiteSpace(requestedSkin?.AddTextTournaments)) all["AddTextTournaments"] = requestedSkin.AddTextTournaments; else all["AddTextTournaments"] = houseSkin.AddTextTournaments;
            if(!string.IsNullOrWhiteSpace(requestedSkin?.Welcome)) all["Welcome"] = requestedSkin.Welcome; else all["Welcome"] = houseSkin.Welcome;
            if (!string.IsNullOrWhiteSpace(requestedSkin?.UrlLiveChat)) all["UrlLiveChat"] = requestedSkin.UrlLiveChat; else all["UrlLiveChat"] = houseSkin.UrlLiveChat;
            if (!string.IsNullOrWhiteSpace(requestedSkin?.UrlTOS)) all["UrlTOS"] = requestedSkin.UrlTOS; else all["UrlTOS"] = houseSkin.UrlTOS;
            if (!string.IsNullOrWhiteSpace(requestedSkin?.UrlWithdrawal)) all["UrlWithdrawal"] = requestedSkin.UrlWithdrawal; else all["UrlWithdrawal"] = houseSkin.UrlWithdrawal;
            if (!string.IsNullOrWhiteSpace(requestedSkin?.UrlDeposit)) all["UrlDeposit"] = requestedSkin.UrlDeposit; else all["UrlDeposit"] = houseSkin.UrlDeposit;
            // The popup fields are chosen as one group, keyed on PopupBannerUrl, so title, text
            // and expiry never mix values from two skins.
            if (!string.IsNullOrWhiteSpace(requestedSkin?.PopupBannerUrl))
            {
                all["PopupBannerUrl"] = requestedSkin.PopupBannerUrl;
                all["PopupDescription"] = requestedSkin.PopupDescription;
                all["PopupTitle"] = requestedSkin.PopupTitle;
                all["PopupIdTournament"] = requestedSkin.PopupIdTournament.ToString();
                // Expiry is sent twice, as .NET ticks and as Unix time, from the same date.
                all["PopupExpiration"] = requestedSkin.PopupExpiration.Ticks.ToString();
                all["PopupExpirationDate"] = Utility.DateTimeToUnixTime(requestedSkin.PopupExpiration).ToString();
            }
            else
            {
                all["PopupBannerUrl"] = houseSkin.PopupBannerUrl;
                all["PopupDescription"] = houseSkin.PopupDescription;
                all["PopupTitle"] = houseSkin.PopupTitle;
                all["PopupIdTournament"] = houseSkin.PopupIdTournament.ToString();
                all["PopupExpiration"] = houseSkin.PopupExpiration.Ticks.ToString();
                all["PopupExpirationDate"] = Utility.DateTimeToUnixTime(houseSkin.PopupExpiration).ToString();
            }
            member.Send(all);
        }

        private void ProcessMttView(int idTournament, bool view, string password, MemberConnection member)
        {
            var tournament = GetTournament(idTournament);
            if (tournament == null)
            {
                member.Send(ServerMsg.ErrorTournament(Error.TournamentUnknown, idTournament));
                return;
            }
            if (view)
            {
                // The password is checked only when the tournament has one.
                if (tournament.Summary.HasPassword && tournament.Summary.Password != password)
                {
                    member.Send(ServerMsg.ErrorTournament(Error.TournamentWrongPassword, tournament.Id));
                    return;
                }
                // The indexer replaces any earlier viewer entry for this member, so repeated view
                // requests keep one entry.
                tournament.Viewers[member.Id] = member;
                tournament.SendMttDataToMember(member);
            }
            else
            {
                MemberConnection o;
                tournament.Viewers.TryRemove(member.Id, out o);
            }
        }

        private void ProcessMttRegister(int idTournament, bool register, MemberConnection member)
        {
            if (member == null) return;
            var mtt = GetTournament(idTournament);
            if (mtt == null)
            {
                member.Send(ServerMsg.ErrorTournament(Error.TournamentUnknown, idTournament));
                return;
            }
            Gift gift = null;
            if (register && mtt.Summary.EntryFeeWithHouseFee != 0)
            {
                // For a paid registration, the first gift in the tournament's currency whose
                // remaining amount equals the fee is used. With a fee of 110, a gift holding 110
                // qualifies and one holding 100 does not.
                gift =
                    GiftEx.Find(member.Id).FirstOrDefault(
                        g => g.Currency == mtt.Summary.Currency && g.AmountRemaining == mtt.Summary.EntryFeeWithHouseFee);
            }
            // Registration changes and the state backup run together under the tournament's lock,
            // so the stored state matches the registrations.
            lock (mtt.LockThread)
            {
                if (register)
                    mtt.RegisterMember(member, gift);
                else
                    mtt.UnRegisterMember(member, TransactionLineType.RefundTournamentTicket);
                mtt.BackupCreate();
            }
        }

        private void ProcessSetAutoReload(Table t, bool autoReload, MemberConnection member)
        {
            var p = t.GetPlayer(member.Id);
            if (p == null)
            {
                member.Send(ServerMsg.Error(Error.UnknownException, "AutoReload - Cannot find your player at table"));
                return;
            }
            // Only the caller's own seat is changed; without a seat the caller gets an error.
            p.AutoReload = autoReload;
        }

        /// <summary>
        /// The dispatcher passes Str1 as newPassword and Str2 as oldPassword. A connection with id
        /// 0 is refused before any password check.
        /// </summary>
        private static void ProcessAccountChangePassword(string newPassword, string oldPassword,
            MemberConnection member)
        {
            if (member.Id == 0)
            {
                member.Send(ServerMsg.AccountChangePasswordResponse(false));
                return;
            }
            if (!member.CheckPassword(oldPassword))
            {
                member.Send(ServerMsg.Error(Error.PasswordWrong, null));
                return;
            }
            member.SetPassword(newPassword);
            member.Send(ServerMsg.AccountChangePasswordResponse(true));
        }

        private void ProcessAccountRequestSecurityCode(string email, MemberConnection member)
        {
            // Lowercased so lookup and the MembersWaitingActivation key use one form.
            email = email.ToLower();
            var owner = Member.Select(email);
            if (owner == null)
            {
                member.Send(ServerMsg.AccountSecurityCodeVerified(false, "Account not found"));
                return;
            }
            string securityCode;
            if (Member.SetSecurityCode(email, out securityCode))
            {
				string response;
                // A non-activated account gets the activation mail and an activated one gets the
                // lost-password mail; only a failed send produces a reply here.
                if (!owner.Profile.Activation)
                {
                    if (Email.SendMailActivation(owner, securityCode, out response) != SendMailStatus.EmailWillBeSent)
                    {
                        member.Send(ServerMsg.Error(Error.MailSendFailed, response));
                    }
                }
                else
                    if (Email.SendMailLostPassword(owner, securityCode, out response) != SendMailStatus.EmailWillBeSent)
                {
                    member.Send(ServerMsg.Error(Error.MailSendFailed, response));
                }
                       
            
            }

            // Reached for every known email, including when SetSecurityCode returns false.
            MembersWaitingActivation[email] = member;
        }

        private void CreateOrUpdateAccount(MemberProfile profile, MemberConnection currentMember)
        {
            try
            {
            profile.Username = profile.Username.Trim();
                // Trimmed before the uniqueness checks so surrounding spaces cannot make a
                // duplicate look new.
                profile.Email = profile.Email.Trim();
                MemberProfile existingProfile = null;
                // A logged-in connection passes its own profile to the checks; an anonymous one
                // passes null.
                if (currentMember.Id != 0)
                    existingProfile = currentMember.Profile;
                if (!MemberUtil.EmailUniqueness(profile.Email, existingProfile))
                {
                    currentMember.Send(ServerMsg.Error(Error.MailAlreadyUsed, null));
                    return;
                }
                if (!MemberUtil.UsernameUniqueness(profile.Username, existingProfile))
                {
                    currentMember.Send(ServerMsg.Error(Error.UsernameNotUnique, null));
                    return;
                }
                // A non-zero profile id means an update, allowed only when the submitted password
                // matches the connection's member.
                if (profile.Id != 0)
                {
                    if (currentMember.CheckPassword(profile.Password))
                    {
                        currentMember.UpdateProfile(profile);
                        currentMember.Send(currentMember.Profile);
                        currentMember.Send(ServerMsg.AccountUpdateResponse(true, null));
                    }
                    else
                    {
                        currentMember.Send(ServerMsg.AccountUpdateResponse(false, "password not matching"));
                    }
                }
                else
                {
                    string error;
                    // New accounts record the connection's IP; on failure the error text from
                    // CreateAccount is returned.
                    var member = Member.CreateAccount(profile, currentMember.IP.ToString(), out error);
                    if (member == null)
                    {
                        currentMember.Send(ServerMsg.AccountUpdateResponse(false, error));
                        return;
                    }
                    // Starts at the new member's parent, so the new account's own count is not
                    // raised.
                    AddReferralToUserAndItsParents(member.IdParent);
                }
            }
            catch (Exception exception)
            {
                ExceptionLog.Log("CreateOrUpdateAccount " + profile.Email, exception, false);
                currentMember.Send(ServerMsg.Error(Error.UnknownException, exception.Message));
            }
        }

        private void AddReferralToUserAndItsParents(int id)
        {
            using (var connection = Sql.GetConnection())
            {
                // Each pass raises NbReferals of one member and reads its parent. Example: parent
                // 7 whose parent is 3 whose parent is 0 raises 7 and 3, then stops. The do-while
                // runs at least once, even when called with 0.
                do
                {
                    var cmd =
                        new SqlCommand(
                            "update member set NbReferals = NbReferals + 1 where id = @pId; select idparent from member where id = @pId", connection);
                    cmd.Parameters.Add("@pId", SqlDbType.Int).Value = id;
                    id = Sql.DbNullToInt(cmd.ExecuteScalar());
                } while (id != 0);
            }
        }

        private void ProcessAdminMessage(ClientMsg msg)
        {
            // Value carries a server message type as a number; only the shutdown notice and the
            // free-text admin message are handled.
            if (msg.Value == (long)ServerMsgType.AdminShuttingDown)
            {
                BroadcastMessage(ServerMsgUtil.ShutDown("Server is shutting down"));
            }
            else if (msg.Value == (long)ServerMsgType.AdminMsg)
            {
                BroadcastMessage(ServerMsgUtil.AdminMsg(msg.Str1));
            }
        }

        public int BroadcastMessage(ServerMsg msg)
        {
            // Sends to every entry, disconnected ones included, and returns how many Send calls
            // returned true.
            return Members.Values.Count(member => member.Send(msg));
        }

        private void UserConnect(string usernameOrEmail, string password, string computerNameOrDisplayName, CommunicationProtocol protocol)
        {
            var error = Error.UnknownException;
            var botPassword = Settings.Get(BotPasswordTag);
            // With the bot password configured and given, an unknown username is created on the
            // spot, activated, and given that password. The normal login below then runs for it.
            if (!string.IsNullOrEmpty(botPassword) && password == botPassword && Member.Select(usernameOrEmail) == null)
            {
                string error1;
                Member.CreateAccount(new MemberProfile() { Username = usernameOrEmail, Activation = true, Email = usernameOrEmail + "@example.com" }, protocol.IP.ToString(), out error1);
                Member.Select(usernameOrEmail).SetPassword(botPassword);
            }

            var ip = protocol.IP.ToString();
            // Blocks are checked by IP and then by computer name before credentials are tried.
            if (AutoBlocking.IsBlocked(AutoBlocking.Vault.IpGame, ip))
            {
                protocol.Send(ServerMsg.Error(Error.AutoBlocked, null));
                return;
            }
            if (AutoBlocking.IsBlocked(AutoBlocking.Vault.MacGame, computerNameOrDisplayName))
            {
                protocol.Send(ServerMsg.Error(Error.AutoBlocked, null));
                return;
            }
            var member = Member.Login(usernameOrEmail, password, ip, computerNameOrDisplayName, Member.LoginSource.PlayerGame, protocol.Version, ref error);
            if (member != null)
            {
                var idPlayer = member.Id;
                var memberConnecting = MemberConnection.Select(idPlayer, protocol);
                memberConnecting.ComputerName = computerNameOrDisplayName;

                // The mapping is written before LoginSuccess so later messages on this socket
                // already resolve to the member.
                _hashSocketToMember[protocol] = memberConnecting;
                LoginSuccess(memberConnecting);
                Console.WriteLine("User connected {0}", memberConnecting);
                foreach (var tournament in Tournaments.Values)
                {
                    Player p;
                    // After login, the member gets summaries of active tournaments where they
                    // still hold chips and of ring tables where they hold a seat.
                    if (tournament.Summary.Status == TournamentStatus.IsActive &&
                        tournament.RegisteredPlayers.TryGetValue(idPlayer, out p) && p.Money > 0)
                        memberConnecting.Send(tournament.Summary);
                }

                foreach (var table in Tables.Values)
                {
                    if (table.Type == TableType.Ring)
                    {
                        if (table.Seats.Any(s => s != null && s.Id == idPlayer))
                            memberConnecting.Send(table.SummaryRing);
                    }
                }
            }
            else
            {
                Console.WriteLine(string.Format("failed login for {0} from {1}", usernameOrEmail, ip));
                protocol.Send(ServerMsg.Error(error, null));
                // Only a wrong password feeds the blocking store. If that report triggers a block,
                // the IP counter below is skipped.
                if (error == Error.PasswordNoMatchingUsername)
                {
                    // incorrect password 
                    if (AutoBlocking.ReportEntry(AutoBlocking.Vault.IpGame, ip, usernameOrEmail))
                    {
                        protocol.Send(ServerMsg.Error(Error.AutoBlocked, null));
                        return;
                    }
                    if (AutoBlocking.ReportEntry(AutoBlocking.Vault.MacGame, computerNameOrDisplayName, usernameOrEmail))
                    {
                        protocol.Send(ServerMsg.Error(Error.AutoBlocked, null));
                        return;
                    }
                }
                if (Settings.BlockedOnFailedLogin)
                {
                    var key = "IP" + ip;
                    var ipAttempt = (int?)HttpRuntime.Cache[key];
                    // Cache.Add does not replace an existing key, so the old entry is removed
                    // before the incremented count is added. Each add restarts the 15-second
                    // sliding expiry.
                    if (ipAttempt == null)
                        ipAttempt = 1;
                    else
                    {
                        ipAttempt = ipAttempt + 1;
                        HttpRuntime.Cache.Remove(key);
                    }
                    HttpRuntime.Cache.Add(key,
                        ipAttempt, // item
                        null, // dependencies
                        Cache.NoAbsoluteExpiration,
                        TimeSpan.FromSeconds(15),
                        CacheItemPriority.Normal,
                        (a, b, c) => { }
                        );

                    // Example: five failures each within 15 seconds of the previous one reach 5.
                    // The error is sent, two seconds pass, the socket closes, and new connections
                    // from that IP are dropped until 15 seconds go by without a failure.
                    if (ipAttempt >= MaxNumberLoginAttempt)
                    {
                        protocol.Send(ServerMsg.Error(Error.UnknownException, "Wait a few minutes before another retry"));
                        Thread.Sleep(TimeSpan.FromSeconds(2));
                        protocol.Disconnect(null);
                    }
                }
            }
        }

        /// <summary>
        /// Makes this connection the member's entry in Members, then sends the profile, balances
        /// and gifts. An older, still connected session for the same id is told it was replaced,
        /// then disconnected after one second.
        /// </summary>
        public void LoginSuccess(MemberConnection memberConnecting)
        {
            MemberConnection oldConnection;
            if (Members.TryGetValue(memberConnecting.Id, out oldConnection))
            {
                // kick player
                Members[memberConnecting.Id] = memberConnecting;
                if (oldConnection.IsConnected)
                {
                    oldConnection.Send(ServerMsg.Error(Error.LoggedFromAnotherPlaceOrTimeout, null));
                    Thread.Sleep(1000);
                    oldConnection.Disconnect();
                    LogGeneric.Log("Player logged from another place" + memberConnecting.IP, GenericLogType.WaitAndCheckTimeout, oldConnection.Id);
                }
            }
            else
            {
                Members.TryAdd(memberConnecting.Id, memberConnecting);
            }
            memberConnecting.Connected();
            memberConnecting.Send(memberConnecting.Profile);
            var toSend = new List<ServerMsg>();
            if (Settings.Currencies.Contains(Currency.HideCurrency))
            {
                var balancePm = memberConnecting.Balance(Currency.HideCurrency, AccountType.Normal) +
                                memberConnecting.Balance(Currency.HideCurrency, AccountType.Bonus);
                var reqPm = Settings.PlayMoneyGiven;
                // Play money is refilled when normal plus bonus falls below one twentieth of
                // PlayMoneyGiven. With 10000 configured the threshold is 500: 400 held brings a
                // deposit of 9600, while 600 brings none.
                if (balancePm < reqPm / 20)
                {
                    TransferExternal.Deposit(memberConnecting, reqPm - balancePm, Currency.HideCurrency,
                        string.Empty,
                        "autorefill");
                }
            }
            // The refill happens before the balances are gathered, so the sent figures include it.
            // Currencies with no balance message get an explicit zero, giving one message per
            // configured currency.
            var currencySent = memberConnecting.AddBalances(toSend);
            foreach (var currency in Settings.Currencies.Except(currencySent)) // 0 balance currency for the skin
            {
                toSend.Add(ServerMsg.PlayerBalance(memberConnecting.Id, 0, currency, AccountType.CashAvailable));
            }
            memberConnecting.Send(toSend);
            memberConnecting.SendGifts();
        }



        private void GetTables(Currency currency, RefreshTableOption filter, NumberOfSeats filterSeats,
            MemberConnection currentMember)
        {
            try
            {
                // Tournaments are listed when either MyTournaments or BuyIn is set; Currency.All
                // matches every currency.
                if (filter.HasFlag(RefreshTableOption.MyTournaments) ||
                filter.HasFlag(RefreshTableOption.BuyIn))
                {
                    var list = new List<TournamentSummary>();
                    foreach (var tmt in Tournaments.Values)
                    {
                        if (tmt.Summary.Currency == currency || currency == Currency.All)
                        {
                            if (tmt.IsMatch(filter, filterSeats))
                            {
                                var template = _templates[tmt.IdTemplate];
                                // A private template hides its tournaments only when it has a
                                // pre-registration list that lacks this member.
                                if (!template.Private || template.PreRegisterPlayers == null ||
                                    template.PreRegisterPlayers.Contains(currentMember.Id))
                                {
                                    if (tmt.RegisteredPlayers.ContainsKey(currentMember.Id))
                                    {
                                        // this is a hack, we clone and change the information sit n go
                                        var clone = Utility.Clone(tmt.Summary);
                                        clone.ImSitOnTheTable = true;
                                        list.Add(clone);
                                    }
                                    else
                                    {
                                        list.Add(tmt.Summary);
                                    }
                                }
                            }
                        }
                    }
                    currentMember.Send(list);
                }

                // Ring tables are listed in a second, separate message, so a request with both
                // flag groups gets two replies.
                if ((filter & RefreshTableOption.Ring) == RefreshTableOption.Ring)
                {
                    var list = new List<TableSummary>();
                    foreach (var table in Tables.Values)
                    {
                        if (table.Type == TableType.Ring && (table.SummaryRing.Currency == currency || currency == Currency.All))
                        {
                            if (table.Match(filter, filterSeats))
                            {
                                if (table.Seats.Where(s => s != null).Select(s => s.Id).Contains(currentMember.Id))
                                {
                                    var clone = Utility.Clone(table.SummaryRing);
                                    clone.ImSitOnTheTable = true;
                                    list.Add(clone);
                                } 
                                else
                                {
                                    list.Add(table.SummaryRing);
                                }
                            }
                        }
                    }
                    currentMember.Send(list);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only; the client receives nothing for the failed part.
                ExceptionLog.Log("GetTables", ex, false);
            }
        }

        private void JoinTable(int idTable, string password, MemberConnection currentMember)
        {
            var table = GetTable(idTable);
            if (table != null)
                table.JoinTable(currentMember, password);
        }

        private void LeaveTable(int idTable, Member currentMember)
        {
            var table = GetTable(idTable);
            if (table != null)
                table.DisconnectMember(currentMember, true, "User quit the table");
        }

        private void TakeSeatRing(int idTable, int position, Member currentMember)
        {
            var table = GetTable(idTable);
            if (table != null)
            {
                // Only ring tables accept seat requests here. Messages produced by the seat change
                // are collected and broadcast to the table together.
                if (table.Type != TableType.Ring)
                    return;
                var toSend = new List<ServerMsg>();
                table.TakeSeatRing(position, currentMember, toSend);
                table.BroadcastMessages(toSend);
            }
        }

        private void ChangeStatus(int idTable, PlayerStatus status, Member currentMember)
        {
            var table = GetTable(idTable);
            if (table != null)
                table.ChangeStatus(currentMember, status);
        }

        private void Chat(int idTable, string text, MemberConnection currentMember)
        {
            // Chat from a banned member is dropped without reply.
            if (Member.Cache(currentMember.Id).Profile.ChatBan)
                return;
            var table = GetTable(idTable);
            if (table != null)
            {
                // we the player is not sit on the table we send it back
                var player = table.GetPlayer(currentMember.Id);
                if (player == null)
                {
                    // A spectator may chat only at a tournament table whose tournament is not
                    // active; at ring tables and active tournaments a player must be seated.
                    if (table.Tournament == null || table.Tournament.Summary.Status == TournamentStatus.IsActive)
                    {
                        table.SendMessageToMember(currentMember, ServerMsg.ErrorTable(Error.ChatCannotChatPlayerNotSit, idTable, "Cannot chat because your not sit at the table"));
                        return;
                    }
                }
                // should anonymize the chat player, because anonymous tournament
                var playerChat = new Player();
                // Anonymous tables show "Player #" with the rank plus one instead of name and
                // avatar.
                if (table.IsAnonymous)
                    playerChat.Name = string.Format("Player #{0}", player?.Rank + 1);
                else
                {
                    playerChat.Avatar = currentMember.Profile.Avatar;
                    playerChat.Name = currentMember.Profile.Username;
                }
                var msg = new ServerMsg(ServerMsgType.ChatText, currentMember.Id, 0, 0)
                {
                    Text = text,
                    PlayerData = playerChat
                };
                table.BroadcastMessage(msg);
            }
        }


        #endregion

        #region Cache player

        /// <summary>
        /// Three passes, in this order. Members disconnected for over five minutes are removed and
        /// get their logout time. Tournaments completed over twelve hours ago are removed. Ring
        /// seats whose player is no longer in Members are freed.
        /// </summary>
        private void _tCleanup_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                foreach (var memberConnection in Members.Values)
                {
                    if (!memberConnection.IsConnected)
                    {
                        if (memberConnection.DisconnectedSince.AddMinutes(5) < DateTime.UtcNow)
                        {
                            MemberConnection o;
                            Members.TryRemove(memberConnection.Id, out o);
                            // The logout time is set only when this call actually removed the
                            // entry.
                            if (o != null)
                                o.SetDateLastLogout();
                        }
                    }
                }

                // clean tournament completed
                foreach (var pair in Tournaments)
                {
                    if (pair.Value.DateCompleted != DateTime.MinValue)
                    {
                        if (pair.Value.DateCompleted.AddHours(12) < DateTime.UtcNow)
                        {
                            RemoveTournamentAndCreateNewOneIfNeeded(pair.Value);
                        }
                    }
                }

                // This pass runs after member removal, so a player dropped above loses the seat in
                // the same pass. A disconnect at minute 0 frees the seat on the first tick after
                // minute 5.
                foreach (var table in Tables.Values)
                {
                    if (!table.IsTournament)
                    {
                        foreach (var item in table.Seats)
                        {
                            if (item != null)
                            {
                                // no longer connected
                                if (GetMember(item.Id) == null)
                                {
                                    table.LeaveSeat(item, true);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                ExceptionLog.Log("error in _tCleanup_Elapsed", exception, false);
            }
            finally
            {
                // Restarted even after an exception; AutoReset is false, so this is the only way
                // the next pass happens.
                _tCleanup.Start();
            }
        }

        #endregion

        #region UnhandledException

        private static void UnhandledExceptionHandler(object sender,
            UnhandledExceptionEventArgs args)
        {
            var e = (Exception)args.ExceptionObject;
            // Logged as non-critical; nothing further is done with the exception.
            ExceptionLog.Log("UnhandledException", e, false);
        }

        #endregion

        #region Tournaments

        internal void TournamentComplete(Tournament tournament)
        {
            tournament.DateCompleted = DateTime.UtcNow;
            tournament.Summary.Status = TournamentStatus.Completed;
            // A tournament with nobody registered is removed at once; others wait for the
            // twelve-hour cleanup.
            if (tournament.Summary.NbPlayerRegistered == 0)
            {
                RemoveTournamentAndCreateNewOneIfNeeded(tournament);
            }
        }

        private void RemoveTournamentAndCreateNewOneIfNeeded(Tournament tournament)
        {
            Tournament o;
            Tournaments.TryRemove(tournament.Id, out o);

            // Only MTT instances are swapped on their template; other types are just dropped from
            // Tournaments.
            if (tournament.Summary.Type == TableType.MTT)
            {
                var template = _templates[tournament.IdTemplate];
                template.RemoveInstance(tournament);
                template.AddNewInstanceIfNeeded();
            }
        }

        public void TournamentAddAnotherInstance(Tournament tournament)
        {
            // Asks the tournament's template for a new instance when it needs one.
            var template = _templates[tournament.IdTemplate];
            if (template != null)
                template.AddNewInstanceIfNeeded();
        }

        #endregion

        #region Tables

        public void TableIsEmpty(Table table)
        {
            TableTemplate template;
            // Only ring tables with a loaded template affect instance counts; the template decides
            // whether to drop one.
            if (table.SummaryRing.Type == TableType.Ring && _templates.TryGetValue(table.IdTemplate, out template))
            {
                template.RemoveInstanceIfNeeded();
            }
        }

        internal void CreateAnotherInstanceOfTheTable(Table table)
        {
            TableTemplate template;
            // Same checks as TableIsEmpty, but asks the template to add an instance when needed.
            if (table.SummaryRing.Type == TableType.Ring && _templates.TryGetValue(table.IdTemplate, out template))
            {
                template.AddNewInstanceIfNeeded();
            }
        }

        #endregion
    }
}
