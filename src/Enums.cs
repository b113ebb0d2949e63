/*
 * Holds the numeric codes the server uses for table kinds, gifts, accounts, currencies, message
 * envelopes, server state, ledger lines and aggregates, as plain enums with no methods. Many
 * members are second names for an earlier code, so a number read back maps to only one of its
 * names. A member with no explicit value takes the previous value plus one, so its position is
 * part of its number. The [Flags] enums are meant to be combined with bitwise OR.
 */
using System;


namespace PokerGameServer
{
    /// <summary>
    /// Undefined is 0 and each named type is one bit, so Ring|Tournament is 5. HasFlag(Undefined)
    /// is true for every value, because HasFlag with zero always succeeds.
    /// </summary>
    [Flags]
    public enum TableType
    {
        Undefined,
        Ring=1,
        SitnGo=2,
        Tournament=4,

        // Names the callers use for the codes above.
        CashTable = Ring,
        Multi = Ring,
        NORMAL = Ring,
        Regular = Ring,
        SitNGo = SitnGo,
        MTT = Tournament,
        Scheduled = Tournament,
        Satellite = Tournament,
    }

    public enum GiftType
    {
        Unknown,
        SignupBonus,
        DepositBonus,
        RakeBack,
        SatelliteToken = 5,
        FreeRolls = 10,

        // Names the callers use for the codes above.
        OnSignup = SignupBonus,
        OnDeposit = DepositBonus,
        FirstDeposit = DepositBonus,
        OnRakeBack = RakeBack,
        ForTournamentSatellite = SatelliteToken,
        SatelliteWin = SatelliteToken,
        GrantDailyFreeRollFromProviderIdSkin = FreeRolls,
        FreeCoins = FreeRolls,
        /// <summary>
        /// Endowment sits among the aliases but is its own code, 11, one above FreeRolls. Codes 4
        /// and 6 to 9 have no name.
        /// </summary>
        Endowment = 11,
    }

    /// <summary>
    /// ChainOfReferer is 0, the default of an unassigned field; House and System both equal
    /// CashTokenAccount (1).
    /// </summary>
    public enum GiftProviderType
    {
        ChainOfReferer,
        CashTokenAccount,

        // The house pays directly.
        House = CashTokenAccount,
        System = CashTokenAccount,
    }

    /// <summary>
    /// Codes 6 to 8 and 13 to 15 have no name. Protobuf, ProtocolBuffer and ServerMessage all equal
    /// ServerMsg (1), so a receiver cannot tell them apart by number.
    /// </summary>
    public enum CustomMessageType
    {
        Generic,
        ServerMsg,
        ClientMsg,
        MemberProfile,
        TableSummaries,
        TableSummary,
        TournamentsSummaries = 9,
        TournamentSummary,
        Gifts,
        Settings,
        Disconnect = 16,

        // Names the callers use. This order makes Mono's ToString (the JSON envelope key) give
        // MemberConnection's names: ServerMessage, ClientMessage, TournamentSummaries, Configuration.
        TournamentSummaries = TournamentsSummaries,
        Binary = 18,
        Profile = MemberProfile,
        Protobuf = ServerMsg,
        Configuration = Settings,
        ClientMessage = ClientMsg,
        NotRecognized = 17,
        ProtocolBuffer = ServerMsg,
        ServerMessage = ServerMsg,
        Benchmark = 19,
    }

    [Flags] 
    public enum AccountType
    {
        CashAvailable=1,
        CashOnTable=2,
        CashOnHold=4,
        CashIncome=8,
        /// <summary>
        /// As a bit pattern 22 is 16|4|2, so a bit test for Bonus, CashOnHold or CashOnTable also
        /// succeeds on CashToken.
        /// </summary>
        CashToken = 22,
        PointsToUnlock=512,

        // Names the callers use for the codes above. Bonus is 16 so `type <= 16` still holds it.
        Funds = CashAvailable,
        Regular = CashAvailable,
        Real = CashAvailable,
        RealMoney = CashAvailable,
        MoneyReal = CashAvailable,
        UserCash = CashAvailable,
        Normal = CashAvailable,
        WCoins = CashAvailable,
        Chips = CashOnTable,
        MoneyInPlay = CashOnTable,
        Affiliate = CashIncome,
        Satellite = CashToken,
        Points = PointsToUnlock,
        Point = PointsToUnlock,
        Bonus = 16,
        PokerSiteFundsWithFraction = 32,
        GameGift = 64,
    }

