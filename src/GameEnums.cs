/*
 * Defines the codes exchanged with game clients: hand and player states, server-to-client message
 * types, hand strengths, error results, client requests, card suits and tournament states. The
 * numbers are what travel, so each explicit value is fixed and each implicit one follows
 * declaration order. Many members are second names for an earlier code, and a number read back
 * maps to only one of them. Inside an enum, a member named like a type, such as GameStatus or
 * PlayerStatus in ServerMsgType, resolves to the member and not to the type.
 */
using System;
using ProtoBuf;

namespace PokerGameServer
{
    /// <summary>
    /// Values run from Undefined 0 to SeventhStreet 8 by position. NoUsed holds 7; without it
    /// SeventhStreet would become 7.
    /// </summary>
    public enum GameStatus
    {
        Undefined,
        WaitingPlayers,
        PreFlop,
        Flop,
        Turn,
        River,
        Showdown,
        NoUsed,
        SeventhStreet,

        // Names the callers use for the codes above.
        None = Undefined,
        Waiting = WaitingPlayers,
        /// <summary>
        /// PreTurn, PreRiver and PreFinalBet equal Flop (3), Turn (4) and River (5). Registering,
        /// below, is a separate code, 9.
        /// </summary>
        PreTurn = Flop,
        PreRiver = Turn,
        PreFinalBet = River,
        HandEnd = Showdown,
        PreEighthStreet = SeventhStreet,
        Registering = 9,
    };

    /// <summary>
    /// Undefined 0 is the default, Ready is 1 and Cashier is 6. Registered is a new code, 7, not an
    /// alias.
    /// </summary>
    public enum PlayerStatus
    {
        Undefined,
        Ready,
        Sitout,
        Disconnected,
        SitoutNextHand,
        LeftNextHand,
        Cashier,

        // Names the callers use for the codes above.
        Normal = Ready,
        ToPlay = Ready,
        SittingOut = Sitout,
        Inactive = Disconnected,
        PressBack = SitoutNextHand,
        OutOfTime = LeftNextHand,
        PlayerMustLeave = Cashier,
        ToBeConnected = Cashier,
        Registered = 7,
    };

    /// <summary>
    /// Codes are grouped in numbered ranges with gaps. Inside a range, members count up from the
    /// explicit start; for example, BidAnte 11 gives BidSmallBlind 12 through BidAllIn 18.
    /// </summary>
    public enum ServerMsgType
    {
        Info,
        GameStart,
        GameEnd,
        HandStart,
        GameStatusChanged,

        TimeBankStatus = 8,
        TimeBankUsing,

        Fold = 10,
        BidAnte = 11,
        BidSmallBlind,
        BidBigBlind,
        BidCheck,
        BidBet,
        BidCall,
        BidRaise,
        BidAllIn,

        Dealer = 20,
        PlayerTurnChange,
        SendCardHidden,
        SendAllCardsToPlayer,
        RevealCard,
        CardDiscard,
        ReturnBackMoney,
        MoveToPot,
        RunningTwice,

        CommunityCards = 29,
        PotResult,
        WinnerByFold,
        WinnerByStrongestHand,
        WinnerSplit,

        SkipNextHand = 39,
        AskShowCard,
        Muck,

        PlayerBuyChips = 42,
        PlayerLeave,
        PlayerStatus,
        PlayerTakeSeat = 46,
        PlayerSetRunItTwice,
        PrivateTablePasswordResponse = 48,

        TournamentCanceled = 50,
        TournamentEndResult,
        BlindLevel,
        GamePause,
        /// <summary>
        /// PlayerPlayStatistic is set to 100 rather than following GamePause (53). MTTData then
        /// starts again at 55, so 54 has no name.
        /// </summary>
        PlayerPlayStatistic = 100,

        MTTData = 55,
        MTTTableAssigned = 56,
        MTTPlayerChipsBalance = 57,
        MTTPlayerRegister = 58,
        AskPlayerRebuy = 59,
        PlayerDoNotRebuy = 60,
        AskPlayerAddOn = 61,
        /// <summary>
        /// TournamentAddChipsResult is listed with the tournament codes, but its number, 1501,
        /// falls between Clock 1500 and Pong 1502.
        /// </summary>
        TournamentAddChipsResult = 1501,

        TDSTransferPreviewResponse = 330,
        TDSTransferResponse = 331,

        HandReplay = 400,

