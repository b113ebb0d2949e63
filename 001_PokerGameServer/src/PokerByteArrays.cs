using System;
using ProtoBuf;

namespace PokerGameServer
{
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
    };

    public enum PlayerStatus
    {
        Undefined,
        Ready,
        Sitout,
        Disconnected,
        SitoutNextHand,
        LeftNextHand,
        Cashier,
    };

    /// <summary>
    /// Values are sent as message codes, so explicit numbers must stay fixed; members without one
    /// take the previous value plus one.
    /// </summary>
    public enum ServerMsgType
    {
        Info,
        GameStart,
        GameEnd,
        HandStart,
        GameStatusChanged,

        /// <summary>
        /// Codes 5 to 7 are unused here; TimeBankUsing becomes 9.
        /// </summary>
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
        /// PlayerPlayStatistic is 100, out of order among the tournament codes 50 to 61.
        /// </summary>
        PlayerPlayStatistic = 100,

        MTTData = 55,
        MTTTableAssigned = 56,
        MTTPlayerChipsBalance = 57,
        MTTPlayerRegister = 58,
        AskPlayerRebuy = 59,
        PlayerDoNotRebuy = 60,
        AskPlayerAddOn = 61,
        TournamentAddChipsResult = 1501,

        TDSTransferPreviewResponse = 330,
        TDSTransferResponse = 331,

        HandReplay = 400,

        /// <summary>
        /// Chat through Reinstall follow as 1001 to 1004.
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
        /// ReferalImage is 1503, above Clock and Pong, not next to the account codes.
        /// </summary>
        ReferalImage = 1503,

        DepositNetTellerResponse = 1200,
        TransferMoneyResponse = 1250,
        RequestWithdrawalResponse = 1260,

        Error = 1300,

        AdminMsg = 1400,
        AdminShuttingDown,
        Debug, 
        MessageInfo,

        Clock = 1500,
        
        Pong = 1502,

        /// <summary>
        /// InfoTable, InfoTournament and InfoPlayer are 9900, 9901 and 9902.
        /// </summary>
        InfoTable = 9900,
        InfoTournament,
        InfoPlayer
    };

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
        StraightFlush
    };

    /// <summary>
    /// Codes travel between server and client, so existing numbers must not change.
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
        /// TournamentRegistrationRequireRakeback is 160, so SameComputer continues from 67 and is
        /// 68, reaching RebuyRejectedTimeLimit at 74 right before the explicit 75.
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
        /// GiftError and NegativeAmount share 100, so a received 100 cannot tell them apart, and
        /// ToString on either value may give either name.
        /// </summary>
        NegativeAmount = 100,

        EmailError = 200,
        NotFound,
        UsernameRejected,

        HandNumberNotDefined = 400,
        HandNumberNotFound,
        HandNumberNotEnded,
        HandNumberAccessDenied,

        InsuficientFunds = 1001,
        InvalidParameters,

        BitcoinError = 8000,

        Unknown = 9999
    }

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

        /// <summary>
        /// GetReferalCode and CheckPromoCode share 210, so the receiver cannot tell them apart by
        /// code.
        /// </summary>
        GetReferalCode = 210,
        CheckPromoCode = 210,

        RequestPlayMoney = 300,
        RequestWithdrawal = 305,

        GiftUnlock = 310,

        DepositNetTeller = 320,

        TDSTransferPreview = 330,
        TDSTransfer = 331,

        TransferMoney = 399,

        HandReplay = 400,

        Admin = 1000
    };

    public enum CardSuit
    {
        Heart,
        Diamond,
        Club,
        Spade
    };

    public enum TournamentStatus
    {
        RegistrationOpen,
        Running,
        Completed,
        Canceled
    };
}
