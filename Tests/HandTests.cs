/*
 * Checks how Hand rates and compares poker hands across variants. Rate builds a Hand from a board
 * string and a hole-card string, calls Analyse, and reads Type. Every test here calls Analyse
 * before it reads Type, calls FindBestHand or calls ChanceToWin.
 */
using System.Linq;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PokerGameServer.UnitTests
{
    [TestClass]
    public class HandTests
    {
        /// <summary>
        /// Both strings go through Card.ParseCards. An empty board string gives a hand with only
        /// player cards, as in the Seven Stud case.
        /// </summary>
        static HandType Rate(VariantType variant, string board, string hole)
        {
            var hand = new Hand(variant) { PublicCards = Card.ParseCards(board), PlayerCards = Card.ParseCards(hole) };
            hand.Analyse();
            return hand.Type;
        }

        [TestMethod]
        public void EachVariantRatesItsHands()
        {
            // Kd Kc from the board and Kh from the hand make three kings, and 7s with 7d makes the
            // pair of sevens.
            Assert.AreEqual(HandType.FullHouse, Rate(VariantType.TexasHoldEm, "Kd Kc 7s 2h 9d", "Kh 7d"));
            // 5d 6c 7s from the board and 8h 9d from the hand make a 5-to-9 straight.
            Assert.AreEqual(HandType.Straight, Rate(VariantType.TexasHoldEm, "5d 6c 7s Qh 2d", "8h 9d"));
            // Omaha takes exactly two hole cards and three board cards: four hearts on the board and
            // one in the hand is no flush.
            Assert.AreEqual(HandType.Pair, Rate(VariantType.Omaha, "2h 5h 9h Jh 3c", "Ah Kd Qc 9s"));
            // Ah Kh from the hand with 2h 5h 9h from the board are five hearts that use exactly
            // two hole cards.
            Assert.AreEqual(HandType.Flush, Rate(VariantType.Omaha, "2h 5h 9h Jc 3c", "Ah Kh Qc 8s"));
            // Qs Qh from the hand plus Qd from the board make three queens.
            Assert.AreEqual(HandType.Tripple, Rate(VariantType.Omaha5, "Qd 4c 8s 2h 7d", "Qs Qh 3c 9d Td"));
            // With no board, all seven cards are the player's: the aces and the eights make two
            // pair.
            Assert.AreEqual(HandType.TwoPair, Rate(VariantType.SevenStud, "", "Ad As 8c 8d 3h 5s Jc"));
        }

        [TestMethod]
        public void StrongerHandWinsTheShowdown()
        {
            var flush = new Hand(VariantType.TexasHoldEm) { PublicCards = Card.ParseCards("2h 5h 9h Jc 3d"), PlayerCards = Card.ParseCards("Ah Kh") };
            var straight = new Hand(VariantType.TexasHoldEm) { PublicCards = Card.ParseCards("2h 5h 9h Jc 3d"), PlayerCards = Card.ParseCards("4c 6d") };
            foreach (var h in new[] { flush, straight }) h.Analyse();
            // The flush is Ah Kh with 2h 5h 9h. The straight is 2h 3d 4c 5h 6d. The straight comes
            // first in the array, and AreSame checks that the very flush instance is returned, not
            // an equal copy.
            Assert.AreSame(flush, Hand.FindBestHand(new[] { straight, flush }));
        }

        [TestMethod]
        public void ChanceToWinAtAFullSevenStudTable()
        {
            // Eight Seven Stud players need more cards than the deck holds.
            var stud = new Hand(VariantType.SevenStud) { PlayerCards = Card.ParseCards("Ad As 8c") };
            var chance = stud.ChanceToWin(8, 0.2);
            // The chance must lie strictly between 0 and 1. The value is the assertion's message,
            // so a failure shows it.
            Assert.IsTrue(chance > 0 && chance < 1, chance.ToString());
        }
    }
}