        /// <summary>
        /// The next four count from 1000: Chat 1001, StatsPlayerOnlineResponse 1002, PlayerBalance
        /// 1003, Reinstall 1004.
        /// </summary>
        PRIORITY_MESSAGE = 1000,
        Chat,
        StatsPlayerOnlineResponse,
        PlayerBalance,
        Reinstall,

        PlayerJoin = 1045,
        PlayerWaiting = 1047,

        MTTStarting = 1070,
        MTTBlindChanged,

        AccountUsernameUniqueResponse = 1101,
        AccountEmailUniqueResponse,
        AccountSecurityCodeVerified,
        AccountPasswordChangeResponse,
        AccountUpdateResponse,
        CheckPromoCodeResponse,
        /// <summary>
        /// ReferalImage is 1503, next to Pong 1502, although it is listed with the account
        /// responses numbered 1101 to 1106.
        /// </summary>
        ReferalImage = 1503,

        DepositNetTellerResponse = 1200,
        TransferMoneyResponse = 1250,
        RequestWithdrawalResponse = 1260,

        Error = 1300,

        /// <summary>
        /// AdminShuttingDown is 1401, Debug 1402 and MessageInfo 1403.
        /// </summary>
        AdminMsg = 1400,
        AdminShuttingDown,
        Debug, 
        MessageInfo,

        Clock = 1500,
        
        Pong = 1502,

        InfoTable = 9900,
        InfoTournament,
        InfoPlayer,

        // Names the callers use for the codes above.
        TableInfo = Info,
        HandNumber = HandStart,
        PlayerNumber = HandStart,
        /// <summary>
        /// GameStatus, DealCards, CommunityCard and HandEnd all equal GameStatusChanged (4), so one
        /// number stands for all of them.
        /// </summary>
        GameStatus = GameStatusChanged,
        DealCards = GameStatusChanged,
        CommunityCard = GameStatusChanged,
        HandEnd = GameStatusChanged,
        SetTimebankDuration = TimeBankStatus,
        UsingTimebank = TimeBankUsing,
        PlayerFold = Fold,
        PlayerBidFold = Fold,
        BidFold = Fold,
        PlayerAnte = BidAnte,
        PlayerSmallBlind = BidSmallBlind,
        SmallBlind = BidSmallBlind,
        BidMsg = BidSmallBlind,
        PlayerBigBlind = BidBigBlind,
        BigBlind = BidBigBlind,
        PlayerCheck = BidCheck,
        PlayerBidCheck = BidCheck,
        PlayerBet = BidBet,
        PlayerCall = BidCall,
        PlayerBidCall = BidCall,
        PlayerRaise = BidRaise,
        PlayerBidRaise = BidRaise,
        PlayerAllIn = BidAllIn,
        PlayerBid = 19, // never sent: Table passes it to let the bet pick its Bid* type
        MoveDealerToken = Dealer,
        BidTurn = PlayerTurnChange,
        DealPocketCards = SendCardHidden,
        PrivateCards = SendAllCardsToPlayer,
        Rebalance = ReturnBackMoney,
        MoveMoneyToPots = MoveToPot,
        DistributeMoney = MoveToPot,
        NewMiniGame = MoveToPot,
        RunItTwice = RunningTwice,
        CommunityCardsR2T = CommunityCards,
        Pot = PotResult,
        WinPot = PotResult,
        MoveMoneyToStakeNoShowdown = WinnerByFold,
        MoveMoneyToStake = WinnerByStrongestHand,
        OnEndGame = WinnerByStrongestHand,
        MoveMoneyToStakeShared = WinnerSplit,
        /// <summary>
        /// Showdown is a new code, 34, after WinnerSplit (33), and ShowdownHand refers to this
        /// member. PlayerAmountWon (35) and PlayerAmountLost (36) are also new codes, not aliases.
        /// </summary>
        Showdown = 34,
        ShowdownHand = Showdown,
        PlayerAmountWon = 35,
        PlayerAmountLost = 36,
        AskPlayerIfSitOutNextBb = SkipNextHand,
        PlayerRebuy = PlayerBuyChips,
        PlayerLeaveTable = PlayerLeave,
        PlayerChangeStatus = PlayerStatus,
        PlayerJoinTable = PlayerTakeSeat,
        RunItTwiceChanged = PlayerSetRunItTwice,
        PasswordResult = PrivateTablePasswordResponse,
        TournamentCancelled = TournamentCanceled,
        ChangeMTTBlind = BlindLevel,
        TableChipsChange = MTTPlayerChipsBalance,
        PlayerOutOfMoney = AskPlayerRebuy,
        PlayerCancelRebuy = PlayerDoNotRebuy,
        AskAddOn = AskPlayerAddOn,
        MTTBuyback = TournamentAddChipsResult,
        /// <summary>
        /// PlayerTransferCalc and PlayerTransferError are 330 and 331 both here and in
        /// ClientMsgType.
        /// </summary>
        PlayerTransferCalc = TDSTransferPreviewResponse,
        PlayerTransferError = TDSTransferResponse,
        HandReplayResponse = HandReplay,
        ChatText = Chat,
        PlayerConnectionReinstall = Reinstall,
        JoiningWaitingList = PlayerWaiting,
        MTTStarted = MTTStarting,
        ChangeMTTBlindBroadcast = MTTBlindChanged,
        /// <summary>
        /// MTTEnd (1072) and InitialGameDateAndNumberOfPlayers (1073) carry on from MTTStarting
        /// 1070 and MTTBlindChanged 1071 as codes of their own.
        /// </summary>
        MTTEnd = 1072,
        InitialGameDateAndNumberOfPlayers = 1073,
        PlayerUsernameExist = CheckPromoCodeResponse,
        TransferError = TransferMoneyResponse,
        WithdrawCompleted = RequestWithdrawalResponse,
        HandHistory = Debug,
        Message = MessageInfo,
        ServerTickServer = Clock,
        ServerAlive = Pong,
        ServerSetSkin = ReferalImage,
        InfoRing = InfoTable,
        ProfileChange = InfoPlayer,
        NewPlayer = InfoPlayer,
    };

