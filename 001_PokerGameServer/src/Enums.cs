using System;


namespace PokerGameServer
{
    /// <summary>
    /// Undefined is 0, so a test with HasFlag(Undefined) is always true.
    /// </summary>
    [Flags]
    public enum TableType
    {
        Undefined,
        Ring=1,
        SitnGo=2,
        Tournament=4
    }

    public enum GiftType
    {
        Unknown,
        SignupBonus,
        DepositBonus,
        RakeBack,
        SatelliteToken = 5,
        FreeRolls = 10
    }

    public enum GiftProviderType
    {
        ChainOfReferer,
        CashTokenAccount,
    }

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
        Disconnect = 16
    }

    /// <summary>
    /// CashToken is 22, which is 16 plus CashOnHold 4 plus CashOnTable 2, so masking with CashToken
    /// also matches those two bits.
    /// </summary>
    [Flags] 
    public enum AccountType
    {
        CashAvailable=1,
        CashOnTable=2,
        CashOnHold=4,
        CashIncome=8,
        CashToken = 22,
        PointsToUnlock=512,
    }

    /// <summary>
    /// All is -1; 3 and 6 are unused. Points is 256, away from the money currencies.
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
    }

    [Flags]
    public enum FormatingMode
    {
        None = 0,

        SkipDecimalIfZero = 1,
        RoundBigNumber = 2,
        DisplayZero = 4,
        Pad = 8,
        DoNotDisplayFraction = 16,
    }
}