    /// <summary>
    /// Not a flags enum: values are plain codes with gaps, and 3, 6 and 11 to 15 have no name. All
    /// is -1, outside every real code. Main (9) and UserCredit (10) are codes of their own, not
    /// aliases.
    /// </summary>
    public enum Currency
    {
        All = -1,

        PlayMoney = 0,
        USD = 1, 
        Euro = 2, 
        IndianRupee = 4, 
        TDS = 5, 
        Chip = 7, 
        Tournament = 8, 
        Bitcoin = 16,

        Points = 256,

        // Names the callers use. This order keeps Mono's ToString on TDS and Bitcoin.
        HideCurrency = PlayMoney,
        EURO = Euro,
        INR = IndianRupee,
        TDSFunds = IndianRupee,
        Bitcoins = Bitcoin,
        Main = 9,
        BTC = Bitcoin,
        UserCredit = 10,
        TDSCashout = TDS,
    }

    /// <summary>
    /// Options combine, e.g. SkipDecimalIfZero|Pad|WithoutUnit is 1+8+256 = 265.
    /// </summary>
    [Flags]
    public enum FormatingMode
    {
        None = 0,

        SkipDecimalIfZero = 1,
        RoundBigNumber = 2,
        DisplayZero = 4,
        Pad = 8,
        DoNotDisplayFraction = 16,

        Export = 32,
        URL = 64,
        WithXXX = 128,
        WithoutUnit = 256,
    }

    /// <summary>
    /// Recovery is 0, the default; Online and Running are both 1, and ShuttingDown is 2.
    /// </summary>
    public enum ServerStatus
    {
        Recovery,
        Online,
        Running = Online,
        ShuttingDown,
    }

    // Stored in transactions.type and TrustTransfers.DataType.
    public enum TransactionLineType
    {
        /// <summary>
        /// Values follow position, from Undefined 0 to AddOn 35. Because the numbers are stored,
        /// inserting or reordering a member changes what rows already written mean.
        /// </summary>
        Undefined,
        Deposit,
        Withdraw,
        Transfer,
        Rake,
        RakeExpense,
        RakePoints,
        HandBet,
        HandWon,
        TournamentEntryFee,
        TournamentPrize,
        TournamentHouseFee,
        TournamentHouseFeeExpense,
        TournamentHouseFeePoints,
        TournamentFreeRoll,
        TournamentGuaranteed,
        TournamentSatellite,
        HouseFeeSlipKept,
        TDSTransfer,
        TDSTransferRetain,
        GiftSignupBonus,
        GiftDepositBonus,
        GiftRakeBackBonus,
        GiftFreeRolls,
        GiftOther,
        RefundUnregisterSelfClickUnregister,
        RefundClubDissolved,
        PokerStatement,
        BetOnOtherSkin,
        BuyInChips,
        BuyInRebuy,
        BuyInAutoRebuy,
        BuyInRejoin,
        BuyInLeaveTable,
        MTTBuyIn,
        AddOn,

        /// <summary>
        /// These reuse earlier codes; for example, SitIn reads back as BuyInChips, 29.
        /// </summary>
        HandRakePaid = Rake,
        TournamentBuyFee = TournamentEntryFee,
        TournamentSubsidy = TournamentFreeRoll,
        TournamentProfit = TournamentGuaranteed,
        RefundTournamentTicket = RefundUnregisterSelfClickUnregister,
        SitIn = BuyInChips,

        // Names AggregateData uses in its transaction links.
        CostFreeRoll = TournamentFreeRoll,
        TourGuaranteedCost = TournamentGuaranteed,
        GiftValueBuyIn = GiftDepositBonus,
        GiftRakeBackBuyIn = GiftRakeBackBonus,
        TokenValueBuyIn = TournamentEntryFee,
        TokenValueBuyOut = TournamentSatellite,
    }