    /// <summary>
    /// High 1 through StraightFlush 9 rise with hand strength, so comparing the numbers ranks hand
    /// categories. Hidden 0 lies below all of them, and HighHand equals Hidden, not High.
    /// </summary>
    public enum HandType
    {
        Hidden,
        High,
        Pair,
        TwoPair,
        Tripple,
        Straight,
        Flush,
        FullHouse,
        FourOfaKind,
        StraightFlush,

        HighHand = Hidden,
    };

    /// <summary>
    /// Codes are grouped in ranges with gaps, and implicit members count from the last explicit
    /// value. For example, LoginConnectionFromAnotherDevice 8 makes LoginBlacklist 9 through
    /// UpgradeRequired 15.
    /// </summary>
    public enum Error
    {
        NoError,
        
        //a. Login Errors
        CreateAccountEmailTaken,
        CreateAccountUsernameTaken,
        LoginConnectionFromAnotherDevice = 8,
        LoginBlacklist,
        LoginUserNotFound,
        LoginWrongPassword,
        LoginEmailNotConfirmed,
        LoginAccountLocked,
        LoginRestrictedAccount,
        UpgradeRequired,

        //c1: Change Password Errors
        ChangePasswordWrongOldPassword = 17,

        //d. buy chips errors
        BuyChipsUnderMinimumBuyIn = 20,
        BuyChipsOverMaximumBuyIn,
        BuyChipsInsuficientFunds,
        BuyChipsTournamentStarted,
        BuyChipsWhilePlaying,
        HitAndRun,

        //e. Take Seat Errors
        TakeSeatNoAvailable = 30,
        TakeSeatAlreadyTaken,
        TakeSeatInvalidPosition,

        //f. Connection Error
        NotConnected = 40,

        //g. Chat Error
        ChatRejected = 50,

        //h. Table Errors
        TableDoesntExist = 60,

        //i.  Tournament Register
        TournamentDoNotExist = 61,
        TournamentRegistrationClose = 62,
        TournamentRegistrationFull = 63,
        TournamentRegistrationNotEnoughFund = 64,
        TournamentRegistrationPrivate = 65,
        TournamentRegistrationRequestDeposit = 66,
        /// <summary>
        /// This member is 160, but TournamentRegistrationNotStartedYet is set back to 67, so
        /// SameComputer is 68 and counting runs to RebuyRejectedTimeLimit 73, not from 161.
        /// </summary>
        TournamentRegistrationRequireRakeback = 160,
        TournamentRegistrationNotStartedYet = 67,
        SameComputer,
        CollusionRestriction,
        PasswordMismatch,
        RebuyRejectedTooManyChips,
        RebuyRejectedMaxLimitAllowed,
        RebuyRejectedTimeLimit,
        AddOnRejectedAlreadyTookThisBreak = 75,

