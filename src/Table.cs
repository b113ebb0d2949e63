/*
 * Runs one poker table, either a ring game or a tournament table, as a state machine driven by one
 * background game-loop thread. Seats hold everyone seated; StartHand moves the ready players into
 * PlayersPlaying and deals, and Status then advances from PreFlop through PreTurn, PreRiver (and
 * PreEighthStreet for the declare variant) and PreFinalBet to HandEnd, each time IsBiddingOver
 * reports the betting round closed. Client actions such as Bid, Muck, JoinTable, seating and chip
 * purchases arrive on other threads, change shared fields and call CheckGameStatusUpdateNow to
 * wake the loop. Waits are expressed through _timeoutPause, which the loop honours before checking
 * status again. State changes are broadcast as ServerMsg lists to Viewers, appended to a per-hand
 * JSON log, and hands, seats and stacks are persisted through SQL and table backups.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;

namespace PokerGameServer
{
    /// <summary>
    /// A poker table
    /// </summary>
    public class Table
    {
        #region varable
        /// <summary>
        /// Length in seconds of the pause NotifyPlayerCanRebuy sets after a hand so that busted
        /// players can rebuy before the next deal; the same number is sent to clients as Value2 of
        /// the PlayerOutOfMoney message.
        /// </summary>
        private const int NbSecToRebuyWhenOutOfMoney = 8;
        private const double TimeToSendCardsPerPlayer = 0.1; // seconds to wait after sending each card
        private const double TimeMoveDealerToken = 0.2; // seconds to wait after moving the dealer token
        private const double TimeSendingCardFlop = 0.2; // seconds to wait after sending each card to flop
        private const double TimeSendingCardAfterFlop = 1; // seconds to wait after sending each card after flop
        private const double TimePlayerShowCard = 3; // seconds player have to show its cards (timeout is previously set to this value)
        private const double TimePlayerRevealCards = 2; //  seconds to wait before the server send all the players cards (timeout is previously set to this value)
        private const double TimeWaitMoveChipsToPot = 1; // seconds to wait after moving the chips to the pot before evaluating who's the winner
        private const double TimeWaitWinnerOfPot = 4; // seconds to wait after broadcasting the winner of the pot
        /// <summary>
        /// Size of the rolling windows used for both the average pot and the players-at-flop
        /// percentage: once a list holds 21 entries the oldest is dropped, so the summary values
        /// describe the last 20 ring hands.
        /// </summary>
        private const int StatsNbPotValueKeep = 20;

        /// <summary>
        /// Sentinel bid meaning fold in Bid and _InternalPlaceBet. Every other bid value is the
        /// player's total for the current betting round (his MoneyBid after acting), not the
        /// increment added by the action.
        /// </summary>
        public const int Fold = -1;
        /// <summary>
        /// Non-null only for ring tables, set by the template constructor or by
        /// ReadRecoveryFromState. Tournament tables leave it null and read name, type, blinds and
        /// limits from Tournament.Summary, which is why many properties below branch on it.
        /// </summary>
        public TableSummary SummaryRing { get; private set; }
        /// <summary>
        /// Players dealt into the current hand, in seat order. Each Player.Index is the player's
        /// position in this list and _indexCurrentPlayerTurn indexes into it; StartHand fills it
        /// and the end of HandEnd clears it.
        /// </summary>
        public ConcurrentList<Player> PlayersPlaying = new ConcurrentList<Player>();
        /// <summary>
        /// Running per-player totals keyed by player id, locked on the dictionary itself. HandEnd
        /// updates them and drops players who are no longer seated; PlayStatisticReset removes one
        /// entry.
        /// </summary>
        private readonly Dictionary<int, PlayStatistics> _playersStatistics = new Dictionary<int, PlayStatistics>();
        /// <summary>
        /// UTC moment the game loop must wait for before checking status again; null means no wait.
        /// CheckGameStatus returns false while the moment is in the future and clears it once it
        /// has passed. Written only through GameLoopSetWaitTimeout and GameLoopClearWaitTime, plus
        /// the break end in CheckTournamentPause.
        /// </summary>
        private DateTime? _timeoutPause;
        /// <summary>
        /// Fixed array of ten seats indexed by Player.Rank, null meaning empty; NbSeats may use
        /// fewer of them. _TakeSeat and LeaveSeat change it under lock(Seats), and seat arithmetic
        /// elsewhere wraps with % Seats.Length.
        /// </summary>
        public readonly Player[] Seats = new Player[10];
        /// <summary>
        /// Main pot at index 0 followed by side pots that MoveMoneyToPot opens for all-in players;
        /// most accesses lock on the list.
        /// </summary>
        private readonly List<Pot> _pots = new List<Pot>();

        /// <summary>
        /// The single thread running ThreadLoop, or null when none runs. CheckGameStatusUpdateNow
        /// creates it with a double check under _lockCreateGameLoopThread, and ThreadLoop sets it
        /// back to null when it exits.
        /// </summary>
        private Thread _threadGameLoop;
        /// <summary>
        /// True from StartHand until the last step of HandEnd; ChangeStatus and DisconnectMember
        /// use it to decide whether a player can be unseated immediately.
        /// </summary>
        private bool _handRunning;
        /// <summary>
        /// When true, CheckGameStatusUpdateNow returns without creating or waking the loop, and
        /// ThreadLoop skips status checks and only keeps waking on its timer.
        /// </summary>
        public bool __SuspendGameLogic;
        /// <summary>
        /// When true, BroadcastMessagesAndWait skips its pacing sleep and HandEnd leaves Status at
        /// None instead of Waiting.
        /// </summary>
        public bool __RemoveDelay;
        /// <summary>
        /// True only while the loop thread is blocked in Monitor.Wait on _locker.
        /// </summary>
        public bool IsWaiting;

        /// <summary>
        /// Replaced by a new deck at the start of each hand; hole cards, board cards and both
        /// run-it-twice boards are drawn from it.
        /// </summary>
        private Deck _deck;
        private Player _currentPlayerTurn;
        
        /// <summary>
        /// DateTime.MinValue means no timebank is running; otherwise the UTC time the current
        /// player's timebank started. IsBiddingOver sets it and _InternalPlaceBet charges the
        /// elapsed seconds from it.
        /// </summary>
        private DateTime _usingTimebank = DateTime.MinValue;
        /// <summary>
        /// Highest tournament blind level already announced from this table, so each increase is
        /// broadcast once per table.
        /// </summary>
        int _lastBroadcastBlindLevel;
        /// <summary>
        /// Index into PlayersPlaying of the player to act, or -1 when nobody is to act.
        /// </summary>
        private int _indexCurrentPlayerTurn = -1;
        /// <summary>
        /// These three hold the call amount, minimum raise and maximum bid last offered to the
        /// acting player by GetPlayerTurnChangeMsg; Bid validates incoming bids against them and
        /// SendTableInfoToMember re-sends them to a joining client.
        /// </summary>
        private long _PlayerMinBet;
        private long _PlayerMinRaise;
        private long _PlayerMaxRaise;
        /// <summary>
        /// Sequence number stamped on broadcast messages whose type value is below 1000,
        /// incremented under _LockBroadcast.
        /// </summary>
        private int _idMessage;
        
        /// <summary>
        /// Writer for the current hand's JSON log, opened in StartLogging and closed in
        /// CloseLogFile. While it is null, LogToHandFile sends ring-table messages to the table log
        /// instead.
        /// </summary>
        StreamWriter _logFileHand;
        /// <summary>
        /// _lockBet serializes client bids with the timeout handling in IsBiddingOver so both
        /// cannot act on the same turn; _locker is the monitor ThreadLoop waits on and
        /// CheckGameStatusUpdateNow pulses; _LockBroadcast keeps message numbering, logging and
        /// sending in one order.
        /// </summary>
        private readonly object _lockBet = new object();
        private readonly object _lockLog = new object();
        private readonly object _locker = new object();
        private readonly object _lockCreateGameLoopThread = new object();
        private readonly object _LockBroadcast = new object();

        /// <summary>
        /// Whether winners' cards are shown at showdown. Set true at each hand start, false when
        /// every other player has folded, and true again if that last player chooses to show
        /// through Muck.
        /// </summary>
        bool _winnerRevealCard = true;
        /// <summary>
        /// Ids of players who took an add-on during the current tournament break; cleared at each
        /// break start so each player can take at most one per break.
        /// </summary>
        readonly List<int> _lstPlayerTookAddOnDuringBreak = new List<int>();

        /// <summary>
        /// Extra board cards for the first and second run when a hand is run twice; they complete
        /// PublicCards for pot 0 and pot 1 respectively. Null whenever no run-it-twice is in
        /// progress.
        /// </summary>
        List<Card> PublicCardsR2T1;
        List<Card> PublicCardsR2T2;

        /// <summary>
        /// Ids of players offered a rebuy after the last hand. Once the list becomes empty the
        /// rebuy pause is cleared; StartHand resets it to null.
        /// </summary>
        private List<int> _lstPlayersCanTakeRebuyWait;
        /// <summary>
        /// Start times of ring hands during the last hour; its count becomes
        /// SummaryRing.HandPerHour.
        /// </summary>
        private readonly LinkedList<DateTime> _statsHandStarted = new LinkedList<DateTime>();
        private readonly List<double> _statsPercentagePlayersAtFlop = new List<double>();
        private readonly List<long> _statsPotValue = new List<long>();
        /// <summary>
        /// Cached answer of CanR2T for the current hand: null while undecided (StartHand resets
        /// it), then true or false.
        /// </summary>
        bool? IsHandInR2T;
        #endregion
        #region properties

        /// <summary>
        /// Index of the seat of the dealer
        /// </summary>
        public int SeatDealer { get; set; }
        /// <summary>
        /// Seat ranks that posted the small and big blind in the last hand, -1 before any hand.
        /// They drive the ring rule that keeps players seated between them out until the big blind
        /// reaches them.
        /// </summary>
        private int SeatSmallBlind { get; set; }
        private int SeatBigBlind { get; set; }

        /// <summary>
        /// Members watching the table
        /// </summary>
        public ConcurrentDictionary<int, MemberConnection> Viewers { get; private set; }

        /// <summary>
        /// Holds the id only while SummaryRing is null, i.e. on tournament tables; ring tables keep
        /// the id inside their summary.
        /// </summary>
        int _id;
        /// <summary>
        /// a Unique Id per table
        /// </summary>
        public int Id
        {
            get { return (SummaryRing != null) ? SummaryRing.Id : _id; }
            private set
            {
                if (SummaryRing == null)
                {
                    _id = value;
                    return;
                }
                SummaryRing.Id = value;
            }
        }
        private string Name => SummaryRing != null ? SummaryRing.Name : Tournament.Summary.Name;

        public TableType Type => SummaryRing != null ? SummaryRing.Type : Tournament.Summary.Type;
        private VariantType Variant => IsTournament ? Tournament.Summary.Variant : SummaryRing.Variant;
        /// <summary>
        /// Tournament setting wins when Tournament is set; otherwise the ring summary is read, so
        /// at least one of the two must exist.
        /// </summary>
        private bool IsFast => Tournament?.Summary.IsFast ?? SummaryRing.IsFast;
        public bool IsAnonymous => SummaryRing?.IsAnonymous ?? false;
        /// <summary>
        /// Seconds a player has for each action before his timebank starts; fast tables use the
        /// shorter setting.
        /// </summary>
        private int TimeToPlay => IsFast? Settings.TimeToPlayFast : Settings.TimeToPlayNormal; // number of second to reply
        /// <summary>
        /// Logs are grouped in folders of 1000 ids. For example, table 12345 logs to
        /// table/12000/12345.txt.
        /// </summary>
        public string LogFileName => Path.Combine(Util.GetLogFolder(), "table", (Id - Id % 1000).ToString(), Id + ".txt");

        /// <summary>
        /// Id of the Poker Template use to create this table.
        /// Special case 1: idTemplate is 0 for Tournaments
        /// </summary>
        public int IdTemplate { get; private set; }

        /// <summary>
        /// 1 for the first table of a template; higher values come from splitting a busy table, and
        /// the ring constructor appends " #n" to the name for them.
        /// </summary>
        public int Instance { get; private set; }

        /// <summary>
        /// The small blind. The big blind is always BlindCurrent * 2 in this class, and the minimal
        /// raise defaults are derived from it.
        /// </summary>
        long BlindCurrent => Tournament?.Summary.BlindCurrent ?? SummaryRing.Blind;
        LimitType Limit => Tournament?.Summary.Limit ?? SummaryRing.Limit;
        Currency Currency => IsTournament ? Tournament.Summary.Currency : SummaryRing.Currency;
        bool IsPrivate => IsTournament ? Tournament.Summary.Private : SummaryRing.IsPrivate;
        /// <summary>
        /// 0 for ring tables, which is also the value written to the Hand row and stamped on
        /// broadcast messages.
        /// </summary>
        int IdTournament => Tournament?.Id ?? 0;

        /// <summary>
        /// Indicates a table for a Tournament
        /// </summary>
        public bool IsTournament => Type == TableType.MTT || Type == TableType.SitNGo;

        public Tournament Tournament { get; }
        /// <summary>
        /// Identity of the current row in the Hand table, obtained from GetNextHandNumber; it also
        /// names the hand log file and is passed to the cheating analysis.
        /// </summary>
        public long HandNumber { get;  private set; }
        /// <summary>
        /// Smallest total bid that counts as a full raise in the current round; StartBiddingRound
        /// sets it to the big blind and _InternalPlaceBet recomputes it after each bet or raise.
        /// </summary>
        long MinimalRaise { get; set; }

        /// <summary>
        /// Largest MoneyBid in the current round, i.e. the amount to call; 0 at the start of a
        /// round.
        /// </summary>
        public long HighestBid { get; set; }
        /// <summary>
        /// Size of the last full raise (new highest bid minus the previous one); 0 after an all-in
        /// that was too short to count as a raise.
        /// </summary>
        private long LastRaise { get; set; }

        /// <summary>
        /// Highest bid as a Raise button. With short stack player, highest bid could be higher than this value, but wont be shown to player.
        /// </summary>
        private long HighestBidAsAValidRaise { get; set; } 

        /// <summary>
        /// _isBiddingPhaseOver ends only the current round and is reset at each new round.
        /// _isAllBiddingPhaseOver is set by MoveMoneyToPot when an uncalled bet is returned and
        /// stays set until the next hand, so nobody is asked to act again.
        /// </summary>
        bool _isBiddingPhaseOver;
        bool _isAllBiddingPhaseOver;

        /// <summary>
        /// Reads true if either flag is set, so GetActivePlayer returns null for the rest of the
        /// hand once _isAllBiddingPhaseOver is set.
        /// </summary>
        private bool IsBiddingPhaseOver
        {
            get { return _isAllBiddingPhaseOver || _isBiddingPhaseOver; }
            set
            {
                // Only a change has an effect. Setting true clears the turn through
                // SetCurrentPlayerTurn(-1), which returns before touching this property; setting
                // false leaves the current turn untouched.
                if (_isBiddingPhaseOver != value)
                {
                    _isBiddingPhaseOver = value;
                    if (value) SetCurrentPlayerTurn(-1, "Bidding phase is over");
                }
            }
        }

        /// <summary>
        /// Name of the next stage rather than the one just completed: PreTurn means the flop is out
        /// and betting before the turn is running.
        /// </summary>
        public GameStatus Status { get; private set; }
        public List<Card> PublicCards { get; set; }
        /// <summary>
        /// Ids of members waiting for a seat, in join order; null until the first join. LeaveSeat
        /// seats its first connected entry in the freed seat.
        /// </summary>
        List<int> WaitingList { get; set; }
        #endregion
        #region Constructors

        /// <summary>
        /// For the sake of the Json serializer, don't use
        /// </summary>
        public Table()
        {
        }

        /// <summary>
        /// For Ring tables created from a template
        /// </summary>
        /// <param name="templateRing"></param>
        /// <param name="instance">Instance of the table created. Normally 1, will be 2 or more in case of a table split</param>
        public Table(TableTemplate templateRing, int instance)
        {
            // We create the game table with name, variant, Limit... depending on the parameter returned by the game settings

            SummaryRing = new TableSummary
            {
                Id = GetIdTable(instance, templateRing.IdTemplate),
            };
            // The id is set first so the summary is created with it; CopyDataToSummary then fills
            // the remaining fields, and the instance suffix is appended afterwards so it is not
            // overwritten.
            templateRing.CopyDataToSummary(SummaryRing);
            if (instance > 1) SummaryRing.Name += " #" + instance;
            IdTemplate = templateRing.IdTemplate;
            Instance = instance;
            Init();
        }

        /// <summary>
        /// For MTT or SNG
        /// </summary>
        /// <param name="tournament"></param>
        /// <param name="instance"></param>
        public Table(Tournament tournament, int instance)
        {
            // Create the entry in the database (table 'table')
            using (SqlConnection conn = Sql.GetConnection())
            {
                // Tournament tables insert a fresh [table] row every time instead of reusing one
                // by template and instance, and the new identity becomes the table id.
                SqlCommand cmd = new SqlCommand("insert into [table] (idTournament, instance) values (@pidTournament, @pinstance); select @@identity;", conn);
                cmd.Parameters.Add("@pidTournament", SqlDbType.Int).Value = tournament.Id;
                cmd.Parameters.Add("@pInstance", SqlDbType.Int).Value = instance;
                // SummaryRing is still null here, so the Id setter stores the value in _id.
                Id = Sql.DbNullToInt(cmd.ExecuteScalar());
            }

            // Tournament must be set before Init and before any property that branches on
            // IsTournament is read.
            Tournament = tournament;
            IdTemplate = tournament.IdTemplate; // 0 for Tournaments
            Init();
        }

        /// <summary>
        /// Load the id of the table
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="idTemplate"></param>
        /// <returns>return 0 if error</returns>
        private static int GetIdTable(int instance, int idTemplate)
        {
            if (idTemplate == 0) // It's a tournament (MTT or SNG)
                return instance; // We return the instance number. Instance variable should be 1, except if we want to simulate a big number of tournaments.

            // Ring tables reuse the same [table] row for a given template and instance, so the id
            // stays stable across server restarts; a row is inserted only when the lookup returns
            // 0.
            using (SqlConnection conn = Sql.GetConnection())
            {
                // We search the table id based on the id of the template
                SqlCommand cmd = new SqlCommand("select id from [table] where idTemplate = @pidTemplate and instance = @pinstance", conn);
                cmd.Parameters.Add("@pidTemplate", SqlDbType.Int).Value = idTemplate;
                cmd.Parameters.Add("@pInstance", SqlDbType.Int).Value = instance;
                int idTable = Sql.DbNullToInt(cmd.ExecuteScalar());

                // If not found in the the database, it means no database already exists for this template. We create it and read the new idTable
                if (idTable == 0)
                {
                    SqlCommand cmd2 = new SqlCommand("insert into [table] (idTemplate, instance) values (@pidTemplate, @pinstance); select @@identity;", conn);
                    cmd2.Parameters.Add("@pidTemplate", SqlDbType.Int).Value = idTemplate;
                    cmd2.Parameters.Add("@pInstance", SqlDbType.Int).Value = instance;
                    idTable = Sql.DbNullToInt(cmd2.ExecuteScalar());
                }
                return idTable;
            }
        }

        /// <summary>
        /// Init the table
        /// </summary>
        public void Init()
        {
            // -1 blind seats switch off the big-blind waiting rule in DeterminePlayerReadyToPlay
            // until a hand has posted blinds. Viewers is replaced, so calling Init again drops
            // every current viewer.
            SeatSmallBlind = -1;
            SeatBigBlind = -1;
            Viewers = new ConcurrentDictionary<int, MemberConnection>();

            PublicCards = new List<Card>();
            PublicCardsR2T1 = null;
            PublicCardsR2T2 = null;
            Status = GameStatus.Waiting;
        }

        /// <summary>
        /// Ring tables only, since SummaryRing is null for tournaments. With 20 values stored,
        /// adding a 21st drops the oldest and AveragePot becomes the truncated mean of the
        /// remaining 20.
        /// </summary>
        void StatsAddPotValue(long value)
        {
            if (Type == TableType.Ring)
            {
                _statsPotValue.Add(value);
                if (_statsPotValue.Count > StatsNbPotValueKeep) _statsPotValue.RemoveAt(0);
                SummaryRing.AveragePot = (long)_statsPotValue.Average();
            }
        }

        /// <summary>
        /// Called right after the flop is dealt, so it measures the share of dealt players who did
        /// not fold preflop. For example 3 of 6 gives 0.5; with 0.5 and 1.0 in the window the
        /// summary shows 75.
        /// </summary>
        void StatsNbPlayersAtFlop()
        {
            if (Type == TableType.Ring)
            {
                int nbStillPlaying = 0;
                foreach (Player p in PlayersPlaying) if (!p.HasFold) nbStillPlaying++;
                _statsPercentagePlayersAtFlop.Add((double)nbStillPlaying / PlayersPlaying.Count);
                if (_statsPercentagePlayersAtFlop.Count > StatsNbPotValueKeep) _statsPercentagePlayersAtFlop.RemoveAt(0);
                SummaryRing.PlayerFlop = (int) Math.Round(100.0 * _statsPercentagePlayersAtFlop.Average());
            }
        }

        /// <summary>
        /// Also sends zeroed statistics to the member so the client display resets with the server
        /// totals.
        /// </summary>
        public void PlayStatisticReset(int idPlayer)
        {
            lock (_playersStatistics)
            {
                _playersStatistics.Remove(idPlayer);
            }
            // Sent even when no statistics existed for the player.
            SendMessageToMember(idPlayer, ServerMsg.PlayStatistics(Id, idPlayer, 0, 0, 0, 0));
        }
        #endregion
     

        /// <summary>
        /// -1 clears the turn. Any other index also reopens the current round by setting
        /// IsBiddingPhaseOver false, but leaves _isAllBiddingPhaseOver as it is.
        /// </summary>
        private void SetCurrentPlayerTurn(int index, string reason)
        {
            _indexCurrentPlayerTurn = index;
            if (index == -1)
            {
                _currentPlayerTurn = null;
                return;
            }
            _currentPlayerTurn = PlayersPlaying[index];
            IsBiddingPhaseOver = false;
        }

        private bool CheckGameStatus()
        {
            // While a pause is pending nothing runs; once it has expired it is cleared before
            // dispatching, so the handler starts with no wait pending.
            if (_timeoutPause.HasValue)
            {
                if (_timeoutPause >= DateTime.UtcNow)
                    return false;

                GameLoopClearWaitTime("Timeout is over");
            }

            // Returning true makes ThreadLoop call again right away; false makes it go back to
            // waiting on the monitor.
            try
            {
                // Check if the state of the table is in concordance with the state of the poker engine (Waiting, Running... )
                switch (Status)
                {
                    case GameStatus.Waiting:
                        // A waiting table starts a new hand only while the engine reports Running,
                        // so a stopping server finishes current hands without dealing new ones.
                        if (PokerEngine.Current.Status != ServerStatus.Running)
                            return false;

                        return CheckWaitingPlayers();

                    case GameStatus.PreFlop:
                        // Street states return true even when nothing moved. When a player is to
                        // act, GetPlayerTurnChangeMsg has already set a pause, so the next call
                        // stops at the pause check until the timeout passes or a bid clears it.
                        CheckPreFlop();
                        return true;

                    case GameStatus.PreTurn:
                        CheckPreTurn();
                        return true;

                    case GameStatus.PreRiver:
                        CheckPreRiver();
                        return true;

                    // Only the declare variant (HoldEmOneCardVisible) reaches this state, through
                    // CheckPreRiver.
                    case GameStatus.PreEighthStreet:
                        CheckSeventhStreet();
                        return true;

                    case GameStatus.PreFinalBet:
                        CheckFinalBet();
                        return true;

                    case GameStatus.HandEnd:
                        HandEnd();
                        return true;
                }
            }
            catch (Exception e)
            {
                ExceptionLog.Log("Error in Check Game Status for table #" + Id, e, true);
                Thread.Sleep(5000);
            }
            return false;
        }

        /// <summary>
        /// Runs under Tournament.LockThread because eliminating players, balancing, dissolving and
        /// moving players between tables touch other tables of the same tournament.
        /// </summary>
        private void CheckTournamentPlayerOutOfMoney()
        {
            Monitor.Enter(Tournament.LockThread);
            try
            {
                // Busted players are processed in ascending order of chips put in this hand, so
                // when two players bust together the one who had less in the pot is eliminated
                // first.
                IOrderedEnumerable<Player> orderedPlayers = Seats.Where(p => p != null && p.Money == 0).OrderBy(p => p.MoneyBidTotal);
                var found = false;
                foreach (Player p in orderedPlayers)
                {
                    Tournament.OutOfMoney(p, this);
                    found = true;
                }
                // Only multi-table tournaments rebalance, and only after at least one elimination.
                if (Type == TableType.MTT && found) Tournament.BalanceTables();

                // When the tournament dissolves this table, no player move is attempted from it.
                if (Tournament.MttCheckCollapse(this))
                {
                    LogToTable("Table disolved MTT");
                    return;
                }

                // A non-null result names one player, the target table and seat; that player is
                // moved and flagged so later code knows the move was for balancing.
                Tournament.MovingPlayerData data = Tournament.CheckMovingPlayerBecauseUnbalanced(this);
                if (data != null)
                {
                    Logfile.Log(LogFileName, " -> Balancing tables Moving {0} to {1} at steat {2}", data.Player, data.Table, data.Seat);
                    Tournament.MttMoveToAnotherTable(data.Player, data.Table, data.Seat);
                    data.Player.HasMoveBalance = true;
                }
            }
            finally
            {
                Monitor.Exit(Tournament.LockThread);
            }
        }

        /// <summary>
        /// Returns true only when a hand was started, so the loop keeps polling a waiting table at
        /// its timer rate instead of spinning.
        /// </summary>
        private bool CheckWaitingPlayers()
        {
            if (IsTournament) CheckTournamentPlayerOutOfMoney();
            // During a tournament break no hand starts; CheckTournamentPause sets the pause to the
            // break end.
            if (IsTournament && CheckTournamentPause()) return false;

            // May unseat ring players and change statuses as a side effect, so it runs before any
            // count is taken.
            HashSet<Player> readyToPlay = DeterminePlayerReadyToPlay();


            // Fewer than two ready players means no hand can start.
            if (readyToPlay.Count <= 1)
            {
                // In a ring game every seated player gets PlayLastRound and Started is cleared, so
                // when a hand can start again it goes through StartGame and nobody is held back or
                // charged by the big-blind rules.
                if (Type == TableType.Ring)
                {
                    // Only 1 player left, the hand cannot start
                    foreach (Player p in Seats.Where(p => p != null)) p.PlayLastRound = true;
                    SummaryRing.Started = false;
                }
                else // MTT and SNG
                {
                    Monitor.Enter(Tournament.LockThread);
                    try
                    {
                        // The tournament ends only when exactly one registered player in the whole
                        // tournament still has chips, not merely one at this table.
                        if (readyToPlay.Count == 1)
                        {
                            // If one player only with some chips, the tournament is over and the player as won
                            if (Tournament.RegisteredPlayers.Values.Count(p => p.Money > 0) == 1)
                            {
                                Player player = readyToPlay.FirstOrDefault();
                                Logfile.Log(LogFileName, "Only 1 player remaining in the game {0}", player);
                                Tournament.OutOfMoney(player, this);
                                Tournament.EndTournament();
                                PokerEngine.Current.TournamentComplete(Tournament);
                            }
                        }
                    }
                    finally 
                    {
                        Monitor.Exit(Tournament.LockThread);
                    }
                }
                return false;
            }

            if (Type == TableType.Ring)
            {
                if (readyToPlay.Count >= 2)
                {
                    // First hand after a stop: StartGame marks the game started and resets
                    // SeatDealer so FindDealer picks the dealer afresh.
                    if (!SummaryRing.Started)
                    {
                        LogToTable("Start Game");
                        StartGame();
                    }
                }
                else
                {
                    SummaryRing.Started = false;
                }
            }

            // The dealer is chosen before the ring big-blind rule is applied, because that rule
            // counts positions from the dealer.
            Player dealer = FindDealer(readyToPlay);
            RingRemoveReadyWithBbRule(readyToPlay, dealer);

            StartHand(readyToPlay, dealer);
            return true;
        }

        /// <summary>
        /// Players ready to play at this table (have not folded, not disconnected, etc.)
        /// </summary>
        /// <returns></returns>
        public HashSet<Player> DeterminePlayerReadyToPlay()
        {
            // Walks the seats in order and for each player either skips him for this hand, unseats
            // him (ring only), or adds him to the returned set. Status changes made here are
            // broadcast immediately.
            HashSet<Player> readyToPlay = new HashSet<Player>();
            foreach (Player p in Seats)
            {
                if( p == null)
                    continue;
                // A player still holding cards is skipped, and StartHand counts that as a skipped
                // hand. On tournament tables, once more than 5 hands were skipped (the sixth), the
                // cards are cleared and the player is evaluated normally below.
                if (p.NbCards > 0)
                {
                    if (IsTournament)
                    {
                        if (p.HandsSkipped > 5) // Eject from game (to handle error in the game)
                        {
                            ExceptionLog.Log($"Player {p} skipped 5 hands because he got cards in his hand. Making him back into the game", new Exception());
                            p.Cards.Clear();
                        }
                        else continue;
                    }
                    else continue; // Player haven't folded => It's a restarted table. Skip this player that have already cards
                }

                MemberConnection member =PokerEngine.Current.GetMember(p.Id);
                // A ring player is unseated when he has no connection, skipped at least 5 hands
                // while not Normal, ran out of time, left gracefully, or has been disconnected for
                // more than two minutes.
                if (Type == TableType.Ring)
                {
                    // Kick disconnected players
                    if (member == null || (p.HandsSkipped >= 5 && p.Status != PlayerStatus.Normal) 
                                       || p.Status == PlayerStatus.OutOfTime
                                       || member.UserGracefullyDisconnect
                                       || (!member.IsConnected && member.DisconnectedSince.AddMinutes(2) < DateTime.UtcNow) )
                    {
                        LogToTable("Leave seat {0}. Idle time {1}, Hand Skipped: {2}, Status:{3}", p, p.IdleTime, p.HandsSkipped, p.Status);
                        LeaveSeat(p);
                        continue;
                    }
                }

                // PressBack, set after a timeout, becomes SittingOut here, so the player misses
                // hands until he returns to Normal. Tournament players are dealt in whatever their
                // status.
                if (p.Status == PlayerStatus.PressBack) _changeStatus(p, PlayerStatus.SittingOut);

                // Check the player's state
                if (p.Status != PlayerStatus.Normal && !IsTournament) continue;
                // Players with an empty stack wait for a rebuy or reload.
                if (p.Money == 0) continue; // Doesn't have any more chips
                // Ring big-blind rule: a player who did not play the last round and sits anywhere
                // from the last small-blind seat to the last big-blind seat, clockwise and both
                // ends included, waits so he cannot enter without paying blinds. The declare
                // variant, which has no blinds, skips the rule.
                if (Type == TableType.Ring)
                {
                    // Doesn't play this time because of BB/SB rule
                    if (Variant != VariantType.HoldEmOneCardVisible && SummaryRing.Started && !p.PlayLastRound)
                        if (SeatSmallBlind != -1 && SeatBigBlind != -1 && IsSeatBetween(p.Rank, SeatSmallBlind, SeatBigBlind))
                            continue;
                }
                readyToPlay.Add(p);
            }

            // With more than two ready players, the player who would be first to act after the big
            // blind (counting from the previous dealer seat) and who asked to sit out until his
            // big blind is set to SittingOut and left out now.
            if (Type == TableType.Ring && readyToPlay.Count > 2 && SeatDealer != -1)
            {
                Player dealer = Seats[SeatDealer];
                if (dealer != null)
                {
                    Player smallBlind = PlayerAfter(dealer, readyToPlay);
                    if (smallBlind != null)
                    {
                        Player bigBlind = PlayerAfter(smallBlind, readyToPlay);
                        if (bigBlind != null)
                        {
                            Player utg = PlayerAfter(bigBlind, readyToPlay);
                            if (utg.SitOutNextBb)
                            {
                                _changeStatus(utg, PlayerStatus.SittingOut);
                                readyToPlay.Remove(utg);
                            }
                        }
                    }
                }
            }

            return readyToPlay;
        }

        /// <summary>
        /// For a tournament's first hand (SeatDealer below 0), each ready player draws one face-up
        /// card from a fresh deck and the highest DealerValue gets the button. Otherwise the button
        /// moves clockwise to the next ready player who played the last round; if none qualifies,
        /// any ready player is taken.
        /// </summary>
        private Player FindDealer(HashSet<Player> playersReadyToPlay)
        {
            // Did you read about the drawn cards for the dealer button? This is used to determine the dealer seat in tournaments before making or breaking tables. The player who wins the draw to determine the dealer seat for a poker game would get the first dealer button.
            Player pDealer = null;
            // Each player's draw is broadcast with a short pause, all cards are then revealed and
            // shown for two seconds, and finally discarded before the hand starts.
            if (IsTournament && SeatDealer < 0)
            {
                var msgs = new List<ServerMsg>();
                Deck deck = new Deck();
                foreach (Player p in playersReadyToPlay)
                {
                    msgs.Add(ServerMsg.CardDiscard(p.Id));
                    Card card = deck.GetCardVisible();
                    p.Cards = new List<Card>();
                    p.Cards.Add(card);
                    msgs.Add(ServerMsg.SendCard(p.Id, card, -1, playersReadyToPlay.Count));
                    BroadcastMessagesAndWait(msgs, TimeToSendCardsPerPlayer, "send card for dealer lotery");
                }
                foreach (Player p in playersReadyToPlay) PlayerRevealCard(p, msgs);
                BroadcastMessagesAndWait(msgs, TimePlayerRevealCards, "let player view the dealer lotery cards");
                foreach (Player p in playersReadyToPlay) msgs.Add(ServerMsg.CardDiscard(p.Id));
                BroadcastMessages(msgs);
                // Dealt hands recreate Cards later, so the drawn card does not stay in the
                // player's hand.
                pDealer = playersReadyToPlay.OrderByDescending(p => p.Cards[0].DealerValue).First();
                foreach (Player p in playersReadyToPlay) p.PlayLastRound = true;
            }
            else
            {
                // The highest rank become the dealer (normally 1 the first time)
                for (int i = SeatDealer + 1; i < SeatDealer + Seats.Length; i++)
                {
                    // For example with SeatDealer 3 the scan visits seats 4 to 9 then 0 to 2.
                    Player p = Seats[i % Seats.Length];
                    if (p != null && p.PlayLastRound && playersReadyToPlay.Contains(p))
                    {
                        pDealer = p;
                        break;
                    }
                }
            }
            // Needs a non-empty set; CheckWaitingPlayers only gets here with at least two ready
            // players.
            if (pDealer == null) pDealer = playersReadyToPlay.First();
            return pDealer;
        }

        /// <summary>
        /// Ring big-blind rule for a running game with more than two ready players. Newcomers
        /// (PlayLastRound false) in the small-blind position are dropped while at least three
        /// regulars remain, then every newcomer between the big blind and the dealer who has not
        /// agreed to post a big blind is dropped.
        /// </summary>
        private void RingRemoveReadyWithBbRule(HashSet<Player> playersReadyToPlay, Player pDealer)
        {
            // With two ready players both blinds are always posted by them, so no one is dropped.
            if (Type == TableType.Ring && SummaryRing.Started && playersReadyToPlay.Count > 2)
            {
                // Example: dealer seat 0 and newcomer at seat 1 with regulars at 2, 4 and 6: seat
                // 1 is dropped, seat 2 becomes small blind and seat 4 big blind.
                Player p = PlayerAfter(pDealer, playersReadyToPlay);
                while (!p.PlayLastRound && playersReadyToPlay.Count(pl => pl.PlayLastRound) >= 3) // skip small blind
                {
                    playersReadyToPlay.Remove(p);
                    p = PlayerAfter(pDealer, playersReadyToPlay);
                    if (playersReadyToPlay.Count <= 2) return; // Only small and big blind player, so no special big blind rule takes place
                }
                // Starts at the seat after the big blind and stops at the dealer seat; in the
                // example above seat 5, if it held a newcomer, would be dropped and seat 6 kept.
                int rankUtg = PlayerAfter(p, playersReadyToPlay).Rank + 1, iSeat;
                while ((iSeat = rankUtg % Seats.Length) != pDealer.Rank)
                {
                    Player player = Seats[iSeat];
                    if (player != null && playersReadyToPlay.Contains(player) && !player.PlayLastRound && !player.AgreeToPayBBToPlayNow) playersReadyToPlay.Remove(player);
                    rankUtg++;
                }
            }
        }

        /// <summary>
        /// Counts occupied seats, including players not in the current hand.
        /// </summary>
        public int NbSeatsWithPlayer => Seats.Count(s => s != null);

        /// <summary>
        /// Walks counter-clockwise starting at the seat before the dealer and returns the first
        /// occupied seat it finds, or null.
        /// </summary>
        public Player FindPlayerBeforeDealer()
        {
            for (int i = SeatDealer - 1 + Seats.Length; i > 0; i--)
            {
                Player player = Seats[i%Seats.Length];
                if (player != null) return player;
            }
            return null;
        }

        /// <summary>
        /// Counts occupied seats counter-clockwise from the dealer and tells whether the given
        /// player is among the first iSeat of them. Example: dealer at 5, seat 4 empty, A at 3, B
        /// at 2, C at 1 and iSeat 2: A and B give true, C gives false.
        /// </summary>
        public bool IsPlayerBeforeDealerByAtMax(Player player, int iSeat)
        {
            int rank = 1;
            for (int i = SeatDealer - 1 + Seats.Length; i > 0; i--)
            {
                Player currentPlayer = Seats[i % Seats.Length];
                if (currentPlayer == player) return rank <= iSeat;
                if (currentPlayer != null) ++rank;
            }
            return false;  // player is dealer
        }

        /// <summary>
        /// Returns the first empty seat found counter-clockwise from the dealer that is not in the
        /// dealer-to-big-blind range (both ends included), or -1.
        /// </summary>
        public int FindEmptySeatBeforeDealer()
        {
            for (int i = SeatDealer - 1 + Seats.Length; i > 0; i--)
            {
                if (Seats[i % Seats.Length] == null && !IsSeatBetween(i % Seats.Length, SeatDealer, SeatBigBlind)) return i % Seats.Length;
            }
            return -1;
        }


        /// <summary>
        /// Next seat clockwise after the reference whose player is in validEntry, wrapping around
        /// and never returning the reference itself; null if none. Example: reference at 8 and
        /// valid players at 2 and 8 visits 9, 0, 1 and returns seat 2.
        /// </summary>
        private Player PlayerAfter(Player pReference, HashSet<Player> validEntry)
        {
            // List of players ready to play who have different rank
            for (int i = pReference.Rank + 1; i < pReference.Rank + Seats.Length; i++)
            {
                Player p = Seats[i % Seats.Length];
                if (p != null && validEntry.Contains(p)) return p;
            }
            return null;
        }

        /// <summary>
        /// True when seatRank is reached walking clockwise from seat1 up to seat2, both included.
        /// Example with ten seats: from 8 to 1 covers 8, 9, 0 and 1, so seat 9 gives true and seat
        /// 7 false.
        /// </summary>
        private bool IsSeatBetween(int seatRank, int seat1, int seat2)
        {
            for (int i = seat1; i < seat1 + Seats.Length; i++)
            {
                int iSeat = i%Seats.Length;
                if (iSeat == seatRank) return true;
                if (iSeat == seat2) return false;
            }
            return false;
        }

        /// <summary>
        /// Tells whether the reference is the first player in the list seated after the given seat
        /// (wrapping to the first player), i.e. the next to post the big blind. With two or fewer
        /// players it is always true.
        /// </summary>
        private static bool IsSeatAfter(IList<Player> playersReadyToPlay, Player playerReference, int seat)
        {
            if (playersReadyToPlay.Count <= 2) return true;
            foreach (Player p in playersReadyToPlay)
                if (p.Rank > seat) return p == playerReference;
            return playersReadyToPlay[0] == playerReference;
        }


        /// <summary>
        /// Start the game
        /// </summary>
        public void StartGame()
        {
            // Marks the ring game started so later hands apply the big-blind rules; tournaments
            // wait 30 seconds before the first hand, and SeatDealer -1 makes FindDealer choose the
            // first dealer.
            if (Type == TableType.Ring)
            {
                SummaryRing.Started = true;
            }
            LogToTable("Game start on {0} {1}", ToString(), Type);
            if (IsTournament) GameLoopSetWaitTimeout(TimeSpan.FromSeconds(30), "wait before start tournament");
            SeatDealer = -1;
        }


        /// <summary>
        /// Resets per-hand state, builds PlayersPlaying in seat order with Index 0..n-1, records
        /// the hand in the database, opens its log and sends the opening messages, then hands over
        /// to StartHandWithDealer for blinds and dealing.
        /// </summary>
        public void StartHand(ICollection<Player> readyToPlay, Player pDealer)
        {
            if (pDealer == null)
            {
                Logfile.Log(LogFileName, "No dealer cannot start hand");
                return;
            }
            // Clearing the run-it-twice cache, the all-rounds flag and the rebuy offer list makes
            // the new hand start from a clean state.
            IsHandInR2T = null;
            _handRunning = true;
            _isAllBiddingPhaseOver = false;
            _lstPlayersCanTakeRebuyWait = null;
            Status = GameStatus.PreFlop;

            // Preparing
            int index = 0;
            // Every seated player's per-hand money fields are reset, including players sitting
            // this hand out, so their stale bids cannot show in totals.
            foreach (Player p in Seats)
            {
                if (p == null) continue;
                p.MoneyBid = 0;
                p.MoneyBidTotal = 0;
                p.MoneyWon = 0;
                p.IsDealer = false;
                p.HasFold = false;
                p.RakePaidThisHand = 0;
                if (readyToPlay.Contains(p))
                {
                    PlayersPlaying.Add(p);
                    p.Index = index++;
                    p.HandsPlayeds++;
                    p.HandsSkipped = 0;
                }
                else
                {
                    p.HandsSkipped++;
                    LogToTable("{0} skipped hand. Status: {1}", p, p.Status);
                }
            }
            // Must run after PlayersPlaying is filled because the Hand row records the player
            // count; StartLogging must follow because the log file is named after the hand number.
            HandNumber = GetNextHandNumber();
            LogToTable("Hand #{0} start with {1}", HandNumber, string.Join(", ", PlayersPlaying));
            StartLogging();

            // Sending messages
            if (IsTournament)
            {
                // The first records of each hand log identify the table or tournament, the variant
                // and then every player dealt in.
                LogToHandFile(new ServerMsg {Type = ServerMsgType.InfoTournament, Text = Tournament.Summary.Name, Value = 1, Value2 = Tournament.Id, Value3 = (int) Variant});
                AggregateData.Add(0, AggregateType.NbMttHand, 1, Currency);
            }
            else
            {
                LogToHandFile(new ServerMsg {Type = ServerMsgType.InfoRing, Text = SummaryRing.Name, Value = Formatting.Multiplier(Currency), Value2 = SummaryRing.Id, Value3 = (int) Variant });
                AggregateData.Add(0, AggregateType.NbRingHand, 1, Currency);
            }
            foreach (Player p in PlayersPlaying)
            {
                LogToHandFile(new ServerMsg { Type = ServerMsgType.InfoPlayer, PlayerData = p });

                // Per-player hand counters are skipped in test mode.
                if (!PokerEngine.TestMode)  AggregateData.Add(p.Id, IsTournament ? AggregateType.NbMttHandPlayed : AggregateType.NbRingHandPlayed, 1, Currency);
                MemberConnection member = PokerEngine.Current.GetMember(p.Id);
                // HTML5 and MOBILE hands played stats
                if (!PokerEngine.TestMode && member != null && member.IsHtml5Client) AggregateData.Add(p.Id, IsTournament ? AggregateType.Html5NbMttHandPlayed : AggregateType.Html5NbRingHandPlayed, 1, Currency);
            }

            var msgs = new List<ServerMsg>
                           {
                               new ServerMsg(ServerMsgType.HandNumber, 0, HandNumber, PlayersPlaying.Count),
                               new ServerMsg(ServerMsgType.GameStatus, 0, (int) Status, 0)
                           };
            if (IsTournament)
            {
                // The blind level is recomputed from the clock at each hand; a level is broadcast
                // only when it is above the last one announced here.
                Tournament.Summary.BlindLevel = (byte)Tournament.Summary.GetCurrentPeriodTime(DateTime.UtcNow);

                if (_lastBroadcastBlindLevel < Tournament.Summary.BlindLevel)
                {
                    _lastBroadcastBlindLevel = Tournament.Summary.BlindLevel;
                    Tournament.Summary.BlindLevel = Tournament.Summary.BlindLevel;
                    msgs.Add(ServerMsg.BlindLevel(Tournament.Summary.BlindLevel));
                }
                BroadcastTournamentPlayerBalance();
            }

            StartHandWithDealer(pDealer, msgs);

            // Statistics
            if (Type == TableType.Ring)
            {
                // Entries older than one hour are dropped from the front, so HandPerHour is the
                // number of hands started in the last hour.
                _statsHandStarted.AddLast(DateTime.UtcNow);
                while (_statsHandStarted.First.Value < DateTime.UtcNow.AddHours(-1)) _statsHandStarted.RemoveFirst();
                SummaryRing.HandPerHour = _statsHandStarted.Count;
            }
        }

        /// <summary>
        /// Inserts the Hand row and returns its identity as the hand number; tournament hands
        /// record the tournament id and its variant, ring hands 0 and the ring variant.
        /// </summary>
        private long GetNextHandNumber()
        {
            using (SqlConnection conn = Sql.GetConnection())
            {
                SqlCommand cmd = new SqlCommand(@"insert into Hand (idTable, NbPlayers, Currency, idTournament, Type, Variant) 
        values (@pIdTable,  @pNbPlayers, @pCurrency, @pidTournament, @pType, @pVariant)
	select @@IDENTITY", conn);
                cmd.Parameters.Add("@pIdTable", SqlDbType.Int).Value = Id;
                cmd.Parameters.Add("@pNbPlayers", SqlDbType.Int).Value = PlayersPlaying.Count;
                cmd.Parameters.Add("@pCurrency", SqlDbType.Int).Value = (int)Currency;
                if (IsTournament)
                {
                    cmd.Parameters.Add("@pidTournament", SqlDbType.Int).Value = IdTournament;
                    cmd.Parameters.Add("@pVariant", SqlDbType.Int).Value = (int)Tournament.Summary.Variant;
                }
                else
                {
                    cmd.Parameters.Add("@pidTournament", SqlDbType.Int).Value = 0;
                    cmd.Parameters.Add("@pVariant", SqlDbType.Int).Value = (int)SummaryRing.Variant;
                }
                cmd.Parameters.Add("@pType", SqlDbType.Int).Value = (int)Type;
                return Sql.DbNullToInt(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Order matters: new deck and pot, dealer token, round reset, antes, blinds, dealing,
        /// private card delivery, then the first turn prompt and the PlayLastRound bookkeeping for
        /// the next hand's blind rules.
        /// </summary>
        public void StartHandWithDealer(Player dealer, List<ServerMsg> msgs)
        {
            _deck = new Deck();
            Pot pot = new Pot(0);
            lock (_pots)
            {
                _pots.Add(pot);
            }
            _winnerRevealCard = true;
            _usingTimebank = DateTime.MinValue;
            // Read before the first broadcast below clears msgs
            bool blindLevelChanged = msgs.Any(m => m.Type == ServerMsgType.ChangeMTTBlind);

            // SeatDealer is updated here so later hands rotate from this dealer.
            dealer.IsDealer = true;
            SeatDealer = dealer.Rank;

            msgs.Add(new ServerMsg(ServerMsgType.MoveDealerToken, dealer.Id, dealer.Rank, 0));
            // This broadcast also sends and clears what StartHand queued. The round reset below
            // then places the turn on the small blind: left of the dealer with more than two
            // players, the dealer himself heads-up; e.g. with indices 0 to 3 and the dealer at 2,
            // the small blind is 3 and the big blind 0.
            BroadcastMessagesAndWait(msgs, TimeMoveDealerToken, "Moving dealer token");

            // Send blinds
            StartBiddingRound(true);
            // The action starts with the player after the dealer (But starts 2 player after the dealer if there are only 2 players)

            if (PlayersPlaying.Count > 2)
                SetCurrentPlayerTurn((dealer.Index + 1)%PlayersPlaying.Count, "move to small blind");
            else
                SetCurrentPlayerTurn(dealer.Index, "move to small blind");

            // HoldEmOneCardVisible uses an ante of 10% of the big blind rounded up instead of
            // blinds: a small blind of 25 gives 5, a small blind of 15 gives 3.
            long ante = IsTournament ? Tournament.Summary.AnteCurrent : 0;
            if (Variant == VariantType.HoldEmOneCardVisible)
            {
                ante = (long)Math.Ceiling(BlindCurrent * 2 * 0.1);
            }
            if (ante > 0)
            {
                // Each ante moves the turn one player on, so after all antes it is back on the
                // first poster; MoveMoneyToPot then collects them before any blind is posted.
                for (int i = 0; i < PlayersPlaying.Count; i++) _InternalPlaceBet(GetActivePlayer(), ante, ServerMsgType.PlayerAnte, false, msgs); // It's the bet without checking the current round. BB get his first action.
                MoveMoneyToPot(msgs);
            }

            // The declare variant posts no blinds; the others post small then big blind from the
            // current turn, each capped at the poster's stack by _InternalPlaceBet.
            if (!IsBiddingPhaseOver && Variant != VariantType.HoldEmOneCardVisible)
            {
                Player sb = GetActivePlayer();
                SeatSmallBlind = sb.Rank;
                _InternalPlaceBet(sb, BlindCurrent, ServerMsgType.PlayerSmallBlind, false, msgs); // blind is the default value

                // The small-blind post moved the turn exactly one player on, so this is the next
                // dealt player; posting the big blind then moves the turn to the first player to
                // act preflop.
                Player bb = GetActivePlayer();
                SeatBigBlind = bb.Rank;
                _InternalPlaceBet(bb, BlindCurrent * 2, ServerMsgType.PlayerBigBlind, false, msgs); // blind * 2 is the default value

                // Ring newcomers who did not play the last round and are not in a blind seat post
                // a big blind out of turn; passing moveNextPlayer false leaves the turn where it
                // is.
                if (Type == TableType.Ring)
                {
                    // Paying big blind for the players that did not play the last round
                    foreach (Player p in PlayersPlaying)
                    {
                        if (!p.PlayLastRound && p.Rank != SeatBigBlind && p.Rank != SeatSmallBlind)
                            _InternalPlaceBet(p, BlindCurrent*2, ServerMsgType.PlayerBigBlind, false, msgs, false);
                    }
                }
            }
                
            // Sending cards to each player (As a Dealing : Deal on round per player)
            foreach (Player p in PlayersPlaying)
            {
                // Cards are reset for every dealt player before dealing, and revealed status is
                // cleared for the new hand.
                p.HasRevealCard = false;
                p.Cards = new List<Card>();
            }

            // Number of private cards per variant; any variant without a case keeps 2.
            int nbCards = 2;
            switch (Variant)
            {
                case VariantType.OmahaHi:
                    nbCards = 4;
                    break;

                case VariantType.OmahaHiLo:
                    nbCards = 5;
                    break;
                
                case VariantType.HoldEmOneCardVisible:
                    nbCards = 3;
                    break;

                case VariantType.HoldEm:
                    nbCards = 2;
                    break;
            }

            // Cards go out one per player per pass, starting left of the dealer, paced at 0.1 s
            // each. The broadcast carries only the placeholder HiddenCard unless the card is face
            // up.
            for (int j = 0; j < nbCards; j++)
            {
                for (int i = 0; i < PlayersPlaying.Count; i++)
                {
                    int index = (dealer.Index + 1 + i) % PlayersPlaying.Count;
                    
                    Player p = PlayersPlaying[index];
                    // In the declare variant the third card of each player is dealt face up and
                    // its value is broadcast to everyone.
                    bool isVisible = j == 2 && Variant == VariantType.HoldEmOneCardVisible;
                    var card = HiddenCard;
                    if (isVisible)
                    {
                        card = _deck.GetCardVisible();
                        p.Cards.Add(card);
                    }
                    else
                    {
                        p.Cards.Add(_deck.GetCardHidden());
                    }
                    msgs.Add(ServerMsg.SendCard(p.Id, card, dealer.Rank, 100));

                    BroadcastMessagesAndWait(msgs, TimeToSendCardsPerPlayer, $"Send card to {p}");
                }
            }
            // Uses the flag captured before the first broadcast cleared the queued messages.
            if (IsTournament)
            {
                if (blindLevelChanged)
                    Tournament.BroadcastTournament(
                        new ServerMsg
                        {
                            Type = ServerMsgType.ChangeMTTBlindBroadcast,
                            IdTournament = Id,
                            Value = _lastBroadcastBlindLevel
                        });
            }

            // Each dealt player receives all his own card values in a private message, built from
            // fresh Card objects with number and suit only; disconnected players are only noted in
            // the table log.
            foreach (Player p in PlayersPlaying)
            {
                p.CardsFromTable = Id;
                var pcards = new List<Card>();
                foreach (Card card in p.Cards) pcards.Add(new Card(card.Number, card.Suit));
                var msg = ServerMsg.SendAllCardsToPlayerPrivate(p.Id, p.Money, pcards);
                var member = PokerEngine.Current.GetMember(p.Id);
                if (member != null)
                {
                    member.NbHandPlayedCurrentSession++;
                    SendMessageToMember(member, msg);
                    LogToHandFile(msg);
                }
                else
                {
                    LogToTable("{0} seems to be disconnected", p);
                }
            }

            // Leftover messages from dealing are dropped before the first prompt.
            msgs.Clear();
            // If blinds or antes put everyone but one all in, the round ends right away and no
            // prompt is sent, since BroadcastMessage ignores the null prompt.
            if (NbPlayerStillPlaying == 1) IsBiddingPhaseOver = true;
            BroadcastMessage(GetPlayerTurnChangeMsg());

            // Everyone dealt into this hand counts as having played the last round for the next
            // hand's blind rules.
            foreach (Player p in Seats)
            {
                if (p != null && p.NbCards > 0) p.PlayLastRound = true;
                // Special case for when joing a table on BB. This is a little trick that make the player able to play the BB. Normally this info (PlayLastRound) is set in the function: 
                // private bool CheckWaitingPlayers()
                // Be careful that some players that are seated have no cards because they are waiting for the next hand to start (option: play next hand)
            }

            // Seats strictly after the small blind and before the big blind, wrapping when the big
            // blind seat number is lower, hold no dealt player; anyone seated there gets
            // PlayLastRound false and so must wait for the big blind. Example: small blind 8, big
            // blind 1 clears seats 9 and 0.
            int iSeat = SeatSmallBlind + 1;
            while (iSeat < (SeatBigBlind < SeatSmallBlind ? SeatBigBlind + Seats.Length : SeatBigBlind))
            {
                Player p = Seats[iSeat%Seats.Length];
                if (p != null) p.PlayLastRound = false;
                iSeat++;
            }
        }

        /// <summary>
        /// Declare variant street: queues one face-up card for each non-folded player; the caller
        /// broadcasts the queued messages.
        /// </summary>
        private void Send1CardVisiblePerPlayer(List<ServerMsg> msgs)
        {
            int dealer = Seats[SeatDealer].Rank;
            int nbPlayer = PlayersPlaying.Count;
            for (int i = 0; i < PlayersPlaying.Count; i++)
            {
                int index = (SeatDealer + 1 + i) % PlayersPlaying.Count;
                Player p = PlayersPlaying[index];
                if (p.HasFold) continue;
                Card card = _deck.GetCardVisible();
                p.Cards.Add(card);
                msgs.Add(ServerMsg.SendCard(p.Id, card, dealer, nbPlayer));
            }
        }

        /// <summary>
        /// Last card of the declare variant. Players who already revealed their hand get it face up
        /// for everyone; for the others the real value goes only to the owner and every other dealt
        /// player sees the hidden placeholder. Messages go straight to members, so they carry
        /// IdTable and IsPrivate themselves.
        /// </summary>
        private void Send1CardHiddenPerPlayer()
        {
            int dealer = Seats[SeatDealer].Rank;
            int nbPlayer = PlayersPlaying.Count;
            for (int i = 0; i < PlayersPlaying.Count; i++)
            {
                int index = (SeatDealer + 1 + i) % PlayersPlaying.Count;
                Player p = PlayersPlaying[index];
                if (p.HasFold) continue;
                if (p.HasRevealCard)
                {
                    Card rcard = _deck.GetCardVisible();
                    p.Cards.Add(rcard);
                    ServerMsg msgr = ServerMsg.SendCard(p.Id, rcard, dealer, nbPlayer);
                    BroadcastMessage(msgr);
                    continue;
                }

                Card card = _deck.GetCardHidden();
                p.Cards.Add(card);
                foreach (Player recipient in PlayersPlaying)
                {
                    ServerMsg msg;
                    if (recipient.Id == p.Id)
                    {
                        // A new Card with IsHidden false is sent, so the card kept in the player's
                        // hand keeps its hidden flag.
                        Card c = new Card(card.Number, card.Suit) { IsHidden = false };
                        msg = ServerMsg.SendCard(p.Id, c, dealer, nbPlayer);
                        msg.IsPrivate = true;
                    }
                    else msg = ServerMsg.SendCard(p.Id, HiddenCard, dealer, nbPlayer);

                    msg.IdTable = Id;
                    MemberConnection member = PokerEngine.Current.GetMember(recipient.Id);
                    if (member != null) member.Send(msg);
                }
            }
        }

        /// <summary>
        /// Runs at each loop step during preflop betting. When IsBiddingOver reports the round
        /// closed (chips already in the pot), the status moves on, the flop or the declare card is
        /// dealt, a new round starts and the flop statistics are recorded.
        /// </summary>
        private void CheckPreFlop()
        {
            if (IsBiddingOver())
            {
                // Status is changed before the cards go out so the GameStatus message carries the
                // new stage.
                Status = GameStatus.PreTurn;

                var msgs = new List<ServerMsg>();
                if (Variant == VariantType.HoldEmOneCardVisible)
                {
                    var msg = new ServerMsg(ServerMsgType.GameStatus, 0, (int)Status, 0);
                    msgs.Add(msg);
                    Send1CardVisiblePerPlayer(msgs);
                    BroadcastMessages(msgs);
                }
                else
                {
                    var msg = new ServerMsg(ServerMsgType.GameStatus, 0, (int)Status, 0) {Cards = new List<Card>()};
                    msg.Cards.Add(_deck.GetCardVisible());
                    msg.Cards.Add(_deck.GetCardVisible());
                    msg.Cards.Add(_deck.GetCardVisible());
                    PublicCards.AddRange(msg.Cards);
                    BroadcastMessageAndWait(msg, TimeSendingCardFlop, "Sending flop");
                }

                // Starting the round after dealing sends the first prompt for the new street.
                StartBiddingRound();

                StatsNbPlayersAtFlop();
            }
        }

        /// <summary>
        /// Same pattern as CheckPreFlop for the turn: one public card, or one face-up card per
        /// player in the declare variant.
        /// </summary>
        private void CheckPreTurn()
        {
            if (IsBiddingOver())
            {
                Status = GameStatus.PreRiver;

                var msgs = new List<ServerMsg>();
                if (Variant == VariantType.HoldEmOneCardVisible)
                {
                    var msg = new ServerMsg(ServerMsgType.GameStatus, 0, (int)Status, 0);
                    msgs.Add(msg);
                    Send1CardVisiblePerPlayer(msgs);
                    BroadcastMessages(msgs);
                }
                else
                {
                    var msg = new ServerMsg(ServerMsgType.GameStatus, 0, (int)Status, 0) {Cards = new List<Card>()};
                    msg.Cards.Add(_deck.GetCardVisible());
                    PublicCards.AddRange(msg.Cards);
                    BroadcastMessageAndWait(msg, TimeSendingCardAfterFlop, "Send card turn");
                }

                StartBiddingRound();
            }
        }

        private void CheckPreRiver()
        {
            if (IsBiddingOver())
            {
                // The declare variant plays one more street (PreEighthStreet) before the final
                // bet; the other variants go straight to the final betting round.
                if (Variant == VariantType.HoldEmOneCardVisible) Status = GameStatus.PreEighthStreet;
                else Status = GameStatus.PreFinalBet;

                var msgs = new List<ServerMsg>();
                var msg = new ServerMsg(ServerMsgType.GameStatus, 0, (int)Status, 0);
                if (Variant == VariantType.HoldEmOneCardVisible)
                {
                    msgs.Add(msg);
                    Send1CardVisiblePerPlayer(msgs);
                    BroadcastMessages(msgs);
                }
                else
                {
                    msg.Cards = new List<Card>();
                    msg.Cards.Add(_deck.GetCardVisible());
                    PublicCards.AddRange(msg.Cards);
                    BroadcastMessageAndWait(msg, TimeSendingCardAfterFlop, "send card river");
                }
                StartBiddingRound();
            }

        }

        /// <summary>
        /// Street #8 in Poker Hold em Declare
        /// </summary>
        private void CheckSeventhStreet()
        {
            if (IsBiddingOver())
            {
                // After the eighth-street betting, each remaining declare player gets his last
                // card, hidden from the others, and the final betting round opens.
                Status = GameStatus.PreFinalBet;
                var msg = new ServerMsg(ServerMsgType.GameStatus, 0, (int)Status, 0);
                BroadcastMessage(msg);
                Send1CardHiddenPerPlayer();
                StartBiddingRound();
            }
        }


        /// <summary>
        /// Last bid possible
        /// </summary>
        private void CheckFinalBet()
        {
            if (IsBiddingOver())
            {
                // The next loop step then runs HandEnd, after any pause pending at that moment.
                Status = GameStatus.HandEnd;
                var msg = new ServerMsg(ServerMsgType.GameStatus, 0, (int)Status, 0);
                BroadcastMessage(msg);
            }
        }


        /// <summary>
        /// Settles the hand: awards each pot, waits out any pending pause, updates timebanks, saves
        /// the hand to the database and a backup, applies pending reloads and auto rebuys, offers
        /// rebuys, updates per-player statistics, clears the hand, starts the cheating analysis in
        /// the background and returns the table to Waiting.
        /// </summary>
        private void HandEnd()
        {
            var msgs = new List<ServerMsg> { new ServerMsg(ServerMsgType.GameStatus, 0, (int)Status, 0) };
            long totalAmount = 0;

            // Non-empty pots are copied under the lock and settled outside it, because settling
            // each pot broadcasts and sleeps four seconds.
            List<Pot> lstpotsProcess = new List<Pot>();
            lock (_pots)
            {
                foreach (Pot pot in _pots)
                {
                    if (pot.TotalAmount <= 0) continue;
                    lstpotsProcess.Add(pot);
                    totalAmount += pot.TotalAmount;
                }
            }
            // Pots already settled by run-it-twice are skipped through Pot.IsProcessed.
            foreach (Pot pot in lstpotsProcess) DetermineWinnerOfPot(pot, msgs);

            // Any pause still pending here is slept out on this thread and then cleared, so the
            // next hand does not start during it.
            if (_timeoutPause.HasValue)
            {
                TimeSpan d = _timeoutPause.Value.Subtract(DateTime.UtcNow);
                if (d.TotalSeconds > 0) Sleep((int)d.TotalMilliseconds, "because of much");
                _timeoutPause = null;
            }

            StatsAddPotValue(totalAmount);

            #region Badges updates
            // Each dealt player who did not time out this hand gains one second of timebank, up to
            // TimeBankMax; at 29 with a maximum of 30 he reaches 30 and then stops growing.
            foreach (Player p in PlayersPlaying)
            {
                if (p.TimeBank >= Settings.TimeBankMax || p.HasTimeout) continue;
                p.TimeBank++;
                msgs.Add(new ServerMsg { IdPlayer = p.Id, IdTable = Id, Type = ServerMsgType.SetTimebankDuration, Value = p.TimeBank });
            }
            BroadcastMessages(msgs);

            #endregion
            #region Save to database
            if (!PokerEngine.TestMode)
            {
                using (SqlConnection conn = Sql.GetConnection())
                {
                    // One batch updates the hand row and inserts one HandPlayer row per dealt
                    // player; the VALUES list is built from numbered parameters such as
                    // @pIdPlayer0, so player values stay parameterized and only placeholders are
                    // formatted into the text.
                    SqlCommand cmd = new SqlCommand(@"update hand set DateEnd = getutcdate(), totalRake = @pTotalRake where id = @pIdHand; 
        insert into HandPlayer (idHand, idPlayer, Bet, Won, Rake) values {0};", conn);
                    cmd.Parameters.Add("@pIdHand", SqlDbType.Int).Value = HandNumber;
                    cmd.Parameters.Add("@pCurrency", SqlDbType.Int).Value = (int)Currency;

                    long totalRake = PlayersPlaying.Sum(p => p.RakePaidThisHand);
                    cmd.Parameters.Add("@pTotalRake", SqlDbType.Int).Value = totalRake;

                    List<string> values = new List<string>();
                    int i = 0;
                    foreach (Player p in PlayersPlaying)
                    {
                        values.Add(string.Format("(@pIdHand,@pIdPlayer{0},@pBet{0},@pWon{0},@pRake{0})", i));
                        cmd.Parameters.Add("@pIdPlayer" + i, SqlDbType.Int).Value = p.Id;
                        cmd.Parameters.Add("@pBet" + i, SqlDbType.BigInt).Value = p.MoneyBidTotal;
                        cmd.Parameters.Add("@pWon" + i, SqlDbType.BigInt).Value = p.MoneyWon;
                        cmd.Parameters.Add("@pRake" + i, SqlDbType.BigInt).Value = p.RakePaidThisHand;
                        i++;
                    }
                    cmd.CommandText = string.Format(cmd.CommandText, string.Join(",", values));
                    cmd.ExecuteNonQuery();
                }
            }
            #endregion

            #region Backup
            // Tournaments back up the whole tournament; ring tables record the hand result and
            // save seated stacks.
            if (IsTournament) Tournament.BackupCreate();
            else
            {
                TransactionUtil.HandResult(this);
                BackupCreate();
            }
            #endregion
            #region Reset
            foreach (Player p in PlayersPlaying) p.Cards = null;
            // Reloads requested during the hand (ReloadBy above 0, set by BuyChipsRing) are bought
            // now on ring tables; on tournament tables they are just cleared.
            foreach (Player p in Seats.Where(p => p?.ReloadBy > 0))
            {
                if (Type == TableType.Ring) BuyChipsRing(p, p.ReloadBy, PokerEngine.Current.GetMember(p.Id), TransactionLineType.BuyInRebuy);
                p.ReloadBy = 0;
            }

            // Disconnected players become Inactive. Connected ring players left with no chips
            // either auto reload the minimum buy-in or must leave: with a big blind of 10 and a
            // minimum of 20 big blinds, a balance of 150 means leaving and 500 buys 200.
            foreach (Player p in PlayersPlaying)
            {
                MemberConnection member = PokerEngine.Current.GetMember(p.Id);
                if (member == null || !member.IsConnected) _changeStatus(p, PlayerStatus.Inactive);
                else
                {
                    // Update balance
                    member.SendBalances();
                    if (Type == TableType.Ring && p.Money == 0)
                    {
                        // Auto buy chips after leaving a game
                        if (p.AutoReload)
                        {
                            long balance = member.Balance(Currency, AccountType.RealMoney);
                            if (balance < SummaryRing.BB*Settings.RingBuyInMinBb) _changeStatus(p, PlayerStatus.PlayerMustLeave);
                            else BuyChipsRing(p, Math.Min(SummaryRing.BB*Settings.RingBuyInMinBb, balance), member, TransactionLineType.BuyInAutoRebuy);
                        }
                        else _changeStatus(p, PlayerStatus.PlayerMustLeave);
                    }
                }
                Member.AddHandPlayed(p.Id);
            }

            // Tournament rebuy offers follow the tournament rules; ring offers go to busted
            // players who played the last round and have neither auto reload nor a pending reload.
            if (IsTournament)
            {
                NotifyPlayerCanRebuy(Seats.Where(p => p != null && p.Money == 0 && Tournament.Summary.CanPlayerTakeRebuy(p)).ToList());
            }
            else
            {
                NotifyPlayerCanRebuy(Seats.Where(p => p != null && p.Money == 0 && p.PlayLastRound && !p.AutoReload && p.ReloadBy == 0).ToList());
            }

            LogToTable("Hand #{0} end with {1}", HandNumber, string.Join(", ", PlayersPlaying));
            CloseLogFile();

            // Statistics of players no longer seated are dropped before this hand is added.
            HashSet<int> idPlayers = new HashSet<int>(Seats.Where(s => s != null).Select(p => p.Id));
            lock (_playersStatistics)
            {
                foreach (int id in _playersStatistics.Keys.ToArray()) if (!idPlayers.Contains(id)) _playersStatistics.Remove(id);
                foreach (Player p in PlayersPlaying)
                {
                    PlayStatistics stats;
                    if (!_playersStatistics.TryGetValue(p.Id, out stats))
                    {
                        stats = new PlayStatistics();
                        _playersStatistics.Add(p.Id, stats);
                    }
                    stats.NbHandsPlayed++;
                    // A hand counts as won only when winnings exceed the chips put in: bet 100 and
                    // won 150 is a win, a chop returning 100 for 100 is not.
                    long betTotal = p.MoneyBid + p.MoneyBidTotal;
                    stats.TotalBet += betTotal;
                    if (p.MoneyWon > betTotal) stats.NbHandsWon++;
                    stats.TotalWon += p.MoneyWon;

                    SendMessageToMember(p.Id, ServerMsg.PlayStatistics(Id, p.Id, stats.NbHandsPlayed, stats.NbHandsWon, stats.TotalBet, stats.TotalWon));

                    // Bids are zeroed after use so they cannot leak into the next hand's totals.
                    p.MoneyBid = 0;
                    p.MoneyBidTotal = 0;
                }
            }

            // Clearing PlayersPlaying, the board and the pots here is what makes the next
            // StartHand start empty.
            PlayersPlaying.Clear();
            PublicCards.Clear();
            PublicCardsR2T1 = null;
            PublicCardsR2T2 = null;
            lock (_pots) _pots.Clear();

            // Cheating detection system
            long handNumbercopy = HandNumber;
            // The analysis runs on the thread pool with a copy of the hand number, so the next
            // hand can change HandNumber meanwhile; its exceptions are logged and never reach the
            // loop.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    CheatingAnalysis analysis = new CheatingAnalysis(Settings.CheatingAnalysisSetting);
                    analysis.Compute(handNumbercopy);
                    if (analysis.Score >= Settings.CheatingAnalysisSetting.MinScoreEmail) analysis.SendEmails();
                }
                catch (Exception e)
                {
                    ExceptionLog.Log("Error in Cheat detection", e);
                }
            });

            #endregion

            // _handRunning is cleared last so ChangeStatus and DisconnectMember keep treating the
            // table as in a hand until all settling is done.
            if (__RemoveDelay) Status = GameStatus.None;
            else Status = GameStatus.Waiting;
            BroadcastMessage(new ServerMsg(ServerMsgType.GameStatus, 0, (int)Status, 0));
            _handRunning = false;
        }

        /// <summary>
        /// Starts the rebuy window: pending reloads are cancelled, the ids are stored, the loop
        /// pauses for NbSecToRebuyWhenOutOfMoney seconds and clients receive the pause end in
        /// ticks, its length and the ids. Each purchase or cancel removes an id, and the pause ends
        /// early once the list is empty.
        /// </summary>
        private void NotifyPlayerCanRebuy(List<Player> playersThatCanRebuy)
        {
            if (playersThatCanRebuy.Any())
            {
                foreach (Player p in playersThatCanRebuy) p.ReloadBy = 0;   // If last hand was to do a Reload
                _lstPlayersCanTakeRebuyWait = playersThatCanRebuy.Select(p => p.Id).ToList();
                GameLoopSetWaitTimeout(TimeSpan.FromSeconds(NbSecToRebuyWhenOutOfMoney), "set the timeout for bidding");
                BroadcastMessage(new ServerMsg(ServerMsgType.PlayerOutOfMoney, 0, 0, 0)
                                     {
                                         Value = _timeoutPause.Value.Ticks, Value2 = NbSecToRebuyWhenOutOfMoney, // Ticks, seconds,
                                         Values = new List<long>(playersThatCanRebuy.Select(p => (long)p.Id))
                                     });
            }
        }

        /// <summary>
        /// Sends the whole tournament a flat list of id and chip pairs, e.g. [17, 1500, 23, 800];
        /// nothing is sent when no hand is being played.
        /// </summary>
        private void BroadcastTournamentPlayerBalance()
        {
            if (PlayersPlaying.Count == 0) return;

            List<long> lstChipsAmount = new List<long>();
            foreach (Player p in PlayersPlaying)
            {
                lstChipsAmount.Add(p.Id);
                lstChipsAmount.Add(p.Money);
            }
            Tournament.BroadcastTournament(ServerMsg.MTTPlayerChipsBalances(IdTournament, Id, lstChipsAmount));
        }

        /// <summary>
        /// Does nothing for players who already revealed or hold no cards, so repeated calls queue
        /// one reveal message per player. It un-hides the player's Card objects, so later table
        /// snapshots also show them.
        /// </summary>
        private static void PlayerRevealCard(Player p, ICollection<ServerMsg> msgs)
        {
            if (p.HasRevealCard || p.Cards == null) return;
            p.HasRevealCard = true;
            foreach (Card card in p.Cards) card.IsHidden = false;
            msgs.Add(ServerMsg.RevealCard(p.Id, p.Cards));
        }

        /// <summary>
        /// Relies on FindBestHandOfEachPlayers returning hands sorted best first. A single
        /// contender takes the whole rounded pot; otherwise every hand equal to the best shares it.
        /// Any rounding difference is booked as rake of the first winner, and the result is
        /// broadcast with a four-second pause.
        /// </summary>
        private void DetermineWinnerOfPot(Pot pot, List<ServerMsg> msgs)
        {
            // Marked processed at the end, so a pot settled during run-it-twice is not paid again
            // at HandEnd.
            if (pot.IsProcessed)
                return;    // Needed for run it twice.

            PotResult result = new PotResult {IndexPot = (byte)pot.Index, NbPlayer = (byte)pot.Players.Count(), IsR2T = IsHandInR2T ?? false};
            List<Hand> hands = FindBestHandOfEachPlayers(pot, msgs);
            if (hands.Count == 0)
            {
                pot.IsProcessed = true;
                return;
            }

            Hand hBest = hands[0];

            // A single contender means every other player in this pot folded; when cards are not
            // to be revealed, the result shows a plain high hand with no cards.
            if (hands.Count == 1)
            {
                // Only one winner
                PlayerHand pWin = new PlayerHand(hBest) {IdPlayer = hBest.Player.Id, MoneyWin = Formatting.GameRounding(Currency, IsTournament, pot.TotalAmount) };
                if (_winnerRevealCard)
                {
                    result.Winners.Add(pWin);
                }
                else
                {
                    pWin.HandResult = HandType.HighHand;
                    pWin.Cards.Clear();
                    pWin.Breakers?.Clear();
                    result.Winners.Add(pWin);
                }
                hBest.Player.Money += pWin.MoneyWin;
                hBest.Player.MoneyWon += pWin.MoneyWin;
                hBest.Player.ReloadBy = 0; // Not taking the reload if you won.
                // The rounding is recorded as rake of the winner, as for a split pot
                hBest.Player.RakePaidThisHand += pot.TotalAmount - pWin.MoneyWin;
                msgs.Add(new ServerMsg(ServerMsgType.MoveMoneyToStakeNoShowdown, pWin.IdPlayer, pWin.MoneyWin, hBest.Player.Money));
            }
            else
            {
                // Ties are counted from the top while consecutive hands compare equal: hands A, A,
                // B give two winners.
                int nbWinner = 1;
                for (int i = 1; i < hands.Count; i++)
                {
                    if (!hands[i - 1].SameValueAs(hands[i])) break;
                    nbWinner++;
                }
                foreach (Hand h in hands)
                {
                    if (h.SameValueAs(hBest))
                    {
                        PlayerHand pWin = new PlayerHand(h);
                        result.Winners.Add(pWin);
                        // Each winner gets an equal share rounded by GameRounding: a pot of 101
                        // shared by two pays 50 each if rounding keeps 50, and the 1 left is
                        // booked below as rake of the first winner.
                        pWin.MoneyWin = Formatting.GameRounding(Currency, IsTournament, pot.TotalAmount / nbWinner);
                        h.Player.Money += pWin.MoneyWin;
                        h.Player.MoneyWon += pWin.MoneyWin;
                        if (!IsTournament) h.Player.ReloadBy = 0; // Not taking the reload if you won.
                        
                        List<Card> cards = null;
                        if (_winnerRevealCard)
                        {
                            cards = new List<Card>(h.Best);
                            if (h.Breaker != null) cards.AddRange(h.Breaker);
                        }
                        msgs.Add(new ServerMsg(nbWinner == 1 ? ServerMsgType.MoveMoneyToStake : ServerMsgType.MoveMoneyToStakeShared, pWin.IdPlayer, pWin.MoneyWin, h.Player.Money)
                                     {Cards = cards});
                    }
                    else if (result.Loosers.Count == 0 || h.Type == hBest.Type)
                    {
                        // Only the first non-winning hand, plus any later hand of the same type as
                        // the best, is reported as a loser.
                        PlayerHand pLos = new PlayerHand(h);
                        result.Loosers.Add(pLos);
                    }
                }

                // When there is some rounding in pot were splitted, the rounding is recorded as rake of the first winner
                long totalWon = result.Winners.Sum(w => w.MoneyWin);
                long totalRounding = pot.TotalAmount - totalWon;
                if (totalRounding != 0)
                {
                    Player firstWinner = GetPlayer(result.Winners.First().IdPlayer);
                    if (firstWinner != null) firstWinner.RakePaidThisHand += totalRounding;
                }
            }

            msgs.Add(new ServerMsg(ServerMsgType.Pot, 0, 0, 0) {Pot = result});
            pot.IsProcessed = true;
            BroadcastMessagesAndWait(msgs, TimeWaitWinnerOfPot, "Sending pot");
        }

        /// <summary>
        /// Builds one analysed Hand per non-folded player in the pot from his cards plus the board;
        /// under run-it-twice pot 0 uses the first run's extra cards and pot 1 the second's. Hands
        /// are returned sorted, and cards are revealed into msgs when showdown cards are shown.
        /// </summary>
        public List<Hand> FindBestHandOfEachPlayers(Pot pot, List<ServerMsg> msgs)
        {
            List<Hand> hands = new List<Hand>();
            foreach (Player p in pot.Players)
            {
                if (!p.HasFold)
                {
                    Hand hand = new Hand(Variant) { Player = p };
                    if (p.Cards != null) hand.PlayerCards.AddRange(p.Cards);
                    hand.PublicCards.AddRange(PublicCards);
                    if (IsHandInR2T == true)
                    {
                        if (pot.Index == 0) hand.PublicCards.AddRange(PublicCardsR2T1);
                        else if (pot.Index == 1) hand.PublicCards.AddRange(PublicCardsR2T2);
                    }
                    hand.Analyse();
                    hands.Add(hand);
                    if (_winnerRevealCard && msgs != null) PlayerRevealCard(p, msgs);
                }
            }
            hands.Sort();
            return hands;
        }

        /// <summary>
        /// Shared face-down placeholder sent to clients instead of a card's real value.
        /// </summary>
        private static readonly Card HiddenCard = new Card {IsHidden = true};

        /// <summary>
        /// Answer to the AskShowCard prompt after everyone else folded. Showing reveals at least
        /// two held cards and pauses two seconds so others can see them before HandEnd; otherwise
        /// the pause is cleared and the loop woken so HandEnd runs at once.
        /// </summary>
        internal void Muck(Member currentMember, bool show)
        {
            bool timer = false;
            if (show)
            {
                _winnerRevealCard = true;
                Player p = GetPlayer(currentMember.Id);
                if (p != null && p.NbCards >= 2)
                {
                    p.HasRevealCard = true;
                    foreach (Card card in p.Cards) card.IsHidden = false;
                    BroadcastMessage(ServerMsg.RevealCard(p.Id, p.Cards));
                    timer = true;
                }
            }

            if (timer) GameLoopSetWaitTimeout(TimeSpan.FromSeconds(TimePlayerRevealCards), "Player show it's card");
            else
            {
                GameLoopClearWaitTime("player answered the muck option");
                CheckGameStatusUpdateNow();
            }
        }


        /// <summary>
        /// Returns true while the tournament is on a break. At each check during the break it
        /// clears the add-on list, updates and broadcasts the blind level and the break end, offers
        /// add-ons to eligible players with the seconds left, and pauses the loop until the break
        /// ends.
        /// </summary>
        private bool CheckTournamentPause()
        {
            DateTime? when = Tournament.Summary.PauseUntil(DateTime.UtcNow);
            if (when != null)
            {
                _lstPlayerTookAddOnDuringBreak.Clear();
                Tournament.Summary.BlindLevel = (byte)Tournament.Summary.GetCurrentPeriodTime(DateTime.UtcNow);
                var msgs = new List<ServerMsg>
                               {
                                   ServerMsg.BlindLevel(Tournament.Summary.BlindLevel),
                                   ServerMsg.GamePause(IdTournament, Id, when.Value)
                               };
                // Value2 set to 1 on the pause message.
                msgs[1].Value2 = 1;
                BroadcastMessages(msgs);

                // Ask establish for addons
                if (Tournament.Summary.AddOnNbLimit > 0 && Tournament.Summary.AddOnPeriod <= Tournament.Summary.BlindLevel)
                {
                    int secondsLeftInBreak = (int)when.Value.Subtract(DateTime.UtcNow).TotalSeconds;
                    foreach (Player p in Seats.Where(p => p != null))
                    {
                        if (Tournament.Summary.CanPlayerTakeAddOn(p))
                        {
                            var member = PokerEngine.Current.GetMember(p.Id);
                            member?.Send(new ServerMsg { Type = ServerMsgType.AskAddOn, IdTable = Id, IdTournament = Tournament.Id, IdPlayer = p.Id, Value = secondsLeftInBreak });
                        }
                    }
                }

                _timeoutPause = when;
                return true;
            }
            return false;
        }

        #region Ring
        /// <summary>
        /// Resets the round state and moves the turn from the dealer to the first player who can
        /// act. Example with a small blind of 5: MinimalRaise 10, HighestBid 0. The first round of
        /// a hand sends no prompt here because blinds are still to be posted.
        /// </summary>
        private void StartBiddingRound(bool firstRound = false)
        {
            var msgs = new List<ServerMsg>();

            // If no dealer seat is set, the first dealt player's seat is used.
            if (SeatDealer == -1) SeatDealer = PlayersPlaying.First().Rank;
            Player pDealer = Seats[SeatDealer];
            if (pDealer != null) SetCurrentPlayerTurn(pDealer.Index, "set dealer as starting point, new round");

            IsBiddingPhaseOver = false;
            foreach (Player p in PlayersPlaying) p.HasBidThisRound = false;

            MinimalRaise = BlindCurrent*2;
            HighestBid = 0;
            LastRaise = 0;
            HighestBidAsAValidRaise = 0;

            MoveToNextBiddingPlayer(msgs);
            if (!firstRound && !IsBiddingPhaseOver) msgs.Add(GetPlayerTurnChangeMsg());
            BroadcastMessages(msgs);
        }

        /// <summary>
        /// Bid from a member
        /// </summary>
        /// <param name="member"></param>
        /// <param name="newBid"></param>
        public void Bid(MemberConnection member, long newBid)
        {
            // All checks run under _lockBet so a client bid cannot interleave with the timeout
            // handling in IsBiddingOver. Rejected bids are only written to the hand log; the
            // client gets no reply.
            lock (_lockBet)
            {
                if (!member.IsConnected)
                {
                    LogHand("{0} bid rejected because disconnected", member);
                    return;
                }
                // The acting player is taken from the turn index, so the member must be that
                // player.
                Player p = GetActivePlayer();
                if (p == null)
                {
                    LogHand("{0} bid rejected because it's nobody turn IsBiddingPhaseOver: {1}", member, IsBiddingPhaseOver);
                    return;
                }

                if (member.Id != p.Id)
                {
                    Player player = GetPlayer(member.Id);
                    if (player == null) LogHand("{0} bid rejected because you don't play at this table! {1}", member, Id);
                    else LogHand("{0} bid rejected because it's someone else turn to play: {1}", member, p.Id);
                    return;
                }

                if (Status == GameStatus.Waiting || Status == GameStatus.HandEnd)
                {
                    LogHand("{0} bid rejected because it's not a bidding phase: {1}", member, Status);
                    return;
                }

                if (p.HasFold && p.Status == PlayerStatus.Normal)
                {
                    LogHand("{0} bid rejected because you already folded: {1}", member, p.HasFold);
                    return;
                }

                // newBid is a round total, so it is compared with stack plus chips already bid:
                // Money 80 and MoneyBid 20 allow at most 100.
                if (newBid > p.Money + p.MoneyBid)
                {
                    LogHand("{0} bid rejected because you don't have enough money: newBid:{1} Money:{2} MoneyBid:{3}", member, newBid, p.Money, p.MoneyBid);
                    return;
                }

                // When raising is offered (maximum non-zero), a bid may not exceed the maximum nor
                // fall strictly between the call amount and the minimum raise: with call 20,
                // minimum raise 40 and maximum 200, 30 and 250 are rejected while 20 and 40 pass.
                // When raising is not offered, only the exact call amount is accepted.
                if (newBid != Fold)
                {
                    if (_PlayerMaxRaise != 0)
                    {
                        if (newBid > _PlayerMaxRaise)
                        {
                            LogHand("{0} bid rejected because it's over the limit. newBid:{1} Max:{2}", member, newBid, _PlayerMaxRaise);
                            return;
                        }

                        if (newBid > _PlayerMinBet && newBid < _PlayerMinRaise)
                        {
                            LogHand("{0} bid rejected because the raise is not big enought (between check/call and raise. newBid:{1} check/call:{2} min raise:{3}", member, newBid, _PlayerMinBet, _PlayerMinRaise);
                            return;
                        }
                    }
                    else if (newBid != _PlayerMinBet)
                    {
                        LogHand("{0} bid rejected because you can only bet or fold newBid:{1} valid bet:{2}", member, newBid, _PlayerMinBet);
                        return;
                    }

                    // A bid of the whole stack skips these checks, which allows short all-in calls
                    // and raises.
                    if (newBid != (p.Money + p.MoneyBid))
                    {
                        if (newBid < HighestBid)
                        {
                            LogHand("{0} bid rejected because your bid is smaller than the previous one: newBid:{1} HighestBid:{2}", member, newBid, HighestBid);
                            return;
                        }

                        if (newBid > HighestBid && newBid < MinimalRaise)
                        {
                            LogHand("{0} bid rejected because your bid RAISE to a value smaller than the minimun one: newBid:{1} MinimalRaise:{2}", member, newBid, MinimalRaise);
                            return;
                        }                        
                    }
                }
                // An accepted bid marks the player as having acted this round and wakes the loop
                // to check whether the round is over.
                _InternalBid(p, newBid, ServerMsgType.PlayerBid, false);
                p.LastAction = DateTime.UtcNow;
                p.HasBidThisRound = true;
                CheckGameStatusUpdateNow();
            }
        }

        /// <summary>
        /// The bet is placed under lock(this) and the resulting messages are broadcast after the
        /// lock is released.
        /// </summary>
        private void _InternalBid(Player player, long newBid, ServerMsgType bidType, bool timeout)
        {
            var msgs = new List<ServerMsg>();
            lock (this)
            {
                _InternalPlaceBet(player, newBid, bidType, timeout, msgs);
            }
            BroadcastMessages(msgs);
        }

        public void TestPlaceBet(Player player, long newBid)
        {
            _InternalPlaceBet(player, newBid, ServerMsgType.PlayerBet, false, new List<ServerMsg>());
        }

        /// <summary>
        /// Players who can still put chips in: neither all in nor folded.
        /// </summary>
        int NbPlayerStillPlaying => PlayersPlaying.Count(p => !p.IsAllIn && !p.HasFold);

        /// <summary>
        /// Applies a fold or bet, updates raise bookkeeping, moves chips from Money to MoneyBid,
        /// clears the loop pause, charges timebank use and moves the turn. Blinds and antes come
        /// through here with moveNextPlayer controlling whether the turn advances.
        /// </summary>
        private void _InternalPlaceBet(Player player, long newBid, ServerMsgType bidType, bool timeout, List<ServerMsg> msgs, bool moveNextPlayer = true)
        {
            if (player == null) return;

            // Bids are capped at stack plus chips already bid: a 50 blind against a stack of 30
            // posts 30 and leaves the player all in. Fold, being -1, is never capped.
            if (newBid > player.Money + player.MoneyBid)
                newBid = player.Money + player.MoneyBid;

            var msg = new ServerMsg {IdTable = Id, IdPlayer = player.Id};
            if (timeout) msg.Text = "timeout";
            // HasTimeout is stored on every action, so a player who timed out is prompted with no
            // wait next time and gains no timebank at hand end.
            player.HasTimeout = timeout;
            msgs.Add(msg);
            if (newBid == Fold)
            {
                msg.Type = ServerMsgType.PlayerFold;
                msg.Value = player.MoneyBid;
                msg.Value2 = player.Money;

                player.HasFold = true;

                // Counts players who have not folded, remembering the last one.
                int nbWithoutFold = 0;
                Player lastPlayer = null;
                foreach (Player p in PlayersPlaying.Where(p => !p.HasFold))
                {
                    nbWithoutFold++;
                    lastPlayer = p;
                }

                // Only the last non-folded player is asked whether to show cards. The game loop then
                // waits TimePlayerShowCard seconds for the answer through Muck.
                if (nbWithoutFold <= 1)
                {
                    // Chips go to the pot and are broadcast at once, then this thread sleeps one
                    // second before the hand jumps to HandEnd with winner cards hidden.
                    IsBiddingPhaseOver = true;
                    MoveMoneyToPot(msgs);
                    BroadcastMessages(msgs);
                    msgs.Clear();
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    _winnerRevealCard = false;
                    Status = GameStatus.HandEnd;
                    if (lastPlayer != null)
                    {
                        SendMessageToMember(lastPlayer.Id, ServerMsg.AskShowCard(lastPlayer.Id, (int)TimePlayerShowCard));
                        GameLoopSetWaitTimeout(TimeSpan.FromSeconds(TimePlayerShowCard), "Ask player to show cards");
                    }
                }
            }
            else
            {
                // Forced types (blinds, ante, check, fold) are kept. Otherwise the whole stack is
                // all in, any amount above the highest bid is a bet when nothing was bid yet and a
                // raise otherwise, and the rest is a check when the bid is unchanged or a call.
                if (bidType != ServerMsgType.PlayerBid) msg.Type = bidType;
                else if (newBid == (player.MoneyBid + player.Money))
                {
                    msg.Type = ServerMsgType.PlayerAllIn;
                }
                else if (newBid > HighestBid)
                {
                    msg.Type = HighestBid == 0 ? ServerMsgType.PlayerBet : ServerMsgType.PlayerRaise;
                }
                else msg.Type = (newBid == player.MoneyBid) ? ServerMsgType.PlayerCheck : ServerMsgType.PlayerCall;

                // The small blind never changes raise bookkeeping; the big blind always does, so
                // preflop raises are measured from it.
                if (newBid > HighestBid || bidType == ServerMsgType.PlayerBigBlind)
                {
                    if (bidType != ServerMsgType.PlayerSmallBlind)
                    {
                        long? newmin = null; // PLO player may go all in with less chips than POT limit and communicate this new minimal value for POT limit based games
                        // A short big blind still sets the amount to call to a full big blind.
                        if (bidType == ServerMsgType.PlayerBigBlind && newBid < BlindCurrent * 2)
                        {
                            // All in with short stack under big blind does not change the minimal raise
                            HighestBidAsAValidRaise = HighestBid = BlindCurrent * 2;
                        }
                        else
                        {
                            bool isValidRaise;
                            // Full raise: HighestBid 10 with MinimalRaise 20 and a bid of 30 gives
                            // LastRaise 20, and MinimalRaise becomes 30 + max(20, 10) = 50 below.
                            if (newBid >= MinimalRaise)
                            {
                                LastRaise = newBid - HighestBid;
                                isValidRaise = true;
                            }
                            else
                            {
                                // Short all-in raise: with HighestBid 10 and MinimalRaise 20, an
                                // all-in of 14 (4/10 under half) keeps the minimum at 20, while 16
                                // (6/10) moves it to 26. HighestBidAsAValidRaise stays at the
                                // previous value.
                                LastRaise = 0;
                                isValidRaise = false;
                                // caculate where the all-in place the new minimal raise.
                                if (newBid > HighestBid)
                                {
                                    if ((double) (newBid - HighestBid)/(MinimalRaise - HighestBid) < 0.5) newmin = MinimalRaise;
                                    else newmin = MinimalRaise + newBid - HighestBid;
                                }
                            }
                            HighestBid = newBid;
                            if (isValidRaise) HighestBidAsAValidRaise = HighestBid;
                        }

                        // The minimum from a short all-in is used as computed; otherwise it is the
                        // new highest bid plus the last full raise, at least one big blind.
                        if (newmin != null) MinimalRaise = newmin.Value; // PLO with POT limit
                        else
                        {
                            MinimalRaise = HighestBid + Math.Max(LastRaise, BlindCurrent * 2); // No limit and Limit players
                            // Floor of two big blinds; preflop in tournaments the current ante is
                            // added to it.
                            if (MinimalRaise < BlindCurrent * 4)
                            {
                                MinimalRaise = BlindCurrent * 4;
                                if (IsTournament && Status == GameStatus.PreFlop) MinimalRaise += Tournament.Summary.AnteCurrent;
                            }
                        }
                    }
                }
                // Only the difference leaves the stack: MoneyBid 10, Money 90 and a new total of
                // 30 leave Money 70.
                player.Money -= newBid - player.MoneyBid;
                player.MoneyBid = newBid;
                msg.Value = player.MoneyBid;
                msg.Value2 = player.Money;
            }

            // Any action ends the wait on this player.
            GameLoopClearWaitTime($"Player {player} just bid {Formatting.FormatNumber(newBid, Currency)} timeout:{timeout}");
            // Timebank seconds are rounded up and the balance cannot drop below zero: 7.2 s used
            // from 10 leaves 2.
            if (_usingTimebank != DateTime.MinValue)
            {
                // Player just used his timebank
                int nbSecTimebankUsed = (int)Math.Ceiling((DateTime.UtcNow - _usingTimebank).TotalSeconds);
                player.TimeBank -= nbSecTimebankUsed;
                player.TimeBank = Math.Max(0, player.TimeBank);
                msgs.Add(new ServerMsg { IdPlayer = player.Id, IdTable = Id, Type = ServerMsgType.SetTimebankDuration, Value = player.TimeBank });
            }

            // Forced bets with a positive amount advance the turn without a prompt: after the big
            // blind the first player to act is searched, after a small blind or ante the turn
            // simply moves one index on. A zero forced bet falls through to the normal move.
            if (moveNextPlayer && !IsBiddingPhaseOver)
            {
                _usingTimebank = DateTime.MinValue;
                // I let a small bug here: when the player is checked but after paying the blind, the player cannot raise (since HighestBid = MoneyBid)
                if (bidType == ServerMsgType.PlayerBigBlind || bidType == ServerMsgType.PlayerSmallBlind || bidType == ServerMsgType.PlayerAnte)
                {
                    if (newBid > 0)
                    {
                        if (bidType == ServerMsgType.PlayerBigBlind) MoveToNextBiddingPlayer(msgs);
                        else SetCurrentPlayerTurn((_indexCurrentPlayerTurn + 1)%PlayersPlaying.Count, "next player after " + bidType);
                        return;
                    }
                }
                MoveToNextBiddingPlayer(msgs);
                if (!IsBiddingPhaseOver) msgs.Add(GetPlayerTurnChangeMsg());
            }
        }

        /// <summary>
        /// Builds the prompt for the acting player and stores its bounds for Bid: Value is the
        /// amount to call or -1 when he cannot cover it, Value3 the maximum total bid and Value2
        /// the minimum raise. It also sets how long the loop waits for the answer.
        /// </summary>
        private ServerMsg GetPlayerTurnChangeMsg()
        {
            // No prompt once the round is over; callers pass the null to BroadcastMessage, which
            // ignores it.
            if (IsBiddingPhaseOver) return null;
            Player p = PlayersPlaying[_indexCurrentPlayerTurn];
            if (p == null) return null;

            var msg = new ServerMsg(ServerMsgType.PlayerTurnChange, 0, 0, 0);
            msg.IdPlayer = p.Id;
            msg.Value = HighestBid;
            if (HighestBid > p.Money + p.MoneyBid) msg.Value = -1;
            msg.Value3 = MaxBidAccepted(p);
            msg.Value2 = MinimalRaise;
            // A minimum raise above the maximum means raising is not offered, only calling or
            // folding.
            if (MinimalRaise > msg.Value3) msg.Value2 = 0;
            // A player who already acted and whose bid equals the last full raise may not raise
            // again after a short all-in: having bet 20 against a short all-in to 25, he can only
            // call or fold.
            if (p.HasBidThisRound && p.MoneyBid == HighestBidAsAValidRaise && msg.Value != -1) msg.Value2 = msg.Value3 = 0;

            _PlayerMinBet = msg.Value;
            _PlayerMinRaise = msg.Value2;
            _PlayerMaxRaise = msg.Value3;
            
            // Stack, current bid, chips in the pot from earlier rounds, pot limit and highest bid,
            // in that order.
            msg.Values = new List<long>
                             {
                                 p.Money,
                                 p.MoneyBid,
                                 p.MoneyBidTotal,
                                 PotLimit(p),
                                 HighestBid,
                             };

            // Sitting-out, inactive and timed-out players get no wait, so IsBiddingOver acts for
            // them at the next loop step.
            if (p.Status == PlayerStatus.SittingOut || p.Status == PlayerStatus.Inactive || p.HasTimeout)
            {
                GameLoopSetWaitTimeout(TimeSpan.Zero, $"let's not wait {p} for the sitout/disconnected guy");
            }
            else
            {
                GameLoopSetWaitTimeout(TimeSpan.FromSeconds(TimeToPlay), $"{p} to play");
            }

            return msg;
        }

        /// <summary>
        /// Largest total bid the client may send. It is capped by the stack, under pot limit
        /// also by PotLimit, and under fixed limit by twice the chips bet this hand.
        /// </summary>
        public long MaxBidAccepted(Player p)
        {
            // Stack plus chips already in this round. Outside pot limit, when nobody else can
            // still respond the cap is the highest bid, so the last player can only call.
            long mymoney = p.Money + p.MoneyBid;
            if (Limit != LimitType.PotLimit)
            {
                if (PlayersPlaying.Any(pl => pl != p && !pl.HasFold && !pl.IsAllIn)) 
                    return Limit == LimitType.FixedLimit ? Math.Min(mymoney, 2 * PlayersPlaying.Sum(pl => pl.MoneyBidTotal + pl.MoneyBid)) : mymoney;
                
                // Last player can't raise, because everyone is all in or has fold
                return Math.Min(HighestBid, mymoney);  
            }
            return Math.Min(mymoney, PotLimit(p));
        }

        /// <summary>
        /// Pot-limit maximum: the current bids are already in the pot sum, and the call is counted
        /// once more. Example: earlier rounds plus current bids total 100, HighestBid 20, player's
        /// bid 0 gives 0 + 100 + 40 = 140.
        /// </summary>
        public long PotLimit(Player p)
        {
            // Pot limit
            long pot = PlayersPlaying.Sum(player => player.MoneyBidTotal + player.MoneyBid);
            long bidInProgress = HighestBid - p.MoneyBid;
            return p.MoneyBid + pot + bidInProgress * 2;
        }

        /// <summary>
        /// Ends the round when at most one player can still act. In that case, if someone is all
        /// in, cards of all-in players and of players matching the highest bid are revealed, since
        /// no further betting will happen.
        /// </summary>
        private bool CheckIfOnlyOnePlayerStillBidding(List<ServerMsg> msgs)
        {
            int nbCanStillBid = 0;
            foreach (Player p in PlayersPlaying)
            {
                if (p.HasFold || p.IsAllIn) continue;
                // Any active player still short of the highest bid must act first, so bidding
                // cannot be over, unless no one left in the hand bid more than him.
                if (p.MoneyBid < HighestBid && PlayersPlaying.Any(o => o != p && !o.HasFold && o.MoneyBid > p.MoneyBid)) return false;
                nbCanStillBid++;
            }

            // Example: one player all in for 100 and the other calls 100: only one can still bid,
            // so both reveal and the round ends.
            if (nbCanStillBid <= 1)
            {

                if (PlayersPlaying.Any(p => p.IsAllIn))
                {
                    foreach (Player p in PlayersPlaying)
                    {
                        if (p.IsAllIn || p.MoneyBid == HighestBid)
                        {
                            if (!p.HasFold && !p.HasRevealCard) PlayerRevealCard(p, msgs);
                        }
                    }
                }

                IsBiddingPhaseOver = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// True on the game loop thread, identified by its name prefix; BuyChipsRing uses it to
        /// avoid pulsing the loop from itself.
        /// </summary>
        public bool IsThreadGameLoop => Thread.CurrentThread.Name?.StartsWith(ThreadNamePrefix) ?? false;

        /// <returns>If false, don't try to compute the balance and don't retask the player</returns>
        private bool IsBiddingOver()
        {
            // Also under _lockBet so a timeout and a client bid cannot act on the same turn at
            // once.
            lock (_lockBet)
            {
                // At HandEnd CheckGameStatus dispatches to HandEnd instead, so false is returned
                // here.
                if (Status == GameStatus.HandEnd) return false;

                Player p = GetActivePlayer();
                // _usingTimebank marks that the timebank is already running, so reaching this
                // point again means the timebank has also expired. Sitting-out, inactive or
                // timed-out players are acted for at once, without their timebank.
                if (p != null && _usingTimebank == DateTime.MinValue && p.TimeBank > 0 && p.Status != PlayerStatus.SittingOut && p.Status != PlayerStatus.Inactive && !p.HasTimeout)
                {
                    GameLoopSetWaitTimeout(TimeSpan.FromSeconds(p.TimeBank), "Timebank for " + p);
                    _usingTimebank = DateTime.UtcNow;
                    BroadcastMessage(new ServerMsg { Type = ServerMsgType.UsingTimebank, IdTable = Id, IdPlayer = p.Id, Value = p.TimeBank });
                    return false;
                }

                // Round closed: chips move to the pots, and either run-it-twice takes over
                // (returning false so the caller deals nothing) or the pots are broadcast and the
                // loop sleeps one second before the caller deals the next street.
                if (IsBiddingPhaseOver || p == null)
                {
                    var msgs = new List<ServerMsg>();
                    MoveMoneyToPot(msgs);

                    // Check for R2T
                    if (CheckForRunningTwice()) return false;

                    BroadcastMessages(msgs);
                    Thread.Sleep(TimeSpan.FromSeconds(TimeWaitMoveChipsToPot));
                    return true;
                }
                // Reaching here means the player's time and timebank both ran out.
                LogHand("{0} timeout for bidding", p);
                if (p.MoneyBid == HighestBid)
                {
                    // That might be a little weird for the other players but there was no change for this player
                    p.HasBidThisRound = true;
                    _InternalBid(p, p.MoneyBid, ServerMsgType.PlayerCheck, true);
                }
                else _InternalBid(p, Fold, ServerMsgType.PlayerFold, true);
                // PressBack turns into SittingOut at the next DeterminePlayerReadyToPlay unless
                // the player comes back first.
                if (p.Status == PlayerStatus.Normal) _changeStatus(p, PlayerStatus.PressBack);
            }
            return false;
        }

        /// <summary>
        /// Null when the round is over, no hand is dealt or no turn is set.
        /// </summary>
        private Player GetActivePlayer()
        {
            if (IsBiddingPhaseOver || PlayersPlaying.Count == 0 || _indexCurrentPlayerTurn == -1) return null;
            return PlayersPlaying[_indexCurrentPlayerTurn];
        }

        /// <summary>
        /// Moves the turn around PlayersPlaying to the next player who is neither folded nor all
        /// in. Reaching a player who already acted and matches the highest bid closes the round, as
        /// does coming back to the starting index. Players whose IdTable now points to another
        /// table are passed over.
        /// </summary>
        private void MoveToNextBiddingPlayer(List<ServerMsg> msgs)
        {
            // If at most one player can still act, the round ends here and the turn is not moved.
            if (CheckIfOnlyOnePlayerStillBidding(msgs)) return;

            int start = _indexCurrentPlayerTurn;
            // Search for a player that is not folded nor all in
            while (true)
            {
                SetCurrentPlayerTurn((_indexCurrentPlayerTurn + 1)%PlayersPlaying.Count, "Move to next player after bid");
                Player p = PlayersPlaying[_indexCurrentPlayerTurn];
                if (p.IdTable != Id)
                    continue;
                if (!p.HasFold && !p.IsAllIn)
                {
                    if (p.HasBidThisRound && p.MoneyBid == HighestBid)
                    {
                        IsBiddingPhaseOver = true;
                        return;
                    }
                    break;
                }
                if (_indexCurrentPlayerTurn == start)
                {
                    IsBiddingPhaseOver = true; // Infinite loop so let say the bidding is over
                    return;
                }
            }
        }

        /// <summary>
        /// Collects the round's bids into pots. An uncalled excess of the top bidder is returned
        /// first, which also ends all betting for this hand. Then one pot is filled per all-in
        /// level, and the rest goes into the last pot. Needs at least two dealt players, since the
        /// second bidder is read with First().
        /// </summary>
        private void MoveMoneyToPot(List<ServerMsg> msgs)
        {
            lock (_pots)
            {
                // No pot exists before StartHandWithDealer creates pot 0.
                if (_pots.Count == 0) return;

                // Special case, return money to one of the bigger stack
                IOrderedEnumerable<Player> orderedPlayer = PlayersPlaying.OrderByDescending(e => e.MoneyBid);
                Player topBidder = orderedPlayer.First();
                Player secondBidder = orderedPlayer.Skip(1).First();
                // Example: top bid 200 and second 120: 80 goes back to the top bidder's stack and
                // HighestBid becomes 120.
                if (secondBidder.MoneyBid < topBidder.MoneyBid)
                {
                    // Bad luck, the biggest bid can't be split so we give it back to the player with the biggest stake
                    HighestBid = secondBidder.MoneyBid; // Remove this here because this player maybe went all in.
                    long toReturn = topBidder.MoneyBid - secondBidder.MoneyBid;
                    topBidder.MoneyBid -= toReturn;
                    topBidder.Money += toReturn;
                    msgs.Add(ServerMsg.ReturnBackMoney(topBidder.Id, toReturn, topBidder.Money));
                    _isAllBiddingPhaseOver = true; // End the game since there is nobody to play with.
                    _indexCurrentPlayerTurn = -1;
                }


                Pot pot = _pots[_pots.Count - 1];
                while ( true )
                {
                    // Each pass caps every player's contribution at the smallest bid of an all-in
                    // player that still has chips bid, through Pot.MoveToPot, then opens the next
                    // pot. With A all in for 50 and B and C at 100, the first pass caps at 50 and
                    // the rest of B's and C's bids go to a new pot.
                    long minimunBetAmongALLIN = long.MaxValue;
                    foreach( Player player in PlayersPlaying )
                        if (player.IsAllIn && player.MoneyBid > 0)
                            minimunBetAmongALLIN = Math.Min( minimunBetAmongALLIN, player.MoneyBid );

                    if (minimunBetAmongALLIN == long.MaxValue) break;

                    pot.MoveToPot(PlayersPlaying, TakeRake, minimunBetAmongALLIN, BlindCurrent);

                    pot = new Pot(pot.Index + 1);
                    _pots.Add(pot);
                }

                // Whatever remains uncapped goes into the last pot; the rake decision and the
                // blind are passed along.
                pot.MoveToPot(PlayersPlaying, TakeRake, long.MaxValue, BlindCurrent);
            }
            msgs.Add(MoveToPotMessage());
        }

        /// <summary>
        /// Reports the rounded amount of each non-empty pot; empty pots are left out of the list.
        /// </summary>
        private ServerMsg MoveToPotMessage()
        {
            List<long> lstPotMoney = new List<long>();
            foreach (Pot pot in _pots) if (pot.TotalAmount != 0) lstPotMoney.Add(Formatting.GameRounding(Currency, IsTournament, pot.TotalAmount));
            return new ServerMsg(ServerMsgType.MoveMoneyToPots, 0, 0, 0) { Values = lstPotMoney };
        }

        /// <summary>
        /// Rake applies to ring tables only, and preflop only when more than one player has not
        /// folded, so a hand won preflop by folds is not raked.
        /// </summary>
        private bool TakeRake => Type == TableType.Ring && (Status != GameStatus.PreFlop || PlayersPlaying.Count(p => !p.HasFold) > 1);

        public Player GetPlayer(int idPlayer)
        {
            return Seats.FirstOrDefault(p => p != null && p.Id == idPlayer);
        }

        /// <summary>
        /// Viewer and player (if in the hand) reconnect
        /// </summary>
        /// <param name="member"></param>
        public void JoinTable(MemberConnection member, string password)
        {
            // A returning seated player becomes Normal and his last action time is refreshed, even
            // before the password check below.
            Player p = GetPlayer(member.Id);
            if (p != null)
            {
                p.LastAction = DateTime.UtcNow; // To avoid beeing kicked off with inactivity when restablishing a connection due to back button
                _changeStatus(p, PlayerStatus.Normal);
            }

            // Only ring tables can have a password; a mismatch sends an error and the member does
            // not become a viewer.
            if (SummaryRing != null && SummaryRing.HasPassword && SummaryRing.Password != password)
            {
                SendMessageToMember(member, ServerMsg.ErrorTable(Error.PasswordMismatch, Id, "Password mismatch", 0));
                return;
            }
            SendTableInfoToMember(member);
            // Viewers are keyed by member id, so a reconnecting member replaces his earlier
            // connection.
            Viewers[member.Id] = member;

            CheckGameStatusUpdateNow();
        }

        /// <summary>
        /// Sends one snapshot message with hand number, status, rounded pots, seated players,
        /// waiting list, board, the current turn with its bounds, and any tournament break end.
        /// </summary>
        public void SendTableInfoToMember(MemberConnection member)
        {
            var uid = member.Id;

            var msg = new ServerMsg(ServerMsgType.TableInfo, 0, 0, 0) {IdTable = Id};
            var info = new TableInfo();
            msg.Info = info;
            info.HandNumber = HandNumber;
            info.Id = Id;
            info.IdTournament = Tournament?.Id ?? 0;
            info.Status = Status;

            info.Pots = new List<long>();
            lock (_pots)
                foreach (Pot pot in _pots)
                    info.Pots.Add(Formatting.GameRounding(Currency, IsTournament, pot.TotalAmount));

            // In the player list built from Utility.Clone, hidden cards of other players are sent
            // with Number 0 and Suit -1, while the receiving member's own cards are marked
            // visible.
            info.Players = new List<Player>(Utility.Clone(Seats));
            info.IdPlayersWaiting = WaitingList;
            foreach (Player p in info.Players)
            {
                if (p?.Cards == null) continue;
                if (p.Id != uid) foreach (Card c in p.Cards)
                {
                    if (!c.IsHidden) continue;
                    c.Number = 0;
                    c.Suit = (CardSuit)(-1);
                }
                else
                    foreach (Card c in p.Cards) c.IsHidden = false;
            }
            info.PublicCards = PublicCards;

            Player pTurn = GetActivePlayer();
            if (!IsBiddingPhaseOver && pTurn != null)
            {
                info.CurrentPlayerTurn = pTurn.Id;
                info.MinimunBid = _PlayerMinBet;
                info.MinimunRaise = _PlayerMinRaise;
                info.MaximumBid = _PlayerMaxRaise;
            }

            DateTime? pause = Tournament?.Summary.PauseUntil(DateTime.UtcNow);
            if (pause != null) info.PauseUntil = pause.Value.Ticks;

            member.Send(msg);
        }

        /// <summary>
        /// PressBack cancels any pending reload (ReloadBy -1), broadcasts the cancellation and
        /// wakes the loop. OutOfTime unseats the player at once when no hand is running; during a
        /// hand DeterminePlayerReadyToPlay unseats him before the next one.
        /// </summary>
        public void ChangeStatus(Member member, PlayerStatus status)
        {
            if (member == null) return;
            Player p = GetPlayer(member.Id);
            if (p != null)
            {
                _changeStatus(p, status);
                if (status == PlayerStatus.PressBack)
                {
                    p.ReloadBy = -1;
                    BroadcastMessage(new ServerMsg(ServerMsgType.PlayerCancelRebuy, p.Id, 0, 0) { IdTable = Id });
                    CheckGameStatusUpdateNow();
                    return;
                }
                if (status == PlayerStatus.OutOfTime && !_handRunning) LeaveSeat(p);
            }
        }


        /// <summary>
        /// With foldAllHand a ring player leaves at once when no hand runs or he is not in it, and
        /// otherwise is marked OutOfTime to be unseated before the next hand; tournament players
        /// only become Inactive. Without it, the player becomes Inactive once and the reason is
        /// logged. The member always leaves the waiting list.
        /// </summary>
        public void DisconnectMember(Member member, bool foldAllHand, string reason)
        {
            if (member == null) return;
            Player p = GetPlayer(member.Id);
            if (p != null)
            {
                if (foldAllHand)
                {
                    if (Type == TableType.Ring)
                    {
                        if (!_handRunning || !PlayersPlaying.Contains(p)) LeaveSeat(p);
                        else _changeStatus(p, PlayerStatus.OutOfTime);
                    }
                    else _changeStatus(p, PlayerStatus.Inactive);
                }
                else if (p.Status != PlayerStatus.Inactive)
                {
                    _changeStatus(p, PlayerStatus.Inactive);
                    LogHand("DisconnectMember {0} reason: {1}", member, reason);
                    LogToTable("DisconnectMember {0} reason: {1}", member, reason);
                }
                CheckGameStatusUpdateNow();
            }
            UpdateWaitingList(member.Id, false);
        }
        
        /// <summary>
        /// Tournament tables keep no player count.
        /// </summary>
        private void UpdatePlayerCount()
        {
            if (SummaryRing != null) SummaryRing.PlayerCount = NbSeatsWithPlayer;
        }

        /// <summary>
        /// A new ring player starts as PlayerMustLeave, which BuyChipsRing changes to Normal after
        /// a buy-in. Anonymous tables name players by their one-based seat number.
        /// </summary>
        public void TakeSeatRing(int rank, Member member, List<ServerMsg> msgs)
        {
            Player player = MemberConnection.CreatePlayerProfile(member, IsAnonymous);
            if (IsAnonymous) player.Name = $"Player #{rank + 1}";
            _changeStatus(player, PlayerStatus.PlayerMustLeave, msgs);
            player.LastAction = DateTime.UtcNow;
            _TakeSeat(rank, player, member, msgs);

            if (player.TimeBank != 0) msgs.Add(new ServerMsg { IdPlayer = player.Id, IdTable = Id, Type = ServerMsgType.SetTimebankDuration, Value = player.TimeBank });
            CheckGameStatusUpdateNow();
        }

        public bool TakeSeatTournament(Player player, int rank = -1) // Only for tournaments and SNG
        {
            List<ServerMsg> msgs = new List<ServerMsg>();
            
            // Tournament players are always Normal, and seating runs under the tournament lock
            // since other tables may seat or move players concurrently.
            player.Status = PlayerStatus.Normal; // No status for player in tournaments. If the account is depleted, then the hand cannot start
            Monitor.Enter(Tournament.LockThread);
            bool ret;
            try
            {
                ret = _TakeSeat(rank, player, PokerEngine.Current.GetMember(player.Id), msgs);
            }
            finally
            {
                Monitor.Exit(Tournament.LockThread);
            }
            BroadcastMessages(msgs);
            return ret;
        }

        /// <summary>
        /// Checks and seats the player under lock(Seats). An already seated player gets true with
        /// his skip count reset; rank -1 picks a random free seat. Ring tables also require a
        /// connection and, on public tables, pass IP and collusion filters and the hit-and-run
        /// rule. Messages are queued in msgs for the caller.
        /// </summary>
        private bool _TakeSeat(int rank, Player player, Member member, List<ServerMsg> msgs)
        {
            // The cached member is used when no connection was given.
            if (member == null) member = Member.Cache(player.Id);

            List<ServerMsg> msgLst = new List<ServerMsg>();
            lock (Seats)
            {
                // Check if player has already a seat, in the case of a mtt and sng, you cannot change seats
                Player pFind = Seats.FirstOrDefault(p => p != null && p.Id == player.Id);
                if (pFind != null)
                {
                    pFind.HandsSkipped = 0;
                    return true;
                }

                // Check if the requested seat is available
                if (rank == -1)
                {
                    rank = FindAvailableSeat();
                    // The recursive call re-enters lock(Seats) on the same thread, which C# locks
                    // allow.
                    if (rank != -1) return _TakeSeat(rank, player, member, msgs);
                    
                    SendMessageToMember(player.Id, ServerMsg.ErrorTable(Error.RankNotAvailable, Id));
                    LogToTable($"Cannot seat {player} because all place are taken: " + string.Join(", ", Seats.Select(pl => pl == null ? "[null]" : pl.ToString())));

                    return false;
                }

                // The check against NbSeats comes before the occupancy check, so a rank beyond the
                // table size is rejected even if that array slot is free.
                if (rank >= NbSeats)
                {
                    SendMessageToMember(player.Id, ServerMsg.ErrorTable(Error.RankTooHighForNumberOfSeat, Id));
                    return false;
                }
                if (Seats[rank] != null)
                {
                    LogHand($"User {player.Name} cannot seat to position {rank} at table {Id} because already taken by {Seats[rank].Name}");
                    SendMessageToMember(player.Id, ServerMsg.ErrorTable(Error.FullTable, Id));
                    LogToTable($"Cannot seat {player} at position {rank} because the place is already taken: " + string.Join(", ", Seats.Select(pl => pl == null ? "[null]" : pl.ToString())));
                    return false;
                }

                if (Type == TableType.Ring)
                {
                    MemberConnection memberConnected = PokerEngine.Current.GetMember(player.Id);
                    if (memberConnected == null) return false;

                    if (!IsPrivate)
                    {
                        // Check for Same IP
                        if (!Settings.IpNotRestricted.Contains(memberConnected.IP?.ToString() ?? string.Empty))
                        {
                            // IP restriction mode 1 refuses a second player with the same IP and
                            // computer name, mode 2 any second player with the same IP; addresses
                            // listed in IpNotRestricted are exempt.
                            if ((Settings.IpRestrictionModeRing == 1 && Seats.Any(p => p != null && memberConnected.IP != null && p.IP != null && p.ComputerName == memberConnected.ComputerName && p.IP.ToString() == memberConnected.IP.ToString())) ||
                                (Settings.IpRestrictionModeRing == 2 && Seats.Any(p => p != null && p.IP != null && memberConnected.IP != null && p.IP.ToString() == memberConnected.IP.ToString())))
                            {
                                memberConnected.Send(ServerMsg.ErrorTable(Error.CannotSitBecauseOfIp, Id));
                                return false;
                            }
                        }

                        // Collusion filtering
                        if (BlindCurrent >= Collusion.FilterOnlyFromMinBlind())
                        {
                            // The collusion filter applies only from a minimum blind upward and
                            // checks the member against everyone seated.
                            if (!Collusion.CanPlayerSitWith(memberConnected.Id, Seats.Where(s => s != null).Select(s => s.Id)))
                            {
                                memberConnected.Send(ServerMsg.ErrorTable(Error.CannotJoinBecauseCollusionFilter, Id));
                                return false;
                            }
                        }
                    }

                    // Kick user that leave immediately after losing their balance
                    if (IsHitAndRun(player, memberConnected, msgLst)) return false;
                }
                

                // Rank is stored as a byte; ranks here are below NbSeats, at most 10.
                player.Rank = (byte)rank;
                player.IdTable = Id;
                Seats[rank] = player;
                UpdatePlayerCount();
            }

            msgs.Add(new ServerMsg(ServerMsgType.PlayerJoinTable, player.Id, rank, 0) {PlayerData = player});
            // Messages from the hit-and-run buy-back are appended after the join message so
            // clients see the player before his rebuy.
            if (player.Money == 0) _changeStatus(player, PlayerStatus.PlayerMustLeave, msgs);

            msgs.AddRange(msgLst);
            // When the ring table reaches the smaller of the split threshold and its seat count,
            // the engine is asked to create another instance.
            if (Type == TableType.Ring && SummaryRing.PlayerCount >= Math.Min(TableTemplate.NbPlayerToCreateNewInstance, SummaryRing.MaxPlayers))
            {
                PokerEngine.Current.CreateAnotherInstanceOfTheTable(this);
            }

            LogToTable($"{player} take seat #{rank}");
            return true;
        }

        /// <summary>
        /// A ring player who left this table within the last hour with more than the minimum buy-in
        /// must sit back with that amount. A successful purchase gives him the chips and Normal
        /// status; a failed one refuses the seat with an explanation.
        /// </summary>
        private bool IsHitAndRun(Player player, MemberConnection member, ICollection<ServerMsg> msgs)
        {
            if (Type != TableType.Ring) return false;
            long amount = Util.ToInt64(HttpRuntime.Cache[HitAndRunCacheKey(player.Id)]);
            if (amount != 0)
            {
                // Try to puchase back the chips
                if (Transaction.ChipsBuy(member, Id, Currency, amount, TransactionLineType.BuyInRejoin))
                {
                    player.Money += amount;
                    _changeStatus(player, PlayerStatus.Normal, msgs);
                    BackupCreate();
                    member.SendBalances(Currency);
                    msgs.Add(new ServerMsg(ServerMsgType.PlayerRebuy, player.Id, player.Money, 0));
                }
                else
                {
                    string text = string.Format("You already sit at this table ealier and you must sit back with your previous balance of {0} or wait an hour", Formatting.FormatNumberWithUnit(amount, Currency));
                    SendMessageToMember(member, ServerMsg.ErrorTable(Error.CannotJoinBecauseYouHadMore, Id, text, amount));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One entry per player and table, so the rule applies only to the table he left.
        /// </summary>
        private string HitAndRunCacheKey(int idPlayer)
        {
            return "hitAndRun" + idPlayer + " - " + Id;
        }

        /// <summary>
        /// Remembers the leaving stack for one hour when it exceeds the minimum buy-in, otherwise
        /// forgets any earlier entry. With a big blind of 10 and a 20 big-blind minimum, stacks
        /// above 200 are remembered.
        /// </summary>
        private void SaveIfHitAndRun(Player player)
        {
            if (Type != TableType.Ring) return;
            if (player.Money > SummaryRing.BB * Settings.RingBuyInMinBb)
            {
                HttpRuntime.Cache.Insert(HitAndRunCacheKey(player.Id), player.Money, null, DateTime.Now.AddHours(1), System.Web.Caching.Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);
            }
            else
            {
                HttpRuntime.Cache.Remove(HitAndRunCacheKey(player.Id));
            }
        }

        public int NbSeats
        {
            get
            {
                // Tournament tables are capped at 10, the size of Seats.
                return Type == TableType.Ring ? SummaryRing.MaxPlayers : Math.Min(Tournament.Summary.MaxPlayers, 10);
            }
        }

        /// <summary>
        /// Picks uniformly among free seats below NbSeats, or returns -1.
        /// </summary>
        private int FindAvailableSeat()
        {
            List<int> lst = new List<int>();
            for (int i = 0; i < NbSeats; i++) if (Seats[i] == null) lst.Add(i);
            if (lst.Count > 0) return lst[Util.RandomNext(lst.Count)];
            return -1;
        }

        /// <summary>
        /// Under lock(Seats) the seat is freed, the player leaves the rebuy list and the first
        /// connected waiting member takes the seat. Ring tables then record hit-and-run, sell the
        /// remaining chips, save a backup, refresh balances and tell the engine when the table
        /// empties. Messages are broadcast last unless suppressed.
        /// </summary>
        public void LeaveSeat(Player p, bool broadcastMessage = true)
        {
            List<ServerMsg> msgs = new List<ServerMsg>();
            if (p == null) return;
            lock (Seats)
            {
                // Any other slot holding the same id is also cleared.
                Seats[p.Rank] = null;

                // Ensure that the player is not elsewhere in seats (bug in mtt...)
                for (int i = 0; i < Seats.Length; i++)
                {
                    if (Seats[i] != null && Seats[i].Id == p.Id) Seats[i] = null;
                }

                if (LogFileName != null) LogToTable($"Player {p} leave seat #{p.Rank}");

                UpdatePlayerCount();

                msgs.Add(new ServerMsg(ServerMsgType.PlayerLeaveTable, p.Id, 0, 0) {PlayerData = p});

                RemovePlayerFromListOfPlayerWhoCanRebuy(p.Id);

                // Take somebody from the waiting list
                if (WaitingList != null)
                {
                    try
                    {
                        // Disconnected or unknown members are removed from the waiting list first,
                        // so the freed seat goes to the first connected one.
                        foreach (int id in WaitingList.Where(id =>
                            {
                                MemberConnection m = PokerEngine.Current.GetMember(id);
                                return m == null || !m.IsConnected;
                            }).ToArray())
                            UpdateWaitingList(id, false, false, msgs);
                        if (WaitingList.Count > 0)
                        {
                            int id = WaitingList[0];
                            MemberConnection m = PokerEngine.Current.GetMember(id);
                            // TakeSeatRing re-enters lock(Seats) on this thread and queues its
                            // messages in the same list.
                            TakeSeatRing(p.Rank, m, msgs);
                            UpdateWaitingList(id, false, true, msgs);
                        }
                    }
                    catch (Exception e)
                    {
                        ExceptionLog.Log("Error while taking seat from waiting list", e);
                    }
                }
            }

            #region Cash out
            if (Type == TableType.Ring)
            {
                // Recorded before the chips are sold so the stack is still on the player.
                SaveIfHitAndRun(p);

                Member member = Member.Cache(p.Id);
                if (p.Money > 0)
                {
                    if (!Transaction.ChipsSell(member, Id, Currency, p.Money, TransactionLineType.BuyInLeaveTable))
                        ExceptionLog.Log($"Failed to sell chip for {member}. Amount {p.Money} when leaving table {Name}", new Exception());
                    BackupCreate();
                }
                PokerEngine.Current.GetMember(p.Id)?.SendBalances(Currency);
                // PlayerCount was refreshed inside the lock above.
                if (SummaryRing.PlayerCount == 0) PokerEngine.Current.TableIsEmpty(this);
            }
            #endregion

            if (broadcastMessage) BroadcastMessages(msgs);
        }


        /// <summary>
        /// Joining adds an id once; leaving removes it and reports in Value2 whether a seat was
        /// taken. The ring summary gets the new count and, unless anonymous, the usernames. The
        /// message is broadcast, or queued in msgs when a list is given.
        /// </summary>
        internal void UpdateWaitingList(int idPlayer, bool join, bool tookSeat=false, List<ServerMsg> msgs = null)
        {
            ServerMsg message = null;
            lock (this)
            {
                if (join)
                {
                    if (WaitingList == null) WaitingList = new List<int>();
                    if (!WaitingList.Contains(idPlayer))
                    {
                        WaitingList.Add(idPlayer);
                        message = new ServerMsg { Type = ServerMsgType.JoiningWaitingList, IdTable = Id, IdPlayer = idPlayer, Value = 1 };
                    }
                }
                else if (WaitingList != null && WaitingList.Contains(idPlayer))
                {
                    WaitingList.Remove(idPlayer);
                    message = new ServerMsg { Type = ServerMsgType.JoiningWaitingList, IdTable = Id, IdPlayer = idPlayer, Value = 0, Value2 = tookSeat ? 1 : 0 };
                }
                if (SummaryRing != null && WaitingList != null)
                {
                    SummaryRing.WaitingList = WaitingList.Count;
                    SummaryRing.WaitingListName = null;
                    if (WaitingList.Count > 0 && !SummaryRing.IsAnonymous)
                    {
                        SummaryRing.WaitingListName = new List<string>(WaitingList.Select(id => Member.Cache(id).Profile.Username));
                        if (message != null) message.Text = string.Join(",", SummaryRing.WaitingListName);
                    }
                }
            }
            if (message != null) SmartBroadcast(message, msgs);
        }

        /// <summary>
        /// A positive amount during a break is an add-on; otherwise a rebuy, refused when the stack
        /// exceeds the rebuy threshold, the rebuy period is over or the limit is reached, and only
        /// granted to players currently offered one. A negative amount cancels. In every path that
        /// reaches the end, the player leaves the offer list, which may end the rebuy pause.
        /// </summary>
        public void TournamentBuyChips(long amount, MemberConnection member)
        {
            LogToTable($"Player #{member.Id} buy chips for {amount}");

            Monitor.Enter(Tournament.LockThread);
            try
            {
                Player player = GetPlayer(member.Id);
                if (player == null)
                {
                    // Too late, better luck next time
                    LogToTable("Player #{0} failed to buy chips because not sit at the table. Too late?", member.Id);
                    return;
                }
                if (amount > 0)
                {
                    TournamentSummary summary = Tournament.Summary;
                    if (summary.IsPause(DateTime.UtcNow))
                    {
                        TakeAddon(member, player);
                        return;
                    }
                    if (player.Money > summary.ReBuyThreshold)
                    {
                        member.Send(ServerMsg.ErrorTournament(Error.TournamentRebuyRequireEmptyStack, summary.Id));
                        return;
                    }
                    if (summary.GetDateTimeOfPeriod(summary.ReBuyPeriod) < DateTime.UtcNow)
                    {
                        member.Send(ServerMsg.ErrorTournament(Error.TournamentRebuyTooLate, summary.Id));
                        return;
                    }
                    if (player.NbRebuy >= summary.ReBuyNbLimit)
                    {
                        member.Send(ServerMsg.ErrorTournament(Error.TournamentRebuyReachLimit, summary.Id));
                        return;
                    }
                    if (_lstPlayersCanTakeRebuyWait != null && _lstPlayersCanTakeRebuyWait.Contains(player.Id))
                    {
                        TakeRebuy(member, player);
                        member.Send(new ServerMsg{IdTable = Id, IdTournament = IdTournament, Type = ServerMsgType.MTTBuyback, Value = 1});
                    }
                }
                else if (amount < 0)
                {
                    // Cancel rebuy
                    BroadcastMessage(new ServerMsg(ServerMsgType.PlayerCancelRebuy, player.Id, 0, 0) { IdTournament = IdTournament, IdTable = Id });
                }
                RemovePlayerFromListOfPlayerWhoCanRebuy(player.Id);
            }
            finally
            {
                Monitor.Exit(Tournament.LockThread);
            }
            CheckGameStatusUpdateNow();
        }

        /// <summary>
        /// Charges the rebuy fee and adds the tournament's starting stack; the player leaves the
        /// offer list whether or not the purchase succeeded.
        /// </summary>
        private void TakeRebuy(Member member, Player player)
        {
            if (Tournament.Summary.CanPlayerTakeRebuy(player) && Transaction.ChipsBuy(member, Id, Currency, Tournament.Summary.RebuyFeeWithHouseFee, TransactionLineType.MTTBuyIn))
            {
                player.Money += Tournament.Summary.TournamentStartupChips;
                player.NbRebuy++;
                Tournament.Summary.NbRebuyUsed++;
                Tournament.BackupCreate();
                BroadcastMessage(new ServerMsg(ServerMsgType.PlayerRebuy, player.Id, player.Money, 1) { IdTournament = IdTournament, IdTable = Id });
            }
            RemovePlayerFromListOfPlayerWhoCanRebuy(player.Id);
        }

        /// <summary>
        /// At most one add-on per player per break; a successful one adds twice the starting stack.
        /// </summary>
        private void TakeAddon(MemberConnection member, Player player)
        {
            if (_lstPlayerTookAddOnDuringBreak.Contains(player.Id))
            {
                if( member == null ) member = PokerEngine.Current.GetMember(player.Id);
                member?.Send(ServerMsg.ErrorTournament(Error.TournamentAddOnReachedLimit, IdTournament));
                return;
            }
            if (Tournament.Summary.CanPlayerTakeAddOn(player) && Transaction.ChipsBuy(Member.Cache(player.Id), Id, Currency, Tournament.Summary.RebuyFeeWithHouseFee, TransactionLineType.AddOn))
            {
                player.Money += Tournament.Summary.TournamentStartupChips*2;
                player.NbAddOn++;
                Tournament.Summary.NbAddonUsed++;
                Tournament.BackupCreate();
                _lstPlayerTookAddOnDuringBreak.Add(player.Id);
                BroadcastMessage(new ServerMsg(ServerMsgType.PlayerRebuy, player.Id, player.Money, 2) { IdTournament = IdTournament, IdTable = Id });
            }
        }

        /// <summary>
        /// While the player still has live cards, the amount is only stored in ReloadBy and bought
        /// at HandEnd. Otherwise the resulting stack must lie between the minimum and maximum
        /// buy-in: with a big blind of 10, 20 and 100 big blinds, a stack of 50 may add 100 but not
        /// 1000.
        /// </summary>
        public bool BuyChipsRing(Player player, long amount, MemberConnection member, TransactionLineType type)
        {
            // Ring table
            if (player == null) return false;

            if (player.HandsPlayeds > 0) type = TransactionLineType.BuyInRebuy; // Do not set to AutoRebuy because it's impossible to know historically what as been manual and auto rebuy. Game settings should be frozen at the table creation.

            if (!player.HasFold && player.NbCards > 0)
            {
                player.ReloadBy = amount;
                return true;
            }

            long balance = player.Money;

            if (amount + balance < SummaryRing.BB * Settings.RingBuyInMinBb)
            {
                SendMessageToMember(member, ServerMsg.ErrorTable(Error.NotEnoughMoney, Id));
                return false;
            }

            if (amount + balance > SummaryRing.BB * Settings.RingBuyInMaxBb)
            {
                SendMessageToMember(member, ServerMsg.ErrorTable(Error.ReachMaximumRebuy, Id));
                return false;
            }

            List<ServerMsg> msgs = new List<ServerMsg>();
            // The purchase, stack change and backup happen under lock(this); messages are
            // broadcast after it is released.
            lock (this)
            {
                if (Transaction.ChipsBuy(member, Id, Currency, amount, type))
                {
                    player.Money += amount;
                    BackupCreate();
                    member.SendBalances(Currency);
                    msgs.Add(new ServerMsg(ServerMsgType.PlayerRebuy, player.Id, player.Money, 0));
                    _changeStatus(player, PlayerStatus.Normal, msgs);
                }
                else
                {
                    SendMessageToMember(member, ServerMsg.ErrorTable(Error.NotEnoughMoneyInBank, Id));
                    return false;
                }
            }
            BroadcastMessages(msgs);

            RemovePlayerFromListOfPlayerWhoCanRebuy(player.Id);
            // HandEnd calls this on the loop thread, where pulsing the loop is not needed.
            if (!IsThreadGameLoop) CheckGameStatusUpdateNow();

            return true;
        }

        private void RemovePlayerFromListOfPlayerWhoCanRebuy(int idPlayer)
        {
            if (_lstPlayersCanTakeRebuyWait == null) return;
            bool removed = _lstPlayersCanTakeRebuyWait.Remove(idPlayer);
            // Evaluated as (ring table or id removed) and list empty; when it holds, the rebuy
            // pause ends.
            if (Type == TableType.Ring | removed && _lstPlayersCanTakeRebuyWait.Count == 0)
            {
                GameLoopClearWaitTime("player can no longer rebuy");
            }
        }

        /// <summary>
        /// Queues and immediately broadcasts the status message.
        /// </summary>
        private void _changeStatus(Player p, PlayerStatus status)
        {
            List<ServerMsg> msgs = new List<ServerMsg>();
            _changeStatus(p, status, msgs);
            BroadcastMessages(msgs);
        }

        private void _changeStatus(Player p, PlayerStatus status, ICollection<ServerMsg> msgs)
        {
            // No message is queued when the status does not change.
            if (p.Status == status) return;

            p.Status = status;
            msgs.Add(new ServerMsg(ServerMsgType.PlayerChangeStatus, p.Id, (int)status, p.Money));
            // Returning to Normal clears the sit-out-until-big-blind and timeout flags and wakes
            // the loop.
            if (status == PlayerStatus.Normal)
            {
                p.SitOutNextBb = false;
                p.HasTimeout = false;
                // A ring newcomer coming back while the game runs, who is not the next to post the
                // big blind, is asked whether to sit out until it reaches him.
                if (Type == TableType.Ring && SummaryRing.Started && !p.PlayLastRound)
                {
                    if (!IsSeatAfter(new List<Player>(Seats.Where(pl => pl != null && pl.Status == PlayerStatus.Normal)), p, SeatBigBlind))
                        SendMessageToMember(p.Id, new ServerMsg(ServerMsgType.AskPlayerIfSitOutNextBb, 0, 0, 0) {IsPrivate = true});
                }
                CheckGameStatusUpdateNow();
            }
        }


        #region Thread loop

        /// <summary>
        /// Creates the loop thread when at least two players are seated and none runs, then pulses
        /// the monitor so a waiting loop re-checks at once. A pulse sent while the loop is busy is
        /// not kept; its timed wait bounds the delay.
        /// </summary>
        public void CheckGameStatusUpdateNow()
        {
            if (__SuspendGameLogic)
                return;

            if (NbSeatsWithPlayer > 1 && _threadGameLoop == null) lock (_lockCreateGameLoopThread) if (_threadGameLoop == null)
                    {
                        _threadGameLoop = new Thread(ThreadLoop);
                        _threadGameLoop.Name = ThreadNamePrefix + Id;
                        // A background thread does not keep the process alive on shutdown.
                        _threadGameLoop.IsBackground = true;
                        _threadGameLoop.Start();
                    }
            lock (_locker)
                Monitor.Pulse(_locker);
        }

        /// <summary>
        /// The loop thread's name starts with this prefix followed by the table id, which
        /// IsThreadGameLoop checks.
        /// </summary>
        private const string ThreadNamePrefix = "Game loop table #";


        /// <summary>
        /// Exits when a ring table has at most one seated player or any table has none. Otherwise
        /// it calls CheckGameStatus while it reports progress, up to 101 times at 10 ms intervals,
        /// then waits on _locker until pulsed or the timeout computed below passes.
        /// </summary>
        void ThreadLoop()
        {
            while (true)
            {
                if ((NbSeatsWithPlayer <= 1 && Type == TableType.Ring) || NbSeatsWithPlayer == 0)
                {
                    // Not enough players remaining at the table
                    _threadGameLoop = null;
                    if (SummaryRing != null) SummaryRing.Started = false;
                    // A seat taken meanwhile found this loop still set and started none
                    CheckGameStatusUpdateNow();
                    return;
                }

                if (!__SuspendGameLogic)
                {
                    int i = 0;
                    while (CheckGameStatus())
                    {
                        i++;
                        if (i > 100) break;
                        Thread.Sleep(10);
                    }
                }
                lock (_locker)
                {
                    // The wait is 10 seconds, shortened to the time left on a pending pause but
                    // never below 1 second: a pause ending in 3.5 s gives 3.5 s, one ending in 0.2
                    // s gives 1 s.
                    TimeSpan timeout = TimeSpan.FromSeconds(10);
                    if (_timeoutPause.HasValue)
                    {
                        TimeSpan tsDelta = _timeoutPause.Value.Subtract(DateTime.UtcNow);
                        if (tsDelta < timeout) timeout = tsDelta;
                    }
                    if (timeout.TotalSeconds < 1) timeout = TimeSpan.FromSeconds(1);
                    IsWaiting = true;
                    Monitor.Wait(_locker, timeout);
                    IsWaiting = false;
                }
            }
        }

        public bool IsThreadRunning
        {
            get { return _threadGameLoop != null; }
        }

        #endregion

        /// <param name="waitTime">Wait time in millisecond</param>
        /// <param name="reason">Debug purpose</param>
        private void Sleep(int waitTime, string reason)
        {
            Thread.Sleep(waitTime);
        }

        /// <summary>
        /// Replaces any earlier pause; a zero span lets the next check proceed at once.
        /// </summary>
        void GameLoopSetWaitTimeout(TimeSpan timetoWait, string reason)
        {
            _timeoutPause = DateTime.UtcNow.Add(timetoWait);
        }

        void GameLoopClearWaitTime(string reason)
        {
            _timeoutPause = null;
        }

        #region Broadcast
        public void BroadcastMessage(ServerMsg msg)
        {
            if( msg == null) return;
            BroadcastMessages(new List<ServerMsg>() {msg});
        }

        public void BroadcastMessageAndWait(ServerMsg msg, double nbSecond, string reason)
        {
            BroadcastMessagesAndWait(new List<ServerMsg>() { msg }, nbSecond, reason);
        }

        /// <summary>
        /// The list is cleared after sending so callers can keep queuing into it; the sleep blocks
        /// the calling thread, usually the loop, to pace the client animations.
        /// </summary>
        public void BroadcastMessagesAndWait(List<ServerMsg> msgs, double nbSecond, string reason)
        {
            BroadcastMessages(msgs);
            msgs.Clear();
            if(__RemoveDelay) return;
            Sleep((int)(nbSecond*1000), reason);
        }

        /// <summary>
        /// Under _LockBroadcast each message gets the table and tournament ids, a sequence number
        /// when its type value is below 1000, and a hand-log entry. The batch is serialized once as
        /// JSON and protobuf and sent to every viewer; in test mode messages are archived on the
        /// connection instead. Errors are logged and never thrown.
        /// </summary>
        public void BroadcastMessages(List<ServerMsg> msgs)
        {
            if (msgs.Count == 0)
                return;

            try
            {
                lock (_LockBroadcast)
                {
                    foreach (ServerMsg msg in msgs)
                    {
                        msg.IdTable = Id;
                        msg.IdTournament = IdTournament;
                        if ((int)msg.Type < 1000) msg.Id = _idMessage++;
                        LogToHandFile(msg);
                    }

                    string json = MemberConnection.SerializedAsJson(msgs);
                    byte[] proto = MemberConnection.SerializedAsProtoBuf(msgs);
                    
                    foreach (MemberConnection m in Viewers.Values.ToList() )
                    {
                        try
                        {
                            if( PokerEngine.TestMode )
                            {
                                // Unit or fuzzing test. Store the messages in the member connection
                                if (m._TestMsgArchive == null) m._TestMsgArchive = new List<object>();
                                m._TestMsgArchive.AddRange(msgs);
                                continue;
                            }


                            // Viewers disconnected for more than a minute are removed during the
                            // broadcast.
                            if (!m.IsConnected)
                            {
                                if (m.DisconnectedSince.AddMinutes(1) < DateTime.UtcNow)
                                {
                                    RemovePlayerAsViewer(m.Id);
                                }
                            }
                            else
                            {
                                m.SendRaw(CustomMessageType.Protobuf, proto, json);
                            }
                        }
                        catch (Exception exc)
                        {
                            LogHand($"Exception in BroadcastMessages to {m}" + exc.Message);
                        }
                    }
                }
            }
            catch (Exception eGen)
            {
                LogHand("Exception in BroadcastMessages" + eGen.Message);
            }
        }

        /// <summary>
        /// Queues the message when a list is given, otherwise broadcasts it now.
        /// </summary>
        private void SmartBroadcast(ServerMsg msg, ICollection<ServerMsg> lst)
        {
            if (lst == null) this.BroadcastMessage(msg);
            else lst.Add(msg);
        }

        #endregion

        private void RemovePlayerAsViewer(int idMember)
        {
            Viewers.TryRemove(idMember, out MemberConnection _);
        }

        /// <summary>
        /// Send messages to a specific member
        /// </summary>
        public void SendMessageToMember(int idMember, ServerMsg msg)
        {
            MemberConnection member = PokerEngine.Current.GetMember(idMember);
            if (member != null) SendMessageToMember(member, msg);
        }

        /// <summary>
        /// Stamps the table id on the message before sending it to this one member.
        /// </summary>
        public void SendMessageToMember(MemberConnection member, ServerMsg msg)
        {
            if (member == null) return;
            msg.IdTable = Id;
            member.Send(msg);
        }

        /// <summary>
        /// Lobby filter for ring tables: each property of the table must be enabled in the filter
        /// flags. Stakes are judged by the small blind in currency units: under 1 micro, 1 to under
        /// 10 low, 10 to under 50 medium, 50 and up high; with 100 subunits per unit, a blind of
        /// 500 is low stakes.
        /// </summary>
        public bool Match(RefreshTableOption filter, NumberOfSeats filterSeats)
        {
            if (SummaryRing.Deleted) return false;

            bool filterRequestPassword = ((filter & RefreshTableOption.NeedPassword) == RefreshTableOption.NeedPassword);
            // Password tables match only filters asking for them, and tables without one only
            // filters not asking.
            if (SummaryRing.HasPassword != filterRequestPassword) return false;
            if (SummaryRing.Variant == VariantType.HoldEmOneCardVisible && !filter.HasFlag(RefreshTableOption.VariantHoldEmDeclare)) return false;
            if (SummaryRing.Variant == VariantType.HoldEm && !filter.HasFlag(RefreshTableOption.VariantHoldEm)) return false;
            if (SummaryRing.Variant == VariantType.OmahaHi && !filter.HasFlag(RefreshTableOption.VariantOmaha)) return false;
            if (SummaryRing.Variant == VariantType.OmahaHiLo && !filter.HasFlag(RefreshTableOption.VariantOmahaHiLo)) return false;
            if (SummaryRing.PlayerCount == 0 && (filter & RefreshTableOption.NoEmptyTable) == RefreshTableOption.NoEmptyTable) return false;
            if (SummaryRing.PlayerCount == SummaryRing.MaxPlayers && (filter & RefreshTableOption.NoFullTable) == RefreshTableOption.NoFullTable) return false;
            long unit = Formatting.Multiplier(Currency);
            if (SummaryRing.Blind < 1*unit && (filter & RefreshTableOption.MicroStakes) != RefreshTableOption.MicroStakes) return false;
            if (SummaryRing.Blind >= 1*unit && SummaryRing.Blind < 10*unit && (filter & RefreshTableOption.LowStakes) != RefreshTableOption.LowStakes) return false;
            if (SummaryRing.Blind >= 10*unit && SummaryRing.Blind < 50*unit && (filter & RefreshTableOption.MediumStakes) != RefreshTableOption.MediumStakes) return false;
            if (SummaryRing.Blind >= 50*unit && (filter & RefreshTableOption.HighStakes) != RefreshTableOption.HighStakes) return false;
            if (SummaryRing.Limit == LimitType.NoLimit && (filter & RefreshTableOption.NoLimitType) != RefreshTableOption.NoLimitType) return false;
            if (SummaryRing.Limit == LimitType.FixedLimit && (filter & RefreshTableOption.FixedLimit) != RefreshTableOption.FixedLimit) return false;
            if (SummaryRing.Limit == LimitType.PotLimit && (filter & RefreshTableOption.PotLimit) != RefreshTableOption.PotLimit) return false;
            if (SummaryRing.IsFast && (filter & RefreshTableOption.Fast) != RefreshTableOption.Fast) return false;
            if (!SummaryRing.IsFast && (filter & RefreshTableOption.Normal) != RefreshTableOption.Normal) return false;

            // The seat-count filter applies only when some seat flag is set.
            if (filterSeats != NumberOfSeats.None)
            {
                if (SummaryRing.MaxPlayers == 2 && (filterSeats & NumberOfSeats.P2) != NumberOfSeats.P2) return false;
                if (SummaryRing.MaxPlayers == 3 && (filterSeats & NumberOfSeats.P3) != NumberOfSeats.P3) return false;
                if (SummaryRing.MaxPlayers == 4 && (filterSeats & NumberOfSeats.P4) != NumberOfSeats.P4) return false;
                if (SummaryRing.MaxPlayers == 5 && (filterSeats & NumberOfSeats.P5) != NumberOfSeats.P5) return false;
                if (SummaryRing.MaxPlayers == 6 && (filterSeats & NumberOfSeats.P6) != NumberOfSeats.P6) return false;
                if (SummaryRing.MaxPlayers == 7 && (filterSeats & NumberOfSeats.P7) != NumberOfSeats.P7) return false;
                if (SummaryRing.MaxPlayers == 8 && (filterSeats & NumberOfSeats.P8) != NumberOfSeats.P8) return false;
                if (SummaryRing.MaxPlayers == 9 && (filterSeats & NumberOfSeats.P9) != NumberOfSeats.P9) return false;
                if (SummaryRing.MaxPlayers == 10 && (filterSeats & NumberOfSeats.P10) != NumberOfSeats.P10) return false;
            }
            return true;
        }
        #endregion

        public override string ToString()
        {
            return $"Table #{Id} {Name}";
        }


        #region Logging

        /// <summary>
        /// One serializer is shared by every table; it is only used inside lock(_lockLog).
        /// </summary>
        private static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(ServerMsg));

        /// <summary>
        /// Closes any writer left from an earlier hand, then opens a new file named after the hand
        /// number, creating its folder when missing.
        /// </summary>
        void StartLogging()
        {
            lock (this)
            {
                if (_logFileHand != null)
                {
                    _logFileHand.Close();
                    _logFileHand.Dispose();
                }
                string logfileName = Util.GetLogHand(HandNumber);
                string path = Path.GetDirectoryName(logfileName);
                if (path != null && !Directory.Exists(path)) Directory.CreateDirectory(path);
                _logFileHand = new StreamWriter(logfileName);
            }
        }

        void CloseLogFile()
        {
            if (_logFileHand != null)
            {
                _logFileHand.Close();
                _logFileHand.Dispose();
                _logFileHand = null;
            }
        }

        private void LogHand(string data, params object[] parameters)
        {
            LogToHandFile(new ServerMsg {Type = ServerMsgType.HandHistory, Text = string.Format(data, parameters)});
        }

        /// <summary>
        /// Each message is written as a line break followed by one JSON object stamped with the
        /// current date. Table-info snapshots are skipped. Without an open hand file, ring messages
        /// go to the table log and tournament messages are dropped; write errors are ignored.
        /// </summary>
        private void LogToHandFile(ServerMsg msg)
        {
            if (msg.Info != null) return; // Do not log the whole server status

            lock (_lockLog)
            {
                try
                {
                    if (_logFileHand == null)
                    {
                        if (!IsTournament) LogToTable(msg.ToString());
                        return;
                    }

                    Stream strm = _logFileHand.BaseStream;
                    _logFileHand.WriteLine();
                    _logFileHand.Flush();
                    msg.Date = Util.DateTimeToStringAjax(DateTime.UtcNow);
                    Serializer.WriteObject(strm, msg);
                    strm.Flush();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Tournament tables also write the line to the tournament's log, prefixed with the table
        /// id.
        /// </summary>
        public void LogToTable(string msg, params object[] parameters)
        {
            Logfile.Log(LogFileName, msg, parameters);

            if (IsTournament)
                Logfile.Log(Tournament.LogFileName, "Table # " + Id + " " + msg, parameters);
        }

        #endregion

        /// <summary>
        /// Saves each seated stack with chips (id, chips, seat) so a restarted server can rebuild
        /// the table with ReadRecoveryFromState; when nobody has chips the saved state is deleted.
        /// Failures are logged only.
        /// </summary>
        private void BackupCreate()
        {
            try
            {
                List<Player> lst = Seats.Where(p => p != null && p.Money > 0).ToList();
                if (lst.Count == 0) RingTableState.Delete(Id);
                else
                {
                    RingTableState state = new RingTableState();
                    state.IdTemplate = IdTemplate;
                    state.Summary = SummaryRing;
                    state.Players = new List<PlayerState>(lst.Count);
                    foreach (Player p in lst)
                    {
                        PlayerState ps = new PlayerState();
                        ps.Id = p.Id;
                        ps.Chips = p.Money;
                        ps.Rank = p.Rank;
                        state.Players.Add(ps);
                    }
                    state.SaveToDatabase();
                }
            }
            catch (Exception e)
            {
                ExceptionLog.Log($"Error when saving state of table #{Id}", e);
            }
        }

        /// <summary>
        /// Rebuilds a ring table from its saved state: summary and template first, so Id reads the
        /// summary's id, then the instance from the database, then every saved player as
        /// SittingOut.
        /// </summary>
        public static Table ReadRecoveryFromState(RingTableState state)
        {
            Table t = new Table();
            t.SummaryRing = state.Summary;
            t.IdTemplate = state.IdTemplate;
            using (SqlConnection conn = Sql.GetConnection())
            {
                SqlCommand cmd = new SqlCommand("select instance from [table] where id = @pid", conn);
                cmd.Parameters.Add("@pid", SqlDbType.Int).Value = t.Id;
                t.Instance = Sql.DbNullToInt(cmd.ExecuteScalar());
            }

            byte rank = 0;
            foreach (PlayerState ps in state.Players)
            {
                Member member = Member.Cache(ps.Id);
                Player p = new Player {Id = ps.Id, Money = ps.Chips, LastAction = DateTime.UtcNow, Status = PlayerStatus.SittingOut,};
                // A saved seat lower than the running count is bumped to the count: saved seats 0
                // and 0 become 0 and 1, while 3 and 1 stay 3 and 1.
                if (ps.Rank >= rank) p.Rank = ps.Rank;
                else p.Rank = rank;
                p.Name = member.Profile.NameOrUsername;
                p.Country = member.Profile.Country;
                rank++;

                t.Seats[p.Rank] = p;
            }

            return t;
        }


        #region Run it twice (R2T)
        /// <summary>
        /// Indicates if the current hand is played twice (two players left, at least one all in, both agreed)
        /// </summary>
        /// <returns></returns>
        public bool CanR2T()
        {
            // The decision is cached for the hand once made.
            if (IsHandInR2T != null) return IsHandInR2T == true;
            if (IsTournament)
            {
                IsHandInR2T = false;
                return false; 
            }

            // Only hold'em and the two Omaha variants qualify, with exactly two players left and
            // at least one all in; both must have opted in. Other cases return false without
            // caching, so the question is asked again later in the hand.
            if (Variant == VariantType.HoldEm || Variant == VariantType.OmahaHi || Variant == VariantType.OmahaHiLo) // Computer cannot compute odds in poker declare
            {
                int nbPlayer = 0;
                bool atLeastOneAllin = false;
                bool runItTwice = true;
                foreach (Player p in PlayersPlaying)
                {
                    if( p.HasFold ) continue;

                    if (!p.RunItTwice) runItTwice = false;
                    nbPlayer++;
                    if (p.IsAllIn) atLeastOneAllin = true;
                }
                if (nbPlayer == 2 && atLeastOneAllin)
                {
                    IsHandInR2T = runItTwice;
                    return runItTwice;
                }
            }
            return  false;
        }

        /// <summary>
        /// Runs only while board cards remain to be dealt. Pot 0 is split into two halves, the rest
        /// of the board is dealt twice into the two R2T lists, and pot 0 is settled; returns true
        /// when the hand was run twice.
        /// </summary>
        public bool CheckForRunningTwice()
        {
            if (Status == GameStatus.PreFlop || Status == GameStatus.PreTurn || Status == GameStatus.PreRiver)
                if (CanR2T())
                {
                    List<ServerMsg> msgs = new List<ServerMsg>();
                    msgs.Add(new ServerMsg(ServerMsgType.RunItTwice, 0, 0, 0));

                    Pot pot1 = _pots[0];
                    Pot pot2 = pot1.SplitIn2();
                    // An empty pot at index 1 is dropped so the second half lands at index 1,
                    // which FindBestHandOfEachPlayers pairs with the second run.
                    if (_pots.Count > 1 && _pots[1].TotalAmount == 0) _pots.RemoveAt(1);
                    _pots.Add(pot2);

                    msgs.Add(MoveToPotMessage());
                    BroadcastMessagesAndWait(msgs, 2, "move chips to pot (run it twice)");

                    GameStatus oldStatus = Status;
                    // Relies on GameStatus ordering PreFlop, PreTurn, PreRiver before PreFinalBet.
                    // From PreTurn, with the flop out, each run gets two cards: the turn and the
                    // river.
                    while (Status <= GameStatus.PreRiver)
                    {
                        if (Status == GameStatus.PreFlop)
                        {
                            Status = GameStatus.PreTurn;
                            msgs.Add(AddCardToSeries(ref PublicCardsR2T1, 3));
                            BroadcastMessagesAndWait(msgs, 1, "send public card");
                        }
                        else if (Status == GameStatus.PreTurn)
                        {
                            Status = GameStatus.PreRiver;
                            msgs.Add(AddCardToSeries(ref PublicCardsR2T1, 1));
                            BroadcastMessagesAndWait(msgs, 1, "send public card");
                        }
                        else if (Status == GameStatus.PreRiver)
                        {
                            Status = GameStatus.PreFinalBet;
                            msgs.Add(AddCardToSeries(ref PublicCardsR2T1, 1));
                            BroadcastMessagesAndWait(msgs, 1, "send public card");
                        }
                        else
                        {
                            break;
                        }
                    }

                    // Status is restored so the second run deals the same number of cards from the
                    // same stage.
                    Status = oldStatus;
                    while (Status <= GameStatus.PreRiver)
                    {
                        if (Status == GameStatus.PreFlop)
                        {
                            Status = GameStatus.PreTurn;
                            msgs.Add(AddCardToSeries(ref PublicCardsR2T2, 3));
                            BroadcastMessagesAndWait(msgs, 1, "send public card");
                        }
                        else if (Status == GameStatus.PreTurn)
                        {
                            Status = GameStatus.PreRiver;
                            msgs.Add(AddCardToSeries(ref PublicCardsR2T2, 1));
                            BroadcastMessagesAndWait(msgs, 1, "send public card");
                        }
                        else if (Status == GameStatus.PreRiver)
                        {
                            Status = GameStatus.PreFinalBet;
                            msgs.Add(AddCardToSeries(ref PublicCardsR2T2, 1));
                            BroadcastMessagesAndWait(msgs, 1, "send public card");
                        }
                        else
                        {
                            break;
                        }
                    }
                    DetermineWinnerOfPot(pot1, msgs);
                    return true;
                }

            return false;
        }

        #endregion

        /// <summary>
        /// Through ref, the first call creates the list in the field itself. The message carries
        /// the main board and both runs, so clients can redraw all three at once.
        /// </summary>
        private ServerMsg AddCardToSeries(ref List<Card> lst, int nbCards)
        {
            if (lst == null) lst = new List<Card>();
            for (int i = 0; i < nbCards; i++) lst.Add(_deck.GetCardVisible());
            return new ServerMsg(ServerMsgType.CommunityCardsR2T, 0, 0, 0) { Cards = PublicCards, CommunityCardsR2T1 = PublicCardsR2T1, CommunityCardsR2T2 = PublicCardsR2T2 };
        }
    }
}