    // Stored in AggregateData.type: never 0 (all types), below 1000 (HTML5 offset). Nb names are counts.
    public enum AggregateType
    {
        /// <summary>
        /// DepositNb is 1 and each later member adds one, so RakePaid is 21 and TokenValueRedeemed
        /// is 52.
        /// </summary>
        DepositNb = 1,
        DepositAmt,
        WithdrawalNb,
        WithdrawalAmt,
        TransferFrom,
        TransferTo,
        TransferSpecialFrom,
        TransferSpecialTo,
        BonusGiven,
        RingRakeReceive,
        RingRakeShare,
        TourFeesReceive,
        TourFeesShare,
        GiftValueRedeemCost,
        GiftRakeBackRedeemCost,
        TokenValueRedeemCost,
        TourFreeRollCost,
        TourGuaranteedCost,
        TDSRetained,
        MoneyBid,
        RakePaid,
        RakePaidHtml5,
        GainNetBeforeRake,
        TournamentGame,
        TournamentBalance,
        TournamentSatelliteCount,
        TournamentSatelliteHouse,
        TournamentSpendInitialFeePlusHouseFee,
        TournamentSpendRebuyAddon,
        TournamentSpendRebuys,
        TournamentSpendRebuysFeePlusHouseFee,
        TournamentSpendAddon,
        TournamentSpendAddonFeePlusHouseFee,
        TournamentSpendProfit,
        TournamentSpendSubsidy,
        GiftRakeBackReceived,
        GiftValueReceived,
        TokenValueReceived,
        NbMttHand,
        NbRingHand,
        NbMttHandPlayed,
        NbRingHandPlayed,
        Html5NbMttHandPlayed,
        Html5NbRingHandPlayed,
        UnlockBonus,
        UnlockEndowment,
        UnlockFreeCoin,
        LoginNb,
        NewMemberNb,
        TourFeesPaid,
        GiftRakeBackRedeemed,
        TokenValueRedeemed,

        // This order makes Mono's ToString give the Nb names, which AccountSummaryData shows as counts.
        RakeAmmount = RakePaid,
        CashDeposit = DepositAmt,
        TourNb = TournamentGame,
        RingWinLoss = GainNetBeforeRake,
        RingBetAmt = MoneyBid,
        TourWinLoss = TournamentBalance,
        RingHandPlayerNb = NbRingHandPlayed,
        TourHandPlayerNb = NbMttHandPlayed,
        TourBuyInAmt = TournamentSpendInitialFeePlusHouseFee,
        RingRakePaid = RakePaid,
        GiftValueRedeemed = UnlockBonus,
    }

    // Order matters: a type above Agent is above agent.
    public enum MemberType
    {
        /// <summary>
        /// Player 0, Agent 1, Network 2, Skin 3; Trust and Trusted share 4.
        /// </summary>
        Player = 0,
        Agent,
        Network,
        Skin,
        Trust,
        Trusted = Trust,
    }

    // Admin web socket commands, matched by name.
    public enum WebSocketMessagesType
    {
        /// <summary>
        /// No member has an explicit number, so RefreshMember is 0 and BroadcastMessage is 13.
        /// </summary>
        RefreshMember,
        SettingsCacheRemove,
        CollusionCacheRemove,
        RefreshGifts,
        RefreshBalance,
        NotifyBalance,
        RefreshBalancesForCurrency,
        GetServerInfo,
        SetStatus,
        ActivateAccount,
        SkinUpdated,
        ReloadTemplates,
        WhosOn,
        BroadcastMessage,
    }

    public enum GenericLogType
    {
        /// <summary>
        /// Code 0 has no name, so a default value prints as "0".
        /// </summary>
        Gift = 1,
        WaitAndCheckTimeout,
    }

    // Also an SMTP reply code: Ok is 250; errors are negative so SendEmail falls back to SmtpClient.
    public enum SendMailStatus
    {
        Ok = 250,
        EmailWillBeSent = Ok,
        /// <summary>
        /// Every failure is below zero, so a sign test separates all of them from Ok.
        /// </summary>
        ErrorInternal = -1,
        Exception = -2,
        ErrorWeb = -3,
        ErrorCancel = -4,
        ErrorSystemMailFailedToSend = -5,
    }

    /// <summary>
    /// The enum has no members, yet a variable of this type still defaults to 0, and any integer
    /// can be cast to it.
    /// </summary>
    public enum MsgCategory
    {
    }

    public enum WithdrawalMethod
    {
        /// <summary>
        /// The value 16 is the same number as Currency.Bitcoin.
        /// </summary>
        Bitcoin = 16,
    }
}