        //j. Transfer Money
        TransferP2PDisabled = 80,
        TransferP2PLimitExceeding,

        //k. Gifts
        GiftError = 100,
        /// <summary>
        /// GiftError and NegativeAmount both equal 100 and are one code; a switch cannot give them
        /// separate case labels.
        /// </summary>
        NegativeAmount = 100,

        EmailError = 200,
        NotFound,
        UsernameRejected,

        HandNumberNotDefined = 400,
        HandNumberNotFound,
        HandNumberNotEnded,
        HandNumberAccessDenied,

        /// <summary>
        /// InvalidParameters follows as 1002.
        /// </summary>
        InsuficientFunds = 1001,
        InvalidParameters,

        BitcoinError = 8000,

        Unknown = 9999,

        // Names the callers use for the codes above.
        Success = NoError,
        MailAlreadyUsed = CreateAccountEmailTaken,
        UsernameNotUnique = CreateAccountUsernameTaken,
        LoggedFromAnotherPlaceOrTimeout = LoginConnectionFromAnotherDevice,
        AutoBlocked = LoginBlacklist,
        AccountBlocked = LoginBlacklist,
        PasswordNoMatchingUsername = LoginWrongPassword,
        WrongIdentification = LoginWrongPassword,
        InvalidLoginPasswordPair = LoginWrongPassword,
        PasswordWrong = ChangePasswordWrongOldPassword,
        /// <summary>
        /// NotEnoughMoney is BuyChipsUnderMinimumBuyIn (20), and ReachMaximumRebuy is
        /// BuyChipsOverMaximumBuyIn (21).
        /// </summary>
        NotEnoughMoney = BuyChipsUnderMinimumBuyIn,
        ReachMaximumRebuy = BuyChipsOverMaximumBuyIn,
        NotEnoughMoneyInBank = BuyChipsInsuficientFunds,
        CannotJoinBecauseYouHadMore = HitAndRun,
        RankNotAvailable = TakeSeatNoAvailable,
        FullTable = TakeSeatAlreadyTaken,
        RankTooHighForNumberOfSeat = TakeSeatInvalidPosition,
        NeedToLog = NotConnected,
        NoLogged = NotConnected,
        ForceLogoff = NotConnected,
        ChatCannotChatPlayerNotSit = ChatRejected,
        TableUnknown = TableDoesntExist,
        TournamentUnknown = TournamentDoNotExist,
        TournamentRegistrationClosed = TournamentRegistrationClose,
        TournamentMaxPlayerReached = TournamentRegistrationFull,
        TournamentEntryFeeUnableToTransferMoney = TournamentRegistrationNotEnoughFund,
        UnableToRegisterPlayerNotPreRegistered = TournamentRegistrationPrivate,
        TournamentPlayerMustHaveMadeCashDepositToRegister = TournamentRegistrationRequestDeposit,
        TournamentRegistrationNotYetOpened = TournamentRegistrationNotStartedYet,
        CannotSitBecauseOfIp = SameComputer,
        TournamentMemberFromThisComputerAlreadyRegistered = SameComputer,
        CannotJoinBecauseCollusionFilter = CollusionRestriction,
        TournamentWrongPassword = PasswordMismatch,
        TournamentRebuyRequireEmptyStack = RebuyRejectedTooManyChips,
        TournamentRebuyReachLimit = RebuyRejectedMaxLimitAllowed,
        TournamentRebuyTooLate = RebuyRejectedTimeLimit,
        TournamentAddOnReachedLimit = AddOnRejectedAlreadyTookThisBreak,
        TransferDisabled = TransferP2PDisabled,
        TransferDailyLimit = TransferP2PLimitExceeding,
        TransactionError = GiftError,
        TournamentPlayerMustHavePaidRear = TournamentRegistrationRequireRakeback,
        MailSendFailed = EmailError,
        UsernameNotFound = NotFound,
        HandReplayMissingNumberInRequest = HandNumberNotDefined,
        HandReplayNotFound = HandNumberNotFound,
        HandReplayStillBeingPlayed = HandNumberNotEnded,
        HandReplayUnauthorized = HandNumberAccessDenied,
        TDSAccountInsuficient = InsuficientFunds,
        TDSAmountZero = InvalidParameters,
        TransactionInternalError = Unknown,
        UnknownException = Unknown,
    }

    /// <summary>
    /// Every base member has an explicit number, so reordering lines changes no code.
    /// CheckPromoCode (210) is listed after GetReferalCode (211).
    /// </summary>
    public enum ClientMsgType
    {
        Undefined = 0,
        Connect = 1,
        Disconnect = 2,
        Version = 3,
        Ping = 4,

