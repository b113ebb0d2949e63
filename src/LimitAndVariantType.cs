namespace PokerGameServer
{
	/// <summary>
	/// Numbers are out of order: FixedLimit is 4 and PotLimit is 2, so use the names, not position.
	/// </summary>
	public enum LimitType
	{
        Undefined,
		NoLimit,
		FixedLimit=4,
		PotLimit=2,

		None = Undefined,
		NL = NoLimit,
		FIXED_LIMIT = FixedLimit,
    };

	/// <summary>
	/// All is -1 and 3 is unused; SevenStud is 4.
	/// </summary>
	public enum VariantType
	{
		All = -1,
		TexasHoldEm = 0,
		Omaha = 1,
		Omaha5 = 2,
		SevenStud = 4,

		// Names the callers use for the codes above; the limit is a separate field.
		HoldEm = TexasHoldEm,
		TexasHoldem = TexasHoldEm,
		NoLimitHoldem = TexasHoldEm,
		FixedLimitHoldem = TexasHoldEm,
		NO_LIMIT_HOLDEM = TexasHoldEm,
		OmahaHi = Omaha,
		PotLimitOmaha = Omaha,
		OMAHA = Omaha,
		OmahaHiLo = Omaha5,
		HoldEmOneCardVisible = SevenStud,
	};
}
