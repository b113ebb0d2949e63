/*
 * Checks, on one table built from a template with a blind of 100, that each placed bet moves money
 * from a player's stack into MoneyBid and raises the table's HighestBid. It then checks the
 * ceiling MaxBidAccepted gives as the two players keep betting.
 */
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PokerGameServer.UnitTests
{
    [TestClass]
    public class TestBidLimit
    {

        [TestMethod]
        public void TestMaxBidAccepted()
        {
            // setup
            var destinationLimitTable = new Table( new TableTemplate {
                Limit = LimitType.FIXED_LIMIT,
                Type = TableType.NORMAL,
                Variant = VariantType.NO_LIMIT_HOLDEM,
                Blind = 100
            }, 1);

            // The player is tied to the table through its Id and added to PlayersPlaying before
            // betting; a 10000 stack makes the remaining money easy to check.
            var playerOne = new Player { IdTable = destinationLimitTable.Id };
            playerOne.Money = 10000;
            destinationLimitTable.PlayersPlaying.Add(playerOne);
            // play
            destinationLimitTable.TestPlaceBet(playerOne, 100);

            // check results
            Assert.AreEqual(100, playerOne.MoneyBid);
            // The stack loses exactly the bet: 10000 - 100 = 9900.
            Assert.AreEqual(9900, playerOne.Money);
            Assert.AreEqual(100, destinationLimitTable.HighestBid);



            //setup
            var playerTwo = new Player { IdTable = destinationLimitTable.Id };
            playerTwo.Money = 10000;
            destinationLimitTable.PlayersPlaying.Add(playerTwo);
            // play
            destinationLimitTable.TestPlaceBet(playerTwo, 200);

            // check results
            Assert.AreEqual(200, playerTwo.MoneyBid);
            Assert.AreEqual(9800, playerTwo.Money);
            // A 200 bet, above the 100 already placed, becomes the new HighestBid.
            Assert.AreEqual(200, destinationLimitTable.HighestBid);

            // With playerOne at 100 and the highest bid at 200, the accepted maximum here is
            // twice the 300 bet: 600.
            Assert.AreEqual(600, destinationLimitTable.MaxBidAccepted(playerOne));

            // The later bets go through the same TestPlaceBet path. The expected ceilings are
            // written as multiples: 6 × 200 = 1200 for playerOne here, then 8 × 300 = 2400 for
            // playerTwo after playerOne's 900 bet.
            destinationLimitTable.TestPlaceBet(playerOne, 300);
            destinationLimitTable.TestPlaceBet(playerTwo, 300);
            Assert.AreEqual(6 * 200, destinationLimitTable.MaxBidAccepted(playerOne));

            destinationLimitTable.TestPlaceBet(playerOne, 900);
            Assert.AreEqual(8 * 300, destinationLimitTable.MaxBidAccepted(playerTwo));
        }
    }
}