        TakeSeat = 10,
        ChangeStatus = 11,
        BuyChips = 12,
        Bid = 13,
        Muck = 14,
        PayBBOnNextHand = 15,
        SetRunItTwice = 16,

        Chat = 20,
        TableSetWaiting = 21,
        SitoutOnNextBb = 22,
        PlayStatisticsReset = 23,

        GetTables = 100,
        GetTableSummary = 101,
        GetTournamentSummary = 102,
        GetTableDetail = 103,
        JoinTable = 104,
        LeaveTable = 105,
        PrivateTablePassword = 106,

        SetAutoReload = 110,
        StatsPlayerOnline = 111,

        MTTView = 120,
        MTTRegister = 121,

        AccountVerifyUsernameUnique = 200,
        AccountVerifyEmailUnique = 201,
        AccountRequestSecurityCode = 202,
        AccountChangePassword = 203,

        GetReferalCode = 211,
        CheckPromoCode = 210,

        RequestPlayMoney = 300,
        RequestWithdrawal = 305,

        GiftUnlock = 310,

        DepositNetTeller = 320,

        TDSTransferPreview = 330,
        TDSTransfer = 331,

        TransferMoney = 399,

        /// <summary>
        /// The value 400 matches ServerMsgType.HandReplay.
        /// </summary>
        HandReplay = 400,

        Admin = 1000,

        // Names the callers use for the codes above. The three transports' logins are all Connect.
        PlayerConnection = Connect,
        CmdConnect = Connect,
        UserConnect = Connect,
        PlayerLogout = Disconnect,
        PlayerConnectionWindows = Version,
        PlayerAlive = Ping,
        PlayerTakeSeat = TakeSeat,
        PlayerStatus = ChangeStatus,
        PlayerBuyRebuy = BuyChips,
        PlayerBid = Bid,
        PlayerMuck = Muck,
        PlayerPayBBToPlayNow = PayBBOnNextHand,
        PlayerChangeTwiceStatus = SetRunItTwice,
        PlayerChat = Chat,
        PlayerWaitingReserveRequest = TableSetWaiting,
        PlayerSitOut = SitoutOnNextBb,
        PlayerSetTakeProfitRate = PlayStatisticsReset,
        PlayerPoolTables = GetTables,
        PlayerPoolTable = GetTableSummary,
        PlayerPoolTourney = GetTournamentSummary,
        PlayerMyTable = GetTableDetail,
        PlayerJoinTable = JoinTable,
        PlayerLeaveTable = LeaveTable,
        PlayerPassword = PrivateTablePassword,
        PlayerSetAutoReload = SetAutoReload,
        PlayerPoolPlayers = StatsPlayerOnline,
        PlayerMttViewCloseTable = MTTView,
        PlayerMttRegister = MTTRegister,
        PlayerCheckUsernameUniqueness = AccountVerifyUsernameUnique,
        PlayerCheckEmailUniqueness = AccountVerifyEmailUnique,
        PlayerRequestSecurityCode = AccountRequestSecurityCode,
        PlayerChangePassword = AccountChangePassword,
        PlayerCheckSponsorship = CheckPromoCode,
        PlayerRequestPlayMoney = RequestPlayMoney,
        PlayerRequestWithdraw = RequestWithdrawal,
        PlayerGiftUnlock = GiftUnlock,
        PlayerTeller = DepositNetTeller,
        PlayerTransferCalc = TDSTransferPreview,
        PlayerTransferError = TDSTransfer,
        PlayerSendMoney = TransferMoney,
        PlayerReplayHand = HandReplay,
        AdminMessage = Admin,
    };

    /// <summary>
    /// Heart 0, Diamond 1, Club 2, Spade 3, by position.
    /// </summary>
    public enum CardSuit
    {
        Heart,
        Diamond,
        Club,
        Spade
    };

    /// <summary>
    /// RegistrationOpen 0 is the default, shared by Created and Registering. Started and IsActive
    /// equal Running (1), and Cancelled equals Canceled (3).
    /// </summary>
    public enum TournamentStatus
    {
        RegistrationOpen,
        Running,
        Completed,
        Canceled,

        // Names the callers use for the codes above.
        Created = RegistrationOpen,
        Registering = RegistrationOpen,
        Started = Running,
        IsActive = Running,
        Cancelled = Canceled,
    };
}
