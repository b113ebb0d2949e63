/*
 * Defines two bit-flag enums for filtering table lists: one for seat counts, and one packed option
 * word whose groups (limit, stake, visibility, table type, speed, variant) each sit in their own
 * hex digit. Because no two groups share bits, a filter is built by OR-ing bits from several
 * groups, and each Any value masks exactly its group's bits.
 */
using System;
using ProtoBuf;

namespace PokerGameServer
{
    /// <summary>
    /// Each SeatsN is 1 shifted left by N-2, so a 6- or 9-seat filter is 16|128 = 144. SeatsAll is
    /// 0, and HasFlag of 0 is true for every value.
    /// </summary>
    [Flags]
	public enum NumberOfSeats
    {
        Seats2 = 1,
        Seats3 = 2,
        Seats4 = 4,
        Seats5 = 8,
        Seats6 = 16,
        Seats7 = 32,
        Seats8 = 64,
        Seats9 = 128,
        Seats10 = 256,
        SeatsAll = 0,

        // Names the callers use for the codes above.
        None = SeatsAll,
        All = SeatsAll,
        P2 = Seats2,
        Heads_Up = Seats2,
        P3 = Seats3,
        Three = Seats3,
        P4 = Seats4,
        Four = Seats4,
        P5 = Seats5,
        Five = Seats5,
        P6 = Seats6,
        Six = Seats6,
        P7 = Seats7,
        Seven = Seats7,
        P8 = Seats8,
        Eight = Seats8,
        P9 = Seats9,
        Nine = Seats9,
        P10 = Seats10,
        Ten = Seats10,
    };

    [Flags]
    public enum RefreshTableOption
    {
        //Limit
        LimitNo             = 0x000001,
        LimitPot            = 0x000002,
        LimitFixed          = 0x000004,
        LimitAny            = 0x000007,

        //Stake
        StakeMicro          = 0x000010,
        StakeLow            = 0x000020,
        StakeMed            = 0x000040,
        StakeHigh           = 0x000080,
        StakeAny            = 0x0000F0,

        //Filters
        HideFull            = 0x000100,
        HideEmpty           = 0x000200,
        ShowPrivate         = 0x000400,

        //TableType
        TypeRing            = 0x001000,
        TypeSitnGo          = 0x002000,
        TypeTournament      = 0x004000,

        //Speed
        SpeedNormal         = 0x010000,
        SpeedFast           = 0x020000,
        SpeedAny            = 0x030000,

        //Variant
        VariantHoldem       = 0x100000,
        VariantOmaha        = 0x200000,
        Variant7Stud        = 0x400000,
        VariantOmaha5		= 0x800000,

        VariantAny			= 0xf00000,

        // Names the callers use for the bits above. Tournament.cs calls sit-n-gos RING.
        NoLimitType         = LimitNo,
        No                  = LimitNo,
        PotLimit            = LimitPot,
        Pot                 = LimitPot,
        FixedLimit          = LimitFixed,
        Fixed               = LimitFixed,
        MicroStakes         = StakeMicro,
        Micro               = StakeMicro,
        LowStakes           = StakeLow,
        Low                 = StakeLow,
        MediumStakes        = StakeMed,
        Medium              = StakeMed,
        HighStakes          = StakeHigh,
        High                = StakeHigh,
        NoFullTable         = HideFull,
        Available           = HideFull,
        NoEmptyTable        = HideEmpty,
        NeedPassword        = ShowPrivate,
        PasswordProtected   = ShowPrivate,
        Ring                = TypeRing,
        RING                = TypeSitnGo,
        BuyIn               = TypeSitnGo,
        MTT                 = TypeTournament,
        MyTournaments       = TypeTournament,
        Normal              = SpeedNormal,
        Regular             = SpeedNormal,
        Fast                = SpeedFast,
        VariantHoldEm       = VariantHoldem,
        HoldemNoLimit       = VariantHoldem,
        HoldemFixedLimit    = VariantHoldem,
        Omaha               = VariantOmaha,
        PLO                 = VariantOmaha,
        VariantHoldEmDeclare = Variant7Stud,
        VariantOmahaHiLo    = VariantOmaha5,
    }
}
