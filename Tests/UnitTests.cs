/*
 * A console entry point that calls Init, runs one betting test and then prints a completion line.
 */
using System;

namespace PokerGameServer.UnitTests
{
	public class UnitTests
	{
		public static void Main()
		{
		    var testBetting = new TestBetting();
		    testBetting.Init();
		    testBetting.TestSbBiggerThanBB3players();

		   Console.WriteLine("Unit test completed");
		}
	}
}
