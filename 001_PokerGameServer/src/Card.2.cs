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
		PotLimit=2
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
	};
}
