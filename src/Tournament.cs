/*
 * Runs one poker tournament from sign-up to payout or cancellation. It either inserts a new
 * database row or reuses a given id, and takes registrations paid by entry fee or satellite token.
 * The tournament starts from a one-shot timer, or as soon as a sit-and-go reaches its minimum. It
 * seats players in random order across enough tables, and keeps rebalancing and dissolving tables
 * as players bust. Shared state is RegisteredPlayers, _tables, the late waiting list and Summary,
 * and every client message goes through BroadcastTournament. BackupCreate writes snapshots in
 * order on a chained task, and Recovery rebuilds the player registry from a saved snapshot.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace PokerGameServer
{
    /// <summary>
    /// Holds the live state of one tournament. Tables call back into it during play: BalanceTables,
    /// MttCheckCollapse, CheckMovingPlayerBecauseUnbalanced and OutOfMoney. Registration and the
    /// start are driven by clients and by the start timer.
    /// </summary>
    public class Tournament
    {
        /// <summary>
        /// One-shot start timer owned by SetStartDateTime. It is stopped and disposed whenever a
        /// new start time is set.
        /// </summary>
        private Timer _timerStart;
        public int Id { get; set; }
        public int IdTemplate { get; set; }
        /// <summary>
        /// Next finishing place to hand out. StartWith sets it to the starting player count,
        /// OutOfMoney takes it and then decrements it, and each late registration increments it.
        /// </summary>
        public int PlayerEndingWithPosition { get; set; }
        /// <summary>
        /// Id of the table picked to be dissolved at its next hand, where 0 means none is pending.
        /// While it is non-zero, BalanceTables picks no other table.
        /// </summary>
        public int TableCollapseNextHand { get; set; }
        public DateTime DateCompleted { get; set; }
        /// <summary>
        /// Seats held back for late registrants. StartWith sets it when there is a late
        /// registration period, each late registrant uses one, and ShouldCollapseAtable zeroes it
        /// once that period is over.
        /// </summary>
        public int NbSeatReserved { get; set; }
        /// <summary>
        /// Caps the reserve counted when sizing tables. For example, 1000 starters reserve 200
        /// seats but only 50 count, so the reserve adds at most five tables.
        /// </summary>
        public int NbSeatReservedCapped { get { return Math.Min(50, NbSeatReserved); } }

        /// <summary>
        /// Players stay here after busting, and their EndingPosition marks them as out. Entries are
        /// removed only by UnRegisterMember, so Count is the registered total that Summary mirrors.
        /// </summary>
        public readonly ConcurrentDictionary<int, Player> RegisteredPlayers = new ConcurrentDictionary<int, Player>(); // int: id member
        /// <summary>
        /// Lobby-level watchers of the tournament. GetAllViewer merges them with each table's
        /// viewers.
        /// </summary>
        public readonly ConcurrentDictionary<int, MemberConnection> Viewers = new ConcurrentDictionary<int, MemberConnection>(); // int: id member
        /// <summary>
        /// Tournament tables keyed by table id. CreateTable also registers each one in
        /// PokerEngine.Current.Tables, and MttCheckCollapse removes it from both.
        /// </summary>
        private readonly ConcurrentDictionary<int, Table> _tables = new ConcurrentDictionary<int, Table>();
        /// <summary>
        /// Players who could not get a seat. OutOfMoney seats one of them each time a player busts
        /// at a table, and ShouldCollapseAtable counts them as players still needing a seat.
        /// </summary>
        private readonly ConcurrentQueue<Player> _lateRegisterWaitingList = new ConcurrentQueue<Player>();
        /// <summary>
        /// Taken by the timer-driven start and by Cancel. Because Monitor locks are re-entrant, a
        /// timer start that ends in Cancel does not deadlock on it.
        /// </summary>
        public readonly object LockThread = new object();
        public TournamentSummary Summary;
        /// <summary>
        /// Starts as an already-scheduled empty task so that BackupCreate can always chain onto it.
        /// Each save therefore runs only after the previous one finishes.
        /// </summary>
        private Task _taskSaveDatabase = Task.Factory.StartNew(() => { });

        /// <summary>
        /// Used only by Recovery. It skips the database insert and the template copy, so Recovery
        /// must set Id, IdTemplate and Summary itself.
        /// </summary>
        private Tournament() { }

        /// <summary>
        /// With id 0 it inserts a new Tournaments row and adopts the generated identity. Any other
        /// id is reused as is. Summary is built from the template only after Id is known, so
        /// Summary.Id matches the row.
        /// </summary>
        public Tournament(TableTemplateBase template, int instanceNumber, int id = 0)
        {
            if (id == 0)
            {
                // Create new tournament db item
                using (var conn = Sql.GetConnection())
                {
                    // The insert and the select run as one batch, so ExecuteScalar reads the
                    // identity value produced by this insert from the first column of the single
                    // result row.
                    var cmd = new SqlCommand(@"insert into Tournaments 
        (idTableTemplate, instance, Currency, EntryFee, Fee, Freeroll) 
        values ( @pIdTableTemplate, @pinstance, @pCurrency, @pEntryFee, @pFee, @pFreeroll);
        select @@identity", conn);
                    cmd.Parameters.Add("@pIdTableTemplate", System.Data.SqlDbType.Int).Value = template.IdTemplate;
                    cmd.Parameters.Add("@pInstance", System.Data.SqlDbType.Int).Value = instanceNumber;
                    cmd.Parameters.Add("@pCurrency", System.Data.SqlDbType.Int).Value = (int)template.Currency;
                    cmd.Parameters.Add("@pEntryFee", System.Data.SqlDbType.BigInt).Value = template.EntryFee;
                    cmd.Parameters.Add("@pFee", System.Data.SqlDbType.BigInt).Value = template.Fee;
                    cmd.Parameters.Add("@pFreeroll", System.Data.SqlDbType.Bit).Value = template.Freeroll;

                    Id = Sql.DbNullToInt(cmd.ExecuteScalar());
                }
            }
            else
            {
                Id = id;
            }

            // The template fills the summary first, and then Id and InstanceNumber overwrite
            // whatever the template copied for those fields.
            Summary = new TournamentSummary();
            template.CopyDataToSummary(Summary);
            Summary.Id = Id;
            Summary.InstanceNumber = instanceNumber;
            IdTemplate = template.IdTemplate;
        }

        /// <summary>
        /// Checks run in a fixed order, and each failure sends one specific error and returns
        /// false. A member who is already registered gets the confirmation again and true, without
        /// paying twice. Payment is taken only after every restriction passes. It returns false
        /// only on a failed check or a failed payment.
        /// </summary>
        public bool RegisterMember(MemberConnection member, Gift satelliteToken)
        {
            // Registration is open while the status is Created, or while it is Started and the
            // current period is still below LateRegistrationPeriod. For example, with
            // LateRegistrationPeriod 3, period 2 is accepted and period 3 is refused. Any other
            // status refuses.
            if (Summary.Status != TournamentStatus.Created && (Summary.Status != TournamentStatus.Started || Summary.GetCurrentPeriodTime() >= Summary.LateRegistrationPeriod))
            {
                member.Send(ServerMsg.ErrorTournament(Error.TournamentRegistrationClosed, Id));
                return false;
            }
            // The window opens TimeBeforeRegistration hours before DateStarting, and the
            // comparison is strict. For example, a start at 20:00 UTC with a value of 2 accepts
            // members only after 18:00 UTC.
            if (!(DateTime.UtcNow.AddHours(Summary.TimeBeforeRegistration) > Summary.DateStarting))
            {
                member.Send(ServerMsg.ErrorTournament(Error.TournamentRegistrationNotYetOpened, Id));
                return false;
            }
            // A null pre-registration list means the tournament has no such restriction.
            if (Summary.PreRegisterPlayers != null && !Summary.PreRegisterPlayers.Contains(member.Id))
            {
                member.Send(ServerMsg.ErrorTournament(Error.UnableToRegisterPlayerNotPreRegistered, Id));
                return false;
            }

            Player player;

            // already registered member
            if (RegisteredPlayers.TryGetValue(member.Id, out player))
            {
                member.Send(ServerMsg.MTTPlayerRegister(Id, player.Id, player.Name, Summary.TournamentStartupChips));
                return true;
            }

            // NbPlayerRegistered is rewritten from RegisteredPlayers.Count on every add and
            // remove, so this compares the real head count with the cap.
            if (Summary.NbPlayerRegistered >= Summary.MaxPlayers)
            {
                member.Send(ServerMsg.ErrorTournament(Error.TournamentMaxPlayerReached, Summary.Id));
                return false;
            }

            // Private tournaments skip the IP check, and addresses listed in
            // Settings.IpNotRestricted are always exempt.
            if (!Summary.Private)
            {
                // Mode 1 refuses a member whose computer name and IP both match a registrant. Mode
                // 2 refuses on the same IP alone. Any other mode value allows the member.
                var ipRestrictionMode = Summary.Type == TableType.Ring ? Settings.IpRestrictionModeRing : Settings.IpRestrictionModeTournament;
                if (!Settings.IpNotRestricted.Contains(member.IP.ToString()))
                {
                    if ((ipRestrictionMode == 1 && RegisteredPlayers.Values.Any(p => p.ComputerName == member.ComputerName && p.IP?.ToString() == member.IP.ToString())) ||
                        (ipRestrictionMode == 2 && RegisteredPlayers.Values.Any(p => p.IP?.ToString() == member.IP.ToString())))
                    {
                        member.Send(ServerMsg.ErrorTournament(Error.TournamentMemberFromThisComputerAlreadyRegistered, Summary.Id));
                        return false;
                    }
                }
            }

            if (Summary.PlayersWithDepositOnly)
            {
                // A member with no aggregated cash deposit in this currency is refused.
                if (AggregateData.Find(AggregateType.CashDeposit, Summary.Currency, member.Id) == 0)
                {
                    member.Send(ServerMsg.ErrorTournament(Error.TournamentPlayerMustHaveMadeCashDepositToRegister, Id));
                    return false;
                }
            }
            if (Summary.RestrictionOnlyPlayerWhoPaidRake)
            {
                // The member must have paid at least Settings.RestrictionRakeAmount of rake over
                // the last seven days, measured in local time.
                if (AggregateData.Find(AggregateType.RakeAmmount, Summary.Currency, member.Id, Util.DateNowLocal.AddDays(-7), Util.DateNowLocal) < Settings.RestrictionRakeAmount)
                {
                    member.Send(ServerMsg.ErrorTournament(Error.TournamentPlayerMustHavePaidRear, Id));
                    return false;
                }
            }

            bool entrySuccess = false;
            int idTokenUsed = 0;
            // A satellite entry is paid by zeroing the token's balance. Its id is kept so that
            // UnRegisterMember restores the token instead of refunding money. A token passed to
            // any other tournament type is ignored.
            if (Summary.Type == TableType.Satellite && satelliteToken != null)
            {
                GiftEx.SetNewBalance(satelliteToken, 0);
                member.SendGifts();
                idTokenUsed = satelliteToken.Id;
                entrySuccess = true;
            }

            if (!entrySuccess)
            {
                // A zero fee means no transaction is made.
                if (Summary.EntryFeeWithHouseFee == 0)
                {
                    entrySuccess = true;
                }
                else
                {
                    // If the transfer fails, entrySuccess stays false and the member receives the
                    // payment error below.
                    entrySuccess = Transaction.TournamentEntryFee(member, Id, Summary.Currency, Summary.EntryFeeWithHouseFee);
                }
            }


            if (entrySuccess)
            {
                // The player is created and counted before seating, so a late registrant is
                // already in the registry even when only a waiting-list place is available.
                player = _AddAsRegisteredMember(member);

                if (Summary.Status == TournamentStatus.Started)
                {
                    Logfile.Log(LogFileName, "Late registration for {0}", member);

                    // Each late registrant uses one reserved seat, and the count never goes below
                    // zero.
                    if (NbSeatReserved > 0)
                        NbSeatReserved--;

                    // Picks the least-filled table that still has a free seat. Ties go to
                    // whichever comes first in the dictionary's order.
                    var table = _tables.Values.Where(t => t.NbSeatsWithPlayer < t.NbSeats).OrderBy(t => t.NbSeatsWithPlayer).FirstOrDefault();
                    if (table != null)
                    {
                        Logfile.Log(LogFileName, "{0} will join table {1}", member, table);
                        // A failed seat still sends the MTT data and the table-assigned broadcast,
                        // but the player waits in the queue until OutOfMoney frees a seat.
                        if (!table.TakeSeatTournament(player)) // auto seat
                        {
                            Logfile.Log(LogFileName, "*** {0} failed to get a seat at table {1}", member, table);
                            _lateRegisterWaitingList.Enqueue(player);
                        }
                        SendMttDataToMember(member);
                        BroadcastTournament(ServerMsg.MTTTableAssigned(player, 0, table.Id)); // Notify other member someone is coming
                    }
                    else
                    {
                        Logfile.Log(LogFileName, "All table full, {0} is queue for late registration in waiting list", member);
                        _lateRegisterWaitingList.Enqueue(player);
                    }

                    // A late entrant adds one finishing place, so players who already busted slide
                    // down one place and have their prize recomputed. For example, with 10
                    // starters and one out in 10th, that player becomes 11th with Payout(11), and
                    // the counter becomes 11.
                    PlayerEndingWithPosition++;
                    foreach (var other in RegisteredPlayers.Values)
                    {
                        if (other.EndingPosition != 0)
                        {
                            other.EndingPosition++;
                            other.EndingPrize = Summary.Payout(other.EndingPosition);
                        }
                    }
                }

                // Set on both the seated path and the waiting path. A value of 0 means the member
                // paid money, or entered free.
                player.EntryWithTokenId = idTokenUsed;

                // Sent after the fee was debited, so the client shows the new balance.
                member.SendBalances(Summary.Currency);

                BroadcastTournament(ServerMsg.MTTPlayerRegister(Id, player.Id, player.Name, Summary.TournamentStartupChips));

                // Uses equality, so the start fires only once, when the count reaches MinPlayers
                // exactly. Later registrations do not trigger it again.
                if (Summary.Type == TableType.SitnGo && Summary.NbPlayerRegistered == Summary.MinPlayers)
                {
                    // Number min of player is reach, let's start the tournament now !
                    TournamentStart();
                }
                Logfile.Log(LogFileName, "{0} register", member);
            }
            else
            {
                Logfile.Log(LogFileName, "Tournament Register failed (payment error)", member);
                member.Send(ServerMsg.ErrorTournament(Error.TournamentEntryFeeUnableToTransferMoney, Summary.Id));
            }
            return entrySuccess;
        }

        /// <summary>
        /// TryAdd leaves an existing entry in place. Both counters are still rewritten from the
        /// dictionary count, so they never drift from it.
        /// </summary>
        private Player _AddAsRegisteredMember(MemberConnection member)
        {
            var player = MemberConnection.CreatePlayerProfile(member, false);
            player.Status = PlayerStatus.Registered;
            player.Money = Summary.TournamentStartupChips;
            RegisteredPlayers.TryAdd(player.Id, player);
            Summary.NbPlayersActive = Summary.NbPlayerRegistered = RegisteredPlayers.Count;
            return player;
        }

        /// <summary>
        /// Only the self-click refund type is blocked once the tournament is no longer in the
        /// Created status. Other types, such as the one Cancel uses, work at any status. The member
        /// gets the token or the fee back first and is removed second. The broadcast with a null
        /// name and zero chips tells clients to drop the entry.
        /// </summary>
        public void UnRegisterMember(Member member, TransactionLineType type)
        {
            if (type == TransactionLineType.RefundUnregisterSelfClickUnregister && Summary.Status != TournamentStatus.Created)
            {
                Logfile.Log(LogFileName, "Cannot unregister member {0} because tournament registration is {1}", member, Summary.Status);
                return; // Tournament has started, member unregister is not possible.
            }

            Player player;
            if (!RegisteredPlayers.TryGetValue(member.Id, out player))
                return; // Not register to this tournament.

            // Give back money
            var memConnection = PokerEngine.Current.GetMember(member.Id);
            if (player.EntryWithTokenId != 0)
            {
                // Restore token value for Satellite entry
                var token = GiftEx.Select(player.EntryWithTokenId);
                // Setting the balance back to AmountTotal reverses the zeroing done when the token
                // paid the entry.
                GiftEx.SetNewBalance(token, token.AmountTotal);
                if (memConnection != null)
                    memConnection.SendGifts();
            }
            else
            {
                // Refund for regular entry fee
                if (Summary.EntryFeeWithHouseFee != 0)
                {
                    // The refund uses the current Summary.EntryFeeWithHouseFee. Free entries skip
                    // the transaction.
                    Transaction.TournamentEntryFeeRefund(member, Id, Summary.Currency, Summary.EntryFeeWithHouseFee, type);
                }

                if (memConnection != null)
                    memConnection.SendBalances(Summary.Currency);
            }

            // Remove member from registered list
            if (RegisteredPlayers.TryRemove(member.Id, out player))
            {
                Summary.NbPlayersActive = Summary.NbPlayerRegistered = RegisteredPlayers.Count;
            }

            BroadcastTournament(ServerMsg.MTTPlayerRegister(Id, member.Id, null, 0)); // removal message

            Logfile.Log(LogFileName, "Unregister ", member);
        }

        /// <summary>
        /// Replaces the registry entry with the instance seated at the table. Later changes to
        /// Money or EndingPosition made through the table are then seen by OutOfMoney, BackupCreate
        /// and the payout.
        /// </summary>
        private void UpdatePlayerObject(Player player, int idTable)
        {
            if (player == null)
                return;
            // make sure everywhere the player object is the same
            RegisteredPlayers[player.Id] = player;
        }

        /// <summary>
        /// Any existing timer is stopped and disposed first. A start time already in the past arms
        /// nothing and leaves DateStarting unchanged, so that tournament must be started some other
        /// way. Otherwise a one-shot timer is armed and DateStarting is recorded.
        /// </summary>
        public void SetStartDateTime(DateTime start)
        {
            if (_timerStart != null)
            {
                // clear previous
                _timerStart.Stop();
                _timerStart.Dispose();
            }
            if (start < DateTime.UtcNow)
                return; // We don't want to start the tournament as we contructed it, tournament will be started manually.

            // Set timer for next start
            _timerStart = new Timer
            {
                Interval = Math.Min(int.MaxValue, start.Subtract(DateTime.UtcNow).TotalMilliseconds),
                AutoReset = false
            };
            _timerStart.Elapsed += _TimerStart_Elapsed;
            _timerStart.Start();
            // Written after arming, so _TimerStart_Elapsed compares against this value when it
            // fires.
            Summary.DateStarting = start;
        }

        /// <summary>
        /// Timer intervals are capped at int.MaxValue milliseconds, about 24.8 days, so later
        /// starts fire early and re-arm here. For example, a start 40 days out fires after about
        /// 24.8 days and is re-armed for the remaining roughly 15.2. Within one minute of
        /// DateStarting it starts under LockThread.
        /// </summary>
        private void _TimerStart_Elapsed(object sender, ElapsedEventArgs e)
        {
            Logfile.Log(LogFileName, "Starting tournament Timer Trigger");

            // The one-minute tolerance stops a timer that fires a little early from re-arming for
            // only a few seconds.
            if (Summary.DateStarting > DateTime.UtcNow.AddMinutes(1))
            {
                // Timer trigger too early => Change interval and restart timer
                _timerStart.Interval = Math.Min(int.MaxValue, Summary.DateStarting.Subtract(DateTime.UtcNow).TotalMilliseconds);
                _timerStart.Start();
                Console.WriteLine("Reschedule tournament#{0} for later {1}", Summary.Id, Summary.DateStarting.Subtract(DateTime.UtcNow));
            }
            else
            {
                lock (LockThread)
                {
                    TournamentStart();
                }
            }
        }

        /// <summary>
        /// The status becomes Started before the player check, so the lobby sees the change even
        /// when the tournament is then cancelled. Exceptions are logged and swallowed, so callers
        /// never see a failed start.
        /// </summary>
        public void TournamentStart()
        {
            try
            {
                Console.WriteLine("Tournament #{0} start", this.Id);

                Summary.Status = TournamentStatus.Started;
                Logfile.Log(LogFileName, "  Game status: {0}", Summary.Status);
                Logfile.Log(LogFileName, "  Registered players: {0}", RegisteredPlayers.Count);
                Logfile.Log(LogFileName, "  MinPlayers requested: {0}", Summary.MinPlayers);

                // Needs at least MinPlayers and never fewer than two. For example, with MinPlayers
                // 0 and one registrant, the second clause cancels it.
                if (Summary.MinPlayers > RegisteredPlayers.Count || RegisteredPlayers.Count < 2)
                {
                    // not enough player, cancel the tournament
                    Logfile.Log(LogFileName, "  Cancel and refund");
                    // Cancel refunds every registrant and takes LockThread, which is re-entrant
                    // when reached from the timer path.
                    Cancel();
                    PokerEngine.Current.TournamentComplete(this);
                }
                else
                {
                    StartWith(RegisteredPlayers.Values);
                    if (Summary.Type == TableType.SitnGo)
                    {
                        // Only sit-and-go tournaments spawn their next instance, and only once
                        // this one has really started.
                        PokerEngine.Current.TournamentAddAnotherInstance(this);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("Error in TournamentStart #" + Id, ex);
            }
        }

        /// <summary>
        /// Sizes the reserve and the table count, deals players round-robin in random order, and
        /// records the start. It then primes every table and starts play. Message order matters:
        /// seat broadcasts go first, then the full MTT data, then each table's start info before
        /// StartGame, and finally MTTStarted.
        /// </summary>
        private void StartWith(ICollection<Player> players)
        {
            // Initiate this tournament with players
            if (Summary.LateRegistrationPeriod > 0)
            {
                // Reserves 20% of the starters, rounded up, but only when late registration
                // exists. For example, 23 players reserve ceil(4.6) = 5.
                NbSeatReserved = (int)Math.Ceiling(players.Count * 0.2);
            }

            // Ten players per table, counting the capped reserve. For example, 23 players plus 5
            // reserved gives ceil(28 / 10) = 3 tables.
            var nbTables = (int)Math.Ceiling((players.Count + NbSeatReservedCapped) / 10.0);
            Logfile.Log(LogFileName, "  Create {0 }tables", nbTables);
            for (int i = 0; i < nbTables; i++)
            {
                CreateTable(i + 1);
            }

            Logfile.Log(LogFileName, "  Assigned players");
            var tableIndex = 0;
            var tables = GetTables().ToList();
            // Random keys shuffle the players, and player k goes to table k mod nbTables. If every
            // seat succeeds, table sizes differ by at most one: 23 players on 3 tables gives 8, 8
            // and 7.
            foreach (var player in players.OrderBy(p => Util.RandomNext(int.MaxValue)).ToList())
            {
                var table = tables[tableIndex % nbTables];
                Logfile.Log(LogFileName, "    {0} to {1}", player, table);
                BroadcastTournament(ServerMsg.MTTTableAssigned(player, 0, table.Id));
                if (table.TakeSeatTournament(player))
                {
                    Logfile.Log(LogFileName, "    {0} take seat #{1}", player, player.Rank);
                }
                else
                {
                    Logfile.Log(LogFileName, "*** {0} failed take seat #{1}", player, player.Rank);
                }
                tableIndex++;
            }
            // The first player to bust takes this place, so with 23 starters the first one out
            // finishes 23rd.
            PlayerEndingWithPosition = players.Count;

            // DateStarting is reset to the actual start instant, and the 30-second start time
            // below is computed from it.
            Summary.DateStarting = DateTime.UtcNow;
            Summary.Status = TournamentStatus.Started;
            SetTournamentAsStartedInDb();
            Logfile.Log(LogFileName, "  Tournament Started: true");

            BroadcastTournament(ServerMsg.MTTData(RegisteredPlayers.Values));

            int startTime = Utility.DateTimeToUnixTime(Summary.DateStarting.AddSeconds(30));// Game start 30 secs after all tables are created.
            foreach (var table in GetTables())
            {
                foreach (Player player in table.Seats)
                {
                    if (player == null) continue;
                    // Online seated members get the table state and become table viewers, so later
                    // table broadcasts reach them.
                    var mc = PokerEngine.Current.GetMember(player.Id);
                    if (mc != null)
                    {
                        table.SendTableInfoToMember(mc);
                        table.Viewers[player.Id] = mc; // add as viewer
                    }
                }
                var list = new List<ServerMsg>();
                list.Add(new ServerMsg
                {
                    Type = ServerMsgType.InitialGameDateAndNumberOfPlayers,
                    Value = RegisteredPlayers.Count,
                    Value2 = startTime,
                    IdTournament = Id,
                    IdTable = table.Id
                });
                table.BroadcastMessages(list);
                table.StartGame();
                Logfile.Log(LogFileName, "  {0} Status: {1}", table, Summary.Status);
                table.CheckGameStatusUpdateNow();
            }

            BroadcastTournament(new ServerMsg { Type = ServerMsgType.MTTStarted, IdTournament = Id, Value2 = startTime });
        }
        /// <summary>
        /// Instance numbers run from 1 to nbTables. The table goes into both the tournament's
        /// dictionary and the engine's repository, and MttCheckCollapse removes it from both.
        /// </summary>
        private void CreateTable(int instanceNumber)
        {
            var table = new Table(this, instanceNumber);
            _tables.TryAdd(table.Id, table);
            PokerEngine.Current.Tables.TryAdd(table.Id, table); // Add to Game Repository
        }

        /// <summary>
        /// Only marks a table, and only when none is pending. The table dissolves later, when it
        /// calls MttCheckCollapse at its next hand. Ties on player count go to the table whose
        /// players have been moved the fewest times in total.
        /// </summary>
        public void BalanceTables()
        {
            if (TableCollapseNextHand != 0) return;
            if (ShouldCollapseAtable())
            {
                // Find the table with the least amount of player and which have loss the least amount of money from relocation.
                var collapsing = _tables.Values.OrderBy(t => t.NbSeatsWithPlayer).ThenBy(t => t.Seats.Sum(s => s == null ? 0 : s.MttMoveCollapse)).First();
                Logfile.Log(LogFileName, string.Format("Table {0} has been set to be disolved on next hand", collapsing));
                TableCollapseNextHand = collapsing.Id;
            }
        }

        /// <summary>
        /// Compares the tables needed, at ten per table including waiting players and the capped
        /// reserve, with the tables that exist. For example, 3 tables with 17 seated, 1 waiting and
        /// no reserve need ceil(18 / 10) = 2, so one table should go. It also drops the reserve
        /// once late registration has ended.
        /// </summary>
        private bool ShouldCollapseAtable()
        {
            var nbPlayerAtTable = _tables.Values.Sum(t => t.NbSeatsWithPlayer) + _lateRegisterWaitingList.Count;
            if (Summary.GetCurrentPeriodTime() >= Summary.LateRegistrationPeriod)
            {
                NbSeatReserved = 0;// Cancel reservation because late registration period is over
            }
            return (int)Math.Ceiling((nbPlayerAtTable + NbSeatReservedCapped) / 10.0) < _tables.Count;
        }

        /// <summary>
        /// Only the fullest table acts, and only when the gap to the emptiest table is two or more.
        /// Four list entries starting at dealer.Index are kept back, and so are players flagged
        /// HasMoveBalance. One random player from the rest is returned with a target table and
        /// seat. Returns null when any of these conditions fails.
        /// </summary>
        public MovingPlayerData CheckMovingPlayerBecauseUnbalanced(Table tableStartingHand)
        {
            // Make sure all tables have an equal number of players.
            // Move some player together at the dealer button (in a 4th seat shift) from the table starting a hand.
            // (This will insure the players will get to play a few more hands together rather than joining
            // at a none shifted seat and moving instantly from a properly shifted seat.)

            var nbPlayerMax = _tables.Values.Max(t => t.NbSeatsWithPlayer);
            if (tableStartingHand.NbSeatsWithPlayer != nbPlayerMax)
                return null; // Not the table with the highest numer of players

            var nbPlayerMin = _tables.Values.Min(t => t.NbSeatsWithPlayer);
            // For example, 9 versus 7 needs a move, while 9 versus 8 does not.
            if (nbPlayerMax <= nbPlayerMin + 1)
                return null; // Table balanding is not required

            // Make sure there are no player that just been moved together
            var players = tableStartingHand.Seats.Where(s => s != null).ToList();
            var playerToBeMoved = new HashSet<Player>(players.Where(p => !p.HasMoveBalance));

            var dealer = tableStartingHand.Seats[tableStartingHand.SeatDealer];
            if (dealer == null) return null;

            for (int i = 0; i < 4; i++)
            {
                // The position wraps around the list of seated players. With 6 players and
                // dealer.Index 4, the entries kept back are 4, 5, 0 and 1.
                var targetIndex = (dealer.Index + i) % players.Count; //Limit the internal index into our list of playerToBeMoved
                var playerAtXFromDealer = players[targetIndex];
                playerToBeMoved.Remove(playerAtXFromDealer);
            }
            if (playerToBeMoved.Count == 0)
                return null; // There are no players who have not just been moved together.
            // Only one player is returned per call, so repeated hands are what even the tables
            // out.
            var playerToMove = playerToBeMoved.ToList()[Util.RandomNext(playerToBeMoved.Count)];

            // Find a table for the 4 players to be moved to, which is:
            //  * Not the same table they are currently at (Obviously)
            //  * Is not the table which is currently set for another merge (Because they would get moved twice otherwise)
            //  * Is not a table consisting of only players who have just been merged (Because they would refuse to get in)
            var tablesToMoveTo = _tables.Values.Where(t => t.NbSeatsWithPlayer == nbPlayerMin && t.Id != TableCollapseNextHand && t.FindEmptySeatBeforeDealer() >= 0 && t.Seats.All(s => s == null || s.CardsFromTable == t.Id)).ToList();
            if (tablesToMoveTo.Count == 0)
                return null; // No table available for moving

            var tableToMoveTo = tablesToMoveTo[Util.RandomNext(tablesToMoveTo.Count)];
            // The seat is recomputed from the chosen table, using the same rule as the filter
            // above.
            return new MovingPlayerData
            {
                Player = playerToMove,
                Table = tableToMoveTo,
                Seat = tableToMoveTo.FindEmptySeatBeforeDealer()
            };
        }

        /// <summary>
        /// The result of the balance check: who moves, to which table, and to which seat.
        /// </summary>
        public class MovingPlayerData
        {
            public Player Player { get; set; }
            public Table Table { get; set; }
            public int Seat { get; set; }
        }

        /// <summary>
        /// Frees the old seat, clears cards that are not part of a live hand, and announces the
        /// move. The member is then registered as a viewer of the new table before being seated. If
        /// the player still cannot be found at the table, they are queued. Otherwise the registry
        /// points at the seated instance and the move count goes up. Exceptions are logged and
        /// rethrown.
        /// </summary>
        public void MttMoveToAnotherTable(Player player, Table to, int seat = -1)
        {
            if (player == null)
            {
                ExceptionLog.Log(string.Format("Cannot move null player to table {0}", to), new Exception());
                return;
            }

            // The indexer throws if player.IdTable is not one of this tournament's tables, and
            // that happens before the try block.
            var from = _tables[player.IdTable];
            var msg = string.Format("Move {0} to table#{1} at seat {2}", player, to.Id, seat);
            Logfile.Log(LogFileName, msg);
            try
            {
                from.LeaveSeat(player, false);
                // Cards are kept only while the player is still in the live hand of the table
                // named by CardsFromTable. If that table is gone, or the player is no longer in
                // its hand, the cards are cleared.
                if (player.NbCards > 0)
                {
                    // Player has a hand
                    Table table;
                    if (_tables.TryGetValue(player.CardsFromTable, out table))
                    {
                        if (!table.PlayersPlaying.Contains(player))
                        {
                            // This player was back then, clear present cards
                            player.Cards.Clear();
                        }
                    }
                    else
                    {
                        player.Cards.Clear();
                    }
                }
                BroadcastTournament(ServerMsg.MTTTableAssigned(player, from.Id, to.Id));
                var memberConnection = PokerEngine.Current.GetMember(player.Id);
                if (memberConnection != null)
                {
                    to.SendTableInfoToMember(memberConnection);
                    to.Viewers[memberConnection.Id] = memberConnection; // add as viewer
                }
                // A seat of -1 asks for any free seat. The fallback runs only when a specific seat
                // was asked for and refused.
                if (!to.TakeSeatTournament(player, seat))
                {
                    Logfile.Log(LogFileName, "Unable to take seat {0} by player {1}", seat, player);
                    if (seat != -1)
                        to.TakeSeatTournament(player);
                }

                var playerAtTable = to.GetPlayer(player.Id);
                if (playerAtTable == null)
                {
                    Logfile.Log(LogFileName, "Unable to place {0} on the collapsing table {1}", player, to);
                    _lateRegisterWaitingList.Enqueue(player);
                }
                else
                {
                    UpdatePlayerObject(playerAtTable, to.Id);
                    // Counts how many times this player has been moved. The collapse ordering
                    // prefers tables whose players have been moved less.
                    playerAtTable.MttMoveCollapse = player.MttMoveCollapse + 1;
                    playerAtTable.PlayLastRound = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log(string.Format("Error in MTTPlayerSwitchTable. Tournament:{0} Moving:{1} From:{2} To:{3}", this, player, from, to), ex);
                throw;
            }
        }

        /// <summary>
        /// Runs when a table reaches its next hand, and only acts on the pending table. The need is
        /// checked again first, and the flag is cleared if the need has passed. The query is
        /// deferred, so each First() re-sorts the tables by their current head count and receiving
        /// tables fill evenly. Returns true only when the table was emptied and removed.
        /// </summary>
        public bool MttCheckCollapse(Table table)
        {
            if (table.Id == TableCollapseNextHand)
            {
                if (!ShouldCollapseAtable())
                {
                    TableCollapseNextHand = 0;
                    return false; // Not (anymore) required
                }

                IEnumerable<Table> tables = (from t in GetTables()
                              where t.Id != table.Id
                              orderby t.NbSeatsWithPlayer, t.Seats.Sum(s => s == null ? 0 : s.MttMoveCollapse)
                              select t);
                Logfile.Log(LogFileName, " -> Table {0} is collapsing", table);

                foreach (var player in table.Seats.Where(s => s != null).OrderBy(p => Util.RandomNext(int.MaxValue)).ToList())
                {
                    var tableComingTo = tables.First();
                    // Full tables are skipped one at a time. If every table is full, it returns
                    // false and leaves TableCollapseNextHand set.
                    while (tableComingTo.Seats.All(s => s != null))
                    {
                        tables = tables.Skip(1);
                        if (!tables.Any())
                        {
                            // No table available for moving
                            return false;
                        }
                        tableComingTo = tables.First();
                    }
                    MttMoveToAnotherTable(player, tableComingTo);
                }

                // The flag is cleared and the table is removed from both dictionaries only after
                // every player has been moved.
                TableCollapseNextHand = 0;
                Table t2;
                _tables.TryRemove(table.Id, out t2);
                PokerEngine.Current.Tables.TryRemove(table.Id, out t2);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends nothing until at least one member has registered.
        /// </summary>
        internal void SendMttDataToMember(MemberConnection member)
        {
            // Present all tables to the member
            if (RegisteredPlayers.Count > 0)
                member.Send(ServerMsg.MTTData(RegisteredPlayers.Values, Id));
        }

        /// <summary>
        /// Stamps the tournament id, logs the text to every table log and to the tournament log,
        /// and serializes the message once in each format. It then sends to every distinct viewer.
        /// In test mode, messages are archived on each connection instead of being sent.
        /// </summary>
        public void BroadcastTournament(ServerMsg msg)
        {
            if (msg == null) return;
            msg.IdTournament = Id;
            var msgText = msg.ToString();

            foreach (var table in GetTables())
                Logfile.Log(table.LogFileName, msgText);
            Logfile.Log(LogFileName, msgText);

            // Make a serialized image of the message so we don't have to
            // re-serialize it for each user, which is also likely the same message most of the time.
            var msgData = MemberConnection.SerializedAsJson(msg);
            var msgBin = MemberConnection.SerializedAsProtoBuf(msg);

            // Special case for chipschanges, as we want to hide it from any non-table player
            var isChipChangeMessage = msg.Type == ServerMsgType.TableChipsChange;
            // Now send it to all tournament viewers
            foreach (var mc in GetAllViewer(isChipChangeMessage))
            {
                if (PokerEngine.TestMode)
                {
                    if (mc._TestMsgArchive == null) mc._TestMsgArchive = new List<object>();
                    mc._TestMsgArchive.Add(msg);
                }
                else
                    mc.SendRaw(CustomMessageType.ProtocolBuffer, msgBin, msgData);
            }
        }

        /// <summary>
        /// A HashSet merges lobby viewers and every table's viewers, plus online registrants when
        /// asked, so a connection that appears in several lists is sent one copy.
        /// </summary>
        private IEnumerable<MemberConnection> GetAllViewer(bool includedAllRegisteredMemberNotviewing)
        {
            var allViewers = new HashSet<MemberConnection>(Viewers.Values);
            foreach (var table in GetTables())
            {
                allViewers.UnionWith(table.Viewers.Values);
            }
            if (includedAllRegisteredMemberNotviewing)
            {
                allViewers.UnionWith(RegisteredPlayers
                    .Select(idp => PokerEngine.Current.GetMember(idp.Key))
                    .Where(connection => connection != null));
            }
            return allViewers;
        }

        /// <summary>
        /// Takes the current place and then decrements the counter, clamping the place to 1. For
        /// example, with 23 starters the first bust finishes 23rd and the counter moves to 22.
        /// NbPlayersActive counts registrants whose Money is above 0. With a null table, only the
        /// bookkeeping runs.
        /// </summary>
        public void OutOfMoney(Player player, Table table)
        {
            Logfile.Log(LogFileName, "{0} is out of money", player);
            player.EndingPosition = PlayerEndingWithPosition--;
            if (player.EndingPosition < 1) player.EndingPosition = 1;
            Summary.NbPlayersActive = RegisteredPlayers.Values.Count(p => p.Money > 0);
            player.EndingPrize = Summary.Payout(player.EndingPosition);
            player.DateOut = DateTime.UtcNow;
            if (table != null)
            {
                ServerMsg msg = ServerMsg.TournamentEndResult(player, player.EndingPosition, player.EndingPrize);
                BroadcastTournament(msg);
                table.LeaveSeat(player, true);
                Player pWaiting;
                // Each player who leaves a seat frees it for one player from the waiting list.
                if (_lateRegisterWaitingList.TryDequeue(out pWaiting))
                {
                    Logfile.Log(LogFileName, "Late registration player {0} is dequeue and added to table {1}", pWaiting, table);
                    table.TakeSeatTournament(pWaiting);
                    BroadcastTournament(ServerMsg.MTTTableAssigned(pWaiting, 0, table.Id));
                }
            }
        }

        /// <summary>
        /// Announces the end first. With fewer than two registrants it cancels and refunds.
        /// Otherwise it pays out through TransactionUtil and deletes the saved state. Afterwards
        /// every online registrant gets fresh balances, and gifts as well when the tournament
        /// awards satellite amounts.
        /// </summary>
        internal void EndTournament()
        {
            Logfile.Log(LogFileName, "End of tournament");
            BroadcastTournament(new ServerMsg { Type = ServerMsgType.MTTEnd, IdTournament = Id });
            if (RegisteredPlayers.Count < 2)
            {
                Cancel();
            }
            else
            {
                TransactionUtil.TournamentEnd(this);
                TournamentState.Delete(Id);
            }

            foreach (var player in RegisteredPlayers.Values)
            {
                var mc = PokerEngine.Current.GetMember(player.Id);
                if (mc != null)
                {
                    // update connected member balance!
                    mc.SendBalances(Summary.Currency);

                    if (Summary.SatelliteAmount > 0)
                    {
                        mc.SendGifts();
                    }
                }
            }
        }
        /// <summary>
        /// The status is set to Cancelled before refunding. Each registrant is then unregistered
        /// with the club-dissolved type, which the status check does not block. The array copy is
        /// needed because UnRegisterMember removes entries during the loop. By the time
        /// BackupCreate runs the registry is empty, so it deletes the saved state.
        /// </summary>
        public void Cancel()
        {
            try
            {
                Monitor.Enter(LockThread);
                Summary.Status = TournamentStatus.Cancelled;
                // Uses the same update as the start, stamping datestart on the row.
                SetTournamentAsStartedInDb(); // Remove from lobby

                foreach (Player player in RegisteredPlayers.Values.ToArray())
                {
                    UnRegisterMember(Member.Cache(player.Id), TransactionLineType.RefundClubDissolved);
                }
            }
            finally
            {
                Monitor.Exit(LockThread);
            }

            BackupCreate();
            BroadcastTournament(new ServerMsg(ServerMsgType.TournamentCancelled, 0)); // Clear the lobby and prevent client from asking for tables.
        }

        /// <summary>
        /// Stamps datestart with the database server's UTC clock. It is called both when the
        /// tournament starts and when it is cancelled.
        /// </summary>
        private void SetTournamentAsStartedInDb()
        {
            using (var conn = Sql.GetConnection())
            {
                var cmd = new SqlCommand("update tournaments set datestart = getutcdate() where id = @pId", conn);
                cmd.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = Id;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// ConcurrentDictionary.Values returns a copy taken at call time, so callers iterate a
        /// fixed set of tables even while tables are added or removed.
        /// </summary>
        public ICollection<Table> GetTables()
        {
            return _tables.Values;
        }

        /// <summary>
        /// Lobby filter: each check can reject, and only a tournament that passes every check is
        /// listed. Variant, limit, speed and fee-band checks require the filter flag for the
        /// tournament's own kind. The password check requires the flag to match exactly in both
        /// directions.
        /// </summary>
        internal bool IsMatch(RefreshTableOption filter, NumberOfSeats filterSeats)
        {
            if (Summary.Deleted)
                return false;

            if (Summary.Type == TableType.Satellite)
            {
                // Satellites that started more than 12 hours ago and are still not Started are
                // hidden. So are satellites with no date, or starting more than TimeBeforeShow
                // hours from now.
                if (Summary.DateStarting.AddHours(12) < DateTime.UtcNow && Summary.Status != TournamentStatus.Started)
                    return false; // Don't display tournament in progress after 12 hours
                if (Summary.DateStarting == DateTime.MinValue || Summary.DateStarting.AddHours(-Summary.TimeBeforeShow) > DateTime.UtcNow)
                    return false; // Dont show tournament which begin too late
            }

            if (Summary.Variant == VariantType.NoLimitHoldem && !filter.HasFlag(RefreshTableOption.HoldemNoLimit))
                return false;

            if (Summary.Variant == VariantType.FixedLimitHoldem && !filter.HasFlag(RefreshTableOption.HoldemFixedLimit))
                return false;

            if (Summary.Variant == VariantType.Omaha && !filter.HasFlag(RefreshTableOption.Omaha))
                return false;

            if (Summary.Variant == VariantType.PotLimitOmaha && !filter.HasFlag(RefreshTableOption.PLO))
                return false;

            // Specified password
            if (Summary.HasPassword != filter.HasFlag(RefreshTableOption.PasswordProtected))
                return false;

            if (Summary.Type == TableType.SitnGo && !filter.HasFlag(RefreshTableOption.RING))
                return false;
            if (Summary.Type == TableType.Satellite && !filter.HasFlag(RefreshTableOption.MTT))
                return false;

            // Fee bands are multiples of the currency multiplier m: below 10m, 10m up to 100m,
            // 100m up to 1000m, and 1000m or more. For example, with m = 100, a fee of 2500 is 25m
            // and needs the Low flag.
            long blind = Formatting.Multiplier(Summary.Currency);
            if (Summary.EntryFee < 10 * blind && !filter.HasFlag(RefreshTableOption.Micro))
                return false;
            if (Summary.EntryFee >= 10 * blind && Summary.EntryFee < 100 * blind && !filter.HasFlag(RefreshTableOption.Low))
                return false;
            if (Summary.EntryFee >= 100 * blind && Summary.EntryFee < 1000 * blind && !filter.HasFlag(RefreshTableOption.Medium))
                return false;
            if (Summary.EntryFee >= 1000 * blind && !filter.HasFlag(RefreshTableOption.High))
                return false;

            // Full or started tournaments are hidden only when the filter asks for Available.
            if (Summary.Status == TournamentStatus.Started || Summary.NbPlayerRegistered >= Summary.MaxPlayers)
            {
                if (filter.HasFlag(RefreshTableOption.Available))
                    return false;
            }

            if (Summary.Limit == LimitType.PotLimit && !filter.HasFlag(RefreshTableOption.Pot))
                return false;

            if (Summary.Limit == LimitType.FixedLimit && !filter.HasFlag(RefreshTableOption.Fixed))
                return false;

            if (Summary.Limit == LimitType.NoLimit && !filter.HasFlag(RefreshTableOption.No))
                return false;

            if (Summary.IsFast && !filter.HasFlag(RefreshTableOption.Fast))
                return false;

            if (!Summary.IsFast && !filter.HasFlag(RefreshTableOption.Regular))
                return false;

            // The seat filter applies only to sit-and-go tournaments. A MaxPlayers value outside 2
            // to 10 passes any seat filter.
            if (filterSeats != NumberOfSeats.All &&Summary.Type == TableType.SitnGo)
            {
                if (Summary.MaxPlayers == 2 && (filterSeats & NumberOfSeats.Heads_Up) != NumberOfSeats.Heads_Up)
                    return false;
                if (Summary.MaxPlayers == 3 && (filterSeats & NumberOfSeats.Three) != NumberOfSeats.Three)
                    return false;
                if (Summary.MaxPlayers == 4 && (filterSeats & NumberOfSeats.Four) != NumberOfSeats.Four)
                    return false;
                if (Summary.MaxPlayers == 5 && (filterSeats & NumberOfSeats.Five) != NumberOfSeats.Five)
                    return false;
                if (Summary.MaxPlayers == 6 && (filterSeats & NumberOfSeats.Six) != NumberOfSeats.Six)
                    return false;
                if (Summary.MaxPlayers == 7 && (filterSeats & NumberOfSeats.Seven) != NumberOfSeats.Seven)
                    return false;
                if (Summary.MaxPlayers == 8 && (filterSeats & NumberOfSeats.Eight) != NumberOfSeats.Eight)
                    return false;
                if (Summary.MaxPlayers == 9 && (filterSeats & NumberOfSeats.Nine) != NumberOfSeats.Nine)
                    return false;
                if (Summary.MaxPlayers == 10 && (filterSeats & NumberOfSeats.Ten) != NumberOfSeats.Ten)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// With no registrants, the saved state is deleted. Otherwise each player's chips, placing,
        /// prize, token, rebuys, add-ons and exit time are copied into a snapshot. The save is
        /// chained after earlier saves, so snapshots are written in call order. The try block
        /// covers building the snapshot and the delete, not the chained save itself.
        /// </summary>
        public void BackupCreate()
        {
            try
            {
                if (RegisteredPlayers.Count == 0)
                {
                    TournamentState.Delete(Id);
                }
                else
                {
                    var state = new TournamentState();
                    state.IdTemplate = IdTemplate;
                    state.Summary = Summary;
                    state.Players = new List<PlayerState>(RegisteredPlayers.Count);
                    foreach (var player in RegisteredPlayers.Values)
                    {
                        var ps = new PlayerState();
                        ps.Id = player.Id;
                        ps.Chips = player.Money;
                        ps.EndingPosition = player.EndingPosition;
                        ps.EndingPrize = player.EndingPrize;
                        ps.EntryWithTokenId = player.EntryWithTokenId;
                        ps.NbRebuy = player.NbRebuy;
                        ps.NbAddOn = player.NbAddOn;
                        ps.DateOut = player.DateOut;
                        state.Players.Add(ps);
                    }


                    _taskSaveDatabase = _taskSaveDatabase.ContinueWith(t => state.SaveToDatabase());
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("Error when saving state of tournament", ex);
            }
        }

        /// <summary>
        /// Rebuilds only the player registry and the summary, without inserting a database row.
        /// SetStartDateTime re-arms the start timer only when the saved start time is still in the
        /// future.
        /// </summary>
        public static Tournament Recovery(TournamentState state)
        {
            var t = new Tournament();
            t.IdTemplate = state.IdTemplate;
            t.Summary = state.Summary;
            t.Id = state.Summary.Id;
            t.SetStartDateTime(state.Summary.DateStarting);

            var rank = 1;
            // For a tournament that had started (it is ended and paid on them), finishing places
            // are rebuilt by chip count. The biggest stack gets rank 1, and ties go to the better
            // saved position. Members who can no longer be found are skipped without taking a rank.
            foreach (PlayerState saved in state.Players.OrderByDescending(p => p.Chips).ThenBy(p => p.EndingPosition))
            {
                // A member who cannot be loaded is logged and skipped.
                var member = Member.Select(saved.Id);
                if (member == null)
                {
                    ExceptionLog.Log(string.Format("Cannot find player # {0} to recoverfrom tournament {1}", saved.Id, state.IdTemplate), new Exception());
                    continue;
                }
                var player = MemberConnection.CreatePlayerProfile(saved.Id);
                player.Money = saved.Chips;
                // For a tournament that had not started, the saved place is kept unchanged.
                player.EndingPosition = state.Summary.Started ? rank : saved.EndingPosition;
                player.EndingPrize = saved.EndingPrize;
                player.EntryWithTokenId = saved.EntryWithTokenId;
                player.DateOut = saved.DateOut;
                player.NbRebuy = saved.NbRebuy;
                player.NbAddOn = saved.NbAddOn;
                t.RegisteredPlayers.TryAdd(player.Id, player);
                rank++;
            }

            return t;
        }

        public string LogFileName
        {
            // Files are grouped into folders of 1000 ids: tournament 12345 logs to
            // mtt/12000/12345.txt.
            get { return System.IO.Path.Combine(Util.GetLogFolder(), "mtt", (Id - Id % 1000).ToString(), Id + ".txt"); }
        }

        /// <summary>
        /// Used in log lines, for example "#12 Sunday Special".
        /// </summary>
        public override string ToString()
        {
            return string.Format("#{0} {1}", Id, Summary.Name);
        }
    }
}
