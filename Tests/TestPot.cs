/*
 * Tests how Pot takes in players' bids through MoveToPot, how SplitIn2 divides a pot, and how rake
 * is charged. In the rake tests, MoveToPot's result is checked as the rake rate it applied. Those
 * tests first write rate and cap values through Settings.Rakes.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.Linq;
using System.Collections.Generic;

namespace PokerGameServer.UnitTests
{
    [TestClass]
    public class TestPot
    {
        [TestMethod]
        public void TestPotSplitIn2()
        {
            var pot = new Pot(0); // mainpot

            var players = new List<Player>();
            for (var i = 0; i < 2; i++)
            {
                var player = new Player {Id = i};
                players.Add(player);
            }

            foreach (var player in players)
                player.MoneyBid = 50;

            Assert.AreEqual(players.Count, 2);
            // Both 50 bids go in with rake off: 2 × 50 = 100.
            pot.MoveToPot(players, false, 50, 20);
            Assert.AreEqual(100, pot.TotalAmount);

            var pot2 = pot.SplitIn2();
            Assert.AreEqual(50, pot.TotalAmount);
            Assert.AreEqual(50, pot2.TotalAmount);
            Assert.AreNotEqual(pot, pot2, "must be 2 differents object");
        }

        [TestMethod]
        public void TestPotSplitIn2WithOddNumber()
        {
            var pot = new Pot(0); // mainpot
            var players = new List<Player>();
            for (var i = 0; i < 2; i++)
            {
                var player = new Player { Id = i };
                players.Add(player);
            }
            foreach (var player in players)
                player.MoneyBid = 15;
            Assert.AreEqual(players.Count, 2);
            pot.MoveToPot(players, false, 15, 1);
            Assert.AreEqual(30, pot.TotalAmount);
            var pot2 = pot.SplitIn2();
            Assert.AreEqual(14, pot.TotalAmount);
            Assert.AreEqual(16, pot2.TotalAmount);
            Assert.AreNotEqual(pot, pot2, "must be 2 differents object");

        }

        [TestMethod]
        public void TestRakeMax()
        {
            var pot = new Pot(0);
            var rake = Settings.Rakes;
            // Small-stake rake settings: a 5% rate and a cap of 140 on the total rake paid by five
            // players.
            rake.StakeMaxMicro = 9;
            rake.StakeMaxSmall = 11;
            rake.PercentageSmall = 0.05;
            rake.Cap5Small = 140;
            Assert.AreEqual(pot.TotalAmount, 0);

            var players = new List<Player>();
            for (var i = 0; i < 5; i++)
            {
                var player = new Player { Id = i };
                players.Add(player);
            }
            for (var i = 0; i < 3; i++ )
            {
                var j = 0;
                foreach (var player in players)
                    player.MoneyBid = 100 * (j++);
                Assert.AreEqual(players.Count, 5);
                // At 5%, each round adds 50 of rake. The totals after rounds one and two, 50 and
                // 100, stay under the 140 cap, so the full rate applies; the third round would
                // reach 150, so the rate must drop.
                double percentage = pot.MoveToPot(players, true, long.MaxValue, 10);
                if (i < 2)
                {
                    Assert.AreEqual(rake.PercentageSmall, percentage,
                                    "Should be the full rate");
                }
                else
                {
                    Assert.IsTrue(rake.PercentageSmall > percentage,
                                  "Should be the rate lowered because of the maximun");
                }
                j = 0;
                foreach (var player in players)
                {
                    switch(i){
                        case 0:
                            // RakePaidThisHand accumulates across rounds. After round one, the
                            // player who bid 100 × j has paid 5 × j; after round two, twice that.
                            Assert.AreEqual(100 * (j++) * rake.PercentageSmall, player.RakePaidThisHand);
                            break;
                        case 1:
                            Assert.AreEqual(100 * (j++) * rake.PercentageSmall * 2, player.RakePaidThisHand);
                            break;
                        default:
                            // In the capped round, each player pays at most the full-rate amount.
                            Assert.IsTrue(100 * (j++) * rake.PercentageSmall * 3 >= player.RakePaidThisHand);
                            break;
                    }
                }
                // The running total over all players never passes the cap.
                Assert.IsTrue(players.Sum(p => p.RakePaidThisHand) <= rake.Cap5Small, "Too much rake paid");
            }
        }

        [TestMethod]
        public void TestAllInRake()
        {
            var pot = new Pot(0);
            var rake = Settings.Rakes;
            rake.StakeMaxMicro = 9;
            rake.StakeMaxSmall = 11;
            rake.PercentageSmall = 0.05;
            // The cap is set to int.MaxValue so it cannot lower the rate in this test; two
            // players use the two-player cap.
            rake.Cap5Small = int.MaxValue;
            rake.Cap2Small = int.MaxValue;
            Assert.AreEqual(pot.TotalAmount, 0);
            var players = new List<Player>();
            for (var i = 0; i < 2; i++)
            {
                var player = new Player { Id = i };
                players.Add(player);
            }
            players[0].MoneyBid = 1000;
            players[1].MoneyBid = 10000;
            // The smaller bid, 1000, is passed as the limit. With both caps out of reach, the full
            // 5% rate comes back even though the other player bid ten times more.
            Assert.AreEqual(pot.MoveToPot(players, true, players.Select(p => p.MoneyBid).Min(), 10), rake.PercentageSmall);

        }
    }
}
